using System;
using System.Buffers;
using System.Runtime.InteropServices;
using FFmpeg.AutoGen;

namespace ZalmeTro.Guest.Decoding
{
    public sealed partial class SoftwareDecoder
    {
        /// <summary>
        /// Decode one encoded access unit on the CPU and deliver BGRA frames through OnFrameDecoded.
        /// </summary>
        /// <param name="data">NAL unit data</param>
        /// <param name="captureUtcTicks">Frame capture timestamp (UTC ticks)</param>
        /// <returns>True if at least one frame was decoded</returns>
        public bool DecodeFrame(byte[] data, long captureUtcTicks)
        {
            return DecodeFrame(data, data?.Length ?? 0, captureUtcTicks);
        }

        private unsafe bool DecodeFrame(byte[] data, int length, long captureUtcTicks)
        {
            if (_isDisposed || data == null || length <= 0 || _codecContext == null || _packet == null || _frame == null)
            {
                return false;
            }

            length = Math.Min(length, data.Length);
            _decodeAttempts++;
            int framesDelivered = 0;

            try
            {
                fixed (byte* input = data)
                {
                    if (_parserContext == null)
                    {
                        framesDelivered += SendPacketAndDrain(input, length, captureUtcTicks, captureUtcTicks);
                    }
                    else
                    {
                        byte* cursor = input;
                        int remaining = length;
                        while (remaining > 0)
                        {
                            byte* parsedData = null;
                            int parsedSize = 0;
                            int consumed = ffmpeg.av_parser_parse2(
                                _parserContext,
                                _codecContext,
                                &parsedData,
                                &parsedSize,
                                cursor,
                                remaining,
                                captureUtcTicks,
                                captureUtcTicks,
                                0);

                            if (consumed < 0)
                            {
                                _decodeErrors++;
                                OnError?.Invoke($"[SOFTWARE] av_parser_parse2 failed: {GetErrorString(consumed)}");
                                break;
                            }

                            cursor += consumed;
                            remaining -= consumed;

                            if (parsedSize > 0)
                            {
                                long parsedPts = _parserContext->pts != ffmpeg.AV_NOPTS_VALUE ? _parserContext->pts : captureUtcTicks;
                                framesDelivered += SendPacketAndDrain(parsedData, parsedSize, parsedPts, captureUtcTicks);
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
                OnError?.Invoke($"[SOFTWARE] Decode failed: {ex.Message}");
            }

            return framesDelivered > 0;
        }

        private unsafe int SendPacketAndDrain(byte* payload, int size, long pts, long captureUtcTicks)
        {
            int framesDelivered = 0;
            _packet->data = payload;
            _packet->size = size;
            _packet->pts = pts;

            try
            {
                int ret = ffmpeg.avcodec_send_packet(_codecContext, _packet);
                if (ret == ffmpeg.AVERROR(ffmpeg.EAGAIN))
                {
                    // Output queue full: drain pending frames, then resubmit.
                    framesDelivered += DrainFrames(captureUtcTicks);
                    ret = ffmpeg.avcodec_send_packet(_codecContext, _packet);
                }

                if (ret < 0 && ret != ffmpeg.AVERROR_EOF)
                {
                    _decodeErrors++;
                    OnError?.Invoke($"[SOFTWARE] avcodec_send_packet failed: {GetErrorString(ret)} ({ret})");
                }
            }
            finally
            {
                _packet->data = null;
                _packet->size = 0;
                ffmpeg.av_packet_unref(_packet);
            }

            framesDelivered += DrainFrames(captureUtcTicks);
            return framesDelivered;
        }

        private unsafe int DrainFrames(long captureUtcTicks)
        {
            int framesDelivered = 0;
            while (true)
            {
                int ret = ffmpeg.avcodec_receive_frame(_codecContext, _frame);
                if (ret == ffmpeg.AVERROR(ffmpeg.EAGAIN) || ret == ffmpeg.AVERROR_EOF)
                {
                    break;
                }

                if (ret < 0)
                {
                    _decodeErrors++;
                    OnError?.Invoke($"[SOFTWARE] avcodec_receive_frame failed: {GetErrorString(ret)} ({ret})");
                    break;
                }

                try
                {
                    long frameCaptureUtcTicks = _frame->pts != ffmpeg.AV_NOPTS_VALUE ? _frame->pts : captureUtcTicks;
                    var decoded = ConvertToBgraFrame(frameCaptureUtcTicks);
                    if (decoded == null)
                    {
                        continue;
                    }

                    _decodeSuccess++;
                    var handler = OnFrameDecoded;
                    if (handler != null)
                    {
                        handler(decoded);
                    }
                    else
                    {
                        decoded.Dispose();
                    }
                    framesDelivered++;
                }
                finally
                {
                    ffmpeg.av_frame_unref(_frame);
                }
            }

            return framesDelivered;
        }

        private unsafe DecodedVideoFrame? ConvertToBgraFrame(long captureUtcTicks)
        {
            int frameWidth = _frame->width;
            int frameHeight = _frame->height;
            if (frameWidth <= 0 || frameHeight <= 0)
            {
                return null;
            }

            if (_width != frameWidth || _height != frameHeight)
            {
                OnLog?.Invoke($"[SOFTWARE] Stream resolution: {frameWidth}x{frameHeight}");
            }

            _width = frameWidth;
            _height = frameHeight;

            _swsContext = ffmpeg.sws_getCachedContext(
                _swsContext,
                frameWidth,
                frameHeight,
                (AVPixelFormat)_frame->format,
                frameWidth,
                frameHeight,
                AVPixelFormat.AV_PIX_FMT_BGRA,
                ffmpeg.SWS_BILINEAR,
                null,
                null,
                null);
            if (_swsContext == null)
            {
                _decodeErrors++;
                OnError?.Invoke($"[SOFTWARE] Failed to create BGRA converter for {(AVPixelFormat)_frame->format} {frameWidth}x{frameHeight}");
                return null;
            }

            if (_lastSwsWidth != frameWidth || _lastSwsHeight != frameHeight)
            {
                ffmpeg.av_frame_unref(_bgraFrame);
                _bgraFrame->format = (int)AVPixelFormat.AV_PIX_FMT_BGRA;
                _bgraFrame->width = frameWidth;
                _bgraFrame->height = frameHeight;
                int allocRet = ffmpeg.av_frame_get_buffer(_bgraFrame, 32);
                if (allocRet < 0)
                {
                    _decodeErrors++;
                    _lastSwsWidth = 0;
                    _lastSwsHeight = 0;
                    OnError?.Invoke($"[SOFTWARE] Failed to allocate BGRA frame: {GetErrorString(allocRet)}");
                    return null;
                }

                _lastSwsWidth = frameWidth;
                _lastSwsHeight = frameHeight;
            }

            ffmpeg.sws_scale(
                _swsContext,
                _frame->data,
                _frame->linesize,
                0,
                frameHeight,
                _bgraFrame->data,
                _bgraFrame->linesize);

            int rowBytes = frameWidth * 4;
            int dataLength = rowBytes * frameHeight;
            byte[] buffer = ArrayPool<byte>.Shared.Rent(dataLength);
            fixed (byte* dst = buffer)
            {
                byte* src = _bgraFrame->data[0];
                int stride = _bgraFrame->linesize[0];
                for (int row = 0; row < frameHeight; row++)
                {
                    Buffer.MemoryCopy(src + (long)row * stride, dst + (long)row * rowBytes, rowBytes, rowBytes);
                }
            }

            return new DecodedVideoFrame
            {
                Width = frameWidth,
                Height = frameHeight,
                CodedWidth = frameWidth,
                CodedHeight = frameHeight,
                VisibleLeft = 0,
                VisibleTop = 0,
                VisibleWidth = frameWidth,
                VisibleHeight = frameHeight,
                Data = buffer,
                DataLength = dataLength,
                Timestamp = _frame->pts,
                CaptureUtcTicks = captureUtcTicks,
                Texture = null,
                ArrayIndex = 0,
                IsGpuFrame = false,
                FrameFormat = DecodedVideoFrameFormat.Bgra32
            };
        }

        private static unsafe string GetErrorString(int errorCode)
        {
            byte* errBuf = stackalloc byte[256];
            ffmpeg.av_strerror(errorCode, errBuf, 256);
            return Marshal.PtrToStringAnsi((IntPtr)errBuf) ?? $"Unknown error {errorCode}";
        }
    }
}
