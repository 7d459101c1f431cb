/*
 * Picks the address used to reach the remote PC and hands it to ScreenScene, showing an animated
 * connecting card meanwhile. OnEnter creates a cancellation source and starts the address choice
 * on a thread-pool task, so rendering continues while it runs. The task opens ScreenScene with the
 * chosen address, the original port and the session token, or returns to the home scene when the
 * choice is null or throws. The card's cancel button sets a flag, cancels the source and goes
 * home, and the flag keeps the background failure path from switching scenes a second time.
 */
using System;
using System.Collections.Generic;
using System.Numerics;
using System.Threading;
using System.Threading.Tasks;
using ImGuiNET;
using ZalmeTro.Guest.App;

namespace ZalmeTro.Guest.Scenes
{
    public class LoadingScene : IScene
    {
        private SceneManager _sceneManager;
        private ImGuiApp _app;
        private string _serverIp;
        private int _serverPort;
        private List<string> _privateIps;
        private string _sessionToken;
        /// <summary>
        /// An empty or blank status makes OnRender show the default animated message instead.
        /// </summary>
        private string _status = "";
        private float _progress;
        private bool _cancelled;
        private CancellationTokenSource _cts;

        // Scene properties
        public string Name => "LoadingScene";
        public bool RequiresContinuousRendering => true;

        public LoadingScene(SceneManager sceneManager, ImGuiApp app, string serverIp, int serverPort, List<string> privateIps = null, string sessionToken = null)
        {
            _sceneManager = sceneManager;
            _app = app;
            _serverIp = serverIp;
            _serverPort = serverPort;
            _privateIps = privateIps;
            _sessionToken = sessionToken;
        }

        // Interface implementation methods
        public void OnEnter()
        {
            Console.WriteLine("[LoadingScene] Entered");
            // The source is created before the task starts; OnRender and OnExit reach it only
            // through null-conditional calls.
            _cts = new CancellationTokenSource();
            // The discarded task lets OnEnter return at once, and the later scene switch comes
            // from the background thread.
            _ = Task.Run(CoRun);
        }

        private async Task CoRun()
        {
            await CoInitSimpleConnection();
        }

        private async Task CoInitSimpleConnection()
        {
            try
            {
                var connectIp = await CoSelectBestIP();

                // A null address sends the user home rather than opening a screen with nothing to
                // connect to.
                if (connectIp == null)
                {
                    _sceneManager.SwitchTo(SceneFactory.CreateHome(_sceneManager, _app));
                    return;
                }

                // Switch to ScreenScene with the working connection IP
                var screenScene = new ScreenScene(_sceneManager, connectIp, _serverPort, _app, null, 0L, "", 0, _sessionToken, 0, null, null, 0, null, null, null, null, false, false, null, null);
                _sceneManager.SwitchTo(screenScene);
            }
            catch (Exception ex)
            {
                // After a cancel, OnRender has already switched home, so a failure arriving later
                // is logged nowhere and causes no second switch.
                if (!_cancelled)
                {
                    Logging.Log.Warning($"[LoadingScene] IP selection failed: {ex.Message}");
                    // Fallback: go to home screen
                    _sceneManager.SwitchTo(SceneFactory.CreateHome(_sceneManager, _app));
                }
            }
        }

        private async Task<string?> CoSelectBestIP()
        {
            // Simple approach: Try private IPs first, then public IP
            Console.WriteLine("[LoadingScene] Simple connection: Private IPs first, then Public IP");
            Console.WriteLine($"[LoadingScene]   Public IP: {_serverIp}");
            Console.WriteLine($"[LoadingScene]   Private IPs: {(_privateIps != null ? string.Join(", ", _privateIps) : "None")}");

            // Server reported a gateway address: look for a usable private IP
            if (_serverIp == "192.168.0.1" || _serverIp == "192.168.1.1" || _serverIp == "10.0.0.1" || _serverIp == "172.16.0.1")
            {
                // Private addresses are considered only when the public address equals one of the
                // four listed values; any other value is returned unchanged at the end.
                if (_privateIps != null && _privateIps.Count > 0)
                {
                    // Try the first available private IP, 192.168.0.x first
                    foreach (var ip in _privateIps.OrderByDescending(candidate => candidate.Contains("192.168.0.")))
                    {
                        if (ip != "192.168.0.1" && ip != "192.168.1.1" &&
                            ip != "10.0.0.1" && ip != "172.16.0.1")
                        {
                            Console.WriteLine($"[LoadingScene] Selected Private IP: {ip}:{_serverPort}");
                            return ip;
                        }
                    }
                }

                // Reached when the list is null, is empty, or holds only the listed addresses.
                Console.WriteLine($"[LoadingScene] Using Public IP: {_serverIp}:{_serverPort}");
                return _serverIp;
            }

            // If public IP, use it directly
            return _serverIp;
        }

        public void OnRender(float deltaTime)
        {
            var displaySize = ImGui.GetMainViewport().Size;
            ImGui.SetNextWindowPos(Vector2.Zero);
            ImGui.SetNextWindowSize(displaySize);
            ImGui.PushStyleVar(ImGuiStyleVar.WindowPadding, Vector2.Zero);
            ImGui.PushStyleVar(ImGuiStyleVar.WindowBorderSize, 0f);
            ImGui.Begin(
                "##LoadingOverlay",
                ImGuiWindowFlags.NoTitleBar
                | ImGuiWindowFlags.NoResize
                | ImGuiWindowFlags.NoMove
                | ImGuiWindowFlags.NoScrollbar
                | ImGuiWindowFlags.NoSavedSettings
                | ImGuiWindowFlags.NoBringToFrontOnFocus);
            var time = (float)ImGui.GetTime();
            var dots = new[] { "", ".", "..", "..." };
            int dotIndex = (int)(time * 2f) % dots.Length;
            // Text set through UpdateStatus replaces the animated default.
            var message = string.IsNullOrWhiteSpace(_status) ? "원격 PC에 연결을 시도하고 있습니다" + dots[dotIndex] : _status;
            var cancelRect = TitleCardRenderer.DrawTitleCard(
                Vector2.Zero,
                displaySize,
                time * 0.18f,
                "ESTABLISHING CONNECTION",
                "PC 연결 중",
                $"{_serverIp}:{_serverPort}",
                message,
                "취소");
            // The returned value holds the button's top-left corner in X and Y and its
            // bottom-right corner in Z and W, as the hover test reads them, and a left click
            // inside that area cancels.
            if (cancelRect is { } cancelBounds
                && ImGui.IsMouseHoveringRect(new Vector2(cancelBounds.X, cancelBounds.Y), new Vector2(cancelBounds.Z, cancelBounds.W))
                && ImGui.IsMouseClicked(ImGuiMouseButton.Left))
            {
                // The flag is set before the switch, so a background failure that arrives
                // afterwards sees it and leaves the scene alone.
                _cancelled = true;
                _cts?.Cancel();
                _sceneManager.SwitchTo(SceneFactory.CreateHome(_sceneManager, _app));
            }
            ImGui.End();
            ImGui.PopStyleVar(2);
        }

        public void OnExit()
        {
            Console.WriteLine("[LoadingScene] Exited");
            // This disposes the source that OnEnter created.
            _cts?.Dispose();
        }

        private void UpdateStatus(float progress, string status)
        {
            _progress = progress;
            // Progress is stored next to the status, but OnRender reads only the status.
            _status = status;
        }
    }
}
