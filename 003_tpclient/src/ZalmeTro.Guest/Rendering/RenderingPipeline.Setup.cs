/*
 * Sets up the pipeline's connection state and the hooks that keep it consistent. It builds four
 * TCP connections (control, video, audio and input) and installs them as one set under a lock.
 * Each connection's handlers ignore events once that connection has been replaced. A control
 * disconnect takes the auxiliary channels down with it and marks the control reconnect stage as
 * failed. A video or input disconnect during an active session starts per-channel recovery, and an
 * audio disconnect queues UDP audio recovery. The file also wires decoder events, sets up cursor
 * sync, picks a size for decoder recovery and schedules NVDEC zero-copy rearms with exponential
 * backoff, using fields shared by the rest of the partial class.
 */
using System;
using System.Buffers;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using Vortice.Direct3D11;
using ZalmeTro.Guest.Audio;
using ZalmeTro.Guest.Clipboard;
using ZalmeTro.Guest.Decoding;
using ZalmeTro.Guest.Input;
using ZalmeTro.Guest.Network;
using ZalmeTro.Network.Protocol;
using ZalmeTro.Shared.Clipboard;

namespace ZalmeTro.Guest.Rendering
{
    public sealed partial class RenderingPipeline : ZalmeTro.Guest.Clipboard.IClipboardLoopGuard, IDisposable
    {
        /// <summary>
        /// Current control connection. Only InitializeConnectionSet replaces it, together with the
        /// three auxiliary connections. Every handler compares against this field, so events from a
        /// replaced connection are dropped.
        /// </summary>
        private TcpConnection _connection;
        private TcpConnection _videoConnection;
        private TcpConnection _audioConnection;
        private TcpConnection _inputConnection;
        private UdpInputClient _udpAudioClient;
        /// <summary>
        /// Reading LatestRemoteCursorPosition returns a copy of this value. The value is a Nullable
        /// struct, so HasValue tells whether any cursor position has been stored yet.
        /// </summary>
        private bool _disconnected;
        private bool _videoChannelAttached;
        private bool _audioChannelAttached;
        private bool _inputChannelAttached;
        private IVideoTransport _videoTransport;
        private int _videoProtocol;
        private string _serverHost;
        private string _attachSessionToken;
        private int _attachPcSessionId;
        private long _attachGuestUniqueId;
        private string _attachLeaseId;
        private string _attachLeaseExpiresAt;
        private int? _attachDeviceEpoch;
        private string _attachProducerVersion;
        private bool _attachCapabilityDeviceEpoch;
        private bool _attachCapabilityStructuredDecision;
        private bool _attachCapabilityPlannedDisconnectV1;
        private int _streamGenerationId;
        private int _streamProfileVersion;
        /// <summary>
        /// Held while the four connection fields are reassigned, so that no other holder of this
        /// lock sees a mix of old and new connections.
        /// </summary>
        private readonly object _connectionSwapLock = new object();
        private readonly object _decoderStateLock = new object();
        /// <summary>
        /// Guards every _pendingNvdecZeroCopyRearm* field, the wait-log timestamp and
        /// _nvdecZeroCopyRecoveryBackoffStep. Both ClearPendingNvdecZeroCopyRearm and
        /// SchedulePendingNvdecZeroCopyRearm take it before touching them.
        /// </summary>
        private readonly object _nvdecZeroCopyRearmLock = new object();
        /// <summary>
        /// NvdecZeroCopyRearmAction.None means no rearm is pending. Clearing resets it to None, and
        /// scheduling compares against it to skip duplicates.
        /// </summary>
        private NvdecZeroCopyRearmAction _pendingNvdecZeroCopyRearmAction;
        /// <summary>
        /// UTC time at which the pending rearm becomes due. It is DateTime.MinValue while nothing
        /// is pending.
        /// </summary>
        private DateTime _pendingNvdecZeroCopyRearmUtc = DateTime.MinValue;
        private string _pendingNvdecZeroCopyRearmReason = "";
        private int _pendingNvdecZeroCopyRearmWidth;
        private int _pendingNvdecZeroCopyRearmHeight;
        private DateTime _lastNvdecZeroCopyRearmWaitLogUtc = DateTime.MinValue;
        /// <summary>
        /// Backoff exponent for scheduled rearms. Scheduling with backoff keeps it in the range 1
        /// to 4, and it returns to 0 only when a clear passes restoreDecodeBlocked.
        /// </summary>
        private int _nvdecZeroCopyRecoveryBackoffStep;
        private DateTime _lastNvdecGraphicsRecoveryRetryUtc = DateTime.MinValue;
        private int _nvdecGraphicsRecoveryRetryCount;
        private DateTime _lastDecoderRecoveryActionUtc = DateTime.MinValue;
        private DateTime _resolutionChangeStartTime = DateTime.MinValue;
        private int _lastDecoderRecoveryWidth;
        private int _lastDecoderRecoveryHeight;
        private bool _windowMinimized;
        private bool _windowResizeLoopActive;
        private DateTime _windowInteractionNoDecodeSuppressedUntilUtc = DateTime.MinValue;
        private string _windowInteractionNoDecodeSuppressionReason = "";
        private int _consecutiveLatencyRegressionSamples;
        private DateTime _lastLatencyRegressionLogTime = DateTime.MinValue;
        private DateTime _lastVideoEnvelopeParseFailureLogTime = DateTime.MinValue;
        private DateTime _lastInputChannelUnavailableLogTime = DateTime.MinValue;
        private int _videoChannelRetryScheduled;
        private int _audioChannelRetryScheduled;
        private int _inputChannelRetryScheduled;
        private DateTime _lastAuxiliaryReconnectEscalationUtc = DateTime.MinValue;
        private CancellationTokenSource _auxiliaryChannelRetryCts = new CancellationTokenSource();
        private readonly object _auxiliaryRetryLock = new object();
        private readonly object _controlReconnectStateLock = new object();
        /// <summary>
        /// Starts as Connected. The control connection's disconnect handler moves it to Failed,
        /// tagged with the current _controlReconnectGeneration.
        /// </summary>
        private ControlReconnectStage _controlReconnectStage = ControlReconnectStage.Connected;
        /// <summary>
        /// The disconnect handler reads this with Volatile.Read, so it sees the latest generation
        /// written by another thread.
        /// </summary>
        private int _controlReconnectGeneration;
        private DateTime _lastControlTransportFaultUtc = DateTime.MinValue;
        private DateTime _lastAuxiliaryTransportFaultUtc = DateTime.MinValue;
        private ID3D11Device _d3d11Device;
        private ClipboardMonitor _clipboardMonitor;
        private bool _cursorStreamingEnabled = true;
        private CursorSync _cursorSync;
        private readonly object _remoteCursorPositionLock = new object();
        private CursorPositionPacket? _latestRemoteCursorPosition;
        private bool _isReceiving;
        private int _packetsReceived;
        private int _framesDecoded;
        private DateTime _lastStatsTime = DateTime.UtcNow;
        private bool _firstFrameDecoded;
        private int _firstFrameRenderedSentFlag;
        private long _bytesReceived;
        /// <summary>
        /// Volatile because HostSupportsPlannedDisconnect reads it without a lock and may run on a
        /// different thread from the writer.
        /// </summary>
        private volatile bool _hostSupportsPlannedDisconnectV1;
        private DateTime? _scheduledDisconnectAtUtc;
        private readonly object _plannedDisconnectAckLock = new object();
        private bool _sessionTerminating;
        private string _terminalDisconnectReason;
        private TaskCompletionSource<PlannedDisconnectAck> _pendingPlannedDisconnectAck;
        private string _scheduledDisconnectState;
        private int _lastVideoFirstNalType = -1;
        private readonly byte[] _lastVideoPrefix = new byte[64];
        private DateTime _connectionStartTime = DateTime.UtcNow;
        private int _consecutivePacketsWithoutDecodedFrame;
        private bool _lastPacketProducedDecodedFrame;
        private int _lastVideoH264Size;
        private long _lastVideoCaptureUs;
        private long _lastVideoEncodeDoneUs;
        private bool _lastVideoHasIdr;
        bool _lastVideoHasSps;
        bool _lastVideoHasPps;
        private VideoFrameKind _lastVideoFrameKind;
        private VideoFrameKind _lastQueuedFrameKind;
        private int _lastVideoPrefixLen;
        private int _totalFramesReceived;
        private int _totalFramesDecoded;
        private int _totalFramesDropped;
        private long _totalBytesReceived;
        private int _totalPacketsReceived;
        private int _framesInLastSecond;
        private long _bytesInLastSecond;
        private ServerInfo? _serverInfo = null;
        private int _serverInfoCount = 0;
        private int _currentServerWidth = 0;
        private int _currentServerHeight = 0;
        private const int ServerResolutionSettleMs = 350;
        private int _pendingServerWidth = 0;
        private int _pendingServerHeight = 0;
        private DateTime _pendingServerResolutionSinceUtc = DateTime.MinValue;
        private DateTime _pendingServerResolutionApplyUtc = DateTime.MinValue;
        private int _targetOutputWidth = 0;
        private int _targetOutputHeight = 0;
        private readonly object _timeSyncStateLock = new object();
        private readonly object _renderMetricsLock = new object();
        private readonly object _decodeTimingLock = new object();
        private readonly Dictionary<long, VideoFrameDecodeMetadata> _decodeMetadataByCaptureUs = new Dictionary<long, VideoFrameDecodeMetadata>();
        private readonly Queue<(long CaptureUnixUs, long Sequence)> _decodeMetadataOrder = new Queue<(long CaptureUnixUs, long Sequence)>();
        private long _serverTimeOffset = 0;
        private double _currentE2ELatencyMs = 0;
        private double _currentUserVisibleLatencyMs = 0;
        private double _currentFreshnessLagMs = 0;
        private long _currentCaptureUnixUs = 0;
        private long _pendingTimeSyncRequestClientUnixMs = 0;
        private long _lastTimeSyncRoundTripMs = 0;
        private Timer _timeSyncTimer;
        private Timer _udpAudioPingTimer;
        private byte[] _h264Buffer;
        private double _currentServerLatencyMs = 0;
        private double _currentTransportLatencyMs = 0;
        private double _currentNetworkLatencyMs = 0;
        private double _currentDecodeQueueLatencyMs = 0;
        private double _currentRenderQueueLatencyMs = 0;
        private double _currentClientQueueLatencyMs = 0;
        private double _currentDecodeLatencyMs = 0;
        private double _currentRenderLatencyMs = 0;
        private double _currentPresentLatencyMs = 0;
        private double _currentVideoComposeLatencyMs = 0;
        private double _currentSceneCpuLatencyMs = 0;
        private double _currentImGuiDrawLatencyMs = 0;
        private double _currentSceneStateLatencyMs = 0;
        private double _currentSceneVideoLatencyMs = 0;
        private double _currentSceneInputLatencyMs = 0;
        private double _currentSceneUiLatencyMs = 0;
        private double _currentUiPrepLatencyMs = 0;
        private double _currentVideoPumpLatencyMs = 0;
        private double _currentVideoPumpDequeueLatencyMs = 0;
        private double _currentVideoPumpDecodeLatencyMs = 0;
        private double _currentVideoDrainLatencyMs = 0;
        private double _currentVideoPickupLatencyMs = 0;
        private double _currentVideoMutexLatencyMs = 0;
        private double _currentVideoRecreateLatencyMs = 0;
        private double _currentVideoEnsureLatencyMs = 0;
        private double _currentVideoCopyLatencyMs = 0;
        private double _currentVideoConvertLatencyMs = 0;
        private double _currentVideoFinalizeLatencyMs = 0;
        private double _currentDecodePacketQueuePrepLatencyMs = 0;
        private double _currentDecodePacketPayloadCopyLatencyMs = 0;
        private double _currentDecodePacketSubmitLatencyMs = 0;
        private double _currentDecodePacketFinalizeLatencyMs = 0;
        private long _pendingPacketReceiveClientUnixMs = 0;
        private long _pendingDecoderDequeueClientUnixMs = 0;
        private long _pendingDecodeStartClientUnixMs = 0;
        private long _pendingDecodeEndClientUnixMs = 0;
        private uint _pendingDecodedSourceFrameNumber = 0;
        private uint _lastFrameReadySourceFrameNumber = 0;
        private long _lastFrameReadyCaptureUnixUs = 0;
        private long _decodeMetadataSequence = 0;
        private const int MaxDecodeMetadataEntries = 512;
        private long _lastFrameReadyPacingClientUnixMs = 0;
        private long _lastPacketReceivePacingClientUnixMs = 0;
        private long _lastDecodeEndPacingClientUnixMs = 0;
        private long _lastCapturePacingUnixUs = 0;
        private double _currentParserSendLatencyMs = 0;
        private double _currentReceiveDrainLatencyMs = 0;
        private double _currentReceiveCallLatencyMs = 0;
        private double _currentGpuWrapLatencyMs = 0;
        private double _currentGpuTextureRefLatencyMs = 0;
        private double _currentGpuSnapshotPrepareLatencyMs = 0;
        private double _currentGpuSnapshotCopySubmitLatencyMs = 0;
        private double _currentGpuSnapshotFrameAllocLatencyMs = 0;
        private double _currentFrameBuildLatencyMs = 0;
        private double _currentFrameDispatchLatencyMs = 0;
        private double _currentGpuSnapshotCopyLatencyMs = 0;
        private bool _currentSnapshotModeActive = false;
        private int _currentSnapshotPoolBusyCount = 0;
        private int _currentPurgeEventsPerSecond = 0;
        private int _snapshotPressureSeconds = 0;
        private int _snapshotStableSeconds = 0;
        private int _lastSnapshotPoolBusyTotal = 0;
        private AudioPlayer _audioPlayer;
        private DateTime _lastUdpAudioRecoveryAttemptUtc = DateTime.MinValue;
        private DateTime _lastAudioTcpFallbackAttemptUtc = DateTime.MinValue;
        private DateTime _lastUdpAudioPacketReceivedUtc = DateTime.MinValue;
        private int _udpAudioRecoveryInProgress = 0;
        private bool _udpAudioInitialized = false;
        private bool _audioTcpFallbackActive = false;
        private readonly object _startupMilestoneLock = new object();
        private readonly HashSet<string> _startupMilestonesLogged = new HashSet<string>(StringComparer.Ordinal);
        private Thread _decoderThread;
        private volatile bool _decoderThreadRunning = false;
        private IVideoDecoder _decoder;
        private readonly ConcurrentQueue<VideoFramePacket> _frameQueue = new ConcurrentQueue<VideoFramePacket>();
        private readonly object _frameQueueLock = new object();
        private readonly AutoResetEvent _frameAvailable = new AutoResetEvent(false);
        private VideoFramePacket? _pendingIdrFrame = null;
        private int _framesIn = 0;
        private int _framesOut = 0;
        private int _queuedFrames = 0;
        private int _renderThreadDecodeModeLogged;
        private const int MAX_QUEUE_SIZE = 3;
        private const long MAX_QUEUE_LATENCY_MS = 100;
        private const int GPU_PRESSURE_MAX_QUEUE_SIZE = 4;
        private const int GPU_DEFAULT_MAX_QUEUE_SIZE = 6;
        private const int GPU_JITTER_MAX_QUEUE_SIZE = 5;
        private const int AMD_HYBRID_MAX_QUEUE_SIZE = 2;
        private const double LATENCY_REGRESSION_THRESHOLD_MS = 150;
        private const int LATENCY_REGRESSION_SAMPLE_THRESHOLD = 3;
        private const int AUXILIARY_CHANNEL_RETRY_ATTEMPTS = 5;
        private int _droppedFramesByQueue = 0;
        private int _droppedFramesByLatency = 0;
        private DateTime _lastLowLatencyDropLogTime = DateTime.MinValue;
        private DateTime _lastStaleVideoFrameLogTime = DateTime.MinValue;
        private DateTime _lastFrameReceivedTime = DateTime.MinValue;
        private DateTime _lastVideoPacketReceivedTime = DateTime.MinValue;
        private int _droppedFramesOld = 0;
        private int _disposableFramesDropped = 0;
        private int _requestedIdrCount = 0;
        private int _stalePurgeEventsSinceLastStats = 0;
        private uint _lastAcceptedVideoFrameNumber = 0;
        private uint _lastAcceptedLiveVideoFrameNumber = 0;
        private const int NvdecGraphicsRecoveryRetryLimit = 1;
        private uint _lastVideoFrameNumber = 0;
        private int _consecutiveDecodeFailures = 0;
        private const int MAX_DECODE_FAILURES = 3;
        private Timer _frameWatchdogTimer;
        private const int FRAME_WATCHDOG_INTERVAL_MS = 60000;
        private bool _watchdogEnabled = false;
        private int _consecutiveNoDecodeSeconds = 0;
        private bool _sessionNvdecSdkDisabled = false;
        private string _codecName;
        private bool _useGpuPipe;
        private bool _decoderReinitializing = false;
        private bool _waitingForKeyframe = false;
        private bool _recoveryParameterSetsObserved = false;
        private bool _resizeHazardDecodeSuspended = false;
        private int _pendingDecoderValidationWidth = 0;
        private int _pendingDecoderValidationHeight = 0;
        private int _pendingDecoderValidationPreviousWidth = 0;
        private int _pendingDecoderValidationPreviousHeight = 0;
        private int _pendingDecoderValidationPreviousFrameDropCount = 0;
        private bool _pendingDecoderValidation = false;
        private DateTime _lastGenerationReadySentUtc = DateTime.MinValue;
        private int _lastGenerationReadySentId = -1;
        private DateTime _lastRecoveryIdrRequestUtc = DateTime.MinValue;
        private DateTime _lastRecoveryIdrRetryLogUtc = DateTime.MinValue;
        private string _screenEndReason = "user";
        /// <summary>
        /// The static clipboard values come straight from ClipboardSetTracker. The explicit
        /// IClipboardLoopGuard members below return the same values, so callers using the interface
        /// and callers using the class see identical data.
        /// </summary>
        public static string LastClipboardSetText => ClipboardSetTracker.LastSetText;
        public static DateTime LastClipboardSetTime => ClipboardSetTracker.LastSetTime;
        DateTime ZalmeTro.Guest.Clipboard.IClipboardLoopGuard.LastClipboardSetTime => LastClipboardSetTime;
        string ZalmeTro.Guest.Clipboard.IClipboardLoopGuard.LastClipboardSetText => LastClipboardSetText;
        /// <summary>
        /// Settable by the owner. It is read as a shared lock object elsewhere in the class.
        /// </summary>
        public object GraphicsSynchronizationRoot { get; set; }
        private long _nextFrameReadySequenceId = 0;

        
        public TcpConnection TcpConnection => _connection;
        public ClipboardMonitor ClipboardMonitor => _clipboardMonitor;
        public event Action<List<string>> OnClipboardFileNotification;
        public event Action<int, long> OnClipboardPasteComplete;
        public string ClipboardPasteDestination { get; set; } = string.Empty;

        public event Action<DecodedVideoFrame> OnFrameReady;
        public event Action<string> OnError;
        public event Action<RenderingStats> OnStatsUpdated;
        public event Action<DetailedStats> OnDetailedStats;
        public event Action<ServerInfo> OnServerInfoReceived;
        public event Action<CursorPositionPacket> OnCursorPositionReceived;
        public event Action<int, bool, bool> OnSessionRuntimeStatusReceived;
        public event Action<bool, DateTime?, string, bool> OnPlannedDisconnectStateChanged;
        public event Action OnConnected;
        public event Action OnDisconnected;
        public event Action<TcpConnection> OnControlConnectionChanged;
        public event Action<string, int, int> OnGraphicsDeviceRecoveryRequested;

        /// <summary>
        /// Dereferences _connection without a null check. This holds because the constructor's
        /// InitializeConnectionSet call always assigns a connection before any caller can reach
        /// this property.
        /// </summary>
        public bool IsConnected => _connection.IsConnected;
        public bool HostSupportsPlannedDisconnect => _hostSupportsPlannedDisconnectV1;
        /// <summary>
        /// True as soon as a non-blank terminal disconnect reason has been recorded. Null, empty or
        /// whitespace-only reasons leave auto-reconnect allowed.
        /// </summary>
        public bool ShouldSuppressAutoReconnect => !string.IsNullOrWhiteSpace(_terminalDisconnectReason);
        public string TerminalDisconnectReason => _terminalDisconnectReason;
        public TcpConnection TcpClient => _connection;
        
        /// <summary>
        /// Reads straight from _decoder, which the constructor leaves null. These two properties
        /// are only usable after a decoder has been assigned.
        /// </summary>
        public int Width => _decoder.Width;
        public int Height => _decoder.Height;
        public bool UsesRenderThreadDecode => ShouldDecodeOnRenderThread();
        public bool HasQueuedVideoPackets => GetQueuedFrameCount() > 0;
        /// <summary>
        /// True while any of three things holds: the first frame is still awaiting presentation, a
        /// keyframe is awaited, or decoder validation is pending. Any one of them is enough.
        /// </summary>
        public bool RequiresImmediatePresentOnFrameReady => IsWaitingForFirstFramePresentation() || _waitingForKeyframe || _pendingDecoderValidation;
        /// <summary>
        /// Goes through LatestRemoteCursorPosition, so it also takes _remoteCursorPositionLock.
        /// </summary>
        public bool HasRemoteCursorPosition => LatestRemoteCursorPosition.HasValue;
        public CursorPositionPacket? LatestRemoteCursorPosition
        {
            get
            {
                // The lock makes the read of the nullable struct happen as one step, so a
                // concurrent writer cannot leave a half-written position. The caller receives a
                // copy.
                lock (_remoteCursorPositionLock)
                {
                    return _latestRemoteCursorPosition;
                }
            }
        }

        /// <summary>
        /// Fixed to true. The audio connection's disconnect handler reads it to choose UDP recovery
        /// over the TCP auxiliary reconnect path.
        /// </summary>
        private static bool PreferUdpAudioTransport => true;
        private bool _audioPlaybackEnabled = true;

        public void SetVideoProtocol(int videoProtocol)
        {
            _videoProtocol = 0;
        }

        /// <summary>
        /// Builds a fresh set of four connections and swaps them in under _connectionSwapLock. It
        /// then points the clipboard monitor at the new control connection, optionally raises
        /// OnControlConnectionChanged, and disposes the old set last. Disposal happens after the
        /// swap, so any event an old connection raises while being disposed fails its
        /// ReferenceEquals check and is ignored.
        /// </summary>
        private void InitializeConnectionSet(bool notifyControlChange)
        {
            TcpConnection oldControlConnection = null;
            TcpConnection oldVideoConnection = null;
            TcpConnection oldAudioConnection = null;
            TcpConnection oldInputConnection = null;
            // The connections are created before the lock is taken, so the lock only covers four
            // field assignments.
            var newControlConnection = CreateControlConnection();
            var newVideoConnection = CreateVideoConnection();
            var newAudioConnection = CreateAudioConnection();
            var newInputConnection = CreateInputConnection();

            lock (_connectionSwapLock)
            {
                // On the first call, from the constructor, _connection is still null and nothing
                // is captured for disposal. The four fields are always assigned together, so a
                // non-null control field means the other three were set as well.
                if (_connection != null)
                {
                    oldControlConnection = _connection;
                    oldVideoConnection = _videoConnection;
                    oldAudioConnection = _audioConnection;
                    oldInputConnection = _inputConnection;
                }

                _connection = newControlConnection;
                _videoConnection = newVideoConnection;
                _audioConnection = newAudioConnection;
                _inputConnection = newInputConnection;
            }

            // The clipboard monitor may not exist yet, hence the null-conditional. When it does
            // exist, it is moved onto the new control connection before subscribers are told about
            // the change.
            _clipboardMonitor?.SetTcpConnection(newControlConnection);
            // The constructor passes false, because no handler can be subscribed to the event
            // while the object is still being constructed.
            if (notifyControlChange)
            {
                OnControlConnectionChanged?.Invoke(newControlConnection);
            }

            // The old connections are disposed outside the lock. The null-conditional calls make
            // the first-time case, where every old reference is null, a no-op.
            oldControlConnection?.Dispose();
            oldVideoConnection?.Dispose();
            oldAudioConnection?.Dispose();
            oldInputConnection?.Dispose();
        }

        /// <summary>
        /// Creates the control connection. Its packets go to HandlePacketReceived, its disconnect
        /// tears down the whole session's channels, and its errors are forwarded through OnError
        /// with a "Connection: " prefix.
        /// </summary>
        private TcpConnection CreateControlConnection()
        {
            var connection = new TcpConnection("control");
            connection.OnPacketReceived += (type, payload) =>
            {
                // A connection that InitializeConnectionSet has already replaced may still deliver
                // packets. This check drops them so they never reach HandlePacketReceived.
                if (!ReferenceEquals(_connection, connection))
                {
                    return;
                }

                HandlePacketReceived(type, payload);
            };
            connection.OnDisconnected += () =>
            {
                if (!ReferenceEquals(_connection, connection))
                {
                    return;
                }

                // A fault time is recorded only if the pipeline was actively receiving. A
                // disconnect during setup or after receiving has stopped does not count as a
                // transport fault.
                if (_isReceiving)
                {
                    _lastControlTransportFaultUtc = DateTime.UtcNow;
                }
                // Cleared before the auxiliary connections are disconnected below. When their own
                // disconnect handlers then check _isReceiving, they skip per-channel recovery, and
                // only this control-level failure path runs.
                _isReceiving = false;
                // Auxiliary retries are reset first, then the reconnect stage is marked Failed.
                // The generation is tagged with the current value at the moment of the disconnect.
                ResetAuxiliaryChannelRetryLoop("control_disconnected");
                TransitionControlReconnectStage(
                    ControlReconnectStage.Failed,
                    System.Threading.Volatile.Read(ref _controlReconnectGeneration),
                    "control_disconnected");
                // All three attach flags are cleared before the channels are disconnected, so
                // nothing treats them as attached while they close.
                _videoChannelAttached = false;
                _audioChannelAttached = false;
                _inputChannelAttached = false;
                _videoConnection.Disconnect();
                _audioConnection.Disconnect();
                _inputConnection.Disconnect();
                Console.WriteLine("[PIPELINE] TCP disconnected (clean close by remote)");
                // The message says "clean close by remote", but the same handler runs for every
                // disconnect this connection reports.
                OnDisconnected?.Invoke();
            };
            // An error only records the fault time (while receiving) and forwards a "Connection:
            // "-prefixed message. It leaves the receiving flag and the auxiliary channels
            // untouched.
            connection.OnError += (error) =>
            {
                if (!ReferenceEquals(_connection, connection))
                {
                    return;
                }

                if (_isReceiving)
                {
                    _lastControlTransportFaultUtc = DateTime.UtcNow;
                }
                Console.WriteLine("[PIPELINE] TCP error: " + error);
                OnError?.Invoke("Connection: " + error);
            };
            // Assembler diagnostics are logged only for the current control connection. Messages
            // from a replaced one are discarded silently.
            connection.OnDiagnostic += diag =>
            {
                if (ReferenceEquals(_connection, connection))
                {
                    Console.WriteLine("[WARN] Network assembler: " + diag);
                }
            };
            return connection;
        }

        /// <summary>
        /// Creates the video connection. Its packets go to HandleVideoChannelPacketReceived rather
        /// than the shared packet handler, and each handler returns early once this connection has
        /// been replaced.
        /// </summary>
        private TcpConnection CreateVideoConnection()
        {
            var connection = new TcpConnection("video");
            connection.OnPacketReceived += (type, payload) =>
            {
                if (!ReferenceEquals(_videoConnection, connection))
                {
                    return;
                }

                HandleVideoChannelPacketReceived(type, payload);
            };
            connection.OnDisconnected += () =>
            {
                if (!ReferenceEquals(_videoConnection, connection))
                {
                    return;
                }

                // The attached flag is cleared on any disconnect of the current video connection.
                // Recovery runs only while the session is receiving, which excludes the
                // control-disconnect cascade, because that clears _isReceiving first.
                _videoChannelAttached = false;
                Console.WriteLine("[PIPELINE] Video TCP channel disconnected");
                if (_isReceiving)
                {
                    // Records an auxiliary fault rather than a control fault, so control and
                    // auxiliary fault times stay separate.
                    _lastAuxiliaryTransportFaultUtc = DateTime.UtcNow;
                    LogChannelConnectFailure("video", "disconnected");
                    HandleAuxiliaryChannelDisconnected("video");
                }
            };
            // Errors on the video channel are only logged. They do not raise OnError and do not
            // change any state.
            connection.OnError += error =>
            {
                if (ReferenceEquals(_videoConnection, connection))
                {
                    Console.WriteLine("[PIPELINE] Video TCP error: " + error);
                }
            };
            connection.OnDiagnostic += diag =>
            {
                if (ReferenceEquals(_videoConnection, connection))
                {
                    Console.WriteLine("[WARN] Video network assembler: " + diag);
                }
            };
            return connection;
        }

        /// <summary>
        /// Creates the audio connection. Its packets go to the same HandlePacketReceived as the
        /// control connection.
        /// </summary>
        private TcpConnection CreateAudioConnection()
        {
            var connection = new TcpConnection("audio");
            connection.OnPacketReceived += (type, payload) =>
            {
                if (!ReferenceEquals(_audioConnection, connection))
                {
                    return;
                }

                HandlePacketReceived(type, payload);
            };
            connection.OnDisconnected += () =>
            {
                if (!ReferenceEquals(_audioConnection, connection))
                {
                    return;
                }

                // Both the attach flag and the TCP-fallback flag are cleared, so audio is no
                // longer marked as running over TCP once this channel drops.
                _audioChannelAttached = false;
                _audioTcpFallbackActive = false;
                Console.WriteLine("[PIPELINE] Audio TCP channel disconnected");
                if (_isReceiving)
                {
                    // PreferUdpAudioTransport is fixed to true. Losing the audio TCP channel
                    // therefore queues UDP audio recovery, and no auxiliary fault time is
                    // recorded.
                    if (PreferUdpAudioTransport)
                    {
                        ZalmeTro.Guest.Logging.Log.Info("[Phase19Shadow] audio_tcp_fallback_disconnected reason=udp_preferred");
                        QueueUdpAudioRecovery("audio_tcp_disconnected");
                    }
                    else
                    {
                        _lastAuxiliaryTransportFaultUtc = DateTime.UtcNow;
                        LogChannelConnectFailure("audio", "disconnected");
                        HandleAuxiliaryChannelDisconnected("audio");
                    }
                }
            };
            // Audio channel errors are logged only, like the video channel's.
            connection.OnError += error =>
            {
                if (ReferenceEquals(_audioConnection, connection))
                {
                    Console.WriteLine("[PIPELINE] Audio TCP error: " + error);
                }
            };
            return connection;
        }

        /// <summary>
        /// Creates the input connection. No packet handler is subscribed; only disconnect and error
        /// events are handled, and only for the current input connection.
        /// </summary>
        private TcpConnection CreateInputConnection()
        {
            var connection = new TcpConnection("input");
            connection.OnDisconnected += () =>
            {
                if (!ReferenceEquals(_inputConnection, connection))
                {
                    return;
                }

                // Follows the same rule as the video channel. The flag is always cleared, but
                // recovery through HandleAuxiliaryChannelDisconnected runs only while the session
                // is receiving.
                _inputChannelAttached = false;
                Console.WriteLine("[PIPELINE] Input TCP channel disconnected");
                if (_isReceiving)
                {
                    _lastAuxiliaryTransportFaultUtc = DateTime.UtcNow;
                    LogChannelConnectFailure("input", "disconnected");
                    HandleAuxiliaryChannelDisconnected("input");
                }
            };
            connection.OnError += error =>
            {
                if (ReferenceEquals(_inputConnection, connection))
                {
                    Console.WriteLine("[PIPELINE] Input TCP error: " + error);
                }
            };
            return connection;
        }

        // Constructor — accepts an optional codec name ("h264" or "hevc") and GPU pipeline flag
        public RenderingPipeline(string codecName = "hevc", bool useGpuPipe = false)
        {
            // Stored for later decoder creation. This constructor does not check the values.
            _codecName = codecName;
            _useGpuPipe = useGpuPipe;
            _videoProtocol = 0;
            // Builds the first connection set. Nothing exists yet to dispose or to notify.
            InitializeConnectionSet(notifyControlChange: false);
            // No decoder exists yet. Width, Height and TryGetDecoderRecoveryTargetSize all
            // dereference _decoder, so they depend on one being assigned later.
            _decoder = null;
        }

        /// <summary>
        /// Creates cursor sync for a window. It replaces, and first disposes, any existing
        /// CursorSync instance.
        /// </summary>
        public void InitializeCursorSync(IntPtr windowHandle, Action<IntPtr> setCurrentCursor = null, Action clearCurrentCursor = null)
        {
            // A zero handle returns early and leaves any existing cursor sync in place.
            if (windowHandle == IntPtr.Zero)
            {
                return;
            }

            _cursorSync?.Dispose();
            _cursorSync = new CursorSync(windowHandle, setCurrentCursor, clearCurrentCursor);
            // If streaming was turned off before this call, the new instance is reset to the
            // default cursor straight away so it matches that setting.
            if (!_cursorStreamingEnabled)
            {
                _cursorSync.ResetToDefaultCursor();
            }
        }

        /// <summary>
        /// Disabling streaming resets the cursor immediately when a sync exists. Enabling only sets
        /// the flag, and this method restores nothing.
        /// </summary>
        public void SetCursorStreamingEnabled(bool enabled)
        {
            _cursorStreamingEnabled = enabled;
            if (!enabled)
            {
                _cursorSync?.ResetToDefaultCursor();
            }
        }

        /// <summary>
        /// Subscribes three handlers to the decoder. DetachDecoderEvents must be called with the
        /// same decoder instance to remove them. Removal works because delegates built from the
        /// same instance method compare equal.
        /// </summary>
        private void AttachDecoderEvents(IVideoDecoder decoder)
        {
            decoder.OnFrameDecoded += HandleFrameDecoded;
            decoder.OnError += HandleDecoderError;
            decoder.OnLog += HandleDecoderLog;
        }

        private void DetachDecoderEvents(IVideoDecoder decoder)
        {
            decoder.OnFrameDecoded -= HandleFrameDecoded;
            decoder.OnError -= HandleDecoderError;
            decoder.OnLog -= HandleDecoderLog;
        }

        private void HandleDecoderError(string error)
        {
            OnError?.Invoke("Decoder: " + error);
        }

        /// <summary>
        /// Every decoder log line is written to the console. Only lines starting exactly with the
        /// NVDEC recovery-request prefix also trigger recovery.
        /// </summary>
        private void HandleDecoderLog(string log)
        {
            Console.WriteLine(log);

            if (log.StartsWith("[NVDEC-SDK][RECOVERY-REQUEST]", StringComparison.Ordinal))
            {
                // The recovery request is queued to the thread pool. The decoder's log callback
                // therefore returns without waiting for HandleNvdecZeroCopyRecoveryRequest to
                // finish.
                ThreadPool.QueueUserWorkItem(_ => HandleNvdecZeroCopyRecoveryRequest(log));
            }
        }

        /// <summary>
        /// Width and height are each chosen on their own, in this order: the current server size,
        /// then the decoder's size, then the target output size. For example, with server width 0,
        /// decoder width 1920 and target width 1280, the width is 1920. With a server size of
        /// 2560x1440, the decoder is not consulted for either dimension. The method returns false
        /// if either result is not positive.
        /// </summary>
        private bool TryGetDecoderRecoveryTargetSize(out int targetWidth, out int targetHeight)
        {
            // The decoder is read only when the server dimension is 0 or less, and _decoder is
            // then assumed to be non-null.
            targetWidth = _currentServerWidth > 0
                ? _currentServerWidth
                : (_decoder.Width > 0 ? _decoder.Width : _targetOutputWidth);
            targetHeight = _currentServerHeight > 0
                ? _currentServerHeight
                : (_decoder.Height > 0 ? _decoder.Height : _targetOutputHeight);
            return targetWidth > 0 && targetHeight > 0;
        }

        /// <summary>
        /// Cancels any pending rearm by clearing its action, time, reason, size and wait-log time.
        /// The backoff step survives unless restoreDecodeBlocked is true, so a clear without that
        /// flag lets the next backoff schedule carry on from a longer delay.
        /// </summary>
        private void ClearPendingNvdecZeroCopyRearm(bool restoreDecodeBlocked)
        {
            lock (_nvdecZeroCopyRearmLock)
            {
                _pendingNvdecZeroCopyRearmAction = NvdecZeroCopyRearmAction.None;
                _pendingNvdecZeroCopyRearmUtc = DateTime.MinValue;
                _pendingNvdecZeroCopyRearmReason = "";
                _pendingNvdecZeroCopyRearmWidth = 0;
                _pendingNvdecZeroCopyRearmHeight = 0;
                _lastNvdecZeroCopyRearmWaitLogUtc = DateTime.MinValue;
                if (restoreDecodeBlocked)
                {
                    _nvdecZeroCopyRecoveryBackoffStep = 0;
                }
            }
        }

        /// <summary>
        /// Records one pending rearm (an action, a due time and a target size), which a later step
        /// carries out once it is due. A repeat request for the same action and size that would not
        /// move the due time earlier is ignored. Any other request overwrites the pending one.
        /// </summary>
        private void SchedulePendingNvdecZeroCopyRearm(
            NvdecZeroCopyRearmAction action,
            string reason,
            int targetWidth,
            int targetHeight,
            TimeSpan delay,
            bool useBackoff = false)
        {
            // A non-positive target size does nothing: no state changes and nothing is logged.
            if (targetWidth <= 0 || targetHeight <= 0)
            {
                return;
            }

            var effectiveDelay = delay;
            var now = DateTime.UtcNow;

            lock (_nvdecZeroCopyRearmLock)
            {
                if (useBackoff)
                {
                    // The step rises by one per backoff request and stops at 4. Because it is at
                    // least 1 after the increment, the exponent below is 0 to 3. The delay is
                    // therefore the base delay times 1, 2, 4 or 8, capped at
                    // NvdecZeroCopyRecoveryMaxDelay.
                    _nvdecZeroCopyRecoveryBackoffStep = Math.Min(_nvdecZeroCopyRecoveryBackoffStep + 1, 4);
                    var backoffDelayMs = NvdecZeroCopyRecoveryBaseDelay.TotalMilliseconds * Math.Pow(2, Math.Max(0, _nvdecZeroCopyRecoveryBackoffStep - 1));
                    // Backoff can only lengthen the caller's delay, never shorten it. For example,
                    // if the caller asks for a delay longer than the backoff value, the caller's
                    // delay is used.
                    effectiveDelay = TimeSpan.FromMilliseconds(Math.Max(
                        effectiveDelay.TotalMilliseconds,
                        Math.Min(backoffDelayMs, NvdecZeroCopyRecoveryMaxDelay.TotalMilliseconds)));
                }

                var scheduledAtUtc = now + effectiveDelay;
                // A duplicate request returns here. Its backoff step has already advanced, so a
                // later request still waits longer.
                if (_pendingNvdecZeroCopyRearmAction == action &&
                    _pendingNvdecZeroCopyRearmWidth == targetWidth &&
                    _pendingNvdecZeroCopyRearmHeight == targetHeight &&
                    _pendingNvdecZeroCopyRearmUtc >= scheduledAtUtc)
                {
                    return;
                }

                // Overwrites any different pending action or size. A matching one is also
                // overwritten when the new due time is earlier.
                _pendingNvdecZeroCopyRearmAction = action;
                _pendingNvdecZeroCopyRearmUtc = scheduledAtUtc;
                _pendingNvdecZeroCopyRearmReason = reason;
                _pendingNvdecZeroCopyRearmWidth = targetWidth;
                _pendingNvdecZeroCopyRearmHeight = targetHeight;
            }

            // The log is written after the lock is released, and only when the pending rearm was
            // actually changed.
            Console.WriteLine(
                $"[PIPELINE] Scheduled NVDEC zero-copy rearm: action={action}, delayMs={effectiveDelay.TotalMilliseconds:F0}, " +
                $"target={targetWidth}x{targetHeight}, reason={reason}");
        }
    }
}
