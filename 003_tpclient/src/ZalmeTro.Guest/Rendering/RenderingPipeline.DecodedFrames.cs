/*
 * Processes each decoded video frame before it reaches the renderer. A frame is dropped if the
 * pipeline is not receiving, if it fails the post-resolution-change size check, or if it is no
 * newer than the last frame passed on; otherwise it gets timing stamps, the latency figures are
 * updated, and it is raised through OnFrameReady. Static helpers classify the start of an H.264
 * payload in either Annex B (start code) or 4-byte length-prefixed form, and parse a 16-byte
 * capture/encode timestamp header. The Report* methods store render-side stage timings under
 * _renderMetricsLock, and HandleFrameDecoded folds them into its latency sums.
 * NotifyFramePresented sends FirstFrameRendered once, after the first decoded frame is presented.
 */
using System.Collections.Concurrent;
using System.Buffers;
using System.Runtime.InteropServices;
using ZalmeTro.Guest.Decoding;
using ZalmeTro.Guest.Logging;
using ZalmeTro.Guest.Monitoring;
using ZalmeTro.Network.Protocol;
using ZalmeTro.Guest.Clipboard;

namespace ZalmeTro.Guest.Rendering;

public sealed partial class RenderingPipeline : IClipboardLoopGuard, IDisposable
{
    /// <summary>
    /// Every early exit disposes the frame itself. On success the frame goes to OnFrameReady
    /// without being disposed here, so the subscribers take it over.
    /// </summary>
    private void HandleFrameDecoded(DecodedVideoFrame frame)
    {
        try
        {
            // Frames that arrive after receiving has stopped are released at once so their buffers
            // are not held.
            if (!_isReceiving)
            {
                frame.Dispose();
                return;
            }

            // While validation is pending, the first frame of the expected size ends it. The
            // expected size is set when the decoder is switched or the resolution changes.
            if (_pendingDecoderValidation)
            {
                if (frame.Width != _pendingDecoderValidationWidth || frame.Height != _pendingDecoderValidationHeight)
                {
                    // Frames still at the old size may be left over from before the change and are
                    // not counted as a mismatch. For example, with 1920x1080 expected and 1280x720
                    // previous, a 1280x720 frame is dropped without failover. A previous size of
                    // zero disables this exemption.
                    bool matchesPreviousResolution =
                        _pendingDecoderValidationPreviousWidth > 0 &&
                        _pendingDecoderValidationPreviousHeight > 0 &&
                        frame.Width == _pendingDecoderValidationPreviousWidth &&
                        frame.Height == _pendingDecoderValidationPreviousHeight;

                    if (matchesPreviousResolution)
                    {
                        _pendingDecoderValidationPreviousFrameDropCount++;
                        // Throttles the stale-frame log to drop counts of 1, 30, 300, 600, and so
                        // on.
                        if (_pendingDecoderValidationPreviousFrameDropCount == 1 ||
                            _pendingDecoderValidationPreviousFrameDropCount == 30 ||
                            _pendingDecoderValidationPreviousFrameDropCount % 300 == 0)
                        {
                            Console.WriteLine($"[PIPELINE] Decoder validation ignoring stale previous-resolution frame: " +
                                $"expected={_pendingDecoderValidationWidth}x{_pendingDecoderValidationHeight}, " +
                                $"previous={_pendingDecoderValidationPreviousWidth}x{_pendingDecoderValidationPreviousHeight}, " +
                                $"actual={frame.Width}x{frame.Height}, dropCount={_pendingDecoderValidationPreviousFrameDropCount}");
                        }

                        frame.Dispose();
                        return;
                    }

                    Console.WriteLine($"[PIPELINE] Decoder validation mismatch: expected={_pendingDecoderValidationWidth}x{_pendingDecoderValidationHeight}, " +
                        $"actual={frame.Width}x{frame.Height}");
                    // Any other size is a real mismatch, so a failover is tried with the expected
                    // size. If no failover happens, validation is cleared. In both cases this
                    // frame is discarded.
                    bool failedOver = TryFailoverDecoder(
                        $"first_frame_mismatch:{frame.Width}x{frame.Height}",
                        _pendingDecoderValidationWidth,
                        _pendingDecoderValidationHeight);
                    frame.Dispose();
                    if (!failedOver)
                    {
                        ClearDecoderValidation();
                    }
                    return;
                }

                // The sizes match, so validation ends and the frame continues through the normal
                // path.
                ClearDecoderValidation();
            }

            VideoFrameDecodeMetadata timingMetadata;
            // The fields are copied even when resolution fails, so the frame carries whatever
            // values the out parameter was left with.
            bool timingAvailable = TryResolveDecodeMetadata(frame, out timingMetadata);
            frame.PacketReceiveClientUnixMs = timingMetadata.PacketReceiveClientUnixMs;
            frame.DecoderDequeueClientUnixMs = timingMetadata.DecoderDequeueClientUnixMs;
            frame.DecodeStartClientUnixMs = timingMetadata.DecodeStartClientUnixMs;
            frame.DecodeEndClientUnixMs = timingMetadata.DecodeEndClientUnixMs;
            frame.SourceFrameNumber = timingMetadata.FrameNumber;

            if (timingAvailable)
            {
                // Server latency needs both host timestamps. If either is missing, the previous
                // value is kept.
                if (timingMetadata.CaptureUnixUs > 0 && timingMetadata.EncodeCompleteUnixUs > 0)
                {
                    _currentServerLatencyMs = TimeSync.CalculateLatencyMsFromUs(
                        timingMetadata.CaptureUnixUs,
                        timingMetadata.EncodeCompleteUnixUs);
                }

                // Transport and network latency are both fed from the same metadata value.
                _currentTransportLatencyMs = timingMetadata.TransportLatencyMs;
                _currentNetworkLatencyMs = timingMetadata.TransportLatencyMs;
                // Example: received at 1000 ms and dequeued at 1004 ms gives 4 ms of decode-queue
                // wait. Missing or out-of-order stamps give 0. Decode latency instead keeps its
                // previous value when its stamps are unusable.
                _currentDecodeQueueLatencyMs = timingMetadata.PacketReceiveClientUnixMs > 0 &&
                    timingMetadata.DecoderDequeueClientUnixMs > timingMetadata.PacketReceiveClientUnixMs
                        ? Math.Max(0, timingMetadata.DecoderDequeueClientUnixMs - timingMetadata.PacketReceiveClientUnixMs)
                        : 0;
                _currentDecodeLatencyMs = timingMetadata.DecodeStartClientUnixMs > 0 &&
                    timingMetadata.DecodeEndClientUnixMs > timingMetadata.DecodeStartClientUnixMs
                        ? Math.Max(0, timingMetadata.DecodeEndClientUnixMs - timingMetadata.DecodeStartClientUnixMs)
                        : _currentDecodeLatencyMs;
                // Render queue latency comes from ReportRenderMetrics, which recomputes this same
                // sum from its side.
                _currentClientQueueLatencyMs = _currentDecodeQueueLatencyMs + _currentRenderQueueLatencyMs;
            }

            // Drops frames whose source number is not newer than the last one handed on. For
            // example, if the last was 120, frame 118 or a repeated 120 is dropped. A number of 0
            // means unknown and skips this check.
            if (frame.SourceFrameNumber > 0 && frame.SourceFrameNumber <= _lastFrameReadySourceFrameNumber)
            {
                DropFrameForLowLatency(
                    "stale_decoded_source_frame",
                    frame.SourceFrameNumber,
                    GetQueuedFrameCount());
                frame.Dispose();
                return;
            }

            // The same staleness rule applies to capture time, but only when both this frame and
            // the last one carry a timestamp.
            if (frame.CaptureUnixUs > 0 && _lastFrameReadyCaptureUnixUs > 0 &&
                frame.CaptureUnixUs <= _lastFrameReadyCaptureUnixUs)
            {
                DropFrameForLowLatency(
                    "stale_decoded_capture_timestamp",
                    frame.SourceFrameNumber,
                    GetQueuedFrameCount());
                frame.Dispose();
                return;
            }

            // The watermarks advance only after both staleness checks pass, and only for values
            // that are known.
            if (frame.SourceFrameNumber > 0)
            {
                _lastFrameReadySourceFrameNumber = frame.SourceFrameNumber;
            }

            if (frame.CaptureUnixUs > 0)
            {
                _lastFrameReadyCaptureUnixUs = frame.CaptureUnixUs;
            }

            // On the first frame after a reset, the time since _resolutionChangeStartTime is
            // logged once. That field is then set back to MinValue so the next change starts a
            // fresh measurement.
            if (!_firstFrameDecoded)
            {
                Console.WriteLine($"[PIPELINE] First frame decoded! {frame.Width}x{frame.Height}, DataSize={frame.Data?.Length ?? 0}");
                _firstFrameDecoded = true;

                // Total resolution change recovery time
                if (_resolutionChangeStartTime != DateTime.MinValue)
                {
                    double totalRecoveryMs = (DateTime.UtcNow - _resolutionChangeStartTime).TotalMilliseconds;
                    Console.WriteLine($"   Total resolution change recovery time: {totalRecoveryMs:F2}ms");
                    _resolutionChangeStartTime = DateTime.MinValue; // 리셋
                }
            }

            // The ready stamps are taken at handoff time, after any drops above.
            _lastFrameReceivedTime = DateTime.UtcNow;
            frame.FrameReadyClientUnixMs = TimeSync.GetCurrentUnixMs();
            frame.FrameReadyClientHighPrecisionMs = TimeSync.GetHighPrecisionUnixMs();
            MaybeTraceFrameReadyPacing(frame);

            // This sums client-side stages only. The render and present parts come from
            // ReportRenderLoopMetrics.
            double visibleLatencyMs = CalculateUserVisibleLatencyMs(
                _currentTransportLatencyMs,
                _currentClientQueueLatencyMs,
                _currentDecodeLatencyMs,
                _currentRenderLatencyMs,
                _currentPresentLatencyMs);
            double visibleE2ELatencyMs = 0.0;
            if (frame.CaptureUnixUs > 0)
            {
                // The client clock is converted to server time in ms, then to µs, so it can be
                // compared with the server capture stamp. A negative delta means the clocks
                // disagree. In that case end-to-end latency is built from parts instead, for
                // example server 8 ms plus visible 30 ms gives 38 ms.
                long nowServerUs = TimeSync.ClientToServerTime(TimeSync.GetCurrentUnixMs()) * 1000L;
                double serverCaptureDeltaMs = TimeSync.CalculateLatencyMsFromUs(frame.CaptureUnixUs, nowServerUs);
                if (serverCaptureDeltaMs >= 0)
                {
                    visibleE2ELatencyMs = serverCaptureDeltaMs;
                }
                else
                {
                    visibleE2ELatencyMs = Math.Max(0, _currentServerLatencyMs) + visibleLatencyMs;
                }
                _currentE2ELatencyMs = visibleE2ELatencyMs;

                // These values, and the end-to-end value above, only change for frames that have a
                // capture timestamp.
                _currentUserVisibleLatencyMs = visibleLatencyMs;
                _currentFreshnessLagMs = CalculateFreshnessLagMs(visibleE2ELatencyMs, visibleLatencyMs);

                // Sampling uses the count from before this frame is counted. Both log blocks share
                // the same condition, so they fire on the same frames.
                if (LogSampler.EveryN(_totalFramesDecoded, 300))
                {
                    Console.WriteLine($"[LATENCY] e2e_ms={visibleE2ELatencyMs:F2} ui_ms={_currentUserVisibleLatencyMs:F2} freshness_lag_ms={_currentFreshnessLagMs:F2} server_ms={_currentServerLatencyMs:F2} transport_ms={_currentTransportLatencyMs:F2} client_queue_ms={_currentClientQueueLatencyMs:F2} decode_ms={_currentDecodeLatencyMs:F2} render_ms={_currentRenderLatencyMs:F2} present_ms={_currentPresentLatencyMs:F2}");
                    Console.WriteLine($"[LATENCY] queue_focus decode_queue_ms={_currentDecodeQueueLatencyMs:F2} render_queue_ms={_currentRenderQueueLatencyMs:F2} client_queue_ms={_currentClientQueueLatencyMs:F2} queue_depth={_queuedFrames} decode_path={_decoder.DecodePath} frame_kind={_lastQueuedFrameKind}");
                }

                // 300프레임마다 지연 로그 출력 (상세)
                if (LogSampler.EveryN(_totalFramesDecoded, 300))
                {
                    Console.WriteLine($"지연: {visibleE2ELatencyMs:F2}ms (s:{_currentServerLatencyMs:F2}ms t:{_currentTransportLatencyMs:F2}ms q:{_currentClientQueueLatencyMs:F2}ms d:{_currentDecodeLatencyMs:F2}ms r:{_currentRenderLatencyMs:F2}ms)");
                    Console.WriteLine($"지연: {visibleE2ELatencyMs:F2}ms (e:{_currentServerLatencyMs:F2}ms n:{_currentNetworkLatencyMs:F2}ms d:{_currentDecodeLatencyMs:F2}ms)");
                }
            }

            // Only frames that reach the handoff are counted. Dropped frames leave these counters
            // unchanged.
            _framesDecoded++;
            _totalFramesReceived++;
            _totalFramesDecoded++;
            _framesInLastSecond++;

            OnFrameReady?.Invoke(frame);
        }
        catch (Exception ex)
        {
            // The +1 gives the number this frame would have had, because the counters are
            // incremented only after the steps that can throw. Dispose has its own try so that a
            // second failure cannot escape the handler.
            NativeCrashDiagnostics.RecordDecoderState(
                "pipeline",
                "handle_frame_decoded_exception",
                _totalFramesDecoded + 1,
                frame.Width,
                frame.Height,
                frame.DataLength,
                frame.IsGpuFrame,
                $"{frame.FrameFormat}:{ex.GetType().Name}:{ex.Message}",
                logWhenUnchanged: true);
            NativeCrashDiagnostics.TryWriteManagedCrashDump("handle_frame_decoded");
            Log.Error($"[PIPELINE] HandleFrameDecoded exception: {ex}");
            try { frame.Dispose(); } catch { }
        }
    }

    /// <summary>
    /// Returns up to maxBytes as uppercase hex, two characters per byte. For example, bytes 00 00
    /// 01 give "000001". Empty input gives an empty string.
    /// </summary>
    private static string ToHexPrefix(ReadOnlySpan<byte> data, int maxBytes)
    {
        if (data.Length == 0)
        {
            return string.Empty;
        }

        int bytesToLog = Math.Min(maxBytes, data.Length);
        return Convert.ToHexString(data.Slice(0, bytesToLog));
    }

    /// <summary>
    /// Outputs keep their defaults (-1, false, Unknown) when nothing can be parsed. A frame's kind
    /// is the highest-priority slice kind seen.
    /// </summary>
    private static void AnalyzeH264Prefix(ReadOnlySpan<byte> data, out int firstNalType, out bool hasIdr, out bool hasSps, out bool hasPps, out VideoFrameKind frameKind)
    {
        firstNalType = -1;
        hasIdr = false;
        hasSps = false;
        hasPps = false;
        frameKind = VideoFrameKind.Unknown;

        // Fewer than 4 bytes cannot hold a start code plus a header, or a length prefix.
        if (data.Length < 4)
        {
            return;
        }

        int offset = 0;
        // If a start code appears anywhere, the data is read as Annex B. Otherwise the 4-byte
        // length-prefixed form is tried instead.
        int firstStartCode = FindStartCode(data, 0, out int firstStartLen);
        if (firstStartCode >= 0)
        {
            offset = firstStartCode;
            int scanned = 0;
            // Only the first six NAL units are inspected, which is enough to find parameter sets
            // and the first slice.
            while (scanned < 6)
            {
                int startCode = FindStartCode(data, offset, out int startLen);
                if (startCode < 0)
                {
                    break;
                }

                int nalOffset = startCode + startLen;
                if (nalOffset >= data.Length)
                {
                    break;
                }

                // The low 5 bits of the NAL header give nal_unit_type and bits 5–6 give
                // nal_ref_idc. Types 5, 7 and 8 are IDR, SPS and PPS.
                int nalType = data[nalOffset] & 0x1F;
                int nalRefIdc = (data[nalOffset] >> 5) & 0x03;
                if (firstNalType < 0)
                {
                    firstNalType = nalType;
                }

                if (nalType == 5)
                {
                    hasIdr = true;
                }
                else if (nalType == 7)
                {
                    hasSps = true;
                }
                else if (nalType == 8)
                {
                    hasPps = true;
                }

                frameKind = UpgradeFrameKind(frameKind, nalType, nalRefIdc);

                scanned++;
                // Searching resumes one byte past the header, so the next start code after this
                // NAL is found.
                offset = nalOffset + 1;
            }

            return;
        }

        // Each unit is a 4-byte big-endian size followed by that many bytes. For example, 00 00 00
        // 05 is followed by a 5-byte NAL. At most four units are read. The loop stops on a
        // non-positive size or one that runs past the buffer, which also catches sizes that become
        // negative after the shift.
        int lengthPrefixedOffset = 0;
        int lengthPrefixedScanned = 0;
        while (lengthPrefixedOffset + 4 <= data.Length && lengthPrefixedScanned < 4)
        {
            int nalSize = (data[lengthPrefixedOffset] << 24) |
                          (data[lengthPrefixedOffset + 1] << 16) |
                          (data[lengthPrefixedOffset + 2] << 8) |
                          data[lengthPrefixedOffset + 3];
            lengthPrefixedOffset += 4;
            if (nalSize <= 0 || lengthPrefixedOffset + nalSize > data.Length)
            {
                break;
            }

            int nalType = data[lengthPrefixedOffset] & 0x1F;
            int nalRefIdc = (data[lengthPrefixedOffset] >> 5) & 0x03;
            if (firstNalType < 0)
            {
                firstNalType = nalType;
            }

            if (nalType == 5)
            {
                hasIdr = true;
            }
            else if (nalType == 7)
            {
                hasSps = true;
            }
            else if (nalType == 8)
            {
                hasPps = true;
            }

            frameKind = UpgradeFrameKind(frameKind, nalType, nalRefIdc);

            lengthPrefixedScanned++;
            // Skips the rest of this NAL's payload to reach the next length prefix.
            lengthPrefixedOffset += nalSize;
        }
    }

    /// <summary>
    /// Only IDR slices (type 5) and non-IDR slices (type 1) change the kind; parameter sets and
    /// other types leave it as is. The kind is raised and never lowered. For example, Reference
    /// followed by Idr gives Idr, and Idr followed by NonReference stays Idr.
    /// </summary>
    private static VideoFrameKind UpgradeFrameKind(VideoFrameKind currentKind, int nalType, int nalRefIdc)
    {
        VideoFrameKind candidateKind;
        if (nalType == 5)
        {
            candidateKind = VideoFrameKind.Idr;
        }
        else if (nalType == 1)
        {
            candidateKind = nalRefIdc > 0 ? VideoFrameKind.Reference : VideoFrameKind.NonReference;
        }
        else
        {
            return currentKind;
        }

        return GetFrameKindPriority(candidateKind) > GetFrameKindPriority(currentKind)
            ? candidateKind
            : currentKind;
    }

    /// <summary>
    /// Unknown ranks lowest, so any slice kind replaces it.
    /// </summary>
    private static int GetFrameKindPriority(VideoFrameKind kind) => kind switch
    {
        VideoFrameKind.Idr => 3,
        VideoFrameKind.Reference => 2,
        VideoFrameKind.NonReference => 1,
        _ => 0
    };

    /// <summary>
    /// Returns the index of the first zero byte of the code, with its length in startCodeLen. For
    /// 00 00 00 01 the 3-byte test fails at that index and the 4-byte test matches. Because the
    /// loop requires i + 3 &lt; length, a 3-byte code in the last three bytes is not found.
    /// </summary>
    private static int FindStartCode(ReadOnlySpan<byte> data, int start, out int startCodeLen)
    {
        startCodeLen = 0;
        for (int i = start; i + 3 < data.Length; i++)
        {
            if (data[i] == 0 && data[i + 1] == 0 && data[i + 2] == 1)
            {
                startCodeLen = 3;
                return i;
            }
            if (i + 3 < data.Length && data[i] == 0 && data[i + 1] == 0 && data[i + 2] == 0 && data[i + 3] == 1)
            {
                startCodeLen = 4;
                return i;
            }
        }
        return -1;
    }

    /// <summary>
    /// Reads two Int64 values in the machine's byte order: capture time, then encode-done time,
    /// both in µs. On a false result the out values may still hold what was parsed, not zero.
    /// </summary>
    private static bool TryParseVideoTimestampHeader(ReadOnlySpan<byte> payload, out long captureUnixUs, out long encodeDoneUnixUs)
    {
        captureUnixUs = 0;
        encodeDoneUnixUs = 0;

        if (payload.Length < 16)
            return false;

        captureUnixUs = BitConverter.ToInt64(payload[..8]);
        encodeDoneUnixUs = BitConverter.ToInt64(payload.Slice(8, 8));

        if (captureUnixUs <= 0 || encodeDoneUnixUs <= 0)
            return false;

        // The encode cannot finish before the capture.
        if (encodeDoneUnixUs < captureUnixUs)
            return false;

        // Capture must be within 86,400,000,000 µs (24 h) of now. Encode duration must be at most
        // 5,000,000 µs (5 s).
        long nowUnixUs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() * 1000L;
        if (Math.Abs(captureUnixUs - nowUnixUs) > 86400000000L) // 24h safety for stale header detection
            return false;

        // Valid host-encode duration should be short.
        if (encodeDoneUnixUs - captureUnixUs > 5000000L)
            return false;

        return true;
    }

    /// <summary>
    /// Both the authentication checks and the first-decode check must pass. The compare-exchange
    /// then makes sure only one caller, on any thread, sends the packet.
    /// </summary>
    public void NotifyFramePresented()
    {
        if (!_connection.IsAuthenticated || _connection.AuthResponseResult != AuthResult.Accept)
            return;

        if (!_firstFrameDecoded)
           return;

        // 원자적으로 첫 프레임 전송 여부를 체크하고 플래그를 세웁니다 (0 -> 1)
        // 만약 이미 보냈다면 리턴됨
        if (Interlocked.CompareExchange(ref _firstFrameRenderedSentFlag, 1, 0) != 0)
            return;

        MarkStartupMilestone("first_frame_presented");
        
        Console.WriteLine("[PIPELINE] First frame actually presented on screen! Sending FirstFrameRendered to Host");
        // The send is started and its result is not observed here.
        _connection.SendPacketAsync(PacketType.FirstFrameRendered, ReadOnlyMemory<byte>.Empty);
    }

    /// <summary>
    /// A compare-exchange of 0 with 0 works as an atomic read. The result stays true until
    /// NotifyFramePresented sets the flag.
    /// </summary>
    private bool IsWaitingForFirstFramePresentation()
    {
        return Interlocked.CompareExchange(ref _firstFrameRenderedSentFlag, 0, 0) == 0;
    }

    /// <summary>
    /// Render queue latency is stored as given, while compose latency is clamped at zero. The
    /// client queue sum is recomputed here so it tracks render-side updates between decoded frames.
    /// </summary>
    public void ReportRenderMetrics(double renderQueueLatencyMs, double videoComposeLatencyMs)
    {
        lock (_renderMetricsLock)
        {
            _currentRenderQueueLatencyMs = renderQueueLatencyMs;
            _currentVideoComposeLatencyMs = Math.Max(0, videoComposeLatencyMs);
            _currentClientQueueLatencyMs = _currentDecodeQueueLatencyMs + _currentRenderQueueLatencyMs;
        }
    }

    /// <summary>
    /// Negative stage timings are clamped to zero before they are stored.
    /// </summary>
    public void ReportSceneStageMetrics(
        double sceneStateLatencyMs,
        double sceneVideoLatencyMs,
        double sceneInputLatencyMs,
        double sceneUiLatencyMs,
        double uiPrepLatencyMs)
    {
        lock (_renderMetricsLock)
        {
            _currentSceneStateLatencyMs = Math.Max(0, sceneStateLatencyMs);
            _currentSceneVideoLatencyMs = Math.Max(0, sceneVideoLatencyMs);
            _currentSceneInputLatencyMs = Math.Max(0, sceneInputLatencyMs);
            _currentSceneUiLatencyMs = Math.Max(0, sceneUiLatencyMs);
            _currentUiPrepLatencyMs = Math.Max(0, uiPrepLatencyMs);
        }
    }

    /// <summary>
    /// Each video stage timing is clamped at zero, under the same lock as the other render metrics.
    /// </summary>
    public void ReportVideoStageMetrics(
        double videoPumpLatencyMs,
        double videoPumpDequeueLatencyMs,
        double videoPumpDecodeLatencyMs,
        double videoDrainLatencyMs,
        double videoPickupLatencyMs,
        double videoMutexLatencyMs,
        double videoRecreateLatencyMs,
        double videoEnsureLatencyMs,
        double videoCopyLatencyMs,
        double videoConvertLatencyMs,
        double videoFinalizeLatencyMs)
    {
        lock (_renderMetricsLock)
        {
            _currentVideoPumpLatencyMs = Math.Max(0, videoPumpLatencyMs);
            _currentVideoPumpDequeueLatencyMs = Math.Max(0, videoPumpDequeueLatencyMs);
            _currentVideoPumpDecodeLatencyMs = Math.Max(0, videoPumpDecodeLatencyMs);
            _currentVideoDrainLatencyMs = Math.Max(0, videoDrainLatencyMs);
            _currentVideoPickupLatencyMs = Math.Max(0, videoPickupLatencyMs);
            _currentVideoMutexLatencyMs = Math.Max(0, videoMutexLatencyMs);
            _currentVideoRecreateLatencyMs = Math.Max(0, videoRecreateLatencyMs);
            _currentVideoEnsureLatencyMs = Math.Max(0, videoEnsureLatencyMs);
            _currentVideoCopyLatencyMs = Math.Max(0, videoCopyLatencyMs);
            _currentVideoConvertLatencyMs = Math.Max(0, videoConvertLatencyMs);
            _currentVideoFinalizeLatencyMs = Math.Max(0, videoFinalizeLatencyMs);
        }
    }

    /// <summary>
    /// Render latency is scene CPU plus ImGui draw, for example 3 ms + 2 ms = 5 ms. This value and
    /// present latency feed the visible-latency sum in HandleFrameDecoded.
    /// </summary>
    public void ReportRenderLoopMetrics(double sceneCpuLatencyMs, double imguiDrawLatencyMs, double presentLatencyMs)
    {
        lock (_renderMetricsLock)
        {
            _currentSceneCpuLatencyMs = Math.Max(0, sceneCpuLatencyMs);
            _currentImGuiDrawLatencyMs = Math.Max(0, imguiDrawLatencyMs);
            _currentRenderLatencyMs = _currentSceneCpuLatencyMs + _currentImGuiDrawLatencyMs;
            _currentPresentLatencyMs = Math.Max(0, presentLatencyMs);
        }
    }
}
