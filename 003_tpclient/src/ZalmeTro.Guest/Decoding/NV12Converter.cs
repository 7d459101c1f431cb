/*
 * Converts a decoded NV12 frame, given as a luma view and an interleaved chroma view, into RGBA by
 * drawing one full-screen triangle into a caller-supplied render target on the GPU. Initialize
 * compiles the embedded HLSL and builds every pipeline object once. Convert then binds those
 * objects, fills a per-call constant buffer with texel sizes, crop mapping, sampling mode and
 * range flag, and draws. Convert returns false until Initialize has succeeded. When the
 * diagnostics environment variable is set, each draw is bracketed by timestamp queries; these are
 * queued and read back at the start of later Convert calls, and slow or early results are logged.
 */
using System.Runtime.InteropServices;
using System.Text.Json;
using Vortice.Direct3D;
using Vortice.Direct3D11;
using Vortice.DXGI;
using Vortice.Mathematics;
using static Vortice.D3DCompiler.Compiler;
using ZalmeTro.Guest.Logging;

namespace ZalmeTro.Guest.Decoding;

/// <summary>
/// GPU-based NV12 to RGBA converter using Direct3D 11.
/// Eliminates CPU power draw from software sws_scale.
/// </summary>
public sealed class NV12Converter : IDisposable
{
    /// <summary>
    /// The device and context come from the caller and are used for every resource and draw;
    /// Dispose does not release them.
    /// </summary>
    private readonly ID3D11Device _device;
    private readonly ID3D11DeviceContext _context;

    /// <summary>
    /// Pipeline objects created by Initialize. Until then they are null despite the null!
    /// initializers, and Dispose's null-conditional calls skip any that were never created.
    /// </summary>
    private ID3D11VertexShader _vertexShader = null!;
    private ID3D11PixelShader _pixelShader = null!;
    private ID3D11InputLayout _inputLayout = null!;
    private ID3D11Buffer _vertexBuffer = null!;
    private ID3D11SamplerState _linearSamplerState = null!;
    private ID3D11SamplerState _pointSamplerState = null!;
    private ID3D11Buffer _psConstantBuffer = null!;
    private ID3D11RasterizerState _rasterizerState = null!;
    private ID3D11BlendState _blendState = null!;
    private ID3D11DepthStencilState _depthStencilState = null!;

    /// <summary>
    /// Set only after every Initialize step succeeds; Convert refuses to draw while it is false.
    /// </summary>
    private bool _isInitialized = false;
    /// <summary>
    /// Counts logged timing lines, so the "log the first few" rule in
    /// DrainCompletedGpuTimingSamples stops after GpuTimingStartupSamples entries.
    /// </summary>
    private int _gpuTimingLogCount = 0;
    /// <summary>
    /// Caps crop diagnostics at GpuTimingStartupSamples lines, reusing the same limit as the timing
    /// log.
    /// </summary>
    private int _cropDiagnosticLogCount = 0;
    private const int GpuTimingStartupSamples = 12;
    /// <summary>
    /// A timing sample whose result is read back at least this many milliseconds after it was
    /// queued is logged as slow.
    /// </summary>
    private const long GpuTimingReadbackSlowThresholdMs = 32;
    /// <summary>
    /// A draw taking at least this many GPU milliseconds is logged; for example, 150000 ticks at a
    /// 100 MHz timestamp frequency is exactly 1.5 ms and qualifies.
    /// </summary>
    private const double GpuTimingSlowThresholdMs = 1.5;
    /// <summary>
    /// Read once, when the type is initialized, so later changes to the environment variable have
    /// no effect in this process.
    /// </summary>
    private static readonly bool VideoDiagnosticsEnabled =
        ReadBooleanEnvironmentVariable("ZALMETRO_CLIENT_VIDEO_DIAGNOSTICS", false);
    /// <summary>
    /// Timing samples whose queries have been issued but not yet read back, in the order their
    /// draws were issued.
    /// </summary>
    private readonly List<PendingGpuTimingSample> _pendingGpuTimingSamples = new();
    /// <summary>
    /// Cleared permanently after the first query creation or finalize failure. From then on no new
    /// samples are started, and queued samples are no longer drained until Dispose.
    /// </summary>
    private bool _gpuTimingSupported = true;

    public NV12Converter(ID3D11Device device, ID3D11DeviceContext context)
    {
        _device = device;
        _context = context;
    }

    public bool Initialize()
    {
        // Records the step in progress so a failure log names exactly which object could not be
        // created.
        string stage = "start";
        try
        {
            uint cbSize = (uint)Marshal.SizeOf<SamplingConstants>();
            // The HLSL cbuffer occupies 19 floats (76 bytes). D3D11 needs constant buffer sizes in
            // multiples of 16, so this becomes 80.
            uint alignedCbSize = AlignConstantBufferSize(cbSize);

            stage = "compile_vertex_shader";
            string shaderSource = GetShaderSource();
            var vsBlob = Vortice.D3DCompiler.Compiler.Compile(
                shaderSource,
                "VSMain",
                "vs", "vs_5_0",
                Vortice.D3DCompiler.ShaderFlags.None,
                Vortice.D3DCompiler.EffectFlags.None);

            stage = "create_vertex_shader";
            _vertexShader = _device.CreateVertexShader(vsBlob.Span);

            stage = "compile_pixel_shader";
            var psBlob = Vortice.D3DCompiler.Compiler.Compile(
                shaderSource,
                "PSMain",
                "ps", "ps_5_0",
                Vortice.D3DCompiler.ShaderFlags.None,
                Vortice.D3DCompiler.EffectFlags.None);

            stage = "create_pixel_shader";
            _pixelShader = _device.CreatePixelShader(psBlob.Span);

            stage = "create_input_layout";
            // POSITION is three floats at offset 0 and TEXCOORD two floats at offset 12, so each
            // vertex is 20 bytes, the stride used when Convert binds the vertex buffer.
            var inputElements = new[]
            {
                new InputElementDescription("POSITION", 0, Format.R32G32B32_Float, 0, 0),
                new InputElementDescription("TEXCOORD", 0, Format.R32G32_Float, 12, 0)
            };
            // The layout is validated against the compiled vertex shader's input signature, which
            // is why the vertex shader blob is passed here.
            _inputLayout = _device.CreateInputLayout(inputElements, vsBlob.Span);

            stage = "create_fullscreen_quad";
            CreateFullscreenQuad();

            stage = "create_linear_sampler";
            // Bound to slot s0 for ordinary bilinear sampling. Clamp addressing keeps edge texels
            // from blending with the opposite edge.
            var linearSampler = new SamplerDescription
            {
                Filter = Filter.MinMagLinearMipPoint,
                AddressU = TextureAddressMode.Clamp,
                AddressV = TextureAddressMode.Clamp,
                AddressW = TextureAddressMode.Clamp,
                MinLOD = 0,
                MaxLOD = float.MaxValue
            };
            _linearSamplerState = _device.CreateSamplerState(linearSampler);

            stage = "create_point_sampler";
            // Bound to slot s1. It is used by point-sampling mode and for each individual tap of
            // the bicubic filter, whose out-of-range taps clamp to the border texels.
            var pointSampler = new SamplerDescription
            {
                Filter = Filter.MinMagMipPoint,
                AddressU = TextureAddressMode.Clamp,
                AddressV = TextureAddressMode.Clamp,
                AddressW = TextureAddressMode.Clamp,
                MinLOD = 0,
                MaxLOD = float.MaxValue
            };
            _pointSamplerState = _device.CreateSamplerState(pointSampler);

            stage = "create_constant_buffer";
            // Dynamic with CPU write access because Convert rewrites the whole buffer with
            // WriteDiscard on every call.
            var cbDesc = new BufferDescription(
                alignedCbSize,
                BindFlags.ConstantBuffer,
                ResourceUsage.Dynamic,
                CpuAccessFlags.Write);

            _psConstantBuffer = _device.CreateBuffer(cbDesc);

            stage = "create_rasterizer_state";
            // Culling is off so the triangle's winding never matters, and depth clipping is off
            // because the geometry has no meaningful depth.
            var rasterizerDesc = new RasterizerDescription
            {
                FillMode = FillMode.Solid,
                CullMode = CullMode.None,
                ScissorEnable = false,
                FrontCounterClockwise = false,
                DepthBias = 0,
                DepthBiasClamp = 0,
                SlopeScaledDepthBias = 0,
                DepthClipEnable = false,
                MultisampleEnable = false,
                AntialiasedLineEnable = false
            };
            _rasterizerState = _device.CreateRasterizerState(rasterizerDesc);

            stage = "create_blend_state";
            // Blending is disabled and all four channels are written, so each covered pixel is
            // simply overwritten with the shader output.
            var blendDesc = new BlendDescription
            {
                AlphaToCoverageEnable = false,
                IndependentBlendEnable = false
            };
            blendDesc.RenderTarget[0] = new RenderTargetBlendDescription
            {
                BlendEnable = false,
                SourceBlend = Blend.One,
                DestinationBlend = Blend.Zero,
                BlendOperation = BlendOperation.Add,
                SourceBlendAlpha = Blend.One,
                DestinationBlendAlpha = Blend.Zero,
                BlendOperationAlpha = BlendOperation.Add,
                RenderTargetWriteMask = ColorWriteEnable.All
            };
            _blendState = _device.CreateBlendState(blendDesc);

            stage = "create_depth_stencil_state";
            // Depth testing and writing are both off; the draw never reads or touches a depth
            // buffer.
            var depthStencilDesc = new DepthStencilDescription
            {
                DepthEnable = false,
                DepthWriteMask = DepthWriteMask.Zero,
                DepthFunc = ComparisonFunction.Less,
                StencilEnable = false
            };
            _depthStencilState = _device.CreateDepthStencilState(depthStencilDesc);

            Log.Info($"[NV12Converter] Initialized (cbSize={cbSize}, alignedCbSize={alignedCbSize})");
            // Only reached when every step above succeeded. On any exception the flag stays false,
            // and objects already created stay in their fields until Dispose.
            _isInitialized = true;
            return true;
        }
        catch (Exception ex)
        {
            Log.Error($"NV12Converter init failed at {stage}: {ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// Rounds size up to the next multiple of 16 by adding 15 and truncating. For example, 76
    /// becomes 91 / 16 = 5, and 5 * 16 = 80, while 80 stays 80.
    /// </summary>
    private static uint AlignConstantBufferSize(uint size)
    {
        const uint constantBufferAlignment = 16;
        return (size + constantBufferAlignment - 1) / constantBufferAlignment * constantBufferAlignment;
    }

    /// <summary>
    /// Builds one oversized triangle that covers the whole clip-space square from -1 to 1. Texture
    /// coordinates are chosen so they run from 0 to 1 inside that square, with v flipped so v = 0
    /// is the top edge.
    /// </summary>
    private unsafe void CreateFullscreenQuad()
    {
        // Each row is x, y, z, u, v. At x = 1 on the bottom edge, u interpolates halfway between 0
        // and 2, giving 1. At y = 1 on the left edge, v interpolates halfway between 1 and -1,
        // giving 0.
        var vertices = new float[]
        {
            -1.0f, -1.0f, 0.0f, 0.0f, 1.0f,
             3.0f, -1.0f, 0.0f, 2.0f, 1.0f,
            -1.0f,  3.0f, 0.0f, 0.0f, -1.0f
        };

        var bufferDesc = new BufferDescription
        {
            ByteWidth = (uint)(vertices.Length * sizeof(float)),
            Usage = ResourceUsage.Default,
            BindFlags = BindFlags.VertexBuffer
        };

        // The array is pinned only while CreateBuffer copies the initial data; the Default-usage
        // buffer is never updated afterwards.
        fixed (float* pVertices = vertices)
        {
            var initData = new SubresourceData((IntPtr)pVertices);
            _vertexBuffer = _device.CreateBuffer(bufferDesc, initData);
        }
    }

    /// <summary>
    /// The visible rectangle defaults to the whole source when visibleWidth or visibleHeight is
    /// zero or less. Any exception during binding or drawing is swallowed and reported as false.
    /// </summary>
    public bool Convert(
        ID3D11ShaderResourceView ySRV,
        ID3D11ShaderResourceView uvSRV,
        ID3D11RenderTargetView renderTarget,
        int srcWidth,
        int srcHeight,
        int dstWidth,
        int dstHeight,
        bool allowBicubic = true,
        bool preferPointSampling = false,
        int visibleLeft = 0,
        int visibleTop = 0,
        int visibleWidth = 0,
        int visibleHeight = 0,
        bool inputLimitedRange = false,
        string? diagnosticsLabel = null)
    {
        if (!_isInitialized) return false;

        try
        {
            if (VideoDiagnosticsEnabled)
            {
                // Results of draws queued on earlier calls are collected before this call adds a
                // new one, so the pending list does not grow while the GPU keeps up.
                DrainCompletedGpuTimingSamples();
            }

            if (ySRV == null || uvSRV == null)
            {
                return false;
            }

            _context.OMSetRenderTargets(renderTarget, null);
            // Clearing affects the whole render target while the draw covers only the dstWidth by
            // dstHeight viewport, so any area outside the viewport ends up opaque black.
            _context.ClearRenderTargetView(renderTarget, new Color4(0.0f, 0.0f, 0.0f, 1.0f));

            var viewport = new Viewport(0, 0, dstWidth, dstHeight);
            _context.RSSetViewport(viewport);
            _context.RSSetState(_rasterizerState);
            _context.OMSetBlendState(_blendState);
            _context.OMSetDepthStencilState(_depthStencilState);

            _context.VSSetShader(_vertexShader);
            _context.PSSetShader(_pixelShader);

            _context.IASetInputLayout(_inputLayout);
            // Stride 20 matches the five floats per vertex defined in CreateFullscreenQuad.
            _context.IASetVertexBuffer(0, _vertexBuffer, 20, 0);
            _context.IASetPrimitiveTopology(PrimitiveTopology.TriangleList);

            // Slot t0 holds the single-channel luma plane and t1 the two-channel chroma plane,
            // matching the register bindings in the shader.
            _context.PSSetShaderResource(0, ySRV);
            _context.PSSetShaderResource(1, uvSRV);

            if (_linearSamplerState != null)
            {
                _context.PSSetSampler(0, _linearSamplerState);
            }
            if (_pointSamplerState != null)
            {
                _context.PSSetSampler(1, _pointSamplerState);
            }

            if (_psConstantBuffer != null)
            {
                // Mode 0 is bilinear, 1 is bicubic and 2 is point. GetActiveSamplingMode repeats
                // the same rule so the timing sample records the same value.
                float samplingMode = 0f;
                // A reduction on either axis counts as a downscale. For example, 1920x1080 to
                // 1920x1000 qualifies, while any upscale or same-size draw stays bilinear.
                bool isDownscale = srcWidth > 0 && srcHeight > 0 && (dstWidth < srcWidth || dstHeight < srcHeight);
                if (preferPointSampling && isDownscale)
                {
                    samplingMode = 2.0f;
                }
                else if (allowBicubic && isDownscale)
                {
                    float scaleX = (float)dstWidth / srcWidth;
                    float scaleY = (float)dstHeight / srcHeight;
                    // Bicubic is chosen only when the stronger axis shrinks to 70% or less. For
                    // example, 1920 to 1280 gives 0.667 and uses bicubic, while 1920 to 1600 gives
                    // 0.833 and stays bilinear.
                    if (Math.Min(scaleX, scaleY) <= 0.7f)
                    {
                        samplingMode = 1.0f;
                    }
                }

                float yCropOffsetX = 0f;
                float yCropOffsetY = 0f;
                float yCropScaleX = 1f;
                float yCropScaleY = 1f;
                float uvCropOffsetX = 0f;
                float uvCropOffsetY = 0f;
                float uvCropScaleX = 1f;
                float uvCropScaleY = 1f;
                float exactCopyMode = 0f;
                float sourceOriginX = 0f;
                float sourceOriginY = 0f;

                if (srcWidth > 0 && srcHeight > 0)
                {
                    // The visible rectangle is clamped into the source. For example, visibleLeft
                    // 50 with width 1900 in a 1920-wide frame is pulled back to left 20, so the
                    // crop ends at the frame edge.
                    int cropWidth = visibleWidth > 0 ? Math.Min(visibleWidth, srcWidth) : srcWidth;
                    int cropHeight = visibleHeight > 0 ? Math.Min(visibleHeight, srcHeight) : srcHeight;
                    int cropLeft = Math.Clamp(visibleLeft, 0, Math.Max(0, srcWidth - cropWidth));
                    int cropTop = Math.Clamp(visibleTop, 0, Math.Max(0, srcHeight - cropHeight));

                    (yCropOffsetX, yCropScaleX) = MapVisibleComponentRange(cropLeft, cropWidth, srcWidth);
                    (yCropOffsetY, yCropScaleY) = MapVisibleComponentRange(cropTop, cropHeight, srcHeight);

                    // The chroma plane is half the luma size on each axis. Odd crop widths round
                    // up, so a 1079-wide crop covers 540 chroma columns, and the crop start rounds
                    // down.
                    int uvSrcWidth = Math.Max(1, srcWidth / 2);
                    int uvSrcHeight = Math.Max(1, srcHeight / 2);
                    int uvCropLeft = cropLeft / 2;
                    int uvCropTop = cropTop / 2;
                    int uvCropWidth = Math.Max(1, (cropWidth + 1) / 2);
                    int uvCropHeight = Math.Max(1, (cropHeight + 1) / 2);
                    (uvCropOffsetX, uvCropScaleX) = MapVisibleComponentRange(uvCropLeft, uvCropWidth, uvSrcWidth);
                    (uvCropOffsetY, uvCropScaleY) = MapVisibleComponentRange(uvCropTop, uvCropHeight, uvSrcHeight);

                    // When the output matches the crop size one-to-one, the shader reads texels
                    // directly with Load at the crop origin instead of filtering. This gives a
                    // pixel-exact copy regardless of sampling mode.
                    if (dstWidth == cropWidth && dstHeight == cropHeight)
                    {
                        exactCopyMode = 1f;
                        sourceOriginX = cropLeft;
                        sourceOriginY = cropTop;
                    }

                    // Crop diagnostics are logged only when the visible rectangle really differs
                    // from the full frame, and only for the first GpuTimingStartupSamples such
                    // calls.
                    bool cropDetected =
                        cropLeft != 0 || cropTop != 0 ||
                        cropWidth != srcWidth || cropHeight != srcHeight;
                    if (VideoDiagnosticsEnabled && cropDetected && _cropDiagnosticLogCount < GpuTimingStartupSamples)
                    {
                        _cropDiagnosticLogCount++;
                        Log.Info(
                            $"[NV12Converter][CROP] label={diagnosticsLabel ?? "-"} " +
                            $"src={srcWidth}x{srcHeight} visible={cropLeft},{cropTop}+{cropWidth}x{cropHeight} " +
                            $"dst={dstWidth}x{dstHeight} yCrop=({yCropOffsetX:F6},{yCropOffsetY:F6})+({yCropScaleX:F6},{yCropScaleY:F6}) " +
                            $"uvCrop=({uvCropOffsetX:F6},{uvCropOffsetY:F6})+({uvCropScaleX:F6},{uvCropScaleY:F6}) " +
                            $"exact={exactCopyMode:F0} origin=({sourceOriginX:F0},{sourceOriginY:F0}) samplingMode={samplingMode:F0}");
                    }
                }

                // Field order must match the shader's SamplingCB layout float for float. The
                // chroma texel size assumes a chroma plane exactly half the luma width and height.
                var constants = new SamplingConstants
                {
                    YTexelX = srcWidth > 0 ? 1f / srcWidth : 0f,
                    YTexelY = srcHeight > 0 ? 1f / srcHeight : 0f,
                    UVTexelX = srcWidth > 0 ? 2f / srcWidth : 0f,
                    UVTexelY = srcHeight > 0 ? 2f / srcHeight : 0f,
                    YCropOffsetX = yCropOffsetX,
                    YCropOffsetY = yCropOffsetY,
                    YCropScaleX = yCropScaleX,
                    YCropScaleY = yCropScaleY,
                    UVCropOffsetX = uvCropOffsetX,
                    UVCropOffsetY = uvCropOffsetY,
                    UVCropScaleX = uvCropScaleX,
                    UVCropScaleY = uvCropScaleY,
                    SamplingMode = samplingMode,
                    ExactCopyMode = exactCopyMode,
                    SourceOriginX = sourceOriginX,
                    SourceOriginY = sourceOriginY,
                    InputLimitedRange = inputLimitedRange ? 1f : 0f,
                    _Pad1 = 0f,
                    _Pad2 = 0f
                };

                // WriteDiscard hands back fresh memory, so writing the constants never waits for a
                // previous draw that still reads the old contents.
                var mapped = _context.Map(_psConstantBuffer, 0, MapMode.WriteDiscard);
                Marshal.StructureToPtr(constants, mapped.DataPointer, false);
                _context.Unmap(_psConstantBuffer, 0);
                _context.PSSetConstantBuffer(0, _psConstantBuffer);
            }

            // Called after all state is bound so the start timestamp falls just before the draw.
            // It returns null when diagnostics are off or timing is unsupported.
            var gpuSample = BeginGpuTimingSample(
                diagnosticsLabel,
                srcWidth,
                srcHeight,
                dstWidth,
                dstHeight,
                _psConstantBuffer != null ? GetActiveSamplingMode(srcWidth, srcHeight, dstWidth, dstHeight, allowBicubic, preferPointSampling) : 0f);

            // Three vertices draw the single full-screen triangle. Binding the vertex buffer
            // without an index buffer matches this non-indexed draw.
            _context.Draw(3, 0);

            EndGpuTimingSample(gpuSample);

            // Unbinds the input views and constant buffer so the frame's textures are not left
            // attached to the pixel shader after this call returns.
            _context.PSSetShaderResource(0, null);
            _context.PSSetShaderResource(1, null);
            _context.PSSetConstantBuffer(0, null);

            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Returns the HLSL source for both entry points. VSMain passes position and coordinates
    /// through unchanged. PSMain chooses a direct Load in exact-copy mode, otherwise samples luma
    /// and chroma at their cropped coordinates with point, bicubic or bilinear filtering. It then
    /// expands limited-range input, centers chroma around zero and applies the fixed color matrix.
    /// </summary>
    private string GetShaderSource()
    {
        // The bicubic helpers take 16 point-sampled taps around the sample position and weight
        // them with CubicWeight. They divide by the weight total and fall back to one bilinear
        // sample only if that total is not positive. Modes are compared against 0.5 and 1.5 so
        // float values 0, 1 and 2 select branches without exact equality.
        return @"
Texture2D<float> YTexture : register(t0);
Texture2D<float2> UVTexture : register(t1);
SamplerState LinearSampler : register(s0);
SamplerState PointSampler : register(s1);

cbuffer SamplingCB : register(b0)
{
    float2 YTexel;
    float2 UVTexel;
    float2 YCropOffset;
    float2 YCropScale;
    float2 UVCropOffset;
    float2 UVCropScale;
    float SamplingMode;
    float ExactCopyMode;
    float SourceOriginX;
    float SourceOriginY;
    float InputLimitedRange;
    float2 _Padding2;
};

struct VS_INPUT
{
    float3 Position : POSITION;
    float2 TexCoord : TEXCOORD0;
};

struct PS_INPUT
{
    float4 Position : SV_POSITION;
    float2 TexCoord : TEXCOORD0;
};

PS_INPUT VSMain(VS_INPUT input)
{
    PS_INPUT output;
    output.Position = float4(input.Position, 1.0f);
    output.TexCoord = input.TexCoord;
    return output;
}

float CubicWeight(float x)
{
    // Catmull-Rom spline (a=-0.5) - reasonably sharp bicubic
    x = abs(x);
    if (x <= 1.0f)
    {
        return (1.5f * x - 2.5f) * x * x + 1.0f;
    }
    if (x < 2.0f)
    {
        return ((-0.5f * x + 2.5f) * x - 4.0f) * x + 2.0f;
    }
    return 0.0f;
}

float SampleBicubicY(float2 uv)
{
    float2 texSize = 1.0f / YTexel;
    float2 texPos = uv * texSize - 0.5f;
    float2 base = floor(texPos);
    float2 f = texPos - base;

    float sum = 0.0f;
    float wsum = 0.0f;

    [unroll]
    for (int j = -1; j <= 2; j++)
    {
        float wY = CubicWeight((float)j - f.y);
        [unroll]
        for (int i = -1; i <= 2; i++)
        {
            float wX = CubicWeight((float)i - f.x);
            float w = wX * wY;
            float2 coord = (base + float2(i, j) + 0.5f) / texSize;
            sum += YTexture.SampleLevel(PointSampler, coord, 0) * w;
            wsum += w;
        }
    }

    return (wsum > 0.0f) ? (sum / wsum) : YTexture.Sample(LinearSampler, uv);
}

float2 SampleBicubicUV(float2 uv)
{
    float2 texSize = 1.0f / UVTexel;
    float2 texPos = uv * texSize - 0.5f;
    float2 base = floor(texPos);
    float2 f = texPos - base;

    float2 sum = float2(0.0f, 0.0f);
    float wsum = 0.0f;

    [unroll]
    for (int j = -1; j <= 2; j++)
    {
        float wY = CubicWeight((float)j - f.y);
        [unroll]
        for (int i = -1; i <= 2; i++)
        {
            float wX = CubicWeight((float)i - f.x);
            float w = wX * wY;
            float2 coord = (base + float2(i, j) + 0.5f) / texSize;
            sum += UVTexture.SampleLevel(PointSampler, coord, 0) * w;
            wsum += w;
        }
    }

    return (wsum > 0.0f) ? (sum / wsum) : UVTexture.Sample(LinearSampler, uv);
}

float4 PSMain(PS_INPUT input) : SV_TARGET
{
    float y;
    float2 uv;

    if (ExactCopyMode > 0.5f)
    {
        int2 sourcePixel = int2((int)SourceOriginX, (int)SourceOriginY) + int2(input.Position.xy);
        y = YTexture.Load(int3(sourcePixel, 0));
        uv = UVTexture.Load(int3(sourcePixel / 2, 0));
    }
    else
    {
        float2 ySampleUv = YCropOffset + (input.TexCoord * YCropScale);
        float2 uvSampleUv = UVCropOffset + (input.TexCoord * UVCropScale);

        if (SamplingMode > 1.5f)
        {
            y = YTexture.Sample(PointSampler, ySampleUv);
            uv = UVTexture.Sample(PointSampler, uvSampleUv);
        }
        else if (SamplingMode > 0.5f)
        {
            y = SampleBicubicY(ySampleUv);
            uv = SampleBicubicUV(uvSampleUv);
        }
        else
        {
            y = YTexture.Sample(LinearSampler, ySampleUv);
            uv = UVTexture.Sample(LinearSampler, uvSampleUv);
        }
    }
    
    if (InputLimitedRange > 0.5f)
    {
        y = saturate((y - (16.0f / 255.0f)) * (255.0f / 219.0f));
        uv = (uv - 0.5f) * (255.0f / 224.0f);
    }
    else
    {
        uv = uv - 0.5f;
    }
    
    // BT.709 YUV to RGB conversion (HD standard)
    float r = y + 1.5748f * uv.y;
    float g = y - 0.1873f * uv.x - 0.4681f * uv.y;
    float b = y + 1.8556f * uv.x;
    
    // Clamp to valid range
    float3 rgb = saturate(float3(r, g, b));
    
    return float4(rgb, 1.0f);
}
";
    }

    /// <summary>
    /// Maps the 0..1 texture coordinate to the centers of the first and last visible texels. For
    /// example, fullSize 1088 with offset 0 and visibleSize 1080 gives an offset of 0.5/1088 and a
    /// scale of 1079/1088, so the padding rows are never sampled.
    /// </summary>
    internal static (float Offset, float Scale) MapVisibleComponentRange(int offset, int visibleSize, int fullSize)
    {
        // A non-positive full size cannot be divided by, so the identity mapping is returned
        // instead.
        if (fullSize <= 0)
        {
            return (0f, 1f);
        }

        // The visible size is forced into 1..fullSize, and the offset is kept small enough that
        // the visible span still fits inside the full size.
        int safeVisibleSize = Math.Clamp(visibleSize, 1, fullSize);
        int safeOffset = Math.Clamp(offset, 0, Math.Max(0, fullSize - safeVisibleSize));

        // A one-texel span has a zero scale, so every output pixel samples that texel's center.
        // For example, offset 3 in a size-8 plane gives 3.5/8 = 0.4375.
        if (safeVisibleSize == 1)
        {
            float centeredSample = (safeOffset + 0.5f) / fullSize;
            return (centeredSample, 0f);
        }

        float firstSample = (safeOffset + 0.5f) / fullSize;
        float lastSample = (safeOffset + safeVisibleSize - 0.5f) / fullSize;
        // The scale is the distance between the first and last texel centers, never negative.
        return (firstSample, Math.Max(0f, lastSample - firstSample));
    }

    /// <summary>
    /// Uses the same rule as the inline selection in Convert, so the value logged with a timing
    /// sample matches the mode actually sent to the shader.
    /// </summary>
    private static float GetActiveSamplingMode(
        int srcWidth,
        int srcHeight,
        int dstWidth,
        int dstHeight,
        bool allowBicubic,
        bool preferPointSampling)
    {
        float samplingMode = 0f;
        bool isDownscale = srcWidth > 0 && srcHeight > 0 && (dstWidth < srcWidth || dstHeight < srcHeight);
        if (preferPointSampling && isDownscale)
        {
            samplingMode = 2.0f;
        }
        else if (allowBicubic && isDownscale)
        {
            float scaleX = (float)dstWidth / srcWidth;
            float scaleY = (float)dstHeight / srcHeight;
            if (Math.Min(scaleX, scaleY) <= 0.7f)
            {
                samplingMode = 1.0f;
            }
        }

        return samplingMode;
    }

    /// <summary>
    /// Creates a disjoint query and two timestamp queries for one draw. It opens the disjoint
    /// interval and records the start time; the caller must draw and then pass the result to
    /// EndGpuTimingSample.
    /// </summary>
    private PendingGpuTimingSample? BeginGpuTimingSample(
        string? diagnosticsLabel,
        int srcWidth,
        int srcHeight,
        int dstWidth,
        int dstHeight,
        float samplingMode)
    {
        if (!VideoDiagnosticsEnabled || !_gpuTimingSupported)
        {
            return null;
        }

        try
        {
            var disjointQuery = _device.CreateQuery(new QueryDescription(QueryType.TimestampDisjoint, QueryFlags.None));
            var startTimestampQuery = _device.CreateQuery(new QueryDescription(QueryType.Timestamp, QueryFlags.None));
            var endTimestampQuery = _device.CreateQuery(new QueryDescription(QueryType.Timestamp, QueryFlags.None));

            var sample = new PendingGpuTimingSample
            {
                Label = string.IsNullOrWhiteSpace(diagnosticsLabel) ? "-" : diagnosticsLabel,
                SrcWidth = srcWidth,
                SrcHeight = srcHeight,
                DstWidth = dstWidth,
                DstHeight = dstHeight,
                SamplingMode = samplingMode,
                EnqueuedTick64 = Environment.TickCount64,
                DisjointQuery = disjointQuery,
                StartTimestampQuery = startTimestampQuery,
                EndTimestampQuery = endTimestampQuery
            };

            // The disjoint query must begin before the start timestamp, so both timestamps fall
            // inside one interval whose frequency and disjoint flag apply to them.
            _context.Begin(disjointQuery);
            _context.End(startTimestampQuery);
            return sample;
        }
        catch (Exception ex)
        {
            // Any creation failure turns timing off for the rest of this converter's life rather
            // than retrying on every frame.
            _gpuTimingSupported = false;
            Log.Warning($"[NV12Converter][PACE] GPU timing disabled: {ex.Message}");
            return null;
        }
    }

    /// <summary>
    /// Records the end timestamp and closes the disjoint interval, then queues the sample for a
    /// later drain. A null sample means timing was not started, so nothing is done.
    /// </summary>
    private void EndGpuTimingSample(PendingGpuTimingSample? sample)
    {
        if (sample == null)
        {
            return;
        }

        try
        {
            _context.End(sample.EndTimestampQuery);
            _context.End(sample.DisjointQuery);
            _pendingGpuTimingSamples.Add(sample);
        }
        catch (Exception ex)
        {
            // A sample that could not be finalized is released at once, since it will never be
            // queued and read back.
            sample.Dispose();
            _gpuTimingSupported = false;
            Log.Warning($"[NV12Converter][PACE] GPU timing finalize failed: {ex.Message}");
        }
    }

    /// <summary>
    /// Polls each queued sample without forcing a flush. Any sample whose three queries all return
    /// data is logged if it qualifies and then released; the rest stay queued for a later call.
    /// </summary>
    private void DrainCompletedGpuTimingSamples()
    {
        if (!_gpuTimingSupported || _pendingGpuTimingSamples.Count == 0)
        {
            return;
        }

        // Walking backwards lets RemoveAt drop the current entry without shifting the entries
        // still to be visited.
        for (int index = _pendingGpuTimingSamples.Count - 1; index >= 0; index--)
        {
            var sample = _pendingGpuTimingSamples[index];
            if (!TryGetQueryData(sample.DisjointQuery, out Vortice.Direct3D11.QueryDataTimestampDisjoint disjointData) ||
                !TryGetQueryUInt64(sample.StartTimestampQuery, out ulong startTimestamp) ||
                !TryGetQueryUInt64(sample.EndTimestampQuery, out ulong endTimestamp))
            {
                continue;
            }

            _pendingGpuTimingSamples.RemoveAt(index);

            long readbackAgeMs = Math.Max(0, Environment.TickCount64 - sample.EnqueuedTick64);
            double gpuMs = -1;
            // A duration is computed only from a non-disjoint interval with a positive frequency
            // and ordered timestamps; otherwise it stays -1 and is logged as "disjoint".
            if (!disjointData.Disjoint && disjointData.Frequency > 0 && endTimestamp >= startTimestamp)
            {
                gpuMs = ((endTimestamp - startTimestamp) * 1000.0) / disjointData.Frequency;
            }

            // A sample is logged if its readback was late, its draw was slow, its timing was
            // unusable, or fewer than GpuTimingStartupSamples lines have been logged so far.
            if (readbackAgeMs >= GpuTimingReadbackSlowThresholdMs ||
                gpuMs >= GpuTimingSlowThresholdMs ||
                gpuMs < 0 ||
                _gpuTimingLogCount < GpuTimingStartupSamples)
            {
                _gpuTimingLogCount++;
                Log.Info(
                    $"[NV12Converter][PACE] label={sample.Label} gpuMs={(gpuMs >= 0 ? gpuMs.ToString("F2") : "disjoint")} " +
                    $"readbackAgeMs={readbackAgeMs} src={sample.SrcWidth}x{sample.SrcHeight} dst={sample.DstWidth}x{sample.DstHeight} " +
                    $"samplingMode={sample.SamplingMode:F0}");
            }

            sample.Dispose();
        }
    }

    /// <summary>
    /// Reads an 8-byte timestamp through a temporary unmanaged buffer, which is freed on every
    /// path. A result reported as failing leaves value at 0 and returns false.
    /// </summary>
    private bool TryGetQueryUInt64(ID3D11Query query, out ulong value)
    {
        IntPtr buffer = IntPtr.Zero;
        try
        {
            buffer = Marshal.AllocHGlobal(sizeof(ulong));
            var result = _context.GetData(
                query,
                buffer,
                sizeof(ulong),
                AsyncGetDataFlags.DoNotFlush);

            if (!result.Success)
            {
                value = 0;
                return false;
            }

            value = unchecked((ulong)Marshal.ReadInt64(buffer));
            return true;
        }
        finally
        {
            if (buffer != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(buffer);
            }
        }
    }

    /// <summary>
    /// Same pattern as TryGetQueryUInt64 for any blittable struct, sized with Marshal.SizeOf. It is
    /// used here for the disjoint frequency and flag.
    /// </summary>
    private bool TryGetQueryData<T>(ID3D11Query query, out T data)
        where T : struct
    {
        IntPtr buffer = IntPtr.Zero;
        try
        {
            int size = Marshal.SizeOf<T>();
            buffer = Marshal.AllocHGlobal(size);
            var result = _context.GetData(
                query,
                buffer,
                (uint)size,
                AsyncGetDataFlags.DoNotFlush);

            if (!result.Success)
            {
                data = default;
                return false;
            }

            data = Marshal.PtrToStructure<T>(buffer);
            return true;
        }
        finally
        {
            if (buffer != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(buffer);
            }
        }
    }

    /// <summary>
    /// Accepts 1, true or yes and 0, false or no after trimming, with the words matched
    /// case-insensitively. Missing, blank or any other text returns defaultValue.
    /// </summary>
    private static bool ReadBooleanEnvironmentVariable(string name, bool defaultValue)
    {
        string? raw = Environment.GetEnvironmentVariable(name);
        if (string.IsNullOrWhiteSpace(raw))
        {
            return defaultValue;
        }

        string value = raw.Trim();
        if (value == "1" || value.Equals("true", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }
        if (value == "0" || value.Equals("false", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }
        if (value.Equals("yes", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }
        if (value.Equals("no", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        return defaultValue;
    }

    /// <summary>
    /// Sequential layout marshalled with StructureToPtr into the mapped buffer. Its 19 floats
    /// mirror SamplingCB, with the two pad floats matching the shader's trailing float2.
    /// </summary>
    private struct SamplingConstants
    {
        public float YTexelX;
        public float YTexelY;
        public float UVTexelX;
        public float UVTexelY;
        public float YCropOffsetX;
        public float YCropOffsetY;
        public float YCropScaleX;
        public float YCropScaleY;
        public float UVCropOffsetX;
        public float UVCropOffsetY;
        public float UVCropScaleX;
        public float UVCropScaleY;
        public float SamplingMode;
        public float ExactCopyMode;
        public float SourceOriginX;
        public float SourceOriginY;
        public float InputLimitedRange;
        public float _Pad1;
        public float _Pad2;
    }

    /// <summary>
    /// Holds one draw's three queries together with the context to log once its results arrive.
    /// Dispose releases each query independently so one failure cannot stop the others from being
    /// released.
    /// </summary>
    private sealed class PendingGpuTimingSample : IDisposable
    {
        public required string Label { get; init; }
        public required int SrcWidth { get; init; }
        public required int SrcHeight { get; init; }
        public required int DstWidth { get; init; }
        public required int DstHeight { get; init; }
        public required float SamplingMode { get; init; }
        public required long EnqueuedTick64 { get; init; }
        public required ID3D11Query DisjointQuery { get; init; }
        public required ID3D11Query StartTimestampQuery { get; init; }
        public required ID3D11Query EndTimestampQuery { get; init; }

        public void Dispose()
        {
            try { DisjointQuery.Dispose(); } catch { }
            try { StartTimestampQuery.Dispose(); } catch { }
            try { EndTimestampQuery.Dispose(); } catch { }
        }
    }

    /// <summary>
    /// Queued timing samples are released first, including any left behind after timing was turned
    /// off. Then every pipeline object that was created is released.
    /// </summary>
    public void Dispose()
    {
        for (int i = _pendingGpuTimingSamples.Count - 1; i >= 0; i--)
        {
            _pendingGpuTimingSamples[i].Dispose();
        }
        _pendingGpuTimingSamples.Clear();

        _vertexShader?.Dispose();
        _pixelShader?.Dispose();
        _inputLayout?.Dispose();
        _vertexBuffer?.Dispose();
        _linearSamplerState?.Dispose();
        _pointSamplerState?.Dispose();
        _psConstantBuffer?.Dispose();
        _rasterizerState?.Dispose();
        _blendState?.Dispose();
        _depthStencilState?.Dispose();
    }
}
