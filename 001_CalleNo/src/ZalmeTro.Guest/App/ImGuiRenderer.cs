/*
 * Sets up an ImGui context and the Direct3D 11 objects that draw its output. The constructor
 * configures ImGui and loads fonts, compiles the shaders and builds the fixed pipeline states,
 * then uploads the font atlas as a texture whose shader resource view pointer becomes the atlas
 * texture ID. Each Render call closes the ImGui frame and passes its draw data and the target view
 * to RenderImDrawData. It then maps the cursor ImGui asks for to a Win32 system cursor through
 * ImGuiApp, unless a window-frame cursor or the remote cursor overlay takes priority. Dispose
 * destroys the context and releases the owned D3D objects once.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using Vortice.D3DCompiler;
using Vortice.Direct3D11;
using Vortice.Direct3D;
using Vortice.DXGI;
using Vortice.Mathematics;
using ImGuiNET;

namespace ZalmeTro.Guest.App;

/// <summary>
/// Renders ImGui UI using DirectX 11.
/// </summary>
public partial class ImGuiRenderer : IDisposable
{
    #region D3D11 Members

    /// <summary>
    /// Supplied by the caller; Dispose does not release the device or the context.
    /// </summary>
    private ID3D11Device device;
    private ID3D11DeviceContext context;

    private ID3D11VertexShader vertexShader;
    private ID3D11PixelShader pixelShader;
    private ID3D11InputLayout inputLayout;
    private ID3D11Buffer constantBuffer;
    private ID3D11Buffer vertexBuffer;
    private ID3D11Buffer indexBuffer;
    private ID3D11BlendState blendState;
    private ID3D11RasterizerState rasterizerState;
    private ID3D11DepthStencilState depthStencilState;
    private ID3D11SamplerState samplerState;
    /// <summary>
    /// Created in CreateFontTexture. The view's native pointer is the atlas texture ID handed to
    /// ImGui, so the view must stay alive while ImGui draw data can reference that ID.
    /// </summary>
    private ID3D11Texture2D? fontTexture;
    private ID3D11ShaderResourceView? fontTextureView;

    #endregion

    #region State

    /// <summary>
    /// Handle returned by ImGui.CreateContext, made current in InitializeImGui and destroyed in
    /// Dispose.
    /// </summary>
    private IntPtr imguiContext;
    private bool disposed;

    private int vertexBufferSize = 5000;
    private int indexBufferSize = 10000;

    #endregion

    #region Win32 Cursor Functions

    /// <summary>
    /// Passing a zero instance handle with a numeric ID loads a shared system cursor, so the
    /// returned handles need not be freed.
    /// </summary>
    [DllImport("user32.dll")]
    private static extern IntPtr LoadCursor(IntPtr hInstance, int lpCursorName);

    [DllImport("user32.dll")]
    private static extern IntPtr SetCursor(IntPtr hCursor);

    // System cursor IDs
    private const int IDC_ARROW = 32512;
    private const int IDC_IBEAM = 32513;
    private const int IDC_WAIT = 32514;
    private const int IDC_CROSS = 32515;
    private const int IDC_SIZENWSE = 32642;
    private const int IDC_SIZENESW = 32643;
    private const int IDC_SIZEWE = 32644;
    private const int IDC_SIZENS = 32645;
    private const int IDC_SIZEALL = 32646;
    private const int IDC_NO = 32648;
    private const int IDC_HAND = 32649;

    #endregion

    /// <summary>
    /// Creates a new ImGui renderer.
    /// </summary>
    public ImGuiRenderer(ID3D11Device device, ID3D11DeviceContext context)
    {
        this.device = device;
        this.context = context;

        // InitializeImGui must run first because CreateFontTexture reads the current context's IO
        // and builds the atlas from the fonts registered there.
        InitializeImGui();
        CreateDeviceObjects();
        CreateFontTexture();

        System.Console.WriteLine("[ImGuiRenderer] Initialized");
    }

    private void InitializeImGui()
    {
        imguiContext = ImGui.CreateContext();
        // ImGui calls act on the current context, so it is set before GetIO and any font or style
        // setup.
        ImGui.SetCurrentContext(imguiContext);

        var io = ImGui.GetIO();

        io.ConfigFlags |= ImGuiConfigFlags.NavEnableKeyboard;
        io.ConfigFlags |= ImGuiConfigFlags.DockingEnable;
        // This flag tells ImGui that the renderer applies each command's vertex offset, so the
        // draw path must honour VtxOffset.
        io.BackendFlags |= ImGuiBackendFlags.RendererHasVtxOffset;

        // If the product fonts throw, LoadFonts adds fallback fonts to the same atlas.
        // Palette.Apply runs on both paths.
        try
        {
            FontRegistry.EnsureFontAtlas();
        }
        catch (Exception ex)
        {
            System.Console.WriteLine($"[ImGuiRenderer] Product font load failed: {ex.Message}");
            LoadFonts(io); // fallback to system or default fonts
        }

        // Customize ImGui style
        Palette.Apply();
        System.Console.WriteLine("[ImGuiRenderer] ImGui cursor enabled for hand cursor on buttons");
    }

    private unsafe void LoadFonts(ImGuiIOPtr io)
    {
        // Try to load system fonts with Korean support
        // Korean characters (Hangul) require explicit Korean glyph ranges
        try
        {
            // Try Malgun Gothic (Windows default Korean font)
            string[] koreanFonts = new[]
            {
                @"C:\Windows\Fonts\malgun.ttf",      // Malgun Gothic
                @"C:\Windows\Fonts\gulim.ttc",       // Gulim
                @"C:\Windows\Fonts\NanumGothic.ttf"  // Nanum Gothic
            };

            bool fontLoaded = false;
            // The first path that exists wins and the loop breaks, so at most one system font is
            // added, at 16 px.
            foreach (var fontPath in koreanFonts)
            {
                if (File.Exists(fontPath))
                {
                    // Use AddFontFromFileTTF with explicit Korean glyph ranges
                    var font = io.Fonts.AddFontFromFileTTF(fontPath, 16.0f, null, io.Fonts.GetGlyphRangesKorean());
                    System.Console.WriteLine($"[ImGuiRenderer] Loaded Korean font: {fontPath}");
                    fontLoaded = true;
                    break;
                }
            }

            if (!fontLoaded)
            {
                // Fallback to default font
                System.Console.WriteLine($"[ImGuiRenderer] Korean font not found, using default");
                io.Fonts.AddFontDefault();
            }
        }
        catch (Exception ex)
        {
            System.Console.WriteLine($"[ImGuiRenderer] Failed to load Korean font: {ex.Message}");
            io.Fonts.AddFontDefault();
        }
    }

    private void CreateDeviceObjects()
    {
        // Shader sources
        string vertexShaderCode = @"
            cbuffer vertexBuffer : register(b0)
            {
                float4x4 ProjectionMatrix;
            };

            struct VS_INPUT
            {
                float2 pos : POSITION;
                float2 uv  : TEXCOORD0;
                float4 col : COLOR0;
            };

            struct PS_INPUT
            {
                float4 pos : SV_POSITION;
                float4 col : COLOR0;
                float2 uv  : TEXCOORD0;
            };

            PS_INPUT main(VS_INPUT input)
            {
                PS_INPUT output;
                output.pos = mul(ProjectionMatrix, float4(input.pos.xy, 0.0, 1.0));
                output.col = input.col;
                output.uv  = input.uv;
                return output;
            }";

        // Outputs the vertex colour multiplied by the sampled texel, so the texture's alpha shapes
        // glyphs while the vertex colour tints them.
        string pixelShaderCode = @"
            struct PS_INPUT
            {
                float4 pos : SV_POSITION;
                float4 col : COLOR0;
                float2 uv  : TEXCOORD0;
            };

            SamplerState sampler0 : register(s0);
            Texture2D texture0 : register(t0);

            float4 main(PS_INPUT input) : SV_Target
            {
                return input.col * texture0.Sample(sampler0, input.uv);
            }";

        // Compile shaders
        ReadOnlyMemory<byte> vsBytes = Compiler.Compile(vertexShaderCode, "main", "vs", "vs_4_0");
        // Compiled against shader model 4.0 profiles. vsBytes is kept because CreateInputLayout
        // validates the layout against the vertex shader's input signature.
        vertexShader = device.CreateVertexShader(vsBytes.Span);

        ReadOnlyMemory<byte> psBytes = Compiler.Compile(pixelShaderCode, "main", "ps", "ps_4_0");
        pixelShader = device.CreatePixelShader(psBytes.Span);

        // Input layout
        var inputElements = new InputElementDescription[]
        {
            new InputElementDescription("POSITION", 0, Format.R32G32_Float, 0, 0),
            new InputElementDescription("TEXCOORD", 0, Format.R32G32_Float, 8, 0),
            new InputElementDescription("COLOR", 0, Format.R8G8B8A8_UNorm, 16, 0),
        };
        inputLayout = device.CreateInputLayout(inputElements, vsBytes.Span);

        // Constant buffer
        var constantBufferDesc = new BufferDescription(
            64, // 4x4 float projection matrix
            BindFlags.ConstantBuffer,
            ResourceUsage.Dynamic,
            CpuAccessFlags.Write);
        constantBuffer = device.CreateBuffer(constantBufferDesc);

        // Blend state
        var blendDesc = new BlendDescription
        {
            AlphaToCoverageEnable = false
        };
        // Colour = src*srcA + dst*(1-srcA), so red at alpha 0.5 over blue gives half red and half
        // blue. Alpha = srcA + dstA*(1-srcA).
        blendDesc.RenderTarget[0] = new RenderTargetBlendDescription
        {
            BlendEnable = true,
            SourceBlend = Blend.SourceAlpha,
            DestinationBlend = Blend.InverseSourceAlpha,
            BlendOperation = BlendOperation.Add,
            SourceBlendAlpha = Blend.One,
            DestinationBlendAlpha = Blend.InverseSourceAlpha,
            BlendOperationAlpha = BlendOperation.Add,
            RenderTargetWriteMask = ColorWriteEnable.All
        };
        blendState = device.CreateBlendState(blendDesc);

        // Rasterizer state
        var rasterizerDesc = new RasterizerDescription
        {
            FillMode = FillMode.Solid,
            CullMode = CullMode.None,
            ScissorEnable = true,
            DepthClipEnable = true
        };
        rasterizerState = device.CreateRasterizerState(rasterizerDesc);

        // Depth stencil state (depth test disabled)
        var depthStencilDesc = new DepthStencilDescription
        {
            DepthEnable = false,
            DepthWriteMask = DepthWriteMask.All,
            DepthFunc = ComparisonFunction.Always,
            StencilEnable = false
        };
        depthStencilState = device.CreateDepthStencilState(depthStencilDesc);

        // Sampler state
        var samplerDesc = new SamplerDescription
        {
            Filter = Filter.MinMagMipLinear,
            AddressU = TextureAddressMode.Wrap,
            AddressV = TextureAddressMode.Wrap,
            AddressW = TextureAddressMode.Wrap,
            MipLODBias = 0.0f,
            ComparisonFunc = ComparisonFunction.Always,
            MinLOD = 0,
            MaxLOD = 0
        };
        samplerState = device.CreateSamplerState(samplerDesc);
    }

    private unsafe void CreateFontTexture()
    {
        var io = ImGui.GetIO();

        Console.WriteLine("[ImGuiRenderer] Creating fonts texture...");

        // Build texture atlas
        io.Fonts.GetTexDataAsRGBA32(out byte* pixels, out int width, out int height, out int bytesPerPixel);

        Console.WriteLine($"[ImGuiRenderer] Font atlas: {width}x{height}, {bytesPerPixel} bytes/pixel");

        // Create texture
        var textureDesc = new Texture2DDescription
        {
            Width = (uint)width,
            Height = (uint)height,
            MipLevels = 1,
            ArraySize = 1,
            Format = Format.R8G8B8A8_UNorm,
            SampleDescription = new SampleDescription(1, 0),
            Usage = ResourceUsage.Default,
            BindFlags = BindFlags.ShaderResource,
            CPUAccessFlags = CpuAccessFlags.None
        };

        // RowPitch is the byte width of one row: a 512-pixel-wide atlas at 4 bytes per pixel gives
        // 2048.
        var subResource = new SubresourceData
        {
            DataPointer = (IntPtr)pixels,
            RowPitch = (uint)(width * bytesPerPixel)
        };

        // The pixels are copied in as initial data at creation, because the CPU copy is freed a
        // few lines later.
        fontTexture = device.CreateTexture2D(textureDesc, new[] { subResource });
        fontTextureView = device.CreateShaderResourceView(fontTexture);

        // With DirectX, the shader resource view pointer is used as the texture ID
        io.Fonts.SetTexID(fontTextureView.NativePointer);
        io.Fonts.ClearTexData();

        Console.WriteLine($"[ImGuiRenderer] Font texture created, TexID: {io.Fonts.TexID}");
    }

    /// <summary>
    /// Renders the ImGui draw data.
    /// </summary>
    public void Render(ID3D11RenderTargetView renderTargetView)
    {
        // Ends the current ImGui frame and builds its draw lists; GetDrawData is only meaningful
        // after this call.
        ImGui.Render();

        var drawData = ImGui.GetDrawData();
        RenderImDrawData(drawData, renderTargetView);

        // Runs after drawing, so the cursor reflects the hover state computed for this frame.
        UpdateCursor();
    }

    /// <summary>
    /// Updates the mouse cursor based on UI hover state.
    /// </summary>
    private void UpdateCursor()
    {
        // Window frame resize/drag cursor takes precedence.
        if (ImGuiApp.IsWindowFrameCursorActive)
        {
            return;
        }

        // While the remote cursor overlay is active, clear the cursor.
        if (ImGuiApp.IsRemoteCursorOverlayEnabled)
        {
            // A zero handle hides the system cursor while the overlay draws its own.
            SetCursor(IntPtr.Zero);
            return;
        }

        var io = ImGui.GetIO();

        // Skip if ImGui is set to not change cursor
        if ((io.ConfigFlags & ImGuiConfigFlags.NoMouseCursorChange) != 0)
            return;

        var cursor = ImGui.GetMouseCursor();

        // If no specific cursor requested, keep current
        if (cursor == ImGuiMouseCursor.None)
        {
            ImGuiApp.ClearTransientImGuiCursor();
            return;
        }

        // Any value not listed, including ones added by newer ImGui versions, falls back to the
        // arrow.
        IntPtr cursorHandle = cursor switch
        {
            ImGuiMouseCursor.Arrow => LoadCursor(IntPtr.Zero, IDC_ARROW),
            ImGuiMouseCursor.TextInput => LoadCursor(IntPtr.Zero, IDC_IBEAM),
            ImGuiMouseCursor.ResizeAll => LoadCursor(IntPtr.Zero, IDC_SIZEALL),
            ImGuiMouseCursor.ResizeNS => LoadCursor(IntPtr.Zero, IDC_SIZENS),
            ImGuiMouseCursor.ResizeEW => LoadCursor(IntPtr.Zero, IDC_SIZEWE),
            ImGuiMouseCursor.ResizeNESW => LoadCursor(IntPtr.Zero, IDC_SIZENESW),
            ImGuiMouseCursor.ResizeNWSE => LoadCursor(IntPtr.Zero, IDC_SIZENWSE),
            ImGuiMouseCursor.Hand => LoadCursor(IntPtr.Zero, IDC_HAND),
            ImGuiMouseCursor.NotAllowed => LoadCursor(IntPtr.Zero, IDC_NO),
            _ => LoadCursor(IntPtr.Zero, IDC_ARROW)
        };

        // A plain Arrow must not override a remote cursor override.
        if (cursor == ImGuiMouseCursor.Arrow && ImGuiApp.HasRemoteCursorOverride)
        {
            ImGuiApp.ClearTransientImGuiCursor();
            return;
        }

        ImGuiApp.SetImGuiCursor(cursorHandle);
    }

    /// <summary>
    /// Setup render state for ImGui drawing.
    /// </summary>
    private void SetupRenderState(ImDrawDataPtr drawData)
    {
        // The viewport starts at the origin and spans DisplaySize; DisplayPos is not applied here.
        var viewport = new Viewport(0, 0, drawData.DisplaySize.X, drawData.DisplaySize.Y);
        context.RSSetViewports(new[] { viewport });

        // Setup input assembler
        context.IASetInputLayout(inputLayout);
        context.VSSetShader(vertexShader);
        // Slot 0 matches register(b0) in the vertex shader, as the sampler's slot 0 matches s0.
        // The texture for t0 is not bound here.
        context.VSSetConstantBuffers(0, new[] { constantBuffer });
        context.PSSetShader(pixelShader);
        context.PSSetSamplers(0, new[] { samplerState });

        // Setup blend state
        context.OMSetBlendState(blendState);
        context.OMSetDepthStencilState(depthStencilState);
        context.RSSetState(rasterizerState);

        // Set primitive topology
        context.IASetPrimitiveTopology(PrimitiveTopology.TriangleList);
    }

    public void Dispose()
    {
        if (!disposed)
        {
            // The disposed flag makes repeat calls no-ops. The device and context belong to the
            // caller and are left alive.
            ImGui.DestroyContext(imguiContext);
            fontTextureView?.Dispose();
            fontTexture?.Dispose();
            samplerState?.Dispose();
            depthStencilState?.Dispose();
            rasterizerState?.Dispose();
            blendState?.Dispose();
            indexBuffer?.Dispose();
            vertexBuffer?.Dispose();
            constantBuffer?.Dispose();
            inputLayout?.Dispose();
            pixelShader?.Dispose();
            vertexShader?.Dispose();
            disposed = true;
        }
    }
}
