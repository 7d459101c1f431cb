using System;
using CalleNo;
using ZalmeTro.Guest.App;
using ZalmeTro.Guest.Scenes;
using ZalmeTro.Guest.Network;

namespace ZalmeTro.Guest.Services;

internal sealed class AutoUpdateRuntimeAdapter : IClientAutoUpdateRuntime
{
    private readonly ImGuiApp app;

    public AutoUpdateRuntimeAdapter(ImGuiApp app)
    {
        this.app = app;
    }

    public AutoUpdateRuntimeSnapshot GetSnapshot()
    {
        IScene? currentScene = this.app.SceneManager?.CurrentScene;
        return new AutoUpdateRuntimeSnapshot
        {
            SceneName = currentScene?.Name ?? "null",
            IsRemoteSessionActive = Program.IsRemoteConnecting || Program.IsRemoteConnected
                || currentScene is ScreenScene || currentScene is LoadingScene
        };
    }

    public void ResetRemoteSessionStateForUpdate() => Program.ResetRemoteSessionState(true, true, "auto_update");

    public void RequestApplicationExit(int exitCode)
    {
        Environment.Exit(exitCode);
    }
}

internal sealed class UpdateStatusBroadcaster : IUpdateStatusBroadcaster
{
    /// <summary>
    /// 프런트엔드에 업데이트 상태를 WebSocket으로 브로드캐스트합니다.
    /// </summary>
    public void BroadcastUpdateStatus(string status, string message, int progress = 0)
    {
        try
        {
            LocalWebSocketServer? server = Program.WebSocketServer;
            if (server == null)
            {
                return;
            }

            WebBridgeUpdateStatusData updateData = new WebBridgeUpdateStatusData
            {
                Status = status,
                Message = message,
                Progress = progress,
                Timestamp = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")
            };

            // "updateStatus" 액션을 모든 연결된 웹 클라이언트에 브로드캐스트
            server.BroadcastAsync("updateStatus", updateData).Wait();
            Console.WriteLine($"[AutoUpdate] Broadcasted: {status} - {message}");
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[AutoUpdate] Failed to broadcast status: {ex.Message}");
        }
    }
}
