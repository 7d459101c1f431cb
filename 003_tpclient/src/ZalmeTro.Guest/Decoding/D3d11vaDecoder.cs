/*
 * Decodes H.264 or HEVC bitstreams through FFmpeg, using a D3D11VA hardware device on the hardware
 * paths and falling back from CPU NV12 output to a software BGRA decoder when no device can be
 * created. Initialize builds the codec context, hardware device, frames and parser. SetD3D11Device
 * tears all of it down through Dispose and rebuilds it when the render device or size changes.
 * Decoded surfaces become DecodedVideoFrame objects through a 12-slot NV12 snapshot pool, an
 * 8-slot BGRA pool shared with the render device through keyed mutexes, or per-frame uploads of
 * CPU NV12 planes, and every pool slot comes back through the frame's callbacks.
 */
using Vortice.Direct3D11;
using Vortice.DXGI;
using FFmpeg.AutoGen;
using ID3D11Device = Vortice.Direct3D11.ID3D11Device;
using ID3D11Texture2D = Vortice.Direct3D11.ID3D11Texture2D;
using SharedResourceFlags = Vortice.DXGI.SharedResourceFlags;
using System.Runtime.InteropServices;
using System.Diagnostics;

namespace ZalmeTro.Guest.Decoding;

/// <summary>
/// D3D11VA Hardware Video Decoder
/// - GPU: Uses D3D11VA directly (GPU Zero-Copy)
/// 
/// Priority: D3D11VA > Software BGRA
/// </summary>
public sealed partial class D3d11vaDecoder : IVideoDecoder, IDisposable
{
    public event Action<DecodedVideoFrame>? OnFrameDecoded;
    /// <summary>
    /// Initialize raises this with a message when codec lookup, context allocation, codec open or
    /// (on the GPU path only) hardware-device creation fails, or when it throws. In each of those
    /// cases Initialize returns false.
    /// </summary>
    public event Action<string>? OnError;
    
    /// <summary>로그 이벤트 (메신저 창에 실시간 표시용)</summary>
    public event Action<string>? OnLog;

    // FFmpeg context
    private unsafe AVCodecContext* _codecContext;
    /// <summary>
    /// Created from the codec id in Initialize and closed in Dispose. ShouldBypassParser lets the
    /// hardware paths skip it for buffers that already begin with an Annex-B start code.
    /// </summary>
    private unsafe AVCodecParserContext* _parserContext;
    /// <summary>
    /// _frame, _transferFrame and _packet are allocated together after the codec opens. Dispose
    /// frees them through pointer-to-pointer calls, which also set the fields back to null, so a
    /// later Initialize can allocate them again.
    /// </summary>
    private unsafe AVFrame* _frame;
    private unsafe AVFrame* _transferFrame = null;
    private unsafe AVPacket* _packet;

    /// <summary>
    /// On the hardware paths the decoder is looked up by this exact name. The software path maps
    /// "hevc" to the HEVC codec id and any other value to H.264.
    /// </summary>
    private readonly string _codecName;
    private string _codecFullName = "Unknown";
    /// <summary>
    /// Initialize passes these to the codec context as a size hint, but only when both are
    /// positive. SetD3D11Device overwrites them, either directly or before a rebuild.
    /// </summary>
    private int _width;
    private int _height;
    /// <summary>
    /// Initialize replaces this label with one chosen from the upper-cased vendor name whenever a
    /// hardware path is active.
    /// </summary>
    private string _hardwareAccelName = "D3D11VA (Hardware)";
    /// <summary>
    /// Set by Initialize from GpuDetector. Only the NVIDIA value enables SupportsGpuSnapshotMode.
    /// </summary>
    private GpuDetector.GpuVendor _gpuVendor;

    // SwsContext for format conversion
    private unsafe SwsContext* _swsContext = null;
    private unsafe AVFrame* _bgraFrame = null;
    private int _lastSwsWidth = 0;
    private int _lastSwsHeight = 0;
    /// <summary>
    /// Starts as the inverse of the useGpuPipe constructor argument. Initialize clears it when no
    /// D3D11VA device can be created, which leaves both pipe flags false and selects the software
    /// BGRA decoder.
    /// </summary>
    private bool _useCpuNv12Pipe;

    // GPU zero-copy mode (final output only)
    private bool _useGpuPipe = true;
    /// <summary>
    /// Changed only through SetGpuSnapshotMode, and reset to false by every Initialize, so a
    /// rebuild turns snapshot mode off until a caller enables it again.
    /// </summary>
    private bool _useGpuSnapshotFrames;
    private const int GpuSnapshotPoolSize = 12;
    /// <summary>
    /// These three arrays are index-aligned: slot i holds one NV12 texture, an R8 view of its luma
    /// plane and an R8G8 view of its chroma plane. They are replaced together under
    /// _gpuSnapshotPoolLock.
    /// </summary>
    private ID3D11Texture2D[]? _gpuSnapshotTextures;
    private ID3D11ShaderResourceView[]? _gpuSnapshotYSrvs;
    private ID3D11ShaderResourceView[]? _gpuSnapshotUvSrvs;
    /// <summary>
    /// Per-slot claim flags: 0 means free and 1 means held. They change only through Interlocked
    /// operations, so AcquireGpuSnapshotSlot can claim a slot without taking the pool lock.
    /// </summary>
    private int[]? _gpuSnapshotSlotStates;
    private int _gpuSnapshotWidth;
    private int _gpuSnapshotHeight;
    /// <summary>
    /// A rolling counter that AcquireGpuSnapshotSlot increments atomically to spread claims across
    /// the slots. It is reset to 0 whenever the pool is built or disposed.
    /// </summary>
    private int _gpuSnapshotNextSlot;
    private readonly object _gpuSnapshotPoolLock = new();
    private const int GpuFinalOutputPoolSize = 8;
    private readonly object _gpuFinalOutputPoolLock = new();
    /// <summary>
    /// Keyed-mutex handoff keys. The decoder acquires key 0 before rendering into a slot and
    /// releases it with key 1. The renderer acquires key 1 and releases it with key 0, so the two
    /// devices take turns on each shared texture.
    /// </summary>
    private const ulong GpuFinalOutputDecoderKey = 0;
    private const ulong GpuFinalOutputRendererKey = 1;
    /// <summary>
    /// Slot i pairs a BGRA texture created on the decoder device with the same texture opened on
    /// the render device. _gpuFinalOutputRtvs and _gpuFinalOutputDecodeMutexes belong to the
    /// decoder side; _gpuFinalOutputSrvs and _gpuFinalOutputRenderMutexes belong to the render
    /// side.
    /// </summary>
    private ID3D11Texture2D[]? _gpuFinalOutputTextures;
    private ID3D11Texture2D[]? _gpuFinalOutputRenderTextures;
    private ID3D11ShaderResourceView[]? _gpuFinalOutputSrvs;
    private ID3D11RenderTargetView[]? _gpuFinalOutputRtvs;
    private IDXGIKeyedMutex[]? _gpuFinalOutputDecodeMutexes;
    private IDXGIKeyedMutex[]? _gpuFinalOutputRenderMutexes;
    /// <summary>
    /// Lifecycle state of each final-output slot, changed only under _gpuFinalOutputPoolLock. The
    /// slot's generation is bumped each time it is claimed, so a callback still carrying an older
    /// generation is ignored.
    /// </summary>
    private GpuFinalOutputSlotState[]? _gpuFinalOutputStates;
    private ulong[]? _gpuFinalOutputGenerations;
    private int _gpuFinalOutputWidth;
    private int _gpuFinalOutputHeight;
    private int _gpuFinalOutputNextSlot;
    /// <summary>
    /// Created lazily by EnsureGpuFinalOutputPool on the GPU work device's immediate context. It
    /// survives pool rebuilds and is disposed only by Dispose.
    /// </summary>
    private NV12Converter? _gpuFinalNv12Converter;
    private ID3D11Device? _externalDevice; // External D3D11 device from renderer
    /// <summary>
    /// Set only by EnsureDedicatedInteropDevice. When present, GetGpuWorkDevice prefers it over the
    /// renderer's device. It is owned by this class and disposed in Dispose, unlike
    /// _externalDevice.
    /// </summary>
    private ID3D11Device? _interopDevice;
    /// <summary>
    /// These counters feed DecodeSuccessRate and every TraceDecoderState record.
    /// </summary>
    private int _decodeAttempts;
    private int _decodeSuccess;
    private int _decodeErrors;
    /// <summary>
    /// The last frame's stage timings, in milliseconds. They are written as one group by
    /// UpdateDecodeDiagnostics and read one at a time through the locked properties below.
    /// </summary>
    private double _lastParserSendMs;
    private double _lastReceiveDrainMs;
    private double _lastReceiveCallMs;
    private double _lastGpuWrapMs;
    private double _lastGpuTextureRefMs;
    private double _lastGpuSnapshotPrepareMs;
    private double _lastGpuSnapshotCopySubmitMs;
    private double _lastGpuSnapshotFrameAllocMs;
    private double _lastFrameBuildMs;
    private double _lastFrameDispatchMs;
    private double _lastGpuSnapshotCopyMs;
    private int _gpuSnapshotPoolBusyCount;
    /// <summary>
    /// Serializes SetD3D11Device and Dispose. Monitor locks are re-entrant, so the Dispose call
    /// made inside SetD3D11Device does not block on this lock.
    /// </summary>
    private readonly object _decoderStateLock = new();
    private readonly object _diagnosticLock = new();
    private bool _isDisposed;
    /// <summary>
    /// Raised for the whole rebuild inside SetD3D11Device and cleared in its finally block, even
    /// when the rebuild throws.
    /// </summary>
    private bool _isReinitializing;
    /// <summary>
    /// The size and time of the last rebuild request. SetD3D11Device uses them to drop repeats of
    /// the same size that arrive within RebindDebounceWindow.
    /// </summary>
    private int _lastRequestedRebindWidth;
    private int _lastRequestedRebindHeight;
    private DateTime _lastRequestedRebindUtc = DateTime.MinValue;
    private static readonly TimeSpan RebindDebounceWindow = TimeSpan.FromMilliseconds(150);

    public int Width => _width;
    public int Height => _height;
    public string CodecName => _codecFullName;
    public string HardwareAccel => "범용"; // Generic
    /// <summary>
    /// The pipe flags give three outcomes: the GPU pipe reports "Hardware", the hybrid pipe reports
    /// "NV12", and with both flags false the software decoder reports "BGRA". DecodePath follows
    /// the same order.
    /// </summary>
    public string PixelFormat => _useGpuPipe ? "Hardware" : _useCpuNv12Pipe ? "NV12" : "BGRA";
    public string DecodePath => _useGpuPipe ? "d3d11va_gpu" : _useCpuNv12Pipe ? "d3d11va_cpu_nv12" : "software_cpu_bgra";
    public int DecodeAttempts => _decodeAttempts;
    public int DecodeSuccess => _decodeSuccess;
    public int DecodeErrors => _decodeErrors;
    /// <summary>
    /// A percentage. For example, 90 successes out of 120 attempts gives 75.0, and zero attempts
    /// gives 0 rather than dividing by zero.
    /// </summary>
    public double DecodeSuccessRate => _decodeAttempts > 0 ? (100.0 * _decodeSuccess / _decodeAttempts) : 0;
    /// <summary>
    /// Requires an NVIDIA GPU and the GPU pipe. Because of this, SetGpuSnapshotMode cannot turn
    /// snapshot mode on for the hybrid or software paths.
    /// </summary>
    public bool SupportsGpuSnapshotMode => _gpuVendor == GpuDetector.GpuVendor.NVIDIA && _useGpuPipe && !_useCpuNv12Pipe;
    public bool SnapshotModeActive => _useGpuSnapshotFrames;
    /// <summary>
    /// Each getter locks on its own, so two reads of different timings may come from different
    /// frames. Only each single value is consistent.
    /// </summary>
    public double LastParserSendMs { get { lock (_diagnosticLock) return _lastParserSendMs; } }
    public double LastReceiveDrainMs { get { lock (_diagnosticLock) return _lastReceiveDrainMs; } }
    public double LastReceiveCallMs { get { lock (_diagnosticLock) return _lastReceiveCallMs; } }
    public double LastGpuWrapMs { get { lock (_diagnosticLock) return _lastGpuWrapMs; } }
    public double LastGpuTextureRefMs { get { lock (_diagnosticLock) return _lastGpuTextureRefMs; } }
    public double LastGpuSnapshotPrepareMs { get { lock (_diagnosticLock) return _lastGpuSnapshotPrepareMs; } }
    public double LastGpuSnapshotCopySubmitMs { get { lock (_diagnosticLock) return _lastGpuSnapshotCopySubmitMs; } }
    public double LastGpuSnapshotFrameAllocMs { get { lock (_diagnosticLock) return _lastGpuSnapshotFrameAllocMs; } }
    public double LastFrameBuildMs { get { lock (_diagnosticLock) return _lastFrameBuildMs; } }
    public double LastFrameDispatchMs { get { lock (_diagnosticLock) return _lastFrameDispatchMs; } }
    public double LastGpuSnapshotCopyMs { get { lock (_diagnosticLock) return _lastGpuSnapshotCopyMs; } }
    public int SnapshotPoolBusyCount { get { lock (_diagnosticLock) return _gpuSnapshotPoolBusyCount; } }

    /// <summary>
    /// 디코더의 AVCodecContext 포인터를 반환
    /// </summary>
    public unsafe AVCodecContext* GetCodecContext()
    {
        // Returns the raw FFmpeg context. It is null before Initialize, and Dispose frees it and
        // sets it back to null, so callers must not keep the pointer across a rebuild or free it
        // themselves.
        return _codecContext;
    }

    /// <summary>
    /// Passes the stage name together with the current attempt count, size and GPU-pipe flag to the
    /// native crash recorder. The force argument is handed through unchanged.
    /// </summary>
    private void TraceDecoderState(string stage, int payloadLength = 0, string? extra = null, bool force = false)
    {
        Monitoring.NativeCrashDiagnostics.RecordDecoderState(
            "d3d11va",
            stage,
            _decodeAttempts,
            _width,
            _height,
            payloadLength,
            _useGpuPipe,
            extra,
            force);
    }

    private static double StopwatchElapsedMs(long startTimestamp)
    {
        // Converts Stopwatch ticks to milliseconds. For example, a difference of 30,000 ticks at a
        // Frequency of 10,000,000 gives 3.0 ms.
        return (Stopwatch.GetTimestamp() - startTimestamp) * 1000.0 / Stopwatch.Frequency;
    }

    private static bool HasAnnexBStartCode(byte[] data, int length)
    {
        // Only the first bytes of the buffer are examined. A 4-byte code 00 00 00 01 or a 3-byte
        // code 00 00 01 counts as a start code, and a null buffer or a length under 3 returns
        // false.
        if (data == null || length < 3) return false;
        if (length >= 4 && data[0] == 0 && data[1] == 0 && data[2] == 0 && data[3] == 1)
            return true;
        // This also catches a buffer such as 00 00 01 40, which fails the 4-byte test because its
        // fourth byte is not 1.
        return data[0] == 0 && data[1] == 0 && data[2] == 1;
    }

    private bool ShouldBypassParser(byte[] data, int length)
    {
        // The software BGRA path never bypasses the parser. The hardware paths bypass it only when
        // the buffer already starts with a start code.
        return (_useGpuPipe || _useCpuNv12Pipe) && HasAnnexBStartCode(data, length);
    }

    private void UpdateDecodeDiagnostics(
        double parserSendMs,
        double receiveDrainMs,
        double receiveCallMs,
        double gpuWrapMs,
        double gpuTextureRefMs,
        double gpuSnapshotPrepareMs,
        double gpuSnapshotCopySubmitMs,
        double gpuSnapshotFrameAllocMs,
        double frameBuildMs,
        double frameDispatchMs)
    {
        // All timings are stored under one lock, so a reader never sees a half-updated group.
        lock (_diagnosticLock)
        {
            _lastParserSendMs = parserSendMs;
            _lastReceiveDrainMs = receiveDrainMs;
            _lastReceiveCallMs = receiveCallMs;
            _lastGpuWrapMs = gpuWrapMs;
            _lastGpuTextureRefMs = gpuTextureRefMs;
            _lastGpuSnapshotPrepareMs = gpuSnapshotPrepareMs;
            _lastGpuSnapshotCopySubmitMs = gpuSnapshotCopySubmitMs;
            // The copy-submit time is stored in both fields, so LastGpuSnapshotCopyMs and
            // LastGpuSnapshotCopySubmitMs always report the same value.
            _lastGpuSnapshotCopyMs = gpuSnapshotCopySubmitMs;
            _lastGpuSnapshotFrameAllocMs = gpuSnapshotFrameAllocMs;
            _lastFrameBuildMs = frameBuildMs;
            _lastFrameDispatchMs = frameDispatchMs;
        }
    }

    private void IncrementGpuSnapshotPoolBusyCount()
    {
        lock (_diagnosticLock)
        {
            // Counts frames that found every snapshot slot held. It is never reset here, so it
            // grows for the life of the instance.
            _gpuSnapshotPoolBusyCount++;
        }
    }

    public void SetGpuSnapshotMode(bool enabled)
    {
        // The request is combined with SupportsGpuSnapshotMode, so asking to enable the mode on an
        // unsupported path leaves it off. An unchanged value returns before anything is traced or
        // logged.
        bool next = enabled && SupportsGpuSnapshotMode;
        if (_useGpuSnapshotFrames == next)
        {
            return;
        }

        _useGpuSnapshotFrames = next;
        TraceDecoderState("gpu_snapshot_mode_changed", 0, next ? "enabled" : "disabled", force: true);
        Logging.Log.Info($"[DECODER] GPU snapshot mode {(next ? "enabled" : "disabled")} (vendor={_gpuVendor}, gpuPipe={_useGpuPipe}, cpuNv12={_useCpuNv12Pipe})");
    }

    public D3d11vaDecoder(string codecName = "hevc", ID3D11Device? device = null, bool useGpuPipe = true, object? deviceLock = null, int initialWidth = 0, int initialHeight = 0)
    {
        // The constructor only records configuration. No FFmpeg or D3D11 object exists until
        // Initialize runs, and the size arguments are used only as a codec hint.
        _codecName = codecName;
        _useGpuPipe = useGpuPipe;
        _useCpuNv12Pipe = !useGpuPipe;
        _externalDevice = device;
        _width = initialWidth;
        _height = initialHeight;
        Console.WriteLine("[D3D11VA] Generic hardware decoder (Priority 3 fallback)");
    }

    private unsafe void ConfigureExternalDeviceSynchronization(AVD3D11VADeviceContext* d3d11Ctx)
    {
    }

    private void ReleaseExternalDeviceSynchronization()
    {
    }

    /// <summary>
    /// Prefers the dedicated interop device when one exists and otherwise uses the renderer's
    /// device. The result is null when neither is set.
    /// </summary>
    private ID3D11Device? GetGpuWorkDevice() => _interopDevice ?? _externalDevice;

    private bool ShouldUseDedicatedInteropDevice()
    {
        return false;
    }

    private bool EnsureDedicatedInteropDevice()
    {
        // While ShouldUseDedicatedInteropDevice returns false, this returns true at once and
        // _interopDevice stays null, so the GPU work device is the renderer's.
        if (!ShouldUseDedicatedInteropDevice())
            return true;

        if (_interopDevice != null)
            return true;

        try
        {
            // Creates a separate hardware device on the default adapter with BGRA support.
            var createResult = D3D11.D3D11CreateDevice(
                null,
                Vortice.Direct3D.DriverType.Hardware,
                DeviceCreationFlags.BgraSupport,
                null,
                out var createdDevice,
                out Vortice.Direct3D11.ID3D11DeviceContext createdContext);

            if (!createResult.Success || createdDevice == null)
            {
                Logging.Log.Warning($"[DECODER] Failed to create dedicated D3D11VA interop device: {createResult}");
                return false;
            }

            try
            {
                // Multithread protection makes the device context serialize calls made from
                // several threads. Failure to enable it is only logged, and the device is still
                // used.
                using var multithread = createdDevice.QueryInterface<ID3D11Multithread>();
                multithread.SetMultithreadProtected(true);
            }
            catch (Exception mtEx)
            {
                Logging.Log.Warning($"[DECODER] Failed to enable multithread protection on dedicated interop device: {mtEx.Message}");
            }

            // Only the returned context reference is released here. The device stays reachable
            // through its ImmediateContext property.
            createdContext?.Dispose();
            _interopDevice = createdDevice;
            Logging.Log.Info("[DECODER] Dedicated D3D11VA interop device enabled for AMD final-output ownership");
            return true;
        }
        catch (Exception ex)
        {
            Logging.Log.Warning($"[DECODER] Dedicated D3D11VA interop device creation failed: {ex.Message}");
            return false;
        }
    }

    private void ExecuteWithExternalDeviceLock(Action action)
    {
        // Runs the action directly on the calling thread and takes no lock of its own.
        action();
    }

    public unsafe bool Initialize()
    {
        // Resets the disposed flag so that SetD3D11Device can call Initialize again on the same
        // instance after Dispose.
        _isDisposed = false;
        TraceDecoderState("initialize_start", extra: _codecName, force: true);
        try
        {
            var gpuVendor = GpuDetector.DetectPrimaryGpuVendor();
            _gpuVendor = gpuVendor;
            string gpuName = gpuVendor.ToString().ToUpper();

            // Snapshot mode is turned off on every initialization. A caller has to enable it again
            // through SetGpuSnapshotMode after a rebuild.
            _useGpuSnapshotFrames = false;

            if (_useGpuPipe)
            {
                Console.WriteLine($"{gpuName} GPU -> D3D11VA Hardware Decoder");
            }
            else if (_useCpuNv12Pipe)
            {
                Console.WriteLine($"{gpuName} GPU -> D3D11VA Hybrid Decoder (CPU NV12 output)");
            }
            else
            {
                Console.WriteLine($"{gpuName} GPU -> Software Decoder (BGRA fallback)");
            }

            // Makes FFmpeg.AutoGen load the native FFmpeg libraries from the application's base
            // directory.
            ffmpeg.RootPath = AppDomain.CurrentDomain.BaseDirectory;

            AVCodec* codec = null;

            // Enable D3D11VA only for hardware-capable paths.
            if (_useGpuPipe || _useCpuNv12Pipe)
            {
                codec = ffmpeg.avcodec_find_decoder_by_name(_codecName);
                Console.WriteLine($"Using D3D11VA decoder: {_codecName}");
            }
            else
            {
                codec = ffmpeg.avcodec_find_decoder(_codecName == "hevc" ? AVCodecID.AV_CODEC_ID_HEVC : AVCodecID.AV_CODEC_ID_H264);
            }

            if (codec == null)
            {
                OnError?.Invoke($"Codec '{_codecName}' not found");
                return false;
            }

            _codecContext = ffmpeg.avcodec_alloc_context3(codec);
            if (_codecContext == null)
            {
                OnError?.Invoke("Failed to allocate codec context");
                return false;
            }

            // Set dimensions only if provided (preset hint), otherwise let D3D11VA auto-detect
            if (_width > 0 && _height > 0)
            {
                // The codec context receives the size only as a hint. With either dimension zero,
                // both are left at 0 so the size comes from the stream.
                _codecContext->width = _width;
                _codecContext->height = _height;
                Console.WriteLine($"[DECODER] Codec context dimensions set: {_width}x{_height} (hint)");
            }
            else
            {
                // Let D3D11VA determine dimensions from actual video stream
                _codecContext->width = 0;
                _codecContext->height = 0;
                Console.WriteLine($"[DECODER] Codec context dimensions: auto-detect from stream");
            }

            if (_useGpuPipe || _useCpuNv12Pipe)
            {
                AVHWDeviceType hwType = AVHWDeviceType.AV_HWDEVICE_TYPE_D3D11VA;

                // Only the display label depends on the vendor. The device type stays D3D11VA for
                // every vendor.
                if (gpuName.Contains("NVIDIA"))
                {
                    _hardwareAccelName = "NVDEC (via D3D11VA)";
                }
                else if (gpuName.Contains("INTEL"))
                {
                    _hardwareAccelName = "QuickSync (via D3D11VA)";
                }
                else if (gpuName.Contains("AMD") || gpuName.Contains("RADEON"))
                {
                    _hardwareAccelName = "AMF (via D3D11VA)";
                }
                else
                {
                    _hardwareAccelName = "D3D11VA (Generic)";
                }

                Console.WriteLine($"Using hardware acceleration: {_hardwareAccelName}");

                // Create hardware device context
                AVBufferRef* hwDeviceCtx = null;

                // Try to use external D3D11 device if provided (ensures same device instance)
                var gpuWorkDevice = _externalDevice;
                // A failure here is only logged. The next line then resolves the work device
                // through GetGpuWorkDevice, which falls back to the renderer's device.
                if (!EnsureDedicatedInteropDevice())
                {
                    Logging.Log.Warning("[DECODER] Falling back to render-owned D3D11 device for D3D11VA interop");
                }

                gpuWorkDevice = GetGpuWorkDevice();
                if (gpuWorkDevice != null)
                {
                    Console.WriteLine(gpuWorkDevice == _externalDevice
                        ? "[DECODER] Initializing with render D3D11 device..."
                        : "[DECODER] Initializing with dedicated D3D11 interop device...");

                    // Allocate D3D11VA device context manually to inject existing device
                    hwDeviceCtx = ffmpeg.av_hwdevice_ctx_alloc(hwType);
                    if (hwDeviceCtx != null)
                    {
                        var hwDeviceCtxInner = (AVHWDeviceContext*)hwDeviceCtx->data;
                        var d3d11Ctx = (AVD3D11VADeviceContext*)hwDeviceCtxInner->hwctx;

                        // Add reference - FFmpeg will own this
                        Marshal.AddRef(gpuWorkDevice.NativePointer);
                        
                        d3d11Ctx->device = (void*)gpuWorkDevice.NativePointer;
                        
                        ConfigureExternalDeviceSynchronization(d3d11Ctx);

                        // A negative return leads to av_hwdevice_ctx_create below, which makes
                        // FFmpeg create a device of its own, so frames on this path are not on the
                        // renderer's device.
                        int ret = ffmpeg.av_hwdevice_ctx_init(hwDeviceCtx);
                        if (ret < 0)
                        {
                            Logging.Log.Warning($"[DECODER] av_hwdevice_ctx_init failed: {ret}, falling back to internal device");
                            ffmpeg.av_buffer_unref(&hwDeviceCtx);
                            hwDeviceCtx = null;
                        }
                        else
                        {
                            Console.WriteLine("[DECODER] External device initialized successfully");
                        }
                    }
                }

                if (hwDeviceCtx == null)
                {
                    // On the hybrid path a failure drops to software BGRA decoding and Initialize
                    // continues. On the GPU path it raises OnError and Initialize returns false.
                    int ret = ffmpeg.av_hwdevice_ctx_create(&hwDeviceCtx, hwType, null, null, 0);
                    if (ret < 0)
                    {
                        if (_useCpuNv12Pipe)
                        {
                            Logging.Log.Warning($"[DECODER] {hwType} initialization failed ({ret}), falling back to software BGRA path");
                            _useCpuNv12Pipe = false;
                        }
                        else
                        {
                            OnError?.Invoke($"{hwType} initialization failed: {ret}");
                            return false;
                        }
                    }
                }

                if (hwDeviceCtx != null)
                {
                    // The codec context takes its own reference, and the local one is released
                    // right after, so the codec context holds the only reference until it is freed
                    // in Dispose.
                    _codecContext->hw_device_ctx = ffmpeg.av_buffer_ref(hwDeviceCtx);
                    ffmpeg.av_buffer_unref(&hwDeviceCtx);
                    Console.WriteLine($"Hardware acceleration enabled: {hwType}");
                }
                else if (_useCpuNv12Pipe)
                {
                    Logging.Log.Warning("[DECODER] D3D11VA hardware device unavailable, falling back to software BGRA path");
                    _useCpuNv12Pipe = false;
                }
            }

            // Open codec
            int openRet = ffmpeg.avcodec_open2(_codecContext, codec, null);
            if (openRet < 0)
            {
                OnError?.Invoke($"Failed to open codec: {openRet}");
                return false;
            }

            _frame = ffmpeg.av_frame_alloc();
            _transferFrame = ffmpeg.av_frame_alloc();
            _packet = ffmpeg.av_packet_alloc();

            // Initialize parser to handle Annex-B bitstreams (Start Code 00 00 00 01 or 00 00 01)
            _parserContext = ffmpeg.av_parser_init((int)codec->id);
            _codecFullName = _codecName == "hevc" ? "H.265 (HEVC)" : "H.264 (AVC)";

            if (_useGpuPipe || _useCpuNv12Pipe)
            {
                Console.WriteLine($"D3D11VA Decoder initialized: {_codecFullName}");
            }
            else
            {
                Console.WriteLine($"Software fallback decoder initialized: {_codecFullName}");
            }

            TraceDecoderState("initialize_success", extra: _codecFullName, force: true);
            return true;
        }
        catch (Exception ex)
        {
            TraceDecoderState("initialize_exception", extra: ex.Message, force: true);
            OnError?.Invoke($"Initialization failed: {ex.Message}");
            return false;
        }
    }

    // FFmpeg AVD3D11VADeviceContext struct - must match FFmpeg's layout exactly
    // Reference: libavutil/hwcontext_d3d11va.h
    public struct AVD3D11VADeviceContext
    {
        public unsafe void* device;              // ID3D11Device*
        public unsafe void* device_context;      // ID3D11DeviceContext*
        public unsafe void* video_device;        // ID3D11VideoDevice*
        public unsafe void* video_context;       // ID3D11VideoContext*
        public unsafe void* lock_ctx;            // void*
        public unsafe void* unlock_ctx;          // void*
        public IntPtr lock_func;                 // void (*)(void*)
        public IntPtr unlock_func;               // void (*)(void*)
    }

    /// <summary>
    /// A final-output slot moves Free to Writing in AcquireGpuFinalOutputSlot, Writing to Ready in
    /// PublishGpuFinalOutputSlot, and Ready to Reading in MarkGpuFinalOutputSlotReading.
    /// ReleaseGpuFinalOutputSlot returns it to Free from any of these states.
    /// </summary>
    private enum GpuFinalOutputSlotState : byte
    {
        Free = 0,
        Writing = 1,
        Ready = 2,
        Reading = 3,
    }

    public unsafe void SetD3D11Device(ID3D11Device device, int width, int height)
    {
        lock (_decoderStateLock)
        {
            var previousDevice = _externalDevice;
            var previousDevicePtr = previousDevice?.NativePointer ?? IntPtr.Zero;
            var newDevicePtr = device.NativePointer;
            // Devices are compared by native COM pointer, so a different managed wrapper around
            // the same device does not count as a change.
            bool deviceChanged = previousDevicePtr != newDevicePtr;

            _externalDevice = device;

            // Check if resolution or device actually changed
            bool resolutionChanged = _width != width || _height != height;
            // A missing codec context also forces a rebuild, which lets this method recover a
            // decoder that was disposed or never initialized.
            bool needsReinit = resolutionChanged || deviceChanged || _codecContext == null;

            Console.WriteLine($"[DECODER] SetD3D11Device called: {width}x{height} (current: {_width}x{_height})");
            Console.WriteLine($"[DECODER]   Resolution changed: {resolutionChanged}");
            Console.WriteLine($"[DECODER]   Device changed: {deviceChanged} (old=0x{previousDevicePtr.ToInt64():X}, new=0x{newDevicePtr.ToInt64():X})");
            Console.WriteLine($"[DECODER]   _codecContext: {(_codecContext != null ? "exists" : "null")}");
            Console.WriteLine($"[DECODER]   _swsContext: {(_swsContext != null ? "exists" : "null")}");
            Console.WriteLine($"[DECODER]   _bgraFrame: {(_bgraFrame != null ? "exists" : "null")}");

            if (needsReinit)
            {
                var now = DateTime.UtcNow;
                // This skips the rebuild when the device is unchanged, a decoder exists and the
                // same size was recorded less than 150 ms ago. Only the stored size is updated.
                // For example, a repeat that still needs a rebuild 120 ms after the recorded
                // request is skipped, while one at 160 ms is rebuilt.
                if (!deviceChanged &&
                    _codecContext != null &&
                    _lastRequestedRebindWidth == width &&
                    _lastRequestedRebindHeight == height &&
                    (now - _lastRequestedRebindUtc) < RebindDebounceWindow)
                {
                    Console.WriteLine($"[DECODER] Rebind debounced for {width}x{height}");
                    _width = width;
                    _height = height;
                    return;
                }

                // The request is recorded before the rebuild starts, so a rebuild that fails or
                // throws still counts toward debouncing the next identical request.
                _lastRequestedRebindWidth = width;
                _lastRequestedRebindHeight = height;
                _lastRequestedRebindUtc = now;
                // Complete decoder reinitialization required
                // FFmpeg locks decode resolution and format checking after first frame
                // The ONLY 100% reliable solution is to recreate the entire decoder
                string reason = deviceChanged ? "device_changed" : (_codecContext == null ? "decoder_unavailable" : "resolution_changed");
                TraceDecoderState("set_device_reinit", extra: $"{reason}; {_width}x{_height}->{width}x{height}; device=0x{previousDevicePtr.ToInt64():X}->0x{newDevicePtr.ToInt64():X}", force: true);
                Console.WriteLine($"[DECODER] Reinitialization required: {reason}, {_width}x{_height} -> {width}x{height}");
                Console.WriteLine("[DECODER] Starting complete decoder reinitialization...");

                try
                {
                    // Set flag to block DecodePacket() during reinitialization
                    _isReinitializing = true;
                    Console.WriteLine("[DECODER]   Reinit flag set, blocking all DecodePacket() calls");

                    // Step 1: Flush FFmpeg buffers BEFORE disposal (I/P/B Frame cache)
                    Console.WriteLine("[DECODER]   Step 1: Flushing FFmpeg buffers...");
                    if (_codecContext != null)
                    {
                        ffmpeg.avcodec_flush_buffers(_codecContext);
                        Console.WriteLine("[DECODER]   Step 1a:FFmpeg buffers flushed");
                    }

                    // Step 2: Dispose old decoder completely
                    Console.WriteLine("[DECODER]   Step 2: Disposing old decoder...");
                    // Dispose frees every FFmpeg and pool resource and sets _isDisposed. Because
                    // the lock is re-entrant, this nested call goes through, and Initialize clears
                    // the flag again afterwards.
                    Dispose();
                    Console.WriteLine("[DECODER]   Step 2:Old decoder disposed (_codecContext=null)");

                    // Step 3: Set new resolution (AFTER disposal, BEFORE Initialize)
                    Console.WriteLine($"[DECODER]   Step 3: Setting new resolution {width}x{height}");
                    // The new size must be stored before Initialize, because Initialize reads
                    // _width and _height as the codec hint.
                    _width = width;
                    _height = height;
                    Console.WriteLine($"[DECODER]   Step 3:Resolution updated");

                    // Step 4: Reinitialize decoder with new context
                    Console.WriteLine("[DECODER]   Step 4: Reinitializing decoder...");
                    // A failed Initialize is only logged. The instance keeps whatever Initialize
                    // managed to allocate, and _codecContext may be null, which makes the next
                    // SetD3D11Device call rebuild again.
                    bool success = Initialize();
                    Console.WriteLine($"[DECODER]   Step 4:Decoder reinitialized: {success}");

                    if (success)
                    {
                        Console.WriteLine($"[DECODER]Complete reinitialization successful for {width}x{height}");
                    }
                    else
                    {
                        Logging.Log.Error("[DECODER] Reinitialization failed!");
                    }
                }
                catch (Exception ex)
                {
                    TraceDecoderState("set_device_reinit_exception", extra: ex.Message, force: true);
                    Logging.Log.Error($"[DECODER] Reinitialization error: {ex.Message}");
                    Logging.Log.Error($"[DECODER] StackTrace: {ex.StackTrace}");
                }
                finally
                {
                    _isReinitializing = false;
                    Console.WriteLine("[DECODER]  Reinit flag cleared, resuming DecodePacket() calls");
                }
            }
            else
            {
                // No changes needed - just update and return
                _width = width;
                _height = height;
                Console.WriteLine("[DECODER]Resolution unchanged and device unchanged, no action needed");
            }
        }
    }

    /// <summary>
    /// Copies one slice of the decoder's output texture into a pooled NV12 texture that the frame
    /// can hold while the decoder reuses its own surface. A null return means the caller should
    /// keep using the decoder surface, and the ref arguments accumulate timing into the caller's
    /// totals.
    /// </summary>
    private DecodedVideoFrame? TryCreateGpuSnapshotFrame(
        ID3D11Texture2D sourceTexture,
        int sourceArrayIndex,
        int frameWidth,
        int frameHeight,
        long timestamp,
        long captureUnixUs,
        int payloadLength,
        ref double gpuSnapshotCopySubmitMs,
        ref double gpuSnapshotFrameAllocMs)
    {
        var gpuWorkDevice = GetGpuWorkDevice();
        if (gpuWorkDevice == null || sourceTexture == null || frameWidth <= 0 || frameHeight <= 0)
        {
            return null;
        }

        // The pool is rebuilt here when the frame size differs from the pool's size.
        if (!EnsureGpuSnapshotPool(frameWidth, frameHeight))
        {
            return null;
        }

        // The states array is captured right after claiming, so the frame's release callback
        // targets the array that owned this slot even if a resize swaps in a new pool later.
        int slotIndex = AcquireGpuSnapshotSlot();
        var slotStates = _gpuSnapshotSlotStates!;
        if (slotIndex < 0)
        {
            IncrementGpuSnapshotPoolBusyCount();
            TraceDecoderState("gpu_snapshot_pool_busy", payloadLength, $"{frameWidth}x{frameHeight}", force: true);
            Logging.Log.Warning("[DECODER] GPU snapshot pool busy, falling back to decoder surface for this frame.");
            return null;
        }

        ID3D11Texture2D? snapshotTexture = null;
        try
        {
            var context = gpuWorkDevice.ImmediateContext;
            snapshotTexture = _gpuSnapshotTextures![slotIndex] ?? throw new InvalidOperationException($"GPU snapshot slot {slotIndex} is not initialized.");

            long copyStart = Stopwatch.GetTimestamp();
            // Copies the whole subresource at the clamped source index into subresource 0 of the
            // slot texture, at the origin. A null box means no cropping.
            context.CopySubresourceRegion(
                snapshotTexture,
                0,
                0, 0, 0,
                sourceTexture,
                (uint)Math.Max(0, sourceArrayIndex),
                null!);
            double copyMs = StopwatchElapsedMs(copyStart);
            gpuSnapshotCopySubmitMs += copyMs;

            long allocStart = Stopwatch.GetTimestamp();
            // DataLength is the NV12 byte size, width times height times 3/2. For example,
            // 1920x1080 gives 3,110,400. CodedWidth and CodedHeight come from the source texture
            // and can differ from the visible size.
            var wrapped = new DecodedVideoFrame
            {
                Width = frameWidth,
                Height = frameHeight,
                CodedWidth = (int)sourceTexture.Description.Width,
                CodedHeight = (int)sourceTexture.Description.Height,
                VisibleLeft = 0,
                VisibleTop = 0,
                VisibleWidth = frameWidth,
                VisibleHeight = frameHeight,
                Data = null,
                DataLength = frameWidth * frameHeight * 3 / 2,
                Timestamp = timestamp,
                CaptureUnixUs = captureUnixUs,
                Texture = snapshotTexture,
                ArrayIndex = 0,
                IsGpuFrame = true,
                FrameFormat = DecodedVideoFrameFormat.Nv12D3D11Texture,
                IsRenderOwnedSnapshot = true,
                OwnsTexture = false,
                GpuSlotIndex = slotIndex,
                GpuSlotOwner = "d3d11va_snapshot_nv12",
                OnDisposed = () => ReleaseGpuSnapshotSlot(slotStates, snapshotTexture!, slotIndex),
            };
            double allocMs = StopwatchElapsedMs(allocStart);
            gpuSnapshotFrameAllocMs += allocMs;

            return wrapped;
        }
        catch (Exception ex)
        {
            // The index-only release clears the slot on the current pool. No frame exists yet to
            // carry the captured array.
            ReleaseGpuSnapshotSlot(slotIndex);
            TraceDecoderState("gpu_snapshot_failed", payloadLength, ex.Message, force: true);
            Logging.Log.Warning($"[DECODER] GPU snapshot failed, falling back to decoder surface: {ex.Message}");
            return null;
        }
    }

    /// <summary>
    /// Double-checked: a matching pool is accepted without the lock, and the check is repeated
    /// under the lock before any rebuild. A size change disposes the old pool first, and textures
    /// still held by frames are skipped then and freed when their frame releases them.
    /// </summary>
    private bool EnsureGpuSnapshotPool(int frameWidth, int frameHeight)
    {
        var gpuWorkDevice = GetGpuWorkDevice();
        if (gpuWorkDevice == null || frameWidth <= 0 || frameHeight <= 0)
        {
            return false;
        }

        var textures = _gpuSnapshotTextures;
        var states = _gpuSnapshotSlotStates;
        if (textures != null && states != null && _gpuSnapshotWidth == frameWidth && _gpuSnapshotHeight == frameHeight)
        {
            return true;
        }

        lock (_gpuSnapshotPoolLock)
        {
            if (_gpuSnapshotTextures != null && _gpuSnapshotSlotStates != null && _gpuSnapshotWidth == frameWidth && _gpuSnapshotHeight == frameHeight)
            {
                return true;
            }

            DisposeGpuSnapshotPoolLocked();

            var newTextures = new ID3D11Texture2D[GpuSnapshotPoolSize];
            var yViews = new ID3D11ShaderResourceView[GpuSnapshotPoolSize];
            var uvViews = new ID3D11ShaderResourceView[GpuSnapshotPoolSize];
            // The textures carry Decoder and ShaderResource binding and no CPU access. Their one
            // array slice is the copy target in TryCreateGpuSnapshotFrame and
            // TryCreateGpuFinalBgraFrame.
            var desc = new Texture2DDescription
            {
                Width = (uint)frameWidth,
                Height = (uint)frameHeight,
                MipLevels = 1,
                ArraySize = 1,
                Format = Format.NV12,
                SampleDescription = new SampleDescription(1, 0),
                Usage = ResourceUsage.Default,
                BindFlags = BindFlags.ShaderResource | BindFlags.Decoder,
                CPUAccessFlags = CpuAccessFlags.None,
                MiscFlags = ResourceOptionFlags.None
            };

            // On an NV12 texture, an R8 view exposes the full-size luma plane and an R8G8 view
            // exposes the half-size interleaved chroma plane. These are the two views
            // NV12Converter reads.
            var yViewDesc = new ShaderResourceViewDescription
            {
                Format = Format.R8_UNorm,
                ViewDimension = Vortice.Direct3D.ShaderResourceViewDimension.Texture2D,
                Texture2D = new Texture2DShaderResourceView
                {
                    MipLevels = 1
                }
            };

            var uvViewDesc = new ShaderResourceViewDescription
            {
                Format = Format.R8G8_UNorm,
                ViewDimension = Vortice.Direct3D.ShaderResourceViewDimension.Texture2D,
                Texture2D = new Texture2DShaderResourceView
                {
                    MipLevels = 1
                }
            };

            try
            {
                for (int i = 0; i < GpuSnapshotPoolSize; i++)
                {
                    newTextures[i] = gpuWorkDevice.CreateTexture2D(desc);
                    if (newTextures[i] == null)
                    {
                        throw new InvalidOperationException($"Failed to allocate GPU snapshot pool texture #{i}.");
                    }

                    yViews[i] = gpuWorkDevice.CreateShaderResourceView(newTextures[i], yViewDesc);
                    uvViews[i] = gpuWorkDevice.CreateShaderResourceView(newTextures[i], uvViewDesc);

                    if (yViews[i] == null || uvViews[i] == null)
                    {
                        throw new InvalidOperationException($"Failed to allocate GPU snapshot SRVs for texture #{i}.");
                    }
                }

                // The new arrays are published only after every slot has succeeded, and the new
                // states array starts all zeros, so every slot begins free.
                _gpuSnapshotTextures = newTextures;
                _gpuSnapshotYSrvs = yViews;
                _gpuSnapshotUvSrvs = uvViews;
                _gpuSnapshotSlotStates = new int[GpuSnapshotPoolSize];
                _gpuSnapshotWidth = frameWidth;
                _gpuSnapshotHeight = frameHeight;
                _gpuSnapshotNextSlot = 0;
                TraceDecoderState("gpu_snapshot_pool_ready", extra: $"{frameWidth}x{frameHeight}/slots={GpuSnapshotPoolSize}", force: true);
                return true;
            }
            catch (Exception ex)
            {
                // Everything created in this attempt is disposed, and the pool fields are cleared,
                // so the next call tries a full rebuild again.
                foreach (var tex in newTextures)
                {
                    try { tex?.Dispose(); } catch { }
                }

                foreach (var view in yViews)
                {
                    try { view?.Dispose(); } catch { }
                }

                foreach (var view in uvViews)
                {
                    try { view?.Dispose(); } catch { }
                }

                _gpuSnapshotTextures = null;
                _gpuSnapshotYSrvs = null;
                _gpuSnapshotUvSrvs = null;
                _gpuSnapshotSlotStates = null;
                _gpuSnapshotWidth = 0;
                _gpuSnapshotHeight = 0;
                _gpuSnapshotNextSlot = 0;
                TraceDecoderState("gpu_snapshot_pool_failed", extra: ex.Message, force: true);
                Logging.Log.Warning($"[DECODER] GPU snapshot pool initialization failed: {ex.Message}");
                return false;
            }
        }
    }

    /// <summary>
    /// Needs both the GPU work device, which renders into the textures, and the renderer's device,
    /// which opens them. The converter is created once. The slot arrays are rebuilt only when the
    /// size changes.
    /// </summary>
    private bool EnsureGpuFinalOutputPool(int frameWidth, int frameHeight)
    {
        var decoderDevice = GetGpuWorkDevice();
        var renderDevice = _externalDevice;
        if (decoderDevice == null || renderDevice == null || frameWidth <= 0 || frameHeight <= 0)
        {
            return false;
        }

        lock (_gpuFinalOutputPoolLock)
        {
            if (_gpuFinalNv12Converter == null)
            {
                _gpuFinalNv12Converter = new NV12Converter(decoderDevice, decoderDevice.ImmediateContext);
                if (!_gpuFinalNv12Converter.Initialize())
                {
                    _gpuFinalNv12Converter.Dispose();
                    _gpuFinalNv12Converter = null;
                    return false;
                }
            }

            if (_gpuFinalOutputTextures != null &&
                _gpuFinalOutputStates != null &&
                _gpuFinalOutputGenerations != null &&
                _gpuFinalOutputWidth == frameWidth &&
                _gpuFinalOutputHeight == frameHeight)
            {
                return true;
            }

            DisposeGpuFinalOutputPoolLocked();

            var newDecodeTextures = new ID3D11Texture2D[GpuFinalOutputPoolSize];
            var newRenderTextures = new ID3D11Texture2D[GpuFinalOutputPoolSize];
            var newSrvs = new ID3D11ShaderResourceView[GpuFinalOutputPoolSize];
            var newRtvs = new ID3D11RenderTargetView[GpuFinalOutputPoolSize];
            var newDecodeMutexes = new IDXGIKeyedMutex[GpuFinalOutputPoolSize];
            var newRenderMutexes = new IDXGIKeyedMutex[GpuFinalOutputPoolSize];
            // BGRA textures flagged SharedKeyedMutex can be opened on another device, with access
            // handed over through each texture's keyed mutex. RenderTarget binding lets the
            // converter draw into them.
            var desc = new Texture2DDescription
            {
                Width = (uint)frameWidth,
                Height = (uint)frameHeight,
                MipLevels = 1,
                ArraySize = 1,
                Format = Format.B8G8R8A8_UNorm,
                SampleDescription = new SampleDescription(1, 0),
                Usage = ResourceUsage.Default,
                BindFlags = BindFlags.ShaderResource | BindFlags.RenderTarget,
                CPUAccessFlags = CpuAccessFlags.None,
                MiscFlags = ResourceOptionFlags.SharedKeyedMutex
            };

            try
            {
                for (int i = 0; i < GpuFinalOutputPoolSize; i++)
                {
                    newDecodeTextures[i] = decoderDevice.CreateTexture2D(desc);
                    if (newDecodeTextures[i] == null)
                        throw new InvalidOperationException($"Failed to allocate GPU final output texture #{i}.");

                    newRtvs[i] = decoderDevice.CreateRenderTargetView(newDecodeTextures[i]);
                    newDecodeMutexes[i] = newDecodeTextures[i].QueryInterface<IDXGIKeyedMutex>();
                    using (var dxgiResource = newDecodeTextures[i].QueryInterface<IDXGIResource1>())
                    {
                        // Creates an NT shared handle with read and write access.
                        var sharedHandle = dxgiResource.CreateSharedHandle(null, SharedResourceFlags.Read | SharedResourceFlags.Write, null);
                        if (sharedHandle == IntPtr.Zero)
                            throw new InvalidOperationException($"Failed to obtain shared handle for GPU final output texture #{i}.");

                        // The handle is closed at the end of this scope. The texture opened on the
                        // render device keeps its own reference, so it stays valid.
                        using var sharedHandleOwner = new Microsoft.Win32.SafeHandles.SafeFileHandle(sharedHandle, ownsHandle: true);
                        using var renderDevice1 = renderDevice.QueryInterface<ID3D11Device1>();
                        newRenderTextures[i] = renderDevice1.OpenSharedResource1<ID3D11Texture2D>(sharedHandle);
                        newSrvs[i] = renderDevice.CreateShaderResourceView(newRenderTextures[i]);
                        newRenderMutexes[i] = newRenderTextures[i].QueryInterface<IDXGIKeyedMutex>();

                        // One null view, mutex or texture fails the whole pool, so a slot is never
                        // published half-built.
                        if (newSrvs[i] == null || newRtvs[i] == null || newDecodeMutexes[i] == null || newRenderTextures[i] == null || newRenderMutexes[i] == null)
                            throw new InvalidOperationException($"Failed to allocate GPU final output views for texture #{i}.");
                    }
                }

                _gpuFinalOutputTextures = newDecodeTextures;
                _gpuFinalOutputRenderTextures = newRenderTextures;
                _gpuFinalOutputSrvs = newSrvs;
                _gpuFinalOutputRtvs = newRtvs;
                _gpuFinalOutputDecodeMutexes = newDecodeMutexes;
                _gpuFinalOutputRenderMutexes = newRenderMutexes;
                _gpuFinalOutputStates = new GpuFinalOutputSlotState[GpuFinalOutputPoolSize];
                _gpuFinalOutputGenerations = new ulong[GpuFinalOutputPoolSize];
                _gpuFinalOutputWidth = frameWidth;
                _gpuFinalOutputHeight = frameHeight;
                _gpuFinalOutputNextSlot = 0;
                return true;
            }
            catch
            {
                foreach (var rtv in newRtvs) { try { rtv?.Dispose(); } catch { } }
                foreach (var mutex in newDecodeMutexes) { try { mutex?.Dispose(); } catch { } }
                foreach (var mutex in newRenderMutexes) { try { mutex?.Dispose(); } catch { } }
                foreach (var srv in newSrvs) { try { srv?.Dispose(); } catch { } }
                foreach (var tex in newRenderTextures) { try { tex?.Dispose(); } catch { } }
                foreach (var tex in newDecodeTextures) { try { tex?.Dispose(); } catch { } }
                return false;
            }
        }
    }

    /// <summary>
    /// Round-robin search from _gpuFinalOutputNextSlot. The first Free slot becomes Writing, its
    /// generation is bumped, and the search start moves past it. For example, with the start at 6,
    /// slots 6 and 7 held and slot 0 free, the search checks 6, 7 and 0, picks 0 and moves the
    /// start to 1. When all slots are held it returns false.
    /// </summary>
    private bool AcquireGpuFinalOutputSlot(out int slotIndex, out ulong generation)
    {
        lock (_gpuFinalOutputPoolLock)
        {
            slotIndex = -1;
            generation = 0;
            if (_gpuFinalOutputTextures == null || _gpuFinalOutputStates == null || _gpuFinalOutputGenerations == null)
            {
                return false;
            }

            for (int attempt = 0; attempt < GpuFinalOutputPoolSize; attempt++)
            {
                int candidate = (_gpuFinalOutputNextSlot + attempt) % GpuFinalOutputPoolSize;
                if (_gpuFinalOutputTextures[candidate] != null && _gpuFinalOutputStates[candidate] == GpuFinalOutputSlotState.Free)
                {
                    _gpuFinalOutputStates[candidate] = GpuFinalOutputSlotState.Writing;
                    _gpuFinalOutputGenerations[candidate]++;
                    _gpuFinalOutputNextSlot = (candidate + 1) % GpuFinalOutputPoolSize;
                    slotIndex = candidate;
                    generation = _gpuFinalOutputGenerations[candidate];
                    return true;
                }
            }

            return false;
        }
    }

    /// <summary>
    /// A compare-and-set under the pool lock. It fails when the generation has moved on (the slot
    /// was reclaimed, or the pool rebuilt) or when the slot is not in the expected state.
    /// </summary>
    private bool TryTransitionGpuFinalOutputSlot(int slotIndex, ulong generation, GpuFinalOutputSlotState expectedState, GpuFinalOutputSlotState nextState)
    {
        lock (_gpuFinalOutputPoolLock)
        {
            if (_gpuFinalOutputStates == null || _gpuFinalOutputGenerations == null || slotIndex < 0 || slotIndex >= _gpuFinalOutputStates.Length)
            {
                return false;
            }

            if (_gpuFinalOutputGenerations[slotIndex] != generation || _gpuFinalOutputStates[slotIndex] != expectedState)
            {
                return false;
            }

            _gpuFinalOutputStates[slotIndex] = nextState;
            return true;
        }
    }

    /// <summary>
    /// Checks under the lock that the slot is still Writing with this generation. It then tries to
    /// take decoder key 0 with a zero timeout outside the lock, and fails at once instead of
    /// waiting while the renderer still holds the texture.
    /// </summary>
    private bool TryAcquireGpuFinalOutputDecoderOwnership(int slotIndex, ulong generation)
    {
        IDXGIKeyedMutex? decodeMutex;
        lock (_gpuFinalOutputPoolLock)
        {
            if (_gpuFinalOutputStates == null ||
                _gpuFinalOutputGenerations == null ||
                _gpuFinalOutputDecodeMutexes == null ||
                slotIndex < 0 ||
                slotIndex >= _gpuFinalOutputStates.Length ||
                _gpuFinalOutputGenerations[slotIndex] != generation ||
                _gpuFinalOutputStates[slotIndex] != GpuFinalOutputSlotState.Writing)
            {
                return false;
            }

            decodeMutex = _gpuFinalOutputDecodeMutexes[slotIndex];
        }

        if (decodeMutex == null)
        {
            return false;
        }

        try
        {
            if (!decodeMutex.TryAcquireSync(GpuFinalOutputDecoderKey, 0))
            {
                TraceDecoderState("gpu_final_slot_decoder_acquire_failed", extra: $"slot={slotIndex} gen={generation} err=timeout", force: true);
                return false;
            }
            return true;
        }
        catch (Exception ex)
        {
            TraceDecoderState("gpu_final_slot_decoder_acquire_failed", extra: $"slot={slotIndex} gen={generation} err={ex.Message}", force: true);
            return false;
        }
    }

    /// <summary>
    /// Releasing with key 1 hands the texture to the renderer's key-1 acquire, and the slot then
    /// moves to Ready. If the release throws, the slot is freed instead.
    /// </summary>
    private void PublishGpuFinalOutputSlot(int slotIndex, ulong generation)
    {
        IDXGIKeyedMutex? decodeMutex = null;
        lock (_gpuFinalOutputPoolLock)
        {
            if (_gpuFinalOutputStates == null ||
                _gpuFinalOutputGenerations == null ||
                _gpuFinalOutputDecodeMutexes == null ||
                slotIndex < 0 ||
                slotIndex >= _gpuFinalOutputStates.Length ||
                _gpuFinalOutputGenerations[slotIndex] != generation ||
                _gpuFinalOutputStates[slotIndex] != GpuFinalOutputSlotState.Writing)
            {
                TraceDecoderState("gpu_final_slot_ready_transition_failed", extra: $"slot={slotIndex} gen={generation}", force: true);
                return;
            }

            decodeMutex = _gpuFinalOutputDecodeMutexes[slotIndex];
        }

        try
        {
            decodeMutex?.ReleaseSync(GpuFinalOutputRendererKey);

            if (!TryTransitionGpuFinalOutputSlot(slotIndex, generation, GpuFinalOutputSlotState.Writing, GpuFinalOutputSlotState.Ready))
            {
                TraceDecoderState("gpu_final_slot_ready_transition_failed", extra: $"slot={slotIndex} gen={generation}", force: true);
            }
        }
        catch (Exception ex)
        {
            TraceDecoderState("gpu_final_slot_publish_failed", extra: $"slot={slotIndex} gen={generation} err={ex.Message}", force: true);
            ReleaseGpuFinalOutputSlot(slotIndex, generation);
        }
    }

    /// <summary>
    /// Runs on the renderer side when it starts using the frame. It takes key 1 on the render
    /// device's mutex and moves Ready to Reading. If the state moved in between, it gives key 0
    /// back to the decoder.
    /// </summary>
    private void MarkGpuFinalOutputSlotReading(int slotIndex, ulong generation)
    {
        IDXGIKeyedMutex? renderMutex = null;
        lock (_gpuFinalOutputPoolLock)
        {
            if (_gpuFinalOutputStates == null ||
                _gpuFinalOutputGenerations == null ||
                _gpuFinalOutputRenderMutexes == null ||
                slotIndex < 0 ||
                slotIndex >= _gpuFinalOutputStates.Length ||
                _gpuFinalOutputGenerations[slotIndex] != generation ||
                _gpuFinalOutputStates[slotIndex] != GpuFinalOutputSlotState.Ready)
            {
                TraceDecoderState("gpu_final_slot_reading_transition_failed", extra: $"slot={slotIndex} gen={generation}", force: true);
                return;
            }

            renderMutex = _gpuFinalOutputRenderMutexes[slotIndex];
        }

        try
        {
            renderMutex?.AcquireSync(GpuFinalOutputRendererKey, 0);
            if (!TryTransitionGpuFinalOutputSlot(slotIndex, generation, GpuFinalOutputSlotState.Ready, GpuFinalOutputSlotState.Reading))
            {
                TraceDecoderState("gpu_final_slot_reading_transition_failed", extra: $"slot={slotIndex} gen={generation}", force: true);
                renderMutex?.ReleaseSync(GpuFinalOutputDecoderKey);
            }
        }
        catch (Exception ex)
        {
            TraceDecoderState("gpu_final_slot_renderer_acquire_failed", extra: $"slot={slotIndex} gen={generation} err={ex.Message}", force: true);
            ReleaseGpuFinalOutputSlot(slotIndex, generation);
        }
    }

    /// <summary>
    /// Frees the slot only if the generation still matches, and then hands the keyed mutex back to
    /// key 0 according to the state it left. From Writing the decoder releases key 0; from Reading
    /// the renderer releases key 0; from Ready the decoder reclaims key 1 and releases key 0. A
    /// slot already Free needs no handoff.
    /// </summary>
    private void ReleaseGpuFinalOutputSlot(int slotIndex, ulong generation)
    {
        IDXGIKeyedMutex? decodeMutex = null;
        IDXGIKeyedMutex? renderMutex = null;
        GpuFinalOutputSlotState previousState = GpuFinalOutputSlotState.Free;
        lock (_gpuFinalOutputPoolLock)
        {
            if (_gpuFinalOutputStates == null || _gpuFinalOutputGenerations == null || slotIndex < 0 || slotIndex >= _gpuFinalOutputStates.Length)
            {
                return;
            }

            if (_gpuFinalOutputGenerations[slotIndex] != generation)
            {
                return;
            }

            previousState = _gpuFinalOutputStates[slotIndex];
            decodeMutex = _gpuFinalOutputDecodeMutexes?[slotIndex];
            renderMutex = _gpuFinalOutputRenderMutexes?[slotIndex];
            _gpuFinalOutputStates[slotIndex] = GpuFinalOutputSlotState.Free;
        }

        try
        {
            if (previousState == GpuFinalOutputSlotState.Writing)
            {
                decodeMutex?.ReleaseSync(GpuFinalOutputDecoderKey);
            }
            else if (previousState == GpuFinalOutputSlotState.Reading)
            {
                renderMutex?.ReleaseSync(GpuFinalOutputDecoderKey);
            }
            else if (previousState == GpuFinalOutputSlotState.Ready && decodeMutex != null &&
                     decodeMutex.TryAcquireSync(GpuFinalOutputRendererKey, 0))
            {
                decodeMutex.ReleaseSync(GpuFinalOutputDecoderKey);
            }
        }
        catch (Exception ex)
        {
            TraceDecoderState("gpu_final_slot_release_failed", extra: $"slot={slotIndex} gen={generation} state={previousState} err={ex.Message}", force: true);
        }
    }

    /// <summary>
    /// The caller must hold _gpuFinalOutputPoolLock. Views and mutexes are disposed before the
    /// textures they refer to, and nulling the arrays makes later transition and release calls
    /// return early.
    /// </summary>
    private void DisposeGpuFinalOutputPoolLocked()
    {
        if (_gpuFinalOutputRtvs != null)
        {
            foreach (var rtv in _gpuFinalOutputRtvs)
            {
                try { rtv?.Dispose(); } catch { }
            }
        }

        if (_gpuFinalOutputSrvs != null)
        {
            foreach (var srv in _gpuFinalOutputSrvs)
            {
                try { srv?.Dispose(); } catch { }
            }
        }

        if (_gpuFinalOutputRenderMutexes != null)
        {
            foreach (var mutex in _gpuFinalOutputRenderMutexes)
            {
                try { mutex?.Dispose(); } catch { }
            }
        }

        if (_gpuFinalOutputDecodeMutexes != null)
        {
            foreach (var mutex in _gpuFinalOutputDecodeMutexes)
            {
                try { mutex?.Dispose(); } catch { }
            }
        }

        if (_gpuFinalOutputRenderTextures != null)
        {
            foreach (var tex in _gpuFinalOutputRenderTextures)
            {
                try { tex?.Dispose(); } catch { }
            }
        }

        if (_gpuFinalOutputTextures != null)
        {
            foreach (var tex in _gpuFinalOutputTextures)
            {
                try { tex?.Dispose(); } catch { }
            }
        }

        _gpuFinalOutputRtvs = null;
        _gpuFinalOutputSrvs = null;
        _gpuFinalOutputRenderMutexes = null;
        _gpuFinalOutputDecodeMutexes = null;
        _gpuFinalOutputRenderTextures = null;
        _gpuFinalOutputTextures = null;
        _gpuFinalOutputStates = null;
        _gpuFinalOutputGenerations = null;
        _gpuFinalOutputWidth = 0;
        _gpuFinalOutputHeight = 0;
        _gpuFinalOutputNextSlot = 0;
    }

    /// <summary>
    /// Claims a slot without locking. The arrays are read into locals so a concurrent swap cannot
    /// mix two pools, and CompareExchange from 0 to 1 lets only one caller win a given slot. For
    /// example, if the counter reaches 13, the search starts at slot 1 and checks 1 through 11,
    /// then 0.
    /// </summary>
    private int AcquireGpuSnapshotSlot()
    {
        var textures = _gpuSnapshotTextures;
        var states = _gpuSnapshotSlotStates;
        if (textures == null || states == null)
        {
            return -1;
        }

        // The counter is cast to uint before the modulo, so after it overflows past int.MaxValue
        // the start index stays in 0 to 11 instead of turning negative.
        int next = (int)((uint)Interlocked.Increment(ref _gpuSnapshotNextSlot) % (uint)GpuSnapshotPoolSize);
        for (int attempt = 0; attempt < GpuSnapshotPoolSize; attempt++)
        {
            int candidate = (next + attempt) % GpuSnapshotPoolSize;
            if (textures[candidate] == null)
            {
                continue;
            }

            if (Interlocked.CompareExchange(ref states[candidate], 1, 0) == 0)
            {
                return candidate;
            }
        }

        return -1;
    }

    /// <summary>
    /// Used on failure paths before any frame exists. It clears the state on whichever pool is
    /// current, and ignores an index outside that pool.
    /// </summary>
    private void ReleaseGpuSnapshotSlot(int slotIndex)
    {
        var states = _gpuSnapshotSlotStates;
        if (states == null || slotIndex < 0 || slotIndex >= states.Length)
        {
            return;
        }

        Interlocked.Exchange(ref states[slotIndex], 0);
    }

    /// <summary>
    /// Used by a frame's dispose callback. When the captured states array is no longer the current
    /// pool, DisposeGpuSnapshotPoolLocked skipped this held texture, so it is disposed here instead
    /// of leaking.
    /// </summary>
    private void ReleaseGpuSnapshotSlot(int[] states, ID3D11Texture2D texture, int slotIndex)
    {
        lock (_gpuSnapshotPoolLock)
        {
            Interlocked.Exchange(ref states[slotIndex], 0);
            if (!ReferenceEquals(states, _gpuSnapshotSlotStates))
            {
                try { texture.Dispose(); } catch { }
            }
        }
    }

    /// <summary>
    /// The caller must hold _gpuSnapshotPoolLock. Every view is disposed, but textures still
    /// claimed by a frame are left for ReleaseGpuSnapshotSlot to free.
    /// </summary>
    private void DisposeGpuSnapshotPoolLocked()
    {
        if (_gpuSnapshotYSrvs != null)
        {
            foreach (var view in _gpuSnapshotYSrvs)
            {
                try { view?.Dispose(); } catch { }
            }
        }

        if (_gpuSnapshotUvSrvs != null)
        {
            foreach (var view in _gpuSnapshotUvSrvs)
            {
                try { view?.Dispose(); } catch { }
            }
        }

        if (_gpuSnapshotTextures != null)
        {
            for (int i = 0; i < _gpuSnapshotTextures.Length; i++)
            {
                // Slots still held by the renderer are disposed when their frame is released.
                if (_gpuSnapshotSlotStates != null && Volatile.Read(ref _gpuSnapshotSlotStates[i]) != 0)
                    continue;
                try { _gpuSnapshotTextures[i]?.Dispose(); } catch { }
            }
        }

        _gpuSnapshotTextures = null;
        _gpuSnapshotYSrvs = null;
        _gpuSnapshotUvSrvs = null;
        _gpuSnapshotSlotStates = null;
        _gpuSnapshotWidth = 0;
        _gpuSnapshotHeight = 0;
        _gpuSnapshotNextSlot = 0;
    }

    /// <summary>
    /// Uploads a CPU NV12 frame into two new textures on the renderer's device, a full-size R8 luma
    /// texture and a half-size R8G8 chroma texture. Nothing here is pooled: each call allocates
    /// textures and views that the frame's dispose callback frees. A null return means the caller
    /// keeps the CPU NV12 data.
    /// </summary>
    private unsafe DecodedVideoFrame? TryCreateHybridGpuSnapshotFrame(
        AVFrame* nv12Frame,
        long captureUnixUs,
        int payloadLength)
    {
        if (_externalDevice == null || nv12Frame == null || nv12Frame->data[0] == null || nv12Frame->data[1] == null)
        {
            return null;
        }

        ID3D11Texture2D? yTexture = null;
        ID3D11Texture2D? uvTexture = null;
        ID3D11ShaderResourceView? ySrv = null;
        ID3D11ShaderResourceView? uvSrv = null;
        try
        {
            int frameWidth = nv12Frame->width;
            int frameHeight = nv12Frame->height;
            // Chroma planes are half size, rounded down with a minimum of 1. For example,
            // 1921x1081 gives 960x540.
            int uvWidth = Math.Max(1, frameWidth / 2);
            int uvHeight = Math.Max(1, frameHeight / 2);
            var deviceContext = _externalDevice.ImmediateContext;

            var ySurfaceDesc = new Texture2DDescription
            {
                Width = (uint)frameWidth,
                Height = (uint)frameHeight,
                MipLevels = 1,
                ArraySize = 1,
                Format = Format.R8_UNorm,
                SampleDescription = new SampleDescription(1, 0),
                Usage = ResourceUsage.Default,
                BindFlags = BindFlags.ShaderResource,
                CPUAccessFlags = CpuAccessFlags.None
            };

            var uvSurfaceDesc = new Texture2DDescription
            {
                Width = (uint)uvWidth,
                Height = (uint)uvHeight,
                MipLevels = 1,
                ArraySize = 1,
                Format = Format.R8G8_UNorm,
                SampleDescription = new SampleDescription(1, 0),
                Usage = ResourceUsage.Default,
                BindFlags = BindFlags.ShaderResource,
                CPUAccessFlags = CpuAccessFlags.None
            };

            // The begin and ready traces are forced only until the first frame has decoded
            // successfully.
            TraceDecoderState("hybrid_gpu_snapshot_begin", payloadLength, $"{frameWidth}x{frameHeight}", force: _decodeSuccess == 0);
            yTexture = _externalDevice.CreateTexture2D(ySurfaceDesc);
            uvTexture = _externalDevice.CreateTexture2D(uvSurfaceDesc);
            if (yTexture == null || uvTexture == null)
            {
                throw new InvalidOperationException("Failed to allocate hybrid GPU snapshot textures.");
            }

            // Each plane is copied with FFmpeg's linesize as the source row pitch, which can
            // exceed the visible width because of padding. The depth pitch is unused for 2D
            // textures.
            deviceContext.UpdateSubresource(yTexture, 0, null, (IntPtr)nv12Frame->data[0], (uint)nv12Frame->linesize[0], 0);
            deviceContext.UpdateSubresource(uvTexture, 0, null, (IntPtr)nv12Frame->data[1], (uint)nv12Frame->linesize[1], 0);

            ySrv = _externalDevice.CreateShaderResourceView(yTexture);
            uvSrv = _externalDevice.CreateShaderResourceView(uvTexture);
            if (ySrv == null || uvSrv == null)
            {
                throw new InvalidOperationException("Failed to create hybrid GPU snapshot SRVs.");
            }

            var snapshotFrame = new DecodedVideoFrame
            {
                Width = frameWidth,
                Height = frameHeight,
                Data = null,
                DataLength = frameWidth * frameHeight * 3 / 2,
                Timestamp = nv12Frame->pts,
                CaptureUnixUs = captureUnixUs,
                Texture = null,
                PlaneYSRV = ySrv,
                PlaneUVSRV = uvSrv,
                PlaneYTexture = null,
                PlaneUVTexture = null,
                ArrayIndex = 0,
                IsGpuFrame = true,
                FrameFormat = DecodedVideoFrameFormat.Nv12D3D11Texture,
                OwnsTexture = false,
                PreferLowLatencyScaling = true,
                GpuSlotIndex = -1,
                GpuSlotOwner = "d3d11va_hybrid",
                OnDisposed = () =>
                {
                    try { ySrv?.Dispose(); } catch { }
                    try { uvSrv?.Dispose(); } catch { }
                    try { yTexture?.Dispose(); } catch { }
                    try { uvTexture?.Dispose(); } catch { }
                }
            };

            TraceDecoderState("hybrid_gpu_snapshot_ready", payloadLength, $"{frameWidth}x{frameHeight}", force: _decodeSuccess == 0);
            return snapshotFrame;
        }
        catch (Exception ex)
        {
            TraceDecoderState("hybrid_gpu_snapshot_failed", payloadLength, ex.Message, force: true);
            Logging.Log.Warning($"[DECODER] Hybrid GPU snapshot failed, falling back to CPU NV12: {ex.Message}");
            try { ySrv?.Dispose(); } catch { }
            try { uvSrv?.Dispose(); } catch { }
            try { yTexture?.Dispose(); } catch { }
            try { uvTexture?.Dispose(); } catch { }
            return null;
        }
    }

    /// <summary>
    /// Turns one decoded slice into a BGRA texture the renderer can sample. It claims a snapshot
    /// slot and a final-output slot, copies the slice into NV12 scratch, converts it into the
    /// slot's render target and publishes the slot to the renderer. Each failure returns null after
    /// releasing whatever was already claimed.
    /// </summary>
    private DecodedVideoFrame? TryCreateGpuFinalBgraFrame(
        ID3D11Texture2D sourceTexture,
        int sourceArrayIndex,
        int frameWidth,
        int frameHeight,
        long timestamp,
        long captureUnixUs,
        int payloadLength)
    {
        var gpuWorkDevice = GetGpuWorkDevice();
        if (gpuWorkDevice == null || _externalDevice == null || frameWidth <= 0 || frameHeight <= 0)
        {
            return null;
        }

        if (!EnsureGpuSnapshotPool(frameWidth, frameHeight) || !EnsureGpuFinalOutputPool(frameWidth, frameHeight))
        {
            return null;
        }

        int snapshotSlot = AcquireGpuSnapshotSlot();
        if (snapshotSlot < 0)
        {
            IncrementGpuSnapshotPoolBusyCount();
            return null;
        }

        // Without a free final-output slot, the snapshot slot claimed just before is handed back
        // so it is not lost.
        if (!AcquireGpuFinalOutputSlot(out var finalSlot, out var finalGeneration))
        {
            ReleaseGpuSnapshotSlot(snapshotSlot);
            return null;
        }

        ID3D11Texture2D? snapshotTexture;
        ID3D11ShaderResourceView? snapshotYSrv;
        ID3D11ShaderResourceView? snapshotUvSrv;
        ID3D11Texture2D? finalTexture;
        ID3D11Texture2D? finalRenderTexture;
        ID3D11ShaderResourceView? finalSrv;
        ID3D11RenderTargetView? finalRtv;
        NV12Converter? converter;

        // Resources are read under each pool's lock so the arrays cannot be swapped out mid-read.
        lock (_gpuSnapshotPoolLock)
        {
            snapshotTexture = _gpuSnapshotTextures?[snapshotSlot];
            snapshotYSrv = _gpuSnapshotYSrvs?[snapshotSlot];
            snapshotUvSrv = _gpuSnapshotUvSrvs?[snapshotSlot];
        }

        lock (_gpuFinalOutputPoolLock)
        {
            finalTexture = _gpuFinalOutputTextures?[finalSlot];
            finalRenderTexture = _gpuFinalOutputRenderTextures?[finalSlot];
            finalSrv = _gpuFinalOutputSrvs?[finalSlot];
            finalRtv = _gpuFinalOutputRtvs?[finalSlot];
            converter = _gpuFinalNv12Converter;
        }

        if (snapshotTexture == null || snapshotYSrv == null || snapshotUvSrv == null ||
            finalTexture == null || finalRenderTexture == null || finalSrv == null || finalRtv == null || converter == null)
        {
            ReleaseGpuSnapshotSlot(snapshotSlot);
            ReleaseGpuFinalOutputSlot(finalSlot, finalGeneration);
            return null;
        }

        // The decoder must hold key 0 on this texture before drawing into it. If the renderer
        // still holds it, the frame is dropped rather than waiting.
        if (!TryAcquireGpuFinalOutputDecoderOwnership(finalSlot, finalGeneration))
        {
            ReleaseGpuSnapshotSlot(snapshotSlot);
            ReleaseGpuFinalOutputSlot(finalSlot, finalGeneration);
            return null;
        }

        try
        {
            bool convertSucceeded = false;
            ExecuteWithExternalDeviceLock(() =>
            {
                var context = gpuWorkDevice.ImmediateContext;
                context.CopySubresourceRegion(
                    snapshotTexture,
                    0,
                    0, 0, 0,
                    sourceTexture,
                    (uint)Math.Max(0, sourceArrayIndex),
                    null!);

                // The NV12 source and the BGRA target have the same size. The label includes the
                // success count plus one, which identifies this conversion in the converter's
                // diagnostics.
                convertSucceeded = converter.Convert(
                    snapshotYSrv,
                    snapshotUvSrv,
                    finalRtv,
                    frameWidth,
                    frameHeight,
                    frameWidth,
                    frameHeight,
                    visibleLeft: 0,
                    visibleTop: 0,
                    visibleWidth: 0,
                    visibleHeight: 0,
                    diagnosticsLabel: $"d3d11va_final seq={_decodeSuccess + 1}");
            });

            // A failed conversion frees the final slot while it is still Writing, and that release
            // gives key 0 back.
            if (!convertSucceeded)
            {
                ReleaseGpuFinalOutputSlot(finalSlot, finalGeneration);
                return null;
            }

            PublishGpuFinalOutputSlot(finalSlot, finalGeneration);

            // The frame exposes the render-device texture and view, not the decoder-side texture.
            // The slot and generation are captured in the callbacks, so a frame that outlives a
            // pool rebuild releases nothing of the new pool.
            return new DecodedVideoFrame
            {
                Width = frameWidth,
                Height = frameHeight,
                Data = null,
                DataLength = frameWidth * frameHeight * 4,
                Timestamp = timestamp,
                CaptureUnixUs = captureUnixUs,
                Texture = finalRenderTexture,
                TextureSRV = finalSrv,
                ArrayIndex = 0,
                IsGpuFrame = true,
                FrameFormat = DecodedVideoFrameFormat.Bgra32,
                OwnsTexture = false,
                GpuSlotIndex = finalSlot,
                GpuSlotGeneration = finalGeneration,
                GpuSlotOwner = "d3d11va_final",
                OnRendererAcquire = () => MarkGpuFinalOutputSlotReading(finalSlot, finalGeneration),
                OnDisposed = () => ReleaseGpuFinalOutputSlot(finalSlot, finalGeneration)
            };
        }
        catch
        {
            ReleaseGpuFinalOutputSlot(finalSlot, finalGeneration);
            return null;
        }
        finally
        {
            // The snapshot texture serves only as scratch for this conversion, so its slot is
            // released on every exit path, including success.
            ReleaseGpuSnapshotSlot(snapshotSlot);
        }
    }

    /// <summary>
    /// 디코딩 전용 경로:
    /// 스트림 데이터를 디코더에 전달하여 파싱/디코딩을 수행합니다.
    /// </summary>
    public bool DecodeFrame(byte[] data, long captureUnixUs)
    {
        // Decodes the whole array by passing its full length as the packet length.
        return DecodePacket(data, data.Length, captureUnixUs);
    }

    private unsafe string GetErrorString(int errorCode)
    {
        // av_strerror writes a null-terminated message into the 256-byte stack buffer, which is
        // then read as an ANSI string.
        byte* errBuf = stackalloc byte[256];
        ffmpeg.av_strerror(errorCode, errBuf, 256);
        return Marshal.PtrToStringAnsi((IntPtr)errBuf) ?? $"Unknown error {errorCode}";
    }

    /// <summary>
    /// 디코더 버퍼를 플러시함
    /// </summary>
    public unsafe void Flush()
    {
        // Drops frames and references buffered inside FFmpeg but keeps the context open. Before
        // Initialize or after Dispose it does nothing.
        if (_codecContext != null)
        {
            TraceDecoderState("flush", force: true);
            ffmpeg.avcodec_flush_buffers(_codecContext);
            Console.WriteLine("[D3D11VA] Decoder flushed");
        }
    }

    /// <summary>
    /// 디코더 상태 복원 시도 (EAGAIN 등 복구 불가 에러 발생 시)
    /// 디코더를 flush하고 내부 상태를 초기화합니다.
    /// </summary>
    public unsafe bool TryRecover()
    {
        try
        {
            Console.WriteLine("[DECODER] Attempting decoder recovery...");

            // Recovery here is only a buffer flush. The method returns true even when no context
            // exists, and returns false only if the flush throws.
            if (_codecContext != null)
            {
                // Flush decoder buffers
                ffmpeg.avcodec_flush_buffers(_codecContext);
                Console.WriteLine("[DECODER]Decoder buffers flushed");
            }

            return true;
        }
        catch (Exception ex)
        {
            Logging.Log.Error($"[DECODER] Recovery failed: {ex.Message}");
            return false;
        }
    }

    public unsafe void Dispose()
    {
        // Repeated calls return after the first until Initialize clears _isDisposed. Holding
        // _decoderStateLock keeps a concurrent SetD3D11Device rebuild from running at the same
        // time.
        lock (_decoderStateLock)
        {
            if (_isDisposed) return;
            _isDisposed = true;
            TraceDecoderState("dispose", force: true);

            ReleaseExternalDeviceSynchronization();

            // Each pool is disposed under its own lock, so frame callbacks that release slots
            // cannot run in the middle of teardown.
            lock (_gpuSnapshotPoolLock)
            {
                DisposeGpuSnapshotPoolLocked();
            }

            lock (_gpuFinalOutputPoolLock)
            {
                DisposeGpuFinalOutputPoolLocked();
                _gpuFinalNv12Converter?.Dispose();
                _gpuFinalNv12Converter = null;
            }

            if (_frame != null)
            {
                fixed (AVFrame** p = &_frame)
                {
                    ffmpeg.av_frame_free(p);
                }
            }

            if (_transferFrame != null)
            {
                fixed (AVFrame** p = &_transferFrame)
                {
                    ffmpeg.av_frame_free(p);
                }
            }

            if (_packet != null)
            {
                fixed (AVPacket** p = &_packet)
                {
                    ffmpeg.av_packet_free(p);
                }
            }

            if (_parserContext != null)
            {
                ffmpeg.av_parser_close(_parserContext);
                _parserContext = null;
            }

            // Freeing the codec context also releases its reference to the hardware device context
            // created in Initialize.
            if (_codecContext != null)
            {
                fixed (AVCodecContext** p = &_codecContext)
                {
                    ffmpeg.avcodec_free_context(p);
                }
            }

            if (_swsContext != null)
            {
                ffmpeg.sws_freeContext(_swsContext);
                _swsContext = null;
            }

            if (_bgraFrame != null)
            {
                fixed (AVFrame** p = &_bgraFrame)
                {
                    ffmpeg.av_frame_free(p);
                }
            }

            // Clearing the cached conversion size makes the next conversion after Initialize start
            // from an empty cache.
            _lastSwsWidth = 0;
            _lastSwsHeight = 0;
            // Only the dedicated interop device is disposed here. The renderer's device in
            // _externalDevice belongs to the caller and stays alive.
            try { _interopDevice?.Dispose(); } catch { }
            _interopDevice = null;

            Logging.Log.Info("D3D11VA Decoder disposed");
        }
    }
}
