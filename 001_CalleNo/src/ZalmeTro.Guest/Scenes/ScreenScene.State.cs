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
    // Win32 GetSystemMetrics indices (SM_CXCURSOR / SM_CYCURSOR).
    private const int CursorWidthMetric = 13;
    private const int CursorHeightMetric = 14;

    // Client/host size ratios above which the host's full screen resolution is requested.
    private const double MinWidthRatio = 0.97;
    private const double MinHeightRatio = 0.90;

    private const string WelcomeTitle = "원격 접속 안내";
    private const string WelcomeMessage =
        "원격 PC에 연결되었습니다.\n" +
        "화면 상단 가운데로 마우스를 가져가면 메뉴가 열립니다.\n" +
        "이용을 마치면 메뉴의 [종료] 버튼으로 접속을 끝내 주세요.";

    // Auto-reconnect window, the cap of one connect attempt and the pauses between attempts.
    private static readonly TimeSpan AutoReconnectWindow = TimeSpan.FromSeconds(30);
    private static readonly TimeSpan MaxAttemptTimeout = TimeSpan.FromSeconds(10);
    private static readonly int[] RetryDelaysMs = { 0, 1000, 2000, 3000, 5000 };

    // How long the video plane counts as resizing after the client area last changed.
    private static readonly TimeSpan ResizeSettleTime = TimeSpan.FromMilliseconds(500);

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
    private bool showStats;

    // Host stream.
    private ZalmeTro.Network.Protocol.ServerInfo? serverInfo;
    private int lastWidth;
    private int lastHeight;

    // Connection, reconnect and session-end state.
    private bool disconnecting;
    private bool isWaitingForVideo;
    private bool hasEntered;
    private bool isAutoReconnecting;
    private bool isStatusTransient;
    private bool isInterceptingKeyboard;
    private bool isTimeExpiryHandled;
    private bool isFrameStallRecoveryActive;
    private int reconnectAttempt;
    private int autoReconnectGeneration;
    private bool isScheduledShutdown;
    private bool isScheduledShutdownPending;
    private ScheduledShutdownStage scheduledDisconnectState = ScheduledShutdownStage.Idle;
    private IClientFileTransferSession? fileTransferSession;
    private bool hasClipboardFiles;
    private TransferProgressForm? transferProgressForm;
    private string? transferSessionId;
    private DateTimeOffset? lastConnectionTime;
    private CancellationTokenSource? frameWorkerCts;
    private Task<AdminSessionActionSnapshot?>? sessionPolicyTask;
    private DateTime sessionPolicyPolledUtc = DateTime.MinValue;

    // Overlays, popups and notifications.
    private bool isToastVisible;
    private bool isReconnectOverlayVisible;
    private bool isConnectFailedVisible;
    private bool isErrorWindowOpen;
    private Action? notificationAction;
    private bool welcomeTextChecked;
    private Task<WelcomePopupText>? welcomeTextTask;
    private bool inputLocked;
    private bool isWelcomePopupOpen;

    // Top panel and settings dropdowns.
    private bool isSettingsMenuOpen;
    private bool isShutdownMenuOpen;
    private bool isQualityMenuOpen;
    private bool fpsPopupOpen;
    private bool isTransportMenuOpen;
    private bool isDraggingTopPanel;
    private float topPanelReveal;
    private Vector2 topPanelDragOffset;
    private Vector2 qualityButtonPos;
    private Vector2 frameRateButtonPos;
    private Vector2 transportButtonPos;
    private Vector4 topPanelRect;
    private Vector4 settingsMenuRect;
    private Vector4 qualityMenuRect;
    private Vector4 frameRateMenuRect;
    private Vector4 transportMenuRect;
    private Vector4 shutdownMenuRect;
    private Vector4 statusPanelRect;
    private Vector4 infoPanelRect;

    // FPS mouse and pointer state.
    private bool fpsMouseActive;
    private bool isNotificationVisible;
    private bool act;
    private float fpsMouseRemainderX;
    private float fpsMouseRemainderY;
    private bool isLeftButtonDown;
    private bool isRightButtonDown;
    private bool isMiddleButtonDown;
    private int loggedMouseButtonCount;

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
    private Vector2 clientSize;
    private int remoteWidth;
    private int remoteHeight;
    private int videoWidth;
    private int videoHeight;
    private float videoOffsetX;
    private float videoOffsetY;
    private float videoRenderWidth;
    private float videoRenderHeight;
    private volatile bool isGpuRecovering;

    // Presented frames and the scene's own stage timings.
    private long lastFrameCaptureTime;
    private long lastFrameRenderCompleteTime;
    private int frameCount;
    private bool hasPendingMetrics;
    private int presentedFrameCount;
    private float presentFpsAverage;
    private float displayFps;
    private double sceneStateMs;
    private double sceneVideoMs;
    private double sceneInputMs;
    private double sceneUiMs;

    // Pipeline statistics, summed per stats window and averaged by RollStatsWindow.
    private DetailedStats? detailedStats;
    private string hardwareAccelMode = "Unknown";
    private long lastFrameTimestamp;
    private double decodeFpsSum;
    private int decodeFpsSampleCount;
    private float decodeFpsAverage;
    private float smoothedDecodeFps;
    private int detailedStatsCount;
    private double e2eLatencySum;
    private double userVisibleLatencySum;
    private double freshnessLagSum;
    private double serverLatencySum;
    private double transportLatencySum;
    private double decodeQueueLatencySum;
    private double renderQueueLatencySum;
    private double clientQueueLatencySum;
    private double decodeLatencySum;
    private double renderLatencySum;
    private double presentLatencySum;
    private double bitrateSum;
    private long averageE2eLatencyMs;
    private double freshnessLagAvgMs;
    private double serverLatencyAvgMs;
    private double transportLatencyAvgMs;
    private double decodeQueueLatencyAvgMs;
    private double renderQueueLatencyAvgMs;
    private double clientQueueLatencyAvgMs;
    private double decodeLatencyAvgMs;
    private double renderLatencyAvgMs;
    private double presentLatencyAvgMs;
    private long averageBitrate;
    private int lastDroppedFrames;
    private double fecPacketLossRate;
    private long fecLostPackets;
    private long fecTotalPackets;
}
