/*
 * Recovers and resizes the video decoder for the rendering pipeline: it debounces server
 * resolution changes and rebuilds or rebinds the decoder, defers and later applies NVDEC zero-copy
 * rearms, escalates to graphics device recovery when the D3D11 device is removed, and suspends
 * decoding around window resize hazards. Recovery requests store a pending action with a due time.
 * ServicePendingNvdecZeroCopyRearm and TryApplyPendingServerResolutionChange then act on it once
 * it is due, pushing it back or clearing it. _decoderStateLock guards swaps of _decoder, and
 * _nvdecZeroCopyRearmLock guards the pending-rearm fields. Device calls run under
 * GraphicsSynchronizationRoot, always taken inside _decoderStateLock and never the other way
 * round. Each successful recovery resets the same stream flags, clears the frame queue and then
 * sends a recovery handshake.
 */
using System.Drawing;
using System.IO.MemoryMappedFiles;
using System.Runtime.InteropServices;
using System.Text;
using Newtonsoft.Json;
using ZalmeTro.Guest.Clipboard;
using ZalmeTro.Guest.Decoding;
using Vortice.Direct3D11;
using Vortice.DXGI;
using Vortice.Mathematics;

namespace ZalmeTro.Guest.Rendering;

public sealed partial class RenderingPipeline : IClipboardLoopGuard, IDisposable
{
    /// <summary>
    /// Budget for NVDEC resume attempts after graphics recovery: up to
    /// NvdecGraphicsRecoveryRetryLimit grants per window, where the window is measured from the
    /// last granted attempt. Refused calls do not move the timestamp, so once
    /// NvdecGraphicsRecoveryRetryWindow has passed since the last grant the count starts again from
    /// zero.
    /// </summary>
    private bool ShouldAttemptNvdecResumeAfterGraphicsRecovery()
    {
        var now = DateTime.UtcNow;
        // MinValue means no attempt since the last reset, so the count always restarts here.
        if (_lastNvdecGraphicsRecoveryRetryUtc == DateTime.MinValue ||
            now - _lastNvdecGraphicsRecoveryRetryUtc > NvdecGraphicsRecoveryRetryWindow)
        {
            _nvdecGraphicsRecoveryRetryCount = 0;
        }

        if (_nvdecGraphicsRecoveryRetryCount >= NvdecGraphicsRecoveryRetryLimit)
            return false;

        _nvdecGraphicsRecoveryRetryCount++;
        _lastNvdecGraphicsRecoveryRetryUtc = now;
        return true;
    }

    /// <summary>
    /// Returns the budget to its unused state; the MinValue timestamp makes the next check restart
    /// the count.
    /// </summary>
    private void ResetNvdecGraphicsRecoveryRetries()
    {
        _nvdecGraphicsRecoveryRetryCount = 0;
        _lastNvdecGraphicsRecoveryRetryUtc = DateTime.MinValue;
    }

    /// <summary>
    /// Moves a pending rearm later but never earlier, and does nothing when no action is pending or
    /// the stored size is not positive. Example: already due at now+500ms, a call with 100ms finds
    /// now+100ms earlier than that and returns, keeping 500ms and the old reason.
    /// </summary>
    private void ReschedulePendingNvdecZeroCopyRearm(TimeSpan delay, string reason)
    {
        DateTime scheduledAtUtc;
        NvdecZeroCopyRearmAction action;
        int width;
        int height;
        lock (_nvdecZeroCopyRearmLock)
        {
            action = _pendingNvdecZeroCopyRearmAction;
            width = _pendingNvdecZeroCopyRearmWidth;
            height = _pendingNvdecZeroCopyRearmHeight;
            if (action == NvdecZeroCopyRearmAction.None || width <= 0 || height <= 0)
                return;

            // The comparison and the write stay under the lock, so two concurrent reschedules
            // cannot move the deadline backwards.
            scheduledAtUtc = DateTime.UtcNow + delay;
            if (_pendingNvdecZeroCopyRearmUtc >= scheduledAtUtc)
                return;

            _pendingNvdecZeroCopyRearmUtc = scheduledAtUtc;
            _pendingNvdecZeroCopyRearmReason = reason;
        }

        // Logging happens outside the lock and is rate limited by NvdecZeroCopyWaitLogCooldown, so
        // frequent polling does not flood the console.
        var now = DateTime.UtcNow;
        if (now - _lastNvdecZeroCopyRearmWaitLogUtc >= NvdecZeroCopyWaitLogCooldown)
        {
            _lastNvdecZeroCopyRearmWaitLogUtc = now;
            Console.WriteLine(
                $"[PIPELINE] Deferred NVDEC zero-copy rearm: action={action}, delayMs={delay.TotalMilliseconds:F0}, reason={reason}");
        }
    }

    /// <summary>
    /// Only asks an active NVDEC decoder to hold off its own rearm for the settle delay. Any
    /// pipeline-level pending rearm is left as it is and later sees that delay through
    /// TryGetPendingZeroCopyRearmDelay.
    /// </summary>
    public void NotifyGraphicsDeviceRecoveryCompleted(string reason)
    {
        lock (_decoderStateLock)
        {
            if (_decoder is NvdecSdkDecoder nvdecDecoder)
            {
                nvdecDecoder.DelayZeroCopyRearm(
                    NvdecZeroCopyGraphicsRecoverySettleDelay,
                    reason + ":graphics_device_recovered");
            }
        }
    }

    /// <summary>
    /// Polled entry point that applies a due pending rearm. The pending fields are copied under the
    /// rearm lock and all later decisions use that snapshot. The order is: due check, resize
    /// hazard, target size, device removal, the decoder's own delay, then resume or recover. On
    /// failure it reschedules, fails over to D3D11VA, or clears.
    /// </summary>
    public void ServicePendingNvdecZeroCopyRearm()
    {
        int currentTargetWidth;
        int currentTargetHeight;
        NvdecZeroCopyRearmAction action;
        string reason;
        int width;
        int height;
        DateTime scheduledAtUtc;

        lock (_nvdecZeroCopyRearmLock)
        {
            action = _pendingNvdecZeroCopyRearmAction;
            reason = _pendingNvdecZeroCopyRearmReason;
            width = _pendingNvdecZeroCopyRearmWidth;
            height = _pendingNvdecZeroCopyRearmHeight;
            scheduledAtUtc = _pendingNvdecZeroCopyRearmUtc;
        }

        // Nothing pending, or not yet due: return without touching any state.
        if (action == NvdecZeroCopyRearmAction.None)
            return;

        if (DateTime.UtcNow < scheduledAtUtc)
            return;

        // While a resize hazard suspend is active, only the resume that ends it may run; other
        // actions are polled again later.
        if (_resizeHazardDecodeSuspended && action != NvdecZeroCopyRearmAction.ResumeAfterResizeSuspend)
        {
            ReschedulePendingNvdecZeroCopyRearm(
                NvdecZeroCopyPendingRetryPoll,
                reason + ":resize_hazard_active");
            return;
        }

        // Falls back to the size stored when the rearm was scheduled if no current target can be
        // read.
        if (!TryGetDecoderRecoveryTargetSize(out currentTargetWidth, out currentTargetHeight))
        {
            currentTargetWidth = width;
            currentTargetHeight = height;
        }

        if (currentTargetWidth <= 0 || currentTargetHeight <= 0)
        {
            ReschedulePendingNvdecZeroCopyRearm(
                NvdecZeroCopyPendingRetryPoll,
                reason + ":target_unavailable");
            return;
        }

        // With a removed device, RecoverOutput is escalated to a full graphics recovery and NVDEC
        // is disabled for the session. The resume actions just wait a poll interval for the device
        // to come back.
        if (IsCurrentGraphicsDeviceRemoved(out var removedReasonText))
        {
            if (action == NvdecZeroCopyRearmAction.RecoverOutput)
            {
                ClearPendingNvdecZeroCopyRearm(restoreDecodeBlocked: false);
                PrepareDecoderForGraphicsDeviceRecovery(reason + ":await_graphics_recovery", disableNvdecForSession: true);
                RequestGraphicsDeviceRecovery("nvdec_zero_copy_recovery", currentTargetWidth, currentTargetHeight);
                Console.WriteLine(
                    $"[PIPELINE] NVDEC zero-copy rearm promoted to graphics recovery " +
                    $"(removedReason={removedReasonText}, target={currentTargetWidth}x{currentTargetHeight}, reason={reason})");
                return;
            }

            ReschedulePendingNvdecZeroCopyRearm(
                NvdecZeroCopyPendingRetryPoll,
                reason + ":device_removed");
            return;
        }

        var recovered = false;
        var rearmed = false;
        var recoverySummary = "unavailable";

        // Holding the decoder lock keeps _decoder from being swapped while it is resumed or
        // recovered.
        lock (_decoderStateLock)
        {
            // The decoder was replaced by a non-NVDEC one, so the pending rearm no longer applies
            // and is dropped.
            if (_decoder is not NvdecSdkDecoder nvdecDecoder)
            {
                ClearPendingNvdecZeroCopyRearm(restoreDecodeBlocked: true);
                return;
            }

            // The decoder's own remaining delay wins, with a floor of one poll interval. Example:
            // remainingMs 30 with a 100ms poll reschedules at 100ms.
            if (nvdecDecoder.TryGetPendingZeroCopyRearmDelay(out var remainingMs, out var blockReason))
            {
                ReschedulePendingNvdecZeroCopyRearm(
                    TimeSpan.FromMilliseconds(Math.Max(remainingMs, NvdecZeroCopyPendingRetryPoll.TotalMilliseconds)),
                    reason + ":decoder_blocked:" + blockReason);
                return;
            }

            // Resume actions rebind the device at the current target size, if a device exists, and
            // then resume decode. They count as rearmed without any success check from the
            // decoder.
            if (action is NvdecZeroCopyRearmAction.ResumeAfterGraphicsRecovery or
                NvdecZeroCopyRearmAction.ResumeAfterResizeSuspend)
            {
                if (_d3d11Device != null)
                {
                    ExecuteWithGraphicsSynchronization(() =>
                    {
                        _decoder.SetD3D11Device(_d3d11Device, currentTargetWidth, currentTargetHeight);
                    });
                }

                var resumeReason = action == NvdecZeroCopyRearmAction.ResumeAfterGraphicsRecovery
                    ? reason + ":delayed_graphics_recovery_resume"
                    : reason + ":delayed_resume";
                nvdecDecoder.ResumeDecodeAfterSuspend(resumeReason);
                rearmed = true;
                recoverySummary = action == NvdecZeroCopyRearmAction.ResumeAfterGraphicsRecovery
                    ? "resume_after_graphics_recovery"
                    : "resume_after_resize_suspend";
            }
            else if (action == NvdecZeroCopyRearmAction.RecoverOutput)
            {
                // RecoverOutput runs under graphics synchronization; the decoder reports success
                // and fills recoverySummary, which the code below parses.
                ExecuteWithGraphicsSynchronization(() =>
                {
                    recovered = nvdecDecoder.TryRecoverZeroCopyOutput(out recoverySummary);
                });
            }
        }

        // After success the stream restarts cleanly: frames are dropped until a keyframe,
        // validation is armed for the target size, and a handshake is sent. The retry budget is
        // kept for ResumeAfterGraphicsRecovery so that repeated graphics recoveries keep counting
        // toward the limit.
        if (rearmed || recovered)
        {
            ClearPendingNvdecZeroCopyRearm(restoreDecodeBlocked: true);
            if (action != NvdecZeroCopyRearmAction.ResumeAfterGraphicsRecovery)
                ResetNvdecGraphicsRecoveryRetries();
            _decoderReinitializing = true;
            _waitingForKeyframe = true;
            _recoveryParameterSetsObserved = false;
            _firstFrameDecoded = false;
            ClearFrameQueue();
            ArmDecoderValidation(currentTargetWidth, currentTargetHeight);
            SendDecoderRecoveryHandshake();

            Console.WriteLine(
                $"[PIPELINE] NVDEC zero-copy rearm applied: action={action}, summary={recoverySummary}, " +
                $"target={currentTargetWidth}x{currentTargetHeight}, reason={reason}");
            return;
        }

        // The decoder asked for more time in the form "rearm_delayed:<n>ms". Example:
        // "rearm_delayed:250ms" trims to "250" and reschedules 250ms. Text that cannot be parsed
        // falls back to the poll interval, and the result is never shorter than one poll.
        if (recoverySummary.StartsWith("rearm_delayed:", StringComparison.Ordinal))
        {
            if (!int.TryParse(
                    recoverySummary["rearm_delayed:".Length..].TrimEnd('m', 's'),
                    out var extensionMs))
            {
                extensionMs = (int)NvdecZeroCopyPendingRetryPoll.TotalMilliseconds;
            }

            ReschedulePendingNvdecZeroCopyRearm(
                TimeSpan.FromMilliseconds(Math.Max(extensionMs, NvdecZeroCopyPendingRetryPoll.TotalMilliseconds)),
                reason + ":decoder_rearm_delayed");
            return;
        }

        // Recovery failed outright, so the pending rearm is cleared first and a switch to D3D11VA
        // is attempted. If that switch succeeds, the pending rearm is cleared again with the
        // blocked state restored.
        ClearPendingNvdecZeroCopyRearm(restoreDecodeBlocked: false);

        if (TryFailoverDecoder(reason + ":prefer_d3d11va", currentTargetWidth, currentTargetHeight))
        {
            ClearPendingNvdecZeroCopyRearm(restoreDecodeBlocked: true);
            Console.WriteLine(
                $"[PIPELINE] NVDEC zero-copy rearm promoted to D3D11VA: " +
                $"summary={recoverySummary}, target={currentTargetWidth}x{currentTargetHeight}, reason={reason}");
            return;
        }

        // Neither recovery nor failover happened; the pending rearm is already cleared, so nothing
        // retries from here.
        Console.WriteLine(
            $"[PIPELINE] NVDEC zero-copy rearm no-op: action={action}, summary={recoverySummary}, " +
            $"target={currentTargetWidth}x{currentTargetHeight}, reason={reason}");
    }

    /// <summary>
    /// Debounces server resolution reports. A repeat of the pending size keeps the original due
    /// time, so a stream of identical reports cannot push it back. A new size restarts the timer,
    /// or makes it due at once when immediate is set. Non-positive sizes are ignored.
    /// </summary>
    private void SchedulePendingServerResolution(int targetWidth, int targetHeight, bool immediate = false)
    {
        if (targetWidth <= 0 || targetHeight <= 0)
            return;

        if (_pendingServerWidth == targetWidth && _pendingServerHeight == targetHeight)
            return;

        _pendingServerWidth = targetWidth;
        _pendingServerHeight = targetHeight;
        _pendingServerResolutionSinceUtc = DateTime.UtcNow;
        _pendingServerResolutionApplyUtc = immediate
            ? _pendingServerResolutionSinceUtc
            : _pendingServerResolutionSinceUtc.AddMilliseconds(ServerResolutionSettleMs);

        Console.WriteLine(
            $"[PIPELINE] Scheduled pending server resolution: {targetWidth}x{targetHeight} " +
            $"(applyAfter={(immediate ? 0 : ServerResolutionSettleMs)}ms)");
    }

    /// <summary>
    /// A zero width and height mean nothing is pending, which is the condition
    /// TryApplyPendingServerResolutionChange checks first.
    /// </summary>
    private void ClearPendingServerResolution()
    {
        _pendingServerWidth = 0;
        _pendingServerHeight = 0;
        _pendingServerResolutionSinceUtc = DateTime.MinValue;
        _pendingServerResolutionApplyUtc = DateTime.MinValue;
    }

    /// <summary>
    /// Polled; once the settle time has passed, the pending size is cleared before recovery starts,
    /// so a report arriving during recovery schedules a fresh change. Returns true only when a
    /// change was applied.
    /// </summary>
    private bool TryApplyPendingServerResolutionChange()
    {
        if (_pendingServerWidth <= 0 || _pendingServerHeight <= 0)
            return false;

        if (DateTime.UtcNow < _pendingServerResolutionApplyUtc)
        {
            return false;
        }

        var targetWidth = _pendingServerWidth;
        var targetHeight = _pendingServerHeight;
        ClearPendingServerResolution();

        Console.WriteLine($"[PIPELINE] Applying pending server resolution: {targetWidth}x{targetHeight}");
        BeginServerResolutionRecovery(targetWidth, targetHeight);
        _currentServerWidth = targetWidth;
        _currentServerHeight = targetHeight;
        return true;
    }

    /// <summary>
    /// Zeroes the frame-number trackers under the frame queue lock, plus the frame-ready and decode
    /// metadata, so ordering checks start fresh for a new stream generation.
    /// </summary>
    private void ResetFrameOrderingForStreamGeneration(string reason)
    {
        lock (_frameQueueLock)
        {
            _lastAcceptedVideoFrameNumber = 0;
            _lastAcceptedLiveVideoFrameNumber = 0;
            _lastVideoFrameNumber = 0;
        }

        _pendingDecodedSourceFrameNumber = 0;
        _lastFrameReadySourceFrameNumber = 0;
        _lastFrameReadyCaptureUnixUs = 0;
        ClearDecodeMetadata();
        Console.WriteLine("[PIPELINE] Reset video frame ordering reason=" + reason);
    }

    /// <summary>
    /// Restarts decoding for a new server size. The first-frame-rendered flag and the frame
    /// ordering are reset before the throttle check, so they are reset even when throttled. The
    /// throttled path keeps the current decoder, waits for a keyframe and arms validation, but
    /// sends no handshake and leaves the current server size unchanged.
    /// </summary>
    private void BeginServerResolutionRecovery(int targetWidth, int targetHeight)
    {
        Console.WriteLine($"[PIPELINE] Resolution change detected: {_decoder.Width}x{_decoder.Height} -> {targetWidth}x{targetHeight}");
        Console.WriteLine("[PIPELINE] Starting decoder reinit sequence...");

        // Atomic write so other threads that read the flag see the reset.
        Interlocked.Exchange(ref _firstFrameRenderedSentFlag, 0);
        ResetFrameOrderingForStreamGeneration($"resolution_change:{targetWidth}x{targetHeight}");

        if (ShouldThrottleDecoderRecovery($"resolution_change:{targetWidth}x{targetHeight}", targetWidth, targetHeight))
        {
            Console.WriteLine("[PIPELINE]    Resolution recovery throttled; keeping current decoder until debounce expires");
            _waitingForKeyframe = true;
            _firstFrameDecoded = false;
            ArmDecoderValidation(targetWidth, targetHeight);
            ClearFrameQueue();
            return;
        }

        _decoderReinitializing = true;
        Console.WriteLine("[PIPELINE]    Set reinit flag (dropping ALL frames)");

        ClearFrameQueue();
        Console.WriteLine("[PIPELINE]    Frame queue cleared");

        // Without a D3D11 device the decoder is neither recreated nor rebound; only the flags,
        // server size and handshake are updated.
        if (_d3d11Device != null)
        {
            Console.WriteLine($"[PIPELINE]    Reinitializing decoder to {targetWidth}x{targetHeight}...");
            // If recreation is skipped or fails, the existing decoder is rebound to the new size,
            // with locks taken in the usual order: decoder state, then graphics.
            if (!RecreateDecoderForResolutionChange(targetWidth, targetHeight))
            {
                lock (_decoderStateLock)
                {
                    ExecuteWithGraphicsSynchronization(() =>
                    {
                        _decoder.SetD3D11Device(_d3d11Device, targetWidth, targetHeight);
                    });
                }
            }
            ArmDecoderValidation(targetWidth, targetHeight);
            Console.WriteLine("[PIPELINE]    Decoder reinitialized");
        }

        _currentServerWidth = targetWidth;
        _currentServerHeight = targetHeight;

        SendDecoderRecoveryHandshake();
    }

    /// <summary>
    /// Handles a zero-copy output failure reported by the decoder. During reinit or keyframe wait
    /// it only drops queued frames. Under a resize hazard it defers, and with a removed device it
    /// escalates. Otherwise it suspends NVDEC and schedules a RecoverOutput rearm after the base
    /// delay.
    /// </summary>
    private void HandleNvdecZeroCopyRecoveryRequest(string log)
    {
        if (_decoderReinitializing || _waitingForKeyframe)
        {
            ClearFrameQueue();
            return;
        }

        if (_resizeHazardDecodeSuspended)
        {
            Console.WriteLine("[PIPELINE] NVDEC zero-copy recovery deferred during resize hazard (" + log + ")");
            return;
        }

        if (!TryGetDecoderRecoveryTargetSize(out var targetWidth, out var targetHeight))
        {
            Console.WriteLine("[PIPELINE] NVDEC zero-copy recovery skipped: target size unavailable (" + log + ")");
            return;
        }

        if (IsCurrentGraphicsDeviceRemoved(out var removedReasonText))
        {
            ClearPendingNvdecZeroCopyRearm(restoreDecodeBlocked: false);
            PrepareDecoderForGraphicsDeviceRecovery(log + ":await_graphics_recovery", disableNvdecForSession: true);
            Console.WriteLine(
                $"[PIPELINE] NVDEC zero-copy recovery deferred because current D3D11 device is removed " +
                $"(removedReason={removedReasonText}, target={targetWidth}x{targetHeight}, log={log})");
            RequestGraphicsDeviceRecovery("nvdec_zero_copy_recovery", targetWidth, targetHeight);
            return;
        }

        var prepared = false;
        lock (_decoderStateLock)
        {
            if (_decoder is NvdecSdkDecoder nvdecDecoder)
            {
                nvdecDecoder.SuspendDecodeForRecovery(log);
                nvdecDecoder.DelayZeroCopyRearm(
                    NvdecZeroCopyRecoveryBaseDelay,
                    log + ":initial_backoff");
                prepared = true;
            }
        }

        // The active decoder is not NVDEC, so there is no zero-copy output to recover and no state
        // is changed.
        if (!prepared)
            return;

        _decoderReinitializing = true;
        _waitingForKeyframe = true;
        _recoveryParameterSetsObserved = false;
        _firstFrameDecoded = false;
        ClearFrameQueue();
        // Validation is cleared here rather than armed; it is armed again when the rearm is
        // applied.
        ClearDecoderValidation();
        SchedulePendingNvdecZeroCopyRearm(
            NvdecZeroCopyRearmAction.RecoverOutput,
            log,
            targetWidth,
            targetHeight,
            NvdecZeroCopyRecoveryBaseDelay,
            true);
    }

    /// <summary>
    /// Builds a D3D11VA decoder bound to the current device and graphics lock but does not
    /// initialize it; CreateInitializedDecoder calls Initialize.
    /// </summary>
    private IVideoDecoder CreatePreferredD3d11vaDecoder(int targetWidth = 0, int targetHeight = 0)
    {
        return new D3d11vaDecoder(_codecName, _d3d11Device, true, GraphicsSynchronizationRoot, targetWidth, targetHeight);
    }

    /// <summary>
    /// Returns a ready decoder with events attached and the device bound. Auto defers the choice to
    /// HardwareDecoderFactory. Explicit choices are constructed and initialized here, and a failed
    /// Initialize disposes the decoder and throws. Exceptions propagate, and ReplaceDecoder catches
    /// them.
    /// </summary>
    private IVideoDecoder CreateInitializedDecoder(DecoderSelection selection, int targetWidth = 0, int targetHeight = 0)
    {
        if (selection == DecoderSelection.Auto)
        {
            var (decoder, markNvdecSdkDisabled) = HardwareDecoderFactory.CreateDecoder(
                _codecName,
                _useGpuPipe,
                _d3d11Device,
                GraphicsSynchronizationRoot,
                _sessionNvdecSdkDisabled,
                targetWidth,
                targetHeight);

            // The session stops trying the NVDEC SDK only when the factory flagged it and also
            // returned some other decoder.
            if (markNvdecSdkDisabled && decoder is not NvdecSdkDecoder)
                _sessionNvdecSdkDisabled = true;

            AttachDecoderEvents(decoder);
            if (_d3d11Device != null)
            {
                ExecuteWithGraphicsSynchronization(() =>
                {
                    decoder.SetD3D11Device(_d3d11Device, targetWidth, targetHeight);
                });
            }

            return decoder;
        }

        // Auto is handled above, so any other value not listed here throws.
        IVideoDecoder explicitDecoder = selection switch
        {
            DecoderSelection.NvdecSdk => new NvdecSdkDecoder(_codecName, true),
            DecoderSelection.D3d11va => CreatePreferredD3d11vaDecoder(targetWidth, targetHeight),
            DecoderSelection.Software => new SoftwareDecoder(_codecName),
            _ => throw new InvalidOperationException($"Unsupported decoder selection: {selection}")
        };

        if (!explicitDecoder.Initialize())
        {
            explicitDecoder.Dispose();
            throw new InvalidOperationException($"Failed to initialize decoder ({selection})");
        }

        AttachDecoderEvents(explicitDecoder);
        if (_d3d11Device != null)
        {
            ExecuteWithGraphicsSynchronization(() =>
            {
                explicitDecoder.SetD3D11Device(_d3d11Device, targetWidth, targetHeight);
            });
        }

        return explicitDecoder;
    }

    /// <summary>
    /// Serializes device work on the shared graphics lock object, or runs directly when none is
    /// set. Callers holding _decoderStateLock take this lock second.
    /// </summary>
    private void ExecuteWithGraphicsSynchronization(Action action)
    {
        var graphicsSync = GraphicsSynchronizationRoot;
        if (graphicsSync == null)
        {
            action();
            return;
        }

        lock (graphicsSync)
        {
            action();
        }
    }

    /// <summary>
    /// Log names for selections; Auto and any unlisted value map to "auto".
    /// </summary>
    private static string DecoderSelectionToLogValue(DecoderSelection selection)
    {
        return selection switch
        {
            DecoderSelection.NvdecSdk => "nvdec_sdk",
            DecoderSelection.D3d11va => "d3d11va",
            DecoderSelection.Software => "software",
            _ => "auto"
        };
    }

    /// <summary>
    /// Snapshot under the decoder lock; the decoder can change as soon as this returns.
    /// </summary>
    private bool IsNvdecSdkActive()
    {
        lock (_decoderStateLock)
        {
            return _decoder is NvdecSdkDecoder;
        }
    }

    /// <summary>
    /// Returns false without the GPU pipe, so the caller rebinds the existing decoder instead. An
    /// NVDEC decoder is recreated as NVDEC with a D3D11VA fallback, and any other decoder is
    /// replaced with D3D11VA.
    /// </summary>
    private bool RecreateDecoderForResolutionChange(int targetWidth, int targetHeight)
    {
        if (!_useGpuPipe)
            return false;

        if (IsNvdecSdkActive())
        {
            if (ReplaceDecoder(DecoderSelection.NvdecSdk, targetWidth, targetHeight, "resolution_change:nvdec_recreate"))
            {
                Console.WriteLine("[PIPELINE]    Recreated NVDEC SDK decoder for resolution change");
                return true;
            }

            Console.WriteLine("[PIPELINE]    NVDEC SDK recreate failed during resolution change; falling back to D3D11VA");
            return ReplaceDecoder(DecoderSelection.D3d11va, targetWidth, targetHeight, "resolution_change:nvdec_recreate_failed");
        }

        return ReplaceDecoder(DecoderSelection.D3d11va, targetWidth, targetHeight, "resolution_change:d3d11va_recreate");
    }

    /// <summary>
    /// Swaps in a new decoder and disposes the old one. The hazard flag and pending rearm are
    /// cleared before the swap. The old decoder's events are detached first, and it is then
    /// disposed under graphics sync outside the decoder lock. If creation throws, _decoder keeps
    /// the previous instance and false is returned, although the pending rearm has already been
    /// cleared.
    /// </summary>
    private bool ReplaceDecoder(
        DecoderSelection selection,
        int targetWidth,
        int targetHeight,
        string reason)
    {
        IVideoDecoder? previousDecoder = null;

        try
        {
            _resizeHazardDecodeSuspended = false;
            // The blocked state is restored and the retry budget reset only when moving away from
            // NVDEC.
            ClearPendingNvdecZeroCopyRearm(restoreDecodeBlocked: selection != DecoderSelection.NvdecSdk);
            if (selection != DecoderSelection.NvdecSdk)
                ResetNvdecGraphicsRecoveryRetries();
            lock (_decoderStateLock)
            {
                previousDecoder = _decoder;
                _decoder = CreateInitializedDecoder(selection, targetWidth, targetHeight);
            }

            if (previousDecoder != null)
            {
                DetachDecoderEvents(previousDecoder);
                ExecuteWithGraphicsSynchronization(previousDecoder.Dispose);
            }

            RefreshDecoderExecutionMode();
            Console.WriteLine(
                $"[PIPELINE] Decoder replaced: strategy={DecoderSelectionToLogValue(selection)}, " +
                $"target={targetWidth}x{targetHeight}, reason={reason}");
            return true;
        }
        catch (Exception ex)
        {
            Console.WriteLine(
                $"[PIPELINE] Decoder replacement failed: strategy={DecoderSelectionToLogValue(selection)}, " +
                $"reason={reason}, message={ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// Records the expected size for validation of decoded frames. The old size is kept only when
    /// it is valid and differs from the target, so stale frames can be counted. Example: decoder at
    /// 1280x720 with target 1920x1080 stores a previous size of 1280x720, and a target equal to the
    /// current size stores 0x0. Validation stays off when the target is not positive.
    /// </summary>
    private void ArmDecoderValidation(int targetWidth, int targetHeight)
    {
        var previousWidth = 0;
        var previousHeight = 0;
        lock (_decoderStateLock)
        {
            previousWidth = _decoder?.Width ?? 0;
            previousHeight = _decoder?.Height ?? 0;
        }

        _pendingDecoderValidationWidth = targetWidth;
        _pendingDecoderValidationHeight = targetHeight;
        _pendingDecoderValidationPreviousWidth = previousWidth > 0 && previousHeight > 0 &&
                                                 (previousWidth != targetWidth || previousHeight != targetHeight)
            ? previousWidth
            : 0;
        _pendingDecoderValidationPreviousHeight = _pendingDecoderValidationPreviousWidth > 0
            ? previousHeight
            : 0;
        _pendingDecoderValidationPreviousFrameDropCount = 0;
        _pendingDecoderValidation = targetWidth > 0 && targetHeight > 0;
    }

    /// <summary>
    /// Logs a summary only if stale frames at the previous size were dropped, then resets every
    /// validation field.
    /// </summary>
    private void ClearDecoderValidation()
    {
        if (_pendingDecoderValidationPreviousFrameDropCount > 0)
        {
            Console.WriteLine(
                $"[PIPELINE] Resolution validation stale-frame summary: " +
                $"expected={_pendingDecoderValidationWidth}x{_pendingDecoderValidationHeight}, " +
                $"previous={_pendingDecoderValidationPreviousWidth}x{_pendingDecoderValidationPreviousHeight}, " +
                $"droppedPrevious={_pendingDecoderValidationPreviousFrameDropCount}");
        }

        _pendingDecoderValidationWidth = 0;
        _pendingDecoderValidationHeight = 0;
        _pendingDecoderValidationPreviousWidth = 0;
        _pendingDecoderValidationPreviousHeight = 0;
        _pendingDecoderValidationPreviousFrameDropCount = 0;
        _pendingDecoderValidation = false;
    }

    /// <summary>
    /// No-decode failover stays suppressed for as long as resolution validation is pending.
    /// </summary>
    private bool ShouldSuppressNoDecodeFailoverDuringResolutionValidation()
    {
        return _pendingDecoderValidation;
    }

    /// <summary>
    /// Extends the suppression deadline but never shortens it. The reason is overwritten even when
    /// the deadline stays the same. Example: suppressed until now+2s and called with 500ms, the
    /// deadline stays now+2s but the new reason is shown.
    /// </summary>
    private void ExtendWindowInteractionNoDecodeSuppression(TimeSpan duration, string reason)
    {
        if (duration <= TimeSpan.Zero)
            return;

        var suppressedUntilUtc = DateTime.UtcNow.Add(duration);
        if (suppressedUntilUtc > _windowInteractionNoDecodeSuppressedUntilUtc)
            _windowInteractionNoDecodeSuppressedUntilUtc = suppressedUntilUtc;

        _windowInteractionNoDecodeSuppressionReason = reason;
    }

    /// <summary>
    /// Only the flags that are passed change, and each call also extends the suppression window, by
    /// default WindowInteractionNoDecodeSettleWindow.
    /// </summary>
    public void NotifyWindowInteractionStateChanged(
        string reason,
        bool? minimized = null,
        bool? resizeLoopActive = null,
        TimeSpan? settleWindow = null)
    {
        if (minimized.HasValue)
            _windowMinimized = minimized.Value;
        if (resizeLoopActive.HasValue)
            _windowResizeLoopActive = resizeLoopActive.Value;

        ExtendWindowInteractionNoDecodeSuppression(
            settleWindow ?? WindowInteractionNoDecodeSettleWindow,
            reason);
    }

    /// <summary>
    /// Reasons are checked in priority order: minimized, resize loop, resize hazard, then the timed
    /// window, whose text includes the remaining milliseconds.
    /// </summary>
    private bool TryGetNoDecodeFailoverSuppressionReason(out string reason)
    {
        if (_windowMinimized)
        {
            reason = "window_minimized";
            return true;
        }

        if (_windowResizeLoopActive)
        {
            reason = "window_resize_loop";
            return true;
        }

        if (_resizeHazardDecodeSuspended)
        {
            reason = "resize_hazard_decode_suspend";
            return true;
        }

        var remaining = _windowInteractionNoDecodeSuppressedUntilUtc - DateTime.UtcNow;
        if (remaining > TimeSpan.Zero)
        {
            reason = $"{_windowInteractionNoDecodeSuppressionReason} ({remaining.TotalMilliseconds:F0}ms remaining)";
            return true;
        }

        reason = string.Empty;
        return false;
    }

    /// <summary>
    /// Debounces recovery to the same target within LATENCY_REGRESSION_THRESHOLD_MS of the last
    /// unthrottled action. Throttled calls do not refresh the timestamp, and a different size
    /// always passes and becomes the new reference. Non-positive sizes are never throttled or
    /// recorded.
    /// </summary>
    private bool ShouldThrottleDecoderRecovery(string reason, int targetWidth, int targetHeight)
    {
        if (targetWidth <= 0 || targetHeight <= 0)
            return false;

        var now = DateTime.UtcNow;
        var elapsed = now - _lastDecoderRecoveryActionUtc;

        if (_lastDecoderRecoveryWidth == targetWidth &&
            _lastDecoderRecoveryHeight == targetHeight &&
            elapsed < TimeSpan.FromMilliseconds(LATENCY_REGRESSION_THRESHOLD_MS))
        {
            Console.WriteLine(
                $"[PIPELINE] Decoder recovery debounced reason={reason} target={targetWidth}x{targetHeight} " +
                $"elapsedMs={elapsed.TotalMilliseconds:F0}");
            return true;
        }

        _lastDecoderRecoveryActionUtc = now;
        _lastDecoderRecoveryWidth = targetWidth;
        _lastDecoderRecoveryHeight = targetHeight;
        return false;
    }

    /// <summary>
    /// A null device counts as not removed. The check reads DeviceRemovedReason and treats a
    /// failure code as removal. If reading it throws, the device is reported as not removed and the
    /// text carries the exception message.
    /// </summary>
    private bool IsCurrentGraphicsDeviceRemoved(out string removedReasonText)
    {
        removedReasonText = "device=null";
        if (_d3d11Device == null)
            return false;

        try
        {
            var removedReason = _d3d11Device.DeviceRemovedReason;
            removedReasonText = removedReason.ToString();
            return removedReason.Failure;
        }
        catch (Exception ex)
        {
            removedReasonText = "unavailable:" + ex.Message;
            return false;
        }
    }

    /// <summary>
    /// Parks the decoder while the device is rebuilt. Disabling NVDEC for the session makes later
    /// Auto creation pass that flag to the factory. The stream flags are reset and validation is
    /// cleared, so nothing decodes until a keyframe arrives after recovery.
    /// </summary>
    private void PrepareDecoderForGraphicsDeviceRecovery(string reason, bool disableNvdecForSession)
    {
        if (disableNvdecForSession)
            _sessionNvdecSdkDisabled = true;

        _resizeHazardDecodeSuspended = false;
        ClearPendingNvdecZeroCopyRearm(restoreDecodeBlocked: disableNvdecForSession);

        if (_decoder is NvdecSdkDecoder nvdecDecoder)
            nvdecDecoder.SuspendDecodeForRecovery(reason);

        _decoderReinitializing = true;
        _waitingForKeyframe = true;
        _recoveryParameterSetsObserved = false;
        _firstFrameDecoded = false;
        ClearFrameQueue();
        ClearDecoderValidation();
    }

    /// <summary>
    /// Non-positive sizes are ignored. Exceptions from the subscriber are caught and logged so they
    /// do not reach the caller's decode or recovery path.
    /// </summary>
    private void RequestGraphicsDeviceRecovery(string reason, int targetWidth, int targetHeight)
    {
        if (targetWidth <= 0 || targetHeight <= 0)
            return;

        try
        {
            OnGraphicsDeviceRecoveryRequested?.Invoke(reason, targetWidth, targetHeight);
        }
        catch (Exception ex)
        {
            Console.WriteLine("[PIPELINE] Graphics device recovery request callback failed: " + ex.Message);
        }
    }

    /// <summary>
    /// Returns true if already suspended or newly suspended. Returns false with no state change
    /// unless an NVDEC decoder has plane zero-copy active. The flag is set under the decoder lock
    /// so concurrent callers suspend only once.
    /// </summary>
    public bool TryBeginZeroCopyResizeSuspend(string reason = "resize_settle")
    {
        lock (_decoderStateLock)
        {
            if (_resizeHazardDecodeSuspended)
                return true;

            if (_decoder is not NvdecSdkDecoder nvdecDecoder || !nvdecDecoder.IsPlaneZeroCopyActive)
                return false;

            nvdecDecoder.SuspendDecodeForResizeHazard(reason);
            _resizeHazardDecodeSuspended = true;
        }

        _decoderReinitializing = true;
        _waitingForKeyframe = true;
        _recoveryParameterSetsObserved = false;
        _firstFrameDecoded = false;
        ClearFrameQueue();
        Console.WriteLine("[PIPELINE] Resize hazard detected, suspending NVDEC plane zero-copy decode (reason=" + reason + ")");
        return true;
    }

    /// <summary>
    /// Clears the hazard flag first and then picks one of three paths. If the decoder changed,
    /// nothing else happens. With no target size, decode resumes at once without a rearm. Otherwise
    /// the decoder's rearm is delayed and a ResumeAfterResizeSuspend is scheduled;
    /// ServicePendingNvdecZeroCopyRearm later resumes decode.
    /// </summary>
    public void EndZeroCopyResizeSuspend(string reason = "resize_settle")
    {
        if (!_resizeHazardDecodeSuspended)
            return;

        _resizeHazardDecodeSuspended = false;

        if (!IsNvdecSdkActive())
        {
            Console.WriteLine("[PIPELINE] Resize hazard cleared after decoder changed; skipping NVDEC rearm (" + reason + ")");
            return;
        }

        if (!TryGetDecoderRecoveryTargetSize(out var targetWidth, out var targetHeight))
        {
            lock (_decoderStateLock)
            {
                if (_decoder is NvdecSdkDecoder nvdecDecoder)
                    nvdecDecoder.ResumeDecodeAfterSuspend(reason + ":no_target");
            }

            Console.WriteLine("[PIPELINE] Resize hazard cleared but target size unavailable; resumed decoder without zero-copy rearm (" + reason + ")");
            return;
        }

        lock (_decoderStateLock)
        {
            if (_decoder is not NvdecSdkDecoder nvdecDecoder)
            {
                Console.WriteLine("[PIPELINE] Resize hazard cleared but NVDEC decoder is no longer active (" + reason + ")");
                return;
            }

            nvdecDecoder.DelayZeroCopyRearm(
                NvdecZeroCopyResizeRearmDelay,
                reason + ":resize_settle");
        }

        SchedulePendingNvdecZeroCopyRearm(
            NvdecZeroCopyRearmAction.ResumeAfterResizeSuspend,
            reason,
            targetWidth,
            targetHeight,
            NvdecZeroCopyResizeRearmDelay,
            false);

        Console.WriteLine("[PIPELINE] Resize hazard cleared, scheduling NVDEC plane zero-copy rearm (" + reason + ")");
    }
}
