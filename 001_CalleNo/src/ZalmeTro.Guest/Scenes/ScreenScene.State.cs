using System;
using System.Net.Http;
using System.Numerics;
using System.Threading;
using System.Threading.Tasks;
using Vortice.Direct3D11;
using ZalmeTro.Guest.Config;
using ZalmeTro.Guest.FileTransfer;
using ZalmeTro.Guest.Rendering;
using ZalmeTro.Guest.UI;

namespace ZalmeTro.Guest.Scenes;

/// <summary>
/// State shared by the ScreenScene parts: settings, connection and session-time flags,
/// FPS-mouse and panel state, layout, the remote cursor texture and the stats accumulators.
/// </summary>
public partial class ScreenScene
{
    // Win32 GetSystemMetrics indices (SM_CXCURSOR / SM_CYCURSOR); the values double as VK_RETURN
    // and ImGuiStyleVar.ItemSpacing where the parts use them.
    private const int CursorWidthMetric = 13;
    private const int CursorHeightMetric = 14;

    // Client/host size ratios above which the host's full screen resolution is requested.
    private const double HighWaterRatio = 0.97;
    private const double LowWaterRatio = 0.90;

    private const string WelcomeTitle = "원격 접속 안내";
    private const string WelcomeMessage =
        "원격 PC에 연결되었습니다.\n" +
        "화면 상단 가운데로 마우스를 가져가면 메뉴가 열립니다.\n" +
        "이용을 마치면 메뉴의 [종료] 버튼으로 접속을 끝내 주세요.";

    // Auto-reconnect window, the cap of one connect attempt and the pauses between attempts.
    private static readonly TimeSpan ControlTimeout = TimeSpan.FromSeconds(30);
    private static readonly TimeSpan MaxRetryDelay = TimeSpan.FromSeconds(10);
    private static readonly int[] RetryDelaysMs = { 0, 1000, 2000, 3000, 5000 };

    // How long the video plane counts as resizing after the client area last changed.
    private static readonly TimeSpan UiRefreshInterval = TimeSpan.FromMilliseconds(500);

    private static readonly TimeSpan SessionPolicyPollInterval = TimeSpan.FromSeconds(10);
    private static readonly string[] QualityLabels = { "낮음", "보통", "높음", "최고" };

    private static readonly HttpClient statusHttpClient = new HttpClient { Timeout = TimeSpan.FromSeconds(5) };
    private static readonly HttpClient probeHttpClient = new HttpClient { Timeout = TimeSpan.FromSeconds(3) };

    public string Name => "ScreenScene";

    // Read by the web bridge (GuestWebBridgeSceneFacade).
    public bool IsConnected => isConnected;
    public bool IsDisconnecting => disconnecting;
    public bool IsTransportConnected => remoteRuntime?.IsConnected ?? false;
    public DateTime ConnectedTime => connectedTime;
    public int RemainingMinutes => remainingMinutes;
    public string? SessionToken => activeSessionToken;
    public string ServerName => serverName;
    public long ConnectedUniqueId => connectedUniqueId;
    public string ServerIp => hostAddress;
    public int ServerPort => hostPort;

    // Read by the window host (ImGuiApp): no pointer to the host while input is locked; device loss recovers at the video's size.
    public bool IsInputLocked => inputLocked;
    public int RemoteVideoWidth => remoteWidth;
    public int RemoteVideoHeight => remoteHeight;

    // Settings (Guest3.ini [Settings]/[UI]).
    private ConfigManager? _config;
    private int protocol;
    private bool confineMouse;
    private bool alwaysOnTop;
    private bool fpsMouseMode;
    private bool isWaitingForSession;

    // Host stream.
    private ZalmeTro.Network.Protocol.ServerInfo? serverInfo;
    private int lastWidth;
    private int lastHeight;

    // Connection, reconnect and session-end state.
    private bool disconnecting;
    private bool hotkeyArmed;
    private bool isReconnecting;
    private bool isReconnectAllowed;
    private bool isStatusTransient;
    private bool isInterceptingKeyboard;
    private bool isHostSecure;
    private bool isPaused;
    private int reconnectAttempt;
    private int hostCloseCode;
    private bool isScheduledShutdown;
    private bool isScheduledShutdownPending;
    private ConnectStage scheduledDisconnectState = ConnectStage.Idle;
    private IClientFileTransferSession? fileTransferSession;
    private bool hasClipboardFiles;
    private TransferProgressForm? transferProgressForm;
    private string? transferSessionId;
    private DateTimeOffset? lastConnectionTime;
    private CancellationTokenSource? frameWorkerCts;
    private Task<AdminSessionActionSnapshot?>? sessionPolicyTask;
    private DateTime sessionPolicyPolledUtc = DateTime.MinValue;

    // Overlays, popups and notifications.
    private bool isProgressVisible;
    private bool isReconnectOverlayVisible;
    private bool isConnectFailedVisible;
    private bool isErrorWindowOpen;
    private Action? notificationAction;
    private bool hostInfoChecked;
    private Task<FrameBuffer>? hostInfoTask;
    private bool inputLocked;
    private bool isPaused2;

    // Top panel and settings dropdowns.
    private bool fpsMouseStartFailed;
    private bool fpsMouseHoldOff;
    private bool isClipboardSyncing;
    private bool fpsPopupOpen;
    private bool isMessageShown;
    private bool isCursorVisible;
    private float mouseWheelDelta;
    private Vector2 lastMousePosition;
    private Vector2 windowPosition;
    private Vector2 windowSize;
    private Vector2 cursorPosition;
    private Vector4 clipRect;
    private Vector4 leftPanelRect;
    private Vector4 paddingRect;
    private Vector4 bottomPanelRect;
    private Vector4 overlayPanelRect;
    private Vector4 backgroundColor;
    private Vector4 borderRect;
    private Vector4 infoPanelRect;

    // FPS mouse and pointer state.
    private bool fpsMouseActive;
    private bool fpsMouseSuppressed;
    private bool act;
    private float authTimeoutSeconds;
    private float authElapsedSeconds;
    private bool isLeftButtonDown;
    private bool isAuthenticated;
    private bool isMiddleButtonDown;
    private int keyCount;

    // Remote cursor overlay texture.
    private ID3D11Texture2D? cursorTexture;
    private ID3D11ShaderResourceView? cursorShaderView;
    private int cursorWidth;
    private int cursorHeight;
    private int cursorHotspotX;
    private int cursorHotspotY;

    // Layout of the video in the client area.
    private int clientWidth;
    private int clientHeight;
    private Vector2 textureSize;
    private int remoteWidth;
    private int remoteHeight;
    private int fallbackWidth;
    private int fallbackHeight;
    private float cursorSpeed;
    private float cursorAccel;
    private float cursorDeadzone;
    private float cursorSensitivity;
    private volatile bool isGpuRecovering;

    // Presented frames and the scene's own stage timings.
    private long lastDecodeUnixMs;
    private long decodeTotalMs;
    private int droppedFrameCount;
    private bool hasPendingMetrics;
    private int connectFailures;
    private float inputOffsetX;
    private float displayFps;
    private double smoothedFps;
    private double layoutStageMs;
    private double renderStageMs;
    private double presentStageMs;

    // Pipeline statistics, summed per stats window and averaged by RollStatsWindow.
    private DetailedStats? detailedStats;
    private string hardwareAccelMode = "Unknown";
    private long lastFrameTimestamp;
    private double bitrateValue;
    private int decodeFpsSampleCount;
    private float inputOffsetY;
    private float fpsValue;
    private int packetLossCount;
    private double e2eLatencySum;
    private double rttValue;
    private double freshnessLagSum;
    private double maxRttValue;
    private double avgRttValue;
    private double decodeQueueLatencySum;
    private double peakThroughputValue;
    private double averageFpsValue;
    private double decodeLatencySum;
    private double lossHistory;
    private double bandwidthHistory;
    private double bitrateSum;
    private long averageE2eLatencyMs;
    private double freshnessLagAvgMs;
    private double pingSeconds;
    private double pingMin;
    private double decodeQueueLatencyAvgMs;
    private double pingJitter;
    private double clientQueueLatencyAvgMs;
    private double decodeLatencyAvgMs;
    private double decodeRate;
    private double presentLatencyAvgMs;
    private long averageBitrate;
    private int inputSequence;
    private double fecPacketLossRate;
    private long fecLostPackets;
    private long fecTotalPackets;
}
