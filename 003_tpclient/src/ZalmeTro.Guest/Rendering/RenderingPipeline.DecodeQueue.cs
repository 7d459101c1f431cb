/*
 * Manages the video decode side of the rendering pipeline: the handshakes sent to the server after
 * decoder recovery, the gate that holds back packets until parameter sets and a keyframe arrive,
 * and decoder replacement after device loss. It also sizes and trims the incoming frame queue and
 * picks where decoding runs. Recovery paths share the `_decoderReinitializing`,
 * `_waitingForKeyframe` and `_recoveryParameterSetsObserved` flags, which `AdvanceRecoveryGate`
 * later clears as packets arrive. Queue state (`_frameQueue` plus the `_queuedFrames` counter) is
 * read and changed under `_frameQueueLock` or by `_NoLock` helpers. Frames are decoded either on a
 * dedicated background thread or pulled by the render thread through
 * `PumpVideoDecodeOnRenderThread`, depending on the active decode path.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO.Compression;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using ZalmeTro.Guest;
using ZalmeTro.Guest.Audio;
using ZalmeTro.Guest.Clipboard;
using ZalmeTro.Guest.Decoding;
using ZalmeTro.Guest.Logging;
using ZalmeTro.Guest.Network;
using ZalmeTro.Network.Protocol;
using Vortice.Direct3D;
using Vortice.Direct3D11;
using Vortice.D3DCompiler;
using Vortice.DXGI;
using VorticeDXGI = Vortice.DXGI;

namespace ZalmeTro.Guest.Rendering
{
    public sealed partial class RenderingPipeline : IClipboardLoopGuard, IDisposable
    {
        /// <summary>
        /// Sends GenerationReady packet to server after EVERY decoder reconnect/recovery.
        /// Call this AFTER the decoder successfully creates a device and is ready to decode new frames.
        /// </summary>
        public async ValueTask SendGenerationReadyAsync()
        {
            try
            {
                // One timestamp is used both for the duplicate check and for the value recorded
                // after a successful send, so the 200 ms window is measured from the start of this
                // call.
                var now = DateTime.UtcNow;
                // Suppresses a repeat announcement of the same generation within 200 ms. For
                // example, two recovery paths that fire 50 ms apart for generation 7 produce only
                // one packet.
                if (_lastGenerationReadySentId == _streamGenerationId &&
                    now - _lastGenerationReadySentUtc < TimeSpan.FromMilliseconds(200))
                {
                    return;
                }

                // Zero or negative generation and profile values are sent as 1, so the server
                // never receives a non-positive id.
                int generationId = _streamGenerationId > 0 ? _streamGenerationId : 1;
                int profileVersion = _streamProfileVersion > 0 ? _streamProfileVersion : 1;
                // Packet layout: byte 0 is the packet version, bytes 1-4 hold the generation id
                // and bytes 5-8 hold the profile version. BitConverter writes both in the host's
                // byte order.
                byte[] payload = new byte[GenerationReadyPacket.Size];
                payload[0] = GenerationReadyPacket.Version;
                BitConverter.GetBytes(generationId).CopyTo(payload, 1);
                BitConverter.GetBytes(profileVersion).CopyTo(payload, 5);
                Console.WriteLine($"📤 [CLIENT] Sending GenerationReady to server (generation={generationId}, profile={profileVersion})");
                await _connection.SendPacketAsync(PacketType.GenerationReady, payload);
                Console.WriteLine($"[CLIENT] GenerationReady sent successfully");
                // The dedup fields are updated only after the send completes. A send that throws
                // leaves them unchanged, so the next call retries immediately.
                _lastGenerationReadySentId = generationId;
                _lastGenerationReadySentUtc = now;
            }
            catch (Exception ex)
            {
                // The error is logged and rethrown. Fire-and-forget callers such as
                // SendDecoderRecoveryHandshake discard the task, so for them this log line is the
                // only trace of the failure.
                Log.Error($"[CLIENT] Failed to send GenerationReady: {ex.Message}");
                throw;
            }
        }

        /// <summary>
        /// Handshake completion uses the same GenerationReady packet and the same 200 ms dedup
        /// window as decoder recovery.
        /// </summary>
        public async ValueTask SendHandshakeReadyAsync()
        {
            await SendGenerationReadyAsync();
        }
        
        /// <summary>
        /// Called when decoder needs to recover from a crash or corruption.
        /// Sends GenerationReady and requests a new IDR frame from the server.
        /// </summary>
        private void SendDecoderRecoveryHandshake()
        {
            // Resets the recovery gate so AdvanceRecoveryGate drops delta frames until fresh
            // SPS/PPS and then a keyframe are seen. Parameter sets observed before this point no
            // longer count. Any buffered IDR is discarded because it belongs to the old decoder
            // instance.
            _waitingForKeyframe = true;
            _firstFrameDecoded = false;
            _recoveryParameterSetsObserved = false;
            _pendingIdrFrame = null;
            _resolutionChangeStartTime = DateTime.UtcNow;
            
            Console.WriteLine("[PIPELINE]    Waiting for NEW I-frame from server...");
            Console.WriteLine("[PIPELINE] Sending GenerationReady packet...");
            // The GenerationReady send is not awaited, so the IDR request below can go out before
            // it finishes. Failures surface only through the error log.
            _ = SendGenerationReadyAsync();
            // force: true bypasses the RecoveryIdrRetryInterval throttle, so a recovery always
            // asks for a keyframe even if another request went out moments ago.
            TrySendRecoveryIdrRequest("decoder_recovery_handshake", force: true);
            Console.WriteLine("[PIPELINE] Generation ready, waiting for NEW IDR frame");
            Log.Info("[PIPELINE]    Dropping ALL frames until NEW IDR arrives");
        }

        /// <summary>
        /// Returns true once a RequestIDR send has been started, not when it completes. Returns
        /// false when the connection is not connected and authenticated, or when a non-forced call
        /// falls inside the retry interval.
        /// </summary>
        private bool TrySendRecoveryIdrRequest(string reason, bool force = false)
        {
            if (!_connection.IsConnected || !_connection.IsAuthenticated)
            {
                return false;
            }

            var now = DateTime.UtcNow;
            if (!force && now - _lastRecoveryIdrRequestUtc < RecoveryIdrRetryInterval)
            {
                return false;
            }

            // The throttle timestamp is updated for forced requests too, so a forced request also
            // delays the next non-forced retry by a full interval.
            _lastRecoveryIdrRequestUtc = now;
            // Console logging has its own cooldown, separate from the send throttle. Frequent
            // non-forced retries therefore send packets without logging each one, while forced
            // requests always log.
            if (force || now - _lastRecoveryIdrRetryLogUtc >= RecoveryIdrRetryLogCooldown)
            {
                _lastRecoveryIdrRetryLogUtc = now;
                Console.WriteLine($"[PIPELINE] Sending RequestIDR packet (force keyframe, reason={reason})...");
            }
            _ = SendRecoveryIdrRequestAsync(reason);
            return true;
        }

        private async Task SendRecoveryIdrRequestAsync(string reason)
        {
            try
            {
                // The counter is incremented before the send, so it counts attempted requests,
                // including ones that later fail.
                Interlocked.Increment(ref _requestedIdrCount);
                await _connection.SendPacketAsync(PacketType.RequestIDR, ReadOnlyMemory<byte>.Empty);
            }
            catch (Exception ex)
            {
                // Send failures are logged and swallowed, because this task is never awaited by
                // TrySendRecoveryIdrRequest.
                Log.Warning($"[PIPELINE] RequestIDR send failed ({reason}): {ex.Message}");
            }
        }

        /// Advances the decoder recovery gate given what the current packet contains.
        private bool AdvanceRecoveryGate(bool hasRecoveryFrame, bool hasParameterSets, string transportLabel)
        {
            if (hasParameterSets)
            {
                _recoveryParameterSetsObserved = true;
            }

            // Stage one, right after a decoder rebuild. Only packets carrying parameter sets or a
            // keyframe get through here.
            if (_decoderReinitializing)
            {
                if (hasRecoveryFrame)
                {
                    if (!_recoveryParameterSetsObserved)
                    {
                        Console.WriteLine($"[VIDEO]    Recovery keyframe ignored ({transportLabel}) until SPS/PPS arrives");
                        return false;
                    }

                    // A keyframe with parameter sets already seen clears both stages at once.
                    // Clearing the latch means the next recovery must observe SPS/PPS again.
                    _decoderReinitializing = false;
                    _waitingForKeyframe = false;
                    _recoveryParameterSetsObserved = false;
                    Console.WriteLine($"[VIDEO]    Recovery IDR received ({transportLabel}), resuming normal frame processing");
                    return true;
                }

                // Parameter sets alone end stage one but leave `_waitingForKeyframe` set. For
                // example: SPS/PPS packet (passes, reinitializing cleared), then P-frame (stage
                // two rejects it), then IDR (stage two accepts it and resumes display).
                if (hasParameterSets)
                {
                    _decoderReinitializing = false;
                    Console.WriteLine($"[VIDEO]    Parameter sets received ({transportLabel}), waiting for IDR");
                    return true;
                }

                return false;
            }

            // Stage two: only parameter-set packets pass until a keyframe arrives with the latch
            // set. Plain delta frames return false here.
            if (_waitingForKeyframe)
            {
                if (hasRecoveryFrame)
                {
                    if (!_recoveryParameterSetsObserved)
                    {
                        Console.WriteLine($"[VIDEO]    Waiting for SPS/PPS before accepting recovery keyframe ({transportLabel})");
                        return false;
                    }

                    _waitingForKeyframe = false;
                    _recoveryParameterSetsObserved = false;
                    Console.WriteLine($"[VIDEO]    Recovery keyframe received ({transportLabel}), resuming display");
                    return true;
                }

                return hasParameterSets;
            }
            // With no recovery in progress, every packet passes.
            return true;
        }

        public void NotifyGraphicsDeviceLossDetected(string reason = "gpu_device_removed")
        {
            // Only pauses decoder input. NVDEC stays allowed for the session, unlike the failover
            // paths, which pass disableNvdecForSession: true.
            PrepareDecoderForGraphicsDeviceRecovery(reason, disableNvdecForSession: false);
            Console.WriteLine($"[PIPELINE] Graphics device loss detected, pausing decoder input (reason={reason})");
        }

        /// <summary>
        /// Replaces a failing NVDEC decoder with D3D11VA. Returns false without changes when there
        /// is no device, the target size is invalid, or NVDEC is not the active decoder. If the
        /// device is already removed, it defers to graphics-device recovery instead of building a
        /// decoder on a dead device. Throttled recovery also returns false.
        /// </summary>
        private bool TryFailoverDecoder(string reason, int targetWidth, int targetHeight)
        {
            if (_d3d11Device == null || targetWidth <= 0 || targetHeight <= 0)
            {
                Console.WriteLine($"[PIPELINE] Decoder failover skipped: target={targetWidth}x{targetHeight}, reason={reason}");
                return false;
            }
            if (!IsNvdecSdkActive()) {
                return false;
            }

            if (IsCurrentGraphicsDeviceRemoved(out string removedReason))
            {
                // Building a D3D11VA decoder on a removed device would fail. Input is paused,
                // NVDEC is disabled for the session, and a full graphics recovery is requested.
                // That recovery later calls RecoverAfterGraphicsDeviceLoss with the rebuilt
                // device.
                PrepareDecoderForGraphicsDeviceRecovery(reason + ":await_graphics_recovery", disableNvdecForSession: true);
                Console.WriteLine($"[PIPELINE] Decoder failover deferred until graphics device recovery completes " +
                                  $"(reason={reason}, removedReason={removedReason}, target={targetWidth}x{targetHeight})");
                RequestGraphicsDeviceRecovery(reason, targetWidth, targetHeight);
                return false;
            }

            if (ShouldThrottleDecoderRecovery(reason, targetWidth, targetHeight))
            {
                return false;
            }

            Console.WriteLine($"[PIPELINE] Triggering decoder failover to D3D11VA (reason={reason})");
            PrepareDecoderForGraphicsDeviceRecovery(reason, disableNvdecForSession: true);

            // Replace the failed NVDEC zero-copy decoder. This is a true fallback path
            // for device-removal failures, not just a "rebind".
            if (!ReplaceDecoder(DecoderSelection.D3d11va, targetWidth, targetHeight, reason))
            {
                // On replacement failure the recovery gate flags are cleared, so the gate no
                // longer holds back packets for a decoder that was never created.
                _decoderReinitializing = false;
                _waitingForKeyframe = false;
                _recoveryParameterSetsObserved = false;
                return false;
            }

            // Queued packets were encoded for the old decoder session and are dropped. The new
            // decoder restarts from the IDR that the handshake requests.
            ClearFrameQueue();
            ArmDecoderValidation(targetWidth, targetHeight);
            SendDecoderRecoveryHandshake();
            return true;
        }
        
        /// <summary>
        /// Device-removal recovery. Prefers recreating the decoder against the rebuilt
        /// D3D11 device, then falls back to software decode if native decode remains unavailable.
        /// </summary>
        public bool RecoverAfterGraphicsDeviceLoss(
            ID3D11Device device,
            int targetWidth,
            int targetHeight,
            string reason = "gpu_device_removed")
        {
            Console.WriteLine($"[PIPELINE] Graphics device recovery start: reason={reason}, target={targetWidth}x{targetHeight}, " +
                              $"decoder={_decoder.DecodePath}, gpuPipe={_useGpuPipe}");

            if (device == null)
            {
                Console.WriteLine("[PIPELINE] Graphics device recovery aborted: device is null");
                return false;
            }

            if (targetWidth <= 0 || targetHeight <= 0)
            {
                Console.WriteLine($"[PIPELINE] Graphics device recovery aborted: invalid target size {targetWidth}x{targetHeight}");
                return false;
            }

            // The new device is stored before any branch, so every decoder created or rebound
            // below targets the rebuilt device.
            _d3d11Device = device;

            try
            {
                // Throttling applies here only to non-NVDEC decoders. The NVDEC branch is limited
                // by ShouldAttemptNvdecResumeAfterGraphicsRecovery instead.
                if (!IsNvdecSdkActive() && ShouldThrottleDecoderRecovery(reason, targetWidth, targetHeight))
                {
                    return false;
                }

                // Holds the recovery gate in stage one while the decoder is swapped. The gate only
                // clears once parameter sets or a keyframe arrive.
                _decoderReinitializing = true;
                ClearFrameQueue();
                ClearDecoderValidation();

                if (IsNvdecSdkActive())
                {
                    // While the NVDEC retry budget allows, the decoder is not rebuilt now. A rearm
                    // is scheduled after a settle delay and picked up later by
                    // ServicePendingNvdecZeroCopyRearm on the render thread.
                    if (ShouldAttemptNvdecResumeAfterGraphicsRecovery())
                    {
                        Console.WriteLine("[PIPELINE] Scheduling NVDEC resume after graphics device recovery");
                        SchedulePendingNvdecZeroCopyRearm(
                            NvdecZeroCopyRearmAction.ResumeAfterGraphicsRecovery,
                            reason,
                            targetWidth,
                            targetHeight,
                            NvdecZeroCopyGraphicsRecoverySettleDelay);
                        Console.WriteLine("[PIPELINE] Graphics device recovery completed with deferred NVDEC resume");
                        return true;
                    }

                    Console.WriteLine("[PIPELINE] NVDEC graphics recovery retry budget exhausted; promoting to D3D11VA failover");
                    // Once the budget is spent, recovery escalates to the D3D11VA failover. Its
                    // device-removed check passes now that the device has been replaced.
                    if (TryFailoverDecoder(reason, targetWidth, targetHeight))
                    {
                        Console.WriteLine("[PIPELINE] Graphics device recovery succeeded via NVDEC failover");
                        return true;
                    }

                    Console.WriteLine("[PIPELINE] NVDEC failover failed; skipping NVDEC CPU NV12 fallback by policy");
                    // Fall through to software decoder fallback below
                }

                // Still true when the NVDEC failover above failed, so that case skips the D3D11VA
                // and rebind branches and goes straight to software decode.
                if (IsNvdecSdkActive())
                {
                    Console.WriteLine("[PIPELINE] Skipping direct NVDEC rebind after GPU loss; trying software fallback");
                }
                else if (IsD3d11vaPath())
                {
                    Console.WriteLine("[PIPELINE] Replacing D3D11VA decoder after graphics device recovery");
                    if (ReplaceDecoder(
                            DecoderSelection.D3d11va,
                            targetWidth,
                            targetHeight,
                            reason + ":d3d11va_device_recovery"))
                    {
                        // Both flags are also reset inside SendDecoderRecoveryHandshake.
                        // Validation is armed first, so the first decoded frame from the new
                        // decoder is checked.
                        _waitingForKeyframe = true;
                        _firstFrameDecoded = false;
                        ArmDecoderValidation(targetWidth, targetHeight);
                        SendDecoderRecoveryHandshake();
                        Console.WriteLine("[PIPELINE] Graphics device recovery succeeded via D3D11VA decoder replacement");
                        return true;
                    }

                    Console.WriteLine("[PIPELINE] D3D11VA decoder replacement failed after graphics device recovery; trying software fallback");
                    // Fall through to software decoder fallback below
                }
                else
                {
                    // The decoder is rebound in place rather than recreated. The lock serializes
                    // the device swap with other code holding _decoderStateLock.
                    lock (_decoderStateLock)
                    {
                        _decoder.SetD3D11Device(_d3d11Device, targetWidth, targetHeight);
                    }
                    _waitingForKeyframe = true;
                    _firstFrameDecoded = false;
                    ArmDecoderValidation(targetWidth, targetHeight);
                    SendDecoderRecoveryHandshake();
                    Console.WriteLine("[PIPELINE] Graphics device recovery succeeded via decoder rebind");
                    return true;
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[PIPELINE] Direct decoder rebind failed: {ex.Message}");
            }

            try
            {
                Console.WriteLine("[PIPELINE] Falling back to software decoder after graphics device loss");
                // Software fallback disables NVDEC for the rest of the session and turns off the
                // GPU pipe, so later auto-selection does not return to a hardware path.
                _sessionNvdecSdkDisabled = true;
                _useGpuPipe = false;

                if (!ReplaceDecoder(DecoderSelection.Software, targetWidth, targetHeight, reason + ":software_fallback"))
                {
                    Console.WriteLine("[PIPELINE] Graphics device recovery failed: software decoder fallback could not be created");
                    return false;
                }

                // Set again because a failed TryFailoverDecoder clears this flag. The software
                // decoder must still wait for parameter sets and a keyframe.
                _decoderReinitializing = true;
                ClearFrameQueue();
                ArmDecoderValidation(targetWidth, targetHeight);
                SendDecoderRecoveryHandshake();
                Console.WriteLine("[PIPELINE] Graphics device recovery succeeded via software fallback");
                return true;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[PIPELINE] Graphics device recovery failed during software fallback: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Uses the server's target FPS when positive, otherwise 60. All frame-budget thresholds
        /// below are derived from it.
        /// </summary>
        private int GetConfiguredFrameRate()
        {
            if (_serverInfo.HasValue && _serverInfo.Value.TargetFps > 0)
            {
                return _serverInfo.Value.TargetFps;
            }

            return 60;
        }

        /// <summary>
        /// Exact, case-sensitive match on the hybrid path that decodes on the GPU but stages NV12
        /// frames through the CPU.
        /// </summary>
        private bool IsAmdHybridCpuNv12Path()
        {
            return string.Equals(_decoder.DecodePath, "d3d11va_cpu_nv12", StringComparison.Ordinal);
        }

        private bool IsD3d11vaPath()
        {
            // Case-insensitive prefix match, so every "d3d11va_" variant counts, including the
            // hybrid CPU NV12 path. A null decoder or path yields false.
            return (_decoder?.DecodePath ?? string.Empty).StartsWith("d3d11va_", StringComparison.OrdinalIgnoreCase);
        }

        private bool IsNvdecSdkZeroCopyPath()
        {
            return string.Equals(_decoder?.DecodePath, "nvdec_sdk_gpu_zero_copy", StringComparison.Ordinal);
        }

        /// <summary>
        /// Read on every call, so changing the environment variable takes effect the next time the
        /// execution mode is evaluated. Only "1", "true" or "yes" (any case) enable it.
        /// </summary>
        private static bool IsD3d11vaRenderThreadDecodeForced()
        {
            string? value = Environment.GetEnvironmentVariable("ZALMETRO_CLIENT_D3D11VA_RENDER_THREAD_DECODE");
            return string.Equals(value, "1", StringComparison.OrdinalIgnoreCase)
                || string.Equals(value, "true", StringComparison.OrdinalIgnoreCase)
                || string.Equals(value, "yes", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// True when the active decoder accepted the multi-plane external handles
        /// (Y R8 + UV R8G8) and is rendering on the plane-zero-copy path.
        /// </summary>
        public bool IsNvdecPlaneZeroCopyActive()
        {
            return _decoder is ZalmeTro.Guest.Decoding.NvdecSdkDecoder nvdec && nvdec.IsPlaneZeroCopyActive;
        }

        /// <summary>
        /// The zero-copy path always decodes on the render thread. D3D11VA does so only when the
        /// environment override is set. Every other path uses the dedicated decoder thread.
        /// </summary>
        private bool ShouldDecodeOnRenderThread()
        {
            if (IsNvdecSdkZeroCopyPath())
            {
                return true;
            }

            return IsD3d11vaPath() && IsD3d11vaRenderThreadDecodeForced();
        }

        /// <summary>
        /// Classifies by substring. "nvdec_sdk_gpu_zero_copy" qualifies, while "d3d11va_cpu_nv12"
        /// is excluded by its "cpu" token even though it is a D3D11VA path.
        /// </summary>
        private bool IsLowLatencyGpuDecodePath()
        {
            string path = _decoder.DecodePath ?? string.Empty;
            return path.Contains("gpu", StringComparison.OrdinalIgnoreCase)
                && !path.Contains("cpu", StringComparison.OrdinalIgnoreCase)
                && !path.Contains("software", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Pressure signals are checked before transport jitter, so a slow local pipeline picks the
        /// pressure size even on a jittery network. Transport latency is the larger of the
        /// transport and network measurements.
        /// </summary>
        private int GetAdaptiveGpuMaxQueueSize()
        {
            double transportLatency = Math.Max(_currentTransportLatencyMs, _currentNetworkLatencyMs);
            if (_currentDecodeQueueLatencyMs >= 26.0 ||
                _currentClientQueueLatencyMs >= 40.0 ||
                _currentDecodeLatencyMs >= 16.0 ||
                _currentRenderQueueLatencyMs >= 16.0)
            {
                return GPU_PRESSURE_MAX_QUEUE_SIZE;
            }

            if (transportLatency >= 28.0)
            {
                return GPU_JITTER_MAX_QUEUE_SIZE;
            }

            return GPU_DEFAULT_MAX_QUEUE_SIZE;
        }

        /// <summary>
        /// Selection order: the hybrid path has a fixed size, low-latency GPU paths adapt to
        /// measured latency, and everything else uses MAX_QUEUE_SIZE.
        /// </summary>
        private int GetEffectiveMaxQueueSize()
        {
            if (IsAmdHybridCpuNv12Path())
            {
                // AMD hybrid already pays for CPU NV12 staging before the upload path.
                // Keep it closer to the CPU path and let the decode budget drop the backlog
                // instead of letting stale frames pile up behind an extra GPU queue stage.
                return AMD_HYBRID_MAX_QUEUE_SIZE;
            }

            if (IsLowLatencyGpuDecodePath())
            {
                return GetAdaptiveGpuMaxQueueSize();
            }

            return MAX_QUEUE_SIZE;
        }

        /// <summary>
        /// When true, a new non-keyframe packet discards the whole queued backlog (see
        /// TryPurgeQueuedBacklogForLatestFrame). Render-thread decode never does this. On the GPU
        /// path its thresholds (36/52/22 ms) sit above the adaptive queue-size pressure thresholds
        /// (26/40/16 ms), so queue shrinking comes before dropping everything.
        /// </summary>
        private bool ShouldPreferLatestFrameQueue()
        {
            if (ShouldDecodeOnRenderThread())
            {
                return false;
            }

            if (IsAmdHybridCpuNv12Path())
            {
                return true;
            }

            if (!IsLowLatencyGpuDecodePath())
            {
                return false;
            }

            return _currentDecodeQueueLatencyMs >= 36.0 ||
                   _currentClientQueueLatencyMs >= 52.0 ||
                   _currentDecodeLatencyMs >= 22.0;
        }

        private double GetDecodeQueueDropThresholdMs()
        {
            // Frame budget in milliseconds, with the rate floored at 1 to avoid dividing by zero.
            // At 60 fps it is 16.67 ms. The hybrid path then gets 16.67 × 1.75 = 29.2 ms, inside
            // its 24-40 ms clamp.
            double frameBudgetMs = 1000.0 / Math.Max(1, GetConfiguredFrameRate());
            if (IsAmdHybridCpuNv12Path())
            {
                return Math.Clamp(frameBudgetMs * 1.75, 24.0, 40.0);
            }

            if (IsLowLatencyGpuDecodePath())
            {
                // Tied to the queue size chosen from latency. At 60 fps: jitter 16.67 × 6.5 =
                // 108.3 ms, default 87.5 ms, pressure 66.7 ms. At 30 fps the default would be 175
                // ms, clamped to 120 ms.
                return GetAdaptiveGpuMaxQueueSize() switch
                {
                    GPU_JITTER_MAX_QUEUE_SIZE => Math.Clamp(frameBudgetMs * 6.5, 90.0, 145.0),
                    GPU_DEFAULT_MAX_QUEUE_SIZE => Math.Clamp(frameBudgetMs * 5.25, 75.0, 120.0),
                    _ => Math.Clamp(frameBudgetMs * 4.0, 55.0, 95.0)
                };
            }

            return Math.Clamp(frameBudgetMs * 5.0, 70.0, 120.0);
        }

        /// <summary>
        /// The reference-queue recovery threshold is the larger of four queue-drop thresholds and a
        /// path budget. At 60 fps on a GPU path: drop threshold ceil(87.5) = 88 gives 352 ms, and
        /// the path budget is 24 × 16.67 = 400 ms, so the result is 400 ms. On other paths it is
        /// ceil(466.7) = 467 ms.
        /// </summary>
        private long GetReferenceFrameRecoveryThresholdMs(long queueDropThresholdMs)
        {
            double frameBudgetMs = 1000.0 / Math.Max(1, GetConfiguredFrameRate());
            double pathBudgetMs = IsLowLatencyGpuDecodePath()
                ? Math.Clamp(frameBudgetMs * 24.0, 360.0, 520.0)
                : Math.Clamp(frameBudgetMs * 28.0, 420.0, 650.0);
            return (long)Math.Ceiling(Math.Max(queueDropThresholdMs * 4.0, pathBudgetMs));
        }

        /// <summary>
        /// Two frames of headroom beyond the effective queue size, used only to choose the overflow
        /// reason label.
        /// </summary>
        private int GetReferenceQueueHardLimit(int maxQueueSize)
        {
            return maxQueueSize + 2;
        }

        /// <summary>
        /// Returns the age of the older of two frames, the incoming packet and the head of the
        /// queue, measured against receive time on the client clock. Negative ages from clock skew
        /// are floored at 0.
        /// </summary>
        private long GetOldestQueuedFrameLatencyMs_NoLock(VideoFramePacket incomingPacket)
        {
            long nowUnixMs = TimeSync.GetCurrentUnixMs();
            long oldestLatencyMs = Math.Max(0, nowUnixMs - incomingPacket.PacketReceiveClientUnixMs);
            if (_frameQueue.TryPeek(out VideoFramePacket queuedPacket))
            {
                oldestLatencyMs = Math.Max(
                    oldestLatencyMs,
                    Math.Max(0, nowUnixMs - queuedPacket.PacketReceiveClientUnixMs));
            }

            return oldestLatencyMs;
        }

        private bool ShouldRecoverReferenceQueue_NoLock(
            VideoFramePacket incomingPacket,
            int maxQueueSize,
            out string reason,
            out int queueDepth,
            out long queueLatencyMs)
        {
            reason = string.Empty;
            // Depth counts the incoming packet as if it were already queued.
            queueDepth = _queuedFrames + 1;
            queueLatencyMs = 0L;
            // Keyframes, the wait for the first presented frame, and queues below their limit
            // never trigger recovery.
            if (incomingPacket.IsKeyframe || incomingPacket.FrameKind == VideoFrameKind.Idr || IsWaitingForFirstFramePresentation() || _queuedFrames < maxQueueSize)
            {
                return false;
            }

            queueLatencyMs = GetOldestQueuedFrameLatencyMs_NoLock(incomingPacket);
            int hardQueueDepth = GetReferenceQueueHardLimit(maxQueueSize);
            long queueDropThresholdMs = (long)Math.Ceiling(GetDecodeQueueDropThresholdMs());
            long referenceRecoveryThresholdMs = GetReferenceFrameRecoveryThresholdMs(queueDropThresholdMs);
            // Both outcomes need the same latency threshold. Depth only picks the reason label.
            // For example, with max 4, hard limit 6 and a 400 ms threshold, 5 queued frames plus
            // the incoming one at 420 ms report "reference_queue_overflow", while 4 queued frames
            // at 420 ms report "reference_queue_pressure".
            if (queueDepth >= hardQueueDepth && queueLatencyMs >= referenceRecoveryThresholdMs)
            {
                reason = "reference_queue_overflow";
                return true;
            }

            if (queueLatencyMs >= referenceRecoveryThresholdMs)
            {
                reason = "reference_queue_pressure";
                return true;
            }

            return false;
        }

        /// <summary>
        /// Drops every queued packet so the incoming frame is the next one decoded. Keyframes never
        /// trigger a purge. Returns false in every case, including after a purge.
        /// </summary>
        private bool TryPurgeQueuedBacklogForLatestFrame(VideoFramePacket incomingPacket, int maxQueueSize)
        {
            if (!ShouldPreferLatestFrameQueue() || incomingPacket.IsKeyframe || _queuedFrames <= 0)
            {
                return false;
            }

            int purgedFrames = 0;
            while (_frameQueue.TryDequeue(out _))
            {
                purgedFrames++;
            }
            // The counter is zeroed after draining, so it matches the queue even if it had
            // drifted.
            _queuedFrames = 0;

            if (purgedFrames > 0)
            {
                _droppedFramesByQueue += purgedFrames;
                _totalFramesDropped += purgedFrames;
                Interlocked.Increment(ref _stalePurgeEventsSinceLastStats);
                DateTime nowUtc = DateTime.UtcNow;
                // Drops are counted every time, but the info log is limited to one line per
                // second.
                if ((nowUtc - _lastLowLatencyDropLogTime).TotalMilliseconds >= 1000.0)
                {
                    Log.Info($"[VIDEO] Purged stale backlog for latest frame incoming={incomingPacket.FrameNumber} purged={purgedFrames} mode=drop_all");
                    _lastLowLatencyDropLogTime = nowUtc;
                }
            }

            return false;
        }

        private bool TryDequeueVideoPacket(out VideoFramePacket packet)
        {
            lock (_frameQueueLock)
            {
                if (_frameQueue.TryDequeue(out packet))
                {
                    // The counter is clamped at 0 on dequeue. An empty queue resets it to 0, which
                    // keeps the counter aligned with the real queue contents.
                    _queuedFrames = Math.Max(0, _queuedFrames - 1);
                    return true;
                }

                _queuedFrames = 0;
                return false;
            }
        }

        private int GetQueuedFrameCount()
        {
            lock (_frameQueueLock)
            {
                return _queuedFrames;
            }
        }

        /// <summary>
        /// Enumerates the whole queue under the lock and counts every non-IDR packet.
        /// </summary>
        private int GetReferenceBacklogFrameCount()
        {
            lock (_frameQueueLock)
            {
                int backlog = 0;
                foreach (VideoFramePacket queued in _frameQueue)
                {
                    if (queued.FrameKind != VideoFrameKind.Idr)
                    {
                        backlog++;
                    }
                }

                return backlog;
            }
        }

        /// <summary>
        /// Empties the queue and zeroes the counter without taking _frameQueueLock itself.
        /// </summary>
        private void ClearFrameQueueLocked()
        {
            while (_frameQueue.TryDequeue(out _))
            {
            }

            _queuedFrames = 0;
        }

        /// <summary>
        /// Returns whether a packet is new enough to enqueue. Bootstrap frames are accepted only
        /// until the first live frame is accepted. Live frames must increase strictly: with last
        /// live frame 120, frame 120 (a duplicate) or 119 is dropped and 121 is accepted and
        /// becomes the new mark.
        /// </summary>
        private bool TryAcceptIncomingVideoPacket_NoLock(VideoFramePacket packet)
        {
            if (packet.IsBootstrap)
            {
                if (_lastAcceptedLiveVideoFrameNumber > 0)
                {
                    DropFrameForLowLatency_NoLock("stale_bootstrap_after_live", packet.FrameNumber, _queuedFrames);
                    return false;
                }

                // Accepted bootstrap frames advance only the overall counter, not the live one, so
                // the first live frame is not rejected for matching a bootstrap number.
                _lastAcceptedVideoFrameNumber = Math.Max(_lastAcceptedVideoFrameNumber, packet.FrameNumber);
                return true;
            }

            if (packet.FrameNumber > 0 &&
                _lastAcceptedLiveVideoFrameNumber > 0 &&
                packet.FrameNumber <= _lastAcceptedLiveVideoFrameNumber)
            {
                DropFrameForLowLatency_NoLock("stale_frame_number", packet.FrameNumber, _queuedFrames);
                return false;
            }

            // Frame number 0 skips the ordering check and does not move either counter.
            if (packet.FrameNumber > 0)
            {
                _lastAcceptedVideoFrameNumber = Math.Max(_lastAcceptedVideoFrameNumber, packet.FrameNumber);
                _lastAcceptedLiveVideoFrameNumber = Math.Max(_lastAcceptedLiveVideoFrameNumber, packet.FrameNumber);
            }
            return true;
        }

        private void StartDecoderThread()
        {
            // Idempotent: a second call while the thread is running and referenced does nothing.
            if (_decoderThreadRunning && _decoderThread != null)
                return;
            _decoderThreadRunning = true;
            _decoderThread = new Thread(DecoderThreadProc)
            {
                Name = "VideoDecoder",
                IsBackground = true,
                Priority = ThreadPriority.AboveNormal  // High priority but not TimeCritical to avoid CPU starvation
            };
            _decoderThread.Start();
            Console.WriteLine("Decoder thread started (Pull model)");
        }
        
        private void StopDecoderThread()
        {
            // The running flag is cleared before the event is signalled, so the woken thread sees
            // the stop request instead of waiting again.
            _decoderThreadRunning = false;
            _frameAvailable.Set(); // Wake up thread
            var decoderThread = _decoderThread;
            // Waits at most 250 ms for exit. The join is skipped when called from the decoder
            // thread itself, since it cannot finish while waiting on itself. The reference is
            // cleared even if the thread has not yet exited.
            if (decoderThread != null && decoderThread.IsAlive && !ReferenceEquals(Thread.CurrentThread, decoderThread))
            {
                decoderThread.Join(250);
            }
            _decoderThread = null;
        }

        /// <summary>
        /// Called whenever the decode path may have changed. The dedicated thread is stopped for
        /// render-thread decode paths and started otherwise, so only one of the two consumes the
        /// queue.
        /// </summary>
        private void RefreshDecoderExecutionMode()
        {
            if (ShouldDecodeOnRenderThread())
            {
                StopDecoderThread();
                Console.WriteLine($"[DECODER] Unified render-thread decode mode enabled (path={_decoder.DecodePath})");
                return;
            }

            StartDecoderThread();
        }

        /// <summary>
        /// Called from the render loop each frame. Returns the milliseconds spent dequeuing and
        /// decoding, or (0, 0) when this path does not decode on the render thread or decoding is
        /// paused.
        /// </summary>
        public (double Dequeue, double Decode) PumpVideoDecodeOnRenderThread(int maxPackets = 3, double maxBudgetMs = 5.0)
        {
            // NVDEC zero-copy descriptor rearm is a client-owned transition: drain stale
            // presentations or bind the newly allocated DXGI resources before decoding
            // further frames.
            ServicePendingNvdecZeroCopyRearm();
            if (_decoder == null ||
                !ShouldDecodeOnRenderThread() ||
                !_isReceiving ||
                _decoderReinitializing)
            {
                return (0, 0);
            }

            // Logs the first active pump only once, using an atomic 0-to-1 swap.
            if (Interlocked.CompareExchange(ref _renderThreadDecodeModeLogged, 1, 0) == 0)
            {
                Log.Info($"[DECODER] Unified render-thread decode pump active for {_decoder.DecodePath}");
            }

            // Inputs are floored to at least one packet and a 0.5 ms budget, so a zero or negative
            // argument still decodes one packet.
            int drainLimit = Math.Max(1, maxPackets);
            double budgetMs = Math.Max(0.5, maxBudgetMs);
            long pumpStart = Stopwatch.GetTimestamp();
            double dequeueTotalMs = 0.0;
            double decodeTotalMs = 0.0;
            int decodedThisPass = 0;

            while (decodedThisPass < drainLimit)
            {
                long dequeueStart = Stopwatch.GetTimestamp();
                bool hasPacket = TryDequeueVideoPacket(out VideoFramePacket packet);
                dequeueTotalMs += Stopwatch.GetElapsedTime(dequeueStart).TotalMilliseconds;

                if (!hasPacket)
                {
                    break;
                }

                long decodeStart = Stopwatch.GetTimestamp();
                DecodeFramePacket(packet);
                decodeTotalMs += Stopwatch.GetElapsedTime(decodeStart).TotalMilliseconds;

                decodedThisPass++;
                if (decodedThisPass >= drainLimit)
                {
                    break;
                }

                // The budget is checked only after a decode, so one slow decode can overrun it.
                // With the defaults (3 packets, 5 ms), a first decode of 6 ms ends the pass after
                // one packet.
                if (Stopwatch.GetElapsedTime(pumpStart).TotalMilliseconds >= budgetMs)
                {
                    break;
                }

                if (!HasQueuedVideoPackets)
                {
                    break;
                }
            }

            return (dequeueTotalMs, decodeTotalMs);
        }
        
        /// <summary>
        /// Initialize with default decoder (Auto-detect)
        /// </summary>
        public bool Initialize(ID3D11Device? externalDevice = null)
        {
            try
            {
                Console.WriteLine("=== Initializing Rendering Pipeline ===");
                
                // 1. Prepare Decoder
                if (externalDevice != null)
                {
                    // A caller-supplied device takes priority, so decoding and rendering share one
                    // device.
                    _d3d11Device = externalDevice;
                    Console.WriteLine("Using app D3D11 device for hardware decode/upload");
                }
                else if (_useGpuPipe && _d3d11Device == null)
                {
                    try {
                        // Creates a hardware device only when the GPU pipe is requested and none
                        // exists yet. Failure is logged and initialization continues without a
                        // device, which leaves decoder auto-selection with no device.
                        var result = D3D11.D3D11CreateDevice(
                            null, DriverType.Hardware, DeviceCreationFlags.None, 
                            null, out _d3d11Device);
                        if (result.Success && _d3d11Device != null) {
                            Console.WriteLine("D3D11 device created for D3D11VA decode");
                        }
                    } catch (Exception ex) {
                        Log.Warning("Failed to create D3D11 device: " + ex.Message);
                    }
                }

                Console.WriteLine($"[PIPELINE] Creating decoder: codec={_codecName}, useGpuPipe={_useGpuPipe}, externalDevice={(_d3d11Device != null ? "exists" : "null")}");

                // Auto selection with a 0×0 size. Real dimensions are supplied later when the
                // decoder is replaced or rebound.
                _decoder = CreateInitializedDecoder(DecoderSelection.Auto, 0, 0);
                
                // 2. Initialize Audio
                try {
                    // Audio is optional. A failed initialization or an exception leaves
                    // `_audioPlayer` null, and ConnectAsync then skips audio reception.
                    _audioPlayer = new AudioPlayer();
                    if (_audioPlayer.Initialize()) {
                         Console.WriteLine("Audio player initialized (UDP preferred mode)");
                    } else {
                         Log.Warning("Audio player initialization failed (disabled)");
                         _audioPlayer = null;
                    }
                } catch (Exception ex) {
                    Log.Warning("Audio player exception: " + ex.Message + " (disabled)");
                    _audioPlayer?.Dispose();
                    _audioPlayer = null;
                }
                
                // Must follow decoder creation, because the choice between render-thread and
                // dedicated-thread decoding depends on the decoder's DecodePath.
                RefreshDecoderExecutionMode();
                
                Console.WriteLine("Pipeline initialized");
                return true;
            }
            catch (Exception ex)
            {
                // Any exception during setup is logged with type, message and stack trace and
                // reported as false instead of being thrown.
                Log.Error($"[PIPELINE] Initialize() exception: {ex.GetType().Name}");
                Log.Error($"[PIPELINE] Message: {ex.Message}");
                Log.Error($"[PIPELINE] StackTrace: {ex.StackTrace}");
                return false;
            }
        }
        
        public async Task<bool> ConnectAsync(
            string host,
            int port,
            string? sessionToken = null,
            int pcSessionId = 0,
            string? leaseId = null,
            string? leaseExpiresAt = null,
            int? deviceEpoch = null,
            string? producerVersion = null,
            bool capabilityDeviceEpoch = false,
            bool capabilityStructuredDecision = false,
            bool capabilityPlannedDisconnectV1 = true,
            long guestUniqueId = 0,
            int reconnectGeneration = 0,
            string reconnectReason = "connect",
            ZalmeTro.Network.Protocol.ScreenInfo? initialScreenInfo = null)
        {
            Console.WriteLine($"[PIPELINE]  Connecting to server {host}...");
            // Forwards to the overload that takes the reconnect fields first. Only the argument
            // order differs.
            if (!await ConnectAsync(
                host, port,
                reconnectGeneration,
                reconnectReason,
                initialScreenInfo,
                sessionToken,
                pcSessionId,
                guestUniqueId,
                leaseId,
                leaseExpiresAt,
                deviceEpoch,
                producerVersion,
                capabilityDeviceEpoch,
                capabilityStructuredDecision,
                capabilityPlannedDisconnectV1))
            {
                return false;
            }
            // From protocol version 22 on, the three transport roles are entered in the order 2,
            // 0, 1. Each call is awaited, so the next one starts only after the previous
            // completes.
            if (_connection.ProtocolVersion >= 22)
            {
                await _connection.EnterModeAsync(transportRole: 2).ConfigureAwait(false);
                await _connection.EnterModeAsync(transportRole: 0).ConfigureAwait(false);
                await _connection.EnterModeAsync(transportRole: 1).ConfigureAwait(false);
            }
            
            Console.WriteLine("[PIPELINE] Connected to server, requesting video transport");
            _serverHost = host;
            // The host is saved first so that SwitchVideoTransport can reinitialize the transport
            // later against the same server.
            await InitializeVideoTransport(host);
            if (_audioPlayer != null)
            {
                // Audio reception is started without awaiting, so connecting does not wait for the
                // audio stream.
                _ = _audioPlayer.StartReceivingAsync(host);
            }
            
            return true;
        }

        private async Task InitializeVideoTransport(string host)
        {
            if (_videoTransport != null)
            {
                Console.WriteLine("[VIDEO] Disposing old transport...");
                // The frame handler is detached before disposal, so the old transport cannot
                // deliver frames into the pipeline while shutting down. The 200 ms delay gives the
                // old transport time to wind down before continuing.
                _videoTransport.OnFrameReceived -= HandleVideoFrame;
                _videoTransport.Dispose();
                _videoTransport = null;
                await Task.Delay(200);
            }
            if (_videoProtocol != 0) { _videoProtocol = 0; }
            Console.WriteLine("[VIDEO] Using TCP transport for video...");
            Console.WriteLine("[VIDEO] TCP transport ready");
        }
        
        public async Task SwitchVideoTransport(int videoProtocol)
        {
            // The requested protocol is discarded, and the transport is always reinitialized as
            // TCP (0).
            _ = videoProtocol;
            Console.WriteLine("═══════════════════════════════════════");
            Console.WriteLine($"[VIDEO] Protocol change requested");
            Console.WriteLine($"   To: TCP (0)");
            Console.WriteLine("═══════════════════════════════════════");
            _videoProtocol = 0;
            await InitializeVideoTransport(_serverHost ?? "");
            Console.WriteLine($"[VIDEO] Protocol switched to TCP");
            Console.WriteLine($"   Ready to receive frames");
            Console.WriteLine("═══════════════════════════════════════");
        }
        public void OnClientResolutionChanged(int newWidth, int newHeight)
        {
        }
    }
}
