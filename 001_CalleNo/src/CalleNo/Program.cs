// SKELETON: public surface only, to be replaced by the real start (issue 4).
using ZalmeTro.Guest.Network;
using ZalmeTro.Shared.SessionLogs;

namespace CalleNo;

public static class Program
{
    public static bool IsDevDebugMode { get; private set; }
    public static bool IsDirectTestMode { get; private set; }
    public static bool IsUiSuppressed { get; private set; }
    public static bool IsRemoteConnecting { get; private set; }
    public static bool IsRemoteConnected { get; private set; }
    public static string CurrentServerName { get; private set; } = string.Empty;
    public static int CurrentPcNumber { get; private set; }
    public static string? CurrentLogFilePath { get; private set; }
    public static SessionLogUploader? SessionLogUploader { get; private set; }
    public static LocalWebSocketServer? WebSocketServer { get; private set; }
    public static string LastActiveSessionToken { get; private set; } = string.Empty;

    [STAThread]
    public static int Main(string[] args) => throw new NotImplementedException();

    public static GatewayManager? GetGatewayManager() => throw new NotImplementedException();
    public static HttpApiHandler GetHttpApiHandler() => throw new NotImplementedException();
    public static Task InitializeGatewayAnonymous() => throw new NotImplementedException();
    public static void StartUpdateMonitor(GatewayManager gatewayManager) => throw new NotImplementedException();
    public static Task<bool> EnsureUpdateReadyBeforeConnectAsync(string reason) => throw new NotImplementedException();
    public static void SetLastActiveSessionToken(string? token) => throw new NotImplementedException();
    public static void ResetRemoteSessionState(bool clearActiveSessionToken, bool preserveLoginIdForWebSession, string reason) => throw new NotImplementedException();
    public static void NotifyRemoteConnecting(string loginId, string serverName, int pcNumber, int remainingMinutes) => throw new NotImplementedException();
    public static void NotifyRemoteConnected(string? loginId, string serverName, int pcNumber, int remainingMinutes) => throw new NotImplementedException();
    public static void NotifyRemoteDisconnected(string reason, int remainingMinutes) => throw new NotImplementedException();
    public static void NotifyWebSessionStarted(string loginId, int timeBalanceMinutes, string sessionId) => throw new NotImplementedException();
    public static void NotifyWebSessionEnded() => throw new NotImplementedException();
    public static void UpdateRemoteRemainingMinutes(int remainingMinutes) => throw new NotImplementedException();
}
