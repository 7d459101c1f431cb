/*
 * Defers the disposal of decoded GPU frames until the GPU has passed the commands that use them,
 * and takes the D3D11 keyed mutexes that guard those frames' textures. A caller first takes
 * renderer ownership of a frame's keyed mutexes through the TryAcquire methods and then renders.
 * It then calls EnqueueDeferredGpuRelease, which ends an event query on the context and stores the
 * frame with it. Later calls to DrainCompleted poll each query and dispose the frame and query
 * once it reports completion. DisposeAll releases everything without waiting, and optional pacing
 * diagnostics are logged as plane zero-copy entries complete.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using Vortice.Direct3D11;
using ZalmeTro.Guest.Decoding;
using ZalmeTro.Guest.Logging;

namespace ZalmeTro.Guest.Rendering;

/// <summary>
/// Owns deferred D3D11 query/keyed-mutex release work for decoded GPU frames.
/// </summary>
public sealed class ClientGpuFrameReleaseQueue : IDisposable
{
    /// <summary>
    /// Age in milliseconds after which a still-pending plane zero-copy query gets an explicit Flush
    /// and a blocking-style re-query in DrainCompleted.
    /// </summary>
    private const long PlaneZeroCopyReleaseFlushThresholdMs = 8;
    /// <summary>
    /// The renderer acquires with PlaneD3dOwnerKey and hands a mutex back by releasing with
    /// PlaneCudaOwnerKey.
    /// </summary>
    private const ulong PlaneCudaOwnerKey = 0;
    private const ulong PlaneD3dOwnerKey = 1;
    /// <summary>
    /// The number of completion traces logged unconditionally before pacing logs are limited to
    /// entries that show pressure.
    /// </summary>
    private const int PlanePacingStartupSamples = 12;
    private const long PlanePacingQueueSlowThresholdMs = 16;
    private const long PlanePacingReleaseSlowThresholdMs = 8;

    private readonly Func<DecodedVideoFrame, string> _describeFrame;
    private readonly Func<Exception, bool> _isGraphicsDeviceRemoved;
    private readonly Func<bool> _isVideoDiagnosticsEnabled;
    /// <summary>
    /// Entries are kept in insertion order; DrainCompleted and DisposeAll walk the list from the
    /// end so RemoveAt does not shift entries not yet visited.
    /// </summary>
    private readonly List<PendingGpuRelease> _pendingGpuReleases = [];
    /// <summary>
    /// Counts every pacing log line written, including pressure logs, so pressure logs also use up
    /// the startup samples.
    /// </summary>
    private int _planeReleasePacingLogCount;

    public ClientGpuFrameReleaseQueue(
        Func<DecodedVideoFrame, string> describeFrame,
        Func<Exception, bool> isGraphicsDeviceRemoved,
        Func<bool> isVideoDiagnosticsEnabled)
    {
        _describeFrame = describeFrame ?? throw new ArgumentNullException(nameof(describeFrame));
        _isGraphicsDeviceRemoved = isGraphicsDeviceRemoved ?? throw new ArgumentNullException(nameof(isGraphicsDeviceRemoved));
        _isVideoDiagnosticsEnabled = isVideoDiagnosticsEnabled ?? throw new ArgumentNullException(nameof(isVideoDiagnosticsEnabled));
    }

    public int PendingCount => _pendingGpuReleases.Count;

    /// <summary>
    /// Returns true when the frame has no plane mutexes or the renderer already owns them. Both Y
    /// and UV must be taken with a zero timeout, so a busy mutex fails at once instead of blocking
    /// the render thread. On failure it logs and returns false, and the ownership flag stays unset.
    /// </summary>
    public bool TryAcquirePlaneKeyedMutexOwnership(DecodedVideoFrame frame)
    {
        if (frame.PlaneYKeyedMutex is null || frame.PlaneUVKeyedMutex is null)
        {
            return true;
        }

        if (frame.PlaneKeyedMutexOwnedByRenderer)
        {
            return true;
        }

        long keyedAcquireStart = Stopwatch.GetTimestamp();
        try
        {
            // Acquire both plane keyed mutexes all-or-nothing: if the second fails,
            // hand the first back to its producer.
            if (!frame.PlaneYKeyedMutex.TryAcquireSync(PlaneD3dOwnerKey, 0))
            {
                throw new TimeoutException("Plane Y keyed mutex not acquired.");
            }
            try
            {
                if (!frame.PlaneUVKeyedMutex.TryAcquireSync(PlaneD3dOwnerKey, 0))
                {
                    throw new TimeoutException("Plane UV keyed mutex not acquired.");
                }
            }
            catch
            {
                // Hand Y back so a failed UV acquire never leaves the renderer holding only one
                // plane; an error from this release is ignored so the original failure is what
                // gets rethrown.
                try
                {
                    frame.PlaneYKeyedMutex.ReleaseSync(PlaneCudaOwnerKey);
                }
                catch
                {
                }

                throw;
            }
        }
        catch (Exception ex)
        {
            Log.Warning(
                $"[ClientGpuFrameReleaseQueue] Plane keyed mutex acquire failed: {ex.Message} {_describeFrame(frame)}");
            return false;
        }

        // Only a successful acquire records the time and marks ownership, which lets later calls
        // return early through the ownership check.
        frame.PlaneKeyedAcquireMs =
            ElapsedMillisecondsSince(keyedAcquireStart);
        frame.PlaneKeyedMutexOwnedByRenderer = true;
        return true;
    }

    /// <summary>
    /// Single-texture counterpart of the plane acquire: a zero-timeout acquire with
    /// PlaneD3dOwnerKey, logging and returning false on failure.
    /// </summary>
    public bool TryAcquireTextureKeyedMutexOwnership(DecodedVideoFrame frame)
    {
        if (frame.TextureKeyedMutex is null)
        {
            return true;
        }

        if (frame.TextureKeyedMutexOwnedByRenderer)
        {
            return true;
        }

        long keyedAcquireStart = Stopwatch.GetTimestamp();
        try
        {
            if (!frame.TextureKeyedMutex.TryAcquireSync(PlaneD3dOwnerKey, 0))
            {
                throw new TimeoutException("Texture keyed mutex not acquired.");
            }
        }
        catch (Exception ex)
        {
            Log.Warning(
                $"[ClientGpuFrameReleaseQueue] Texture keyed mutex acquire failed: {ex.Message} {_describeFrame(frame)}");
            return false;
        }

        frame.TextureKeyedAcquireMs =
            ElapsedMillisecondsSince(keyedAcquireStart);
        frame.TextureKeyedMutexOwnedByRenderer = true;
        return true;
    }

    /// <summary>
    /// Picks the most specific identity available: owner and index, then index, then owner, then
    /// the debug sequence id, each followed by "#generation" when the generation is positive. For
    /// example, owner "dec", index 3 and generation 2 give "dec:3#2", while no owner, index -1,
    /// sequence 42 and generation 0 give "seq:42".
    /// </summary>
    public static string GetGpuReleaseLabel(DecodedVideoFrame frame)
    {
        string generationSuffix = frame.GpuSlotGeneration > 0
            ? $"#{frame.GpuSlotGeneration}"
            : string.Empty;
        if (!string.IsNullOrWhiteSpace(frame.GpuSlotOwner) && frame.GpuSlotIndex >= 0)
        {
            return $"{frame.GpuSlotOwner}:{frame.GpuSlotIndex}{generationSuffix}";
        }

        if (frame.GpuSlotIndex >= 0)
        {
            return $"slot:{frame.GpuSlotIndex}{generationSuffix}";
        }

        if (!string.IsNullOrWhiteSpace(frame.GpuSlotOwner))
        {
            return frame.GpuSlotOwner + generationSuffix;
        }

        return $"seq:{frame.DebugSequenceId}{generationSuffix}";
    }

    /// <summary>
    /// Lists each pending label with its age in ms, clamped at 0, for example "pendingGpuReleases=2
    /// [dec:3#2@5ms, slot:1@0ms]".
    /// </summary>
    public string DescribePendingReleases()
    {
        if (_pendingGpuReleases.Count == 0)
        {
            return "pendingGpuReleases=0";
        }

        long now = Environment.TickCount64;
        var sb = new System.Text.StringBuilder();
        sb.Append("pendingGpuReleases=");
        sb.Append(_pendingGpuReleases.Count);
        sb.Append(" [");
        for (int i = 0; i < _pendingGpuReleases.Count; i++)
        {
            if (i > 0)
            {
                sb.Append(", ");
            }

            PendingGpuRelease pending = _pendingGpuReleases[i];
            long age = Math.Max(0, now - pending.EnqueuedTick64);
            sb.Append(pending.Label);
            sb.Append("@");
            sb.Append(age);
            sb.Append("ms");
        }
        sb.Append("]");
        return sb.ToString();
    }

    /// <summary>
    /// Frames that need no deferral, or that arrive without a device or context, are disposed
    /// immediately. Otherwise an event query is ended on the context after the frame's rendering
    /// commands, and the frame is held until that query completes.
    /// </summary>
    public void EnqueueDeferredGpuRelease(DecodedVideoFrame frame, ID3D11Device device, ID3D11DeviceContext context)
    {
        if (!NeedsDeferredGpuRelease(frame) || device is null || context is null)
        {
            frame.Dispose();
            return;
        }

        try
        {
            string label = GetGpuReleaseLabel(frame);
            // A repeated label only produces a warning; both entries stay queued, and each is
            // drained independently.
            for (int i = 0; i < _pendingGpuReleases.Count; i++)
            {
                if (string.Equals(_pendingGpuReleases[i].Label, label, StringComparison.Ordinal))
                {
                    // Keep both releases queued; only report the reuse.
                    Log.Warning(
                        $"[ClientGpuFrameReleaseQueue] GPU release label reused before previous release completed: " +
                        $"label={label} {DescribePendingReleases()}");
                    break;
                }
            }

            var query = device.CreateQuery(new QueryDescription(QueryType.Event));
            context.End(query);
            _pendingGpuReleases.Add(new PendingGpuRelease
            {
                Label = label,
                EnqueuedTick64 = Environment.TickCount64,
                Frame = frame,
                Query = query,
            });
        }
        catch (Exception ex)
        {
            // Device removal is rethrown so the caller can handle recovery. Any other failure
            // falls back to disposing the frame immediately instead of leaking it.
            if (_isGraphicsDeviceRemoved(ex))
            {
                throw;
            }

            Log.Warning("[ClientGpuFrameReleaseQueue] Failed to enqueue deferred GPU release, disposing immediately: " +
                        ex.Message);
            frame.Dispose();
        }
    }

    /// <summary>
    /// Polls every entry once per call. A query is first checked with DoNotFlush so polling does
    /// not force a flush. A plane zero-copy entry aged 8 ms or more is flushed and checked again,
    /// for example one enqueued at tick 1000 and checked at tick 1009. The info log appears only on
    /// the first such attempt, but the flush repeats on every later pass.
    /// </summary>
    public void DrainCompleted(ID3D11DeviceContext context)
    {
        if (context is null || _pendingGpuReleases.Count == 0)
        {
            return;
        }

        for (int i = _pendingGpuReleases.Count - 1; i >= 0; i--)
        {
            PendingGpuRelease pending = _pendingGpuReleases[i];
            long queryAgeMs = Math.Max(0, Environment.TickCount64 - pending.EnqueuedTick64);
            bool completed;
            try
            {
                completed = context.GetData(pending.Query, IntPtr.Zero, 0, AsyncGetDataFlags.DoNotFlush).Success;

                if (!completed &&
                    IsPlaneZeroCopyFrame(pending.Frame) &&
                    queryAgeMs >= PlaneZeroCopyReleaseFlushThresholdMs)
                {
                    if (!pending.ForceFlushAttempted)
                    {
                        pending.ForceFlushAttempted = true;
                        Log.Info(
                            $"[ClientGpuFrameReleaseQueue] Forcing GPU release query flush for plane zero-copy: " +
                            $"label={pending.Label} ageMs={queryAgeMs}");
                    }

                    context.Flush();
                    completed = context.GetData(pending.Query, IntPtr.Zero, 0, AsyncGetDataFlags.None).Success;
                }
            }
            catch (Exception ex)
            {
                if (_isGraphicsDeviceRemoved(ex))
                {
                    throw;
                }

                // A failed check is treated as completed so the entry is disposed and cannot stay
                // in the queue forever.
                Log.Warning("[ClientGpuFrameReleaseQueue] GPU release query check failed, forcing cleanup: " + ex.Message);
                completed = true;
            }

            if (completed)
            {
                _pendingGpuReleases.RemoveAt(i);
                pending.Dispose();
                // The trace runs after Dispose and reads only timing fields already stored on the
                // frame.
                MaybeTracePlaneZeroCopyReleaseCompletion(pending, queryAgeMs);
            }
        }
    }

    /// <summary>
    /// Disposes all entries without checking their queries, then empties the list.
    /// </summary>
    public void DisposeAll()
    {
        if (_pendingGpuReleases.Count == 0)
        {
            return;
        }

        for (int i = _pendingGpuReleases.Count - 1; i >= 0; i--)
        {
            _pendingGpuReleases[i].Dispose();
        }
        _pendingGpuReleases.Clear();
    }

    public void Dispose()
    {
        DisposeAll();
    }

    private void MaybeTracePlaneZeroCopyReleaseCompletion(PendingGpuRelease pending, long queryAgeMs)
    {
        if (!_isVideoDiagnosticsEnabled())
        {
            return;
        }

        if (!IsPlaneZeroCopyFrame(pending.Frame))
        {
            return;
        }

        // Both spans are 0 unless the later timestamp is strictly greater, so unset or
        // out-of-order timestamps never produce negative values.
        long readyToPickupMs = pending.Frame.RenderPickupClientUnixMs > pending.Frame.FrameReadyClientUnixMs
            ? Math.Max(0, pending.Frame.RenderPickupClientUnixMs - pending.Frame.FrameReadyClientUnixMs)
            : 0;
        long renderMs = pending.Frame.RenderCompleteClientUnixMs > pending.Frame.RenderPickupClientUnixMs
            ? Math.Max(0, pending.Frame.RenderCompleteClientUnixMs - pending.Frame.RenderPickupClientUnixMs)
            : 0;

        // Any one slow timing, such as a query aged 8 ms or more or a native queue age of 16 ms or
        // more, or any count above 1 marks pressure.
        bool pressure = queryAgeMs >= PlanePacingReleaseSlowThresholdMs ||
                        pending.Frame.GpuQueueAgeMs >= PlanePacingQueueSlowThresholdMs ||
                        readyToPickupMs >= PlanePacingQueueSlowThresholdMs ||
                        pending.Frame.GpuCudaWaitMs >= PlanePacingReleaseSlowThresholdMs ||
                        pending.Frame.GpuCudaSignalMs >= PlanePacingReleaseSlowThresholdMs ||
                        pending.Frame.PlaneKeyedReleaseMs >= PlanePacingReleaseSlowThresholdMs ||
                        pending.Frame.GpuDisplayQueueDepth > 1 ||
                        pending.Frame.GpuReadySlotCount > 1 ||
                        pending.Frame.GpuInFlightSlotCount > 1;
        // The first 12 completions are always logged; after that only pressure entries are logged.
        if (!pressure && _planeReleasePacingLogCount >= PlanePacingStartupSamples)
        {
            return;
        }

        _planeReleasePacingLogCount++;
        Log.Info(
            $"[ClientGpuFrameReleaseQueue][PACE] release label={pending.Label} seq={pending.Frame.DebugSequenceId} " +
            $"queryAgeMs={queryAgeMs} readyToPickupMs={readyToPickupMs} renderMs={renderMs} " +
            $"nativeQueueAgeMs={pending.Frame.GpuQueueAgeMs} dq={pending.Frame.GpuDisplayQueueDepth} " +
            $"ready={pending.Frame.GpuReadySlotCount} inFlight={pending.Frame.GpuInFlightSlotCount} " +
            $"active={pending.Frame.GpuActiveSlotCount} cudaWaitMs={pending.Frame.GpuCudaWaitMs} " +
            $"cudaSignalMs={pending.Frame.GpuCudaSignalMs} keyedReleaseMs={pending.Frame.PlaneKeyedReleaseMs}");
    }

    /// <summary>
    /// Converts Stopwatch ticks to whole ms, rounding down. For example, 25,000 ticks at a
    /// frequency of 10,000,000 gives 2 ms, and a non-positive difference gives 0.
    /// </summary>
    private static int ElapsedMillisecondsSince(long startTimestamp)
    {
        long elapsedTicks = Stopwatch.GetTimestamp() - startTimestamp;
        if (elapsedTicks <= 0)
        {
            return 0;
        }

        return (int)(elapsedTicks * 1000L / Stopwatch.Frequency);
    }

    private static bool NeedsDeferredGpuRelease(DecodedVideoFrame frame)
    {
        // Only GPU frames with an OnDisposed callback are queued; all other frames are disposed at
        // once on enqueue.
        return frame.IsGpuFrame && frame.OnDisposed is not null;
    }

    private static bool IsPlaneZeroCopyFrame(DecodedVideoFrame frame)
    {
        return frame.IsGpuFrame && frame.PlaneYSRV is not null && frame.PlaneUVSRV is not null;
    }

    /// <summary>
    /// Pairs a held frame with the event query that gates its disposal.
    /// </summary>
    private sealed class PendingGpuRelease : IDisposable
    {
        public required string Label { get; init; }
        public required long EnqueuedTick64 { get; init; }
        public required DecodedVideoFrame Frame { get; init; }
        public required ID3D11Query Query { get; init; }
        /// <summary>
        /// Set on the first forced flush so the flush log line is written once per entry.
        /// </summary>
        public bool ForceFlushAttempted { get; set; }

        /// <summary>
        /// Each disposal swallows its own exception so a failing query dispose still lets the frame
        /// be disposed.
        /// </summary>
        public void Dispose()
        {
            try
            {
                Query.Dispose();
            }
            catch
            {
            }

            try
            {
                Frame.Dispose();
            }
            catch
            {
            }
        }
    }
}
