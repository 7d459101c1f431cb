/*
 * Runs the guest's video decode loop and the calls around it: sending pipeline feedback to the
 * host, routing input, and tearing down. DecoderThreadProc waits on _frameAvailable or polls, then
 * passes each dequeued VideoFramePacket to DecodeFramePacket. That method measures queue latency
 * and drops or recovers from stale frames, removes an optional 16-byte timing header, and records
 * timing metadata under _decodeTimingLock. It then calls the decoder under _decoderStateLock and
 * publishes per-stage timings under _renderMetricsLock. SendStreamFeedbackAsync reads the counters
 * and latencies this loop updates and reports them to the host. Dispose stops the decoder thread
 * before it releases the connections and the decoder.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using Vortice.Direct3D11;
using ZalmeTro.Network;
using ZalmeTro.Network.Protocol;
using ZalmeTro.Shared.Clipboard;
using ZalmeTro.Guest.Network;
using ZalmeTro.Guest.Input;
using ZalmeTro.Guest.Decoding;
using ZalmeTro.Guest.Clipboard;
using ZalmeTro.Guest.Audio;
using ZalmeTro.Guest.Logging;

namespace ZalmeTro.Guest.Rendering;

/// <summary>
/// Rendering-Pipeline - Visualisierung ohne Präsentation
/// Empfängt Frames, dekodiert, rendert - übergibt Ergebnis zur Präsentation
/// </summary>
public sealed partial class RenderingPipeline : IClipboardLoopGuard, IDisposable
{
    /// <summary>
    /// Holds a host reply about a planned disconnect, with init-only properties.
    /// ScheduledDisconnectAtUtc is nullable, so "no scheduled time" is distinct from any DateTime
    /// value.
    /// </summary>
    private sealed class PlannedDisconnectAck
    {
        public bool Success { get; init; }
        public string Message { get; init; }
        public bool HostSupportsPlannedDisconnect { get; init; }
        public DateTime? ScheduledDisconnectAtUtc { get; init; }
        public string ScheduledDisconnectState { get; init; }
        public bool Terminating { get; init; }
    }

    /// <summary>
    /// This tracker is static, so one instance is shared by every RenderingPipeline in the process.
    /// </summary>
    private static readonly ClipboardSetTracker ClipboardSetTracker = new();
    /// <summary>
    /// These timing constants are static and read-only, so every pipeline instance uses the same
    /// values.
    /// </summary>
    private static readonly TimeSpan WindowInteractionNoDecodeSettleWindow = TimeSpan.FromSeconds(3);
    private static readonly TimeSpan LatencyRegressionLogCooldown = TimeSpan.FromSeconds(10);
    private static readonly TimeSpan VideoEnvelopeParseLogCooldown = TimeSpan.FromSeconds(5);
    private static readonly TimeSpan TransportFaultEscalationWindow = TimeSpan.FromSeconds(20);
    private static readonly TimeSpan AuxiliaryChannelConnectTimeout = TimeSpan.FromSeconds(5);
    private static readonly TimeSpan AuxiliaryChannelAuthHandshakeTimeout = TimeSpan.FromSeconds(5);
    private static readonly TimeSpan AuxiliaryChannelAuthResponseTimeout = TimeSpan.FromSeconds(5);
    private static readonly TimeSpan AuxiliaryReconnectEscalationCooldown = TimeSpan.FromSeconds(20);
    private static readonly TimeSpan UdpAudioPingInterval = TimeSpan.FromSeconds(2);
    private static readonly TimeSpan InitialReadyTimeout = TimeSpan.FromSeconds(18);
    private static readonly TimeSpan InitialReadyPollInterval = TimeSpan.FromMilliseconds(100);
    private static readonly TimeSpan UdpAudioRecoveryRetryInterval = TimeSpan.FromSeconds(3);
    private static readonly TimeSpan AudioTcpStartupRetryInterval = TimeSpan.FromSeconds(3);
    private static readonly TimeSpan NvdecZeroCopyResizeRearmDelay = TimeSpan.FromMilliseconds(220);
    private static readonly TimeSpan NvdecZeroCopyRecoveryBaseDelay = TimeSpan.FromMilliseconds(450);
    private static readonly TimeSpan NvdecZeroCopyRecoveryMaxDelay = TimeSpan.FromMilliseconds(3000);
    private static readonly TimeSpan NvdecZeroCopyPendingRetryPoll = TimeSpan.FromMilliseconds(120);
    private static readonly TimeSpan NvdecZeroCopyWaitLogCooldown = TimeSpan.FromMilliseconds(250);
    private static readonly TimeSpan NvdecZeroCopyGraphicsRecoverySettleDelay = TimeSpan.FromMilliseconds(900);
    private static readonly TimeSpan NvdecGraphicsRecoveryRetryWindow = TimeSpan.FromSeconds(5);
    private static readonly TimeSpan RecoveryIdrRetryInterval = TimeSpan.FromMilliseconds(900);
    private static readonly TimeSpan RecoveryIdrRetryLogCooldown = TimeSpan.FromSeconds(1);
    /// <summary>
    /// Five escalating retry delays in milliseconds, rising from 1 s to 8 s.
    /// </summary>
    private static readonly int[] AuxiliaryChannelRetryDelaysMs = { 1000, 2000, 4000, 6000, 8000 };

    /// <summary>
    /// Sends the current decoder pipeline state (queue depth, drops, latencies, flags) to the host.
    /// </summary>
    private async Task SendStreamFeedbackAsync()
    {
        // Feedback is skipped entirely unless the main connection is both connected and
        // authenticated, so the host gets no packet during login.
        if (!_connection.IsConnected || !_connection.IsAuthenticated)
            return;
            
        // Each true state flag is OR-ed into the bit set. For example, reinitializing while the
        // video channel is attached sends DecoderReinitializing | VideoChannelAttached.
        var flags = StreamFeedbackFlags.None;
        
        // Note: _decoderReinitializing and _waitingForKeyframe are only modified during rare events
        // (decoder reinit, keyframe request). Reading stale values for 0-1 update cycle is acceptable.
        if (_decoderReinitializing)
        {
            flags |= StreamFeedbackFlags.DecoderReinitializing;
        }
        
        if (_waitingForKeyframe)
        {
            flags |= StreamFeedbackFlags.WaitingForKeyframe;
        }

        if (_videoChannelAttached)
        {
            flags |= StreamFeedbackFlags.VideoChannelAttached;
        }
        
        // Latencies are doubles clamped to int by ClampLatencyForFeedback. _requestedIdrCount is
        // read with Volatile.Read because other threads increment it.
        var feedback = new StreamFeedbackPacket(
            framesQueued: _queuedFrames,
            totalFramesDropped: _totalFramesDropped,
            consecutiveNoDecodes: _consecutiveNoDecodeSeconds,
            disposableFramesDropped: _disposableFramesDropped,
            backlogFrames: GetReferenceBacklogFrameCount(),
            decodeLatencyMs: ClampLatencyForFeedback(_currentDecodeLatencyMs),
            renderLatencyMs: ClampLatencyForFeedback(_currentRenderLatencyMs),
            requestedIdrCount: Volatile.Read(ref _requestedIdrCount),
            flags: flags);
        
        // Send failures are logged and swallowed, so a lost feedback packet never throws into the
        // caller.
        try
        {
            await _connection.SendPacketAsync(PacketType.StreamFeedback, feedback.Serialize());
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[PIPELINE] StreamFeedback send failed: {ex.Message}");
        }
    }

    /// <summary>
    /// Maps a latency to a non-negative int. NaN, infinity, zero and negatives give 0, and values
    /// at or above int.MaxValue saturate. Math.Round uses banker's rounding by default, so 12.5
    /// gives 12 and 13.5 gives 14.
    /// </summary>
    private static int ClampLatencyForFeedback(double latencyMs)
    {
        if (double.IsNaN(latencyMs) || double.IsInfinity(latencyMs) || latencyMs <= 0)
            return 0;

        return latencyMs >= int.MaxValue
            ? int.MaxValue
            : (int)Math.Round(latencyMs);
    }

    /// <summary>
    /// This is async void as a timer callback, so the try/catch is required: an exception escaping
    /// an async void method is rethrown on the thread pool and would end the process.
    /// </summary>
    private async void OnTimeSyncTimer(object? state)
    {
        try
        {
            await SendTimeSyncAsync();
        }
        catch (Exception ex)
        {
            Log.Warning($"Periodic TimeSync failed: {ex.Message}");
        }
    }

    private void OnFrameWatchdogTimer(object? state)
    {
        // Forwards the watchdog timer tick to CheckFrameTimeout.
        CheckFrameTimeout();
    }

    /// <summary>
    /// Decoder thread procedure - decodes frames asynchronously
    /// </summary>
    private void DecoderThreadProc()
    {
        // The loop runs until _decoderThreadRunning is cleared. WaitOne(100) means a stop request
        // is noticed within about 100 ms even without a frame signal.
        Console.WriteLine("[DECODER] Thread started (Pull model)");

        while (_decoderThreadRunning)
        {
            try
            {
                // Check if frames are pending
                if (_framesIn == _framesOut)
                {
                    // No frames - wait for new frame signal (with timeout to check shutdown)
                    _frameAvailable.WaitOne(100);

                    // Check again after wait
                    if (!_decoderThreadRunning) break;
                    // The signal or the timeout may fire with nothing queued, so a failed dequeue
                    // just restarts the loop.
                    if (!TryDequeueVideoPacket(out VideoFramePacket packet)) continue;
                    DecodeFramePacket(packet);
                }
                else
                {
                    // Fast path: decode immediately
                    if (TryDequeueVideoPacket(out VideoFramePacket packet))
                    {
                        // While _framesIn is ahead of _framesOut, the loop polls with 1 ms sleeps
                        // instead of blocking on the signal.
                        DecodeFramePacket(packet);
                    }
                    else
                    {
                        // Desync or skip - just yield
                        Thread.Sleep(1);
                    }
                }
            }
            catch (Exception ex)
            {
                // Exceptions are logged and the loop keeps running; only the running flag ends the
                // thread.
                Log.Error($"[DECODER] Thread exception: {ex.Message}");
                // Don't break on exception - try to recover
            }
        }

        Log.Info("[DECODER] Thread stopped");
    }

    private void DecodeFramePacket(VideoFramePacket packet)
    {
        // During decoder reinitialization the dequeued packet is discarded rather than decoded, so
        // the inbound queue keeps draining.
        if (_decoderReinitializing)
        {
            // Consume packet so inbound queue does not wedge behind unprocessed entries.
            return;
        }

        // Stage timings start at zero, so the finally block reports 0 for any stage an early
        // return or exception skipped.
        double queuePrepMs = 0d;
        double payloadCopyMs = 0d;
        double submitMs = 0d;
        double finalizeMs = 0d;
        long stageStartTicks = Stopwatch.GetTimestamp();

        try
        {
            long clientNowMs = TimeSync.GetCurrentUnixMs();
            // Example: received at client time 1000 ms and dequeued at 1045 ms gives 45 ms. Clock
            // steps backwards clamp to 0.
            long decodeQueueLatencyMs = Math.Max(0, clientNowMs - packet.PacketReceiveClientUnixMs);
            _currentDecodeQueueLatencyMs = decodeQueueLatencyMs;
            // Total client-side queue latency is this decode-queue wait plus the latest
            // render-queue wait.
            _currentClientQueueLatencyMs = _currentDecodeQueueLatencyMs + _currentRenderQueueLatencyMs;

            // The threshold is rounded up to whole milliseconds: 33.3 becomes 34. Keyframes are
            // never considered for dropping here.
            long decodeQueueDropThresholdMs = (long)Math.Ceiling(GetDecodeQueueDropThresholdMs());
            if (decodeQueueLatencyMs > decodeQueueDropThresholdMs && !packet.IsKeyframe)
            {
                queuePrepMs = Stopwatch.GetElapsedTime(stageStartTicks).TotalMilliseconds;
                // A late non-reference frame is dropped and counted. No later frame depends on it,
                // so skipping it does not corrupt the picture.
                if (packet.FrameKind == VideoFrameKind.NonReference)
                {
                    _droppedFramesByLatency++;
                    _totalFramesDropped++;
                    _disposableFramesDropped++;
                    Interlocked.Increment(ref _stalePurgeEventsSinceLastStats);
                }
                else
                {
                    // A late reference frame triggers IDR recovery only when it exceeds the larger
                    // recovery threshold and the queue is nearly full. With a max queue of 4 that
                    // needs 3 queued frames; with a max of 2, Math.Max keeps the floor at 2.
                    long referenceRecoveryThresholdMs = GetReferenceFrameRecoveryThresholdMs(decodeQueueDropThresholdMs);
                    int queuedFramesForRecoveryCheck = GetQueuedFrameCount();
                    var shouldRequestLateReferenceIdr =
                        decodeQueueLatencyMs > referenceRecoveryThresholdMs &&
                        queuedFramesForRecoveryCheck >= Math.Max(2, GetEffectiveMaxQueueSize() - 1);

                    if (shouldRequestLateReferenceIdr)
                    {
                        RecoverFromDroppedInterFrame(
                            "stale_reference_decode_queue",
                            packet.FrameNumber,
                            queuedFramesForRecoveryCheck,
                            decodeQueueLatencyMs);
                        // Recovery replaces decoding, so this packet never reaches the decoder.
                        return;
                    }

                    // Logs only one in 180 of the combined dropped-plus-received count, to limit
                    // output.
                    if (LogSampler.EveryN(_totalFramesDropped + _totalPacketsReceived, 180))
                    {
                        Log.Info($"[VIDEO] Decoding delayed reference frame instead of requesting IDR frame={packet.FrameNumber} " +
                                 $"latency_ms={decodeQueueLatencyMs} threshold_ms={decodeQueueDropThresholdMs} " +
                                 $"recovery_threshold_ms={referenceRecoveryThresholdMs} queue_depth={queuedFramesForRecoveryCheck}");
                    }
                }

                // Only late non-reference frames stop here; late reference frames below the
                // recovery condition fall through and are decoded.
                if (packet.FrameKind == VideoFrameKind.NonReference)
                {
                    return;
                }
            }

            // _framesIn counts only packets that actually reach the decode step.
            _framesIn++;
            queuePrepMs = Stopwatch.GetElapsedTime(stageStartTicks).TotalMilliseconds;

            long payloadCopyTicks = Stopwatch.GetTimestamp();
            long decodeCaptureUnixUs = packet.CaptureUnixUs;

            byte[] decodeData;
            int h264DataLength = 0;
            // When Offset is set and at least 16 bytes exist, the payload starts with two Int64
            // values: capture and encode-complete microseconds. Server latency is taken from those
            // two. Network latency runs from encode-complete to now, converted to server time and
            // multiplied by 1000 for microseconds.
            if (packet.Offset > 0 && packet.Data.Length >= 16)
            {
                long captureUnixUs = BitConverter.ToInt64(packet.Data, 0);
                long encodeCompleteUnixUs = BitConverter.ToInt64(packet.Data, 8);
                decodeCaptureUnixUs = captureUnixUs;
                _currentServerLatencyMs = TimeSync.CalculateLatencyMsFromUs(captureUnixUs, encodeCompleteUnixUs);
                long nowServerUs = TimeSync.ClientToServerTime(clientNowMs) * 1000;
                _currentNetworkLatencyMs = Math.Max(0, TimeSync.CalculateLatencyMsFromUs(encodeCompleteUnixUs, nowServerUs));

                // Example: a 5016-byte Data array yields a 5000-byte encoded payload starting at
                // byte 16.
                int offset = 16;
                int length = packet.Data.Length - offset;

                // The reusable buffer may be longer than this payload, so h264DataLength carries
                // the real length into DecodePacket.
                if (_h264Buffer != null && _h264Buffer.Length >= length)
                {
                    Buffer.BlockCopy(packet.Data, offset, _h264Buffer, 0, length);
                    decodeData = _h264Buffer;
                    h264DataLength = length;
                }
                else
                {
                    // This packet decodes from a freshly copied array. The enlarged _h264Buffer is
                    // allocated empty and only serves later packets.
                    byte[] frameData = new byte[length];
                    Buffer.BlockCopy(packet.Data, offset, frameData, 0, length);
                    decodeData = frameData;
                    h264DataLength = length;
                    if (length > (_h264Buffer?.Length ?? 0))
                    {
                        _h264Buffer = new byte[length];
                        Console.WriteLine($"[PIPELINE] Expanded frame buffer to {length / 1024}KB");
                    }
                }
            }
            else
            {
                // Without a header the packet array is decoded as is, up to packet.Length. Server
                // latency stays 0 unless both packet timestamps are positive.
                decodeData = packet.Data;
                h264DataLength = packet.Length;

                _currentServerLatencyMs = packet.CaptureUnixUs > 0 && packet.EncodeCompleteUnixUs > 0
                    ? TimeSync.CalculateLatencyMsFromUs(packet.CaptureUnixUs, packet.EncodeCompleteUnixUs)
                    : 0;
                _currentTransportLatencyMs = packet.TransportLatencyMs;
                _currentNetworkLatencyMs = _currentTransportLatencyMs;
            }

            payloadCopyMs = Stopwatch.GetElapsedTime(payloadCopyTicks).TotalMilliseconds;

            long submitStopwatchStart = Stopwatch.GetTimestamp();
            long decoderDequeueClientUnixMs = clientNowMs;
            long decodeStartClientUnixMs = TimeSync.GetCurrentUnixMs();
            // Timing fields are written before the decode call and completed after it, each time
            // under _decodeTimingLock, so a reader taking that lock sees one consistent set.
            lock (_decodeTimingLock)
            {
                _pendingPacketReceiveClientUnixMs = packet.PacketReceiveClientUnixMs;
                _pendingDecoderDequeueClientUnixMs = decoderDequeueClientUnixMs;
                _pendingDecodeStartClientUnixMs = decodeStartClientUnixMs;
                _pendingDecodedSourceFrameNumber = packet.FrameNumber;
                RegisterDecodeMetadata_NoLock(packet, decoderDequeueClientUnixMs, decodeStartClientUnixMs);
            }

            bool decodedFrame;
            double decodeTotalStartMs = TimeSync.GetHighPrecisionUnixMs();
            // _decoderStateLock serializes DecodePacket with any other code using the same lock on
            // the decoder.
            lock (_decoderStateLock)
            {
                decodedFrame = _decoder.DecodePacket(decodeData, h264DataLength, decodeCaptureUnixUs);
            }

            double decodeTotalEndMs = TimeSync.GetHighPrecisionUnixMs();
            long decodeEndClientUnixMs = TimeSync.GetCurrentUnixMs();
            // Decode latency is the wall-clock time spent inside DecodePacket, including any wait
            // for _decoderStateLock.
            _currentDecodeLatencyMs = decodeTotalEndMs - decodeTotalStartMs;
            submitMs = Stopwatch.GetElapsedTime(submitStopwatchStart).TotalMilliseconds;

            long finalizeStopwatchStart = Stopwatch.GetTimestamp();
            lock (_decodeTimingLock)
            {
                _pendingDecodeEndClientUnixMs = decodeEndClientUnixMs;
                UpdateDecodeMetadataEnd_NoLock(packet.CaptureUnixUs, decodeEndClientUnixMs);
            }

            // A packet can be accepted without producing a picture. The consecutive-miss counter
            // tracks such runs and resets on the next decoded frame.
            if (decodedFrame)
            {
                _lastPacketProducedDecodedFrame = true;
                _consecutivePacketsWithoutDecodedFrame = 0;
                
                _framesOut++; // Count output here in the decoder thread, where the pull-model logic lives
            }
            else
            {
                _lastPacketProducedDecodedFrame = false;
                _consecutivePacketsWithoutDecodedFrame++;
            }
            finalizeMs = Stopwatch.GetElapsedTime(finalizeStopwatchStart).TotalMilliseconds;
        }
        catch (Exception ex)
        {
            // A failing packet is logged and lost, but its stage timings are still published
            // below.
            Log.Warning($"[DECODER] Decode packet error: {ex.Message}");
        }
        finally
        {
            // Runs on every exit path, including early returns. Math.Max keeps the published stage
            // timings non-negative.
            lock (_renderMetricsLock)
            {
                _currentDecodePacketQueuePrepLatencyMs = Math.Max(0, queuePrepMs);
                _currentDecodePacketPayloadCopyLatencyMs = Math.Max(0, payloadCopyMs);
                _currentDecodePacketSubmitLatencyMs = Math.Max(0, submitMs);
                _currentDecodePacketFinalizeLatencyMs = Math.Max(0, finalizeMs);
            }
        }
    }

    /// <summary>
    /// Passes this pipeline as the IClipboardLoopGuard along with the window handle, and starts
    /// monitoring immediately.
    /// </summary>
    public void SetupInputCapture(IntPtr windowHandle)
    {
        // Setup clipboard monitoring
        _clipboardMonitor = new ClipboardMonitor(windowHandle, _connection, this);
        _clipboardMonitor.Start();
        Console.WriteLine("[PIPELINE] Clipboard monitor started");
    }

    public void SendMouseInput(MouseInputPacket packet)
    {
        // Prefers the dedicated input channel when it is attached and connected, then the main
        // connection, and otherwise only logs. The send task is discarded, so send errors are not
        // observed here.
        byte[] data = InputPacketSerializer.SerializeMouse(packet);
        if (_inputChannelAttached && _inputConnection.IsConnected)
        {
            _ = _inputConnection.SendPacketAsync(PacketType.MouseEvent, data);
            return;
        }

        if (_connection.IsConnected)
        {
            _ = _connection.SendPacketAsync(PacketType.MouseEvent, data);
            return;
        }

        LogInputChannelUnavailable("mouse");
    }

    public void SendKeyboardInput(KeyboardInputPacket packet)
    {
        // Routes keyboard input the same way as mouse input: input channel first, then the main
        // connection, then a log entry.
        byte[] data = InputPacketSerializer.SerializeKeyboard(packet);
        if (_inputChannelAttached && _inputConnection.IsConnected)
        {
            _ = _inputConnection.SendPacketAsync(PacketType.KeyboardEvent, data);
            return;
        }

        if (_connection.IsConnected)
        {
            _ = _connection.SendPacketAsync(PacketType.KeyboardEvent, data);
            return;
        }

        LogInputChannelUnavailable("keyboard");
    }
    
    /// <summary>
    /// Sets the target output size for scaling
    /// </summary>
    public void SetTargetOutputSize(int width, int height)
    {
        // Stored without validation; zero or negative sizes are accepted as given.
        _targetOutputWidth = width;
        _targetOutputHeight = height;
    }

    public void Dispose()
    {
        // Receiving and the decoder thread stop first, so no packet is decoded while the
        // connections and decoder are released below.
        _isReceiving = false;
        StopDecoderThread();
        Disconnect();
        _timeSyncTimer?.Dispose();
        _timeSyncTimer = null;
        _frameWatchdogTimer?.Dispose();
        _frameWatchdogTimer = null;
        // Null-conditional calls let Dispose run even when some channels or helpers were never
        // created.
        _connection?.Dispose();
        _videoConnection?.Dispose();
        _audioConnection?.Dispose();
        _inputConnection?.Dispose();
        _udpAudioPingTimer?.Dispose();
        _udpAudioPingTimer = null;
        _udpAudioClient?.Dispose();
        _udpAudioClient = null;
        _clipboardMonitor?.Dispose();
        // The cursor is reset to the default before its sync object is disposed.
        _cursorSync?.ResetToDefaultCursor();
        _cursorSync?.Dispose();
        _cursorSync = null;
        if (_decoder is not null)
        {
            // The decoder is disposed through ExecuteWithGraphicsSynchronization rather than
            // directly.
            ExecuteWithGraphicsSynchronization(_decoder.Dispose);
        }

        _videoTransport?.Dispose();
        _audioPlayer?.Dispose();
    }
}
