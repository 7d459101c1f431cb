using System.Diagnostics;
using ObneFen.Client.Runtime;
using ObneFen.Client.Services;
using ZalmeTro.Guest.App;
using ZalmeTro.Guest.Audio;
using ZalmeTro.Guest.Config;
using ZalmeTro.Guest.Logging;
using ZalmeTro.Guest.Network;
using ZalmeTro.Guest.Scenes;
using ZalmeTro.Guest.Services;
using ZalmeTro.Shared;
using ZalmeTro.Shared.Gateway;
using ZalmeTro.Shared.SessionLogs;

namespace CalleNo;

/// <summary>
/// Start of the guest: one instance, the log file, the runtime config, the local web bridge, updates and the
/// gateway, then the window with the home scene. Also holds the remote-session state the scenes report.
/// </summary>
public static class Program
{
    private static readonly object StateLock = new();
    private static RuntimeSession? _runtimeSession;
    private static GatewayManager? _gatewayManager;
    private static HttpApiHandler? _httpApiHandler;
    private static UpdateMonitorService? _updateMonitor;
    private static UpdateScheduler? _updateScheduler;
    private static AutoUpdateRuntimeAdapter? _updateRuntime;
    private static ImGuiApp? _app;

    public static bool IsDevDebugMode { get; private set; }
    public static bool IsDirectTestMode { get; private set; }
    public static bool IsUiSuppressed { get; private set; }
    public static bool IsRemoteConnecting { get; private set; }
    public static bool IsRemoteConnected { get; private set; }
    public static string CurrentServerName { get; private set; } = string.Empty;
    public static int CurrentPcNumber { get; private set; }
    public static int CurrentRemainingMinutes { get; private set; }
    public static string? CurrentLogFilePath { get; private set; }
    public static SessionLogUploader? SessionLogUploader { get; private set; }
    public static LocalWebSocketServer? WebSocketServer { get; private set; }
    public static string LastActiveSessionToken { get; private set; } = string.Empty;

    /// <summary>
    /// --debug: the home scene is the direct-connect screen (MainScene) and the window stays up after a session;
    /// --direct: the same, with the stats panel open (testing against one host).
    /// </summary>
    [STAThread]
    public static int Main(string[] args)
    {
        IsDirectTestMode = args.Contains("--direct", StringComparer.OrdinalIgnoreCase);
        IsDevDebugMode = IsDirectTestMode || args.Contains("--debug", StringComparer.OrdinalIgnoreCase);

        if (!SingleInstance.EnsureSingleInstance(
                ProductConfiguration.MutexName,
                Process.GetCurrentProcess().ProcessName,
                () => _app?.ExecuteOnMainThread(() => _app.ShowWindowFromTray())))
        {
            return 0;
        }

        CurrentLogFilePath = Path.Combine(AppContext.BaseDirectory, "log", $"guest_{DateTime.Now:yyyyMMdd_HHmmss}.log");
        Log.Open(CurrentLogFilePath);
        Log.Info($"[Program] {ProductConfiguration.ProductName} {typeof(Program).Assembly.GetName().Version} starting (debug={IsDevDebugMode}, direct={IsDirectTestMode})");

        SoundManager.Initialize();
        var app = _app = new ImGuiApp();
        try
        {
            StartServices(app);
            if (!IsDevDebugMode)
            {
                app.HideWindowToTray(); // the home scene (ConnectingScene) runs in the tray until a connect
            }
            app.Run(window => SceneFactory.CreateHome(window.SceneManager, window, _gatewayManager!));
            return 0;
        }
        catch (Exception ex)
        {
            Log.Error($"[Program] Fatal: {ex}");
            return 1;
        }
        finally
        {
            StopServices();
            app.Dispose();
            SoundManager.Shutdown();
            Log.Info("[Program] Exit");
            Log.Close();
        }
    }

    /// <summary>
    /// Everything the window relies on: web bridge, update check, then (once the runtime config is primed) the
    /// session-log uploader and the gateway.
    /// </summary>
    private static void StartServices(ImGuiApp app)
    {
        _app = app;
        _gatewayManager = new GatewayManager();
        _gatewayManager.OnForceDisconnect += HandleForceDisconnect;

        _httpApiHandler = new HttpApiHandler(
            new GuestWebBridgeProductRuntime(app),
            new GuestWebBridgeGatewayFacade(),
            new GuestWebBridgeSceneFacade(app));
        WebSocketServer = new LocalWebSocketServer(
            new PelletraWebBridgeRequestHandler(_httpApiHandler),
            new GuestWebBridgeHost(app));
        WebSocketServer.Start();

        _updateRuntime = new AutoUpdateRuntimeAdapter(app);
        _updateScheduler = new UpdateScheduler(_updateRuntime, new UpdateStatusBroadcaster());
        _updateScheduler.Start();

        _runtimeSession = new RuntimeSession();
        _ = Task.Run(async () =>
        {
            await _runtimeSession.StartRuntimeAsync(connectGateway: false).ConfigureAwait(false);
            Log.Info("[Program] " + _runtimeSession.StatusMessage);
            var opsWriteUrl = AppConstants.OpsWriteUrl;
            if (!string.IsNullOrWhiteSpace(opsWriteUrl))
            {
                SessionLogUploader = new SessionLogUploader(
                    opsWriteUrl,
                    AppConstants.OpsWriteToken,
                    Path.Combine(AppContext.BaseDirectory, "log", "spool"));
                await SessionLogUploader.UploadPendingAsync().ConfigureAwait(false);
            }

            if (ProductConfiguration.GatewayEnabled)
            {
                await InitializeGatewayAnonymous().ConfigureAwait(false);
            }
        });
    }

    private static void StopServices()
    {
        _updateScheduler?.Dispose();
        _updateMonitor?.Dispose();
        WebSocketServer?.Stop();
        WebSocketServer?.Dispose();
        _gatewayManager?.Dispose();
        _runtimeSession?.Dispose();
        SessionLogUploader?.Dispose();
    }

    public static GatewayManager? GetGatewayManager() => _gatewayManager;

    public static HttpApiHandler GetHttpApiHandler()
        => _httpApiHandler ?? throw new InvalidOperationException("The web bridge is not started");

    /// <summary>
    /// Connects the gateway without a login (web-driven sessions), after checking that the endpoints are the
    /// product's own: a drifted endpoint means no gateway connection (ProductConfiguration.VerifyEndpoints).
    /// </summary>
    public static async Task InitializeGatewayAnonymous()
    {
        var gateway = _gatewayManager;
        if (gateway == null || gateway.IsConnected)
        {
            return;
        }

        try
        {
            ProductConfiguration.VerifyEndpoints();
        }
        catch (InvalidOperationException ex)
        {
            Log.Error("[Program] " + ex.Message);
            return;
        }

        var connected = await gateway.ConnectAnonymousAsync(AppConstants.GatewayHost, AppConstants.GatewayPort).ConfigureAwait(false);
        Log.Info(connected
            ? $"[Program] Gateway connected anonymously: uniqueId={gateway.UniqueId}"
            : "[Program] Gateway connection failed; the gateway manager keeps retrying");
    }

    /// <summary>
    /// Watches update.aaa and forwards update packages through the gateway the user signed in with.
    /// </summary>
    public static void StartUpdateMonitor(GatewayManager gatewayManager)
    {
        _updateMonitor?.Dispose();
        _updateMonitor = new UpdateMonitorService(gatewayManager);
        _updateMonitor.Start();
    }

    /// <summary>
    /// Checks for a client update before a new session starts. False when an update was started (the app exits).
    /// </summary>
    public static Task<bool> EnsureUpdateReadyBeforeConnectAsync(string reason)
    {
        return Task.Run(() =>
        {
            Log.Info($"[Program] Update check before connect ({reason})");
            if (UpdateChecker.CheckAndUpdate(() => true) != ZalmeTro.Guest.Update.UpdateCheckResult.Available)
            {
                return true;
            }

            _updateRuntime?.ResetRemoteSessionStateForUpdate();
            _updateRuntime?.RequestApplicationExit(0);
            return false;
        });
    }

    public static void SetLastActiveSessionToken(string? token)
    {
        lock (StateLock)
        {
            LastActiveSessionToken = token ?? string.Empty;
        }
    }

    public static void ResetRemoteSessionState(bool clearActiveSessionToken, bool preserveLoginIdForWebSession, string reason)
    {
        lock (StateLock)
        {
            IsRemoteConnecting = false;
            IsRemoteConnected = false;
            CurrentServerName = string.Empty;
            CurrentPcNumber = 0;
            if (clearActiveSessionToken)
            {
                LastActiveSessionToken = string.Empty;
            }
        }

        Log.Info($"[Program] Remote session state reset ({reason}, clearToken={clearActiveSessionToken}, keepWebLogin={preserveLoginIdForWebSession})");
        _app?.RequestRender();
    }

    public static void NotifyRemoteConnecting(string loginId, string serverName, int pcNumber, int remainingMinutes)
    {
        SetRemoteState(connecting: true, connected: false, serverName, pcNumber);
        Log.Info($"[Program] Remote connecting: {serverName} PC #{pcNumber} ({remainingMinutes} min)");
    }

    public static void NotifyRemoteConnected(string? loginId, string serverName, int pcNumber, int remainingMinutes)
    {
        SetRemoteState(connecting: false, connected: true, serverName, pcNumber);
        Log.Info($"[Program] Remote connected: {serverName} PC #{pcNumber} ({remainingMinutes} min)");
    }

    public static void NotifyRemoteDisconnected(string reason, int remainingMinutes)
    {
        lock (StateLock)
        {
            IsRemoteConnecting = false;
            IsRemoteConnected = false;
        }

        Log.Info($"[Program] Remote disconnected ({reason}), {remainingMinutes} min left");
        _app?.RequestRender();
    }

    public static void UpdateRemoteRemainingMinutes(int remainingMinutes)
    {
        lock (StateLock)
        {
            CurrentRemainingMinutes = remainingMinutes;
        }

        Log.Info($"[Program] Remote remaining time: {remainingMinutes} min");
    }

    /// <summary>
    /// A browser page drives the guest (status socket open): no modal dialogs while it does.
    /// </summary>
    public static void NotifyWebSessionStarted(string loginId, int timeBalanceMinutes, string sessionId)
    {
        lock (StateLock)
        {
            IsUiSuppressed = true;
        }

        Log.Info($"[Program] Web session started (login={loginId ?? "-"}, balance={timeBalanceMinutes} min, session={sessionId ?? "-"})");
    }

    public static void NotifyWebSessionEnded()
    {
        lock (StateLock)
        {
            IsUiSuppressed = false;
        }

        Log.Info("[Program] Web session ended");
    }

    private static void SetRemoteState(bool connecting, bool connected, string serverName, int pcNumber)
    {
        lock (StateLock)
        {
            IsRemoteConnecting = connecting;
            IsRemoteConnected = connected;
            CurrentServerName = serverName ?? string.Empty;
            CurrentPcNumber = pcNumber;
        }

        _app?.RequestRender();
    }

    /// <summary>
    /// The gateway ends the running session: tell the user, then disconnect after the grace period.
    /// </summary>
    internal static void HandleForceDisconnect(ForceDisconnectData data)
    {
        var app = _app;
        if (app == null)
        {
            return;
        }

        Log.Warning($"[Program] Forced disconnect from gateway: {data.Reason} ({data.Message}), grace {data.GracePeriod}s");
        app.ExecuteOnMainThread(() => app.ShowTrayBalloon("연결 종료", string.IsNullOrWhiteSpace(data.Message) ? data.Reason : data.Message, System.Windows.Forms.ToolTipIcon.Warning, 5000));
        _ = Task.Delay(TimeSpan.FromSeconds(Math.Max(0, data.GracePeriod))).ContinueWith(_ => app.ExecuteOnMainThread(() =>
        {
            if (app.SceneManager.CurrentScene is ScreenScene screenScene)
            {
                screenScene.Disconnect();
            }
        }));
    }
}
