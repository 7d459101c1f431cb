/*
 * Wraps a native NVDEC decoder handle. Each compressed packet given to DecodePacket is submitted
 * natively, then every decoded frame that is ready is drained and raised through OnFrameDecoded. A
 * frame arrives either as a pool slot of D3D11 textures (zero-copy) or as NV12 bytes in a pooled
 * CPU buffer. Initialize must create the handle first, and SetD3D11Device supplies the device; the
 * texture pool is sized from the coded and display format the native decoder reports, not from the
 * size passed in. Interop copy failures, registration failures or a failed device hand-off either
 * rebuild the pool through TryRecoverZeroCopyOutput or disable GPU output for the session and log
 * a failover request. Callers can suspend and resume output and hold off re-enabling zero-copy
 * through a rearm delay.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Text.Json;
using Vortice.Direct3D11;
using Vortice.DXGI;

namespace ZalmeTro.Guest.Decoding
{
    /// <summary>
    /// NVDEC 전용 하드웨어 디코더 (Native SDK 기반)
    /// </summary>
    public sealed class NvdecSdkDecoder : IVideoDecoder, IDisposable
    {
        /// <summary>
        /// Which kind of D3D11 output is in use. None is the state after Initialize or after the
        /// pool is released. CpuFallback is set when GPU output is turned off by a failed device
        /// hand-off, by the decoder selection, or by DisableGpuOutputAndFallbackToCpu.
        /// </summary>
        private enum GpuOutputMode
        {
            None,
            SingleTexture,
            SingleTextureShared,
            PlaneTextures,
            PlaneTexturesShared,
            PlaneTexturesKeyedMutex,
            CpuFallback
        }
        /// <summary>
        /// While false, EmitDiagnosticSnapshot returns at once, so none of the device, texture or
        /// native-state descriptions are ever built.
        /// </summary>
        private static readonly bool EmitNvdecDiagnosticSnapshots = false;
        /// <summary>
        /// Pacing logs in MaybeLogGpuFramePacing run only when this environment variable is exactly
        /// "1" when the type is initialized; any other value, including "true", leaves them off.
        /// </summary>
        private static readonly bool VideoDiagnosticsEnabled = string.Equals(
            Environment.GetEnvironmentVariable("ZALMETRO_CLIENT_VIDEO_DIAGNOSTICS"),
            "1",
            StringComparison.Ordinal);
        /// <summary>
        /// Minimum gap between two rebuild attempts in TryRecoverZeroCopyOutput; a call 200 ms
        /// after the last attempt returns recovery_debounced.
        /// </summary>
        private static readonly TimeSpan ZeroCopyRecoveryDebounce = TimeSpan.FromMilliseconds(350);
        /// <summary>
        /// Limits how often ShouldDelayZeroCopyRearm logs the blocked state, so repeated checks
        /// during one delay write at most about four lines per second.
        /// </summary>
        private static readonly TimeSpan ZeroCopyRearmBlockedLogCooldown = TimeSpan.FromMilliseconds(250);

        /// <summary>
        /// Number of consecutive packets ending with no frame and an interop copy error before a
        /// recovery request is raised: two for the single-texture modes, three for the plane modes.
        /// </summary>
        private const int SingleTextureCopyErrorThreshold = 2;
        private const int PlaneTextureCopyErrorThreshold = 3;
        /// <summary>
        /// Keyed-mutex keys. A plane is released with key 0 to hand it to the CUDA side and
        /// acquired with key 1 on the D3D side; see ReleasePlaneKeyedMutexOwnership.
        /// </summary>
        private const ulong PlaneCudaOwnerKey = 0UL;
        private const ulong PlaneD3dOwnerKey = 1UL;

        /// <summary>
        /// Set once in the constructor. When false, SetD3D11Device keeps the decoder on CPU NV12
        /// and DecodePacket never tries to build the texture pool.
        /// </summary>
        private readonly bool _allowGpuOutput;
        private readonly string _codecName;
        /// <summary>
        /// Native decoder handle from Nvdec_Create. It is zero before Initialize and after Dispose,
        /// and most native calls are skipped while it is zero.
        /// </summary>
        private IntPtr _handle = IntPtr.Zero;
        private string _codecFullName = "Unknown";
        private int _width = 0;
        private int _height = 0;
        /// <summary>
        /// _decodeAttempts counts packets while _decodeSuccess counts frames raised, so one packet
        /// that yields several frames adds more than one success.
        /// </summary>
        private int _decodeAttempts = 0;
        private int _decodeSuccess = 0;
        private int _decodeErrors = 0;
        private bool _isDisposed = false;
        /// <summary>
        /// Short reason shown by PixelFormat while output is on the CPU; cleared when a plane or
        /// single-texture registration succeeds.
        /// </summary>
        private string _fallbackReason = "";
        
        // GPU 출력 전용
        private ID3D11Device _d3d11Device = null;
        /// <summary>
        /// Per-slot NV12 textures for the single-texture mode; null while plane mode is in use.
        /// </summary>
        private ID3D11Texture2D[] _gpuTextures = null;
        /// <summary>
        /// Per-slot Y textures (full size, R8) and UV textures (half size, R8G8) for plane mode,
        /// indexed by the native slot number returned with each frame.
        /// </summary>
        private ID3D11Texture2D[] _planeYTextures = null;
        private ID3D11Texture2D[] _planeUvTextures = null;
        private ID3D11ShaderResourceView[] _planeYSrvs = null;
        private ID3D11ShaderResourceView[] _planeUvSrvs = null;
        /// <summary>
        /// Filled only when textures are created with the SharedKeyedMutex flag. Otherwise these
        /// arrays hold nulls and the keyed-mutex release step is skipped.
        /// </summary>
        private IDXGIKeyedMutex[] _planeYKeyedMutexes = null;
        private IDXGIKeyedMutex[] _planeUvKeyedMutexes = null;
        
        // 마지막으로 본 크기와 다르면 재생성 트리거
        private int _gpuTexWidth = 0, _gpuTexHeight = 0;
        /// <summary>
        /// Visible rectangle inside the coded texture, as reported by the native format. Together
        /// with _gpuTexWidth and _gpuTexHeight it is compared by
        /// EnsureGpuTexturePoolFromNativeFormat to decide whether the pool must be rebuilt.
        /// </summary>
        private int _gpuVisibleLeft = 0;
        private int _gpuVisibleTop = 0;
        private int _gpuVisibleWidth = 0;
        private int _gpuVisibleHeight = 0;
        /// <summary>
        /// Size passed to SetD3D11Device. It is used only as a gate and for diagnostics, since the
        /// pool is sized from the native format.
        /// </summary>
        private int _requestedDisplayWidth = 0;
        private int _requestedDisplayHeight = 0;
        /// <summary>
        /// Time of the last rebuild attempt, used for the 350 ms debounce; MinValue means no
        /// attempt has been made yet.
        /// </summary>
        private DateTime _lastZeroCopyRecoveryAttemptUtc = DateTime.MinValue;
        /// <summary>
        /// While UtcNow is before this time, pool creation and recovery are held off; MinValue
        /// means no delay is pending.
        /// </summary>
        private DateTime _zeroCopyRearmBlockedUntilUtc = DateTime.MinValue;
        private string _zeroCopyRearmBlockedReason = "";
        private DateTime _lastZeroCopyRearmBlockedLogUtc = DateTime.MinValue;

        // GPU 풀 슬롯 수
        private const int GpuSlotCount = 8; 
        /// <summary>
        /// _useGpuOutput becomes true only after every slot registers successfully, and is cleared
        /// whenever the pool is released. _gpuPlaneMode records which texture layout that success
        /// used.
        /// </summary>
        private bool _useGpuOutput = false;
        private bool _gpuPlaneMode = false;

        private GpuOutputMode _gpuOutputMode = GpuOutputMode.None;
        /// <summary>
        /// Once set, DecodePacket stops trying to build the pool and SetD3D11Device stays on CPU
        /// output. Only Initialize or a successful registration clears it.
        /// </summary>
        private bool _gpuOutputPermanentlyDisabled = false;
        /// <summary>
        /// Raised by, among others, copy-error counting, failed pool registration and a failed
        /// device hand-off. Together with _gpuOutputPermanentlyDisabled it makes DecodePacket
        /// withhold CPU frames.
        /// </summary>
        private bool _zeroCopyRecoveryRequested = false;
        /// <summary>
        /// Volatile because DecodePacket re-reads it between native calls and inside its drain
        /// loops, so a suspension set elsewhere takes effect at the next check.
        /// </summary>
        private volatile bool _decodeSuspendedForRecovery = false;
        /// <summary>
        /// These two streak counters are reset together with the recovery request by
        /// ResetGpuErrorTracking.
        /// </summary>
        private int _consecutiveNoOutput = 0;
        private int _consecutiveCudaCopyErrors = 0;
        /// <summary>
        /// Counts pacing log lines. The first 12 are written regardless of timing; later ones are
        /// written only for abnormal frames.
        /// </summary>
        private int _gpuPacingLogCount = 0;
        
        public event Action<DecodedVideoFrame> OnFrameDecoded;
        public event Action<string> OnError;
        public event Action<string> OnLog;

        public int Width => _width;
        public int Height => _height;
        public string CodecName => _codecFullName;
        
        public string HardwareAccel => "전용";
        /// <summary>
        /// Reports the active GPU mode label, or "CPU NV12" with any fallback reason appended, for
        /// example "CPU NV12 - gpu_output_disabled_by_selection".
        /// </summary>
        public string PixelFormat
        {
            get
            {
                if (_useGpuOutput) return GetGpuOutputModeLabel(_gpuOutputMode);
                return string.IsNullOrWhiteSpace(_fallbackReason)
                    ? "CPU NV12"
                    : $"CPU NV12 - {_fallbackReason}";
            }
        }
        public string DecodePath => _useGpuOutput ? "nvdec_sdk_gpu_zero_copy" : "nvdec_sdk_cpu_nv12";
        
        public int DecodeAttempts => _decodeAttempts;
        public int DecodeSuccess => _decodeSuccess;
        public int DecodeErrors => _decodeErrors;
        /// <summary>
        /// Frames raised per packet submitted, as a percentage; 45 frames from 50 packets gives
        /// 90.0. Because one packet can yield several frames, the value can exceed 100, and it is 0
        /// before any attempt.
        /// </summary>
        public double DecodeSuccessRate => _decodeAttempts > 0 ? (_decodeSuccess * 100.0 / _decodeAttempts) : 0;

        /// <summary>
        /// NVDEC zero-copy D3D11 텍스처 출력이 실제 활성화되었는지(renderer가 draw 경로 결정 시 사용)
        /// </summary>
        public bool IsGpuZeroCopyActive => _useGpuOutput;
        /// <summary>
        /// True only when zero-copy is active with separate Y and UV textures, so frames carry
        /// plane views instead of a single NV12 texture.
        /// </summary>
        public bool IsPlaneZeroCopyActive => _useGpuOutput && _gpuPlaneMode;

        /// <summary>
        /// Only stores the settings; no native resource exists until Initialize. Any codecName
        /// other than exactly "hevc" is treated as H.264 there.
        /// </summary>
        public NvdecSdkDecoder(string codecName = "hevc", bool allowGpuOutput = true)
        {
            _codecName = codecName;
            _allowGpuOutput = allowGpuOutput;
            Console.WriteLine("[NVDEC-SDK] Native nvcuvid decoder requested");
        }

        /// <summary>
        /// Label used by PixelFormat and by the logs; any value not listed maps to "None".
        /// </summary>
        private static string GetGpuOutputModeLabel(GpuOutputMode mode)
        {
            return mode switch
            {
                GpuOutputMode.SingleTexture => "D3D11 NV12 Texture",
                GpuOutputMode.SingleTextureShared => "D3D11 NV12 Texture (Shared)",
                GpuOutputMode.PlaneTextures => "D3D11 Plane Textures",
                GpuOutputMode.PlaneTexturesShared => "D3D11 Plane Textures (Shared)",
                GpuOutputMode.PlaneTexturesKeyedMutex => "D3D11 Plane Textures (KeyedMutex)",
                GpuOutputMode.CpuFallback => "CPU NV12",
                _ => "None"
            };
        }

        private bool IsSingleTextureMode =>
            _gpuOutputMode == GpuOutputMode.SingleTexture || _gpuOutputMode == GpuOutputMode.SingleTextureShared;

        /// <summary>
        /// PlaneTexturesKeyedMutex also counts as plane mode, so it gets the plane copy-error
        /// threshold and the plane resource descriptions.
        /// </summary>
        private bool IsPlaneTextureMode =>
            _gpuOutputMode == GpuOutputMode.PlaneTextures
            || _gpuOutputMode == GpuOutputMode.PlaneTexturesShared
            || _gpuOutputMode == GpuOutputMode.PlaneTexturesKeyedMutex;

        /// <summary>
        /// Classifies the native last-error text by case-insensitive substring. A cuMemcpy2D
        /// failure or any message mentioning cuGraphics counts as an interop copy error; null or
        /// blank text never does.
        /// </summary>
        private static bool IsInteropCopyError(string lastError)
        {
            return !string.IsNullOrWhiteSpace(lastError)
                && (lastError.Contains("cuMemcpy2D failed", StringComparison.OrdinalIgnoreCase)
                    || lastError.Contains("cuGraphics", StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Clears both failure streaks and any pending recovery request. It is called after
        /// successful output, on pool rebuilds and on resume.
        /// </summary>
        private void ResetGpuErrorTracking()
        {
            _consecutiveNoOutput = 0;
            _consecutiveCudaCopyErrors = 0;
            _zeroCopyRecoveryRequested = false;
        }

        /// <summary>
        /// Logs one pacing line per GPU plane frame when diagnostics are on. A frame is abnormal if
        /// it waited 16 ms or more, if more than one frame was queued, ready or in flight, if three
        /// or more slots were active, or if the CUDA wait or signal took 8 ms or more.
        /// </summary>
        private void MaybeLogGpuFramePacing(DecodedVideoFrame frame)
        {
            if (!VideoDiagnosticsEnabled) return;
            if (!_gpuPlaneMode || !frame.IsGpuFrame) return;
            bool abnormal = frame.GpuQueueAgeMs >= 16
                || frame.GpuDisplayQueueDepth > 1
                || frame.GpuReadySlotCount > 1
                || frame.GpuInFlightSlotCount > 1
                || frame.GpuActiveSlotCount >= 3
                || frame.GpuCudaWaitMs >= 8
                || frame.GpuCudaSignalMs >= 8;
            // After the first 12 lines, only abnormal frames are logged. For example, a 13th frame
            // with queueAgeMs=3 and every count at 1 is skipped.
            if (!abnormal && _gpuPacingLogCount >= 12) return;

            _gpuPacingLogCount++;
            OnLog?.Invoke($"[NVDEC-SDK][PACE] frame=nvdec:{frame.GpuSlotIndex}#{frame.GpuSlotGeneration} " +
                $"queueAgeMs={frame.GpuQueueAgeMs} dq={frame.GpuDisplayQueueDepth} " +
                $"ready={frame.GpuReadySlotCount} inFlight={frame.GpuInFlightSlotCount} " +
                $"active={frame.GpuActiveSlotCount} cudaWaitMs={frame.GpuCudaWaitMs} " +
                $"cudaSignalMs={frame.GpuCudaSignalMs}");
        }

        /// <summary>
        /// Converts Stopwatch ticks to whole milliseconds, truncating. With a 10,000,000 Hz
        /// frequency, a delta of 25,000 ticks gives 25,000,000 / 10,000,000 = 2 ms. Multiplying
        /// before dividing keeps sub-second precision, and zero or negative deltas return 0.
        /// </summary>
        private static int ElapsedMillisecondsSince(long startTimestamp)
        {
            long delta = Stopwatch.GetTimestamp() - startTimestamp;
            if (delta <= 0)
                return 0;
            return (int)(delta * 1000L / Stopwatch.Frequency);
        }

        /// <summary>
        /// Removes any pending rearm delay and its log throttle. It is called on successful
        /// registration, in Initialize and in Dispose.
        /// </summary>
        private void ClearZeroCopyRearmDelay()
        {
            _zeroCopyRearmBlockedUntilUtc = DateTime.MinValue;
            _zeroCopyRearmBlockedReason = "";
            _lastZeroCopyRearmBlockedLogUtc = DateTime.MinValue;
        }

        /// <summary>
        /// Blocks pool creation and recovery for the given time, and can only extend the current
        /// block. If a block already runs until 500 ms from now, a new 200 ms request is ignored,
        /// while a 900 ms request replaces it together with its reason. Zero or negative delays do
        /// nothing.
        /// </summary>
        public void DelayZeroCopyRearm(TimeSpan delay, string reason)
        {
            if (delay <= TimeSpan.Zero)
                return;

            DateTime blockedUntil = DateTime.UtcNow + delay;
            if (blockedUntil <= _zeroCopyRearmBlockedUntilUtc)
                return;

            _zeroCopyRearmBlockedUntilUtc = blockedUntil;
            _zeroCopyRearmBlockedReason = reason;
            OnLog?.Invoke($"[NVDEC-SDK][REARM] delay scheduled ms={(int)delay.TotalMilliseconds} reason={reason}");
        }

        /// <summary>
        /// Reports whether a rearm delay is still running and how long remains, rounded up, so 0.2
        /// ms left reports 1. An expired delay is cleared here and reported as none. The stored
        /// reason is returned even when the result is false.
        /// </summary>
        public bool TryGetPendingZeroCopyRearmDelay(out int remainingDelayMs, out string reason)
        {
            reason = _zeroCopyRearmBlockedReason;
            remainingDelayMs = 0;
            if (_zeroCopyRearmBlockedUntilUtc == DateTime.MinValue)
                return false;

            TimeSpan remaining = _zeroCopyRearmBlockedUntilUtc - DateTime.UtcNow;
            if (remaining <= TimeSpan.Zero)
            {
                ClearZeroCopyRearmDelay();
                return false;
            }

            remainingDelayMs = (int)Math.Ceiling(remaining.TotalMilliseconds);
            return true;
        }

        /// <summary>
        /// Gate used before pool creation, device setup and recovery. It fills summary with text
        /// such as "rearm_delayed:120ms" for the recovery caller and logs at most once per 250 ms
        /// cooldown.
        /// </summary>
        private bool ShouldDelayZeroCopyRearm(string stage, out string summary)
        {
            summary = string.Empty;
            if (!TryGetPendingZeroCopyRearmDelay(out int remainingDelayMs, out string reason))
                return false;

            summary = $"rearm_delayed:{remainingDelayMs}ms";
            DateTime now = DateTime.UtcNow;
            if ((now - _lastZeroCopyRearmBlockedLogUtc) >= ZeroCopyRearmBlockedLogCooldown)
            {
                _lastZeroCopyRearmBlockedLogUtc = now;
                OnLog?.Invoke($"[NVDEC-SDK][REARM] stage={stage} delayed remainingMs={remainingDelayMs} reason={reason}");
            }

            return true;
        }

        /// <summary>
        /// Runs when a GPU frame is disposed and hands both plane mutexes back to the CUDA side
        /// with key 0. If the renderer does not already hold them, it first takes both with key 1
        /// and no wait, so ReleaseSync acts on held mutexes. Frames lacking either mutex are
        /// skipped. Failures are logged rather than thrown, and the elapsed time is stored on the
        /// frame either way.
        /// </summary>
        private void ReleasePlaneKeyedMutexOwnership(DecodedVideoFrame frame)
        {
            if (frame.PlaneYKeyedMutex == null || frame.PlaneUVKeyedMutex == null)
                return;

            bool acquired = false;
            long releaseStartTimestamp = Stopwatch.GetTimestamp();
            try
            {
                if (!frame.PlaneKeyedMutexOwnedByRenderer)
                {
                    // A zero timeout makes a mutex still held by the other side fail at once
                    // instead of blocking the dispose.
                    if (!frame.PlaneYKeyedMutex.TryAcquireSync(PlaneD3dOwnerKey, 0))
                        throw new TimeoutException("Plane Y keyed mutex not acquired.");
                    try
                    {
                        if (!frame.PlaneUVKeyedMutex.TryAcquireSync(PlaneD3dOwnerKey, 0))
                            throw new TimeoutException("Plane UV keyed mutex not acquired.");
                    }
                    catch
                    {
                        // If UV cannot be taken, Y is handed back so the pair is not left
                        // half-acquired, and the timeout then reaches the outer catch.
                        try { frame.PlaneYKeyedMutex.ReleaseSync(PlaneCudaOwnerKey); } catch { }
                        throw;
                    }

                    acquired = true;
                    // Marks the frame as renderer-owned so the release below treats both entry
                    // paths the same way.
                    frame.PlaneKeyedMutexOwnedByRenderer = true;
                }

                // UV is released before Y, the reverse of the acquisition order.
                frame.PlaneUVKeyedMutex.ReleaseSync(PlaneCudaOwnerKey);
                frame.PlaneYKeyedMutex.ReleaseSync(PlaneCudaOwnerKey);
                frame.PlaneKeyedReleaseMs = ElapsedMillisecondsSince(releaseStartTimestamp);
            }
            catch (Exception ex)
            {
                frame.PlaneKeyedReleaseMs = ElapsedMillisecondsSince(releaseStartTimestamp);
                OnLog?.Invoke($"[NVDEC-SDK] Plane keyed mutex release failed: {ex.Message}");
            }
            finally
            {
                // Restores only the flag this method set. When the renderer held the mutexes on
                // entry, the flag stays true after the release.
                if (acquired)
                    frame.PlaneKeyedMutexOwnedByRenderer = false;
            }
        }

        /// <summary>
        /// Stops DecodePacket from submitting or raising frames and records that zero-copy recovery
        /// is wanted. A second call while already suspended is ignored, so the first reason is the
        /// one logged.
        /// </summary>
        public void SuspendDecodeForRecovery(string reason)
        {
            if (_decodeSuspendedForRecovery)
                return;

            _decodeSuspendedForRecovery = true;
            _zeroCopyRecoveryRequested = true;
            OnLog?.Invoke($"[NVDEC-SDK] Suspending decode output for recovery ({reason})");
            EmitDiagnosticSnapshot("decode_suspended", $"reason={reason}");
        }

        /// <summary>
        /// Same suspension as SuspendDecodeForRecovery, but it leaves no recovery request pending.
        /// </summary>
        public void SuspendDecodeForResizeHazard(string reason)
        {
            if (_decodeSuspendedForRecovery)
                return;

            _decodeSuspendedForRecovery = true;
            _zeroCopyRecoveryRequested = false;
            OnLog?.Invoke($"[NVDEC-SDK] Suspending decode output for resize hazard ({reason})");
            EmitDiagnosticSnapshot("decode_resize_suspended", $"reason={reason}");
        }

        /// <summary>
        /// Clears the suspension, both failure streaks and the recovery request; does nothing if
        /// decoding is not suspended.
        /// </summary>
        public void ResumeDecodeAfterSuspend(string reason)
        {
            if (!_decodeSuspendedForRecovery)
                return;

            _decodeSuspendedForRecovery = false;
            _zeroCopyRecoveryRequested = false;
            ResetGpuErrorTracking();
            OnLog?.Invoke($"[NVDEC-SDK] Resuming decode output after suspend ({reason})");
            EmitDiagnosticSnapshot("decode_resumed", $"reason={reason}");
        }

        /// <summary>
        /// Returns the native decoder's debug text, or a placeholder when there is no handle or the
        /// text is blank.
        /// </summary>
        private string GetNativeDebugState()
        {
            if (_handle == IntPtr.Zero)
                return "native=handle:null";

            string state = NvdecWrapperApi.GetDebugStateString(_handle);
            return !string.IsNullOrWhiteSpace(state) ? state : "native=empty";
        }

        /// <summary>
        /// One-line summary of a texture's pointer and description. If reading the description
        /// throws, the pointer is still reported along with the error.
        /// </summary>
        private static string DescribeTexture(ID3D11Texture2D texture)
        {
            if (texture == null)
                return "null";

            try
            {
                var desc = texture.Description;
                return $"0x{texture.NativePointer.ToInt64():X}:{desc.Width}x{desc.Height}," +
                    $"fmt={desc.Format},bind={desc.BindFlags},usage={desc.Usage},cpu={desc.CPUAccessFlags}," +
                    $"misc={desc.MiscFlags},array={desc.ArraySize},mips={desc.MipLevels},sample={desc.SampleDescription.Count}/{desc.SampleDescription.Quality}";
            }
            catch (Exception ex)
            {
                return $"0x{texture.NativePointer.ToInt64():X}:desc_failed={ex.Message}";
            }
        }

        /// <summary>
        /// Finds the adapter behind the device through DXGI for diagnostics. Dedicated video memory
        /// is converted from bytes to MiB, so 8,589,934,592 bytes gives 8192. Trailing NUL
        /// characters are trimmed from the adapter name.
        /// </summary>
        private static string DescribeDevice(ID3D11Device device)
        {
            if (device == null)
                return "device=null";

            try
            {
                using var dxgiDevice = device.QueryInterface<IDXGIDevice>();
                using var adapter = dxgiDevice.GetAdapter();
                var adapterDesc = adapter.Description;
                string adapterName = (adapterDesc.Description ?? string.Empty).TrimEnd('\0');
                var vramMb = adapterDesc.DedicatedVideoMemory / (1024u * 1024u);

                return $"adapter={adapterName}," +
                    $"vendor=0x{adapterDesc.VendorId:X4},device=0x{adapterDesc.DeviceId:X4}," +
                    $"vramMB={vramMb},feature={device.FeatureLevel}";
            }
            catch (Exception ex)
            {
                return $"device=0x{device.NativePointer.ToInt64():X},feature={device.FeatureLevel},adapter_lookup_failed={ex.Message}";
            }
        }

        /// <summary>
        /// Slot numbers out of range fall back to slot 0 instead of throwing.
        /// </summary>
        private string DescribeOutputResources(int slotIndex = 0)
        {
            if (slotIndex < 0 || slotIndex >= GpuSlotCount)
                slotIndex = 0;

            if (IsPlaneTextureMode)
            {
                return $"slot={slotIndex}," +
                    $"y={DescribeTexture(_planeYTextures?[slotIndex])},uv={DescribeTexture(_planeUvTextures?[slotIndex])}";
            }

            return $"slot={slotIndex},nv12={DescribeTexture(_gpuTextures?[slotIndex])}";
        }

        /// <summary>
        /// Builds one diagnostic line with mode, sizes, device, slot resources and native state.
        /// OnLog is copied to a local so the null check and the call use the same delegate.
        /// </summary>
        private void EmitDiagnosticSnapshot(string stage, string detail = null, int slotIndex = 0)
        {
            if (!EmitNvdecDiagnosticSnapshots)
                return;

            var log = OnLog;
            if (log == null)
                return;

            log($"[NVDEC-SDK][DIAG] stage={stage} mode={GetGpuOutputModeLabel(_gpuOutputMode)} " +
                $"target={_gpuTexWidth}x{_gpuTexHeight} visible={_gpuVisibleLeft},{_gpuVisibleTop}+{_gpuVisibleWidth}x{_gpuVisibleHeight} " +
                $"requested={_requestedDisplayWidth}x{_requestedDisplayHeight} useGpu={_useGpuOutput} planeMode={_gpuPlaneMode} " +
                $"fallback={_fallbackReason} detail={detail ?? "-"} " +
                $"device=({DescribeDevice(_d3d11Device)}) resources=({DescribeOutputResources(slotIndex)}) " +
                $"native=({GetNativeDebugState()})");
        }

        /// <summary>
        /// Asks the native decoder for its current format. It succeeds only when the call returns
        /// Success and both coded dimensions are non-zero, so a format reported with zero size
        /// counts as unavailable.
        /// </summary>
        private bool TryGetNativeVideoFormat(out NvdecWrapperApi.NvdecVideoFormatInfo formatInfo)
        {
            formatInfo = default;
            if (_handle == IntPtr.Zero)
                return false;

            var result = NvdecWrapperApi.Nvdec_GetVideoFormatInfo(_handle, out formatInfo);
            return result == NvdecWrapperApi.NvdecResult.Success
                && formatInfo.codedWidth > 0
                && formatInfo.codedHeight > 0;
        }

        /// <summary>
        /// Builds or rebuilds the plane texture pool to match the native coded size. It returns
        /// early without a device or handle, during a rearm delay, while the native format is
        /// unknown, or when size and visible rectangle are unchanged and a pool exists. Otherwise
        /// it releases the old pool, records the new geometry and tries plane registration. If both
        /// flag variants fail, GPU output is disabled for the session and a failover request is
        /// logged.
        /// </summary>
        private void EnsureGpuTexturePoolFromNativeFormat()
        {
            if (_d3d11Device == null || _handle == IntPtr.Zero)
                return;

            if (ShouldDelayZeroCopyRearm("ensure_pool", out string _))
                return;

            if (!TryGetNativeVideoFormat(out var formatInfo))
            {
                OnLog?.Invoke("[NVDEC-SDK] Waiting for native coded/display format before enabling plane zero-copy...");
                return;
            }

            int codedWidth = (int)formatInfo.codedWidth;
            int codedHeight = (int)formatInfo.codedHeight;
            int visibleLeft = (int)formatInfo.displayLeft;
            int visibleTop = (int)formatInfo.displayTop;
            // A display size of 0 makes the whole coded area visible. Otherwise, coded 1920x1088
            // with display 1920x1080 produces 1920x1088 textures with a 1920x1080 visible area.
            int visibleWidth = formatInfo.displayWidth > 0 ? (int)formatInfo.displayWidth : codedWidth;
            int visibleHeight = formatInfo.displayHeight > 0 ? (int)formatInfo.displayHeight : codedHeight;

            if (_gpuTexWidth == codedWidth
                && _gpuTexHeight == codedHeight
                && _gpuVisibleLeft == visibleLeft
                && _gpuVisibleTop == visibleTop
                && _gpuVisibleWidth == visibleWidth
                && _gpuVisibleHeight == visibleHeight
                && (_gpuTextures != null || _planeYTextures != null))
                return;

            // The geometry is assigned after this release because ReleaseGpuOutputResources zeroes
            // these fields.
            ReleaseGpuOutputResources();
            ResetGpuErrorTracking();

            _gpuTexWidth = codedWidth;
            _gpuTexHeight = codedHeight;
            _gpuVisibleLeft = visibleLeft;
            _gpuVisibleTop = visibleTop;
            _gpuVisibleWidth = visibleWidth;
            _gpuVisibleHeight = visibleHeight;

            EmitDiagnosticSnapshot(
                "ensure_gpu_texture_pool_begin",
                $"coded={codedWidth}x{codedHeight} visible={visibleLeft},{visibleTop}+{visibleWidth}x{visibleHeight}");
            
            if (AttemptPlaneGpuOutput(codedWidth, codedHeight))
                return;

            GpuOutputMode failedMode = _gpuOutputMode;
            // Permanent disable plus a pending recovery request makes DecodePacket withhold CPU
            // frames rather than switch to them.
            _gpuOutputPermanentlyDisabled = true;
            _zeroCopyRecoveryRequested = true;
            _fallbackReason = "gpu_output_registration_failed";
            ReleaseGpuOutputResources();
            ResetGpuErrorTracking();
            OnLog?.Invoke($"[NVDEC-SDK][RECOVERY-REQUEST] mode={GetGpuOutputModeLabel(failedMode)} " +
                $"width={codedWidth} height={codedHeight} reason=plane_registration_failed");
            EmitDiagnosticSnapshot("failover_required", $"reason=gpu_output_registration_failed size={codedWidth}x{codedHeight}");
            OnLog?.Invoke("[NVDEC-SDK] Plane GPU zero-copy registration failed, requesting D3D11VA/software failover");
        }

        /// <summary>
        /// Tears down every GPU output resource. It unregisters the textures from the native
        /// decoder first, then disposes views and mutexes before the textures they were made from.
        /// It also resets the mode and every geometry field to zero, but leaves the
        /// permanent-disable flag and fallback reason alone. Errors from individual disposals are
        /// swallowed so the rest still run.
        /// </summary>
        private void ReleaseGpuOutputResources()
        {
            if (_handle != IntPtr.Zero)
            {
                try { NvdecWrapperApi.Nvdec_UnregisterD3D11Textures(_handle); } catch { }
            }

            if (_gpuTextures != null)
            {
                foreach (var tex in _gpuTextures) { try { tex?.Dispose(); } catch { } }
                _gpuTextures = null;
            }

            if (_planeYSrvs != null)
            {
                foreach (var srv in _planeYSrvs) { try { srv?.Dispose(); } catch { } }
                _planeYSrvs = null;
            }
            if (_planeYKeyedMutexes != null)
            {
                foreach (var mtx in _planeYKeyedMutexes) { try { mtx?.Dispose(); } catch { } }
                _planeYKeyedMutexes = null;
            }
            if (_planeUvSrvs != null)
            {
                foreach (var srv in _planeUvSrvs) { try { srv?.Dispose(); } catch { } }
                _planeUvSrvs = null;
            }
            if (_planeUvKeyedMutexes != null)
            {
                foreach (var mtx in _planeUvKeyedMutexes) { try { mtx?.Dispose(); } catch { } }
                _planeUvKeyedMutexes = null;
            }
            if (_planeYTextures != null)
            {
                foreach (var tex in _planeYTextures) { try { tex?.Dispose(); } catch { } }
                _planeYTextures = null;
            }
            if (_planeUvTextures != null)
            {
                foreach (var tex in _planeUvTextures) { try { tex?.Dispose(); } catch { } }
                _planeUvTextures = null;
            }
            _useGpuOutput = false;
            _gpuPlaneMode = false;
            _gpuOutputMode = GpuOutputMode.None;
            _gpuTexWidth = 0;
            _gpuTexHeight = 0;
            _gpuVisibleLeft = 0;
            _gpuVisibleTop = 0;
            _gpuVisibleWidth = 0;
            _gpuVisibleHeight = 0;
        }

        /// <summary>
        /// Frees only the plane arrays left by a registration attempt. Unlike
        /// ReleaseGpuOutputResources, it keeps mode, geometry and the single-texture array, and
        /// unregisters natively only when asked to.
        /// </summary>
        private void ReleasePlaneOutputAttemptResources(bool unregisterNative = false)
        {
            if (unregisterNative && _handle != IntPtr.Zero)
            {
                try { NvdecWrapperApi.Nvdec_UnregisterD3D11Textures(_handle); } catch { }
            }

            if (_planeYSrvs != null)
            {
                foreach (var srv in _planeYSrvs) { try { srv?.Dispose(); } catch { } }
                _planeYSrvs = null;
            }
            if (_planeUvSrvs != null)
            {
                foreach (var srv in _planeUvSrvs) { try { srv?.Dispose(); } catch { } }
                _planeUvSrvs = null;
            }
            if (_planeYKeyedMutexes != null)
            {
                foreach (var mtx in _planeYKeyedMutexes) { try { mtx?.Dispose(); } catch { } }
                _planeYKeyedMutexes = null;
            }
            if (_planeUvKeyedMutexes != null)
            {
                foreach (var mtx in _planeUvKeyedMutexes) { try { mtx?.Dispose(); } catch { } }
                _planeUvKeyedMutexes = null;
            }
            if (_planeYTextures != null)
            {
                foreach (var tex in _planeYTextures) { try { tex?.Dispose(); } catch { } }
                _planeYTextures = null;
            }
            if (_planeUvTextures != null)
            {
                foreach (var tex in _planeUvTextures) { try { tex?.Dispose(); } catch { } }
                _planeUvTextures = null;
            }
        }

        // ★ D3D11 디바이스 설정 및 텍스처 풀 제작
        public void SetD3D11Device(ID3D11Device device, int width, int height)
        {
            // Stores the device and requested size and lifts any suspension before any native
            // call. While no handle exists, nothing more happens here.
            _d3d11Device = device;
            _requestedDisplayWidth = width;
            _requestedDisplayHeight = height;
            _decodeSuspendedForRecovery = false;
            if (_handle != IntPtr.Zero)
            {
                var res = NvdecWrapperApi.Nvdec_SetD3D11Device(_handle, device.NativePointer);
                if (res != NvdecWrapperApi.NvdecResult.Success)
                {
                    // A failed hand-off moves the session to CPU output for good and raises a
                    // recovery request, which makes DecodePacket withhold CPU frames.
                    var priorMode = _gpuOutputMode;
                    _useGpuOutput = false;
                    _gpuOutputMode = GpuOutputMode.CpuFallback;
                    _gpuOutputPermanentlyDisabled = true;
                    _zeroCopyRecoveryRequested = true;
                    _fallbackReason = $"SetDev: {res}";
                    OnLog?.Invoke($"[NVDEC-SDK] Nvdec_SetD3D11Device failed: {res} ({NvdecWrapperApi.GetLastErrorString(_handle)})");
                    OnLog?.Invoke($"[NVDEC-SDK][RECOVERY-REQUEST] mode={GetGpuOutputModeLabel(priorMode)} " +
                        $"width={width} height={height} reason=set_device_failed");
                    EmitDiagnosticSnapshot("set_device_failed", $"target={width}x{height} result={res}");
                }
                else
                {
                    OnLog?.Invoke($"[NVDEC-SDK] SetD3D11Device OK. Target={width}x{height}");
                    EmitDiagnosticSnapshot("set_device_ok", $"target={width}x{height}");

                    // Any existing pool is released first, even when the new size below is zero,
                    // since it may have been created on a different device.
                    if (_gpuTextures != null || _planeYTextures != null || _useGpuOutput)
                    {
                        ReleaseGpuOutputResources();
                    }

                    // The size passed in is only checked for being positive; the pool itself is
                    // sized from the native format.
                    if (width <= 0 || height <= 0)
                    {
                        OnLog?.Invoke("[NVDEC-SDK] Waiting for server resolution to enable GPU zero-copy...");
                        return;
                    }

                    if (!_allowGpuOutput)
                    {
                        _gpuOutputPermanentlyDisabled = true;
                        _gpuOutputMode = GpuOutputMode.CpuFallback;
                        _fallbackReason = "gpu_output_disabled_by_selection";
                        OnLog?.Invoke("[NVDEC-SDK] GPU zero-copy disabled by decoder selection; staying on CPU NV12");
                        EmitDiagnosticSnapshot("gpu_output_disabled", $"target={width}x{height}");
                        return;
                    }

                    if (_gpuOutputPermanentlyDisabled)
                    {
                        OnLog?.Invoke("[NVDEC-SDK] GPU zero-copy disabled for this decoder session; staying on CPU NV12");
                        return;
                    }

                    if (ShouldDelayZeroCopyRearm("set_device", out string _))
                    {
                        OnLog?.Invoke($"[NVDEC-SDK] Delaying zero-copy rearm after SetD3D11Device. Target={width}x{height}");
                        return;
                    }

                    // This may still do nothing if the native format is not known yet;
                    // DecodePacket retries after each packet while GPU output is inactive.
                    EnsureGpuTexturePoolFromNativeFormat();
                }
            }
        }

        /// <summary>
        /// Tries plane registration first with no misc flags, then with the Shared flag. The first
        /// attempt that registers every slot is kept.
        /// </summary>
        private bool AttemptPlaneGpuOutput(int width, int height)
        {
            if (_d3d11Device == null || _handle == IntPtr.Zero)
                return false;

            // 1. Shared 없이 기본 플래그(0)로 할당
            if (AttemptPlaneGpuOutputInternal(width, height, ResourceOptionFlags.None))
                return true;

            // 2. 실패 시 D3D11_RESOURCE_MISC_SHARED 플래그로 재시도
            OnLog?.Invoke("[NVDEC-SDK] Plane registration (None) failed, retrying with Shared flag...");
            if (AttemptPlaneGpuOutputInternal(width, height, ResourceOptionFlags.Shared))
                return true;

            return false;
        }

        private bool AttemptPlaneGpuOutputInternal(int width, int height, Vortice.Direct3D11.ResourceOptionFlags miscFlags)
        {
            // Rejects sizes where the half-size UV plane would be empty; a width of 1 gives 1 / 2
            // = 0.
            if (width <= 0 || height <= 0 || (width / 2) <= 0 || (height / 2) <= 0)
            {
                _fallbackReason = $"RegPlaneInvalidSize({miscFlags}): {width}x{height}";
                OnLog?.Invoke($"[NVDEC-SDK] Skipping plane registration with invalid size: {width}x{height} ({miscFlags})");
                EmitDiagnosticSnapshot(
                    "plane_registration_invalid_size",
                    $"misc={miscFlags} size={width}x{height}");
                return false;
            }

            // Clears leftovers from a previous attempt, such as the failed no-flag try before the
            // Shared retry.
            ReleasePlaneOutputAttemptResources();

            _planeYTextures = new ID3D11Texture2D[GpuSlotCount];
            _planeUvTextures = new ID3D11Texture2D[GpuSlotCount];
            _planeYSrvs = new ID3D11ShaderResourceView[GpuSlotCount];
            _planeUvSrvs = new ID3D11ShaderResourceView[GpuSlotCount];
            _planeYKeyedMutexes = new IDXGIKeyedMutex[GpuSlotCount];
            _planeUvKeyedMutexes = new IDXGIKeyedMutex[GpuSlotCount];

            var descY = new Texture2DDescription
            {
                Width = (uint)width,
                Height = (uint)height,
                MipLevels = 1,
                ArraySize = 1,
                Format = Vortice.DXGI.Format.R8_UNorm,
                SampleDescription = { Count = 1, Quality = 0 },
                Usage = ResourceUsage.Default,
                BindFlags = BindFlags.ShaderResource | BindFlags.RenderTarget,
                CPUAccessFlags = CpuAccessFlags.None,
                MiscFlags = miscFlags
            };

            // The UV plane is half width and half height with two channels, matching NV12 4:2:0
            // chroma. An odd width such as 1921 rounds down to 960.
            var descUV = new Texture2DDescription
            {
                Width = (uint)(width / 2),
                Height = (uint)(height / 2),
                MipLevels = 1,
                ArraySize = 1,
                Format = Vortice.DXGI.Format.R8G8_UNorm,
                SampleDescription = { Count = 1, Quality = 0 },
                Usage = ResourceUsage.Default,
                BindFlags = BindFlags.ShaderResource | BindFlags.RenderTarget,
                CPUAccessFlags = CpuAccessFlags.None,
                MiscFlags = miscFlags
            };

            bool success = true;
            try
            {
                // Each slot is created and registered in turn. The first failed registration stops
                // the loop, and an exception from texture or view creation lands in the catch
                // below.
                for (int i = 0; i < GpuSlotCount; i++)
                {
                    _planeYTextures[i] = _d3d11Device.CreateTexture2D(descY);
                    _planeUvTextures[i] = _d3d11Device.CreateTexture2D(descUV);
                    _planeYSrvs[i] = _d3d11Device.CreateShaderResourceView(_planeYTextures[i], null);
                    _planeUvSrvs[i] = _d3d11Device.CreateShaderResourceView(_planeUvTextures[i], null);
                    if (miscFlags.HasFlag(ResourceOptionFlags.SharedKeyedMutex))
                    {
                        _planeYKeyedMutexes[i] = _planeYTextures[i].QueryInterface<IDXGIKeyedMutex>();
                        _planeUvKeyedMutexes[i] = _planeUvTextures[i].QueryInterface<IDXGIKeyedMutex>();
                    }

                    // Registering with index i ties this texture pair to the slot number later
                    // returned by Nvdec_GetFrameGpu.
                    var registerResult = NvdecWrapperApi.Nvdec_RegisterD3D11PlaneTextures(
                        _handle,
                        i,
                        _planeYTextures[i].NativePointer,
                        _planeUvTextures[i].NativePointer,
                        miscFlags.HasFlag(ResourceOptionFlags.SharedKeyedMutex) ? NvdecWrapperApi.NvdecPlaneRegistrationFlags.RequireKeyedMutex : NvdecWrapperApi.NvdecPlaneRegistrationFlags.None);
                    if (registerResult != NvdecWrapperApi.NvdecResult.Success)
                    {
                        success = false;
                        _fallbackReason = $"RegPlaneFail({miscFlags}): {registerResult}";
                        OnLog?.Invoke($"[NVDEC-SDK] Nvdec_RegisterD3D11PlaneTextures({i}, {miscFlags}) failed: {registerResult} ({NvdecWrapperApi.GetLastErrorString(_handle)})");
                        EmitDiagnosticSnapshot(
                            "plane_registration_failed",
                            $"slot={i} misc={miscFlags} result={registerResult}",
                            i);
                        break;
                    }
                }
            }
            catch (Exception ex)
            {
                success = false;
                _fallbackReason = $"RegPlaneException({miscFlags}): {ex.GetType().Name}";
                OnLog?.Invoke($"[NVDEC-SDK] Plane registration exception ({miscFlags}): {ex.Message}");
                EmitDiagnosticSnapshot(
                    "plane_registration_exception",
                    $"misc={miscFlags} ex={ex.GetType().Name}:{ex.Message}");
            }

            if (success)
            {
                _useGpuOutput = true;
                _gpuPlaneMode = true;
                // Only the exact Shared flag value is labelled shared; any other flags, including
                // a keyed-mutex variant, report the plain plane mode.
                _gpuOutputMode = miscFlags == ResourceOptionFlags.Shared ? GpuOutputMode.PlaneTexturesShared : GpuOutputMode.PlaneTextures;
                _gpuOutputPermanentlyDisabled = false;
                _fallbackReason = "";
                ClearZeroCopyRearmDelay();
                ResetGpuErrorTracking();
                OnLog?.Invoke($"[NVDEC-SDK] GPU zero-copy enabled (planes, {miscFlags}): {width}x{height}, slots={GpuSlotCount}");
                EmitDiagnosticSnapshot("plane_enabled", $"misc={miscFlags}");
                return true;
            }
            else
            {
                // On failure, everything this attempt created is freed and native registrations of
                // earlier slots are undone, so no partial pool is left.
                ReleasePlaneOutputAttemptResources(unregisterNative: true);
                return false;
            }
        }
        
        /// <summary>
        /// Single NV12-texture counterpart of AttemptPlaneGpuOutput, using the same order: no flags
        /// first, then Shared.
        /// </summary>
        private bool AttemptSingleTextureGpuOutput(int width, int height)
        {
            if (_d3d11Device == null || _handle == IntPtr.Zero) return false;

            // 1차 시도 : 원본
            if (AttemptSingleTextureGpuOutputInternal(width, height, ResourceOptionFlags.None))
                return true;

            // 2차 시도 : MiscFlags Shared
            OnLog?.Invoke("[NVDEC-SDK] Single texture registration (None) failed, retrying with Shared flag...");
            if (AttemptSingleTextureGpuOutputInternal(width, height, ResourceOptionFlags.Shared))
                return true;

            return false;
        }

        /// <summary>
        /// Creates one NV12 texture per slot and registers each one natively. Textures left from an
        /// earlier attempt are disposed before the new array is made.
        /// </summary>
        private bool AttemptSingleTextureGpuOutputInternal(int width, int height, Vortice.Direct3D11.ResourceOptionFlags miscFlags)
        {
            if (_gpuTextures != null)
            {
                foreach (var tex in _gpuTextures) { try { tex?.Dispose(); } catch { } }
            }
            _gpuTextures = new ID3D11Texture2D[GpuSlotCount];

            var texDesc = new Texture2DDescription
            {
                Width = (uint)width,
                Height = (uint)height,
                MipLevels = 1,
                ArraySize = 1,
                Format = Vortice.DXGI.Format.NV12,
                SampleDescription = { Count = 1, Quality = 0 },
                Usage = ResourceUsage.Default,
                BindFlags = BindFlags.ShaderResource | BindFlags.RenderTarget,
                CPUAccessFlags = CpuAccessFlags.None,
                MiscFlags = miscFlags
            };

            bool success = true;
            for (int i = 0; i < GpuSlotCount; i++)
            {
                _gpuTextures[i] = _d3d11Device.CreateTexture2D(texDesc);
                var res = NvdecWrapperApi.Nvdec_RegisterD3D11Texture(
                    _handle,
                    i,
                    _gpuTextures[i].NativePointer);
                if (res != NvdecWrapperApi.NvdecResult.Success)
                {
                    success = false;
                    _fallbackReason = $"RegTexFail({miscFlags}): {res}";
                    OnLog?.Invoke($"[NVDEC-SDK] Nvdec_RegisterD3D11Texture({i}, {miscFlags}) failed: {res} ({NvdecWrapperApi.GetLastErrorString(_handle)})");
                    EmitDiagnosticSnapshot(
                        "single_registration_failed",
                        $"slot={i} misc={miscFlags} result={res}",
                        i);
                    break;
                }
            }

            if (success)
            {
                _useGpuOutput = true;
                _gpuPlaneMode = false;
                _gpuOutputMode = miscFlags == ResourceOptionFlags.Shared ? GpuOutputMode.SingleTextureShared : GpuOutputMode.SingleTexture;
                _gpuOutputPermanentlyDisabled = false;
                _fallbackReason = "";
                ClearZeroCopyRearmDelay();
                ResetGpuErrorTracking();
                OnLog?.Invoke($"[NVDEC-SDK] GPU zero-copy enabled (single texture, {miscFlags}): {width}x{height}, slots={GpuSlotCount}");
                EmitDiagnosticSnapshot("single_enabled", $"misc={miscFlags}");
                return true;
            }
            else
            {
                // A failed slot undoes every registration made so far and disposes every texture
                // created.
                try { NvdecWrapperApi.Nvdec_UnregisterD3D11Textures(_handle); } catch { }
                if (_gpuTextures != null)
                {
                    foreach (var tex in _gpuTextures) { try { tex?.Dispose(); } catch { } }
                }
                _gpuTextures = null;
                return false;
            }
        }

        /// <summary>
        /// Rebuilds the plane pool at the last known size. It runs only with a handle, a device,
        /// active GPU output and known dimensions, outside any rearm delay, and at least 350 ms
        /// after the previous attempt. On success the geometry saved beforehand is restored,
        /// because the release zeroes it and the plane attempt does not set it. On failure GPU
        /// output is disabled for the session and the summary reports that failover is required.
        /// </summary>
        public bool TryRecoverZeroCopyOutput(out string recoverySummary)
        {
            recoverySummary = "no_change";
            if (_handle == IntPtr.Zero || _d3d11Device == null)
            {
                recoverySummary = "decoder_not_ready";
                return false;
            }

            if (!_useGpuOutput)
            {
                recoverySummary = "gpu_output_already_disabled";
                return false;
            }

            if (_gpuTexWidth <= 0 || _gpuTexHeight <= 0)
            {
                recoverySummary = "missing_output_dimensions";
                return false;
            }

            // A pending rearm delay keeps the request flagged, so recovery can be tried again once
            // the delay ends.
            if (ShouldDelayZeroCopyRearm("recover", out recoverySummary))
            {
                _zeroCopyRecoveryRequested = true;
                return false;
            }

            DateTime now = DateTime.UtcNow;
            if (_lastZeroCopyRecoveryAttemptUtc != DateTime.MinValue
                && (now - _lastZeroCopyRecoveryAttemptUtc) < ZeroCopyRecoveryDebounce)
            {
                recoverySummary = "recovery_debounced";
                OnLog?.Invoke($"[NVDEC-SDK][RECOVERY] debounce skip ({(int)(now - _lastZeroCopyRecoveryAttemptUtc).TotalMilliseconds}ms)");
                return false;
            }

            _zeroCopyRecoveryRequested = false;
            // The attempt time is recorded before trying, so a failed attempt also starts the
            // debounce window.
            _lastZeroCopyRecoveryAttemptUtc = now;

            // Read before the release and rebuild, and used as the reason in the logs and in the
            // fallback text.
            string lastError = NvdecWrapperApi.GetLastErrorString(_handle);
            GpuOutputMode priorMode = _gpuOutputMode;
            int width = _gpuTexWidth;
            int height = _gpuTexHeight;
            int visibleLeft = _gpuVisibleLeft;
            int visibleTop = _gpuVisibleTop;
            int visibleWidth = _gpuVisibleWidth;
            int visibleHeight = _gpuVisibleHeight;

            EmitDiagnosticSnapshot("recovery_begin", $"from={GetGpuOutputModeLabel(priorMode)} lastError={lastError}");
            ReleaseGpuOutputResources();

            if (AttemptPlaneGpuOutput(width, height))
            {
                _gpuTexWidth = width;
                _gpuTexHeight = height;
                _gpuVisibleLeft = visibleLeft;
                _gpuVisibleTop = visibleTop;
                _gpuVisibleWidth = visibleWidth;
                _gpuVisibleHeight = visibleHeight;
                recoverySummary = $"retry_plane_mode {GetGpuOutputModeLabel(priorMode)} -> {GetGpuOutputModeLabel(_gpuOutputMode)}";
                OnLog?.Invoke($"[NVDEC-SDK][RECOVERY] {recoverySummary} reason={lastError}");
                return true;
            }

            _gpuOutputPermanentlyDisabled = true;
            ReleaseGpuOutputResources();
            ResetGpuErrorTracking();
            _fallbackReason = $"gpu_zero_copy_disabled:{lastError}";
            recoverySummary = $"failover_required {GetGpuOutputModeLabel(priorMode)} -> D3D11VA";
            OnLog?.Invoke($"[NVDEC-SDK][RECOVERY] {recoverySummary} reason={lastError}");
            EmitDiagnosticSnapshot("failover_required", $"reason={lastError}");
            return false;
        }

        /// <summary>
        /// Turns GPU output off and sets the mode to CPU NV12. The permanent flag is OR-ed in, so
        /// an earlier permanent disable is never undone here. It logs only when GPU output was
        /// active on entry.
        /// </summary>
        private void DisableGpuOutputAndFallbackToCpu(string reason, bool permanent = false)
        {
            bool hadGpuOutput = _useGpuOutput;
            _fallbackReason = reason;
            _gpuOutputPermanentlyDisabled |= permanent;
            ReleaseGpuOutputResources();
            _gpuOutputMode = GpuOutputMode.CpuFallback;
            ResetGpuErrorTracking();
            if (hadGpuOutput)
            {
                OnLog?.Invoke($"[NVDEC-SDK] Disabling GPU zero-copy and falling back to CPU NV12 (reason: {reason})");
                EmitDiagnosticSnapshot("cpu_fallback", $"reason={reason} permanent={permanent}");
            }
        }

        /// <summary>
        /// A null array becomes length 0, which DecodePacket treats as nothing to do and answers
        /// with true.
        /// </summary>
        public bool DecodeFrame(byte[] data, long captureUnixUs)
        {
            return DecodePacket(data, data?.Length ?? 0, captureUnixUs);
        }

        /// <summary>
        /// Resets every mode and recovery flag, checks Nvdec_IsAvailable, and creates the native
        /// decoder with codec id 2 for "hevc" and 1 for anything else. If either step fails it
        /// returns false and leaves the handle unusable for decoding.
        /// </summary>
        public bool Initialize()
        {
            _isDisposed = false;
            _gpuOutputMode = GpuOutputMode.None;
            _gpuOutputPermanentlyDisabled = false;
            _zeroCopyRecoveryRequested = false;
            _decodeSuspendedForRecovery = false;
            ClearZeroCopyRearmDelay();
            ResetGpuErrorTracking();

            if (NvdecWrapperApi.Nvdec_IsAvailable() == 0) {
                OnLog?.Invoke("[NVDEC-SDK] NvdecWrapper dependencies not available (nvcuda.dll/nvcuvid.dll)");
                return false;
            }

            var res = NvdecWrapperApi.Nvdec_Create(_codecName == "hevc" ? 2 : 1, out _handle);
            if (res != NvdecWrapperApi.NvdecResult.Success || _handle == IntPtr.Zero)
            {
                OnLog?.Invoke($"[NVDEC-SDK] Nvdec_Create failed: {res}");
                return false;
            }

            _codecFullName = _codecName == "hevc" ? "H.265 (HEVC)" : "H.264 (AVC)";
            Console.WriteLine($"[NVDEC-SDK] Initialized: {_codecFullName}");
            return true;
        }

        /// <summary>
        /// Does nothing; frames are already drained after each packet inside DecodePacket.
        /// </summary>
        public void Flush()
        {
        }

        /// <summary>
        /// Submits one packet and raises every frame the native decoder has ready. It returns false
        /// when disposed, without a handle, while suspended, on a native decode error or exception,
        /// or while a failover is pending. It returns true for empty input and whenever submission
        /// succeeded, even if no frame came out. GPU frames are raised while a registered pool is
        /// active; otherwise frames are copied into pooled CPU buffers.
        /// </summary>
        public unsafe bool DecodePacket(byte[] data, int length, long captureUnixUs)
        {
            if (_isDisposed) return false;
            if (data == null || length <= 0) return true;
            if (_handle == IntPtr.Zero) return false;
            if (_decodeSuspendedForRecovery) return false;

            _decodeAttempts++;
            int priorDecodeSuccess = _decodeSuccess;

            try
            {
                // 1. NVDEC 디코딩 요청
                fixed (byte* ptr = data)
                {
                    // The array is pinned only for this call, and only the first length bytes are
                    // passed. Failures are logged only while _decodeAttempts is at most three.
                    var res = NvdecWrapperApi.Nvdec_Decode(_handle, (IntPtr)ptr, (uint)length, (ulong)captureUnixUs);
                    if (res != NvdecWrapperApi.NvdecResult.Success) 
                    {
                        _decodeErrors++;
                        if (_decodeAttempts <= 3)
                            OnLog?.Invoke($"[NVDEC-SDK] Decode failed: {res} ({NvdecWrapperApi.GetLastErrorString(_handle)})");
                        return false;
                    }
                }

                // A suspension set during the native call stops here, before any frame is raised.
                if (_decodeSuspendedForRecovery)
                    return false;

                // Keeps trying to build the pool after each packet until the native format is
                // known, as long as GPU output is allowed and not disabled for good.
                if (_allowGpuOutput && !_gpuOutputPermanentlyDisabled && !_useGpuOutput)
                {
                    EnsureGpuTexturePoolFromNativeFormat();
                }

                // 복구가 이미 요청된 경우 새 CPU 프레임을 렌더러로 보내지 않습니다.
                if (_allowGpuOutput && _gpuOutputPermanentlyDisabled && _zeroCopyRecoveryRequested)
                {
                    // No frames are drained or raised while both flags stay set; the block lasts
                    // until the recovery request is cleared.
                    OnLog?.Invoke("[NVDEC-SDK] Zero-copy path unavailable; withholding CPU NV12 output while pipeline failover is pending");
                    return false;
                }

                // 2. GPU 직결 텍스처 모드인 경우 (SingleTexture OR PlaneTextures)
                if (_useGpuOutput && (_gpuTextures != null || _planeYTextures != null))
                {
                    // Drains every ready GPU frame. Again ends the loop normally; any other
                    // failure or an out-of-range slot counts one error and ends it.
                    while (true)
                    {
                        if (_decodeSuspendedForRecovery)
                            break;

                        var res = NvdecWrapperApi.Nvdec_GetFrameGpu(_handle, out int slotIndex, out var frameInfo);
                        if (res == NvdecWrapperApi.NvdecResult.Again)
                        {
                            break;
                        }

                        if (res != NvdecWrapperApi.NvdecResult.Success)
                        {
                            _decodeErrors++;
                            break;
                        }

                        // The slot bound comes from whichever pool exists, so an out-of-range slot
                        // number is rejected before any array is indexed.
                        int gpuSlotCap = _gpuTextures?.Length ?? _planeYTextures?.Length ?? 0;
                        if (slotIndex < 0 || slotIndex >= gpuSlotCap)
                        {
                            _decodeErrors++;
                            break;
                        }

                        // Visible size falls back to the frame size when the display size is 0,
                        // and coded size falls back to the visible size. For example, width 1920
                        // with display 0 and coded 0 gives 1920 for both.
                        int visibleWidth = (int)(frameInfo.displayWidth > 0 ? frameInfo.displayWidth : frameInfo.width);
                        int visibleHeight = (int)(frameInfo.displayHeight > 0 ? frameInfo.displayHeight : frameInfo.height);
                        int codedWidth = frameInfo.codedWidth > 0 ? (int)frameInfo.codedWidth : visibleWidth;
                        int codedHeight = frameInfo.codedHeight > 0 ? (int)frameInfo.codedHeight : visibleHeight;
                        _width = visibleWidth;
                        _height = visibleHeight;

                        ID3D11Texture2D tex = null; // SingleTexture이 아닌 경우 null
                        ID3D11ShaderResourceView planeYSrv = null;
                        ID3D11ShaderResourceView planeUVSrv = null;
                        IDXGIKeyedMutex planeYMutex = null;
                        IDXGIKeyedMutex planeUvMutex = null;
                        // Plane mode fills the views and mutexes; single mode fills only the NV12
                        // texture.
                        if (_gpuPlaneMode)
                        {
                            planeYSrv = _planeYSrvs?[slotIndex];
                            planeUVSrv = _planeUvSrvs?[slotIndex];
                            planeYMutex = _planeYKeyedMutexes?[slotIndex];
                            planeUvMutex = _planeUvKeyedMutexes?[slotIndex];
                        }
                        else
                        {
                            tex = _gpuTextures?[slotIndex];
                        }

                        // Handle, slot and generation are copied to locals so the dispose callback
                        // releases exactly this slot, even if the decoder's fields change before
                        // the consumer disposes the frame.
                        var nvdecHandle = _handle;
                        int nvdecSlot = slotIndex;
                        ulong nvdecSlotGeneration = frameInfo.gpuGeneration;
                        // OwnsTexture is false because the textures belong to the pool and are
                        // reused by later frames.
                        var frame = new DecodedVideoFrame
                        {
                            Width = visibleWidth,
                            Height = visibleHeight,
                            CodedWidth = codedWidth,
                            CodedHeight = codedHeight,
                            VisibleLeft = (int)frameInfo.displayLeft,
                            VisibleTop = (int)frameInfo.displayTop,
                            VisibleWidth = visibleWidth,
                            VisibleHeight = visibleHeight,
                            Data = null,
                            DataLength = 0,
                            Timestamp = 0,
                            CaptureUnixUs = (long)frameInfo.pts,
                            Texture = tex,
                            PlaneYSRV = planeYSrv,
                            PlaneUVSRV = planeUVSrv,
                            PlaneYKeyedMutex = planeYMutex,
                            PlaneUVKeyedMutex = planeUvMutex,
                            PlaneYTexture = _gpuPlaneMode ? _planeYTextures?[slotIndex] : null,
                            PlaneUVTexture = _gpuPlaneMode ? _planeUvTextures?[slotIndex] : null,
                            ArrayIndex = 0,
                            IsGpuFrame = true,
                            FrameFormat = DecodedVideoFrameFormat.Nv12D3D11Texture,
                            OwnsTexture = false,
                            GpuSlotIndex = slotIndex,
                            GpuSlotGeneration = frameInfo.gpuGeneration,
                            GpuSlotOwner = "nvdec",
                            GpuQueueAgeMs = (int)frameInfo.gpuQueueAgeMs,
                            GpuDisplayQueueDepth = (int)frameInfo.gpuDisplayQueueDepth,
                            GpuReadySlotCount = (int)frameInfo.gpuReadySlotCount,
                            GpuInFlightSlotCount = (int)frameInfo.gpuInFlightSlotCount,
                            GpuActiveSlotCount = (int)frameInfo.gpuActiveSlotCount,
                            GpuCudaWaitMs = (int)frameInfo.gpuCudaWaitMs,
                            GpuCudaSignalMs = (int)frameInfo.gpuCudaSignalMs,
                        };
                        // Disposing the frame first returns the mutexes, then calls
                        // Nvdec_ReleaseFrameGpu for this slot and generation; the native slot is
                        // released only at that point.
                        frame.OnDisposed = () =>
                        {
                            ReleasePlaneKeyedMutexOwnership(frame);
                            try { NvdecWrapperApi.Nvdec_ReleaseFrameGpu(nvdecHandle, nvdecSlot, nvdecSlotGeneration); } catch { }
                        };

                        MaybeLogGpuFramePacing(frame);
                        _decodeSuccess++;
                        // Handlers run synchronously inside the drain loop, before the next frame
                        // is fetched.
                        OnFrameDecoded?.Invoke(frame);
                    }

                    // A suspension set while frames were being raised ends the call with false.
                    if (_decodeSuspendedForRecovery)
                        return false;

                    // When this packet produced no GPU frame, the native last error decides the
                    // path. Interop copy errors build a streak toward the mode's threshold; any
                    // other text clears both streaks and the recovery request.
                    if (_decodeSuccess == priorDecodeSuccess)
                    {
                        string lastError = NvdecWrapperApi.GetLastErrorString(_handle);
                        if (IsInteropCopyError(lastError))
                        {
                            _consecutiveCudaCopyErrors++;
                            int copyErrorThreshold = IsPlaneTextureMode
                                ? PlaneTextureCopyErrorThreshold
                                : SingleTextureCopyErrorThreshold;
                            OnLog?.Invoke($"[NVDEC-SDK][COPY-ERROR] mode={GetGpuOutputModeLabel(_gpuOutputMode)} " +
                                $"count={_consecutiveCudaCopyErrors}/{copyErrorThreshold} detail={lastError}");
                            // A snapshot is taken on the first error and on every error at or past
                            // the threshold. With the plane threshold of 3, errors 1, 3, 4 and
                            // later are captured, but not 2.
                            if (_consecutiveCudaCopyErrors == 1 || _consecutiveCudaCopyErrors >= copyErrorThreshold)
                            {
                                EmitDiagnosticSnapshot(
                                    "copy_error",
                                    $"count={_consecutiveCudaCopyErrors}/{copyErrorThreshold} detail={lastError}");
                            }

                            // The recovery request is raised only once per streak;
                            // TryRecoverZeroCopyOutput or a later reset clears it.
                            if (_consecutiveCudaCopyErrors >= copyErrorThreshold && !_zeroCopyRecoveryRequested)
                            {
                                _zeroCopyRecoveryRequested = true;
                                OnLog?.Invoke($"[NVDEC-SDK][RECOVERY-REQUEST] mode={GetGpuOutputModeLabel(_gpuOutputMode)} " +
                                    $"width={_gpuTexWidth} height={_gpuTexHeight}");
                            }
                        }
                        else
                        {
                            ResetGpuErrorTracking();
                        }
                    }

                    // If GPU output is no longer active at this point, control falls through to
                    // the CPU drain loop below for this packet.
                    if (_useGpuOutput)
                    {
                        if (_decodeSuccess == priorDecodeSuccess)
                        {
                            // Logs at the 30th consecutive empty packet and then at every multiple
                            // of 300. The non-copy-error branch above also clears this counter, so
                            // it grows only across packets whose last error was an interop copy
                            // error.
                            _consecutiveNoOutput++;
                            if (_consecutiveNoOutput == 30 || _consecutiveNoOutput % 300 == 0)
                            {
                                // Checks for an Annex B start code, 00 00 01 or 00 00 00 01, and
                                // prints at most the first eight bytes of the packet.
                                bool annexB = length >= 4 && data[0] == 0 && data[1] == 0 && ((data[2] == 0 && data[3] == 1) || data[2] == 1);
                                OnLog?.Invoke($"[NVDEC-SDK] No output frame produced (GPU) x{_consecutiveNoOutput}. Size={length}, AnnexB={annexB}, FirstBytes={BitConverter.ToString(data, 0, Math.Min(8, length))}");
                                OnLog?.Invoke($"[NVDEC-SDK] LastError: {NvdecWrapperApi.GetLastErrorString(_handle)}");
                            }
                        }
                        else
                        {
                            ResetGpuErrorTracking();
                        }
                        return true;
                    }
                }

                // 3. CPU 소프트웨어 모드 (Fallback)
                while (true)
                {
                    if (_decodeSuspendedForRecovery)
                        return false;

                    // Each frame is fetched in two calls. The first call passes no buffer and must
                    // answer BufferTooSmall with the needed size in frameInfo.dataSize; any result
                    // other than that or Again counts as an error and stops the loop.
                    var res = NvdecWrapperApi.Nvdec_GetFrame(_handle, IntPtr.Zero, 0, out var frameInfo);
                    if (res == NvdecWrapperApi.NvdecResult.Again) break;
                    
                    if (res == NvdecWrapperApi.NvdecResult.BufferTooSmall)
                    {
                        int dataSize = (int)frameInfo.dataSize;
                        if (dataSize <= 0) break;

                        // ArrayPool may return a larger array, so the full array length is passed
                        // to the native call and DataLength records the real size.
                        byte[] rentedBuffer = System.Buffers.ArrayPool<byte>.Shared.Rent(dataSize);
                        try {
                            fixed (byte* dataPtr = rentedBuffer)
                            {
                                var resGet = NvdecWrapperApi.Nvdec_GetFrame(_handle, (IntPtr)dataPtr, (uint)rentedBuffer.Length, out frameInfo);
                                if (resGet != NvdecWrapperApi.NvdecResult.Success) {
                                    _decodeErrors++;
                                    break;
                                }
                            }

                            // CPU frames carry no crop data here: coded and visible sizes both
                            // equal the frame size, and the offsets are zero.
                            _width = (int)frameInfo.width;
                            _height = (int)frameInfo.height;

                            var frame = new DecodedVideoFrame
                            {
                                Width = _width,
                                Height = _height,
                                CodedWidth = _width,
                                CodedHeight = _height,
                                VisibleLeft = 0,
                                VisibleTop = 0,
                                VisibleWidth = _width,
                                VisibleHeight = _height,
                                Data = rentedBuffer,
                                DataLength = (int)frameInfo.dataSize,
                                Timestamp = 0,
                                CaptureUnixUs = (long)frameInfo.pts,
                                Texture = null,
                                ArrayIndex = 0,
                                IsGpuFrame = false,
                                FrameFormat = DecodedVideoFrameFormat.Nv12Cpu
                            };

                            _decodeSuccess++;
                            OnFrameDecoded?.Invoke(frame);
                            // Ownership of the rented buffer passes to the frame, and nulling it
                            // keeps the finally block from returning it to the pool. If the native
                            // copy fails or a handler throws first, the finally returns it
                            // instead.
                            rentedBuffer = null; 
                        } finally {
                            if (rentedBuffer != null) System.Buffers.ArrayPool<byte>.Shared.Return(rentedBuffer);
                        }
                        continue;
                    }

                    _decodeErrors++;
                    break;
                }

                // CPU output tracks only the empty-packet streak. A produced frame clears that
                // streak and any recovery request but leaves the copy-error streak untouched.
                if (_decodeSuccess == priorDecodeSuccess)
                {
                    _consecutiveNoOutput++;
                    if (_consecutiveNoOutput == 30 || _consecutiveNoOutput % 300 == 0)
                    {
                        bool annexB = length >= 4 && data[0] == 0 && data[1] == 0 && ((data[2] == 0 && data[3] == 1) || data[2] == 1);
                        OnLog?.Invoke($"[NVDEC-SDK] No output frame produced (CPU) x{_consecutiveNoOutput}. Size={length}, AnnexB={annexB}, FirstBytes={BitConverter.ToString(data, 0, Math.Min(8, length))}");
                        OnLog?.Invoke($"[NVDEC-SDK] LastError: {NvdecWrapperApi.GetLastErrorString(_handle)}");
                    }
                }
                else
                {
                    _consecutiveNoOutput = 0;
                    _zeroCopyRecoveryRequested = false;
                }

                return true;
            }
            catch (Exception ex)
            {
                // Any exception counts as an error and is reported through OnError only when
                // decoding is not suspended.
                _decodeErrors++;
                if (!_decodeSuspendedForRecovery)
                    OnError?.Invoke($"[NVDEC-SDK] Exception: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Marks the decoder disposed and suspended, releases all GPU resources and destroys the
        /// native handle; a second call does nothing. Frames already raised still hold the old
        /// handle in their dispose callbacks.
        /// </summary>
        public void Dispose()
        {
            if (_isDisposed) return;
            _isDisposed = true;
            _decodeSuspendedForRecovery = true;
            ClearZeroCopyRearmDelay();

            ReleaseGpuOutputResources();

            if (_handle != IntPtr.Zero)
            {
                try { NvdecWrapperApi.Nvdec_Destroy(_handle); } catch { }
                _handle = IntPtr.Zero;
            }
        }
    }
}
