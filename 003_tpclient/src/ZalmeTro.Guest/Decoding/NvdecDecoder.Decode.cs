using System;
using FFmpeg.AutoGen;

namespace ZalmeTro.Guest.Decoding
{
    public sealed unsafe partial class NvdecDecoder : FfmpegDecodeHelper.IFrameSink
    {
        /// <summary>
        /// Decode one encoded access unit through CUVID and deliver CPU NV12 frames (uploaded by the renderer).
        /// Returns true when at least one frame was delivered.
        /// </summary>
        public bool DecodePacket(byte[] data, int length, long captureUnixUs)
        {
            if (_isDisposed || data == null || length <= 0 || _codecContext == null || _packet == null || _hwFrame == null || _swFrame == null)
            {
                return false;
            }

            _decodeAttempts++;
            var pump = new FfmpegPacketPump(this, "[NVDEC]", _parserContext, _codecContext, _packet, _hwFrame, _swFrame);
            return pump.Decode(data, Math.Min(length, data.Length), captureUnixUs, "[NVDEC] Decode exception: ", ref _decodeErrors, ref _decodeSuccess) > 0;
        }

        DecodedVideoFrame? FfmpegDecodeHelper.IFrameSink.BuildFrame(long captureUnixUs)
        {
            AVFrame* source = _hwFrame;
            if (_hwFrame->hw_frames_ctx != null)
            {
                // CUDA surface: download to system memory.
                int transferRet = ffmpeg.av_hwframe_transfer_data(_swFrame, _hwFrame, 0);
                if (transferRet < 0)
                {
                    _decodeErrors++;
                    OnError?.Invoke($"[NVDEC] av_hwframe_transfer_data failed: {FfmpegDecodeHelper.GetErrorString(transferRet)} ({transferRet})");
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
            return FfmpegDecodeHelper.CopyNv12(source, frameWidth, frameHeight, _hwFrame->pts, captureUnixUs);
        }

        Action<string>? FfmpegDecodeHelper.IFrameSink.ErrorHandler => OnError;
        Action<DecodedVideoFrame>? FfmpegDecodeHelper.IFrameSink.FrameHandler => OnFrameDecoded;
    }
}
