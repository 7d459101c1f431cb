using System;
using System.Buffers;
using System.Runtime.InteropServices;
using FFmpeg.AutoGen;

namespace ZalmeTro.Guest.Decoding
{
    /// <summary>
    /// FFmpeg frame copy-out shared by the software, CUVID and D3D11VA decoders; each decoder keeps its own FFmpeg state.
    /// </summary>
    internal static unsafe class FfmpegDecodeHelper
    {
        /// <summary>
        /// What a decoder gives the packet pump: its frame building from the received frame and its event handlers.
        /// </summary>
        internal interface IFrameSink
        {
            DecodedVideoFrame? BuildFrame(long captureUnixUs);
            Action<string>? ErrorHandler { get; }
            Action<DecodedVideoFrame>? FrameHandler { get; }
        }

        /// <summary>
        /// Hands a decoded frame to the OnFrameDecoded handler, or disposes it when nobody listens.
        /// </summary>
        internal static void Dispatch(Action<DecodedVideoFrame>? handler, DecodedVideoFrame decoded)
        {
            if (handler != null)
            {
                handler(decoded);
            }
            else
            {
                decoded.Dispose();
            }
        }

        /// <summary>
        /// Copies the NV12 planes of a system-memory frame into a pooled CPU buffer.
        /// </summary>
        internal static DecodedVideoFrame CopyNv12(AVFrame* source, int frameWidth, int frameHeight, long timestamp, long captureUnixUs)
        {
            int ySize = frameWidth * frameHeight;
            int uvRows = frameHeight / 2;
            int dataLength = ySize + frameWidth * uvRows;
            byte[] buffer = ArrayPool<byte>.Shared.Rent(dataLength);
            fixed (byte* dst = buffer)
            {
                CopyRows(source->data[0], source->linesize[0], dst, frameWidth, frameHeight);
                CopyRows(source->data[1], source->linesize[1], dst + ySize, frameWidth, uvRows);
            }

            return CpuFrame(frameWidth, frameHeight, buffer, dataLength, timestamp, captureUnixUs, DecodedVideoFrameFormat.Nv12Cpu);
        }

        /// <summary>
        /// Converts a frame to BGRA through the decoder's cached sws context and BGRA frame (re-allocated when the size changes),
        /// then copies it into a pooled CPU buffer. Returns null with the reason in error when the converter or the frame can't be had.
        /// </summary>
        internal static DecodedVideoFrame? ConvertToBgra(AVFrame* source, long captureUnixUs, ref SwsContext* swsContext, ref AVFrame* bgraFrame, ref int lastSwsWidth, ref int lastSwsHeight, out string? error)
        {
            int frameWidth = source->width;
            int frameHeight = source->height;
            error = null;
            swsContext = ffmpeg.sws_getCachedContext(swsContext, frameWidth, frameHeight, (AVPixelFormat)source->format, frameWidth, frameHeight, AVPixelFormat.AV_PIX_FMT_BGRA, ffmpeg.SWS_BILINEAR, null, null, null);
            if (swsContext == null)
            {
                error = $"Failed to create BGRA converter for {(AVPixelFormat)source->format} {frameWidth}x{frameHeight}";
                return null;
            }

            if (bgraFrame == null)
            {
                bgraFrame = ffmpeg.av_frame_alloc();
            }

            if (lastSwsWidth != frameWidth || lastSwsHeight != frameHeight)
            {
                ffmpeg.av_frame_unref(bgraFrame);
                bgraFrame->format = (int)AVPixelFormat.AV_PIX_FMT_BGRA;
                bgraFrame->width = frameWidth;
                bgraFrame->height = frameHeight;
                int allocRet = ffmpeg.av_frame_get_buffer(bgraFrame, 32);
                if (allocRet < 0)
                {
                    lastSwsWidth = 0;
                    lastSwsHeight = 0;
                    error = $"Failed to allocate BGRA frame: {GetErrorString(allocRet)}";
                    return null;
                }

                lastSwsWidth = frameWidth;
                lastSwsHeight = frameHeight;
            }

            ffmpeg.sws_scale(swsContext, source->data, source->linesize, 0, frameHeight, bgraFrame->data, bgraFrame->linesize);

            int rowBytes = frameWidth * 4;
            int dataLength = rowBytes * frameHeight;
            byte[] buffer = ArrayPool<byte>.Shared.Rent(dataLength);
            fixed (byte* dst = buffer)
            {
                CopyRows(bgraFrame->data[0], bgraFrame->linesize[0], dst, rowBytes, frameHeight);
            }

            return CpuFrame(frameWidth, frameHeight, buffer, dataLength, source->pts, captureUnixUs, DecodedVideoFrameFormat.Bgra32);
        }

        internal static string GetErrorString(int errorCode)
        {
            byte* errBuf = stackalloc byte[256];
            ffmpeg.av_strerror(errorCode, errBuf, 256);
            return Marshal.PtrToStringAnsi((IntPtr)errBuf) ?? $"Unknown error {errorCode}";
        }

        private static void CopyRows(byte* src, int stride, byte* dst, int rowBytes, int rows)
        {
            for (int row = 0; row < rows; row++)
            {
                Buffer.MemoryCopy(src + (long)row * stride, dst + (long)row * rowBytes, rowBytes, rowBytes);
            }
        }

        private static DecodedVideoFrame CpuFrame(int frameWidth, int frameHeight, byte[] buffer, int dataLength, long timestamp, long captureUnixUs, DecodedVideoFrameFormat format)
        {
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
                Timestamp = timestamp,
                CaptureUnixUs = captureUnixUs,
                Texture = null,
                ArrayIndex = 0,
                IsGpuFrame = false,
                FrameFormat = format
            };
        }
    }

    /// <summary>
    /// Packet submission and frame draining shared by the software and CUVID decoders, over the decoder's own FFmpeg state.
    /// </summary>
    internal readonly unsafe struct FfmpegPacketPump(FfmpegDecodeHelper.IFrameSink sink, string tag, AVCodecParserContext* parser, AVCodecContext* codec, AVPacket* packet, AVFrame* frame, AVFrame* transferFrame)
    {
        /// <summary>
        /// Sends one encoded access unit (split by the parser when there is one) and returns how many frames were delivered;
        /// counts into the decoder's error and success counters.
        /// </summary>
        internal int Decode(byte[] data, int length, long captureUnixUs, string exceptionPrefix, ref int decodeErrors, ref int decodeSuccess)
        {
            int framesDelivered = 0;
            try
            {
                fixed (byte* input = data)
                {
                    if (parser == null)
                    {
                        framesDelivered += SendPacketAndDrain(input, length, captureUnixUs, captureUnixUs, ref decodeErrors, ref decodeSuccess);
                    }
                    else
                    {
                        byte* cursor = input;
                        int remaining = length;
                        while (remaining > 0)
                        {
                            byte* parsedData = null;
                            int parsedSize = 0;
                            int consumed = ffmpeg.av_parser_parse2(parser, codec, &parsedData, &parsedSize, cursor, remaining, captureUnixUs, captureUnixUs, 0);
                            if (consumed < 0)
                            {
                                decodeErrors++;
                                sink.ErrorHandler?.Invoke($"{tag} av_parser_parse2 failed: {FfmpegDecodeHelper.GetErrorString(consumed)}");
                                break;
                            }

                            cursor += consumed;
                            remaining -= consumed;
                            if (parsedSize > 0)
                            {
                                framesDelivered += SendPacketAndDrain(parsedData, parsedSize, parser->pts != ffmpeg.AV_NOPTS_VALUE ? parser->pts : captureUnixUs, captureUnixUs, ref decodeErrors, ref decodeSuccess);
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
                decodeErrors++;
                sink.ErrorHandler?.Invoke(exceptionPrefix + ex.Message);
            }

            return framesDelivered;
        }

        private int SendPacketAndDrain(byte* payload, int size, long pts, long captureUnixUs, ref int decodeErrors, ref int decodeSuccess)
        {
            int framesDelivered = 0;
            packet->data = payload;
            packet->size = size;
            packet->pts = pts;
            try
            {
                int ret = ffmpeg.avcodec_send_packet(codec, packet);
                if (ret == ffmpeg.AVERROR(ffmpeg.EAGAIN))
                {
                    // Output queue full: drain pending frames, then resubmit.
                    framesDelivered += DrainFrames(captureUnixUs, ref decodeErrors, ref decodeSuccess);
                    ret = ffmpeg.avcodec_send_packet(codec, packet);
                }

                if (ret < 0 && ret != ffmpeg.AVERROR_EOF)
                {
                    decodeErrors++;
                    sink.ErrorHandler?.Invoke($"{tag} avcodec_send_packet failed: {FfmpegDecodeHelper.GetErrorString(ret)} ({ret})");
                }
            }
            finally
            {
                packet->data = null;
                packet->size = 0;
                ffmpeg.av_packet_unref(packet);
            }

            return framesDelivered + DrainFrames(captureUnixUs, ref decodeErrors, ref decodeSuccess);
        }

        private int DrainFrames(long captureUnixUs, ref int decodeErrors, ref int decodeSuccess)
        {
            int framesDelivered = 0;
            while (true)
            {
                int ret = ffmpeg.avcodec_receive_frame(codec, frame);
                if (ret == ffmpeg.AVERROR(ffmpeg.EAGAIN) || ret == ffmpeg.AVERROR_EOF)
                {
                    break;
                }

                if (ret < 0)
                {
                    decodeErrors++;
                    sink.ErrorHandler?.Invoke($"{tag} avcodec_receive_frame failed: {FfmpegDecodeHelper.GetErrorString(ret)} ({ret})");
                    break;
                }

                try
                {
                    var decoded = sink.BuildFrame(frame->pts != ffmpeg.AV_NOPTS_VALUE ? frame->pts : captureUnixUs);
                    if (decoded == null)
                    {
                        continue;
                    }

                    decodeSuccess++;
                    FfmpegDecodeHelper.Dispatch(sink.FrameHandler, decoded);
                    framesDelivered++;
                }
                finally
                {
                    // The CUVID path downloads into a second frame: release it before the received one.
                    if (transferFrame != null)
                    {
                        ffmpeg.av_frame_unref(transferFrame);
                    }
                    ffmpeg.av_frame_unref(frame);
                }
            }

            return framesDelivered;
        }
    }
}
