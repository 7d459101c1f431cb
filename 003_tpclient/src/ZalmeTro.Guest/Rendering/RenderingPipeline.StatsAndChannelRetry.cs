/*
 * Runs a once-per-second statistics loop for the video receive pipeline and manages retries for
 * the auxiliary video, audio and input TCP channels. Each stats tick turns per-interval counters
 * into rates and copies timing from a D3d11vaDecoder when one is active. It also watches for
 * packets that arrive without decoded frames, switches GPU snapshot mode on and off with
 * hysteresis, raises the two stats events, sends stream feedback and then clears the per-interval
 * counters. Channel retries carry the reconnect generation they were scheduled under and stop once
 * that generation changes, the control stage leaves Connected or the channel attaches. Per-channel
 * interlocked flags and one shared cancellation source coordinate the background retry tasks, and
 * exhausted retries may escalate to a transport reconnect limited by a cooldown.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Numerics;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using Concentus;
using NAudio.Wave;
using ZalmeTro.Guest;
using ZalmeTro.Guest.Clipboard;
using ZalmeTro.Guest.Decoding;
using ZalmeTro.Guest.FileTransfer;
using ZalmeTro.Guest.Input;
using ZalmeTro.Guest.Logging;
using ZalmeTro.Guest.Network;
using ZalmeTro.Network.Protocol;
using ZalmeTro.Guest.Audio;
using static NAudio.Wave.Mp3Frame;
using Microsoft.Win32;
using Vortice.Mathematics;

namespace ZalmeTro.Guest.Rendering
{
    public sealed partial class RenderingPipeline
    {
        /// <summary>
        /// Loops while _isReceiving holds. Rates divide by the measured time since the previous
        /// tick, not by a fixed second, so a late wake-up does not inflate them. For example, 62
        /// packets over 1.02 s gives about 60.8 receive fps, and 1,000,000 bytes over 1.0 s gives a
        /// bitrate of 8,000,000 bits per second.
        /// </summary>
        private async Task UpdateStatsLoop()
        {
            // The connection start time feeds the whole-connection average fps and duration later
            // in the loop. _lastStatsTime marks the start of the first interval.
            _connectionStartTime = DateTime.UtcNow;
            _lastStatsTime = DateTime.UtcNow;

            // The flag is checked only before each delay, so one full iteration can still run
            // after receiving stops.
            while (_isReceiving)
            {
                await Task.Delay(1000);

                var now = DateTime.UtcNow;
                var elapsedSeconds = (now - _lastStatsTime).TotalSeconds;

                // A non-positive interval skips the whole tick. Because _lastStatsTime and the
                // counters are then left alone, the skipped interval's counts fold into the next
                // tick's rates.
                if (elapsedSeconds > 0)
                {
                    var receiveFps = _packetsReceived / elapsedSeconds;
                    var decodeFps = _framesDecoded / elapsedSeconds;
                    var bitrate = (long)(_bytesReceived * 8 / elapsedSeconds);

                    // Captured once per tick so that the snapshot-mode logic further down acts on
                    // the same decoder instance whose timings were copied here.
                    D3d11vaDecoder? d3dDecoder = null;
                    if (_decoder is D3d11vaDecoder d3dCaptured)
                    {
                        d3dDecoder = d3dCaptured;
                        _currentParserSendLatencyMs = d3dDecoder.LastParserSendMs;
                        _currentReceiveDrainLatencyMs = d3dDecoder.LastReceiveDrainMs;
                        _currentReceiveCallLatencyMs = d3dDecoder.LastReceiveCallMs;
                        _currentGpuWrapLatencyMs = d3dDecoder.LastGpuWrapMs;
                        _currentGpuTextureRefLatencyMs = d3dDecoder.LastGpuTextureRefMs;
                        _currentGpuSnapshotPrepareLatencyMs = d3dDecoder.LastGpuSnapshotPrepareMs;
                        _currentGpuSnapshotCopySubmitLatencyMs = d3dDecoder.LastGpuSnapshotCopySubmitMs;
                        _currentGpuSnapshotFrameAllocLatencyMs = d3dDecoder.LastGpuSnapshotFrameAllocMs;
                        _currentFrameBuildLatencyMs = d3dDecoder.LastFrameBuildMs;
                        _currentFrameDispatchLatencyMs = d3dDecoder.LastFrameDispatchMs;
                        _currentGpuSnapshotCopyLatencyMs = d3dDecoder.LastGpuSnapshotCopyMs;
                        // The pool busy count is read as a running total, and the stats report
                        // only its growth since the last tick. For example, a total of 40 last
                        // tick and 47 now gives 7. Math.Max clamps the result to 0 when the total
                        // shrinks, such as after a decoder swap.
                        var snapshotBusyCountNow = d3dDecoder.SnapshotPoolBusyCount;
                        _currentSnapshotPoolBusyCount = Math.Max(0, snapshotBusyCountNow - _lastSnapshotPoolBusyTotal);
                        _lastSnapshotPoolBusyTotal = snapshotBusyCountNow;
                        _currentSnapshotModeActive = d3dDecoder.SnapshotModeActive;
                    }
                    else
                    {
                        // Without a D3D11 decoder, every decoder timing reads 0. The snapshot
                        // hysteresis counters and the busy-count baseline are also cleared, so a
                        // later D3D11 decoder starts from a clean state.
                        _currentParserSendLatencyMs = 0;
                        _currentReceiveDrainLatencyMs = 0;
                        _currentReceiveCallLatencyMs = 0;
                        _currentGpuWrapLatencyMs = 0;
                        _currentGpuTextureRefLatencyMs = 0;
                        _currentGpuSnapshotPrepareLatencyMs = 0;
                        _currentGpuSnapshotCopySubmitLatencyMs = 0;
                        _currentGpuSnapshotFrameAllocLatencyMs = 0;
                        _currentFrameBuildLatencyMs = 0;
                        _currentFrameDispatchLatencyMs = 0;
                        _currentGpuSnapshotCopyLatencyMs = 0;
                        _currentSnapshotModeActive = false;
                        _currentSnapshotPoolBusyCount = 0;
                        _snapshotPressureSeconds = 0;
                        _snapshotStableSeconds = 0;
                        _lastSnapshotPoolBusyTotal = 0;
                    }

                    // Exchange reads and zeroes the purge counter in one atomic step, so
                    // increments made by other threads between the read and the reset are not
                    // lost.
                    _currentPurgeEventsPerSecond = Interlocked.Exchange(ref _stalePurgeEventsSinceLastStats, 0);
                    var stats = new RenderingStats
                    {
                        ReceiveFps = receiveFps,
                        DecodeFps = decodeFps,
                        Bitrate = bitrate,
                        TotalPackets = _packetsReceived,
                        TotalFrames = _framesDecoded,
                        TotalBytes = _bytesReceived
                    };

                    // The basic stats event is raised before the watchdog and detailed stats,
                    // using the rates of this interval only.
                    OnStatsUpdated?.Invoke(stats);

                    // Watchdog: detect "packets flowing but can't decode" scenario
                    // This catches the case where VideoPacketReceived fires but decode never produces frames
                    if (stats.ReceiveFps >= 5.0 && stats.DecodeFps < 0.5)
                    {
                        // Counts consecutive ticks that show at least 5 receive fps with under 0.5
                        // decode fps. Any tick outside that condition resets it further down.
                        _consecutiveNoDecodeSeconds++;
                        // Only log on first occurrence and every 5 seconds thereafter
                        if (_consecutiveNoDecodeSeconds == 2 || _consecutiveNoDecodeSeconds % 5 == 0)
                        {
                            // DateTime.MinValue means nothing has been received yet, and it is
                            // printed as -1.0 rather than as a huge age.
                            var timeSinceLastPacket = _lastVideoPacketReceivedTime == DateTime.MinValue
                                ? -1.0
                                : (DateTime.UtcNow - _lastVideoPacketReceivedTime).TotalSeconds;
                            var timeSinceLastFrame = _lastFrameReceivedTime == DateTime.MinValue
                                ? -1.0
                                : (DateTime.UtcNow - _lastFrameReceivedTime).TotalSeconds;
                            // NOTE: Console diagnostics are relevant here. Keep these logs.
                            Console.WriteLine($"⚠️ [VIDEO] Packets arriving but no frames decoded ({_consecutiveNoDecodeSeconds}s). " +
                                $"ReceiveFps={stats.ReceiveFps:F1}, DecodeFps={stats.DecodeFps:F1}, " +
                                $"LastPacket={timeSinceLastPacket:F1}s, LastFrame={timeSinceLastFrame:F1}s");

                            string decoderAccel;
                            int decodeAttempts;
                            int decodeSuccess;
                            int decodeErrors;
                            // The four decoder counters are copied under the decoder state lock so
                            // that the logged values come from one consistent decoder state.
                            lock (_decoderStateLock)
                            {
                                decoderAccel = _decoder.HardwareAccel;
                                decodeAttempts = _decoder.DecodeAttempts;
                                decodeSuccess = _decoder.DecodeSuccess;
                                decodeErrors = _decoder.DecodeErrors;
                            }
                            Console.WriteLine($"   Decoder={decoderAccel}, Attempts={decodeAttempts}, Success={decodeSuccess}, Errors={decodeErrors}, " +
                                $"Reinit={_decoderReinitializing}, WaitingKeyframe={_waitingForKeyframe}, RecoveryParams={_recoveryParameterSetsObserved}");
                            Console.WriteLine($"   LastVideo: h264={_lastVideoH264Size}B, producedFrame={_lastPacketProducedDecodedFrame}, " +
                                $"noOutputPackets={_consecutivePacketsWithoutDecodedFrame}, " +
                                $"firstNalType={_lastVideoFirstNalType}, idr={_lastVideoHasIdr}, sps={_lastVideoHasSps}, pps={_lastVideoHasPps}, " +
                                $"prefix={ToHexPrefix(_lastVideoPrefix.AsSpan(0, _lastVideoPrefixLen), 24)}");
                            // The timestamp line is printed only when at least one capture or
                            // encode timestamp has been recorded.
                            if (_lastVideoCaptureUs != 0 || _lastVideoEncodeDoneUs != 0)
                            {
                                Console.WriteLine($"   LastTimestamps(us): capture={_lastVideoCaptureUs}, encodeDone={_lastVideoEncodeDoneUs}");
                            }

                            // Both suppression checks are evaluated before branching, and the
                            // window-interaction check also returns its reason through the out
                            // variable for the log line below.
                            var suppressDuringValidation = ShouldSuppressNoDecodeFailoverDuringResolutionValidation();
                            var suppressDuringWindowInteraction = TryGetNoDecodeFailoverSuppressionReason(out var windowInteractionSuppressionReason);

                            // While the pipeline is waiting for a keyframe, the watchdog asks the
                            // sender for an IDR frame, with force false, instead of failing over.
                            // The failover branch requires that no keyframe is pending, so the two
                            // actions never happen in the same tick.
                            if (_consecutiveNoDecodeSeconds >= 2 && _waitingForKeyframe && !_decoderReinitializing)
                            {
                                TrySendRecoveryIdrRequest($"waiting_keyframe_timeout:{_consecutiveNoDecodeSeconds}s", force: false);
                            }

                            // Failover is attempted only when the decoder is not already
                            // reinitializing, no keyframe is pending and neither suppression
                            // applies. The current server resolution is handed to the new decoder.
                            if (_consecutiveNoDecodeSeconds >= 2 &&
                                !_decoderReinitializing &&
                                !_waitingForKeyframe &&
                                !suppressDuringValidation &&
                                !suppressDuringWindowInteraction)
                            {
                                TryFailoverDecoder($"no_decode_timeout:{_consecutiveNoDecodeSeconds}s", _currentServerWidth, _currentServerHeight);
                            }
                            else if (_consecutiveNoDecodeSeconds >= 2 && suppressDuringValidation)
                            {
                                Console.WriteLine($"[PIPELINE] Suppressing no-decode failover during decoder resolution validation " +
                                    $"(seconds={_consecutiveNoDecodeSeconds}, expected={_pendingDecoderValidationWidth}x{_pendingDecoderValidationHeight}, " +
                                    $"previous={_pendingDecoderValidationPreviousWidth}x{_pendingDecoderValidationPreviousHeight}, " +
                                    $"droppedPrevious={_pendingDecoderValidationPreviousFrameDropCount})");
                            }
                            else if (_consecutiveNoDecodeSeconds >= 2 && suppressDuringWindowInteraction)
                            {
                                Console.WriteLine($"[PIPELINE] Suppressing no-decode failover during window interaction " +
                                    $"(seconds={_consecutiveNoDecodeSeconds}, reason={windowInteractionSuppressionReason})");
                            }
                        }
                    }
                    else
                    {
                        // Any tick that receives under 5 fps or decodes at least 0.5 fps ends the
                        // streak, so the next stall starts counting from zero.
                        _consecutiveNoDecodeSeconds = 0;
                    }

                    // averageFps divides cumulative decoded frames by the whole connection time.
                    // averageBitrate and currentFps use only this interval's counters, so
                    // averageBitrate is the last interval's rate despite its name.
                    var totalSeconds = (now - _connectionStartTime).TotalSeconds;
                    var averageFps = totalSeconds > 0 ? _totalFramesDecoded / totalSeconds : 0;
                    var averageBitrate = elapsedSeconds > 0 ? (long)(_bytesInLastSecond * 8 / elapsedSeconds) : 0;
                    var currentFps = elapsedSeconds > 0 ? _framesInLastSecond / elapsedSeconds : 0;
                    var assemblerStats = _connection.GetAssemblerStats();
                    // The dropped count is duplicate plus out-of-range chunks from the assembler.
                    // It is clamped to int.MaxValue so that the narrowing cast cannot wrap to a
                    // negative number.
                    var totalDropped = assemblerStats.DuplicateChunks + assemblerStats.OutOfRangeChunks;
                    _totalFramesDropped = totalDropped > int.MaxValue ? int.MaxValue : (int)totalDropped;

                    // Get FEC stats from video transport
                    var transportStats = _videoTransport?.GetStats();
                    // A missing video transport yields null stats, and every FEC figure falls back
                    // to 0.
                    var packetsReceived = transportStats?.PacketsReceived ?? 0;
                    var packetsLost = transportStats?.PacketsLost ?? 0;
                    var fecRecovered = transportStats?.FecRecovered ?? 0;
                    // Both values are percentages and guard their divisors. For example, 3 lost of
                    // 600 received gives 0.5% loss, and 2 recovered of those 3 lost gives about
                    // 66.7% recovery.
                    var packetLossRate = packetsReceived > 0 ? (packetsLost / (double)packetsReceived) * 100 : 0;
                    var recoveryRate = packetsLost > 0 ? (fecRecovered / (double)packetsLost) * 100 : 0;

                    double renderQueueLatencyMs;
                    double renderLatencyMs;
                    double clientQueueLatencyMs;
                    // The render metrics are written by other code under the same lock. Client
                    // queue latency is the decode queue plus the render queue, and it is stored
                    // back for reuse.
                    lock (_renderMetricsLock)
                    {
                        renderQueueLatencyMs = _currentRenderQueueLatencyMs;
                        renderLatencyMs = _currentRenderLatencyMs;
                        clientQueueLatencyMs = _currentDecodeQueueLatencyMs + _currentRenderQueueLatencyMs;
                        _currentClientQueueLatencyMs = clientQueueLatencyMs;
                    }

                    if (d3dDecoder != null)
                    {
                        if (d3dDecoder.SupportsGpuSnapshotMode)
                        {
                            // Pressure means decode at or above 22 ms, client queue at or above 52
                            // ms, or any stale purge. Stable means decode under 14 ms, queue under
                            // 24 ms and no purges. A sample in between counts as neither and
                            // resets both streaks.
                            var pressureNow = _currentDecodeLatencyMs >= 22.0 ||
                                              clientQueueLatencyMs >= 52.0 ||
                                              _currentPurgeEventsPerSecond >= 1;
                            var stableNow = _currentDecodeLatencyMs < 14.0 &&
                                            clientQueueLatencyMs < 24.0 &&
                                            _currentPurgeEventsPerSecond == 0;

                            // Each counter holds a run of consecutive qualifying seconds. Snapshot
                            // mode turns on after 2 pressure seconds and off after 5 stable
                            // seconds. For example, decode times of 25, 23 and 12 ms would enable
                            // it on the second tick.
                            _snapshotPressureSeconds = pressureNow ? _snapshotPressureSeconds + 1 : 0;
                            _snapshotStableSeconds = stableNow ? _snapshotStableSeconds + 1 : 0;

                            if (!d3dDecoder.SnapshotModeActive && _snapshotPressureSeconds >= 2)
                            {
                                d3dDecoder.SetGpuSnapshotMode(true);
                                // Clearing the stable streak on enable means the mode must see 5
                                // new stable seconds before it can be disabled again.
                                _snapshotStableSeconds = 0;
                                Log.Info($"[Phase19Shadow] gpu_snapshot_toggle enabled=true decode_ms={_currentDecodeLatencyMs:F1} client_queue_ms={clientQueueLatencyMs:F1} purge_per_sec={_currentPurgeEventsPerSecond}");
                            }
                            else if (d3dDecoder.SnapshotModeActive && _snapshotStableSeconds >= 5)
                            {
                                // Clearing the pressure streak on disable likewise requires 2 new
                                // pressure seconds before snapshot mode is re-enabled.
                                d3dDecoder.SetGpuSnapshotMode(false);
                                _snapshotPressureSeconds = 0;
                                Log.Info($"[Phase19Shadow] gpu_snapshot_toggle enabled=false decode_ms={_currentDecodeLatencyMs:F1} client_queue_ms={clientQueueLatencyMs:F1} purge_per_sec={_currentPurgeEventsPerSecond}");
                            }

                            _currentSnapshotModeActive = d3dDecoder.SnapshotModeActive;
                        }
                        else if (d3dDecoder.SnapshotModeActive)
                        {
                            d3dDecoder.SetGpuSnapshotMode(false);
                            _currentSnapshotModeActive = false;
                        }
                    }

                    // The detailed stats mix cumulative totals with per-interval values. When no
                    // transport stats exist, FecParityPackets reports 2 rather than 0.
                    var detailedStats = new DetailedStats
                    {
                        Resolution = _decoder.Width > 0 ? $"{_decoder.Width}x{_decoder.Height}" : "Unknown",
                        CurrentFps = currentFps,
                        Codec = _decoder.CodecName,
                        HardwareAccel = _decoder.HardwareAccel,
                        PixelFormat = _decoder.PixelFormat,
                        DecodeAttempts = _decoder.DecodeAttempts,
                        DecodeSuccess = _decoder.DecodeSuccess,
                        DecodeErrors = _decoder.DecodeErrors,
                        DecodeSuccessRate = _decoder.DecodeSuccessRate,
                        ConnectionSpeed = averageBitrate,
                        TotalBytesReceived = _totalBytesReceived,
                        PacketsReceived = _totalPacketsReceived,
                        TotalFrames = _totalFramesReceived,
                        DecodedFrames = _totalFramesDecoded,
                        DroppedFrames = _totalFramesDropped,
                        AssemblerCompletedFrames = assemblerStats.CompletedFrames,
                        AssemblerDuplicateChunks = assemblerStats.DuplicateChunks,
                        AssemblerOutOfRangeChunks = assemblerStats.OutOfRangeChunks,
                        AverageFps = averageFps,
                        AverageBitrate = averageBitrate,
                        ConnectionDuration = totalSeconds,
                        E2ELatencyMs = _currentE2ELatencyMs,
                        UserVisibleLatencyMs = _currentUserVisibleLatencyMs,
                        FreshnessLagMs = _currentFreshnessLagMs,
                        ServerLatencyMs = _currentServerLatencyMs,
                        TransportLatencyMs = _currentTransportLatencyMs,
                        NetworkLatencyMs = _currentNetworkLatencyMs,
                        DecodeQueueLatencyMs = _currentDecodeQueueLatencyMs,
                        RenderQueueLatencyMs = renderQueueLatencyMs,
                        ClientQueueLatencyMs = clientQueueLatencyMs,
                        DecodeLatencyMs = _currentDecodeLatencyMs,
                        ParserSendMs = _currentParserSendLatencyMs,
                        ReceiveDrainMs = _currentReceiveDrainLatencyMs,
                        GpuTextureRefMs = _currentGpuTextureRefLatencyMs,
                        GpuSnapshotPrepareMs = _currentGpuSnapshotPrepareLatencyMs,
                        GpuSnapshotCopySubmitMs = _currentGpuSnapshotCopySubmitLatencyMs,
                        GpuSnapshotFrameAllocMs = _currentGpuSnapshotFrameAllocLatencyMs,
                        FrameDispatchMs = _currentFrameDispatchLatencyMs,
                        GpuSnapshotCopyMs = _currentGpuSnapshotCopyLatencyMs,
                        SnapshotModeActive = _currentSnapshotModeActive,
                        PurgeEventsPerSecond = _currentPurgeEventsPerSecond,
                        SnapshotPoolBusyCount = _currentSnapshotPoolBusyCount,
                        RenderLatencyMs = renderLatencyMs,
                        PresentLatencyMs = _currentPresentLatencyMs,
                        VideoComposeLatencyMs = _currentVideoComposeLatencyMs,
                        SceneCpuLatencyMs = _currentSceneCpuLatencyMs,
                        ImGuiDrawLatencyMs = _currentImGuiDrawLatencyMs,
                        SceneStateLatencyMs = _currentSceneStateLatencyMs,
                        SceneVideoLatencyMs = _currentSceneVideoLatencyMs,
                        SceneInputLatencyMs = _currentSceneInputLatencyMs,
                        SceneUiLatencyMs = _currentSceneUiLatencyMs,
                        UiPrepLatencyMs = _currentUiPrepLatencyMs,
                        VideoPumpLatencyMs = _currentVideoPumpLatencyMs,
                        VideoPumpDequeueLatencyMs = _currentVideoPumpDequeueLatencyMs,
                        VideoPumpDecodeLatencyMs = _currentVideoPumpDecodeLatencyMs,
                        VideoDrainLatencyMs = _currentVideoDrainLatencyMs,
                        VideoPickupLatencyMs = _currentVideoPickupLatencyMs,
                        VideoMutexLatencyMs = _currentVideoMutexLatencyMs,
                        VideoRecreateLatencyMs = _currentVideoRecreateLatencyMs,
                        VideoEnsureLatencyMs = _currentVideoEnsureLatencyMs,
                        VideoCopyLatencyMs = _currentVideoCopyLatencyMs,
                        VideoConvertLatencyMs = _currentVideoConvertLatencyMs,
                        VideoFinalizeLatencyMs = _currentVideoFinalizeLatencyMs,
                        DecodePacketQueuePrepLatencyMs = _currentDecodePacketQueuePrepLatencyMs,
                        DecodePacketPayloadCopyLatencyMs = _currentDecodePacketPayloadCopyLatencyMs,
                        DecodePacketSubmitLatencyMs = _currentDecodePacketSubmitLatencyMs,
                        DecodePacketFinalizeLatencyMs = _currentDecodePacketFinalizeLatencyMs,
                        DecodePath = _decoder.DecodePath,
                        FecParityPackets = transportStats?.FecParityPackets ?? 2,
                        FecTotalPackets = packetsReceived,
                        FecLostPackets = packetsLost,
                        FecPacketLossRate = packetLossRate,
                        FecRecoveredFrames = fecRecovered,
                        FecRecoveryRate = recoveryRate
                    };

                    // Regression tracking runs before the event so that the warning and the
                    // published stats describe the same sample.
                    TrackLatencyRegression(detailedStats);

                    OnDetailedStats?.Invoke(detailedStats);

                    // Feedback is awaited inside the loop, so its duration lengthens the current
                    // tick and is measured in the next interval's elapsed time.
                    await SendStreamFeedbackAsync();

                    // The per-interval counters are cleared only after every consumer above has
                    // read them. Cumulative totals are left untouched.
                    _lastStatsTime = now;
                    _packetsReceived = 0;
                    _framesDecoded = 0;
                    _bytesReceived = 0;
                    _framesInLastSecond = 0;
                    _bytesInLastSecond = 0;
                }
            }
        }

        /// <summary>
        /// Counts consecutive samples whose end-to-end latency is at or above the threshold and
        /// logs a detailed breakdown once the run reaches the sample threshold. The run is not
        /// cleared after a warning, so a lasting regression logs again each time the cooldown
        /// expires. Stopping reception resets the run.
        /// </summary>
        private void TrackLatencyRegression(DetailedStats detailedStats)
        {
            if (!_isReceiving)
            {
                _consecutiveLatencyRegressionSamples = 0;
                return;
            }

            if (detailedStats.E2ELatencyMs >= LATENCY_REGRESSION_THRESHOLD_MS)
            {
                _consecutiveLatencyRegressionSamples++;
            }
            else
            {
                _consecutiveLatencyRegressionSamples = 0;
            }

            var now = DateTime.UtcNow;
            // Logging requires both a long enough run and an expired cooldown. Either check alone
            // is enough to return early.
            if (_consecutiveLatencyRegressionSamples < LATENCY_REGRESSION_SAMPLE_THRESHOLD ||
                (now - _lastLatencyRegressionLogTime) < LatencyRegressionLogCooldown)
            {
                return;
            }

            _lastLatencyRegressionLogTime = now;
            Log.Warning(
                $"[Phase19Shadow] latency_regression " +
                $"e2e_ms={detailedStats.E2ELatencyMs:F1} ui_ms={detailedStats.UserVisibleLatencyMs:F1} freshness_lag_ms={detailedStats.FreshnessLagMs:F1} " +
                $"server_ms={detailedStats.ServerLatencyMs:F1} transport_ms={detailedStats.TransportLatencyMs:F1} network_ms={detailedStats.NetworkLatencyMs:F1} " +
                $"decode_queue_ms={detailedStats.DecodeQueueLatencyMs:F1} render_queue_ms={detailedStats.RenderQueueLatencyMs:F1} client_queue_ms={detailedStats.ClientQueueLatencyMs:F1} " +
                $"decode_ms={detailedStats.DecodeLatencyMs:F1} render_ms={detailedStats.RenderLatencyMs:F1} present_ms={detailedStats.PresentLatencyMs:F1} " +
                $"video_compose_ms={detailedStats.VideoComposeLatencyMs:F1} scene_cpu_ms={detailedStats.SceneCpuLatencyMs:F1} imgui_draw_ms={detailedStats.ImGuiDrawLatencyMs:F1} " +
                $"scene_state_ms={detailedStats.SceneStateLatencyMs:F1} scene_video_ms={detailedStats.SceneVideoLatencyMs:F1} scene_input_ms={detailedStats.SceneInputLatencyMs:F1} " +
                $"scene_ui_ms={detailedStats.SceneUiLatencyMs:F1} ui_prep_ms={detailedStats.UiPrepLatencyMs:F1} " +
                $"video_pump_ms={detailedStats.VideoPumpLatencyMs:F1} video_pump_dequeue_ms={detailedStats.VideoPumpDequeueLatencyMs:F1} video_pump_decode_ms={detailedStats.VideoPumpDecodeLatencyMs:F1} video_drain_ms={detailedStats.VideoDrainLatencyMs:F1} video_pickup_ms={detailedStats.VideoPickupLatencyMs:F1} video_mutex_ms={detailedStats.VideoMutexLatencyMs:F1} " +
                $"video_recreate_ms={detailedStats.VideoRecreateLatencyMs:F1} video_ensure_ms={detailedStats.VideoEnsureLatencyMs:F1} video_copy_ms={detailedStats.VideoCopyLatencyMs:F1} " +
                $"video_convert_ms={detailedStats.VideoConvertLatencyMs:F1} video_finalize_ms={detailedStats.VideoFinalizeLatencyMs:F1} " +
                $"decode_packet_queue_prep_ms={detailedStats.DecodePacketQueuePrepLatencyMs:F1} decode_packet_payload_copy_ms={detailedStats.DecodePacketPayloadCopyLatencyMs:F1} " +
                $"decode_packet_submit_ms={detailedStats.DecodePacketSubmitLatencyMs:F1} decode_packet_finalize_ms={detailedStats.DecodePacketFinalizeLatencyMs:F1} " +
                $"queue_depth={_queuedFrames} dropped_old={_droppedFramesOld} dropped_queue={_droppedFramesByQueue} dropped_latency={_droppedFramesByLatency}");

        }

        /// <summary>
        /// Writes a rate-limited warning about a video payload that failed envelope parsing. It
        /// classifies the failure as shorter than the header, matching magic with a bad header, or
        /// wrong magic. The logged prefix is at most the first 4 bytes in hex, or EMPTY for no
        /// bytes.
        /// </summary>
        private void LogVideoEnvelopeParseFailure(ReadOnlySpan<byte> payload)
        {
            var now = DateTime.UtcNow;
            if ((now - _lastVideoEnvelopeParseFailureLogTime) < VideoEnvelopeParseLogCooldown)
            {
                return;
            }

            _lastVideoEnvelopeParseFailureLogTime = now;
            var prefixLen = Math.Min(4, payload.Length);
            var prefix = prefixLen > 0 ? Convert.ToHexString(payload.Slice(0, prefixLen)) : "EMPTY";
            // The length-of-4 check keeps ToUInt32 from reading past a payload with fewer than 4
            // bytes. BitConverter reads the bytes in the machine's byte order.
            var reason = payload.Length < VideoFrameEnvelope.HeaderSize
                ? "payload_too_small"
                : (payload.Length >= 4 && BitConverter.ToUInt32(payload.Slice(0, 4)) == VideoFrameEnvelope.Magic ? "invalid_envelope_header" : "invalid_magic");

            Log.Warning($"[Phase19Shadow] video_envelope_parse_failed reason={reason} size={payload.Length} prefix={prefix}");
        }

        /// <summary>
        /// The detail text is appended after a single space only when it is not blank, so the log
        /// line has no trailing space otherwise.
        /// </summary>
        private static void LogChannelConnectFailure(string channelType, string reason, string? detail = null)
        {
            var suffix = string.IsNullOrWhiteSpace(detail) ? string.Empty : $" {detail}";
            Log.Warning($"[Phase19Shadow] channel_connect_failed channel={channelType} reason={reason}{suffix}");
        }

        /// <summary>
        /// Maps a stage to its log token. Connected, and any value not listed, log as connected.
        /// </summary>
        private static string GetControlReconnectStageValue(ControlReconnectStage stage)
        {
            return stage switch
            {
                ControlReconnectStage.ReconnectingControl => "reconnecting_control",
                ControlReconnectStage.AttachingAux => "attaching_aux",
                ControlReconnectStage.Failed => "failed",
                _ => "connected"
            };
        }

        /// <summary>
        /// The stage is written under its lock, and the generation is published with Volatile.Write
        /// so that retry tasks on other threads comparing generations see the new value.
        /// </summary>
        private void TransitionControlReconnectStage(ControlReconnectStage stage, int generation, string reason)
        {
            lock (_controlReconnectStateLock)
            {
                _controlReconnectStage = stage;
            }

            Volatile.Write(ref _controlReconnectGeneration, generation);
            Log.Info($"[Phase19Shadow] control_reconnect_state stage={GetControlReconnectStageValue(stage)} generation={generation} reason={reason}");
        }

        private ControlReconnectStage GetControlReconnectStage()
        {
            lock (_controlReconnectStateLock)
            {
                return _controlReconnectStage;
            }
        }

        /// <summary>
        /// Retry tasks keep the generation they were scheduled with. A mismatch means a newer
        /// reconnect has started and the old task should stop.
        /// </summary>
        private bool IsReconnectGenerationCurrent(int generation)
        {
            return generation == Volatile.Read(ref _controlReconnectGeneration);
        }

        /// <summary>
        /// Attaching requires active reception, a connected and authenticated control connection,
        /// and a generation that is still current.
        /// </summary>
        private bool CanAttachAuxiliaryChannelForGeneration(int generation)
        {
            return _isReceiving && _connection.IsConnected && _connection.IsAuthenticated && IsReconnectGenerationCurrent(generation);
        }

        /// <summary>
        /// Adds two conditions to the attach check: auto reconnect must not be suppressed, and the
        /// stage must be Connected. No standalone retry proceeds during ReconnectingControl,
        /// AttachingAux or Failed.
        /// </summary>
        private bool ShouldAllowStandaloneAuxiliaryRetry(int generation)
        {
            return CanAttachAuxiliaryChannelForGeneration(generation) &&
                   !ShouldSuppressAutoReconnect &&
                   GetControlReconnectStage() == ControlReconnectStage.Connected;
        }

        /// <summary>
        /// Cancels every pending retry through the shared token and swaps in a new source under the
        /// lock, so schedulers read either the old token or the new one, never a disposed one.
        /// Exceptions from Cancel are swallowed. All schedule flags are then cleared so that new
        /// retries can be scheduled at once.
        /// </summary>
        private void ResetAuxiliaryChannelRetryLoop(string reason)
        {
            lock (_auxiliaryRetryLock)
            {
                try
                {
                    _auxiliaryChannelRetryCts.Cancel();
                }
                catch
                {
                }

                _auxiliaryChannelRetryCts.Dispose();
                _auxiliaryChannelRetryCts = new CancellationTokenSource();
            }

            ClearAuxiliaryChannelRetryFlags();
            Log.Info($"[Phase19Shadow] auxiliary_retry_reset reason={reason}");
        }

        /// <summary>
        /// Schedules a retry for each channel that is not attached. Audio is skipped when UDP audio
        /// transport is preferred.
        /// </summary>
        private void ScheduleDetachedAuxiliaryChannelRetries(int generation)
        {
            if (!_videoChannelAttached)
            {
                ScheduleAuxiliaryChannelRetry("video", generation);
            }

            if (!PreferUdpAudioTransport && !_audioChannelAttached)
            {
                ScheduleAuxiliaryChannelRetry("audio", generation);
            }

            if (!_inputChannelAttached)
            {
                ScheduleAuxiliaryChannelRetry("input", generation);
            }
        }

        /// <summary>
        /// Returns true when a control or auxiliary transport fault was recorded within the
        /// escalation window. A fault time still at DateTime.MinValue is far outside the window and
        /// counts as no fault.
        /// </summary>
        public bool ShouldEscalateFrameStallToControlReconnect()
        {
            var now = DateTime.UtcNow;
            if ((now - _lastControlTransportFaultUtc) <= TransportFaultEscalationWindow)
            {
                return true;
            }

            return (now - _lastAuxiliaryTransportFaultUtc) <= TransportFaultEscalationWindow;
        }

        /// <summary>
        /// The retry is tagged with the generation current at the moment of the disconnect, so a
        /// reconnect that starts later makes this retry stop.
        /// </summary>
        private void HandleAuxiliaryChannelDisconnected(string channelType)
        {
            LogAuxiliaryChannelDowngrade(channelType, "disconnected");
            ScheduleAuxiliaryChannelRetry(channelType, Volatile.Read(ref _controlReconnectGeneration));
        }

        /// <summary>
        /// The target names the fallback for each channel in the log. Unrecognized channel types
        /// log unknown.
        /// </summary>
        private void LogAuxiliaryChannelDowngrade(string channelType, string reason)
        {
            var target = channelType switch
            {
                "video" => "control_tcp_legacy",
                "audio" => "none",
                "input" => "none",
                _ => "unknown"
            };

            Log.Warning($"[Phase19Shadow] channel_downgraded channel={channelType} target={target} reason={reason}");
        }

        /// <summary>
        /// Starts one background retry loop for a channel. The schedule flag is tried last in the
        /// condition chain so that it is set only when every other precondition passes; otherwise
        /// it could be set and never cleared. The token is read under the retry lock so that it
        /// comes from the current source.
        /// </summary>
        private void ScheduleAuxiliaryChannelRetry(string channelType, int expectedGeneration)
        {
            if (!ShouldAllowStandaloneAuxiliaryRetry(expectedGeneration) ||
                string.IsNullOrWhiteSpace(_serverHost) ||
                string.IsNullOrWhiteSpace(_attachSessionToken) ||
                !TryMarkAuxiliaryChannelRetryScheduled(channelType))
            {
                return;
            }

            CancellationToken retryToken;
            lock (_auxiliaryRetryLock)
            {
                retryToken = _auxiliaryChannelRetryCts.Token;
            }

            _ = Task.Run(async () =>
            {
                try
                {
                    const int maxAttempts = AUXILIARY_CHANNEL_RETRY_ATTEMPTS;
                    for (var attempt = 1; attempt <= maxAttempts; attempt++)
                    {
                        // The delay table is indexed by attempt, and later attempts reuse the last
                        // entry. For example, with three delays, attempt 5 uses index 2.
                        var delay = AuxiliaryChannelRetryDelaysMs[Math.Min(attempt - 1, AuxiliaryChannelRetryDelaysMs.Length - 1)];
                        await Task.Delay(delay, retryToken);
                        // Conditions are checked again after each wait, because the generation,
                        // the stage or the attached state may have changed while the task slept.
                        if (!ShouldRetryAuxiliaryChannel(channelType, expectedGeneration))
                        {
                            return;
                        }

                        Console.WriteLine($"[PIPELINE] Retrying {channelType} TCP channel attach (attempt {attempt}/{maxAttempts})");
                        // Success is judged by the channel's attached flag after the attempt. A
                        // successful attempt ends the loop without escalating.
                        if (await TryAttachAuxiliaryChannelByTypeAsync(channelType, expectedGeneration))
                        {
                            Log.Info($"[Phase19Shadow] channel_recovered channel={channelType} attempt={attempt}");
                            return;
                        }
                    }

                    // Escalation happens only after every attempt has failed without an early
                    // return.
                    Log.Warning($"[Phase19Shadow] channel_retry_exhausted channel={channelType}");
                    MaybeEscalateAuxiliaryChannelFailure(channelType, "retry_exhausted", expectedGeneration);
                }
                catch (OperationCanceledException)
                {
                }
                catch (Exception ex)
                {
                    Log.Warning($"[Phase19Shadow] channel_retry_failed channel={channelType} message={SanitizeLogValue(ex.Message)}");
                }
                finally
                {
                    // Runs on success, exhaustion, cancellation and error alike, so a later
                    // disconnect can schedule a new retry for this channel.
                    ClearAuxiliaryChannelRetryScheduled(channelType);
                }
            }, retryToken);
        }

        /// <summary>
        /// Retries continue only while standalone retry is allowed and the channel is still
        /// detached. Unknown channel types stop at once.
        /// </summary>
        private bool ShouldRetryAuxiliaryChannel(string channelType, int expectedGeneration)
        {
            if (!ShouldAllowStandaloneAuxiliaryRetry(expectedGeneration))
            {
                return false;
            }

            return channelType switch
            {
                "video" => !_videoChannelAttached,
                "audio" => !_audioChannelAttached,
                "input" => !_inputChannelAttached,
                _ => false
            };
        }

        /// <summary>
        /// Forces a transport reconnect unless auto reconnect is suppressed or the generation is
        /// stale. The cooldown timestamp is shared by all channel types, so only one escalation
        /// happens per cooldown no matter which channel triggers it.
        /// </summary>
        private void MaybeEscalateAuxiliaryChannelFailure(string channelType, string reason, int expectedGeneration)
        {
            if (ShouldSuppressAutoReconnect || !CanAttachAuxiliaryChannelForGeneration(expectedGeneration))
            {
                return;
            }

            var now = DateTime.UtcNow;
            if ((now - _lastAuxiliaryReconnectEscalationUtc) < AuxiliaryReconnectEscalationCooldown)
            {
                return;
            }

            _lastAuxiliaryReconnectEscalationUtc = now;
            Log.Warning($"[Phase19Shadow] channel_retry_escalated channel={channelType} reason={reason}");
            ForceTransportReconnect($"aux_{channelType}_{reason}");
        }

        /// <summary>
        /// Reuses the stored attach parameters from the original session for each channel. The
        /// result comes from the channel's attached flag after the awaited call, and unknown types
        /// return false.
        /// </summary>
        private async Task<bool> TryAttachAuxiliaryChannelByTypeAsync(string channelType, int expectedGeneration)
        {
            switch (channelType)
            {
                case "video":
                    await TryAttachVideoChannelAsync(
                        _serverHost,
                        _attachSessionToken,
                        _attachPcSessionId,
                        _attachLeaseId,
                        _attachLeaseExpiresAt,
                        _attachDeviceEpoch,
                        _attachProducerVersion,
                        _attachCapabilityDeviceEpoch,
                        _attachCapabilityStructuredDecision,
                        expectedGeneration);
                    return _videoChannelAttached;
                case "audio":
                    await TryAttachAudioChannelAsync(
                        _serverHost,
                        _attachSessionToken,
                        _attachPcSessionId,
                        _attachLeaseId,
                        _attachLeaseExpiresAt,
                        _attachDeviceEpoch,
                        _attachProducerVersion,
                        _attachCapabilityDeviceEpoch,
                        _attachCapabilityStructuredDecision,
                        expectedGeneration);
                    return _audioChannelAttached;
                case "input":
                    await TryAttachInputChannelAsync(
                        _serverHost,
                        _attachSessionToken,
                        _attachPcSessionId,
                        _attachLeaseId,
                        _attachLeaseExpiresAt,
                        _attachDeviceEpoch,
                        _attachProducerVersion,
                        _attachCapabilityDeviceEpoch,
                        _attachCapabilityStructuredDecision,
                        expectedGeneration);
                    return _inputChannelAttached;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Compare-exchange moves a flag from 0 to 1, so among concurrent callers only the one that
        /// flips it gets true. Unknown types return false, which makes the scheduler return.
        /// </summary>
        private bool TryMarkAuxiliaryChannelRetryScheduled(string channelType)
        {
            return channelType switch
            {
                "video" => Interlocked.CompareExchange(ref _videoChannelRetryScheduled, 1, 0) == 0,
                "audio" => Interlocked.CompareExchange(ref _audioChannelRetryScheduled, 1, 0) == 0,
                "input" => Interlocked.CompareExchange(ref _inputChannelRetryScheduled, 1, 0) == 0,
                _ => false
            };
        }

        /// <summary>
        /// Releases one channel's flag. Unknown types are ignored.
        /// </summary>
        private void ClearAuxiliaryChannelRetryScheduled(string channelType)
        {
            switch (channelType)
            {
                case "video":
                    Interlocked.Exchange(ref _videoChannelRetryScheduled, 0);
                    break;
                case "audio":
                    Interlocked.Exchange(ref _audioChannelRetryScheduled, 0);
                    break;
                case "input":
                    Interlocked.Exchange(ref _inputChannelRetryScheduled, 0);
                    break;
            }
        }

        /// <summary>
        /// Clears all three flags at once, whether or not a retry task is still running.
        /// </summary>
        private void ClearAuxiliaryChannelRetryFlags()
        {
            Interlocked.Exchange(ref _videoChannelRetryScheduled, 0);
            Interlocked.Exchange(ref _audioChannelRetryScheduled, 0);
            Interlocked.Exchange(ref _inputChannelRetryScheduled, 0);
        }

        /// <summary>
        /// Limits these warnings to one every 5 seconds. The timestamp is shared by all input
        /// types, so only the first type seen in each window is logged.
        /// </summary>
        private void LogInputChannelUnavailable(string inputType)
        {
            var now = DateTime.UtcNow;
            if ((now - _lastInputChannelUnavailableLogTime) < TimeSpan.FromSeconds(5))
            {
                return;
            }

            _lastInputChannelUnavailableLogTime = now;
            Log.Warning($"[Phase19Shadow] input_channel_unavailable type={inputType} tcp_only=true");
        }

        /// <summary>
        /// Returns "-" for null or blank text and turns spaces, carriage returns and newlines into
        /// underscores, so the value stays a single key=value token. For example, "connection
        /// reset\r\n" becomes "connection_reset__".
        /// </summary>
        private static string SanitizeLogValue(string? value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return "-";
            }

            return value.Replace(' ', '_').Replace('\r', '_').Replace('\n', '_');
        }
    }
}
