using System.Numerics;
using System.Text;
using ImGuiNET;
using ZalmeTro.Guest.App;
using ZalmeTro.Guest.Audio;
using ZalmeTro.Guest.Config;
using ZalmeTro.Guest.Network;

namespace ZalmeTro.Guest.Scenes
{
    /// <summary>
    /// 로그인 씬
    /// 서버 연결 전 로그인 처리
    /// </summary>
    public class LoginScene : IScene
    {
        private readonly ImGuiApp _app;
        private readonly WebApiClient _apiClient;
        private string _loginId = "";
        private string _loginPwd = "";
        private string _errorMessage = "";
        private bool _isLoggingIn;
        private bool _saveCredentials = false;
        private const string CredentialsFile = "credentials.dat";

        private readonly SceneManager _sceneManager;

        public string Name => "LoginScene";
        public bool RequiresContinuousRendering => true;

        public LoginScene(SceneManager sceneManager, ImGuiApp app)
        {
            _sceneManager = sceneManager;
            _app = app;
            _apiClient = new WebApiClient(AppConstants.WebApiBaseUrl);
        }

        public void OnEnter()
        {
            Console.WriteLine("[LoginScene] Entered");
            LoadCredentials();
        }

        public void OnRender(float deltaTime)
        {
            // 화면 크기 가져오기
            var displaySize = ImGui.GetIO().DisplaySize;

            // 로그인 창 위치 (중앙)
            ImGui.SetNextWindowPos(
                new Vector2(displaySize.X * 0.5f, displaySize.Y * 0.5f),
                ImGuiCond.Always,
                new Vector2(0.5f, 0.5f)
            );
            ImGui.SetNextWindowSize(new Vector2(400, 300));

            ImGui.Begin("ZalmeTro Login", ImGuiWindowFlags.NoCollapse | ImGuiWindowFlags.NoResize);

            ImGui.Spacing();
            ImGui.Text("Login");
            ImGui.Separator();
            ImGui.Spacing();

            // ID 입력
            ImGui.Text("ID:");
            ImGui.SetNextItemWidth(-1);
            ImGui.InputText("##id", ref _loginId, 100);

            ImGui.Spacing();

            // Password 입력
            ImGui.Text("Password:");
            ImGui.SetNextItemWidth(-1);
            ImGui.InputText("##password", ref _loginPwd, 100, ImGuiInputTextFlags.Password);

            ImGui.Spacing();

            // Save credentials checkbox
            ImGui.Checkbox("Remember credentials", ref _saveCredentials);

            ImGui.Spacing();

            // Error message
            if (!string.IsNullOrEmpty(_errorMessage))
            {
                ImGui.PushStyleColor(ImGuiCol.Text, new Vector4(1, 0, 0, 1));
                ImGui.TextWrapped(_errorMessage);
                ImGui.PopStyleColor();
                ImGui.Spacing();
            }

            // Login 버튼
            ImGui.SetNextItemWidth(-1);
            if (_isLoggingIn)
            {
                ImGui.BeginDisabled();
                ImGui.Button("로그인 중...", new Vector2(-1, 40));
                ImGui.EndDisabled();
            }
            else
            {
                // Login button or Enter key pressed
                if (ImGui.Button("Login", new Vector2(-1, 40)) ||
                    (ImGui.IsKeyPressed(ImGuiKey.Enter) && ImGui.IsWindowFocused()))
                {
                    SoundManager.PlayClick();
                    _ = LoginAsync();
                }
                if (ImGui.IsItemHovered()) ImGui.SetMouseCursor(ImGuiMouseCursor.Hand);
            }

            ImGui.Spacing();

            // Cancel 버튼
            ImGui.SetNextItemWidth(-1);
            if (ImGui.Button("취소", new Vector2(-1, 30)))
            {
                SoundManager.PlayClick();
                _sceneManager.SwitchTo(SceneFactory.CreateHome(_sceneManager, _app, null));
            }
            if (ImGui.IsItemHovered()) ImGui.SetMouseCursor(ImGuiMouseCursor.Hand);

            ImGui.End();
        }

        private async Task LoginAsync()
        {
            if (string.IsNullOrWhiteSpace(_loginId) || string.IsNullOrWhiteSpace(_loginPwd))
            {
                _errorMessage = "ID와 비밀번호를 입력하세요.";
                return;
            }

            _isLoggingIn = true;
            _errorMessage = "";

            try
            {
                Console.WriteLine($"[Login] Attempting login: {_loginId}");

                var result = await _apiClient.LoginAsync(_loginId, _loginPwd);

                if (result == null || !result.Success)
                {
                    _errorMessage = result?.Message ?? "로그인에 실패했습니다.";
                    _isLoggingIn = false;
                    return;
                }

                Console.WriteLine("[Login] Login successful");

                // Save credentials if checkbox is checked
                if (_saveCredentials)
                {
                    SaveCredentials();
                }
                else
                {
                    DeleteCredentials();
                }

                // Gateway에 자동 연결 (로그인만으로 Gateway 연결됨)
                Console.WriteLine("[Login] Connecting to Gateway...");

                var gatewayManager = new GatewayManager();
                gatewayManager.OnForceDisconnect += CalleNo.Program.HandleForceDisconnect;
                var connected = await gatewayManager.ConnectAndRegisterAsync(
                    AppConstants.GatewayHost,
                    AppConstants.GatewayPort,
                    _loginId);

                if (!connected)
                {
                    _isLoggingIn = false;
                    gatewayManager.Dispose();
                    return;
                }

                Console.WriteLine($"[Login] Gateway connected, UniqueId: {gatewayManager.UniqueId}");

                // 업데이트 알림 모니터 시작
                CalleNo.Program.StartUpdateMonitor(gatewayManager);

                // Gateway 연결 후 로비로 이동 (GatewayManager 전달)
                var lobby = new LobbyScene(_sceneManager, _app, result.User, result.Token, gatewayManager);
                _sceneManager.SwitchTo(lobby);
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[Login] Failed: {ex.Message}");
                _errorMessage = $"로그인 실패: {ex.Message}";
                _isLoggingIn = false;
            }
        }

        /// <summary>
        /// Save credentials to file (Base64 encoded)
        /// </summary>
        private void SaveCredentials()
        {
            try
            {
                var data = $"{_loginId}|{_loginPwd}";
                var encoded = Convert.ToBase64String(Encoding.UTF8.GetBytes(data));
                File.WriteAllText(CredentialsFile, encoded);
                Console.WriteLine("[LoginScene] Credentials saved");
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[LoginScene] Failed to save credentials: {ex.Message}");
            }
        }

        /// <summary>
        /// Load credentials from file (Base64 decoded)
        /// </summary>
        private void LoadCredentials()
        {
            try
            {
                if (File.Exists(CredentialsFile))
                {
                    var encoded = File.ReadAllText(CredentialsFile);
                    var decoded = Convert.FromBase64String(encoded);
                    var data = Encoding.UTF8.GetString(decoded);
                    var parts = data.Split('|');
                    if (parts.Length == 2)
                    {
                        _loginId = parts[0];
                        _loginPwd = parts[1];
                        _saveCredentials = true; // Auto-check since credentials exist
                        Console.WriteLine("[LoginScene] Credentials loaded");
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[LoginScene] Failed to load credentials: {ex.Message}");
            }
        }

        /// <summary>
        /// Delete saved credentials file
        /// </summary>
        private void DeleteCredentials()
        {
            try
            {
                if (File.Exists(CredentialsFile))
                {
                    File.Delete(CredentialsFile);
                    Console.WriteLine("[LoginScene] Credentials deleted");
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[LoginScene] Failed to delete credentials: {ex.Message}");
            }
        }

        public void OnExit()
        {
            Console.WriteLine("[LoginScene] Exited");
        }

        public void Dispose()
        {
            _apiClient?.Dispose();
        }
    }
}
