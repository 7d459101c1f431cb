/*
 * Takes video frames from the receive path, drops them while the recovery gate is closed, strips
 * an optional 16-byte timestamp header, records timing and byte counters, classifies the H.264
 * prefix and queues a packet for the decode side. Queue admission runs under _frameQueueLock and,
 * when the latest-frame preference is on, can purge the queue before a keyframe, swap queued
 * non-reference frames for the newest one, or hand off to recovery. Recovery either promotes a
 * queued recovery frame or clears the queue, flushes the decoder under _decoderStateLock and sends
 * a recovery handshake. The rest handles the time-sync exchange, which pairs one pending send time
 * with its response, plus connection rejection, terminal disconnect reasons and a JSON
 * planned-disconnect request whose ack arrives through a single pending TaskCompletionSource slot.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using ZalmeTro.Guest.Audio;
using ZalmeTro.Guest.Clipboard;
using ZalmeTro.Guest.Decoding;
using ZalmeTro.Guest.Input;
using ZalmeTro.Guest.Network;
using ZalmeTro.Guest.Logging;
using ZalmeTro.Network.Protocol;
using Vortice.Mathematics;
using static Vortice.Direct3D11.D3D11;

namespace ZalmeTro.Guest.Rendering
{
    /// <summary>
    /// 완전한 렌더링 파이프라인
    /// ZalmeTro 연결 → H.264 디코딩 → D3D11 표시
    /// </summary>
    public sealed partial class RenderingPipeline : IClipboardLoopGuard, IDisposable
    {
        /// <summary>
        /// Runs on the receive thread and only queues work, so decoding cost never blocks packet
        /// reception; the frame array itself becomes the packet's Data, with the payload located by
        /// offset and length.
        /// </summary>
        private void HandleVideoFrame(byte[] frameData, uint frameNumber, bool isKeyframe)
        {
            // ★★★ Keyframe 판단: NAL type 7(SPS)/8(PPS) 포함 여부 ★★★
            // Host keyframe은 SPS+PPS+IDR로 구성됨 (keyframe_has_sps_pps=1)
            // UDP 패킷 순서가 바뀔 수 있으니 패킷 자체의 NAL 정보로 2중 확인
            bool firstNalIsSps = false, firstNalIsPps = false;
            // When a timestamp header is recognised, the NAL start-code check below looks 16 bytes
            // further in, past the header.
            int nalOffset = TryParseVideoTimestampHeader(frameData, out _, out _) ? 16 : 0;
            // Four-byte start code 00 00 00 01: the NAL header byte follows it, and its low five
            // bits give the NAL type, e.g. 0x67 & 0x1F = 7 (SPS) and 0x68 & 0x1F = 8 (PPS).
            if (frameData.Length - nalOffset > 5 && frameData[nalOffset] == 0 && frameData[nalOffset + 1] == 0 && frameData[nalOffset + 2] == 0 && frameData[nalOffset + 3] == 1) {
                int nalType = frameData[nalOffset + 4] & 0x1F;
                if (nalType == 7) firstNalIsSps = true;
                if (nalType == 8) firstNalIsPps = true;
            }
            else if (frameData.Length - nalOffset > 4 && frameData[nalOffset] == 0 && frameData[nalOffset + 1] == 0 && frameData[nalOffset + 2] == 1) {
                int nalType = frameData[nalOffset + 3] & 0x1F;
                if (nalType == 7) firstNalIsSps = true;
                if (nalType == 8) firstNalIsPps = true;
            }

            // Frames the gate rejects leave before _lastVideoFrameNumber, timing or any byte
            // counter changes, so ignored frames never show up in bandwidth statistics.
            if (!AdvanceRecoveryGate(isKeyframe, firstNalIsSps || firstNalIsPps, "pull"))
            {
                // Logging is thinned to frames numbered 1, 31, 61 and so on (frameNumber % 30 ==
                // 1) plus keyframes, and only while waiting for a keyframe and the frame does not
                // start with a parameter set.
                if (_waitingForKeyframe && !firstNalIsSps && !firstNalIsPps && ((frameNumber % 30 == 1) || isKeyframe))
                {
                    // Elapsed wait is measured from _resolutionChangeStartTime, so the figure is
                    // only meaningful after a resolution change has set it.
                    var waitTimePull = (DateTime.UtcNow - _resolutionChangeStartTime).TotalMilliseconds;
                    string frameTypePull = isKeyframe ? "KeyFrame(No SPS/PPS)" : "P-Frame";
                    Log.Info($"[VIDEO] {frameTypePull} #{frameNumber} IGNORED (waiting for recovery boundary, waited {waitTimePull:F0}ms)");
                }
                return;
            }

            _lastVideoFrameNumber = frameNumber;
            // Receive time is stamped before parsing so that transport latency includes none of
            // the work below.
            long packetReceiveUnixMs = TimeSync.GetCurrentUnixMs();
            long captureUnixUs = 0;
            long encodeCompleteUnixUs = 0;
            int payloadOffset = 0;
            int payloadLength = frameData.Length;

            // Without a header both timestamps stay 0 and the whole array is payload, which makes
            // UpdateTransportTiming zero the latency figures.
            if (TryParseVideoTimestampHeader(frameData, out captureUnixUs, out encodeCompleteUnixUs))
            {
                payloadOffset = 16;
                payloadLength = frameData.Length - payloadOffset;
            }

            UpdateTransportTiming(captureUnixUs, encodeCompleteUnixUs, packetReceiveUnixMs);

            // ★★★ 핵심: ReceiveLoop 스레드에서는 큐잉만 수행 ★★★
            _totalPacketsReceived++;
            // All byte counters use the payload length, so the 16 header bytes are never counted
            // as video data.
            _totalBytesReceived += payloadLength;
            _bytesInLastSecond += payloadLength;
            _packetsReceived++;
            _bytesReceived += payloadLength;

            int nalUnitType;
            bool isRecoveryFrame;
            bool hasSps;
            bool hasPps;
            VideoFrameKind frameKind;
            // Analysis sees only the payload span; it may promote the packet to a keyframe through
            // isRecoveryFrame even when the host flag was false.
            AnalyzeH264Prefix(
                frameData.AsSpan(payloadOffset, payloadLength),
                out nalUnitType,
                out isRecoveryFrame,
                out hasSps,
                out hasPps,
                out frameKind);

            // The packet's IsKeyframe is the host flag OR the analysed recovery flag, and it
            // carries the transport latency just computed by UpdateTransportTiming.
            var packet = new VideoFramePacket
            {
                Data = frameData,
                Offset = payloadOffset,
                Length = payloadLength,
                FrameNumber = frameNumber,
                IsKeyframe = isKeyframe || isRecoveryFrame,
                FrameKind = frameKind,
                PacketReceiveClientUnixMs = packetReceiveUnixMs,
                CaptureUnixUs = captureUnixUs,
                EncodeCompleteUnixUs = encodeCompleteUnixUs,
                TransportLatencyMs = _currentTransportLatencyMs
            };

            EnqueueVideoPacket(packet);
        }

        /// <summary>
        /// Stores the latest capture and encode-complete timestamps and derives server-side and
        /// transport latency, both only when a full timestamp pair is present.
        /// </summary>
        private void UpdateTransportTiming(long captureUnixUs, long encodeCompleteUnixUs, long packetReceivedClientUnixMs)
        {
            _lastVideoCaptureUs = captureUnixUs;
            _lastVideoEncodeDoneUs = encodeCompleteUnixUs;
            _currentCaptureUnixUs = captureUnixUs;

            // Both timestamps must be positive; otherwise both latencies are reset to 0 so a frame
            // without a header never reports a stale value from an earlier frame.
            if (captureUnixUs > 0 && encodeCompleteUnixUs > 0)
            {
                // Server latency spans capture to encode-complete, both in microseconds from the
                // host.
                _currentServerLatencyMs = TimeSync.CalculateLatencyMsFromUs(captureUnixUs, encodeCompleteUnixUs);
                _currentTransportLatencyMs = EstimateTransportLatencyMs(encodeCompleteUnixUs, packetReceivedClientUnixMs);
            }
            else
            {
                _currentServerLatencyMs = 0;
                _currentTransportLatencyMs = 0;
            }

            // Keep legacy field for compatibility, but report transport latency only.
            _currentNetworkLatencyMs = _currentTransportLatencyMs;
        }

        /// <summary>
        /// Admission decisions are made under _frameQueueLock, while recovery and the consumer
        /// wake-up run after the lock is released; recovery takes _frameQueueLock again inside
        /// TryPromoteQueuedRecoveryFrame and also takes _decoderStateLock.
        /// </summary>
        private void EnqueueVideoPacket(VideoFramePacket packet)
        {
            bool shouldSignal = false;
            bool shouldRecover = false;
            string recoveryReason = string.Empty;
            int recoveryQueueDepth = 0;
            long recoveryLatencyMs = 0;
            // Read once before locking, so every branch below sees the same preference for this
            // packet.
            bool prefersLatestFrameQueue = ShouldPreferLatestFrameQueue();

            lock (_frameQueueLock)
            {
                // Rejected packets return without signalling, so the consumer is never woken for
                // them.
                if (!TryAcceptIncomingVideoPacket_NoLock(packet))
                    return;

                // Under latest-frame preference, a fresh keyframe makes every older queued frame
                // redundant; e.g. four queued frames are cleared, both drop counters rise by 4 and
                // one purge event is recorded. This is skipped while the first frame has not yet
                // been presented.
                if (prefersLatestFrameQueue && packet.IsKeyframe && _queuedFrames > 0 && !IsWaitingForFirstFramePresentation())
                {
                    var purgedFrames = _queuedFrames;
                    ClearFrameQueueLocked();
                    _droppedFramesByQueue += purgedFrames;
                    _totalFramesDropped += purgedFrames;
                    Interlocked.Increment(ref _stalePurgeEventsSinceLastStats);

                    var now = DateTime.UtcNow;
                    // All low-latency drop messages share one timestamp, limiting them to one line
                    // per second in total.
                    if ((now - _lastLowLatencyDropLogTime).TotalMilliseconds >= 1000)
                    {
                        Log.Info($"[VIDEO] Purged queued frames before fresh keyframe frame={packet.FrameNumber} purged={purgedFrames}");
                        _lastLowLatencyDropLogTime = now;
                    }
                }

                // A new non-reference frame replaces queued non-reference frames regardless of the
                // latest-frame preference; e.g. queue [P, N, N, IDR] plus incoming N becomes [P,
                // IDR, N] with 2 dropped.
                if (packet.FrameKind == VideoFrameKind.NonReference && _queuedFrames > 0 && !IsWaitingForFirstFramePresentation())
                {
                    var retainedFrames = new List<VideoFramePacket>();
                    var droppedDisposableFrames = 0;

                    while (_frameQueue.TryDequeue(out var queuedPacket))
                    {
                        // Non-reference frames flagged as keyframes are kept, so a recovery point
                        // is never discarded here.
                        if (queuedPacket.FrameKind == VideoFrameKind.NonReference && !queuedPacket.IsKeyframe)
                        {
                            droppedDisposableFrames++;
                            continue;
                        }

                        retainedFrames.Add(queuedPacket);
                    }

                    // Retained frames are re-enqueued in their original order, keeping the decode
                    // chain of reference frames intact.
                    foreach (var retainedFrame in retainedFrames)
                        _frameQueue.Enqueue(retainedFrame);

                    if (droppedDisposableFrames > 0)
                    {
                        _droppedFramesByQueue += droppedDisposableFrames;
                        _totalFramesDropped += droppedDisposableFrames;
                        _disposableFramesDropped += droppedDisposableFrames;

                        var now = DateTime.UtcNow;
                        if ((now - _lastLowLatencyDropLogTime).TotalMilliseconds >= 1000)
                        {
                            Log.Info($"[VIDEO] Replaced queued non-reference frames count={droppedDisposableFrames} latest_frame={packet.FrameNumber}");
                            _lastLowLatencyDropLogTime = now;
                        }
                    }

                    // The new frame always goes last, and _queuedFrames is resynced from the real
                    // queue count after the rebuild.
                    _frameQueue.Enqueue(packet);
                    _queuedFrames = _frameQueue.Count;
                    _lastQueuedFrameKind = packet.FrameKind;
                    shouldSignal = true;
                }
                else if (packet.IsKeyframe || !prefersLatestFrameQueue)
                {
                    _frameQueue.Enqueue(packet);
                    _queuedFrames = _frameQueue.Count;
                    _lastQueuedFrameKind = packet.FrameKind;
                    shouldSignal = true;
                }
                else
                {
                    // The only remaining case is a reference non-keyframe under latest-frame
                    // preference.
                    var effectiveMaxQueueSize = GetEffectiveMaxQueueSize();
                    // When the check says the queue cannot keep up, this packet is not queued,
                    // counts as one drop, and recovery runs after the lock is released.
                    if (prefersLatestFrameQueue &&
                        ShouldRecoverReferenceQueue_NoLock(
                            packet,
                            effectiveMaxQueueSize,
                            out recoveryReason,
                            out recoveryQueueDepth,
                            out recoveryLatencyMs))
                    {
                        shouldRecover = true;
                        _droppedFramesByQueue++;
                        _totalFramesDropped++;
                    }
                    else
                    {
                        // Past the effective maximum a reference frame is still queued, because
                        // dropping it would break later frames; the queue may therefore grow
                        // beyond the maximum, and this only logs.
                        if (_queuedFrames >= effectiveMaxQueueSize &&
                            !packet.IsKeyframe &&
                            !IsWaitingForFirstFramePresentation())
                        {
                            var now = DateTime.UtcNow;
                            if ((now - _lastLowLatencyDropLogTime).TotalMilliseconds >= 1000)
                            {
                                _lastLowLatencyDropLogTime = now;
                                Log.Info(
                                    $"[VIDEO] Preserving reference decode chain under latest pressure " +
                                    $"frame={packet.FrameNumber} kind={packet.FrameKind} " +
                                    $"queue_depth={_queuedFrames} max={effectiveMaxQueueSize}");
                            }
                        }

                        _frameQueue.Enqueue(packet);
                        _queuedFrames = _frameQueue.Count;
                        _lastQueuedFrameKind = packet.FrameKind;
                        shouldSignal = true;
                    }
                }
            }

            // The recovery path returns without signalling here; RecoverFromDroppedInterFrame sets
            // _frameAvailable itself when it promotes a queued frame.
            if (shouldRecover)
            {
                RecoverFromDroppedInterFrame(
                    recoveryReason,
                    packet.FrameNumber,
                    recoveryQueueDepth,
                    recoveryLatencyMs);
                return;
            }

            if (shouldSignal)
            {
                // Wakes the decode side only after the lock is released.
                _frameAvailable.Set();
            }
        }

        /// <summary>
        /// Locking wrapper for callers that do not already hold _frameQueueLock.
        /// </summary>
        private void DropFrameForLowLatency(
            string reason,
            uint frameNumber,
            int queueDepth,
            long? queueLatencyMs = null)
        {
            lock (_frameQueueLock)
            {
                DropFrameForLowLatency_NoLock(reason, frameNumber, queueDepth, queueLatencyMs);
            }
        }

        /// <summary>
        /// Caller must hold _frameQueueLock, because the drop counters are updated without a lock
        /// of their own.
        /// </summary>
        private void DropFrameForLowLatency_NoLock(
            string reason,
            uint frameNumber,
            int queueDepth,
            long? queueLatencyMs = null)
        {
            _droppedFramesByQueue++;
            _totalFramesDropped++;

            var now = DateTime.UtcNow;
            // The ref local picks which throttle timestamp to use: reasons prefixed "stale_" use
            // _lastStaleVideoFrameLogTime, so stale drops and other drops each log at most once
            // per second on their own schedules.
            ref var lastLogTime = ref _lastLowLatencyDropLogTime;
            if (reason.StartsWith("stale_", StringComparison.Ordinal))
            {
                lastLogTime = ref _lastStaleVideoFrameLogTime;
            }

            if ((now - lastLogTime).TotalMilliseconds >= 1000)
            {
                var latencySuffix = queueLatencyMs.HasValue
                    ? $" latency_ms={queueLatencyMs.Value}"
                    : string.Empty;
                Log.Info($"[VIDEO] Dropping frame to stay real-time reason={reason} frame={frameNumber} queue_depth={queueDepth}{latencySuffix}");
                // Writes through the ref, updating whichever field was selected above.
                lastLogTime = now;
            }
        }

        /// <summary>
        /// Handles a reference frame the queue could not keep: it resumes from a queued recovery
        /// frame if one exists, and otherwise discards everything and asks the host to resync.
        /// </summary>
        private void RecoverFromDroppedInterFrame(
            string reason,
            uint frameNumber,
            int queueDepth,
            long? queueLatencyMs)
        {
            // While the decoder is reinitialising or already waiting for a keyframe, the queue is
            // only cleared; no flush and no second handshake are issued.
            if (_decoderReinitializing || _waitingForKeyframe)
            {
                ClearFrameQueue();
                return;
            }

            var latencySuffix = queueLatencyMs.HasValue
                ? $" latency_ms={queueLatencyMs.Value}"
                : string.Empty;

            // A promoted frame becomes the new decode start, so the decoder is flushed of state
            // built on the dropped chain before the consumer is woken.
            if (TryPromoteQueuedRecoveryFrame(reason, frameNumber, queueLatencyMs))
            {
                lock (_decoderStateLock)
                {
                    _decoder.Flush();
                }

                // Client-side recovery should not wait for a full host keyframe
                // when a clean recovery frame is already available.
                _frameAvailable.Set();
                return;
            }

            // With no queued recovery frame, queued frames that depend on the dropped one are
            // removed before the flush, and then the handshake is sent.
            Log.Warning($"[VIDEO] Inter-frame dropped; requesting clean resync reason={reason} frame={frameNumber} queue_depth={queueDepth}{latencySuffix}");

            ClearFrameQueue();
            lock (_decoderStateLock)
            {
                _decoder.Flush();
            }
            SendDecoderRecoveryHandshake();
        }

        /// <summary>
        /// Drains the queue into a snapshot, finds the first recovery frame, keeps it and
        /// everything after it, and drops the frames in front of it.
        /// </summary>
        private bool TryPromoteQueuedRecoveryFrame(
            string reason,
            uint staleFrameNumber,
            long? queueLatencyMs)
        {
            int recoveryIndex;
            int preservedCount;
            uint recoveryFrameNumber;
            bool recoveryHasParameterSets;

            lock (_frameQueueLock)
            {
                // Nothing is queued, so nothing can be promoted and the caller falls back to a
                // full resync.
                if (_queuedFrames <= 0)
                    return false;

                var snapshot = new List<VideoFramePacket>(_queuedFrames);
                while (_frameQueue.TryDequeue(out var queuedPacket))
                    snapshot.Add(queuedPacket);

                recoveryIndex = -1;
                recoveryHasParameterSets = false;
                for (int i = 0; i < snapshot.Count; i++)
                {
                    // The first match wins; hasParameterSets therefore describes the promoted
                    // frame because the loop stops there.
                    if (!IsQueuedRecoveryFrame(snapshot[i], out recoveryHasParameterSets))
                        continue;

                    recoveryIndex = i;
                    break;
                }

                // With no match the snapshot is put back unchanged and in the same order, so the
                // caller's resync path still clears it.
                if (recoveryIndex < 0)
                {
                    foreach (var queuedPacket in snapshot)
                        _frameQueue.Enqueue(queuedPacket);
                    _queuedFrames = snapshot.Count;
                    return false;
                }

                var recoveryPacket = snapshot[recoveryIndex];
                recoveryFrameNumber = recoveryPacket.FrameNumber;
                // The recovery frame and every frame after it stay, in order.
                for (int i = recoveryIndex; i < snapshot.Count; i++)
                    _frameQueue.Enqueue(snapshot[i]);

                preservedCount = snapshot.Count - recoveryIndex;
                _queuedFrames = preservedCount;

                // Counts the removed prefix plus one, with a minimum of 1; e.g. recovery at index
                // 2 of 5 removes frames 0 and 1, keeps 3, and adds 3 to the latency and total drop
                // counters, while index 0 still adds 1.
                var droppedPrefix = Math.Max(1, recoveryIndex + 1);
                _droppedFramesByLatency += droppedPrefix;
                _totalFramesDropped += droppedPrefix;
                Interlocked.Increment(ref _stalePurgeEventsSinceLastStats);
            }

            var latencySuffix = queueLatencyMs.HasValue
                ? $" latency_ms={queueLatencyMs.Value}"
                : string.Empty;
            // dropped_prefix logs recoveryIndex, the number of frames actually removed from the
            // queue, which differs from the counter increment above.
            Log.Info(
                $"[VIDEO] Promoted queued recovery frame after stale reference " +
                $"reason={reason} stale_frame={staleFrameNumber} recovery_frame={recoveryFrameNumber} " +
                $"dropped_prefix={recoveryIndex} preserved={preservedCount} " +
                $"has_parameter_sets={recoveryHasParameterSets}{latencySuffix}");

            return true;
        }

        /// <summary>
        /// Past the first check every path returns true, so the result equals IsKeyframe ||
        /// FrameKind == Idr; the prefix analysis only fills hasParameterSets.
        /// </summary>
        private static bool IsQueuedRecoveryFrame(
            VideoFramePacket packet,
            out bool hasParameterSets)
        {
            hasParameterSets = false;

            if (!packet.IsKeyframe && packet.FrameKind != VideoFrameKind.Idr)
                return false;

            // Bounds are checked before a span is built, since an out-of-range offset or length
            // would throw when the span is constructed.
            if (packet.Data.Length == 0 ||
                packet.Offset < 0 ||
                packet.Length <= 0 ||
                packet.Offset >= packet.Data.Length)
            {
                return packet.IsKeyframe || packet.FrameKind == VideoFrameKind.Idr;
            }

            // Clamps the length to the bytes actually available after Offset.
            var safeLength = Math.Min(packet.Length, packet.Data.Length - packet.Offset);
            if (safeLength <= 0)
                return packet.IsKeyframe || packet.FrameKind == VideoFrameKind.Idr;

            AnalyzeH264Prefix(
                new ReadOnlySpan<byte>(packet.Data, packet.Offset, safeLength),
                out _,
                out var isRecoveryFrame,
                out var hasSps,
                out var hasPps,
                out _);
            hasParameterSets = hasSps || hasPps;

            return isRecoveryFrame || packet.IsKeyframe || packet.FrameKind == VideoFrameKind.Idr;
        }

        /// <summary>
        /// 시간 동기화 요청
        /// </summary>
        public async Task SendTimeSyncNowAsync()
        {
            // Public entry point that forwards to the private sender.
            await SendTimeSyncAsync();
        }

        /// <summary>
        /// Records the send time before sending so that the response handler can pair it with the
        /// reply and measure a round trip.
        /// </summary>
        private async Task SendTimeSyncAsync()
        {
            var clientUnixMs = TimeSync.GetCurrentUnixMs();
            lock (_timeSyncStateLock)
            {
                // Only one request is tracked; a newer send overwrites the time of an unanswered
                // one.
                _pendingTimeSyncRequestClientUnixMs = clientUnixMs;
            }

            try
            {
                // The payload is the 8 bytes of the long in machine byte order, as BitConverter
                // produces.
                var timeBytes = BitConverter.GetBytes(clientUnixMs);
                await _connection.SendPacketAsync(PacketType.TimeSync, timeBytes);
                Console.WriteLine($"⏰ TimeSync sent: {clientUnixMs} ms");
            }
            catch (Exception ex)
            {
                lock (_timeSyncStateLock)
                {
                    // Clears the pending time only if it still belongs to this request, so a
                    // failing send never erases a newer one.
                    if (_pendingTimeSyncRequestClientUnixMs == clientUnixMs)
                    {
                        _pendingTimeSyncRequestClientUnixMs = 0;
                    }
                }

                Log.Warning($"TimeSync failed: {ex.Message}");
            }
        }

        private void HandleTimeSyncResponse(ReadOnlyMemory<byte> data)
        {
            try
            {
                // The reply must carry at least the 8-byte server time; longer payloads read only
                // the first 8 bytes.
                if (data.Length < 8)
                {
                    Log.Warning("TimeSync response too small");
                    return;
                }

                // Read with BitConverter, matching the machine byte order used when sending.
                long serverTimeMs = BitConverter.ToInt64(data.Span);
                long clientReceiveTimeMs = TimeSync.GetCurrentUnixMs();
                long clientSendTimeMs;

                lock (_timeSyncStateLock)
                {
                    // Taking and clearing the send time under the lock pairs each request with at
                    // most one response; a second reply falls back to receive-only mode.
                    clientSendTimeMs = _pendingTimeSyncRequestClientUnixMs;
                    _pendingTimeSyncRequestClientUnixMs = 0;
                }

                // A round-trip sample needs a recorded send time and a receive time not earlier
                // than it.
                var hasRoundTripSample = clientSendTimeMs > 0 && clientReceiveTimeMs >= clientSendTimeMs;
                long roundTripTimeMs;

                if (hasRoundTripSample)
                {
                    // This exchange variant returns the round-trip time that is stored below and
                    // logged as midpoint mode.
                    roundTripTimeMs = TimeSync.SetServerTimeOffsetFromExchange(
                        serverTimeMs,
                        clientSendTimeMs,
                        clientReceiveTimeMs);
                }
                else
                {
                    // Without a send time only the receive time is available, and RTT is reported
                    // as 0.
                    TimeSync.SetServerTimeOffset(serverTimeMs, clientReceiveTimeMs);
                    roundTripTimeMs = 0;
                }

                // Caches the offset TimeSync now holds, which is later printed with two decimals.
                _serverTimeOffset = TimeSync.GetServerTimeOffsetMs();
                _lastTimeSyncRoundTripMs = roundTripTimeMs;

                Console.WriteLine($"⏰ TimeSync response received");
                Console.WriteLine($"   Server time: {serverTimeMs} ms");
                if (hasRoundTripSample)
                {
                    Console.WriteLine($"   Client send: {clientSendTimeMs} ms");
                }
                Console.WriteLine($"   Client receive: {clientReceiveTimeMs} ms");
                Console.WriteLine($"   RTT: {roundTripTimeMs}ms");
                Console.WriteLine($"   Mode: {(hasRoundTripSample ? "midpoint" : "receive_fallback")}");
                Console.WriteLine($"   Offset: {_serverTimeOffset:F2}ms");
            }
            catch (Exception ex)
            {
                Log.Warning($"TimeSync response error: {ex.Message}");
            }
        }

        /// <summary>
        /// Maps the client receive time onto the server clock through TimeSync's offset, converts
        /// it to microseconds, and measures from encode-complete; an offset error that puts the
        /// receive before the encode is clamped to 0.
        /// </summary>
        private double EstimateTransportLatencyMs(
            long encodeCompleteUnixUs,
            long packetReceivedClientUnixMs)
        {
            // Fallback without a dedicated transport-clock exchange:
            // estimate one-way transport by aligning the latest packet receive time
            // with the most recent server encode-complete timestamp.
            var packetReceivedServerUs = TimeSync.ClientToServerTime(packetReceivedClientUnixMs) * 1000;
            var transportLatencyMs = TimeSync.CalculateLatencyMsFromUs(encodeCompleteUnixUs, packetReceivedServerUs);
            return Math.Max(0, transportLatencyMs);
        }

        /// <summary>
        /// Sums the pipeline stages with each one clamped at 0; e.g. 8 + 5 + 3 + 2 + 1 = 19 ms, and
        /// a decode value of -4 would add 0 instead of lowering the sum.
        /// </summary>
        private static double CalculateUserVisibleLatencyMs(
            double transportLatencyMs,
            double clientQueueLatencyMs,
            double decodeLatencyMs,
            double renderLatencyMs,
            double presentLatencyMs)
        {
            // Bounded user-visible latency.
            // This excludes host/server pipeline-wall time (capture/encode/gpu),
            // because those keep accumulating while traffic is frozen and otherwise
            // make the user latency look broken even when guest queueing is small.
            return Math.Max(0, transportLatencyMs) +
                   Math.Max(0, clientQueueLatencyMs) +
                   Math.Max(0, decodeLatencyMs) +
                   Math.Max(0, renderLatencyMs) +
                   Math.Max(0, presentLatencyMs);
        }

        /// <summary>
        /// E.g. an end-to-end latency of 60 with a user-visible latency of 19 gives 41; a
        /// user-visible value above the end-to-end value gives 0, and a negative one counts as 0,
        /// giving 60.
        /// </summary>
        private static double CalculateFreshnessLagMs(
            double e2eLatencyMs,
            double userVisibleLatencyMs)
        {
            // Report the part of E2E that is not represented by the bounded
            // user-visible pipeline. This keeps old-frame admission visible
            // without orphaning server capture/encode/gpu budget again.
            return Math.Max(0, e2eLatencyMs - Math.Max(0, userVisibleLatencyMs));
        }

        /// <summary>
        /// Reports a host rejection through OnError, then stops receiving and disconnects.
        /// </summary>
        private void HandleConnectionRejected(ReadOnlyMemory<byte> data)
        {
            try
            {
                Console.WriteLine("[PIPELINE] ===== ConnectionRejected packet received! =====");
                Console.WriteLine($"[PIPELINE] Data length: {data.Length} bytes");

                // A terminal-disconnect message both records a normalised reason and swaps the raw
                // text for the user-facing text.
                var (reason, message) = ConnectionRejectedPacket.Deserialize(data.Span);
                if (TryParseTerminalDisconnectMessage(message, out var terminalReason, out var terminalMessage))
                {
                    SetTerminalDisconnectReason(terminalReason);
                    message = terminalMessage;
                }

                Log.Warning($"[PIPELINE] Connection rejected: {reason} - {message}");
                Log.Info($"[PIPELINE] OnError subscribers: {OnError?.GetInvocationList().Length ?? 0}");

                // Subscribers receive the user message prefixed with the connection-refused label.
                OnError?.Invoke($"연결 거부: {message}");
                Log.Info("[PIPELINE] OnError invoked!");

                // 연결 종료
                _isReceiving = false;
                // The receive flag is cleared before disconnecting, so the receive loop can see
                // that the close was requested.
                _connection?.Disconnect();
            }
            catch (Exception ex)
            {
                Log.Error($"[PIPELINE] Failed to handle ConnectionRejected: {ex.Message}");
                Log.Error($"[PIPELINE] Stack trace: {ex.StackTrace}");
                // If parsing fails, subscribers still receive a generic refusal text.
                OnError?.Invoke($"연결 거부: 알 수 없는 오류");
            }
        }

        /// <summary>
        /// 패킷 전송
        /// </summary>
        public async ValueTask SendPacketAsync(PacketType type, ReadOnlyMemory<byte> payload)
        {
            // Thin forwarder to the connection's sender.
            await _connection.SendPacketAsync(type, payload);
        }

        private void PublishPlannedDisconnectState()
        {
            // Publishes the current planned-disconnect fields as one snapshot to subscribers.
            OnPlannedDisconnectStateChanged?.Invoke(
                _hostSupportsPlannedDisconnectV1,
                _scheduledDisconnectAtUtc,
                _scheduledDisconnectState,
                _sessionTerminating);
        }

        /// <summary>
        /// Stores host capability, the scheduled time and termination state, then publishes them
        /// together.
        /// </summary>
        private void ApplyPlannedDisconnectState(
            bool hostSupports,
            DateTime? scheduledDisconnectAtUtc,
            string? scheduledDisconnectState,
            bool terminating)
        {
            _hostSupportsPlannedDisconnectV1 = hostSupports;
            _scheduledDisconnectAtUtc = scheduledDisconnectAtUtc;
            // A blank state becomes null; otherwise it is trimmed and lower-cased, e.g. " Pending
            // " becomes "pending".
            _scheduledDisconnectState = string.IsNullOrWhiteSpace(scheduledDisconnectState)
                ? null
                : scheduledDisconnectState.Trim().ToLowerInvariant();
            _sessionTerminating = terminating;
            PublishPlannedDisconnectState();
        }

        /// <summary>
        /// Parses "terminal_disconnect|reason|text" with a case-insensitive prefix; splitting into
        /// at most 3 parts lets the text itself contain '|'. E.g.
        /// "terminal_disconnect|Duplicate_Login|" gives reason "duplicate_login" plus the mapped
        /// text, while "terminal_disconnect||hi" returns false with userMessage "hi".
        /// </summary>
        private static bool TryParseTerminalDisconnectMessage(
            string? message,
            [System.Diagnostics.CodeAnalysis.NotNullWhen(true)] out string? terminalReason,
            [System.Diagnostics.CodeAnalysis.NotNullWhen(true)] out string? userMessage)
        {
            terminalReason = string.Empty;
            // userMessage is set on every path, falling back to the original message or a generic
            // text, so callers that receive false still have something to show.
            userMessage = string.IsNullOrWhiteSpace(message) ? "세션이 종료되었습니다." : message!;

            if (string.IsNullOrWhiteSpace(message))
            {
                return false;
            }

            if (!message.StartsWith("terminal_disconnect|", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            var parts = message.Split('|', 3);
            if (parts.Length < 2)
            {
                return false;
            }

            // Text after the second '|' is used when it is not blank; otherwise the text is looked
            // up from the reason.
            terminalReason = NormalizeDisconnectReason(parts[1]);
            userMessage = parts.Length >= 3 && !string.IsNullOrWhiteSpace(parts[2])
                ? parts[2]
                : GetTerminalDisconnectUserMessage(terminalReason);
            return !string.IsNullOrWhiteSpace(terminalReason);
        }

        /// <summary>
        /// Trims and lower-cases the reason, and turns null or whitespace into an empty string.
        /// </summary>
        private static string NormalizeDisconnectReason(string? reason)
        {
            if (!string.IsNullOrWhiteSpace(reason))
            {
                return reason.Trim().ToLowerInvariant();
            }

            return string.Empty;
        }

        private static string? GetTerminalDisconnectUserMessage(string? reason)
        {
            // Lookups are on the normalised lower-case reason; several admin reasons share one
            // text, and unknown reasons get the generic text.
            return reason switch
            {
                "process_restart_limit" => "실행 횟수 제한으로 세션이 종료되었습니다.",
                "scheduled" => "예약 종료에 따라 세션이 종료되었습니다.",
                "admin_force" => "관리자 정책에 따라 세션이 종료되었습니다.",
                "admin_force_no_guest" => "관리자 정책에 따라 세션이 종료되었습니다.",
                "host_admin" => "관리자 정책에 따라 세션이 종료되었습니다.",
                "host_policy" => "호스트 정책에 따라 세션이 종료되었습니다.",
                "duplicate_login" => "다른 기기에서 접속되어 세션이 종료되었습니다.",
                "viewer_handoff" => "다른 기기로 접속이 전환되었습니다.",
                "version_outdated" => "버전 정책으로 세션이 종료되었습니다.",
                "session_not_found" => "세션이 만료되어 연결이 종료되었습니다.",
                _ => "세션이 종료되었습니다."
            };
        }

        private static string? DecodeTerminalDisconnectReason(byte reasonCode)
        {
            // Maps a one-byte reason code to the same reason strings used by the text lookup; an
            // unlisted code yields null.
            return reasonCode switch
            {
                0x01 => "process_restart_limit",
                0x02 => "scheduled",
                0x03 => "admin_force",
                0x04 => "admin_force_no_guest",
                0x05 => "host_admin",
                0x06 => "host_policy",
                0x07 => "duplicate_login",
                0x08 => "version_outdated",
                0x09 => "session_not_found",
                0x0A => "viewer_handoff",
                _ => null
            };
        }

        /// <summary>
        /// Blank reasons are ignored, so an earlier recorded reason is never overwritten by an
        /// empty one.
        /// </summary>
        private void SetTerminalDisconnectReason(string? reason)
        {
            var normalized = NormalizeDisconnectReason(reason);
            if (string.IsNullOrWhiteSpace(normalized))
            {
                return;
            }

            _terminalDisconnectReason = normalized;
            Log.Warning($"[Phase19Shadow] terminal_disconnect_hint reason={normalized}");
        }

        /// <summary>
        /// Every field is optional: booleans are true only for a JSON true literal (the string
        /// "true" yields false), and strings are read only from JSON strings. Invalid JSON or a
        /// non-object root throws from System.Text.Json.
        /// </summary>
        private static PlannedDisconnectAck ParsePlannedDisconnectAck(ReadOnlyMemory<byte> data)
        {
            using var doc = JsonDocument.Parse(data.ToArray());
            var root = doc.RootElement;
            var success = root.TryGetProperty("success", out var successElement) &&
                          successElement.ValueKind == JsonValueKind.True;
            var message = root.TryGetProperty("message", out var messageElement) &&
                          messageElement.ValueKind == JsonValueKind.String
                ? messageElement.GetString()
                : null;
            var hostSupports = root.TryGetProperty("hostSupportsPlannedDisconnect", out var supportsElement) &&
                               supportsElement.ValueKind == JsonValueKind.True;
            var scheduledState = root.TryGetProperty("scheduledDisconnectState", out var scheduleStateElement) &&
                                  scheduleStateElement.ValueKind == JsonValueKind.String
                ? scheduleStateElement.GetString()
                : null;

            DateTime? scheduledAtUtc = null;
            if (root.TryGetProperty("scheduledDisconnectAtUtc", out var scheduleAtElement) &&
                scheduleAtElement.ValueKind == JsonValueKind.String &&
                DateTime.TryParse(scheduleAtElement.GetString(), out var parsedScheduleAt))
            {
                // DateTime.TryParse uses the current culture, and ToUniversalTime treats a value
                // of unspecified kind as local time.
                scheduledAtUtc = parsedScheduleAt.ToUniversalTime();
            }

            var terminating = root.TryGetProperty("terminating", out var terminatingElement) &&
                              terminatingElement.ValueKind == JsonValueKind.True;

            return new PlannedDisconnectAck
            {
                Success = success,
                Message = message,
                HostSupportsPlannedDisconnect = hostSupports,
                ScheduledDisconnectAtUtc = scheduledAtUtc,
                ScheduledDisconnectState = scheduledState,
                Terminating = terminating
            };
        }

        /// <summary>
        /// Sends one JSON command and waits for whatever completes _pendingPlannedDisconnectAck. It
        /// returns null when the host lacks support, the connection is down, the send fails or the
        /// timeout expires; the cancellation thrown on timeout is caught.
        /// </summary>
        private async Task<PlannedDisconnectAck?> SendPlannedDisconnectCommandAsync(
            object payload,
            int timeoutMs = 1500)
        {
            if (!_hostSupportsPlannedDisconnectV1 || !_connection.IsConnected)
            {
                return null;
            }

            // RunContinuationsAsynchronously keeps the code that completes the ack from running
            // this method's continuation inline on its own thread.
            var tcs = new TaskCompletionSource<PlannedDisconnectAck?>(
                TaskCreationOptions.RunContinuationsAsynchronously);
            lock (_plannedDisconnectAckLock)
            {
                // There is one slot, so a newer command replaces an older pending one.
                _pendingPlannedDisconnectAck = tcs;
            }

            try
            {
                var json = JsonSerializer.SerializeToUtf8Bytes(payload);
                await _connection.SendPacketAsync(PacketType.PlannedDisconnectIntent, json).ConfigureAwait(false);

                // The timeout starts only after the send completes; e.g. with 1500 ms, an ack
                // arriving 1600 ms after sending yields null.
                using var timeoutCts = new CancellationTokenSource(timeoutMs);
                using var registration = timeoutCts.Token.Register(() => tcs.TrySetCanceled(timeoutCts.Token));

                return await tcs.Task.ConfigureAwait(false);
            }
            catch
            {
                return null;
            }
            finally
            {
                lock (_plannedDisconnectAckLock)
                {
                    // Clears the slot only if it still holds this call's source, leaving a newer
                    // command's wait untouched.
                    if (ReferenceEquals(_pendingPlannedDisconnectAck, tcs))
                    {
                        _pendingPlannedDisconnectAck = null;
                    }
                }
            }
        }

        public async Task<bool> RequestScheduledDisconnectAsync(int minutes)
        {
            if (!_hostSupportsPlannedDisconnectV1)
            {
                return false;
            }

            // Minutes are clamped to 1–1440, so 0 becomes 1 and 2000 becomes 1440.
            var ack = await SendPlannedDisconnectCommandAsync(
                new Dictionary<string, object>
                {
                    ["action"] = "schedule",
                    ["minutes"] = Math.Clamp(minutes, 1, 1440)
                }).ConfigureAwait(false);
            // A missing ack (null) counts as failure, the same as Success false.
            return ack?.Success == true;
        }

        public async Task<bool> CancelScheduledDisconnectAsync()
        {
            if (!_hostSupportsPlannedDisconnectV1)
            {
                return false;
            }

            // The cancel command carries only the action name.
            var ack = await SendPlannedDisconnectCommandAsync(
                new Dictionary<string, object>
                {
                    ["action"] = "cancel_schedule"
                }).ConfigureAwait(false);
            return ack?.Success == true;
        }

        /// <summary>
        /// Blocks the calling thread on the async command for up to timeoutMs after the send; a
        /// blank reason is sent as "user", and any exception yields false.
        /// </summary>
        private bool TryNotifyPlannedDisconnectIntent(string reason, int timeoutMs = 1200)
        {
            if (!_hostSupportsPlannedDisconnectV1)
            {
                return false;
            }

            try
            {
                var ack = SendPlannedDisconnectCommandAsync(
                    new Dictionary<string, object>
                    {
                        ["action"] = "disconnect",
                        ["reason"] = string.IsNullOrWhiteSpace(reason) ? "user" : reason
                    },
                    timeoutMs).GetAwaiter().GetResult();
                return ack?.Success == true;
            }
            catch
            {
                return false;
            }
        }
    }
}
