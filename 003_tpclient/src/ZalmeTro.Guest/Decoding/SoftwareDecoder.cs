using System;
using FFmpeg.AutoGen;
using ZalmeTro.Guest.Logging;

namespace ZalmeTro.Guest.Decoding
{
    /// <summary>
    /// Software video decoder using FFmpeg with CPU rendering
    /// Fallback decoder when hardware acceleration is not available
    /// </summary>
    public sealed partial class SoftwareDecoder : IVideoDecoder, IDisposable
    {
        private unsafe AVCodecContext* _codecContext;
        private unsafe AVCodecParserContext* _parserContext;
        private unsafe AVFrame* _frame;
        private unsafe AVPacket* _packet;
        private unsafe SwsContext* _swsContext;
        private unsafe AVFrame* _bgraFrame;

        private readonly string _codecName;
        private int _width;
        private int _height;
        private int _lastSwsWidth;
        private int _lastSwsHeight;
        private string _codecFullName = "Unknown";
        
        // Statistics
        private int _decodeAttempts;
        private int _decodeSuccess;
        private int _decodeErrors;
        
        private bool _isDisposed;

        // Events
        public event Action<DecodedVideoFrame>? OnFrameDecoded;
        public event Action<string>? OnError;
        public event Action<string>? OnLog;
        
        // Properties
        public int Width => _width;
        public int Height => _height;
        public string CodecName => _codecFullName;
        public string HardwareAccel => "기본";
        public string PixelFormat => "BGRA32 (Software)";
        public string DecodePath => "software_bgra";
        public int DecodeAttempts => _decodeAttempts;
        public int DecodeSuccess => _decodeSuccess;
        public int DecodeErrors => _decodeErrors;
        public double DecodeSuccessRate => _decodeAttempts > 0 ? (_decodeSuccess * 100.0 / _decodeAttempts) : 0;

        public SoftwareDecoder(string codecName = "hevc")
        {
            _codecName = codecName;
            Console.WriteLine("[SOFTWARE] CPU software decoder (Priority 4 fallback)");
        }

        /// <summary>
        /// Set D3D11 device (ignored for software decoder)
        /// </summary>
        public void SetD3D11Device(Vortice.Direct3D11.ID3D11Device device, int width, int height)
        {
            // Software decoder does not use D3D11
        }

        /// <summary>
        /// Decode video packet (IVideoDecoder interface implementation)
        /// </summary>
        /// <param name="data">NAL unit data</param>
        /// <param name="length">Data length</param>
        /// <param name="captureUnixUs">Frame capture timestamp (Unix microseconds)</param>
        /// <returns>True if frame decoded successfully</returns>
        public bool DecodePacket(byte[] data, int length, long captureUnixUs)
        {
            return DecodeFrame(data, length, captureUnixUs);
        }

        /// <summary>
        /// Initialize software decoder
        /// </summary>
        public unsafe bool Initialize()
        {
            _isDisposed = false;
            
            try
            {
                Console.WriteLine("CPU -> Software Decoder (CPU-only mode)");

                // Set FFmpeg path
                ffmpeg.RootPath = AppDomain.CurrentDomain.BaseDirectory;

                // Get codec (software only, no hardware acceleration)
                var codecId = _codecName == "hevc" ? AVCodecID.AV_CODEC_ID_HEVC : AVCodecID.AV_CODEC_ID_H264;
                var codec = ffmpeg.avcodec_find_decoder(codecId);
                if (codec == null)
                {
                    OnError?.Invoke($"Software codec not found: {codecId}");
                    return false;
                }

                _codecContext = ffmpeg.avcodec_alloc_context3(codec);
                if (_codecContext == null)
                {
                    OnError?.Invoke("Failed to allocate codec context");
                    return false;
                }

                // IMPORTANT: No hardware device context for software decoder
                _codecContext->hw_device_ctx = null;

                // Multi-threaded decoding using all CPU cores
                _codecContext->thread_count = Environment.ProcessorCount;
                _codecContext->thread_type = ffmpeg.FF_THREAD_FRAME | ffmpeg.FF_THREAD_SLICE;

                if (ffmpeg.avcodec_open2(_codecContext, codec, null) < 0)
                {
                    OnError?.Invoke("Failed to open software codec");
                    return false;
                }

                // Allocate frames
                _frame = ffmpeg.av_frame_alloc();
                _packet = ffmpeg.av_packet_alloc();

                // Allocate parser
                _parserContext = ffmpeg.av_parser_init((int)codec->id);

                // Allocate BGRA frame (for software decode output)
                _bgraFrame = ffmpeg.av_frame_alloc();
                if (_bgraFrame == null)
                {
                    OnError?.Invoke("Failed to allocate BGRA frame");
                    return false;
                }

                _codecFullName = _codecName == "hevc" ? "H.265 (HEVC)" : "H.264 (AVC)";

                Console.WriteLine($"Software Decoder initialized: {_codecFullName}");

                return true;
            }
            catch (Exception ex)
            {
                OnError?.Invoke($"Software decoder initialization failed: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Flush decoder buffers (stop current decoding operation)
        /// </summary>
        public unsafe void Flush()
        {
            if (_codecContext != null)
            {
                ffmpeg.avcodec_flush_buffers(_codecContext);
                Console.WriteLine("[SOFTWARE] Decoder flushed");
            }
        }

        /// <summary>
        /// Cleanup and free resources
        /// </summary>
        public unsafe void Dispose()
        {
            if (_isDisposed) return;
            _isDisposed = true;

            // Free SwsContext
            if (_swsContext != null)
            {
                ffmpeg.sws_freeContext(_swsContext);
                _swsContext = null;
            }

            // Free BGRA frame
            if (_bgraFrame != null)
            {
                var tempFrame = _bgraFrame;
                ffmpeg.av_frame_free(&tempFrame);
                _bgraFrame = null;
            }

            // Free frame
            if (_frame != null)
            {
                var tempFrame = _frame;
                ffmpeg.av_frame_free(&tempFrame);
                _frame = null;
            }

            // Free packet
            if (_packet != null)
            {
                var tempPacket = _packet;
                ffmpeg.av_packet_free(&tempPacket);
                _packet = null;
            }

            // Free codec context
            if (_codecContext != null)
            {
                var tempCodecContext = _codecContext;
                ffmpeg.avcodec_free_context(&tempCodecContext);
                _codecContext = null;
            }

            // Free parser context
            if (_parserContext != null)
            {
                ffmpeg.av_parser_close(_parserContext);
                _parserContext = null;
            }

            _lastSwsWidth = 0;
            _lastSwsHeight = 0;

            Log.Info("Software Decoder disposed");
        }
    }
}
