using System.Numerics;
using ImGuiNET;
using ZalmeTro.Guest.App;
using ZalmeTro.Guest.Audio;
using ZalmeTro.Guest.Config;
using ZalmeTro.Guest.Network;

namespace ZalmeTro.Guest.Scenes
{
    /// <summary>
    /// 메인 화면 씬 - 서버 직접 연결
    /// </summary>
    public class MainScene : IScene
    {
        private SceneManager _sceneManager;
        private ImGuiApp _app;
        private string _serverIp = AppConstants.DefaultServerIp;
        private int _serverPort = AppConstants.DefaultServerPort;
        private bool _isConnecting = false;
        private string _statusMessage = "";
        private GatewayManager? _gatewayManager;

        public string Name => "MainScene";
        public bool RequiresContinuousRendering => true;

        public MainScene(SceneManager sceneManager, ImGuiApp app, GatewayManager? gatewayManager = null)
        {
            this._sceneManager = sceneManager;
            this._app = app;
            this._gatewayManager = gatewayManager;
        }

        public void OnEnter()
        {
            Console.WriteLine("[MainScene] Entered");
            _app?.SetWindowTitle("ObneFen");
        }

        public void OnRender(float deltaTime)
        {
            var displaySize = ImGui.GetMainViewport().Size;

            ImGui.SetNextWindowPos(new Vector2(displaySize.X / 2 - 200, displaySize.Y / 2 - 150), ImGuiCond.Always);
            ImGui.SetNextWindowSize(new Vector2(400, 300), ImGuiCond.Always);
            ImGui.Begin("ObneFen - Connect", ImGuiWindowFlags.NoCollapse | ImGuiWindowFlags.NoResize | ImGuiWindowFlags.NoMove | ImGuiWindowFlags.NoSavedSettings);

            ImGui.Text("Server Connection");
            ImGui.Separator();
            ImGui.Spacing();

            // Server IP Label (클릭하면 디버그 서버로 빠르게 설정)
            if (ImGui.Button("Server IP:"))
            {
                SoundManager.PlayClick();
                _serverIp = AppConstants.DebugServerIp;
                _serverPort = AppConstants.DebugServerPort;
            }
            if (ImGui.IsItemHovered()) ImGui.SetMouseCursor(ImGuiMouseCursor.Hand);
            ImGui.SameLine();
            ImGui.SetNextItemWidth(270);
            ImGui.InputText("##serverip", ref _serverIp, 64);

            ImGui.Spacing();

            // Server Port
            ImGui.Text("Server Port:");
            ImGui.InputInt("##serverport", ref _serverPort);

            ImGui.Spacing();
            ImGui.Spacing();

            // Connect 버튼과 로그인 버튼을 세로로 배치
            float buttonWidth = 380;

            // Status message
            if (!string.IsNullOrEmpty(_statusMessage))
            {
                ImGui.TextColored(new Vector4(1.0f, 0.5f, 0.0f, 1.0f), _statusMessage);
                ImGui.Spacing();
            }

            // Connect button
            ImGui.BeginDisabled(_isConnecting);
            if (ImGui.Button(_isConnecting ? "Connecting..." : "Connect", new Vector2(buttonWidth, 40)))
            {
                SoundManager.PlayClick();
                ConnectToServer();
            }
            if (ImGui.IsItemHovered()) ImGui.SetMouseCursor(ImGuiMouseCursor.Hand);
            ImGui.EndDisabled();

            ImGui.Spacing();

            // 로그인하여 연결 버튼
            if (ImGui.Button("로그인하여 연결", new Vector2(buttonWidth, 40)))
            {
                SoundManager.PlayClick();
                var loginScene = new LoginScene(_sceneManager, _app);
                _sceneManager.SwitchTo(loginScene);
            }
            if (ImGui.IsItemHovered()) ImGui.SetMouseCursor(ImGuiMouseCursor.Hand);

            ImGui.Spacing();
            ImGui.Separator();
            ImGui.Spacing();

            // Gateway 연결 상태 표시
            if (_gatewayManager != null && _gatewayManager.IsConnected)
            {
                ImGui.TextColored(new Vector4(0.0f, 1.0f, 0.0f, 1.0f), "Gateway Connected");
                ImGui.Text($"My Device ID: {_gatewayManager.UniqueId}");
                ImGui.Text($"Public IP: {_gatewayManager.PublicIp ?? "Unknown"}");
            }
            else
            {
                ImGui.TextColored(new Vector4(0.7f, 0.7f, 0.0f, 1.0f), "Gateway: Disconnected");
                ImGui.TextColored(new Vector4(0.5f, 0.5f, 0.5f, 1.0f), "(update.aaa feature unavailable)");
            }

            ImGui.End();
        }

        public void OnExit()
        {
            Console.WriteLine("[MainScene] Exited");
        }

        private async void ConnectToServer()
        {
            _isConnecting = true;
            _statusMessage = "연결 중...";

            try
            {
                Console.WriteLine($"[MainScene] Switching to LoadingScene for {_serverIp}:{_serverPort}...");
                var loadingScene = new LoadingScene(_sceneManager, _app, _serverIp, _serverPort, null, null);
                _sceneManager.SwitchTo(loadingScene);
            }
            catch (Exception ex)
            {
                Logging.Log.Warning($"[MainScene] Error: {ex.Message}");
                _statusMessage = $"오류: {ex.Message}";
                _isConnecting = false;
            }
        }
    }
}
