using System.Numerics;
using ImGuiNET;
using ZalmeTro.Guest.App;
using ZalmeTro.Guest.Audio;
using ZalmeTro.Guest.Network;
using ConnectInfo = ZalmeTro.Shared.Gateway.ConnectInfo;
using GatewayServerInfo = ZalmeTro.Shared.Gateway.ServerInfo;

namespace ZalmeTro.Guest.Scenes
{
    /// <summary>
    /// 로비 씬 - 로그인 후 Gateway에서 받은 PC 목록을 보여주고 선택한 PC에 연결한다.
    /// </summary>
    public class LobbyScene : IScene
    {
        private const int ConnectTimeoutMs = 10000;
        private readonly SceneManager _sceneManager;
        private readonly ImGuiApp _app;
        private readonly string _loginId;
        private readonly string _token;
        private readonly GatewayManager _gatewayManager;
        private readonly object _serversLock = new();
        private List<ServerInfo> _servers = new();
        private string _statusMessage = "";
        private bool _isConnecting;

        public string Name => "LobbyScene";
        public bool RequiresContinuousRendering => true;

        public LobbyScene(SceneManager sceneManager, ImGuiApp app, WebApiUser? user, string? token, GatewayManager gatewayManager)
        {
            _sceneManager = sceneManager;
            _app = app;
            _loginId = user?.LoginId ?? "";
            _token = token ?? "";
            _gatewayManager = gatewayManager;
        }

        public void OnEnter()
        {
            Console.WriteLine("[LobbyScene] Entered");
            _app.SetWindowTitle("ObneFen");
            _gatewayManager.OnServerListReceived += HandleServerListReceived;
            _gatewayManager.OnError += HandleGatewayError;
            _statusMessage = "PC 목록을 불러오는 중...";
            _gatewayManager.RequestServerList(_loginId, _token);
        }

        public void OnExit()
        {
            _gatewayManager.OnServerListReceived -= HandleServerListReceived;
            _gatewayManager.OnError -= HandleGatewayError;
            Console.WriteLine("[LobbyScene] Exited");
        }

        public List<ServerInfo> GetServers()
        {
            lock (_serversLock)
            {
                return new List<ServerInfo>(_servers);
            }
        }

        public ServerInfo? GetServerByUniqueId(long uniqueId)
        {
            lock (_serversLock)
            {
                return _servers.FirstOrDefault(server => server.UniqueId == uniqueId);
            }
        }

        /// <summary>
        /// Gateway에 인증 연결을 요청하고, 연결 정보를 받으면 원격 화면으로 전환한다.
        /// </summary>
        public async Task<bool> ConnectToServerByUniqueIdAsync(long uniqueId)
        {
            var server = GetServerByUniqueId(uniqueId);
            if (server == null || _isConnecting)
            {
                return false;
            }

            _isConnecting = true;
            _statusMessage = $"{server.StoreName} PC #{server.PcNumber} 연결 요청 중...";
            var connectInfoTask = new TaskCompletionSource<ConnectInfo?>(TaskCreationOptions.RunContinuationsAsynchronously);
            try
            {
                using (_gatewayManager.RequestConnectWithAuth(
                    uniqueId,
                    _token,
                    info => connectInfoTask.TrySetResult(info),
                    error =>
                    {
                        _statusMessage = $"연결 거부: {error}";
                        connectInfoTask.TrySetResult(null);
                    }))
                {
                    await Task.WhenAny(connectInfoTask.Task, Task.Delay(ConnectTimeoutMs)).ConfigureAwait(false);
                }

                var info = connectInfoTask.Task.IsCompleted ? connectInfoTask.Task.Result : null;
                if (info == null)
                {
                    if (!connectInfoTask.Task.IsCompleted)
                    {
                        _statusMessage = "Gateway 응답 시간이 초과되었습니다.";
                    }
                    return false;
                }

                _app.ExecuteOnMainThread(() => _sceneManager.SwitchTo(new ScreenScene(
                    _sceneManager,
                    info.Ip,
                    info.Port,
                    _app,
                    _gatewayManager,
                    info.TargetUniqueId,
                    info.Name ?? server.StoreName,
                    info.LoginNum,
                    info.Token,
                    info.AllowedMinutes,
                    _loginId,
                    server.PrivateIps != null ? string.Join(",", server.PrivateIps) : null,
                    info.SessionId,
                    info.LeaseId,
                    info.LeaseExpiresAt,
                    info.DeviceEpoch,
                    typeof(CalleNo.Program).Assembly.GetName().Version?.ToString() ?? "unknown",
                    guestCapabilityDeviceEpoch: true,
                    guestCapabilityStructuredDecision: true)));
                return true;
            }
            finally
            {
                _isConnecting = false;
            }
        }

        private void HandleServerListReceived(List<GatewayServerInfo> servers)
        {
            var list = servers.Select(server => new ServerInfo
            {
                UniqueId = server.UniqueId,
                Name = server.Name,
                Ip = server.IpAddress,
                PrivateIps = server.PrivateIps,
                Port = server.Port,
                Status = server.Status,
                PcNumber = server.PcNumber,
                StoreName = server.StoreName,
                Region = server.Region,
                Latitude = server.Latitude,
                Longitude = server.Longitude,
                GpuName = server.GpuName,
                PingMs = server.PingMs
            }).ToList();

            lock (_serversLock)
            {
                _servers = list;
            }
            _statusMessage = list.Count == 0 ? "사용 가능한 PC가 없습니다." : "";
            _app.RequestRender();
        }

        /// <summary>
        /// Gateway가 PC 목록 요청을 거부하면 그 사유를 보여준다 (연결 거부는 연결 요청의 콜백이 뒤이어 덮어쓴다).
        /// </summary>
        private void HandleGatewayError(string error)
        {
            _statusMessage = $"PC 목록을 불러오지 못했습니다: {error}";
            _app.RequestRender();
        }

        public void OnRender(float deltaTime)
        {
            var displaySize = ImGui.GetMainViewport().Size;
            ImGui.SetNextWindowPos(new Vector2(displaySize.X / 2 - 260, displaySize.Y / 2 - 220), ImGuiCond.Always);
            ImGui.SetNextWindowSize(new Vector2(520, 440), ImGuiCond.Always);
            ImGui.Begin("ObneFen - PC 목록", ImGuiWindowFlags.NoCollapse | ImGuiWindowFlags.NoResize | ImGuiWindowFlags.NoMove | ImGuiWindowFlags.NoSavedSettings);

            ImGui.Text($"로그인: {_loginId}");
            ImGui.Separator();

            foreach (var server in GetServers())
            {
                ImGui.Text($"{server.StoreName} · PC #{server.PcNumber}  [{server.Status}]  {server.GpuName}");
                ImGui.SameLine();
                ImGui.BeginDisabled(_isConnecting);
                if (ImGui.Button($"연결##{server.UniqueId}"))
                {
                    SoundManager.PlayClick();
                    _ = ConnectToServerByUniqueIdAsync(server.UniqueId);
                }
                ImGui.EndDisabled();
            }

            if (!string.IsNullOrEmpty(_statusMessage))
            {
                ImGui.Spacing();
                ImGui.TextColored(new Vector4(1.0f, 0.5f, 0.0f, 1.0f), _statusMessage);
            }

            ImGui.Spacing();
            if (ImGui.Button("새로고침", new Vector2(120, 30)))
            {
                SoundManager.PlayClick();
                _gatewayManager.RequestServerList(_loginId, _token);
            }
            ImGui.SameLine();
            if (ImGui.Button("나가기", new Vector2(120, 30)))
            {
                SoundManager.PlayClick();
                _sceneManager.SwitchTo(SceneFactory.CreateHome(_sceneManager, _app, _gatewayManager));
            }

            ImGui.End();
        }
    }
}
