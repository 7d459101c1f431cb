using System.Collections.Concurrent;
using System.Diagnostics;
using System.Numerics;
using ImGuiNET;
using Vortice.Direct3D11;
using ZalmeTro.Guest.Logging;
using ZalmeTro.Guest.Runtime;
using ZalmeTro.Guest.Scenes;

namespace ZalmeTro.Guest.App;

/// <summary>
/// The app's window host: a Win32 window with a Direct3D 11 flip-model swap chain, the ImGui renderer
/// and the scene manager. Renders on demand: continuous scenes every vsync, others when input arrives or
/// RequestRender/SignalFrameReady/ExecuteOnMainThread/SceneManager.SwitchTo wake the loop. The app lives in the tray
/// (ImGuiApp.Tray.cs); closing the window hides it there.
/// </summary>
public sealed partial class ImGuiApp : IClientImGuiD3DHost, IDisposable
{
    // Number of extra frames drawn after an input event so ImGui can settle hover/popup state.
    private const int SettleFrameCount = 3;
    // Tick rate of continuous scenes while nothing can be presented (hidden, minimized, occluded).
    private const uint HiddenTickMs = 100;

    private readonly ConcurrentQueue<Action> mainThreadActions = new();
    private readonly AutoResetEvent wakeEvent = new(false);
    private readonly Stopwatch frameClock = Stopwatch.StartNew();
    private int mainThreadId = -1;
    private volatile bool running;
    private bool disposed;
    private bool inFrame;
    private int renderRequested;
    private long pendingFrameReadyTimestamp;
    private int settleFrames;
    private bool presentOccluded;
    private double lastFrameSeconds;
    private Vector2 lastDisplaySize = new(1, 1);

    public SceneManager SceneManager { get; } = new();
    public IntPtr WindowHandle => hwnd;
    public ID3D11Device Device => device!;
    public ID3D11DeviceContext Context => context!;
    public ID3D11RenderTargetView RenderTargetView => renderTargetView!;
    public object RenderDeviceLock { get; } = new();
    public bool CanRenderFrameOutput =>
        device != null && swapChain != null && renderTargetView != null && !graphicsDeviceLost
        && !isMinimized && !isHiddenToTray && clientWidth > 0 && clientHeight > 0;
    public bool IsFullscreen => isFullscreen;
    public bool IsWindowFocused => isFocused && !isMinimized && !isHiddenToTray;

    public event Action? OnClientSizeChanged;
    public event Action? OnFullscreenChanged;
    public event Action<bool>? OnWindowFocusChanged;
    public event Action<bool>? OnWindowMinimizedChanged;
    public event Action<bool>? OnResizeLoopActiveChanged;
    public event Action<int, int>? OnRawMouseDeltaReceived;
    /// <summary>(renderQueueLatencyMs, videoComposeLatencyMs) of each rendered frame.</summary>
    public Action<double, double>? OnRenderLoopMetrics { get; set; }
    public Action? OnPostPresent { get; set; }

    public ID3D11DeviceContext GetDeviceContext() => context!;
    public ID3D11RenderTargetView GetRenderTargetView() => renderTargetView!;

    private bool IsOnMainThread => Environment.CurrentManagedThreadId == mainThreadId;

    /// <summary>
    /// Creates the window, the graphics device and the renderer, switches to the first scene and runs the
    /// message/render loop until the app is asked to exit (tray menu, session end, WM_QUIT).
    /// </summary>
    public void Run(Func<ImGuiApp, IScene> createFirstScene)
    {
        mainThreadId = Environment.CurrentManagedThreadId;
        try
        {
            // Per-monitor DPI aware: the client size in physical pixels is the remote resolution.
            SetProcessDpiAwarenessContext(DPI_AWARENESS_CONTEXT_PER_MONITOR_AWARE_V2);
        }
        catch (EntryPointNotFoundException)
        {
            Log.Warning("[ImGuiApp] Per-monitor DPI awareness unavailable on this Windows version");
        }

        CreateMainWindow();
        CreateGraphicsDevice();
        renderer = new ImGuiRenderer(device!, context!);
        ConfigureImGuiBackend();
        CreateTrayIcon();

        SceneManager.SwitchTo(createFirstScene(this));

        if (isHiddenToTray)
        {
            ShowTrayStatus(TrayReadyTitle, TrayReadyDetails);
        }
        else
        {
            ShowWindow(hwnd, SW_SHOWNORMAL);
            UpdateWindow(hwnd);
            SetForegroundWindow(hwnd);
        }
        Log.Info($"[ImGuiApp] Window ready ({clientWidth}x{clientHeight}, in tray: {isHiddenToTray})");

        running = true;
        lastFrameSeconds = frameClock.Elapsed.TotalSeconds;
        RequestRender();
        try
        {
            RunLoop();
        }
        finally
        {
            running = false;
            ShutdownSession();
        }
    }

    /// <summary>
    /// Queues an action for the UI thread; the loop runs it before its next frame.
    /// </summary>
    public void ExecuteOnMainThread(Action action)
    {
        if (action == null)
        {
            return;
        }

        mainThreadActions.Enqueue(action);
        Interlocked.Exchange(ref renderRequested, 1);
        Wake();
    }

    /// <summary>
    /// Asks the loop for one more frame (thread-safe, never blocks).
    /// </summary>
    public void RequestRender()
    {
        Interlocked.Exchange(ref renderRequested, 1);
        Wake();
    }

    /// <summary>
    /// A decoded video frame is ready: render it as soon as possible (thread-safe, never blocks).
    /// The time until the loop picks it up is reported as the render queue latency.
    /// </summary>
    public void SignalFrameReady()
    {
        Interlocked.CompareExchange(ref pendingFrameReadyTimestamp, Stopwatch.GetTimestamp(), 0);
        Interlocked.Exchange(ref renderRequested, 1);
        Wake();
    }

    private void Wake()
    {
        try
        {
            wakeEvent.Set();
        }
        catch (ObjectDisposedException)
        {
            // The host is gone (late callbacks from network threads at shutdown).
        }
    }

    private void RunOnMainThread(Action action)
    {
        if (IsOnMainThread)
        {
            action();
        }
        else
        {
            ExecuteOnMainThread(action);
        }
    }

    private void RequestExit(string reason)
    {
        Log.Info($"[ImGuiApp] Exit requested: {reason}");
        running = false;
        Wake();
    }

    private void RunLoop()
    {
        while (running)
        {
            if (!PumpMessages())
            {
                break;
            }

            RunQueuedActions();
            if (!running)
            {
                break;
            }

            bool continuous = SceneManager.RequiresContinuousRendering();
            bool canPresent = CanRenderFrameOutput;
            bool requested = Interlocked.Exchange(ref renderRequested, 0) != 0;
            bool settling = settleFrames > 0;
            // Remote video decoded on this thread: nothing signals a queued packet, so the loop presents it at
            // the stream's frame interval (at once while the pipeline waits for a first/key frame) and gives
            // the scene a keep-alive frame for its spinner and timeouts.
            var remoteScene = SceneManager.CurrentScene as ScreenScene;
            bool remotePaced = remoteScene?.RequiresUnthrottledRemoteRendering == true;
            double sinceFrameMs = (frameClock.Elapsed.TotalSeconds - lastFrameSeconds) * 1000.0;
            bool remoteDue = remotePaced && (sinceFrameMs >= remoteScene!.RemoteKeepAliveIntervalMs
                || (remoteScene.HasQueuedVideoPackets && canPresent && !presentOccluded
                    && (remoteScene.RequiresImmediatePresentOnFrameReady || sinceFrameMs >= remoteScene.RemoteVideoPresentIntervalMs)));

            if (requested || settling || (continuous && canPresent && !presentOccluded) || remoteDue)
            {
                if (settling)
                {
                    settleFrames--;
                }

                RenderFrame();
                continue;
            }

            // Nothing to draw now: sleep until input, a queued action, RequestRender or SignalFrameReady.
            // Continuous scenes keep ticking slowly while nothing can be presented; render-thread video is
            // decoded without drawing meanwhile, and checked again after one frame interval.
            if (remotePaced && remoteScene!.HasQueuedVideoPackets && (!canPresent || presentOccluded))
            {
                remoteScene.PumpRenderThreadDecodeOnly();
            }

            uint timeout = continuous ? HiddenTickMs
                : remotePaced ? (uint)Math.Min(remoteScene!.RemoteVideoPresentIntervalMs, remoteScene.RemoteKeepAliveIntervalMs)
                : INFINITE;
            WaitForWork(timeout);
            if (continuous && !canPresent)
            {
                Interlocked.Exchange(ref renderRequested, 1);
            }
            presentOccluded = false;
        }
    }

    private bool PumpMessages()
    {
        while (PeekMessage(out MSG msg, IntPtr.Zero, 0, 0, PM_REMOVE))
        {
            if (msg.message == WM_QUIT)
            {
                running = false;
                return false;
            }

            TranslateMessage(ref msg);
            DispatchMessage(ref msg);
        }

        return true;
    }

    private void WaitForWork(uint timeoutMs)
    {
        IntPtr[] handles = { wakeEvent.SafeWaitHandle.DangerousGetHandle() };
        MsgWaitForMultipleObjectsEx(1, handles, timeoutMs, QS_ALLINPUT, MWMO_INPUTAVAILABLE);
    }

    private void RunQueuedActions()
    {
        int count = mainThreadActions.Count;
        for (int i = 0; i < count && mainThreadActions.TryDequeue(out var action); i++)
        {
            try
            {
                action();
            }
            catch (Exception ex)
            {
                Log.Error($"[ImGuiApp] Main-thread action failed: {ex}");
            }
        }
    }

    /// <summary>
    /// One frame: ImGui input/new frame, scene update, then clear + draw + present under RenderDeviceLock.
    /// Without a presentable window the scene still updates (decode pumping, timers) but nothing is drawn.
    /// </summary>
    private void RenderFrame()
    {
        if (inFrame || renderer == null)
        {
            return;
        }

        inFrame = true;
        try
        {
            // Render queue latency: from the first SignalFrameReady since the last frame until this frame starts.
            long frameStart = Stopwatch.GetTimestamp();
            long frameReady = Interlocked.Exchange(ref pendingFrameReadyTimestamp, 0);
            double renderQueueLatencyMs = frameReady != 0 ? Stopwatch.GetElapsedTime(frameReady, frameStart).TotalMilliseconds : 0.0;

            double now = frameClock.Elapsed.TotalSeconds;
            float deltaTime = (float)Math.Max(now - lastFrameSeconds, 1e-5);
            lastFrameSeconds = now;

            var io = ImGui.GetIO();
            if (clientWidth > 0 && clientHeight > 0)
            {
                lastDisplaySize = new Vector2(clientWidth, clientHeight);
            }
            io.DisplaySize = lastDisplaySize;
            io.DisplayFramebufferScale = Vector2.One;
            io.DeltaTime = deltaTime;

            ImGui.NewFrame();
            try
            {
                SceneManager.Update(deltaTime);
            }
            catch (Exception ex)
            {
                Log.Error($"[ImGuiApp] Scene update failed: {ex}");
            }

            if (rendererRecreatePending || !CanRenderFrameOutput)
            {
                ImGui.EndFrame();
                CompletePendingRendererRecreate();
                return;
            }

            bool presented = false;
            string? deviceLostReason = null;
            double videoComposeLatencyMs = 0;
            lock (RenderDeviceLock)
            {
                try
                {
                    context!.OMSetRenderTargets(renderTargetView!, null);
                    context.ClearRenderTargetView(renderTargetView!, new Vortice.Mathematics.Color4(Palette.Background.X, Palette.Background.Y, Palette.Background.Z, 1f));
                    renderer.Render(renderTargetView!);
                    // Compose latency: scene update (video pickup/convert) and UI draw, up to Present.
                    videoComposeLatencyMs = Stopwatch.GetElapsedTime(frameStart).TotalMilliseconds;

                    var result = swapChain!.Present(1, Vortice.DXGI.PresentFlags.None);
                    if (result.Code == DXGI_STATUS_OCCLUDED)
                    {
                        presentOccluded = true;
                    }
                    else if (result.Failure)
                    {
                        deviceLostReason = "present:" + DescribeDeviceLoss(result);
                    }
                    else
                    {
                        presented = true;
                    }
                }
                catch (Exception ex) when (IsDeviceLossException(ex))
                {
                    deviceLostReason = "render:" + ex.Message;
                }
            }

            if (deviceLostReason != null)
            {
                HandleGraphicsDeviceLoss(deviceLostReason);
                // ImGui.Render has ended the frame, so the renderer can follow the new device right away.
                CompletePendingRendererRecreate();
                return;
            }

            if (presented)
            {
                OnRenderLoopMetrics?.Invoke(renderQueueLatencyMs, videoComposeLatencyMs);
                OnPostPresent?.Invoke();
            }
        }
        finally
        {
            inFrame = false;
        }
    }

    /// <summary>
    /// Ends the session with the loop: the current scene exits, hooks, clipping and the tray icon go away.
    /// </summary>
    private void ShutdownSession()
    {
        try
        {
            SceneManager.CurrentScene?.OnExit();
        }
        catch (Exception ex)
        {
            Log.Warning($"[ImGuiApp] Scene exit on shutdown failed: {ex.Message}");
        }

        UninstallFpsMouseHotkeyHook();
        SetFpsMouseRawInputEnabled(false);
        fpsClickGuardEnabled = false;
        mouseConfineRequested = false;
        UpdateCursorClip();
        RemoveTrayIcon();
    }

    public void Dispose()
    {
        if (disposed)
        {
            return;
        }

        disposed = true;
        running = false;
        UninstallFpsMouseHotkeyHook();
        ReleaseCursorClip();
        RemoveTrayIcon();

        lock (RenderDeviceLock)
        {
            renderer?.Dispose();
            renderer = null;
            ReleaseGraphicsDevice();
        }

        DestroyMainWindow();
        wakeEvent.Dispose();
    }
}
