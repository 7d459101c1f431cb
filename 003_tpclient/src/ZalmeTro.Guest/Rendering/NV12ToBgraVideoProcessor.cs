/*
 * Converts NV12 frames to BGRA on the GPU through the Direct3D 11 video processor, one array slice
 * per call. Initialize queries the video device and video context from the given device and
 * context. It then builds a processor enumerator and processor for a progressive 60 fps stream of
 * the given size; Convert refuses to run until all of that succeeded. Each Convert call validates
 * the slice and the output texture and creates input and output views released when the call ends.
 * It then sets colour spaces and rectangles on the shared processor and issues one blit. Dispose
 * releases the processor, the enumerator and the queried video interfaces, not the device or
 * context.
 */
using System;
using Vortice.Direct3D11;
using Vortice.DXGI;
using Vortice.Mathematics;
using SharpGen.Runtime;
using Vortice.Direct3D;
using ZalmeTro.Guest.Logging;


namespace ZalmeTro.Guest.Rendering
{
    /// <summary>
    /// NV12 to BGRA conversion processor
    /// Uses ID3D11VideoProcessor API for hardware-accelerated YUV→RGB conversion
    /// </summary>
    public sealed class NV12ToBgraVideoProcessor : IDisposable
    {
        private readonly ID3D11Device _device;
        private readonly ID3D11DeviceContext _context;
        
        /// <summary>
        /// These are interfaces queried from the borrowed device and context. Dispose releases
        /// them, while the device and context themselves are left to their owner.
        /// </summary>
        private ID3D11VideoDevice? _videoDevice;
        private ID3D11VideoContext? _videoContext;
        private ID3D11VideoProcessorEnumerator? _enumerator;
        private ID3D11VideoProcessor? _processor;
        private int _width;
        private int _height;
        private bool _isInitialized;
        /// <summary>
        /// Limits the diagnostic line in Convert to the first 6 calls; after that the counter stays
        /// at 0.
        /// </summary>
        private int _diagnosticConvertLogsRemaining = 6;

        public NV12ToBgraVideoProcessor(ID3D11Device device, ID3D11DeviceContext context)
        {
            _device = device;
            _context = context;
        }

        /// <summary>
        /// Initialize NV12 → BGRA conversion processor
        /// </summary>
        public bool Initialize(int width, int height)
        {
            try
            {
                _width = width;
                _height = height;

                Console.WriteLine($"[NV12ToBgraVideoProcessor] Initializing for {width}x{height}...");

                // 1. Get ID3D11VideoDevice interface
                _videoDevice = _device.QueryInterface<ID3D11VideoDevice>();
                // Any failure here or below returns false and leaves _isInitialized false, so
                // Convert keeps refusing. Objects already created stay assigned until Dispose.
                if (_videoDevice == null)
                {
                    Log.Error("[NV12ToBgraVideoProcessor] Failed to get ID3D11VideoDevice");
                    return false;
                }

                // 2. Get ID3D11VideoContext interface
                _videoContext = _context.QueryInterface<ID3D11VideoContext>();
                if (_videoContext == null)
                {
                    Log.Error("[NV12ToBgraVideoProcessor] Failed to get ID3D11VideoContext");
                    return false;
                }

                // 3. Create VideoProcessorEnumerator
                var contentDesc = new VideoProcessorContentDescription
                {
                    InputFrameFormat = VideoFrameFormat.Progressive,
                    InputFrameRate = new Rational(60, 1),
                    InputWidth = (uint)width,
                    InputHeight = (uint)height,
                    OutputFrameRate = new Rational(60, 1),
                    OutputWidth = (uint)width,
                    OutputHeight = (uint)height,
                    Usage = VideoUsage.PlaybackNormal
                };

                // The enumerator records the sizes and frame rates the processor is created for.
                // Convert also uses it to build every view, so it must live as long as conversions
                // run.
                _enumerator = _videoDevice.CreateVideoProcessorEnumerator(contentDesc);
                if (_enumerator == null)
                {
                    Log.Error("[NV12ToBgraVideoProcessor] Failed to create VideoProcessorEnumerator");
                    return false;
                }

                // 4. Create VideoProcessor (use rate conversion index 0)
                _processor = _videoDevice.CreateVideoProcessor(_enumerator, 0);
                // Rate conversion index 0 selects the enumerator's first rate conversion
                // capability entry.
                if (_processor == null)
                {
                    Log.Error("[NV12ToBgraVideoProcessor] Failed to create VideoProcessor");
                    return false;
                }

                Console.WriteLine($"[NV12ToBgraVideoProcessor] Initialized successfully (hardware-accelerated)");
                _isInitialized = true;
                return true;
            }
            catch (Exception ex)
            {
                Log.Error($"[NV12ToBgraVideoProcessor] Initialization failed: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Execute NV12 → BGRA conversion (with array slice support)
        /// arraySlice: source array texture slice index (0-15), defaults to 0
        /// </summary>
        public bool Convert(ID3D11Texture2D nv12Texture, ID3D11Texture2D bgraTexture, int arraySlice = 0, int visibleLeft = 0, int visibleTop = 0, int visibleWidth = 0, int visibleHeight = 0, bool inputLimitedRange = false)
        {
            // All four objects are checked, so after a partly failed Initialize this returns false
            // instead of throwing.
            if (!_isInitialized || _processor == null || _videoContext == null || _enumerator == null)
            {
                Log.Warning("[NV12ToBgraVideoProcessor] Not initialized");
                return false;
            }

            try
            {
                var nv12Desc = nv12Texture.Description;
                var bgraDesc = bgraTexture.Description;
                // Only the first six calls log the formats, bind and misc flags, slice and visible
                // rectangle.
                if (_diagnosticConvertLogsRemaining > 0)
                {
                    _diagnosticConvertLogsRemaining--;
                    Console.WriteLine($"[NV12ToBgraVideoProcessor][DIAG] inputFmt={nv12Desc.Format} outputFmt={bgraDesc.Format} " +
                        $"range={(inputLimitedRange ? "limited" : "full")} " +
                        $"input={nv12Desc.Width}x{nv12Desc.Height} array={nv12Desc.ArraySize} bind={nv12Desc.BindFlags} misc={nv12Desc.MiscFlags} " +
                        $"slice={arraySlice} visible={visibleLeft},{visibleTop}+{visibleWidth}x{visibleHeight} output={bgraDesc.Width}x{bgraDesc.Height}");
                }

                // For a 16-slice decoder array, slices 0 to 15 pass, while 16 or -1 is rejected
                // before any view is created.
                if (arraySlice < 0 || arraySlice >= nv12Desc.ArraySize)
                {
                    Log.Error($"[NV12ToBgraVideoProcessor] Invalid array slice {arraySlice} for input ArraySize={nv12Desc.ArraySize}");
                    return false;
                }

                // The output view requires the RenderTarget bind flag on the BGRA texture.
                if ((bgraDesc.BindFlags & BindFlags.RenderTarget) == 0)
                {
                    Log.Error("[NV12ToBgraVideoProcessor] BGRA texture missing RenderTarget bind flag");
                    return false;
                }

                // 5. Create Input View (Texture2D, specifying ArraySlice)
                var inputViewDesc = new VideoProcessorInputViewDescription
                {
                    FourCC = 0,  // Use default format
                    ViewDimension = VideoProcessorInputViewDimension.Texture2D,
                    Texture2D = new Texture2DVideoProcessorInputView
                {
                    MipSlice = 0,
                    ArraySlice = (uint)Math.Max(0, arraySlice)
                }
                };

                // The null-forgiving operator relies on _isInitialized, which is set only after
                // _videoDevice was obtained. The using declaration releases the view when the call
                // ends, including on early returns and exceptions.
                using var inputView = _videoDevice!.CreateVideoProcessorInputView(
                    nv12Texture, _enumerator, inputViewDesc);

                if (inputView == null)
                {
                    Log.Error("[NV12ToBgraVideoProcessor] Failed to create input view");
                    return false;
                }

                // 6. Create Output View (Texture2D)
                var outputViewDesc = new VideoProcessorOutputViewDescription
                {
                    ViewDimension = VideoProcessorOutputViewDimension.Texture2D,
                    Texture2D = new Texture2DVideoProcessorOutputView { MipSlice = 0 }
                };

                // The output view targets mip 0 of the BGRA texture and, like the input view, is
                // created and released on every call.
                using var outputView = _videoDevice.CreateVideoProcessorOutputView(
                    bgraTexture, _enumerator, outputViewDesc);

                if (outputView == null)
                {
                    Log.Error("[NV12ToBgraVideoProcessor] Failed to create output view");
                    return false;
                }

                // 7. Set input/output color space. Sub-PAL feeds are treated as BT.601; all other
                // feeds use BT.709.
                uint stdMatrix = (nv12Desc.Width >= 1280 || nv12Desc.Height > 576) ? 1u : 0u;  // BT.709 HD / BT.601 SD
                // stdMatrix picks BT.709 (1) when width is at least 1280 or height exceeds 576,
                // else BT.601 (0). So 1920x1080 gives 1, 720x576 gives 0, and 1024x768 gives 1 by
                // height. nominalRange is 1 for limited 16–235 input and 2 for full 0–255 input.
                uint nominalRange = inputLimitedRange ? 1u : 2u;
                var outputColorSpace = new VideoProcessorColorSpace
                {
                    Usage = 0,      // VIDEO_USAGE_PLAYBACK_NORMAL
                    RGB_Range = 0,
                    YCbCr_Matrix = stdMatrix,
                    YCbCr_xvYCC = 0,
                    Nominal_Range = 2        // VIDEO_NOMINAL_RANGE_FULL
                };
                // Output is full-range RGB (RGB_Range 0) with the same matrix as the input, so
                // only the input's nominal range follows inputLimitedRange.
                _videoContext.VideoProcessorSetOutputColorSpace(_processor, outputColorSpace);
                var streamColorSpace = new VideoProcessorColorSpace
                {
                    Usage = 0,      // VIDEO_USAGE_PLAYBACK_NORMAL
                    RGB_Range = 0,
                    YCbCr_Matrix = stdMatrix,
                    YCbCr_xvYCC = 0,
                    Nominal_Range = nominalRange
                };
                // Both colour spaces are set on every call, so a change in input size or range
                // applies from the next frame.
                _videoContext.VideoProcessorSetStreamColorSpace(_processor, 0, streamColorSpace);

                // 8. Set source/destination rectangles within the full array slice.
                int left = Math.Clamp(visibleLeft, 0, (int)nv12Desc.Width);
                int top = Math.Clamp(visibleTop, 0, (int)nv12Desc.Height);
                int right = visibleWidth <= 0 ? (int)nv12Desc.Width : Math.Min((int)nv12Desc.Width, left + visibleWidth);
                int bottom = visibleHeight <= 0 ? (int)nv12Desc.Height : Math.Min((int)nv12Desc.Height, top + visibleHeight);
                // A zero or negative visible width or height means the full extent, and the
                // rectangle is clamped inside the texture. For a 1920x1088 slice with visible
                // 0,0+1920x1080, right is 1920 and bottom is 1080, dropping the bottom 8 rows. An
                // empty result, such as left 1920 with width 10, falls back to the whole texture.
                if (right <= left || bottom <= top)
                {
                    left = 0;
                    top = 0;
                    right = (int)nv12Desc.Width;
                    bottom = (int)nv12Desc.Height;
                }
                var sourceRect = new RectI(left, top, right, bottom);
                // Passing true enables the source rectangle, so only that region of the slice is
                // read.
                _videoContext.VideoProcessorSetStreamSourceRect(_processor, 0, true, sourceRect);

                var destRect = new RectI(0, 0, (int)bgraDesc.Width, (int)bgraDesc.Height);
                // The destination and target rectangles cover the whole BGRA texture. The visible
                // region is therefore scaled to the output texture's size, whatever size
                // Initialize was given.
                _videoContext.VideoProcessorSetStreamDestRect(_processor, 0, true, destRect);
                _videoContext.VideoProcessorSetOutputTargetRect(_processor, true, destRect);

                // 9. Prepare stream input parameters
                var streamInput = new VideoProcessorStream
                {
                    Enable = true,
                    OutputIndex = 0,
                    InputFrameOrField = 0,
                    PastFrames = 0,
                    FutureFrames = 0,
                    InputSurface = inputView
                };

                // 10. Execute conversion
                _videoContext.VideoProcessorBlt(
                    _processor,
                    outputView,
                    0,  // OutputFrameIndex
                    1,  // StreamCount
                    new[] { streamInput });

                // With no past or future frames the blit uses only the current slice. Returning
                // true means the blit was issued without an exception; the GPU work may still be
                // pending and nothing here waits for it.
                return true;
            }
            catch (Exception ex)
            {
                // Exceptions from view creation or the blit become a warning and false; the using
                // declarations still release both views.
                Log.Warning($"[NV12ToBgraVideoProcessor] Conversion failed: {ex.Message}");
                return false;
            }
        }

        public void Dispose()
        {
            // The processor is released before the enumerator it was created from, and both before
            // the queried video interfaces.
            _processor?.Dispose();
            _enumerator?.Dispose();
            _videoContext?.Dispose();
            _videoDevice?.Dispose();
            Log.Info("[NV12ToBgraVideoProcessor] Disposed");
        }
    }
}
