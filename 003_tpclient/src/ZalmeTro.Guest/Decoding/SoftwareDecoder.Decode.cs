using System;
using FFmpeg.AutoGen;

namespace ZalmeTro.Guest.Decoding
{
    public sealed partial class SoftwareDecoder : FfmpegDecodeHelper.IFrameSink
    {
        /// <summary>
        /// Decode one encoded access unit on the CPU and deliver BGRA frames through OnFrameDecoded.
        /// </summary>
        /// <param name="data">NAL unit data</param>
        /// <param name="captureUnixUs">Frame capture timestamp (Unix microseconds)</param>
        /// <returns>True if at least one frame was decoded</returns>
        public bool DecodeFrame(byte[] data, long captureUnixUs)
        {
            return DecodeFrame(data, data?.Length ?? 0, captureUnixUs);
        }

        private unsafe bool DecodeFrame(byte[] data, int length, long captureUnixUs)
        {
            if (_isDisposed || data == null || length <= 0 || _codecContext == null || _packet == null || _frame == null)
            {
                return false;
            }

            _decodeAttempts++;
            var pump = new FfmpegPacketPump(this, "[SOFTWARE]", _parserContext, _codecContext, _packet, _frame, null);
            return pump.Decode(data, Math.Min(length, data.Length), captureUnixUs, "[SOFTWARE] Decode failed: ", ref _decodeErrors, ref _decodeSuccess) > 0;
        }

        unsafe DecodedVideoFrame? FfmpegDecodeHelper.IFrameSink.BuildFrame(long captureUnixUs)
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

            var decoded = FfmpegDecodeHelper.ConvertToBgra(_frame, captureUnixUs, ref _swsContext, ref _bgraFrame, ref _lastSwsWidth, ref _lastSwsHeight, out string? error);
            if (decoded == null)
            {
                _decodeErrors++;
                OnError?.Invoke("[SOFTWARE] " + error);
            }

            return decoded;
        }

        Action<string>? FfmpegDecodeHelper.IFrameSink.ErrorHandler => OnError;
        Action<DecodedVideoFrame>? FfmpegDecodeHelper.IFrameSink.FrameHandler => OnFrameDecoded;
    }
}
