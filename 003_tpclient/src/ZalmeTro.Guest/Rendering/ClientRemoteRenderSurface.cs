/*
 * Receives decoded video frames from a producer, keeps a small ordered backlog of them under a
 * lock, and on each render pass turns one of them into a texture the UI host can sample.
 * PublishFrame filters each incoming frame against a drop-before cutoff, the displayed and pending
 * ordering watermarks and an optional late-ready check, then stores it. RenderRemoteSurface pumps
 * decoding, takes a frame and swaps in a later pending one if any. It then tries the direct GPU,
 * plane GPU, texture GPU, CPU NV12 and CPU BGRA paths in that order until one consumes the frame.
 * GPU resources are created on the host device and torn down on device loss, on clearing or in
 * Dispose.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using ZalmeTro.Guest.Decoding;
using ZalmeTro.Guest.Logging;
using ZalmeTro.Guest.Monitoring;
using ZalmeTro.Guest.Runtime;
using Vortice.Direct3D11;
using Vortice.Direct3D;
using Vortice.DXGI;
using Vortice.Mathematics;

namespace ZalmeTro.Guest.Rendering;

/// <summary>
/// Owns the render-side video textures, converters and the pending-frame backlog. Frames passed in
/// are disposed here when they are dropped or after they are shown. The exception is a direct BGRA
/// GPU frame: it stays alive as the displayed image until a later frame replaces it and sends it to
/// the deferred release queue.
/// </summary>
public sealed class ClientRemoteRenderSurface : IDisposable
{
    /// <summary>
    /// Read once when the type is initialized. Only the exact string "1" turns on the late-ready
    /// ownership-only drop, so values such as "true" or "01" leave it off.
    /// </summary>
    private static readonly bool EnableOwnershipOnlyLateReadyE2EDrop =
        string.Equals(
            Environment.GetEnvironmentVariable("ZALMETRO_CLIENT_OWNERSHIP_READY_DROP"),
            "1",
            StringComparison.Ordinal);
    /// <summary>
    /// Read once at type initialization and handed to the GPU release queue as a callback. Only the
    /// exact string "1" enables the extra diagnostics.
    /// </summary>
    private static readonly bool VideoDiagnosticsEnabled =
        string.Equals(
            Environment.GetEnvironmentVariable("ZALMETRO_CLIENT_VIDEO_DIAGNOSTICS"),
            "1",
            StringComparison.Ordinal);
    /// <summary>
    /// Capture-to-ready latency, in milliseconds, above which PublishFrame drops an ownership-only
    /// NV12 texture frame. The comparison is strictly greater, so a frame at exactly 100.0 ms is
    /// kept.
    /// </summary>
    private const double OwnershipOnlyLateReadyE2EDropThresholdMs = 100.0;
    /// <summary>
    /// Bound for _pendingFrames only. Together with the single _pendingFrame slot, at most four
    /// frames can wait at once; another publish then evicts the oldest queued frame.
    /// </summary>
    private const int PendingFrameQueueCapacity = 3;
    /// <summary>
    /// Number of render-owned plane copy targets reused in rotation. Up to three plane conversions
    /// can still be pending on the GPU before new plane frames are dropped for lack of a free slot.
    /// </summary>
    private const int SafePlaneCopySlotCount = 3;
    /// <summary>
    /// A direct GPU frame whose decode-to-pickup delay reaches this many milliseconds becomes a
    /// drop candidate. ShouldTraceFrameSequence also uses this value as its log sampling modulus.
    /// </summary>
    private const long DirectGpuLateFrameDropThresholdMs = 120;
    /// <summary>
    /// A late direct GPU frame is still shown when its capture time is at least this many
    /// milliseconds after the last shown capture, so a large jump in content is not held back.
    /// </summary>
    private const long DirectGpuLateFrameCaptureAdvanceThresholdMs = 80;
    private readonly IClientImGuiD3DHost _host;
    private readonly ClientGpuFrameReleaseQueue _gpuReleaseQueue;
    /// <summary>
    /// Shader-based NV12-to-BGRA converter, created lazily by EnsureVideoConverters. The plane
    /// path, the texture fallback and the CPU NV12 path all need it.
    /// </summary>
    private NV12Converter? _nv12Converter;
    /// <summary>
    /// Video-processor converter for NV12 D3D11 textures. The width and height fields record the
    /// source size it was initialized for, so EnsureNv12VideoProcessor can tell when to rebuild it.
    /// </summary>
    private NV12ToBgraVideoProcessor? _nv12VideoProcessor;
    private int _nv12VideoProcessorWidth;
    private int _nv12VideoProcessorHeight;
    /// <summary>
    /// Render-owned BGRA output texture with its views. It is a default-usage render target on the
    /// GPU paths and a dynamic, CPU-writable texture without an RTV on the CPU BGRA path.
    /// </summary>
    private ID3D11Texture2D? _videoTexture;
    private ID3D11ShaderResourceView? _videoSRV;
    private ID3D11RenderTargetView? _videoRTV;
    /// <summary>
    /// Direct BGRA GPU frame shown as it is, without a copy. While it is set,
    /// CurrentDisplayVideoSrv returns its SRV instead of _videoSRV.
    /// </summary>
    private DecodedVideoFrame? _activeDirectGpuFrame;
    /// <summary>
    /// NV12 staging texture used two ways: with dynamic usage for CPU uploads, and with default
    /// usage for copying a decoder array slice. Its two cached plane views are rebuilt whenever it
    /// is recreated.
    /// </summary>
    private ID3D11Texture2D? _intermediateNv12Texture;
    private ID3D11ShaderResourceView? _ySRV_cached;
    private ID3D11ShaderResourceView? _uvSRV_cached;
    /// <summary>
    /// One-frame slot checked before _pendingFrames. PublishFrame fills it whenever it is empty and
    /// otherwise appends to the queue; both are read and written only under _frameLock.
    /// </summary>
    private DecodedVideoFrame? _pendingFrame;
    /// <summary>
    /// Index where the next round-robin search for a free safe plane copy slot starts.
    /// </summary>
    private int _nextSafePlaneCopySlotIndex;
    /// <summary>
    /// Source of DebugSequenceId for frames that arrive with 0. It is incremented atomically, so
    /// concurrent publishers get distinct ids.
    /// </summary>
    private long _nextFrameSequenceId;
    /// <summary>
    /// Highest frame number and capture time accepted into the backlog. PublishFrame rejects a
    /// frame at or below either one, and ClearPendingFrames resets both to 0, which turns the check
    /// off until the next stamped frame arrives.
    /// </summary>
    private uint _lastPendingSourceFrameNumber;
    private long _lastPendingCaptureUnixUs;
    /// <summary>
    /// Highest frame number and capture time shown so far. They only rise through Math.Max in
    /// NotifyFrameDisplayed, and only ResetOrdering, ClearDisplayedFrameState and the clear paths
    /// set them back to 0.
    /// </summary>
    private uint _lastDisplayedSourceFrameNumber;
    private long _lastDisplayedCaptureUnixUs;
    /// <summary>
    /// Client unix-ms cutoff set by MarkPendingFramesStale. Frames finished at or before it are
    /// discarded on publish, and 0 means no cutoff. It is written with Interlocked and read with
    /// Volatile because PublishFrame reads it outside any lock.
    /// </summary>
    private long _dropDecodedFramesBeforeClientUnixMs;
    /// <summary>
    /// Holds the frame's CaptureUnixUs, so it is in microseconds. ShouldDropLateDirectGpuFrame
    /// therefore divides the difference by 1000 to get milliseconds.
    /// </summary>
    private long _lastFrameCaptureTime;
    private long _lastFrameRenderCompleteTime;
    private int _frameCount;
    /// <summary>
    /// Makes the safe-copy mode log line appear once. It is reset whenever the slots are disposed,
    /// so the line can appear again after a device loss or clear.
    /// </summary>
    private bool _planeSafetyCopyModeLogged;
    /// <summary>
    /// Last values passed to ReportRenderMetrics, kept for TakeLastRenderMetrics.
    /// </summary>
    private double _lastRenderQueueLatencyMs;
    private double _lastVideoComposeLatencyMs;

    public long LastFrameDecodeCompleteUnixMs { get; private set; }
    public int ServerWidth { get; private set; }
    public int ServerHeight { get; private set; }
    public int VideoWidth { get; private set; }
    public int VideoHeight { get; private set; }
    public long LastFrameCaptureTime => _lastFrameCaptureTime;
    public long LastFrameRenderCompleteTime => _lastFrameRenderCompleteTime;
    public int FrameCount => _frameCount;
    /// <summary>
    /// The held direct GPU frame wins over the render-owned texture.
    /// QueueReleaseActiveDirectGpuFrame must clear it before any other path's output can be shown.
    /// </summary>
    public ID3D11ShaderResourceView? CurrentDisplayVideoSrv => _activeDirectGpuFrame?.TextureSRV ?? _videoSRV;
    /// <summary>
    /// A view alone is not enough: the size must also be positive. The device-loss and clear paths
    /// set the size to 0, which hides a frame even if a view still exists.
    /// </summary>
    public bool HasCurrentDisplayVideoFrame => CurrentDisplayVideoSrv != null && VideoWidth > 0 && VideoHeight > 0;
    public int PendingGpuReleaseCount => _gpuReleaseQueue.PendingCount;
    public uint LastDisplayedSourceFrameNumber => _lastDisplayedSourceFrameNumber;
    public long LastDisplayedCaptureUnixUs => _lastDisplayedCaptureUnixUs;
    public uint LastPendingSourceFrameNumber => _lastPendingSourceFrameNumber;
    public long LastPendingCaptureUnixUs => _lastPendingCaptureUnixUs;
    /// <summary>
    /// Counts both the single slot and the queue under _frameLock, so the answer matches what
    /// TryTakeFrame would see at that moment.
    /// </summary>
    public bool HasPendingFrames
    {
        get
        {
            lock (_frameLock)
            {
                return _pendingFrame != null || _pendingFrames.Count > 0;
            }
        }
    }
    public int PendingFrameCount
    {
        get
        {
            lock (_frameLock)
            {
                return _pendingFrames.Count + (_pendingFrame != null ? 1 : 0);
            }
        }
    }

    private readonly Queue<DecodedVideoFrame> _pendingFrames = new();
    private readonly object _frameLock = new object();
    private readonly List<SafePlaneCopySlot> _safePlaneCopySlots = new();
    /// <summary>
    /// Log throttle timestamps. Starting at DateTime.MinValue makes the first event of each kind
    /// log at once.
    /// </summary>
    private DateTime _lastVideoConvertFailureLogUtc = DateTime.MinValue;
    private DateTime _lastSafePlaneSlotDropLogUtc = DateTime.MinValue;
    private DateTime _lastPlaneResizeHazardLogUtc = DateTime.MinValue;
    private DateTime _lastOwnershipOnlyLateReadyDropLogUtc = DateTime.MinValue;
    /// <summary>
    /// Starts at construction time, so before the first frame it reports when the surface was
    /// created instead of a sentinel.
    /// </summary>
    public DateTime LastFrameReceivedUtc { get; private set; } = DateTime.UtcNow;

    /// <summary>
    /// The release queue receives three callbacks: the frame describer for its logs, the
    /// device-removed classifier, and the diagnostics flag.
    /// </summary>
    public ClientRemoteRenderSurface(IClientImGuiD3DHost host)
    {
        _host = host ?? throw new ArgumentNullException(nameof(host));
        _gpuReleaseQueue = new ClientGpuFrameReleaseQueue(
            DescribeFrameDiagnostics,
            IsGraphicsDeviceRemovedException,
            () => VideoDiagnosticsEnabled);
    }

    /// <summary>
    /// Fire-and-forget form of PublishFrame. The result is dropped because the frame has already
    /// been disposed whenever it was rejected.
    /// </summary>
    public void HandleFrameReady(DecodedVideoFrame frame)
    {
        PublishFrame(frame);
    }

    /// <summary>
    /// Takes ownership of the frame: every rejection disposes it and returns false, and true means
    /// it now sits in the backlog. The checks run in this order: payload validity, the stale
    /// cutoff, the displayed watermark and the optional late-ready drop, all outside the lock, then
    /// the pending watermarks inside _frameLock.
    /// </summary>
    public bool PublishFrame(DecodedVideoFrame frame)
    {
        bool queued = false;
        try
        {
            // A frame without an id is logged with the next counter value plus one, without using
            // up that value. The real id is only assigned after validation passes.
            NativeCrashDiagnostics.RecordDecoderState(
                "render",
                "frame_ready_enter",
                (int)(frame.DebugSequenceId == 0
                    ? Volatile.Read(ref _nextFrameSequenceId) + 1
                    : frame.DebugSequenceId),
                frame.Width,
                frame.Height,
                frame.DataLength,
                frame.IsGpuFrame,
                frame.FrameFormat.ToString());

            // A GPU frame needs either a whole texture or plane views; a CPU frame needs a
            // non-empty byte buffer. Anything else can never be uploaded, so it is freed at once.
            if (frame.IsGpuFrame && frame.Texture == null && frame.PlaneYSRV == null)
            {
                Log.Warning("[ClientRemoteRenderSurface] GPU frame but Texture/SRVs are null");
                frame.Dispose();
                return false;
            }
            if (!frame.IsGpuFrame && (frame.Data == null || frame.Data.Length == 0))
            {
                frame.Dispose();
                return false;
            }

            // Falls back to the current time when the decoder did not stamp a decode end, so the
            // property still moves forward with each accepted frame.
            LastFrameDecodeCompleteUnixMs = frame.DecodeEndClientUnixMs > 0
                ? frame.DecodeEndClientUnixMs
                : ZalmeTro.Network.Protocol.TimeSync.GetCurrentUnixMs();
            LastFrameReceivedUtc = DateTime.UtcNow;
            // The id is assigned before the stale checks so that their log lines carry a real
            // sequence number.
            if (frame.DebugSequenceId == 0)
            {
                frame.DebugSequenceId = Interlocked.Increment(ref _nextFrameSequenceId);
            }
            // Frames finished before the last MarkPendingFramesStale call belong to the state that
            // was cleared, for example before a resize or device loss, and are discarded.
            if (IsFrameStaleAfterResizeHazard(frame))
            {
                if (ShouldTraceFrameSequence(frame.DebugSequenceId))
                {
                    Log.Info(
                        "[ClientRemoteRenderSurface] Dropping stale decoded frame after resize hazard: " +
                        DescribeFrameDiagnostics(frame));
                }
                frame.Dispose();
                return false;
            }
            // A frame at or behind what is already on screen would step the picture back, so it is
            // dropped. Resetting the displayed watermark lets such frames through again.
            if (IsFrameOlderThanDisplayed(frame))
            {
                if (ShouldTraceFrameSequence(frame.DebugSequenceId))
                {
                    Log.Info(
                        $"[ClientRemoteRenderSurface] Dropping decoded frame older than displayed frame: {DescribeFrameDiagnostics(frame)} " +
                        $"lastDisplayedFrame={_lastDisplayedSourceFrameNumber} lastDisplayedCaptureUs={_lastDisplayedCaptureUnixUs}");
                }
                frame.Dispose();
                return false;
            }
            // Logging is throttled to once per 500 ms, but every matching frame is still dropped.
            // Each of the three extra deltas is 0 unless both stamps exist and the ready time is
            // later.
            if (TryGetLateReadyOwnershipOnlyE2EMs(frame, out var lateReadyE2EMs))
            {
                var now = DateTime.UtcNow;
                if ((now - _lastOwnershipOnlyLateReadyDropLogUtc).TotalMilliseconds >= 500.0)
                {
                    var packetToReadyMs = frame.PacketReceiveClientUnixMs > 0 && frame.FrameReadyClientUnixMs > frame.PacketReceiveClientUnixMs
                        ? Math.Max(0L, frame.FrameReadyClientUnixMs - frame.PacketReceiveClientUnixMs)
                        : 0L;
                    var dequeueToReadyMs = frame.DecoderDequeueClientUnixMs > 0 && frame.FrameReadyClientUnixMs > frame.DecoderDequeueClientUnixMs
                        ? Math.Max(0L, frame.FrameReadyClientUnixMs - frame.DecoderDequeueClientUnixMs)
                        : 0L;
                    var decodeToReadyMs = frame.DecodeEndClientUnixMs > 0 && frame.FrameReadyClientUnixMs > frame.DecodeEndClientUnixMs
                        ? Math.Max(0L, frame.FrameReadyClientUnixMs - frame.DecodeEndClientUnixMs)
                        : 0L;
                    Log.Info(
                        $"[ClientRemoteRenderSurface] Dropping late ready ownership-only frame seq={frame.DebugSequenceId} " +
                        $"e2eReadyMs={lateReadyE2EMs:F1} packetToReadyMs={packetToReadyMs} " +
                        $"dequeueToReadyMs={dequeueToReadyMs} decodeToReadyMs={decodeToReadyMs}");
                    _lastOwnershipOnlyLateReadyDropLogUtc = now;
                }
                frame.Dispose();
                return false;
            }
            // Second ordering gate against what is already waiting. For example, with last pending
            // frame 41, a new frame 41 or 40 is disposed and 42 is accepted. A zero number or
            // capture time on either side skips that comparison.
            lock (_frameLock)
            {
                if (frame.SourceFrameNumber > 0 &&
                    _lastPendingSourceFrameNumber > 0 &&
                    frame.SourceFrameNumber <= _lastPendingSourceFrameNumber)
                {
                    frame.Dispose();
                    return false;
                }
                if (frame.CaptureUnixUs > 0 &&
                    _lastPendingCaptureUnixUs > 0 &&
                    frame.CaptureUnixUs <= _lastPendingCaptureUnixUs)
                {
                    frame.Dispose();
                    return false;
                }

                // With the slot taken and four frames already waiting, for example slot A and
                // queue B, C, D, publishing E drops B, leaving C, D, E. The slot frame is never
                // evicted here.
                if (_pendingFrame == null)
                {
                    _pendingFrame = frame;
                    queued = true;
                }
                else
                {
                    if (_pendingFrames.Count >= PendingFrameQueueCapacity)
                    {
                        var staleFrame = _pendingFrames.Dequeue();
                        if (ShouldTraceFrameSequence(staleFrame.DebugSequenceId))
                        {
                            Log.Info(
                                $"[ClientRemoteRenderSurface] Dropping queued decoded frame seq={staleFrame.DebugSequenceId}");
                        }
                        staleFrame.Dispose();
                    }
                    _pendingFrames.Enqueue(frame);
                    queued = true;
                }
                // Only positive stamps move the watermarks, so an unstamped frame neither advances
                // them nor resets them.
                if (frame.SourceFrameNumber > 0)
                {
                    _lastPendingSourceFrameNumber = frame.SourceFrameNumber;
                }
                if (frame.CaptureUnixUs > 0)
                {
                    _lastPendingCaptureUnixUs = frame.CaptureUnixUs;
                }
            }
            return true;
        }
        catch (Exception ex)
        {
            Log.Error($"[ClientRemoteRenderSurface] PublishFrame exception: {ex}");
            // Once queued, the frame belongs to the backlog, so a later failure must not dispose
            // it as well.
            if (!queued)
            {
                frame.Dispose();
            }
            return false;
        }
    }

    /// <summary>
    /// Removes one waiting frame, taking the slot before the queue. When nothing is waiting but
    /// render-thread decoding still has packets queued, it asks for another render pass so the pump
    /// runs again; that callback runs while _frameLock is held.
    /// </summary>
    public bool TryTakeFrame(
        bool usesRenderThreadDecode,
        bool hasQueuedVideoPackets,
        Action? requestRender,
        out DecodedVideoFrame? frame)
    {
        lock (_frameLock)
        {
            if (_pendingFrame == null && _pendingFrames.Count == 0)
            {
                if (usesRenderThreadDecode && hasQueuedVideoPackets && requestRender != null)
                {
                    requestRender();
                }
                frame = null;
                return false;
            }

            if (_pendingFrame != null)
            {
                frame = _pendingFrame;
                _pendingFrame = null;
                return true;
            }
            frame = _pendingFrames.Dequeue();
            return true;
        }
    }

    /// <summary>
    /// Lets the caller replace a frame just taken with the backlog's later content. When a
    /// different frame comes back, the original has already been disposed.
    /// </summary>
    public DecodedVideoFrame RefreshWithNewerPendingIfNeeded(DecodedVideoFrame frame, string reason)
    {
        var refreshedFrame = PromoteLatestPendingFrame(frame);
        if (!ReferenceEquals(refreshedFrame, frame) && ShouldTraceFrameSequence(refreshedFrame.DebugSequenceId))
        {
            Log.Info(
                $"[ClientRemoteRenderSurface] Skipping stale upload reason={reason} new={refreshedFrame.DebugSequenceId}");
        }
        return refreshedFrame;
    }

    /// <summary>
    /// Math.Max keeps each watermark from moving back. For example, shown frame 50 followed by a
    /// late finalize of 48 leaves it at 50, and zero stamps leave it unchanged.
    /// </summary>
    public void NotifyFrameDisplayed(DecodedVideoFrame frame)
    {
        if (frame.SourceFrameNumber > 0)
        {
            _lastDisplayedSourceFrameNumber = Math.Max(_lastDisplayedSourceFrameNumber, frame.SourceFrameNumber);
        }
        if (frame.CaptureUnixUs > 0)
        {
            _lastDisplayedCaptureUnixUs = Math.Max(_lastDisplayedCaptureUnixUs, frame.CaptureUnixUs);
        }
    }

    /// <summary>
    /// Records "now" as the cutoff and then empties the backlog. Frames still being decoded are
    /// caught later by IsFrameStaleAfterResizeHazard. For example, marked at 1000 ms, a frame
    /// decoded at 998 that is published afterwards is dropped, while one decoded at 1003 passes.
    /// </summary>
    public void MarkPendingFramesStale(string reason)
    {
        var dropBefore = ZalmeTro.Network.Protocol.TimeSync.GetCurrentUnixMs();
        Interlocked.Exchange(ref _dropDecodedFramesBeforeClientUnixMs, dropBefore);
        var clearedCount = ClearPendingFrames();
        if (clearedCount > 0)
        {
            Log.Info(
                $"[ClientRemoteRenderSurface] Cleared pending decoded frames reason={reason} count={clearedCount}");
        }
    }

    /// <summary>
    /// Empties the backlog, which also zeroes the pending watermarks, without setting a drop
    /// cutoff. Optionally it zeroes the displayed watermarks so a restarted frame numbering is
    /// accepted.
    /// </summary>
    public void ResetOrdering(string reason, bool clearDisplayedFrame)
    {
        ClearPendingFrames();
        if (clearDisplayedFrame)
        {
            _lastDisplayedSourceFrameNumber = 0;
            _lastDisplayedCaptureUnixUs = 0;
        }
        Log.Info($"[ClientRemoteRenderSurface] Reset pending frame ordering reason={reason}");
    }

    public void ClearDisplayedFrameState()
    {
        _lastDisplayedSourceFrameNumber = 0;
        _lastDisplayedCaptureUnixUs = 0;
    }

    /// <summary>
    /// Without a device and context it only frees the converters. Otherwise it builds a fresh
    /// shader converter; the instance is kept even if Initialize fails, and EnsureVideoConverters
    /// only rebuilds it when the field is null.
    /// </summary>
    public void RecreateVideoResourcesForCurrentDevice()
    {
        if (_host.Device == null || _host.Context == null)
        {
            DisposeVideoConverters();
            return;
        }

        _nv12Converter?.Dispose();
        _nv12Converter = new NV12Converter(_host.Device, _host.Context);
        if (!_nv12Converter.Initialize())
        {
            Log.Warning("[ClientRemoteRenderSurface] NV12Converter initialization failed");
        }

        // The video processor depends on the source size, so it is only dropped here.
        // EnsureNv12VideoProcessor builds it on the next NV12 texture frame.
        _nv12VideoProcessor?.Dispose();
        _nv12VideoProcessor = null;
        _nv12VideoProcessorWidth = 0;
        _nv12VideoProcessorHeight = 0;
    }

    /// <summary>
    /// Marks pending frames stale before taking the device lock, then frees every device-bound
    /// object under RenderDeviceLock. Finally it zeroes the sizes so HasCurrentDisplayVideoFrame
    /// reports false until a new frame is shown.
    /// </summary>
    public void DisposeVideoResourcesForDeviceLoss()
    {
        MarkPendingFramesStale("device_loss");
        lock (_host.RenderDeviceLock)
        {
            // Deferred releases go first, then the copy slots, the held direct frame, the output
            // texture, the NV12 staging texture and the converters.
            _gpuReleaseQueue.DisposeAll();
            DisposeSafePlaneCopyResources();
            DisposeActiveDirectGpuFrame();
            DisposeScreenOwnedVideoResources();
            DisposeIntermediateNv12Resources();
            DisposeVideoConverters();
        }

        ServerWidth = 0;
        ServerHeight = 0;
        VideoWidth = 0;
        VideoHeight = 0;
    }

    /// <summary>
    /// Removes the on-screen video under the device lock and zeroes the sizes. It resets the
    /// displayed watermarks so earlier-numbered frames are accepted again, then asks the host to
    /// repaint without video.
    /// </summary>
    public void ClearDisplayedVideoFrame(string reason, bool clearPendingFrames)
    {
        if (clearPendingFrames)
        {
            MarkPendingFramesStale(reason);
        }

        lock (_host.RenderDeviceLock)
        {
            DisposeActiveDirectGpuFrame();
            DisposeScreenOwnedVideoResources();
            DisposeSafePlaneCopyResources();
            DisposeIntermediateNv12Resources();
            VideoWidth = 0;
            VideoHeight = 0;
            ClearDisplayedFrameState();
        }

        _host.RequestRender();
        Log.Info($"[ClientRemoteRenderSurface] Cleared displayed video frame reason={reason}");
    }

    /// <summary>
    /// Unlike DrainGpuReleases, this public entry drains even inside a resize hazard window.
    /// </summary>
    public void DrainCompletedGpuFrameReleases()
    {
        _gpuReleaseQueue.DrainCompleted(_host.Context);
    }

    /// <summary>
    /// One render pass: it pumps decode, drains finished GPU releases, takes and refreshes a frame,
    /// then tries each upload path. A path that returns true has consumed the frame. If none claims
    /// it, or an exception escapes, the frame is disposed here.
    /// </summary>
    public void RenderRemoteSurface(
        ClientRemoteRuntime runtime,
        ClientRemoteSurfaceRenderOptions options)
    {
        if (runtime == null)
        {
            return;
        }

        // Stage timings add up across the pass and are reported only when an upload path returns
        // true. Passes that return early, fail or throw report nothing.
        var metrics = default(VideoStageMetrics);

        // During device recovery, frames decoded against the old device are cleared and this pass
        // does nothing more.
        if (options.IsGpuDeviceRecoveryInProgress)
        {
            MarkPendingFramesStale("gpu_recovery");
            return;
        }

        if (_host.Device == null || _host.Context == null)
        {
            return;
        }
        EnsureVideoConverters();

        var pumpStart = Stopwatch.GetTimestamp();
        // Decodes at most three packets or about 5 ms of work on this thread. Its dequeue and
        // decode times are kept apart from the overall pump time.
        var (pumpDequeueMs, pumpDecodeMs) = runtime.PumpVideoDecodeOnRenderThread(
            maxPackets: 3,
            maxBudgetMs: 5.0);
        metrics.VideoPumpLatencyMs += ElapsedMs(pumpStart);
        metrics.VideoPumpDequeueLatencyMs += pumpDequeueMs;
        metrics.VideoPumpDecodeLatencyMs += pumpDecodeMs;
        // When output cannot be rendered, the pass ends before taking a frame, so decoded frames
        // stay in the backlog for a later pass.
        if (!_host.CanRenderFrameOutput)
        {
            return;
        }
        var drainStart = Stopwatch.GetTimestamp();
        DrainGpuReleases(options);
        metrics.VideoDrainLatencyMs += ElapsedMs(drainStart);

        DecodedVideoFrame? frame = null;
        int frameWidth = 0;
        int frameHeight = 0;
        var pickupStart = Stopwatch.GetTimestamp();
        // A false result has already triggered a render request if undecoded packets remain.
        if (!TryTakeFrame(
                runtime.UsesRenderThreadDecode,
                runtime.HasQueuedVideoPackets,
                _host.RequestRender,
                out frame) ||
            frame == null)
        {
            return;
        }
        // Any frame still in the backlog replaces the one just taken, and the taken frame is
        // disposed.
        frame = RefreshWithNewerPendingIfNeeded(frame, "pre_upload");
        metrics.VideoPickupLatencyMs += ElapsedMs(pickupStart);
        // Plane frames inside the resize hazard window are disposed rather than kept, and the log
        // line is throttled.
        if (ShouldDelayPlaneZeroCopyFrame(frame, options))
        {
            LogPlaneZeroCopyResizeDelay(frame);
            frame.Dispose();
            return;
        }
        // These pickup stamps replace the ones PromoteLatestPendingFrame may have set. The late
        // direct-GPU check and the render-queue latency both read them.
        frame.RenderPickupClientUnixMs = ZalmeTro.Network.Protocol.TimeSync.GetCurrentUnixMs();
        frame.RenderPickupClientHighPrecisionMs = ZalmeTro.Network.Protocol.TimeSync.GetHighPrecisionUnixMs();
        frame.NotifyRendererAcquire();
        frameWidth = frame.Width;
        frameHeight = frame.Height;
        var videoComposeStartMs = ZalmeTro.Network.Protocol.TimeSync.GetHighPrecisionUnixMs();

        try
        {
            if (!_host.CanRenderFrameOutput)
            {
                return;
            }
            // Drains again just before upload, so releases that finished during pump and pickup
            // free their resources before new ones may be needed.
            var drainBeforeUploadStart = Stopwatch.GetTimestamp();
            DrainGpuReleases(options);
            metrics.VideoDrainLatencyMs += ElapsedMs(drainBeforeUploadStart);

            // A frame's low-latency scaling preference overrides the caller's bicubic setting.
            bool allowBicubicScaling = options.AllowBicubicScaling && !frame.PreferLowLatencyScaling;
            // Coded size falls back to the frame size, and the visible rectangle falls back to the
            // whole frame with its origin clamped at 0.
            var sourceWidth = GetEffectiveSourceWidth(frame);
            var sourceHeight = GetEffectiveSourceHeight(frame);
            var visibleLeft = GetEffectiveVisibleLeft(frame);
            var visibleTop = GetEffectiveVisibleTop(frame);
            var visibleWidth = GetEffectiveVisibleWidth(frame);
            var visibleHeight = GetEffectiveVisibleHeight(frame);
            // Point sampling is only chosen for CPU NV12 frames when the output size from the last
            // frame is smaller than the source. For example, output 1280x720 from a 1920x1080
            // source gives true; a first frame with size 0 gives false.
            var usePointSamplingForCpu = options.PreferPointSamplingForCpuNv12 &&
                                         frame.FrameFormat == DecodedVideoFrameFormat.Nv12Cpu &&
                                         VideoWidth > 0 &&
                                         VideoHeight > 0 &&
                                         (VideoWidth < sourceWidth || VideoHeight < sourceHeight);

            // The direct path runs first and keeps the frame itself as the display source. Each
            // path returns false only when the frame's kind does not fit it.
            if (TryRenderDirectGpuBgraFrame(
                    frame,
                    options,
                    ref metrics,
                    frameWidth,
                    frameHeight,
                    visibleWidth,
                    visibleHeight,
                    videoComposeStartMs))
            {
                FlushVideoStageMetrics(runtime, metrics);
                return;
            }
            // Once the direct path has declined, a non-direct path will draw into _videoTexture.
            // The held direct frame is handed to the deferred release queue so
            // CurrentDisplayVideoSrv stops preferring it.
            QueueReleaseActiveDirectGpuFrame();

            if (TryRenderPlaneGpuFrame(
                    frame,
                    options,
                    ref metrics,
                    frameWidth,
                    frameHeight,
                    sourceWidth,
                    sourceHeight,
                    visibleLeft,
                    visibleTop,
                    visibleWidth,
                    visibleHeight,
                    allowBicubicScaling,
                    usePointSamplingForCpu,
                    videoComposeStartMs))
            {
                FlushVideoStageMetrics(runtime, metrics);
                return;
            }

            if (TryRenderTextureGpuFrame(
                    frame,
                    options,
                    ref metrics,
                    frameWidth,
                    frameHeight,
                    sourceWidth,
                    sourceHeight,
                    visibleLeft,
                    visibleTop,
                    visibleWidth,
                    visibleHeight,
                    allowBicubicScaling,
                    usePointSamplingForCpu,
                    videoComposeStartMs))
            {
                FlushVideoStageMetrics(runtime, metrics);
                return;
            }

            if (TryRenderCpuNv12Frame(
                    frame,
                    options,
                    ref metrics,
                    frameWidth,
                    frameHeight,
                    sourceWidth,
                    sourceHeight,
                    visibleLeft,
                    visibleTop,
                    visibleWidth,
                    visibleHeight,
                    allowBicubicScaling,
                    usePointSamplingForCpu,
                    videoComposeStartMs))
            {
                FlushVideoStageMetrics(runtime, metrics);
                return;
            }

            if (TryRenderCpuBgraFrame(
                    frame,
                    options,
                    ref metrics,
                    frameWidth,
                    frameHeight,
                    videoComposeStartMs))
            {
                FlushVideoStageMetrics(runtime, metrics);
                return;
            }

            // No path matched this frame's format and storage, so it is simply released.
            frame.Dispose();
        }
        catch (Exception ex)
        {
            // Records the failure with whatever frame details are known. Null-conditional access
            // covers a frame that may be null here.
            NativeCrashDiagnostics.RecordDecoderState(
                "render",
                "frame_upload_exception",
                (int?)frame?.DebugSequenceId ?? 0,
                frameWidth,
                frameHeight,
                frame?.Data?.Length ?? 0,
                frame?.IsGpuFrame ?? false,
                ex.Message,
                isError: true);

            // Device-removed, reset or hung errors are handed to the host's recovery callback with
            // the frame size. Other errors only drop this frame and log a warning.
            if (IsGraphicsDeviceRemovedException(ex))
            {
                Log.Error(
                    $"[ClientRemoteRenderSurface] D3D device removed/reset/hung detected: {ex.Message} | " +
                    $"frame={DescribeFrameDiagnostics(frame)} | {_gpuReleaseQueue.DescribePendingReleases()}");
                frame?.Dispose();
                options.BeginGraphicsDeviceRecovery?.Invoke("gpu_device_removed", frameWidth, frameHeight);
                return;
            }

            Log.Warning($"[ClientRemoteRenderSurface] Failed to update video texture: {ex.Message}");
            frame?.Dispose();
        }
    }

    /// <summary>
    /// Frees the backlog and every GPU object in the same order as device loss, but without taking
    /// RenderDeviceLock or setting a stale cutoff.
    /// </summary>
    public void Dispose()
    {
        ClearPendingFrames();

        _gpuReleaseQueue.DisposeAll();
        DisposeSafePlaneCopyResources();
        DisposeActiveDirectGpuFrame();
        DisposeScreenOwnedVideoResources();
        DisposeIntermediateNv12Resources();
        DisposeVideoConverters();
    }

    /// <summary>
    /// Shows a BGRA GPU texture by keeping the frame as the display source instead of copying it.
    /// Returning true means the frame was shown or dropped; false means the frame is not a GPU BGRA
    /// frame with a texture and a view.
    /// </summary>
    private bool TryRenderDirectGpuBgraFrame(
        DecodedVideoFrame frame,
        ClientRemoteSurfaceRenderOptions options,
        ref VideoStageMetrics metrics,
        int frameWidth,
        int frameHeight,
        int visibleWidth,
        int visibleHeight,
        double videoComposeStartMs)
    {
        if (!frame.IsGpuFrame ||
            frame.FrameFormat != DecodedVideoFrameFormat.Bgra32 ||
            frame.Texture == null ||
            frame.TextureSRV == null)
        {
            return false;
        }

        // A dropped late frame still returns true, so the chain stops and the previously held
        // frame stays on screen.
        if (ShouldDropLateDirectGpuFrame(
                frame,
                out var decodeToPickupMs,
                out var readyToPickupMs,
                out var captureAdvanceMs))
        {
            Log.Info(
                $"[ClientRemoteRenderSurface] Dropping late direct GPU frame seq={frame.DebugSequenceId} " +
                $"decodeToPickupMs={decodeToPickupMs} readyToPickupMs={readyToPickupMs} " +
                $"captureAdvanceMs={captureAdvanceMs}");
            frame.Dispose();
            return true;
        }

        // Frees the render-owned output, since the held frame's view replaces it. The previous
        // direct frame is only queued for release after this frame is finalized, because the GPU
        // may still be reading from it.
        var previousFrame = _activeDirectGpuFrame;
        DisposeScreenOwnedVideoResources();
        _activeDirectGpuFrame = frame;
        ServerWidth = frameWidth;
        ServerHeight = frameHeight;
        // The shown size is the visible rectangle, or the full frame when no visible size is set,
        // and at least 1. For example, visible 0x0 on a 1920x1080 frame gives 1920x1080.
        VideoWidth = Math.Max(1, visibleWidth > 0 ? visibleWidth : frameWidth);
        VideoHeight = Math.Max(1, visibleHeight > 0 ? visibleHeight : frameHeight);
        if (frame.CaptureUnixUs > 0)
        {
            _lastFrameCaptureTime = frame.CaptureUnixUs;
        }

        var finalizeStart = Stopwatch.GetTimestamp();
        FinalizeRenderedFrame(
            frame,
            options,
            ZalmeTro.Network.Protocol.TimeSync.GetHighPrecisionUnixMs() - videoComposeStartMs);
        QueueReleaseDirectGpuFrame(previousFrame);
        metrics.VideoFinalizeLatencyMs += ElapsedMs(finalizeStart);
        options.RequestRenderIfVideoWorkRemains?.Invoke();
        return true;
    }

    /// <summary>
    /// Converts a decoder frame that exposes separate Y and UV plane views. The planes are first
    /// copied into a render-owned slot, the slot is converted to BGRA, and the frame is released
    /// right after finalize because nothing refers to its planes any more.
    /// </summary>
    private bool TryRenderPlaneGpuFrame(
        DecodedVideoFrame frame,
        ClientRemoteSurfaceRenderOptions options,
        ref VideoStageMetrics metrics,
        int frameWidth,
        int frameHeight,
        int sourceWidth,
        int sourceHeight,
        int visibleLeft,
        int visibleTop,
        int visibleWidth,
        int visibleHeight,
        bool allowBicubic,
        bool preferPointSampling,
        double videoComposeStartMs)
    {
        if (!frame.IsGpuFrame || frame.PlaneYSRV == null || frame.PlaneUVSRV == null)
        {
            return false;
        }

        // If keyed-mutex ownership cannot be acquired, the frame is disposed and true is returned,
        // so no other path tries to use it.
        var mutexStart = Stopwatch.GetTimestamp();
        if (!_gpuReleaseQueue.TryAcquirePlaneKeyedMutexOwnership(frame))
        {
            frame.Dispose();
            return true;
        }
        metrics.VideoMutexLatencyMs += ElapsedMs(mutexStart);

        ServerWidth = frameWidth;
        ServerHeight = frameHeight;
        // The output size is the visible size rounded up to even numbers. The staging texture is
        // left alone because this path converts from slot textures.
        var (targetWidth, targetHeight) = GetCurrentVideoTargetSize(visibleWidth, visibleHeight);
        var recreateStart = Stopwatch.GetTimestamp();
        EnsureBgraRenderTarget(targetWidth, targetHeight, disposeIntermediate: false);
        metrics.VideoRecreateLatencyMs += ElapsedMs(recreateStart);

        // Fails when no slot is free, the fence times out, or the device or planes are missing.
        // The frame is dropped in each case.
        if (!TryCopyPlaneFrameToSafeResources(
                frame,
                ref metrics.VideoCopyLatencyMs,
                out var safeCopySlot))
        {
            frame.Dispose();
            return true;
        }

        bool convertedToBgra = false;
        if (_nv12Converter != null && _videoRTV != null &&
            safeCopySlot?.SrvY != null &&
            safeCopySlot.SrvUV != null)
        {
            var convertStart = Stopwatch.GetTimestamp();
            convertedToBgra = _nv12Converter.Convert(
                safeCopySlot.SrvY,
                safeCopySlot.SrvUV,
                _videoRTV,
                sourceWidth,
                sourceHeight,
                VideoWidth,
                VideoHeight,
                allowBicubic,
                preferPointSampling,
                visibleLeft,
                visibleTop,
                visibleWidth,
                visibleHeight,
                options.IsVideoInputLimitedRange,
                $"{ClientGpuFrameReleaseQueue.GetGpuReleaseLabel(frame)} seq={frame.DebugSequenceId}");
            if (convertedToBgra)
            {
                // Records a GPU event after the conversion, so the slot is not handed out again
                // until the GPU has finished reading its planes.
                safeCopySlot.MarkConvertSubmitted(_host.Device, _host.Context);
            }
            metrics.VideoConvertLatencyMs += ElapsedMs(convertStart);
        }

        // A failed conversion drops the frame but still asks for another pass if more video work
        // is waiting. The log is throttled to once per 500 ms.
        if (!convertedToBgra)
        {
            LogVideoConvertFailure(frame, "nvdec_plane");
            frame.Dispose();
            options.RequestRenderIfVideoWorkRemains?.Invoke();
            return true;
        }

        var finalizeStart = Stopwatch.GetTimestamp();
        FinalizeRenderedFrame(
            frame,
            options,
            ZalmeTro.Network.Protocol.TimeSync.GetHighPrecisionUnixMs() - videoComposeStartMs);
        frame.Dispose();
        metrics.VideoFinalizeLatencyMs += ElapsedMs(finalizeStart);
        options.RequestRenderIfVideoWorkRemains?.Invoke();
        return true;
    }

    /// <summary>
    /// Handles a GPU frame that provides one texture, possibly an array, rather than plane views.
    /// An NV12 D3D11 texture goes first through the video processor directly into _videoTexture; if
    /// that is not possible or fails, the array slice is copied into the NV12 staging texture and
    /// converted by the shader converter.
    /// </summary>
    private bool TryRenderTextureGpuFrame(
        DecodedVideoFrame frame,
        ClientRemoteSurfaceRenderOptions options,
        ref VideoStageMetrics metrics,
        int frameWidth,
        int frameHeight,
        int sourceWidth,
        int sourceHeight,
        int visibleLeft,
        int visibleTop,
        int visibleWidth,
        int visibleHeight,
        bool allowBicubic,
        bool preferPointSampling,
        double videoComposeStartMs)
    {
        if (!frame.IsGpuFrame || frame.Texture == null)
        {
            return false;
        }

        var mutexStart = Stopwatch.GetTimestamp();
        if (!_gpuReleaseQueue.TryAcquireTextureKeyedMutexOwnership(frame))
        {
            frame.Dispose();
            return true;
        }
        metrics.VideoMutexLatencyMs += ElapsedMs(mutexStart);

        ServerWidth = frameWidth;
        ServerHeight = frameHeight;
        var (targetWidth, targetHeight) = GetCurrentVideoTargetSize(visibleWidth, visibleHeight);
        var recreateStart = Stopwatch.GetTimestamp();
        // Passing true frees the staging texture only when the output target is rebuilt at a new
        // size.
        EnsureBgraRenderTarget(targetWidth, targetHeight, disposeIntermediate: true);
        metrics.VideoRecreateLatencyMs += ElapsedMs(recreateStart);
        bool convertedToBgra = false;
        bool converted = false;
        if (_videoTexture != null &&
            frame.FrameFormat == DecodedVideoFrameFormat.Nv12D3D11Texture)
        {
            var ensureStart = Stopwatch.GetTimestamp();
            // The processor is rebuilt whenever the coded source size changes; false here leads to
            // the shader fallback below.
            converted = EnsureNv12VideoProcessor(sourceWidth, sourceHeight);
            metrics.VideoEnsureLatencyMs += ElapsedMs(ensureStart);
        }
        if (_videoTexture != null && frame.FrameFormat == DecodedVideoFrameFormat.Nv12D3D11Texture && converted)
        {
            var processorStart = Stopwatch.GetTimestamp();
            // A processor failure turns converted back to false, so the shader fallback gets a
            // second try at the same frame.
            convertedToBgra = _nv12VideoProcessor!.Convert(
                frame.Texture,
                _videoTexture,
                frame.ArrayIndex,
                visibleLeft,
                visibleTop,
                visibleWidth,
                visibleHeight,
                options.IsVideoInputLimitedRange);
            converted = convertedToBgra;
            metrics.VideoConvertLatencyMs += ElapsedMs(processorStart);
        }

        if (!converted && _nv12Converter != null && _videoRTV != null)
        {
            // Default usage is enough here because the GPU copies into this texture; the CPU NV12
            // path needs dynamic usage, so switching between the two paths rebuilds it.
            EnsureIntermediateNv12Texture(
                width: sourceWidth,
                height: sourceHeight,
                dynamicUsage: false);

            var copyStart = Stopwatch.GetTimestamp();
            // Copies only the frame's array slice into subresource 0 of the staging texture.
            _host.Context.CopySubresourceRegion(
                _intermediateNv12Texture!,
                0,
                0,
                0,
                0,
                frame.Texture,
                (uint)frame.ArrayIndex);
            metrics.VideoCopyLatencyMs += ElapsedMs(copyStart);

            EnsureIntermediateNv12Srvs();
            // Missing plane views return false after mutex ownership was taken. The CPU paths then
            // reject the GPU frame, and RenderRemoteSurface disposes it.
            if (_ySRV_cached == null || _uvSRV_cached == null)
            {
                return false;
            }

            var processorStart = Stopwatch.GetTimestamp();
            convertedToBgra = _nv12Converter.Convert(
                _ySRV_cached,
                _uvSRV_cached,
                _videoRTV,
                sourceWidth,
                sourceHeight,
                VideoWidth,
                VideoHeight,
                allowBicubic,
                preferPointSampling,
                visibleLeft,
                visibleTop,
                visibleWidth,
                visibleHeight,
                options.IsVideoInputLimitedRange,
                $"{frame.FrameFormat}:{frame.DebugSequenceId}");
            metrics.VideoConvertLatencyMs += ElapsedMs(processorStart);
        }

        if (!convertedToBgra)
        {
            LogVideoConvertFailure(frame, "gpu_texture");
            frame.Dispose();
            options.RequestRenderIfVideoWorkRemains?.Invoke();
            return true;
        }

        var finalizeStart = Stopwatch.GetTimestamp();
        FinalizeRenderedFrame(
            frame,
            options,
            ZalmeTro.Network.Protocol.TimeSync.GetHighPrecisionUnixMs() - videoComposeStartMs);
        frame.Dispose();
        metrics.VideoFinalizeLatencyMs += ElapsedMs(finalizeStart);
        options.RequestRenderIfVideoWorkRemains?.Invoke();
        return true;
    }

    /// <summary>
    /// Uploads a CPU NV12 buffer into the dynamic NV12 staging texture and converts it to BGRA with
    /// the shader converter. The outer block only scopes the locals. Without a converter or RTV the
    /// conversion is skipped and the frame is dropped as a conversion failure.
    /// </summary>
    private unsafe bool TryRenderCpuNv12Frame(
        DecodedVideoFrame frame,
        ClientRemoteSurfaceRenderOptions options,
        ref VideoStageMetrics metrics,
        int frameWidth,
        int frameHeight,
        int sourceWidth,
        int sourceHeight,
        int visibleLeft,
        int visibleTop,
        int visibleWidth,
        int visibleHeight,
        bool allowBicubic,
        bool preferPointSampling,
        double videoComposeStartMs)
    {
        if (frame.IsGpuFrame || frame.FrameFormat != DecodedVideoFrameFormat.Nv12Cpu || frame.Data == null)
        {
            return false;
        }

        {
            ServerWidth = frameWidth;
            ServerHeight = frameHeight;
            var (targetWidth, targetHeight) = GetCurrentVideoTargetSize(visibleWidth, visibleHeight);
            var recreateStart = Stopwatch.GetTimestamp();
            EnsureBgraRenderTarget(targetWidth, targetHeight, disposeIntermediate: true);
            metrics.VideoRecreateLatencyMs += ElapsedMs(recreateStart);

            bool convertedToBgra = false;
            if (_nv12Converter != null && _videoRTV != null)
            {
                var intermediateStart = Stopwatch.GetTimestamp();
                // The staging texture is sized from the frame size, while the conversion below is
                // told the coded size.
                EnsureIntermediateNv12Texture(
                    width: frameWidth,
                    height: frameHeight,
                    dynamicUsage: true);
                metrics.VideoRecreateLatencyMs += ElapsedMs(intermediateStart);
                if (_intermediateNv12Texture == null)
                {
                    return false;
                }

                NativeCrashDiagnostics.RecordDecoderState(
                    "render",
                    "nv12_cpu_map_start",
                    (int)frame.DebugSequenceId,
                    frameWidth,
                    frameHeight,
                    frame.Data.Length,
                    frame.IsGpuFrame,
                    frame.FrameFormat.ToString());
                var copyStart = Stopwatch.GetTimestamp();
                var target = _intermediateNv12Texture;
                // WriteDiscard gives a fresh buffer, so earlier contents need not be preserved.
                // The finally block always unmaps, even when a copy throws.
                var mapped = _host.Context.Map(target, 0, Vortice.Direct3D11.MapMode.WriteDiscard);
                try
                {
                    fixed (byte* srcP = frame.Data)
                    {
                        var dstP = (byte*)mapped.DataPointer;
                        var dstPitch = (int)mapped.RowPitch;

                        // The source is packed with no padding: Y takes width times height bytes,
                        // followed by interleaved UV taking (height / 2) times width bytes. For
                        // example, 1920x1080 gives 2,073,600 Y bytes followed by 1,036,800 UV
                        // bytes.
                        var srcY = srcP;
                        var srcUV = srcP + (frameWidth * frameHeight);
                        var yPlaneBytes = frameWidth * frameHeight;
                        var uvPlaneBytes = (frameHeight / 2) * frameWidth;

                        // When the row pitch equals the width, a plane is one block copy.
                        // Otherwise each row is copied on its own into a row of dstPitch bytes,
                        // with dstPitch passed as the size limit of the destination.
                        if (dstPitch == frameWidth)
                        {
                            System.Buffer.MemoryCopy(srcY, dstP, yPlaneBytes, yPlaneBytes);
                        }
                        else
                        {
                            for (int i = 0; i < frameHeight; i++)
                                System.Buffer.MemoryCopy(srcY + (i * frameWidth), dstP + (i * dstPitch), dstPitch, frameWidth);
                        }

                        // In the mapped NV12 layout, the UV rows start after frameHeight rows of
                        // dstPitch. For example, pitch 2048 and height 1080 put UV at byte
                        // 2,211,840, followed by 540 rows.
                        var dstUV = dstP + (dstPitch * frameHeight);
                        if (dstPitch == frameWidth)
                        {
                            System.Buffer.MemoryCopy(srcUV, dstUV, uvPlaneBytes, uvPlaneBytes);
                        }
                        else
                        {
                            for (int i = 0; i < frameHeight / 2; i++)
                                System.Buffer.MemoryCopy(srcUV + (i * frameWidth), dstUV + (i * dstPitch), dstPitch, frameWidth);
                        }
                    }
                }
                finally
                {
                    _host.Context.Unmap(target, 0);
                }
                metrics.VideoCopyLatencyMs += ElapsedMs(copyStart);

                EnsureIntermediateNv12Srvs();
                if (_ySRV_cached == null || _uvSRV_cached == null)
                {
                    return false;
                }

                var convertStart = Stopwatch.GetTimestamp();
                convertedToBgra = _nv12Converter.Convert(
                    _ySRV_cached,
                    _uvSRV_cached,
                    _videoRTV,
                    sourceWidth,
                    sourceHeight,
                    VideoWidth,
                    VideoHeight,
                    allowBicubic,
                    preferPointSampling,
                    visibleLeft,
                    visibleTop,
                    visibleWidth,
                    visibleHeight,
                    options.IsVideoInputLimitedRange,
                    $"{frame.FrameFormat}:{frame.DebugSequenceId}");
                metrics.VideoConvertLatencyMs += ElapsedMs(convertStart);
            }

            if (!convertedToBgra)
            {
                LogVideoConvertFailure(frame, "cpu_nv12");
                frame.Dispose();
                options.RequestRenderIfVideoWorkRemains?.Invoke();
                return true;
            }

            var finalizeStart = Stopwatch.GetTimestamp();
            FinalizeRenderedFrame(
                frame,
                options,
                ZalmeTro.Network.Protocol.TimeSync.GetHighPrecisionUnixMs() - videoComposeStartMs);
            frame.Dispose();
            metrics.VideoFinalizeLatencyMs += ElapsedMs(finalizeStart);
            options.RequestRenderIfVideoWorkRemains?.Invoke();
            return true;
        }
    }

    /// <summary>
    /// Last path, for a CPU BGRA buffer. It copies the buffer into a dynamic, CPU-writable texture
    /// row by row and shows that texture's view directly, with no conversion.
    /// </summary>
    private unsafe bool TryRenderCpuBgraFrame(
        DecodedVideoFrame frame,
        ClientRemoteSurfaceRenderOptions options,
        ref VideoStageMetrics metrics,
        int frameWidth,
        int frameHeight,
        double videoComposeStartMs)
    {
        if (frame.IsGpuFrame || frame.FrameFormat != DecodedVideoFrameFormat.Bgra32 || frame.Data == null)
        {
            return false;
        }

        ServerWidth = frameWidth;
        ServerHeight = frameHeight;
        var recreateStart = Stopwatch.GetTimestamp();
        // Rebuilds the texture when its size, usage, CPU access or binding does not fit dynamic
        // BGRA writes. This happens, for example, after a GPU path left a default-usage render
        // target in place.
        EnsureCpuBgraTexture(frameWidth, frameHeight);
        metrics.VideoRecreateLatencyMs += ElapsedMs(recreateStart);
        if (_videoTexture != null)
        {
            var copyStart = Stopwatch.GetTimestamp();
            var tex = _videoTexture;
            var mapped = _host.Context.Map(tex, 0, Vortice.Direct3D11.MapMode.WriteDiscard);
            try
            {
                fixed (byte* srcP = frame.Data)
                {
                    var dstP = (byte*)mapped.DataPointer;
                    // The source rows are packed at four bytes per pixel. For example, width 1280
                    // gives 5120 source bytes per row, written at the start of each mapped row.
                    var rowBytes = VideoWidth * 4;
                    var dstPitch = mapped.RowPitch;
                    for (var y = 0; y < VideoHeight; y++)
                    {
                        System.Buffer.MemoryCopy(srcP + (y * rowBytes), (void*)((nint)dstP + (nint)(y * dstPitch)), dstPitch, rowBytes);
                    }
                }
            }
            finally
            {
                _host.Context.Unmap(tex, 0);
            }
            metrics.VideoCopyLatencyMs += ElapsedMs(copyStart);
        }

        var finalizeStart = Stopwatch.GetTimestamp();
        FinalizeRenderedFrame(
            frame,
            options,
            ZalmeTro.Network.Protocol.TimeSync.GetHighPrecisionUnixMs() - videoComposeStartMs);
        frame.Dispose();
        metrics.VideoFinalizeLatencyMs += ElapsedMs(finalizeStart);
        options.RequestRenderIfVideoWorkRemains?.Invoke();
        return true;
    }

    /// <summary>
    /// Common end of every successful path. It stamps render completion, raises the displayed
    /// watermarks, increments the frame count, notifies the presenter and reports latencies.
    /// </summary>
    private void FinalizeRenderedFrame(
        DecodedVideoFrame frame,
        ClientRemoteSurfaceRenderOptions options,
        double videoComposeLatencyMs)
    {
        _lastFrameRenderCompleteTime = ZalmeTro.Network.Protocol.TimeSync.GetCurrentUnixMs();
        frame.RenderCompleteClientUnixMs = _lastFrameRenderCompleteTime;
        frame.RenderCompleteClientHighPrecisionMs = ZalmeTro.Network.Protocol.TimeSync.GetHighPrecisionUnixMs();
        NotifyFrameDisplayed(frame);
        // The queue latency is the time from decoder-ready to render pickup, and 0 when pickup is
        // not later. For example, ready 5000.2 and pickup 5003.7 give 3.5 ms.
        var renderQueueLatencyMs =
            frame.RenderPickupClientHighPrecisionMs > frame.FrameReadyClientHighPrecisionMs
                ? Math.Max(
                    0.0,
                    frame.RenderPickupClientHighPrecisionMs - frame.FrameReadyClientHighPrecisionMs)
                : 0.0;
        _frameCount++;

        if (frame.CaptureUnixUs > 0)
        {
            _lastFrameCaptureTime = frame.CaptureUnixUs;
        }

        NativeCrashDiagnostics.RecordDecoderState(
            "render",
            "frame_upload_complete",
            (int)frame.DebugSequenceId,
            frame.Width,
            frame.Height,
            frame.Data?.Length ?? 0,
            frame.IsGpuFrame,
            frame.FrameFormat.ToString());

        // The presented event carries the output size, so callers see the even-rounded visible
        // size on the converter paths.
        options.OnFramePresented?.Invoke(new ClientRemoteSurfaceFramePresented(
            ServerWidth,
            ServerHeight,
            VideoWidth,
            VideoHeight,
            _lastFrameCaptureTime,
            _lastFrameRenderCompleteTime,
            _frameCount));

        _lastRenderQueueLatencyMs = renderQueueLatencyMs;
        _lastVideoComposeLatencyMs = videoComposeLatencyMs;
        options.ReportRenderMetrics?.Invoke(
            renderQueueLatencyMs,
            videoComposeLatencyMs);
    }

    /// <summary>
    /// Sends the pass's accumulated stage timings to the runtime in one call.
    /// </summary>
    private static void FlushVideoStageMetrics(
        ClientRemoteRuntime runtime,
        VideoStageMetrics metrics)
    {
        runtime.ReportVideoStageMetrics(
            metrics.VideoPumpLatencyMs,
            metrics.VideoPumpDequeueLatencyMs,
            metrics.VideoPumpDecodeLatencyMs,
            metrics.VideoDrainLatencyMs,
            metrics.VideoPickupLatencyMs,
            metrics.VideoMutexLatencyMs,
            metrics.VideoRecreateLatencyMs,
            metrics.VideoEnsureLatencyMs,
            metrics.VideoCopyLatencyMs,
            metrics.VideoConvertLatencyMs,
            metrics.VideoFinalizeLatencyMs);
    }

    /// <summary>
    /// Returns the last stored values without clearing them, so repeated calls give the same pair
    /// until another frame is finalized.
    /// </summary>
    public (double RenderQueueMs, double VideoComposeMs) TakeLastRenderMetrics()
    {
        return (_lastRenderQueueLatencyMs, _lastVideoComposeLatencyMs);
    }

    /// <summary>
    /// Inside a resize hazard window with releases pending, draining is postponed and logged.
    /// Otherwise finished releases are processed.
    /// </summary>
    private void DrainGpuReleases(ClientRemoteSurfaceRenderOptions options)
    {
        if (options.IsWithinPlaneResizeHazardWindow && _gpuReleaseQueue.PendingCount > 0)
        {
            Log.Info(
                $"[ClientRemoteRenderSurface] Deferring GPU release drain during resize settle " +
                $"pending={_gpuReleaseQueue.PendingCount}");
            return;
        }

        _gpuReleaseQueue.DrainCompleted(_host.Context);
    }

    /// <summary>
    /// Builds the converters only when a device exists and none has been created yet. A converter
    /// that failed to initialize is therefore kept.
    /// </summary>
    private void EnsureVideoConverters()
    {
        if (_host.Device == null || _host.Context == null)
        {
            return;
        }

        if (_nv12Converter != null)
        {
            return;
        }

        RecreateVideoResourcesForCurrentDevice();
    }

    private void DisposeVideoConverters()
    {
        _nv12Converter?.Dispose();
        _nv12Converter = null;
        _nv12VideoProcessor?.Dispose();
        _nv12VideoProcessor = null;
        _nv12VideoProcessorWidth = 0;
        _nv12VideoProcessorHeight = 0;
    }

    /// <summary>
    /// Returns true when a processor for exactly this source size is ready, and reuses it when the
    /// size matches. If creation or Initialize fails, it clears the processor and its size, so the
    /// next call tries again from scratch.
    /// </summary>
    private bool EnsureNv12VideoProcessor(int sourceWidth, int sourceHeight)
    {
        if (_host.Device == null || _host.Context == null || sourceWidth <= 0 || sourceHeight <= 0)
        {
            return false;
        }

        if (_nv12VideoProcessor != null &&
            _nv12VideoProcessorWidth == sourceWidth &&
            _nv12VideoProcessorHeight == sourceHeight)
        {
            return true;
        }

        _nv12VideoProcessor?.Dispose();
        _nv12VideoProcessor = new NV12ToBgraVideoProcessor(_host.Device, _host.Context);
        if (!_nv12VideoProcessor.Initialize(sourceWidth, sourceHeight))
        {
            _nv12VideoProcessor?.Dispose();
            _nv12VideoProcessor = null;
            _nv12VideoProcessorWidth = 0;
            _nv12VideoProcessorHeight = 0;
            return false;
        }

        _nv12VideoProcessorWidth = sourceWidth;
        _nv12VideoProcessorHeight = sourceHeight;
        return true;
    }

    /// <summary>
    /// Makes a default-usage BGRA texture that is both shader input and render target at the given
    /// size, clamped to at least 1. It is reused only when the size matches and all three objects
    /// exist; the CPU path leaves _videoRTV null, so returning to a GPU path always forces a
    /// rebuild.
    /// </summary>
    private void EnsureBgraRenderTarget(int width, int height, bool disposeIntermediate)
    {
        width = Math.Max(1, width);
        height = Math.Max(1, height);
        if (VideoWidth == width &&
            VideoHeight == height &&
            _videoTexture != null &&
            _videoSRV != null &&
            _videoRTV != null)
        {
            return;
        }

        VideoWidth = width;
        VideoHeight = height;

        // The views are released before the texture they point at.
        _videoSRV?.Dispose();
        _videoRTV?.Dispose();
        _videoTexture?.Dispose();

        var desc = new Texture2DDescription
        {
            Width = (uint)VideoWidth,
            Height = (uint)VideoHeight,
            MipLevels = 1,
            ArraySize = 1,
            Format = Format.B8G8R8A8_UNorm,
            SampleDescription = new SampleDescription(1, 0),
            Usage = ResourceUsage.Default,
            BindFlags = BindFlags.ShaderResource | BindFlags.RenderTarget,
            CPUAccessFlags = CpuAccessFlags.None
        };

        _videoTexture = _host.Device.CreateTexture2D(desc);
        _videoSRV = _host.Device.CreateShaderResourceView(_videoTexture);
        _videoRTV = _host.Device.CreateRenderTargetView(_videoTexture);

        if (disposeIntermediate)
        {
            DisposeIntermediateNv12Resources();
        }
    }

    /// <summary>
    /// Needs a texture that is dynamic, CPU-writable, BGRA and shader-bound at the given size. A
    /// size match alone is not enough, because a GPU path may have left a render target of the same
    /// size.
    /// </summary>
    private void EnsureCpuBgraTexture(int width, int height)
    {
        width = Math.Max(1, width);
        height = Math.Max(1, height);
        bool needsRecreate = _videoTexture == null ||
            VideoWidth != width ||
            VideoHeight != height;

        if (!needsRecreate && _videoTexture != null)
        {
            var desc = _videoTexture.Description;
            needsRecreate = desc.Format != Format.B8G8R8A8_UNorm ||
                            desc.Usage != ResourceUsage.Dynamic ||
                            desc.CPUAccessFlags != CpuAccessFlags.Write ||
                            (desc.BindFlags & BindFlags.ShaderResource) == 0;
        }

        if (!needsRecreate)
        {
            return;
        }

        VideoWidth = width;
        VideoHeight = height;

        _videoSRV?.Dispose();
        _videoRTV?.Dispose();
        // A dynamic texture cannot be a render target, so the RTV is cleared. That keeps the
        // converter paths from drawing into this texture.
        _videoRTV = null;
        _videoTexture?.Dispose();

        var desc2 = new Texture2DDescription
        {
            Width = (uint)VideoWidth,
            Height = (uint)VideoHeight,
            MipLevels = 1,
            ArraySize = 1,
            Format = Format.B8G8R8A8_UNorm,
            SampleDescription = new SampleDescription(1, 0),
            Usage = ResourceUsage.Dynamic,
            BindFlags = BindFlags.ShaderResource,
            CPUAccessFlags = CpuAccessFlags.Write
        };

        _videoTexture = _host.Device.CreateTexture2D(desc2);
        _videoSRV = _host.Device.CreateShaderResourceView(_videoTexture);
    }

    /// <summary>
    /// Rebuilds the staging texture when its size, usage or CPU access differs. Rebuilding goes
    /// through DisposeIntermediateNv12Resources, so the cached plane views go with it and
    /// EnsureIntermediateNv12Srvs recreates them.
    /// </summary>
    private void EnsureIntermediateNv12Texture(int width, int height, bool dynamicUsage)
    {
        width = Math.Max(1, width);
        height = Math.Max(1, height);
        var usage = dynamicUsage ? ResourceUsage.Dynamic : ResourceUsage.Default;
        var cpu = dynamicUsage ? CpuAccessFlags.Write : CpuAccessFlags.None;
        if (_intermediateNv12Texture == null ||
            _intermediateNv12Texture.Description.Width != width ||
            _intermediateNv12Texture.Description.Height != height ||
            _intermediateNv12Texture.Description.Usage != usage ||
            _intermediateNv12Texture.Description.CPUAccessFlags != cpu)
        {
            DisposeIntermediateNv12Resources();
            var descNv12 = new Texture2DDescription
            {
                Width = (uint)width,
                Height = (uint)height,
                MipLevels = 1,
                ArraySize = 1,
                Format = Format.NV12,
                SampleDescription = new SampleDescription(1, 0),
                Usage = usage,
                BindFlags = BindFlags.ShaderResource,
                CPUAccessFlags = cpu,
                MiscFlags = ResourceOptionFlags.None
            };
            _intermediateNv12Texture = _host.Device.CreateTexture2D(descNv12);
        }
    }

    /// <summary>
    /// Creates the two plane views only when the texture exists and either view is missing. An
    /// existing pair is kept as long as the texture has not been rebuilt.
    /// </summary>
    private void EnsureIntermediateNv12Srvs()
    {
        if (_intermediateNv12Texture == null || (_ySRV_cached != null && _uvSRV_cached != null))
        {
            return;
        }

        // On an NV12 texture, an R8 view reads the luma plane and an R8G8 view reads the
        // interleaved chroma plane at half resolution.
        var ySrvDesc = new ShaderResourceViewDescription
        {
            Format = Format.R8_UNorm,
            ViewDimension = ShaderResourceViewDimension.Texture2D,
            Texture2D = new Texture2DShaderResourceView { MipLevels = 1 }
        };
        var uvSrvDesc = new ShaderResourceViewDescription
        {
            Format = Format.R8G8_UNorm,
            ViewDimension = ShaderResourceViewDimension.Texture2D,
            Texture2D = new Texture2DShaderResourceView { MipLevels = 1 }
        };
        _ySRV_cached = _host.Device.CreateShaderResourceView(_intermediateNv12Texture, ySrvDesc);
        _uvSRV_cached = _host.Device.CreateShaderResourceView(_intermediateNv12Texture, uvSrvDesc);
    }

    private void DisposeScreenOwnedVideoResources()
    {
        _videoRTV?.Dispose();
        _videoRTV = null;

        _videoSRV?.Dispose();
        _videoSRV = null;

        _videoTexture?.Dispose();
        _videoTexture = null;
    }

    private void DisposeIntermediateNv12Resources()
    {
        _ySRV_cached?.Dispose();
        _ySRV_cached = null;

        _uvSRV_cached?.Dispose();
        _uvSRV_cached = null;

        _intermediateNv12Texture?.Dispose();
        _intermediateNv12Texture = null;
    }

    /// <summary>
    /// Frees the held direct frame at once, unlike QueueReleaseActiveDirectGpuFrame, which waits
    /// for the GPU. Only callers that run during teardown use it.
    /// </summary>
    private void DisposeActiveDirectGpuFrame()
    {
        _activeDirectGpuFrame?.Dispose();
        _activeDirectGpuFrame = null;
    }

    /// <summary>
    /// Hands the held direct frame to the release queue with the current device and context, then
    /// forgets it, so the queue now owns its release.
    /// </summary>
    private void QueueReleaseActiveDirectGpuFrame()
    {
        if (_activeDirectGpuFrame == null)
        {
            return;
        }

        _gpuReleaseQueue.EnqueueDeferredGpuRelease(
            _activeDirectGpuFrame,
            _host.Device,
            _host.Context);
        _activeDirectGpuFrame = null;
    }

    /// <summary>
    /// Same hand-off for a frame that has already been replaced; null means no direct frame was
    /// held before.
    /// </summary>
    private void QueueReleaseDirectGpuFrame(DecodedVideoFrame? frame)
    {
        if (frame == null)
        {
            return;
        }

        _gpuReleaseQueue.EnqueueDeferredGpuRelease(
            frame,
            _host.Device,
            _host.Context);
    }

    /// <summary>
    /// Frees every slot and empties the list. The next claim rebuilds the slots lazily, starting
    /// the rotation at 0 and logging the safe-copy mode again.
    /// </summary>
    private void DisposeSafePlaneCopyResources()
    {
        foreach (var slot in _safePlaneCopySlots)
        {
            slot.Dispose();
        }

        _safePlaneCopySlots.Clear();
        _nextSafePlaneCopySlotIndex = 0;
        _planeSafetyCopyModeLogged = false;
    }

    /// <summary>
    /// Finds a slot whose previous conversion has finished on the GPU and sizes its textures like
    /// the frame's planes. It returns null and logs, at most every 500 ms, when all slots are busy.
    /// </summary>
    private SafePlaneCopySlot? TryClaimSafePlaneCopySlot(DecodedVideoFrame frame)
    {
        if (_host.Device == null ||
            _host.Context == null ||
            frame.PlaneYTexture == null ||
            frame.PlaneUVTexture == null)
        {
            return null;
        }

        var sourceYDesc = frame.PlaneYTexture.Description;
        var sourceUvDesc = frame.PlaneUVTexture.Description;
        // The target copies the source's size, format and sample description, but uses default
        // usage, shader binding only, and no misc flags.
        var targetYDesc = new Texture2DDescription
        {
            Width = sourceYDesc.Width,
            Height = sourceYDesc.Height,
            MipLevels = 1,
            ArraySize = 1,
            Format = sourceYDesc.Format,
            SampleDescription = sourceYDesc.SampleDescription,
            Usage = ResourceUsage.Default,
            BindFlags = BindFlags.ShaderResource,
            CPUAccessFlags = CpuAccessFlags.None,
            MiscFlags = ResourceOptionFlags.None
        };
        var targetUvDesc = new Texture2DDescription
        {
            Width = sourceUvDesc.Width,
            Height = sourceUvDesc.Height,
            MipLevels = 1,
            ArraySize = 1,
            Format = sourceUvDesc.Format,
            SampleDescription = sourceUvDesc.SampleDescription,
            Usage = ResourceUsage.Default,
            BindFlags = BindFlags.ShaderResource,
            CPUAccessFlags = CpuAccessFlags.None,
            MiscFlags = ResourceOptionFlags.None
        };

        // Slots are created lazily up to the fixed count, so the first plane frame after a clear
        // fills the list.
        while (_safePlaneCopySlots.Count < SafePlaneCopySlotCount)
        {
            _safePlaneCopySlots.Add(new SafePlaneCopySlot());
        }

        // The search starts after the last slot used and wraps around. For example, with next
        // index 2 it checks slots 2, 0, 1; taking slot 0 sets the next index to 1.
        for (var offset = 0; offset < _safePlaneCopySlots.Count; offset++)
        {
            var slotIndex = (_nextSafePlaneCopySlotIndex + offset) % _safePlaneCopySlots.Count;
            var slot = _safePlaneCopySlots[slotIndex];
            if (!slot.IsAvailable(_host.Context))
            {
                continue;
            }

            slot.Ensure(_host.Device, targetYDesc, targetUvDesc);
            _nextSafePlaneCopySlotIndex = (slotIndex + 1) % _safePlaneCopySlots.Count;
            return slot;
        }

        var now = DateTime.UtcNow;
        if ((now - _lastSafePlaneSlotDropLogUtc).TotalMilliseconds >= 500.0)
        {
            Log.Info(
                "[ClientRemoteRenderSurface] Dropping NVDEC frame because safe plane copy slots are still busy: " +
                DescribeFrameDiagnostics(frame));
            _lastSafePlaneSlotDropLogUtc = now;
        }
        return null;
    }

    /// <summary>
    /// Copies both decoder planes into a claimed slot and waits for the copy to finish on the GPU.
    /// True therefore means the frame's own plane textures are no longer read, and the frame can be
    /// released after conversion.
    /// </summary>
    private bool TryCopyPlaneFrameToSafeResources(
        DecodedVideoFrame frame,
        ref double videoCopyLatencyMs,
        out SafePlaneCopySlot? copySlot)
    {
        copySlot = null;

        if (_host.Device == null || _host.Context == null)
        {
            return false;
        }

        if (frame.PlaneYTexture == null || frame.PlaneUVTexture == null)
        {
            return false;
        }

        copySlot = TryClaimSafePlaneCopySlot(frame);
        if (copySlot == null ||
            copySlot.TextureY == null ||
            copySlot.TextureUV == null ||
            copySlot.SrvY == null ||
            copySlot.SrvUV == null)
        {
            return false;
        }

        if (!_planeSafetyCopyModeLogged)
        {
            _planeSafetyCopyModeLogged = true;
            Log.Info("[ClientRemoteRenderSurface] NVDEC plane zero-copy using render-owned safe copy path");
        }

        // The event query is signaled once the two copies before it have run. It is disposed when
        // the method returns, whatever the result.
        using var query = _host.Device.CreateQuery(new QueryDescription(QueryType.Event));
        var copyStart = Stopwatch.GetTimestamp();
        _host.Context.CopyResource(copySlot.TextureY, frame.PlaneYTexture);
        _host.Context.CopyResource(copySlot.TextureUV, frame.PlaneUVTexture);
        _host.Context.End(query);
        videoCopyLatencyMs += ElapsedMs(copyStart);

        try
        {
            // First it polls four times without flushing, with short spins, which is cheap when
            // the copy has already finished.
            for (var attempt = 0; attempt < 4; attempt++)
            {
                if (_host.Context.GetData(query, IntPtr.Zero, 0, AsyncGetDataFlags.DoNotFlush).Success)
                {
                    return true;
                }

                Thread.SpinWait(128);
            }

            // After that it flushes so the GPU starts the queued copies, then polls with flushing
            // allowed for up to 4 ms before giving up with a timeout warning.
            _host.Context.Flush();

            var fenceWaitStart = Stopwatch.GetTimestamp();
            while (ElapsedMs(fenceWaitStart) < 4.0)
            {
                if (_host.Context.GetData(query, IntPtr.Zero, 0, AsyncGetDataFlags.None).Success)
                {
                    return true;
                }

                Thread.SpinWait(256);
            }
        }
        catch (Exception ex)
        {
            // A lost device is rethrown so RenderRemoteSurface can start recovery; any other query
            // error only drops this frame.
            if (IsGraphicsDeviceRemovedException(ex))
            {
                throw;
            }

            Log.Warning($"[ClientRemoteRenderSurface] Safe plane copy fence wait failed: {ex.Message}");
            return false;
        }

        Log.Warning($"[ClientRemoteRenderSurface] Safe plane copy fence timeout: {DescribeFrameDiagnostics(frame)}");
        return false;
    }

    /// <summary>
    /// The three delays are always computed so the caller can log them. A drop needs a direct frame
    /// already held and shown, decode-to-pickup of at least 120 ms, and a capture advance of under
    /// 80 ms. For example, decode end 1000 and pickup 1150 with a 30 ms advance drop the frame,
    /// while a 90 ms advance shows it.
    /// </summary>
    private bool ShouldDropLateDirectGpuFrame(
        DecodedVideoFrame frame,
        out long decodeToPickupMs,
        out long readyToPickupMs,
        out long captureAdvanceMs)
    {
        decodeToPickupMs = frame.DecodeEndClientUnixMs > 0 && frame.RenderPickupClientUnixMs > frame.DecodeEndClientUnixMs
            ? Math.Max(0L, frame.RenderPickupClientUnixMs - frame.DecodeEndClientUnixMs)
            : 0L;
        readyToPickupMs = frame.FrameReadyClientUnixMs > 0 && frame.RenderPickupClientUnixMs > frame.FrameReadyClientUnixMs
            ? Math.Max(0L, frame.RenderPickupClientUnixMs - frame.FrameReadyClientUnixMs)
            : 0L;
        captureAdvanceMs = frame.CaptureUnixUs > 0 && _lastFrameCaptureTime > 0 && frame.CaptureUnixUs > _lastFrameCaptureTime
            ? Math.Max(0L, (frame.CaptureUnixUs - _lastFrameCaptureTime) / 1000L)
            : 0L;
        if (_activeDirectGpuFrame == null || !HasCurrentDisplayVideoFrame)
        {
            return false;
        }
        if (decodeToPickupMs < DirectGpuLateFrameDropThresholdMs)
        {
            return false;
        }
        if (captureAdvanceMs >= DirectGpuLateFrameCaptureAdvanceThresholdMs)
        {
            return false;
        }
        return true;
    }

    /// <summary>
    /// True for a GPU frame with both plane views while the caller reports the resize hazard
    /// window.
    /// </summary>
    private bool ShouldDelayPlaneZeroCopyFrame(
        DecodedVideoFrame frame,
        ClientRemoteSurfaceRenderOptions options)
    {
        return frame.IsGpuFrame &&
               frame.PlaneYSRV != null &&
               frame.PlaneUVSRV != null &&
               options.IsWithinPlaneResizeHazardWindow;
    }

    /// <summary>
    /// Throttles this message to once every 250 ms.
    /// </summary>
    private void LogPlaneZeroCopyResizeDelay(DecodedVideoFrame frame)
    {
        var now = DateTime.UtcNow;
        if ((now - _lastPlaneResizeHazardLogUtc).TotalMilliseconds < 250.0)
        {
            return;
        }

        _lastPlaneResizeHazardLogUtc = now;
        Log.Info(
            "[ClientRemoteRenderSurface] Deferring plane zero-copy frame during resize settle frame=" +
            DescribeFrameDiagnostics(frame));
    }

    private void LogVideoConvertFailure(DecodedVideoFrame frame, string path)
    {
        var now = DateTime.UtcNow;
        if ((now - _lastVideoConvertFailureLogUtc).TotalMilliseconds < 500.0)
        {
            return;
        }

        _lastVideoConvertFailureLogUtc = now;
        Log.Warning(
            "[ClientRemoteRenderSurface] Dropping frame after video convert failure path=" +
            path +
            " " + DescribeFrameDiagnostics(frame));
    }

    /// <summary>
    /// Both sides are rounded up to even numbers. For example, 1921x1081 becomes 1922x1082, and 0
    /// becomes 1, then 2, so the result is never below 2.
    /// </summary>
    private static (int Width, int Height) GetCurrentVideoTargetSize(
        int sourceWidth,
        int sourceHeight)
    {
        sourceWidth = NormalizeEvenDimension(sourceWidth);
        sourceHeight = NormalizeEvenDimension(sourceHeight);
        return (Math.Max(1, sourceWidth), Math.Max(1, sourceHeight));
    }

    private static int NormalizeEvenDimension(int value)
    {
        value = Math.Max(1, value);
        return value % 2 == 0 ? value : value + 1;
    }

    /// <summary>
    /// Compares size, format, binding, usage and sampling. CPU access, mip count and misc flags are
    /// not compared.
    /// </summary>
    private static bool MatchesTextureDescription(ID3D11Texture2D? texture, Texture2DDescription desc)
    {
        if (texture == null)
        {
            return false;
        }

        var actual = texture.Description;
        return actual.Width == desc.Width &&
               actual.Height == desc.Height &&
               actual.Format == desc.Format &&
               actual.BindFlags == desc.BindFlags &&
               actual.Usage == desc.Usage &&
               actual.SampleDescription.Count == desc.SampleDescription.Count &&
               actual.SampleDescription.Quality == desc.SampleDescription.Quality;
    }

    /// <summary>
    /// Checks the exception's HRESULT against three fixed codes first. It then falls back to
    /// searching the full exception text for the DXGI removed, reset and hung names, ignoring case.
    /// </summary>
    private static bool IsGraphicsDeviceRemovedException(Exception ex)
    {
        var hresult = unchecked((uint)ex.HResult);
        if (hresult == 0x887A0005 ||
            hresult == 0x887A0006 ||
            hresult == 0x887A0007)
        {
            return true;
        }

        var text = ex.ToString();
        return text.Contains("DXGI_ERROR_DEVICE_REMOVED", StringComparison.OrdinalIgnoreCase) ||
               text.Contains("DXGI_ERROR_DEVICE_RESET", StringComparison.OrdinalIgnoreCase) ||
               text.Contains("DXGI_ERROR_DEVICE_HUNG", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Frees every waiting frame and returns how many there were. Resetting the pending watermarks
    /// lets frames with lower numbers or capture times be published afterwards.
    /// </summary>
    private int ClearPendingFrames()
    {
        int clearedCount = 0;
        lock (_frameLock)
        {
            if (_pendingFrame != null)
            {
                _pendingFrame.Dispose();
                _pendingFrame = null;
                clearedCount++;
            }
            while (_pendingFrames.Count > 0)
            {
                _pendingFrames.Dequeue().Dispose();
                clearedCount++;
            }
            _lastPendingSourceFrameNumber = 0;
            _lastPendingCaptureUnixUs = 0;
        }

        return clearedCount;
    }

    /// <summary>
    /// Empties the backlog and keeps one frame: the slot frame first, replaced by each queued frame
    /// in turn, so the last one dequeued wins. For example, slot P with queue Q1, Q2 disposes P and
    /// Q1 and returns Q2. It stamps pickup on the winner and disposes the frame passed in; with
    /// nothing waiting, that frame comes back unchanged.
    /// </summary>
    private DecodedVideoFrame PromoteLatestPendingFrame(DecodedVideoFrame frame)
    {
        DecodedVideoFrame? latest = null;
        lock (_frameLock)
        {
            if (_pendingFrame == null && _pendingFrames.Count == 0)
            {
                return frame;
            }
            // Collect the most recent pending frame, discarding earlier ones
            if (_pendingFrame != null)
            {
                latest = _pendingFrame;
                _pendingFrame = null;
            }
            while (_pendingFrames.Count > 0)
            {
                var stale = _pendingFrames.Dequeue();
                if (latest != null)
                {
                    if (ShouldTraceFrameSequence(latest.DebugSequenceId))
                    {
                        Log.Info(
                            $"[ClientRemoteRenderSurface] Discarding superseded pending frame seq={latest.DebugSequenceId}");
                    }
                    latest.Dispose();
                }
                latest = stale;
            }
        }

        if (latest == null)
        {
            return frame;
        }

        latest.RenderPickupClientUnixMs = ZalmeTro.Network.Protocol.TimeSync.GetCurrentUnixMs();
        latest.RenderPickupClientHighPrecisionMs = ZalmeTro.Network.Protocol.TimeSync.GetHighPrecisionUnixMs();

        if (ShouldTraceFrameSequence(latest.DebugSequenceId))
        {
            var oldDecodeToPickupMs = frame.DecodeEndClientUnixMs > 0 && latest.RenderPickupClientUnixMs > frame.DecodeEndClientUnixMs
                ? latest.RenderPickupClientUnixMs - frame.DecodeEndClientUnixMs
                : 0L;
            Log.Info(
                $"[ClientRemoteRenderSurface] Promoting fresher frame old={frame.DebugSequenceId} new={latest.DebugSequenceId} " +
                $"oldDecodeToPickupMs={oldDecodeToPickupMs}");
        }

        frame.Dispose();
        return latest;
    }

    /// <summary>
    /// Uses the decode end time, then the ready time, then the packet receive time, taking the
    /// first that is positive. A frame with none of them, or with no cutoff set, is never treated
    /// as stale.
    /// </summary>
    private bool IsFrameStaleAfterResizeHazard(DecodedVideoFrame frame)
    {
        var dropBefore = Volatile.Read(ref _dropDecodedFramesBeforeClientUnixMs);
        if (dropBefore <= 0)
        {
            return false;
        }

        var effectiveClientUnixMs = frame.DecodeEndClientUnixMs > 0
            ? frame.DecodeEndClientUnixMs
            : frame.FrameReadyClientUnixMs > 0
                ? frame.FrameReadyClientUnixMs
                : frame.PacketReceiveClientUnixMs;
        return effectiveClientUnixMs > 0 && effectiveClientUnixMs <= dropBefore;
    }

    /// <summary>
    /// The frame number is checked first; when either side has no number, the capture time decides.
    /// With both unset the frame is kept.
    /// </summary>
    private bool IsFrameOlderThanDisplayed(DecodedVideoFrame frame)
    {
        if (frame.SourceFrameNumber > 0 &&
            _lastDisplayedSourceFrameNumber > 0 &&
            frame.SourceFrameNumber <= _lastDisplayedSourceFrameNumber)
        {
            return true;
        }

        return frame.CaptureUnixUs > 0 &&
               _lastDisplayedCaptureUnixUs > 0 &&
               frame.CaptureUnixUs <= _lastDisplayedCaptureUnixUs;
    }

    /// <summary>
    /// Only applies when the environment flag is on, a frame has already been shown, and the frame
    /// is an NV12 D3D11 texture from the named snapshot owner with capture and ready stamps. It
    /// converts the ready time to server time in ms, scales it to microseconds, and measures
    /// latency from capture with TimeSync.
    /// </summary>
    private bool TryGetLateReadyOwnershipOnlyE2EMs(DecodedVideoFrame frame, out double e2eReadyMs)
    {
        e2eReadyMs = 0.0;
        if (!EnableOwnershipOnlyLateReadyE2EDrop)
        {
            return false;
        }
        if (_lastDisplayedSourceFrameNumber == 0 && _lastDisplayedCaptureUnixUs == 0)
        {
            return false;
        }
        if (!frame.IsGpuFrame || frame.FrameFormat != DecodedVideoFrameFormat.Nv12D3D11Texture)
        {
            return false;
        }
        if (!string.Equals(frame.GpuSlotOwner, "d3d11va_snapshot_nv12", StringComparison.Ordinal))
        {
            return false;
        }
        if (frame.CaptureUnixUs <= 0 || frame.FrameReadyClientUnixMs <= 0)
        {
            return false;
        }

        var serverUnixTimeAtReadyMs = ZalmeTro.Network.Protocol.TimeSync.ClientToServerTime(frame.FrameReadyClientUnixMs);
        var readyServerUtcMicroseconds = serverUnixTimeAtReadyMs * 1000L;
        e2eReadyMs = ZalmeTro.Network.Protocol.TimeSync.CalculateLatencyMsFromUs(
            frame.CaptureUnixUs,
            readyServerUtcMicroseconds);
        return e2eReadyMs > OwnershipOnlyLateReadyE2EDropThresholdMs;
    }

    /// <summary>
    /// Builds one log line with the sequence number, slot, sizes, visible rectangle, format, data
    /// length and native pointers of the texture and plane views.
    /// </summary>
    private static string DescribeFrameDiagnostics(DecodedVideoFrame? frame)
    {
        if (frame == null)
        {
            return "frame=null";
        }

        var texture = frame.Texture == null ? "null" : $"0x{frame.Texture.NativePointer.ToInt64():X}";
        var ySrv = frame.PlaneYSRV == null ? "null" : $"0x{frame.PlaneYSRV.NativePointer.ToInt64():X}";
        var uvSrv = frame.PlaneUVSRV == null ? "null" : $"0x{frame.PlaneUVSRV.NativePointer.ToInt64():X}";
        // A non-negative index prints owner:index and adds #generation when the generation is
        // positive. For example, owner null, index 3 and generation 7 print gpu:3#7. A negative
        // index prints the owner, or "-" when it is blank.
        var slot = frame.GpuSlotIndex >= 0
            ? $"{frame.GpuSlotOwner ?? "gpu"}:{frame.GpuSlotIndex}{(frame.GpuSlotGeneration > 0 ? $"#{frame.GpuSlotGeneration}" : string.Empty)}"
            : (string.IsNullOrWhiteSpace(frame.GpuSlotOwner) ? "-" : frame.GpuSlotOwner);
        return $"seq={frame.DebugSequenceId},slot={slot},size={frame.Width}x{frame.Height},coded={GetEffectiveSourceWidth(frame)}x{GetEffectiveSourceHeight(frame)},visible={GetEffectiveVisibleLeft(frame)},{GetEffectiveVisibleTop(frame)}+{GetEffectiveVisibleWidth(frame)}x{GetEffectiveVisibleHeight(frame)},gpu={frame.IsGpuFrame},format={frame.FrameFormat},data={frame.DataLength},tex={texture},ySrv={ySrv},uvSrv={uvSrv}";
    }

    private static int GetEffectiveSourceWidth(DecodedVideoFrame frame)
    {
        return frame.CodedWidth > 0 ? frame.CodedWidth : frame.Width;
    }

    private static int GetEffectiveSourceHeight(DecodedVideoFrame frame)
    {
        return frame.CodedHeight > 0 ? frame.CodedHeight : frame.Height;
    }

    private static int GetEffectiveVisibleLeft(DecodedVideoFrame frame)
    {
        return Math.Max(0, frame.VisibleLeft);
    }

    private static int GetEffectiveVisibleTop(DecodedVideoFrame frame)
    {
        return Math.Max(0, frame.VisibleTop);
    }

    private static int GetEffectiveVisibleWidth(DecodedVideoFrame frame)
    {
        return frame.VisibleWidth > 0 ? frame.VisibleWidth : frame.Width;
    }

    private static int GetEffectiveVisibleHeight(DecodedVideoFrame frame)
    {
        return frame.VisibleHeight > 0 ? frame.VisibleHeight : frame.Height;
    }

    /// <summary>
    /// Traces the first five sequence numbers and then every number that divides evenly by 120,
    /// which keeps per-frame logs sparse.
    /// </summary>
    private static bool ShouldTraceFrameSequence(long sequenceId)
    {
        return sequenceId <= 5 || sequenceId % DirectGpuLateFrameDropThresholdMs == 0;
    }

    /// <summary>
    /// Converts Stopwatch ticks to milliseconds, returning 0 for non-positive spans. For example,
    /// 25,000 ticks at 10,000,000 ticks per second give 2.5 ms.
    /// </summary>
    private static double ElapsedMs(long startTimestamp)
    {
        var elapsed = Stopwatch.GetTimestamp() - startTimestamp;
        if (elapsed <= 0)
        {
            return 0.0;
        }

        return elapsed * 1000.0 / Stopwatch.Frequency;
    }

    /// <summary>
    /// A render-owned pair of plane textures with views. ConvertDoneQuery marks when the GPU
    /// finishes the conversion that reads them, and a slot is only handed out again after that
    /// point.
    /// </summary>
    private sealed class SafePlaneCopySlot : IDisposable
    {
        public ID3D11Texture2D? TextureY;
        public ID3D11Texture2D? TextureUV;
        public ID3D11ShaderResourceView? SrvY;
        public ID3D11ShaderResourceView? SrvUV;
        public ID3D11Query? ConvertDoneQuery;

        /// <summary>
        /// With no pending query the slot is free. Otherwise it asks without flushing; once the
        /// query has signaled, it frees the query and reports the slot free.
        /// </summary>
        public bool IsAvailable(ID3D11DeviceContext? context)
        {
            if (ConvertDoneQuery == null)
            {
                return true;
            }
            if (!context!.GetData(ConvertDoneQuery, IntPtr.Zero, 0, AsyncGetDataFlags.DoNotFlush)
                .Success)
            {
                return false;
            }

            ConvertDoneQuery.Dispose();
            ConvertDoneQuery = null;
            return true;
        }

        /// <summary>
        /// The slot can be reused only if both textures match the wanted descriptions and both
        /// views exist.
        /// </summary>
        public bool Matches(Texture2DDescription yDesc, Texture2DDescription uvDesc)
        {
            return MatchesTextureDescription(TextureY, yDesc) &&
                   MatchesTextureDescription(TextureUV, uvDesc) &&
                   SrvY != null &&
                   SrvUV != null;
        }

        /// <summary>
        /// Keeps matching resources. Otherwise it frees the old set, including any pending query,
        /// and creates textures and default views from the descriptions.
        /// </summary>
        public void Ensure(
            ID3D11Device device,
            Texture2DDescription yDesc,
            Texture2DDescription uvDesc)
        {
            if (Matches(yDesc, uvDesc))
            {
                return;
            }

            DisposeResources();
            TextureY = device.CreateTexture2D(yDesc);
            TextureUV = device.CreateTexture2D(uvDesc);
            SrvY = device.CreateShaderResourceView(TextureY);
            SrvUV = device.CreateShaderResourceView(TextureUV);
        }

        /// <summary>
        /// Replaces any earlier query with a new event issued after the commands already submitted,
        /// which include the conversion that reads this slot.
        /// </summary>
        public void MarkConvertSubmitted(
            ID3D11Device device,
            ID3D11DeviceContext context)
        {
            ConvertDoneQuery?.Dispose();
            ConvertDoneQuery = device.CreateQuery(new QueryDescription(QueryType.Event));
            context.End(ConvertDoneQuery);
        }

        /// <summary>
        /// The query and views are released before the textures the views refer to.
        /// </summary>
        public void DisposeResources()
        {
            ConvertDoneQuery?.Dispose();
            ConvertDoneQuery = null;
            SrvY?.Dispose();
            SrvY = null;
            SrvUV?.Dispose();
            SrvUV = null;
            TextureY?.Dispose();
            TextureY = null;
            TextureUV?.Dispose();
            TextureUV = null;
        }

        public void Dispose()
        {
            DisposeResources();
        }
    }

    /// <summary>
    /// Per-pass timings in milliseconds, passed by ref through the upload paths and summed, then
    /// reported once by FlushVideoStageMetrics.
    /// </summary>
    private struct VideoStageMetrics
    {
        public double VideoPumpLatencyMs;
        public double VideoPumpDequeueLatencyMs;
        public double VideoPumpDecodeLatencyMs;
        public double VideoDrainLatencyMs;
        public double VideoPickupLatencyMs;
        public double VideoMutexLatencyMs;
        public double VideoRecreateLatencyMs;
        public double VideoEnsureLatencyMs;
        public double VideoCopyLatencyMs;
        public double VideoConvertLatencyMs;
        public double VideoFinalizeLatencyMs;
    }
}
