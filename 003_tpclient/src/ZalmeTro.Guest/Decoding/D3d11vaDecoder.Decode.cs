using System.Diagnostics;
using System.Runtime.InteropServices;
using FFmpeg.AutoGen;
using ID3D11Texture2D = Vortice.Direct3D11.ID3D11Texture2D;

namespace ZalmeTro.Guest.Decoding;

/// <summary>
/// D3D11VA decoder: packet submission and frame output.
/// </summary>
public sealed partial class D3d11vaDecoder
{
    private struct DecodeTimings
    {
        public double ParserSendMs;
        public double ReceiveDrainMs;
        public double ReceiveCallMs;
        public double GpuWrapMs;
        public double GpuTextureRefMs;
        public double GpuSnapshotPrepareMs;
        public double GpuSnapshotCopySubmitMs;
        public double GpuSnapshotFrameAllocMs;
        public double FrameBuildMs;
        public double FrameDispatchMs;
    }

    /// <summary>
    /// 인코딩된 패킷을 디코더에 전달하고 나온 프레임을 OnFrameDecoded로 내보냅니다.
    /// Returns true when at least one frame was delivered.
    /// </summary>
    public unsafe bool DecodePacket(byte[] data, int length, long captureUnixUs)
    {
        if (_isDisposed || _isReinitializing || data == null || length <= 0)
        {
            return false;
        }

        lock (_decoderStateLock)
        {
            if (_isDisposed || _isReinitializing || _codecContext == null || _packet == null || _frame == null)
            {
                return false;
            }

            length = Math.Min(length, data.Length);
            _decodeAttempts++;
            TraceDecoderState("decode_packet", length, force: _decodeAttempts == 1);

            var timings = new DecodeTimings();
            int framesDelivered = 0;
            try
            {
                fixed (byte* input = data)
                {
                    if (_parserContext == null || ShouldBypassParser(data, length))
                    {
                        framesDelivered += SendPacketAndDrain(input, length, captureUnixUs, captureUnixUs, length, ref timings);
                    }
                    else
                    {
                        byte* cursor = input;
                        int remaining = length;
                        while (remaining > 0)
                        {
                            byte* parsedData = null;
                            int parsedSize = 0;
                            long parseStart = Stopwatch.GetTimestamp();
                            int consumed = ffmpeg.av_parser_parse2(
                                _parserContext,
                                _codecContext,
                                &parsedData,
                                &parsedSize,
                                cursor,
                                remaining,
                                captureUnixUs,
                                captureUnixUs,
                                0);
                            timings.ParserSendMs += StopwatchElapsedMs(parseStart);

                            if (consumed < 0)
                            {
                                ReportDecodeError("parser_failed", length, $"av_parser_parse2 failed: {GetErrorString(consumed)} ({consumed})");
                                break;
                            }

                            cursor += consumed;
                            remaining -= consumed;

                            if (parsedSize > 0)
                            {
                                long parsedPts = _parserContext->pts != ffmpeg.AV_NOPTS_VALUE ? _parserContext->pts : captureUnixUs;
                                framesDelivered += SendPacketAndDrain(parsedData, parsedSize, parsedPts, captureUnixUs, length, ref timings);
                            }
                            else if (consumed == 0)
                            {
                                break;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                _decodeErrors++;
                TraceDecoderState("decode_exception", length, ex.Message, force: true);
                OnError?.Invoke($"Decode failed: {ex.Message}");
            }

            UpdateDecodeDiagnostics(
                timings.ParserSendMs,
                timings.ReceiveDrainMs,
                timings.ReceiveCallMs,
                timings.GpuWrapMs,
                timings.GpuTextureRefMs,
                timings.GpuSnapshotPrepareMs,
                timings.GpuSnapshotCopySubmitMs,
                timings.GpuSnapshotFrameAllocMs,
                timings.FrameBuildMs,
                timings.FrameDispatchMs);

            return framesDelivered > 0;
        }
    }

    private unsafe int SendPacketAndDrain(byte* payload, int size, long pts, long captureUnixUs, int payloadLength, ref DecodeTimings timings)
    {
        int framesDelivered = 0;
        _packet->data = payload;
        _packet->size = size;
        _packet->pts = pts;

        try
        {
            long sendStart = Stopwatch.GetTimestamp();
            int ret = ffmpeg.avcodec_send_packet(_codecContext, _packet);
            timings.ParserSendMs += StopwatchElapsedMs(sendStart);

            if (ret == ffmpeg.AVERROR(ffmpeg.EAGAIN))
            {
                // Output queue full: drain pending frames, then resubmit.
                framesDelivered += DrainFrames(captureUnixUs, payloadLength, ref timings);

                sendStart = Stopwatch.GetTimestamp();
                ret = ffmpeg.avcodec_send_packet(_codecContext, _packet);
                timings.ParserSendMs += StopwatchElapsedMs(sendStart);

                if (ret == ffmpeg.AVERROR(ffmpeg.EAGAIN))
                {
                    TraceDecoderState("send_packet_eagain", payloadLength, force: true);
                    if (TryRecover())
                    {
                        sendStart = Stopwatch.GetTimestamp();
                        ret = ffmpeg.avcodec_send_packet(_codecContext, _packet);
                        timings.ParserSendMs += StopwatchElapsedMs(sendStart);
                    }
                }
            }

            if (ret < 0 && ret != ffmpeg.AVERROR_EOF)
            {
                ReportDecodeError("send_packet_failed", payloadLength, $"avcodec_send_packet failed: {GetErrorString(ret)} ({ret})");
            }
        }
        finally
        {
            _packet->data = null;
            _packet->size = 0;
            ffmpeg.av_packet_unref(_packet);
        }

        framesDelivered += DrainFrames(captureUnixUs, payloadLength, ref timings);
        return framesDelivered;
    }

    private unsafe int DrainFrames(long captureUnixUs, int payloadLength, ref DecodeTimings timings)
    {
        int framesDelivered = 0;
        long drainStart = Stopwatch.GetTimestamp();

        while (true)
        {
            long receiveStart = Stopwatch.GetTimestamp();
            int ret = ffmpeg.avcodec_receive_frame(_codecContext, _frame);
            timings.ReceiveCallMs += StopwatchElapsedMs(receiveStart);

            if (ret == ffmpeg.AVERROR(ffmpeg.EAGAIN) || ret == ffmpeg.AVERROR_EOF)
            {
                break;
            }

            if (ret < 0)
            {
                ReportDecodeError("receive_frame_failed", payloadLength, $"avcodec_receive_frame failed: {GetErrorString(ret)} ({ret})");
                break;
            }

            try
            {
                long buildStart = Stopwatch.GetTimestamp();
                DecodedVideoFrame? decoded = BuildDecodedFrame(captureUnixUs, payloadLength, ref timings);
                timings.FrameBuildMs += StopwatchElapsedMs(buildStart);

                if (decoded == null)
                {
                    continue;
                }

                _decodeSuccess++;
                TraceDecoderState("frame_decoded", payloadLength, decoded.FrameFormat.ToString(), force: _decodeSuccess == 1);

                long dispatchStart = Stopwatch.GetTimestamp();
                FfmpegDecodeHelper.Dispatch(OnFrameDecoded, decoded);
                timings.FrameDispatchMs += StopwatchElapsedMs(dispatchStart);
                framesDelivered++;
            }
            finally
            {
                ffmpeg.av_frame_unref(_frame);
            }
        }

        timings.ReceiveDrainMs += StopwatchElapsedMs(drainStart);
        return framesDelivered;
    }

    private unsafe DecodedVideoFrame? BuildDecodedFrame(long captureUnixUs, int payloadLength, ref DecodeTimings timings)
    {
        int frameWidth = _frame->width;
        int frameHeight = _frame->height;
        if (frameWidth <= 0 || frameHeight <= 0)
        {
            return null;
        }

        var format = (AVPixelFormat)_frame->format;
        if (_width != frameWidth || _height != frameHeight)
        {
            OnLog?.Invoke($"[D3D11VA] Stream output: {frameWidth}x{frameHeight} {format} (path={DecodePath})");
        }

        _width = frameWidth;
        _height = frameHeight;
        long frameCaptureUnixUs = _frame->pts != ffmpeg.AV_NOPTS_VALUE ? _frame->pts : captureUnixUs;

        if (format == AVPixelFormat.AV_PIX_FMT_D3D11)
        {
            if (_useGpuPipe)
            {
                return BuildGpuFrame(frameWidth, frameHeight, frameCaptureUnixUs, payloadLength, ref timings);
            }

            // CPU NV12 path: download the decoder surface.
            int transferRet = ffmpeg.av_hwframe_transfer_data(_transferFrame, _frame, 0);
            if (transferRet < 0)
            {
                ReportDecodeError("hwframe_transfer_failed", payloadLength, $"av_hwframe_transfer_data failed: {GetErrorString(transferRet)} ({transferRet})");
                ffmpeg.av_frame_unref(_transferFrame);
                return null;
            }

            try
            {
                ffmpeg.av_frame_copy_props(_transferFrame, _frame);
                return BuildCpuNv12Frame(_transferFrame, frameCaptureUnixUs, payloadLength);
            }
            finally
            {
                ffmpeg.av_frame_unref(_transferFrame);
            }
        }

        if (_useCpuNv12Pipe && format == AVPixelFormat.AV_PIX_FMT_NV12)
        {
            return BuildCpuNv12Frame(_frame, frameCaptureUnixUs, payloadLength);
        }

        return BuildBgraFrame(_frame, frameCaptureUnixUs, payloadLength);
    }

    private unsafe DecodedVideoFrame? BuildGpuFrame(int frameWidth, int frameHeight, long captureUnixUs, int payloadLength, ref DecodeTimings timings)
    {
        // D3D11 hw frame: data[0] = ID3D11Texture2D*, data[1] = texture array slice.
        IntPtr texturePtr = (IntPtr)_frame->data[0];
        int arrayIndex = (int)(long)_frame->data[1];
        if (texturePtr == IntPtr.Zero)
        {
            return null;
        }

        long wrapStart = Stopwatch.GetTimestamp();
        Marshal.AddRef(texturePtr);
        ID3D11Texture2D? surface = new ID3D11Texture2D(texturePtr);
        timings.GpuWrapMs += StopwatchElapsedMs(wrapStart);

        try
        {
            if (_interopDevice != null)
            {
                // The decoder device is not the render device: hand the picture over through the shared final output pool.
                var finalFrame = TryCreateGpuFinalBgraFrame(surface, arrayIndex, frameWidth, frameHeight, _frame->pts, captureUnixUs, payloadLength);
                if (finalFrame == null)
                {
                    TraceDecoderState("gpu_final_output_unavailable", payloadLength, $"{frameWidth}x{frameHeight}", force: true);
                }

                return finalFrame;
            }

            if (_useGpuSnapshotFrames)
            {
                long prepareStart = Stopwatch.GetTimestamp();
                var snapshotFrame = TryCreateGpuSnapshotFrame(
                    surface,
                    arrayIndex,
                    frameWidth,
                    frameHeight,
                    _frame->pts,
                    captureUnixUs,
                    payloadLength,
                    ref timings.GpuSnapshotCopySubmitMs,
                    ref timings.GpuSnapshotFrameAllocMs);
                timings.GpuSnapshotPrepareMs += StopwatchElapsedMs(prepareStart);
                if (snapshotFrame != null)
                {
                    return snapshotFrame;
                }
            }

            // Zero-copy: keep the decoder surface referenced until the renderer releases the frame.
            long refStart = Stopwatch.GetTimestamp();
            AVFrame* heldFrame = ffmpeg.av_frame_clone(_frame);
            timings.GpuTextureRefMs += StopwatchElapsedMs(refStart);
            if (heldFrame == null)
            {
                TraceDecoderState("gpu_frame_ref_failed", payloadLength, $"{frameWidth}x{frameHeight}", force: true);
                return null;
            }

            IntPtr heldFramePtr = (IntPtr)heldFrame;
            var description = surface.Description;
            var frame = new DecodedVideoFrame
            {
                Width = frameWidth,
                Height = frameHeight,
                CodedWidth = (int)description.Width,
                CodedHeight = (int)description.Height,
                VisibleLeft = 0,
                VisibleTop = 0,
                VisibleWidth = frameWidth,
                VisibleHeight = frameHeight,
                Data = null,
                DataLength = frameWidth * frameHeight * 3 / 2,
                Timestamp = _frame->pts,
                CaptureUnixUs = captureUnixUs,
                Texture = surface,
                ArrayIndex = arrayIndex,
                IsGpuFrame = true,
                FrameFormat = DecodedVideoFrameFormat.Nv12D3D11Texture,
                OwnsTexture = true,
                GpuSlotIndex = arrayIndex,
                GpuSlotOwner = "d3d11va",
                OnDisposed = () => ReleaseHeldFrame(heldFramePtr)
            };
            surface = null; // owned by the frame now
            return frame;
        }
        finally
        {
            surface?.Dispose();
        }
    }

    /// <summary>
    /// Counts a decode error, traces it and reports it through OnError.
    /// </summary>
    private void ReportDecodeError(string stage, int payloadLength, string message)
    {
        _decodeErrors++;
        TraceDecoderState(stage, payloadLength, message, force: true);
        OnError?.Invoke(message);
    }

    private static unsafe void ReleaseHeldFrame(IntPtr heldFramePtr)
    {
        var heldFrame = (AVFrame*)heldFramePtr;
        ffmpeg.av_frame_free(&heldFrame);
    }

    private unsafe DecodedVideoFrame? BuildCpuNv12Frame(AVFrame* nv12Frame, long captureUnixUs, int payloadLength)
    {
        if ((AVPixelFormat)nv12Frame->format != AVPixelFormat.AV_PIX_FMT_NV12)
        {
            return BuildBgraFrame(nv12Frame, captureUnixUs, payloadLength);
        }

        if (_externalDevice != null)
        {
            var hybridFrame = TryCreateHybridGpuSnapshotFrame(nv12Frame, captureUnixUs, payloadLength);
            if (hybridFrame != null)
            {
                return hybridFrame;
            }
        }

        return FfmpegDecodeHelper.CopyNv12(nv12Frame, nv12Frame->width, nv12Frame->height, nv12Frame->pts, captureUnixUs);
    }

    private unsafe DecodedVideoFrame? BuildBgraFrame(AVFrame* sourceFrame, long captureUnixUs, int payloadLength)
    {
        var decoded = FfmpegDecodeHelper.ConvertToBgra(sourceFrame, captureUnixUs, ref _swsContext, ref _bgraFrame, ref _lastSwsWidth, ref _lastSwsHeight, out string? error);
        if (decoded == null)
        {
            _decodeErrors++;
            if (_swsContext == null)
            {
                TraceDecoderState("sws_context_failed", payloadLength, $"{(AVPixelFormat)sourceFrame->format} {sourceFrame->width}x{sourceFrame->height}", force: true);
            }
            OnError?.Invoke(error);
        }

        return decoded;
    }
}
