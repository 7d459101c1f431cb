/*
 * Answers WebBridge queries about the current scene and drives scene changes, reading
 * ImGuiApp.SceneManager's current scene and mapping ScreenScene and LobbyScene to bridge DTOs.
 * Reads and the lobby connect run on the caller's thread. Scene switches, screen starts and
 * disconnects are queued with ExecuteOnMainThread, so those methods return before the change takes
 * place. A null SceneManager or a scene of another type yields the None or Unknown state, false,
 * null or an empty list.
 */
#pragma warning disable CS8618, CS8632
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using ZalmeTro.Guest.App;
using ZalmeTro.Guest.Scenes;

namespace ZalmeTro.Guest.Network
{
    /// <summary>
    /// Guest WebBridge의 씬/화면 상태 조회와 Session 조작을 담당한다.
    /// WinForms Form이나 CalleNo.Program에 직접 결합하지 않고 WebBridge 계약만 구현한다.
    /// </summary>
    internal sealed class GuestWebBridgeSceneFacade : IWebBridgeSceneFacade
    {
        private readonly ImGuiApp _app;

        public GuestWebBridgeSceneFacade(ImGuiApp app)
        {
            _app = app;
        }

        public WebBridgeSceneState GetState()
        {
            // A ScreenScene counts as a session; its three flags are copied as they stand at this
            // moment.
            var scene = _app.SceneManager?.CurrentScene;
            if (scene is ScreenScene screenScene)
            {
                return new WebBridgeSceneState
                {
                    Kind = WebBridgeSceneKind.Session,
                    Name = scene.Name,
                    ScreenConnected = screenScene.IsConnected,
                    ScreenDisconnecting = screenScene.IsDisconnecting,
                    ScreenTransportConnected = screenScene.IsTransportConnected
                };
            }

            if (scene is LobbyScene)
            {
                return new WebBridgeSceneState
                {
                    Kind = WebBridgeSceneKind.Lobby,
                    Name = scene.Name
                };
            }

            // No scene at all maps to None with the name "null"; any other scene type maps to
            // Unknown with its own name.
            return new WebBridgeSceneState
            {
                Kind = scene is null ? WebBridgeSceneKind.None : WebBridgeSceneKind.Unknown,
                Name = scene?.Name ?? "null"
            };
        }

        public Task SwitchToHomeAsync()
        {
            _app.ExecuteOnMainThread(() =>
            {
                // The home scene is created and switched to on the main thread; the completed task
                // returned below does not mean the switch has already happened.
                _app.SceneManager?.SwitchTo(SceneFactory.CreateHome(_app.SceneManager, _app));
            });
            return Task.CompletedTask;
        }

        public async Task<WebBridgeLobbyConnectResult> ConnectFromLobbyAsync(long uniqueId)
        {
            var scene = _app.SceneManager?.CurrentScene;
            if (scene is not LobbyScene lobbyScene)
            {
                return new WebBridgeLobbyConnectResult { Success = false };
            }

            // The connect runs against the lobby captured above; ConfigureAwait(false) lets the
            // rest of the method continue on any thread.
            var success = await lobbyScene.ConnectToServerByUniqueIdAsync(uniqueId).ConfigureAwait(false);
            // The server is looked up after connecting; if it is not found, the result still
            // carries the connect outcome, with the name "Unknown" and PC number 0.
            var server = lobbyScene.GetServerByUniqueId(uniqueId);
            return new WebBridgeLobbyConnectResult
            {
                Success = success,
                ServerName = server?.StoreName ?? "Unknown",
                PcNumber = server?.PcNumber ?? 0
            };
        }

        public void StartScreen(WebBridgeScreenStartRequest request)
        {
            var gateway = CalleNo.Program.GetGatewayManager();
            var connectInfo = request.ConnectInfo;
            // The PC name and the scheduled-disconnect epoch are looked up on the calling thread,
            // before the scene switch is queued.
            var pcName = PelletraWebBridgeRequestHandler.GetPcName(connectInfo.TargetUniqueId);
            var scheduleDisconnectEpoch = PelletraWebBridgeRequestHandler.GetScheduleDisconnectEpoch(connectInfo.TargetUniqueId);

            _app.ExecuteOnMainThread(() =>
            {
                // The ScreenScene is built inside the queued action, so it is created on the main
                // thread in the same step as the switch.
                _app.SceneManager?.SwitchTo(new ScreenScene(
                    _app.SceneManager,
                    request.SelectedIp,
                    connectInfo.Port,
                    _app,
                    gateway,
                    connectInfo.TargetUniqueId,
                    connectInfo.Name ?? "Unknown",
                    connectInfo.LoginNum,
                    request.EffectiveSessionToken,
                    connectInfo.AllowedMinutes,
                    request.LoginId,
                    request.FallbackIpsCsv,
                    connectInfo.SessionId,
                    connectInfo.LeaseId,
                    connectInfo.LeaseExpiresAt,
                    connectInfo.DeviceEpoch,
                    request.ProductVersion,
                    guestCapabilityDeviceEpoch: true,
                    guestCapabilityStructuredDecision: true,
                    pcName,
                    scheduleDisconnectEpoch));
            });
        }

        public bool DisconnectCurrentScreen()
        {
            var scene = _app.SceneManager?.CurrentScene;
            if (scene is not ScreenScene screenScene)
            {
                return false;
            }

            // Returning true only means a disconnect was queued for a screen scene, not that it
            // has finished.
            _app.ExecuteOnMainThread(() => screenScene.Disconnect());
            return true;
        }

        public WebBridgeConnectedStatusSnapshot? GetConnectedStatusSnapshot()
        {
            var screenScene = _app.SceneManager?.CurrentScene as ScreenScene;
            // A screen that is not yet connected, or is already disconnecting, reports no
            // snapshot.
            if (screenScene == null || !screenScene.IsConnected || screenScene.IsDisconnecting)
            {
                return null;
            }

            // StartTime and ConnectedAt both come from ConnectedTime in round-trip "o" format, and
            // a UniqueId that is not positive is reported as "0".
            return new WebBridgeConnectedStatusSnapshot
            {
                StartTime = screenScene.ConnectedTime.ToString("o"),
                RemainingMinutes = screenScene.RemainingMinutes,
                SessionToken = screenScene.SessionToken ?? string.Empty,
                PcName = screenScene.ServerName ?? "Unknown",
                UniqueId = screenScene.ConnectedUniqueId > 0 ? screenScene.ConnectedUniqueId.ToString() : "0",
                Ip = screenScene.ServerIp ?? "Unknown",
                Port = screenScene.ServerPort,
                ConnectedAt = screenScene.ConnectedTime.ToString("o")
            };
        }

        public IReadOnlyList<WebBridgeServerSnapshot> GetLobbyServerSnapshots()
        {
            var lobby = _app.SceneManager?.CurrentScene as LobbyScene;
            if (lobby == null)
            {
                return Array.Empty<WebBridgeServerSnapshot>();
            }

            // Every listed server is reported with Online = true, and ToList copies the projection
            // so the caller gets a fixed list.
            var servers = lobby.GetServers() ?? new List<ServerInfo>();
            return servers.Select(server => new WebBridgeServerSnapshot
            {
                UniqueId = server.UniqueId.ToString(),
                Name = server.StoreName ?? "Unknown",
                PcNumber = server.PcNumber,
                Region = server.Region ?? string.Empty,
                GpuName = server.GpuName ?? "Unknown GPU",
                Online = true,
                PingMs = server.PingMs
            }).ToList();
        }
    }
}
#pragma warning restore CS8618, CS8632
