using System;
using System.Buffers;
using System.Runtime.InteropServices;
using FFmpeg.AutoGen;

namespace ZalmeTro.Guest.Decoding
{
    public sealed unsafe partial class NvdecDecoder
    {
        /// <summary>
        /// Decode one encoded access unit through CUVID and deliver CPU NV12 frames (uploaded by the renderer).
        /// Returns true when at least one frame was delivered.
        /// </summary>
        public bool DecodePacket(byte[] data, int length, long captureUtcTicks)
        {
            if (_isDisposed || data == null || length <= 0 || _codecContext == null || _packet == null || _hwFrame == null || _swFrame == null)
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
                                OnError?.Invoke("[NVDEC] av_parser_parse2 failed: " + GetErrorString(consumed));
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
                OnError?.Invoke("[NVDEC] Decode exception: " + ex.Message);
            }

            return framesDelivered > 0;
        }

        private int SendPacketAndDrain(byte* payload, int size, long pts, long captureUtcTicks)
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
                    OnError?.Invoke($"[NVDEC] avcodec_send_packet failed: {GetErrorString(ret)} ({ret})");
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

        private int DrainFrames(long captureUtcTicks)
        {
            int framesDelivered = 0;
            while (true)
            {
                int ret = ffmpeg.avcodec_receive_frame(_codecContext, _hwFrame);
                if (ret == ffmpeg.AVERROR(ffmpeg.EAGAIN) || ret == ffmpeg.AVERROR_EOF)
                {
                    break;
                }

                if (ret < 0)
                {
                    _decodeErrors++;
                    OnError?.Invoke($"[NVDEC] avcodec_receive_frame failed: {GetErrorString(ret)} ({ret})");
                    break;
                }

                try
                {
                    long frameCaptureUtcTicks = _hwFrame->pts != ffmpeg.AV_NOPTS_VALUE ? _hwFrame->pts : captureUtcTicks;
                    var decoded = BuildNv12Frame(frameCaptureUtcTicks);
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
                    ffmpeg.av_frame_unref(_swFrame);
                    ffmpeg.av_frame_unref(_hwFrame);
                }
            }

            return framesDelivered;
        }

        private DecodedVideoFrame? BuildNv12Frame(long captureUtcTicks)
        {
            AVFrame* source = _hwFrame;
            if (_hwFrame->hw_frames_ctx != null)
            {
                // CUDA surface: download to system memory.
                int transferRet = ffmpeg.av_hwframe_transfer_data(_swFrame, _hwFrame, 0);
                if (transferRet < 0)
                {
                    _decodeErrors++;
                    OnError?.Invoke($"[NVDEC] av_hwframe_transfer_data failed: {GetErrorString(transferRet)} ({transferRet})");
                    return null;
                }

                source = _swFrame;
            }

            if ((AVPixelFormat)source->format != AVPixelFormat.AV_PIX_FMT_NV12)
            {
                _decodeErrors++;
                OnError?.Invoke($"[NVDEC] Unsupported output pixel format: {(AVPixelFormat)source->format}");
                return null;
            }

            int frameWidth = _hwFrame->width;
            int frameHeight = _hwFrame->height;
            if (frameWidth <= 0 || frameHeight <= 0)
            {
                return null;
            }

            _width = frameWidth;
            _height = frameHeight;

            int ySize = frameWidth * frameHeight;
            int uvRows = frameHeight / 2;
            int dataLength = ySize + frameWidth * uvRows;
            byte[] buffer = ArrayPool<byte>.Shared.Rent(dataLength);

            fixed (byte* dst = buffer)
            {
                byte* srcY = source->data[0];
                int strideY = source->linesize[0];
                for (int row = 0; row < frameHeight; row++)
                {
                    Buffer.MemoryCopy(srcY + (long)row * strideY, dst + (long)row * frameWidth, frameWidth, frameWidth);
                }

                byte* srcUv = source->data[1];
                int strideUv = source->linesize[1];
                byte* dstUv = dst + ySize;
                for (int row = 0; row < uvRows; row++)
                {
                    Buffer.MemoryCopy(srcUv + (long)row * strideUv, dstUv + (long)row * frameWidth, frameWidth, frameWidth);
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
                Timestamp = _hwFrame->pts,
                CaptureUtcTicks = captureUtcTicks,
                Texture = null,
                ArrayIndex = 0,
                IsGpuFrame = false,
                FrameFormat = DecodedVideoFrameFormat.Nv12Cpu
            };
        }

        private static string GetErrorString(int errorCode)
        {
            byte* errBuf = stackalloc byte[256];
            ffmpeg.av_strerror(errorCode, errBuf, 256);
            return Marshal.PtrToStringAnsi((IntPtr)errBuf) ?? $"Unknown error {errorCode}";
        }
    }
}
