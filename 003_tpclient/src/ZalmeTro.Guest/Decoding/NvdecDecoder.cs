/*
 * Decodes H.264 or HEVC through FFmpeg's CUVID decoders on a CUDA hardware device. The codec
 * context, parser, packet and the hardware and system frames are all held as native FFmpeg
 * pointers. Initialize must succeed before decoding: it creates these objects in sequence and
 * returns false at the first failure, leaving anything already created in fields for Dispose to
 * release. DecodeFrame forwards whole buffers to DecodePacket, the attempt, success and error
 * counters back the statistics properties, and Dispose frees the native objects once.
 */
using System;
using FFmpeg.AutoGen;
using Vortice.Direct3D11;
using ID3D11Device = Vortice.Direct3D11.ID3D11Device;

namespace ZalmeTro.Guest.Decoding
{
    /// <summary>
    /// FFmpeg CUVID-based NVDEC decoder compatibility debug path.<br />
    /// H.264/H.265 hardware decoding → GPU memory (AV_PIX_FMT_NV12).
    /// This uses cuda_nvdec/CUVID, not the standalone NVDEC SDK.
    /// </summary>
    public sealed unsafe partial class NvdecDecoder : IVideoDecoder
    {
        private readonly string _codecName;

        private FFmpeg.AutoGen.AVCodecContext* _codecContext;
        private FFmpeg.AutoGen.AVCodecParserContext* _parserContext;
        private FFmpeg.AutoGen.AVFrame* _hwFrame;
        private FFmpeg.AutoGen.AVFrame* _swFrame;
        private FFmpeg.AutoGen.AVPacket* _packet;
        /// <summary>
        /// Holds this decoder's own reference to the CUDA device context, while the codec context
        /// holds a second one.
        /// </summary>
        private FFmpeg.AutoGen.AVBufferRef* _hwDeviceCtx;

        private int _width;
        private int _height;
        private string _codecFullName = "Unknown";

        private int _decodeAttempts;
        private int _decodeSuccess;
        private int _decodeErrors;
        private bool _isDisposed;

        public event Action<DecodedVideoFrame>? OnFrameDecoded;
        public event Action<string>? OnError;
        public event Action<string>? OnLog;

        /// <summary>
        /// Video width (decoded frame size).
        /// </summary>
        public int Width => _width;

        /// <summary>
        /// Video height (decoded frame size).
        /// </summary>
        public int Height => _height;

        public string CodecName => _codecFullName;
        public string HardwareAccel => "전용";
        public string PixelFormat => "Upload";
        public string DecodePath => "nvdec_cpu_nv12";
        public int DecodeAttempts => _decodeAttempts;
        public int DecodeSuccess => _decodeSuccess;
        public int DecodeErrors => _decodeErrors;
        /// <summary>
        /// Percentage of attempts that succeeded, so 45 of 50 gives 90.0. With zero attempts it
        /// returns 0.0 instead of dividing by zero.
        /// </summary>
        public double DecodeSuccessRate => _decodeAttempts > 0 ? (_decodeSuccess * 100.0 / _decodeAttempts) : 0.0;

        public NvdecDecoder(string codecName = "hevc")
        {
            _codecName = codecName;
            Console.WriteLine("[NVDEC] NVDEC decoder requested (FFmpeg CUVID): codec=" + codecName);
        }

        /// <summary>
        /// Has an empty body, so all three arguments are ignored.
        /// </summary>
        public void SetD3D11Device(ID3D11Device device, int width, int height)
        {
        }

        public bool DecodeFrame(byte[] data, long captureUnixUs)
        {
            // IVideoDecoder interface override
            return DecodePacket(data, data.Length, captureUnixUs);
        }

        public bool Initialize()
        {
            // Clearing the flag lets a later Dispose run its release steps again after
            // re-initialization.
            _isDisposed = false;
            try
            {
                // FFmpeg.AutoGen loads the native FFmpeg libraries from this directory, so they
                // must sit next to the application binaries.
                ffmpeg.RootPath = System.AppDomain.CurrentDomain.BaseDirectory;

                // Any codec name other than exactly "hevc" selects the H.264 CUVID decoder.
                string decoderName = _codecName == "hevc" ? "hevc_cuvid" : "h264_cuvid";
                AVCodec* codec = ffmpeg.avcodec_find_decoder_by_name(decoderName);
                if (codec == null)
                {
                    OnLog?.Invoke("[NVDEC] CUVID decoder not found in FFmpeg: " + decoderName);
                    return false;
                }

                _codecContext = ffmpeg.avcodec_alloc_context3(codec);
                if (_codecContext == null)
                {
                    OnError?.Invoke("[NVDEC] Failed to allocate codec context");
                    return false;
                }

                AVBufferRef* hwRef = null;
                // Creates a CUDA device context on the default device with no options. A negative
                // return or a null reference ends initialization with false, and hwRef is then not
                // stored.
                int deviceRet = ffmpeg.av_hwdevice_ctx_create(&hwRef, AVHWDeviceType.AV_HWDEVICE_TYPE_CUDA, null, null, 0);
                if (deviceRet < 0 || hwRef == null)
                {
                    OnLog?.Invoke($"[NVDEC] CUDA hwdevice init failed ({deviceRet}); fallback to D3D11VA");
                    return false;
                }
                _hwDeviceCtx = hwRef;
                // av_buffer_ref gives the codec context its own reference. Freeing the context and
                // unreferencing _hwDeviceCtx in Dispose each drop one.
                _codecContext->hw_device_ctx = ffmpeg.av_buffer_ref(_hwDeviceCtx);

                // The hardware device must be attached before avcodec_open2, because opening the
                // codec is where FFmpeg sets up decoding on it.
                int openResult = ffmpeg.avcodec_open2(_codecContext, codec, null);
                if (openResult < 0)
                {
                    OnLog?.Invoke($"[NVDEC] Failed to open CUVID codec ({openResult}); fallback to D3D11VA");
                    return false;
                }

                _hwFrame = ffmpeg.av_frame_alloc();
                _swFrame = ffmpeg.av_frame_alloc();
                _packet = ffmpeg.av_packet_alloc();
                // The parser splits incoming byte streams into complete packets for this codec ID.
                _parserContext = ffmpeg.av_parser_init((int)codec->id);
                if (_hwFrame == null || _swFrame == null || _packet == null || _parserContext == null)
                {
                    OnError?.Invoke("[NVDEC] Failed to allocate FFmpeg decode structures");
                    return false;
                }

                _codecFullName = _codecName == "hevc" ? "H.265 (HEVC)" : "H.264 (AVC)";
                Console.WriteLine($"[NVDEC] Initialized: {_codecFullName} via {decoderName}");
                return true;
            }
            catch (Exception ex)
            {
                OnError?.Invoke("[NVDEC] Initialization exception: " + ex.Message);
                return false;
            }
        }

        public void Flush()
        {
            if (_codecContext != null)
            {
                // Drops frames and reference state buffered inside the decoder. If no codec
                // context exists, the call does nothing.
                ffmpeg.avcodec_flush_buffers(_codecContext);
            }
        }

        public void Dispose()
        {
            if (_isDisposed)
                return;
            _isDisposed = true;

            if (_parserContext != null)
            {
                ffmpeg.av_parser_close(_parserContext);
                _parserContext = null;
            }
            if (_packet != null)
            {
                // The FFmpeg free functions take the field's address so they can null it, which
                // requires fixed on the instance field.
                fixed (FFmpeg.AutoGen.AVPacket** packetPtr = &_packet)
                    ffmpeg.av_packet_free(packetPtr);
            }
            if (_hwFrame != null)
            {
                fixed (FFmpeg.AutoGen.AVFrame** hwFramePtr = &_hwFrame)
                    ffmpeg.av_frame_free(hwFramePtr);
            }
            if (_swFrame != null)
            {
                fixed (FFmpeg.AutoGen.AVFrame** swFramePtr = &_swFrame)
                    ffmpeg.av_frame_free(swFramePtr);
            }
            // The codec context is freed before the decoder's own device reference, so the device
            // outlives the context that uses it.
            if (_codecContext != null)
            {
                fixed (FFmpeg.AutoGen.AVCodecContext** codecPtr = &_codecContext)
                    ffmpeg.avcodec_free_context(codecPtr);
            }
            if (_hwDeviceCtx != null)
            {
                fixed (FFmpeg.AutoGen.AVBufferRef** hwDevicePtr = &_hwDeviceCtx)
                    ffmpeg.av_buffer_unref(hwDevicePtr);
                _hwDeviceCtx = null;
            }

            Logging.Log.Info("[NVDEC] Decoder disposed");
        }
    }
}
