using Vortice.Direct3D;
using Vortice.Direct3D11;
using Vortice.DXGI;
using ZalmeTro.Guest.Logging;
using ZalmeTro.Guest.Scenes;

namespace ZalmeTro.Guest.App;

/// <summary>
/// Direct3D 11 device, flip-model swap chain and back-buffer render target of the window host.
/// </summary>
public sealed partial class ImGuiApp
{
    private const uint SwapChainBufferCount = 2;
    private const Format SwapChainFormat = Format.B8G8R8A8_UNorm;

    private static readonly FeatureLevel[] FeatureLevels =
    {
        FeatureLevel.Level_11_1,
        FeatureLevel.Level_11_0,
        FeatureLevel.Level_10_1,
        FeatureLevel.Level_10_0
    };

    private ID3D11Device? device;
    private ID3D11DeviceContext? context;
    private IDXGISwapChain1? swapChain;
    private ID3D11RenderTargetView? renderTargetView;
    private ImGuiRenderer? renderer;
    private volatile bool graphicsDeviceLost;
    private bool rendererRecreatePending;

    /// <summary>
    /// Creates the device (BGRA support, multithread protected: decoders use the immediate context from
    /// their own threads under RenderDeviceLock), the swap chain for the window and its render target.
    /// </summary>
    private void CreateGraphicsDevice()
    {
        const DeviceCreationFlags creationFlags = DeviceCreationFlags.BgraSupport;
        D3D11.D3D11CreateDevice(null, DriverType.Hardware, creationFlags, FeatureLevels,
            out ID3D11Device createdDevice, out ID3D11DeviceContext createdContext).CheckError();

        using (var multithread = createdDevice.QueryInterface<ID3D11Multithread>())
        {
            multithread.SetMultithreadProtected(true);
        }

        device = createdDevice;
        context = createdContext;

        using var dxgiDevice = createdDevice.QueryInterface<IDXGIDevice>();
        using var adapter = dxgiDevice.GetAdapter();
        using var factory = adapter.GetParent<IDXGIFactory2>();

        var description = new SwapChainDescription1
        {
            Width = (uint)Math.Max(clientWidth, 1),
            Height = (uint)Math.Max(clientHeight, 1),
            Format = SwapChainFormat,
            BufferCount = SwapChainBufferCount,
            BufferUsage = Usage.RenderTargetOutput,
            SampleDescription = new SampleDescription(1, 0),
            Scaling = Scaling.Stretch,
            SwapEffect = SwapEffect.FlipDiscard,
            AlphaMode = AlphaMode.Ignore
        };

        swapChain = factory.CreateSwapChainForHwnd(createdDevice, hwnd, description, null, null);
        // Fullscreen is the app's own borderless mode; DXGI must not switch modes on Alt+Enter.
        factory.MakeWindowAssociation(hwnd, WindowAssociationFlags.IgnoreAltEnter);

        CreateRenderTarget();
        Log.Info($"[ImGuiApp] D3D11 device ready (feature level {createdDevice.FeatureLevel}, {clientWidth}x{clientHeight})");
    }

    private void CreateRenderTarget()
    {
        using var backBuffer = swapChain!.GetBuffer<ID3D11Texture2D>(0);
        renderTargetView = device!.CreateRenderTargetView(backBuffer);
    }

    private void ReleaseGraphicsDevice()
    {
        renderTargetView?.Dispose();
        renderTargetView = null;
        swapChain?.Dispose();
        swapChain = null;

        if (context != null)
        {
            context.ClearState();
            context.Flush();
            context.Dispose();
            context = null;
        }

        device?.Dispose();
        device = null;
    }

    /// <summary>
    /// Resizes the swap chain buffers to the client size (all back-buffer references released first).
    /// </summary>
    private void ResizeSwapChain(int width, int height)
    {
        if (swapChain == null || device == null || width <= 0 || height <= 0)
        {
            return;
        }

        string? deviceLostReason = null;
        lock (RenderDeviceLock)
        {
            try
            {
                context!.UnsetRenderTargets();
                renderTargetView?.Dispose();
                renderTargetView = null;
                context.Flush();

                var result = swapChain.ResizeBuffers(SwapChainBufferCount, (uint)width, (uint)height, SwapChainFormat, SwapChainFlags.None);
                if (result.Failure)
                {
                    deviceLostReason = "resize:" + DescribeDeviceLoss(result);
                }
                else
                {
                    CreateRenderTarget();
                }
            }
            catch (Exception ex) when (IsDeviceLossException(ex))
            {
                deviceLostReason = "resize:" + ex.Message;
            }
        }

        if (deviceLostReason != null)
        {
            HandleGraphicsDeviceLoss(deviceLostReason);
        }
    }

    /// <summary>
    /// A device loss found at Present or ResizeBuffers. With a remote session shown, the scene recovers it
    /// (its decoder, render surface and cursor texture follow the new device), as the pipeline's own request
    /// does, at the size of the video the scene shows.
    /// </summary>
    private void HandleGraphicsDeviceLoss(string reason)
    {
        Log.Warning($"[ImGuiApp] Graphics device lost ({reason})");
        if (SceneManager.CurrentScene is ScreenScene screenScene)
        {
            screenScene.RequestGraphicsRecovery(reason, screenScene.RemoteVideoWidth, screenScene.RemoteVideoHeight);
        }
        else
        {
            TryRecoverGraphicsDevice(reason);
        }
    }

    /// <summary>
    /// Recreates the device, swap chain, render target and renderer resources after a device loss (UI thread).
    /// </summary>
    public bool TryRecoverGraphicsDevice(string reason)
    {
        if (hwnd == IntPtr.Zero || disposed)
        {
            return false;
        }

        Log.Warning($"[ImGuiApp] Recovering graphics device (reason: {reason})");
        lock (RenderDeviceLock)
        {
            graphicsDeviceLost = true;
            if (device != null)
            {
                Log.Info($"[ImGuiApp] Device removed reason: {device.DeviceRemovedReason}");
            }

            ReleaseGraphicsDevice();
            try
            {
                CreateGraphicsDevice();
            }
            catch (Exception ex)
            {
                Log.Error($"[ImGuiApp] Graphics device recreation failed: {ex.Message}");
                ReleaseGraphicsDevice();
                return false;
            }

            // The font atlas can only be rebuilt outside an ImGui frame: mid-frame, the renderer follows
            // once the frame has ended (that frame is not drawn).
            if (inFrame)
            {
                rendererRecreatePending = true;
            }
            else
            {
                renderer?.RecreateDeviceObjects(device!, context!);
            }

            graphicsDeviceLost = false;
        }

        Log.Info("[ImGuiApp] Graphics device recovered");
        RequestRender();
        return true;
    }

    private void CompletePendingRendererRecreate()
    {
        if (!rendererRecreatePending)
        {
            return;
        }

        lock (RenderDeviceLock)
        {
            rendererRecreatePending = false;
            if (device != null && context != null)
            {
                renderer?.RecreateDeviceObjects(device, context);
            }
        }

        RequestRender();
    }

    private static bool IsDeviceLossException(Exception ex)
    {
        uint hresult = unchecked((uint)ex.HResult);
        return hresult == 0x887A0005 || hresult == 0x887A0006 || hresult == 0x887A0007 || hresult == 0x887A0020;
    }

    private string DescribeDeviceLoss(SharpGen.Runtime.Result result)
    {
        return $"{result} removed_reason={device?.DeviceRemovedReason}";
    }
}
