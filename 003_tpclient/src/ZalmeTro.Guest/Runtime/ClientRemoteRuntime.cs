/*
 * Wraps a rendering pipeline and a render surface into a single remote-session runtime that the
 * hosting window drives. The host supplies the window handle, cursor callbacks, device, and device
 * lock. Almost every public member forwards straight to the pipeline, and most events add and
 * remove handlers on the pipeline's own events. Decoded frames reach the host through the
 * pipeline's frame event, then the render surface, then the host's frame-ready signal. The class
 * itself handles the system keyboard hook, the conversion of pointer and key input into packets,
 * and the last client cursor position used for relative (FPS-style) mouse deltas.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using ZalmeTro.Guest.Decoding;
using ZalmeTro.Guest.FileTransfer;
using ZalmeTro.Guest.Input;
using ZalmeTro.Guest.Network;
using ZalmeTro.Guest.Rendering;
using ZalmeTro.Network.Protocol;
using Vortice.Direct3D11;

namespace ZalmeTro.Guest.Runtime;

public sealed class ClientRemoteRuntime : IDisposable
{
    /// <summary>
    /// Supplies the window handle, cursor callbacks, device, device lock and frame-ready signal
    /// used throughout.
    /// </summary>
    private readonly IClientImGuiD3DHost _host;
    /// <summary>
    /// Owns the connection, decoding and statistics; this class mainly delegates to it.
    /// </summary>
    private readonly RenderingPipeline _pipeline;
    private readonly ClientRemoteRenderSurface _renderSurface;
    /// <summary>
    /// Holds the active system keyboard hook, or null when none is running; start and stop keep at
    /// most one alive.
    /// </summary>
    private KeyboardHook _keyboardHook;
    /// <summary>
    /// True once a client position has been stored for FPS delta tracking; while false the next
    /// delta is zero.
    /// </summary>
    private bool _hasFpsCursorClientPosition;
    private int _fpsCursorClientX;
    private int _fpsCursorClientY;

    /// <summary>
    /// The host is checked before anything else touches it. The internal frame handler is
    /// subscribed here, so frames reach the render surface even if no caller subscribes to
    /// OnFrameReady. Cursor sync and the device lock are wired up immediately, and Initialize(bool)
    /// applies them again.
    /// </summary>
    public ClientRemoteRuntime(IClientImGuiD3DHost host, string codecName = "h264", bool useGpuPipe = true)
    {
        _host = host ?? throw new ArgumentNullException(nameof(host));
        _pipeline = new RenderingPipeline(codecName, useGpuPipe);
        _renderSurface = new ClientRemoteRenderSurface(_host);
        _pipeline.OnFrameReady += OnPipelineFrameReady;
        _pipeline.InitializeCursorSync(
            _host.WindowHandle,
            _host.SetCurrentCursor,
            _host.ClearCurrentCursorOverride);
        _pipeline.GraphicsSynchronizationRoot = _host.RenderDeviceLock;
    }

    /// <summary>
    /// Like the events below, this only adds and removes handlers on the pipeline. Callers get the
    /// same frames as the internal surface handler and do not replace it.
    /// </summary>
    public event Action<DecodedVideoFrame> OnFrameReady
    {
        add { _pipeline.OnFrameReady += value; }
        remove { _pipeline.OnFrameReady -= value; }
    }

    public event Action<string> OnError
    {
        add { _pipeline.OnError += value; }
        remove { _pipeline.OnError -= value; }
    }

    public event Action<ZalmeTro.Guest.Rendering.RenderingStats> OnStatsUpdated
    {
        add { _pipeline.OnStatsUpdated += value; }
        remove { _pipeline.OnStatsUpdated -= value; }
    }

    public event Action<ZalmeTro.Guest.Rendering.DetailedStats> OnDetailedStats
    {
        add { _pipeline.OnDetailedStats += value; }
        remove { _pipeline.OnDetailedStats -= value; }
    }

    public event Action<ServerInfo> OnServerInfoReceived
    {
        add { _pipeline.OnServerInfoReceived += value; }
        remove { _pipeline.OnServerInfoReceived -= value; }
    }

    public event Action<CursorPositionPacket> OnCursorPositionReceived
    {
        add { _pipeline.OnCursorPositionReceived += value; }
        remove { _pipeline.OnCursorPositionReceived -= value; }
    }

    public event Action<int, bool, bool> OnSessionRuntimeStatusReceived
    {
        add { _pipeline.OnSessionRuntimeStatusReceived += value; }
        remove { _pipeline.OnSessionRuntimeStatusReceived -= value; }
    }

    public event Action<bool, DateTime?, string, bool> OnPlannedDisconnectStateChanged
    {
        add { _pipeline.OnPlannedDisconnectStateChanged += value; }
        remove { _pipeline.OnPlannedDisconnectStateChanged -= value; }
    }

    public event Action<List<string>> OnClipboardFileNotification
    {
        add { _pipeline.OnClipboardFileNotification += value; }
        remove { _pipeline.OnClipboardFileNotification -= value; }
    }

    public event Action<int, long> OnClipboardPasteComplete
    {
        add { _pipeline.OnClipboardPasteComplete += value; }
        remove { _pipeline.OnClipboardPasteComplete -= value; }
    }

    public event Action OnDisconnected
    {
        add { _pipeline.OnDisconnected += value; }
        remove { _pipeline.OnDisconnected -= value; }
    }

    public event Action<TcpConnection> OnControlConnectionChanged
    {
        add { _pipeline.OnControlConnectionChanged += value; }
        remove { _pipeline.OnControlConnectionChanged -= value; }
    }

    public event Action<string, int, int> OnGraphicsDeviceRecoveryRequested
    {
        add { _pipeline.OnGraphicsDeviceRecoveryRequested += value; }
        remove { _pipeline.OnGraphicsDeviceRecoveryRequested -= value; }
    }

    /// <summary>
    /// Both properties return the pipeline's current connection, so a reconnect is visible on the
    /// next read.
    /// </summary>
    public TcpConnection ControlConnection => _pipeline.TcpConnection;
    public TcpConnection TcpConnection => _pipeline.TcpConnection;
    public ClientRemoteRenderSurface RenderSurface => _renderSurface;
    public bool IsConnected => _pipeline.IsConnected;
    public bool HostSupportsPlannedDisconnect => _pipeline.HostSupportsPlannedDisconnect;
    public bool ShouldSuppressAutoReconnect => _pipeline.ShouldSuppressAutoReconnect;
    public string TerminalDisconnectReason => _pipeline.TerminalDisconnectReason;
    public int Width => _pipeline.Width;
    public int Height => _pipeline.Height;
    public bool UsesRenderThreadDecode => _pipeline.UsesRenderThreadDecode;
    public bool HasQueuedVideoPackets => _pipeline.HasQueuedVideoPackets;
    public bool RequiresImmediatePresentOnFrameReady => _pipeline.RequiresImmediatePresentOnFrameReady;
    public bool HasRemoteCursorPosition => _pipeline.HasRemoteCursorPosition;
    public CursorPositionPacket? LatestRemoteCursorPosition => _pipeline.LatestRemoteCursorPosition;

    /// <summary>
    /// Each call builds a new session around the connection object the pipeline holds at that
    /// moment. A later reconnect does not move an existing session to the new connection.
    /// </summary>
    public IClientFileTransferSession CreateFileTransferSession()
    {
        return new ClientFileTransferSession(_pipeline.TcpConnection);
    }

    /// <summary>
    /// Each value is read through its own property one after another, so the snapshot is not taken
    /// atomically. The pipeline can change between reads.
    /// </summary>
    public ClientRemoteRuntimeSnapshot GetSnapshot()
    {
        return new ClientRemoteRuntimeSnapshot(
            IsConnected,
            HasQueuedVideoPackets,
            UsesRenderThreadDecode,
            Width,
            Height,
            TerminalDisconnectReason);
    }

    /// <summary>
    /// Applies the host's window handle, cursor callbacks and device lock again before
    /// initializing, so the pipeline uses their current values rather than those captured at
    /// construction. With useHostDevice false the pipeline receives null instead of the host
    /// device.
    /// </summary>
    public bool Initialize(bool useHostDevice)
    {
        _pipeline.InitializeCursorSync(
            _host.WindowHandle,
            _host.SetCurrentCursor,
            _host.ClearCurrentCursorOverride);
        _pipeline.GraphicsSynchronizationRoot = _host.RenderDeviceLock;
        return useHostDevice
            ? _pipeline.Initialize(_host.Device)
            : _pipeline.Initialize(null);
    }

    /// <summary>
    /// Unlike the bool overload, this skips re-applying cursor sync and the synchronization root.
    /// Whatever the constructor or an earlier call set stays in effect.
    /// </summary>
    public bool Initialize(ID3D11Device? externalDevice = null)
    {
        return _pipeline.Initialize(externalDevice);
    }

    public void InitializeCursorSync(nint windowHandle, Action<nint>? setCurrentCursor = null, Action? clearCurrentCursor = null)
    {
        _pipeline.InitializeCursorSync(windowHandle, setCurrentCursor, clearCurrentCursor);
    }

    public object? GraphicsSynchronizationRoot
    {
        get => _pipeline.GraphicsSynchronizationRoot;
        // The null-forgiving operator lets a null value pass through unchanged to the pipeline.
        set => _pipeline.GraphicsSynchronizationRoot = value!;
    }

    /// <summary>
    /// Forwards only the ten request fields. All later pipeline parameters, such as the
    /// planned-disconnect capability and reconnect generation, are omitted and take the pipeline's
    /// own defaults.
    /// </summary>
    public Task<bool> ConnectAsync(ClientRemoteConnectRequest request)
    {
        return _pipeline.ConnectAsync(
            request.Host,
            request.Port,
            request.SessionToken,
            request.PcSessionId,
            request.LeaseId,
            request.LeaseExpiresAt,
            request.DeviceEpoch,
            request.GuestProducerVersion,
            request.GuestCapabilityDeviceEpoch,
            request.GuestCapabilityStructuredDecision);
    }

    /// <summary>
    /// Full overload. The defaults declared here, for example capabilityPlannedDisconnectV1 = true
    /// and reconnectReason = "connect", are what callers get when they omit an argument.
    /// </summary>
    public Task<bool> ConnectAsync(
        string host,
        int port,
        string? sessionToken = null,
        int pcSessionId = 0,
        string? leaseId = null,
        string? leaseExpiresAt = null,
        int? deviceEpoch = null,
        string? guestProducerVersion = null,
        bool guestCapabilityDeviceEpoch = false,
        bool guestCapabilityStructuredDecision = false,
        bool capabilityPlannedDisconnectV1 = true,
        long guestUniqueId = 0,
        int reconnectGeneration = 0,
        string reconnectReason = "connect",
        ScreenInfo? initialScreenInfo = null)
    {
        return _pipeline.ConnectAsync(
            host,
            port,
            sessionToken,
            pcSessionId,
            leaseId,
            leaseExpiresAt,
            deviceEpoch,
            guestProducerVersion,
            guestCapabilityDeviceEpoch,
            guestCapabilityStructuredDecision,
            capabilityPlannedDisconnectV1,
            guestUniqueId,
            reconnectGeneration,
            reconnectReason,
            initialScreenInfo);
    }

    /// <summary>
    /// Captures input on the host's current window handle. The overload below lets the caller pick
    /// another window.
    /// </summary>
    public void SetupInputCapture()
    {
        _pipeline.SetupInputCapture(_host.WindowHandle);
    }

    public void SetupInputCapture(nint windowHandle)
    {
        _pipeline.SetupInputCapture(windowHandle);
    }

    public void SetVideoProtocol(int videoProtocol)
    {
        _pipeline.SetVideoProtocol(videoProtocol);
    }

    public void SetCursorStreamingEnabled(bool enabled)
    {
        _pipeline.SetCursorStreamingEnabled(enabled);
    }

    public void SetHardwareAcceleration(bool enabled)
    {
        _pipeline.SetHardwareAcceleration(enabled);
    }

    public void SetAudioEnabled(bool enabled) => _pipeline.SetAudioEnabled(enabled);

    public void SetDisconnectReason(string reason)
    {
        _pipeline.SetDisconnectReason(reason);
    }

    public void Disconnect()
    {
        _pipeline.Disconnect();
    }

    public void ForceTransportReconnect(string reason)
    {
        _pipeline.ForceTransportReconnect(reason);
    }

    public void NotifyGraphicsDeviceLossDetected(string reason)
    {
        _pipeline.NotifyGraphicsDeviceLossDetected(reason);
    }

    public void NotifyGraphicsDeviceRecoveryCompleted(string reason)
    {
        _pipeline.NotifyGraphicsDeviceRecoveryCompleted(reason);
    }

    /// <summary>
    /// Rebuilds against whatever device the host exposes at the moment of the call.
    /// </summary>
    public bool RecoverAfterGraphicsDeviceLoss(int width, int height, string reason)
    {
        return _pipeline.RecoverAfterGraphicsDeviceLoss(_host.Device, width, height, reason);
    }

    public bool RecoverAfterGraphicsDeviceLoss(
        ID3D11Device? device,
        int width,
        int height,
        string reason)
    {
        return _pipeline.RecoverAfterGraphicsDeviceLoss(device, width, height, reason);
    }

    public void ServicePendingNvdecZeroCopyRearm()
    {
        _pipeline.ServicePendingNvdecZeroCopyRearm();
    }

    public void NotifyWindowInteractionStateChanged(
        string reason,
        bool? minimized = null,
        bool? resizeLoopActive = null,
        TimeSpan? settleWindow = null)
    {
        _pipeline.NotifyWindowInteractionStateChanged(
            reason,
            minimized,
            resizeLoopActive,
            settleWindow);
    }

    public bool TryBeginZeroCopyResizeSuspend(string reason)
    {
        return _pipeline.TryBeginZeroCopyResizeSuspend(reason);
    }

    public void EndZeroCopyResizeSuspend(string reason)
    {
        _pipeline.EndZeroCopyResizeSuspend(reason);
    }

    public ValueTask SendGenerationReadyAsync()
    {
        return _pipeline.SendGenerationReadyAsync();
    }

    /// <summary>
    /// Passes no limits, so the pipeline's own default packet count and time budget apply, which
    /// need not match the 3 and 5 defaults of the overload below.
    /// </summary>
    public (double dequeueMs, double decodeMs) PumpRenderThreadDecodeOnly()
    {
        return _pipeline.PumpVideoDecodeOnRenderThread();
    }

    public (double dequeueMs, double decodeMs) PumpVideoDecodeOnRenderThread(
        int maxPackets = 3,
        double maxBudgetMs = 5)
    {
        return _pipeline.PumpVideoDecodeOnRenderThread(maxPackets, maxBudgetMs);
    }

    /// <summary>
    /// Passes this runtime to the surface, so the surface can query the runtime's state while
    /// drawing.
    /// </summary>
    public void RenderRemoteSurface(ClientRemoteSurfaceRenderOptions options)
    {
        _renderSurface.RenderRemoteSurface(this, options);
    }

    public Task SwitchVideoTransport(int videoProtocol)
    {
        return _pipeline.SwitchVideoTransport(videoProtocol);
    }

    public void OnClientResolutionChanged(int width, int height)
    {
        _pipeline.OnClientResolutionChanged(width, height);
    }

    public ValueTask SendPacketAsync(PacketType type, ReadOnlyMemory<byte> payload)
    {
        return _pipeline.SendPacketAsync(type, payload);
    }

    public Task<bool> RequestScheduledDisconnectAsync(int minutes)
    {
        return _pipeline.RequestScheduledDisconnectAsync(minutes);
    }

    public Task<bool> CancelScheduledDisconnectAsync()
    {
        return _pipeline.CancelScheduledDisconnectAsync();
    }

    public Task RequestIdrFrameAsync()
    {
        return _pipeline.RequestIdrFrameAsync();
    }

    public void NotifyFramePresented()
    {
        _pipeline.NotifyFramePresented();
    }

    public void ReportRenderMetrics(double renderQueueLatencyMs, double videoComposeLatencyMs)
    {
        _pipeline.ReportRenderMetrics(renderQueueLatencyMs, videoComposeLatencyMs);
    }

    public void ReportSceneStageMetrics(
        double sceneStateLatencyMs,
        double sceneVideoLatencyMs,
        double sceneInputLatencyMs,
        double sceneUiLatencyMs,
        double uiPrepLatencyMs)
    {
        _pipeline.ReportSceneStageMetrics(
            sceneStateLatencyMs,
            sceneVideoLatencyMs,
            sceneInputLatencyMs,
            sceneUiLatencyMs,
            uiPrepLatencyMs);
    }

    public void ReportVideoStageMetrics(
        double videoPumpLatencyMs,
        double videoPumpDequeueLatencyMs,
        double videoPumpDecodeLatencyMs,
        double videoDrainLatencyMs,
        double videoPickupLatencyMs,
        double videoMutexLatencyMs,
        double videoRecreateLatencyMs,
        double videoEnsureLatencyMs,
        double videoCopyLatencyMs,
        double videoConvertLatencyMs,
        double videoFinalizeLatencyMs)
    {
        _pipeline.ReportVideoStageMetrics(
            videoPumpLatencyMs,
            videoPumpDequeueLatencyMs,
            videoPumpDecodeLatencyMs,
            videoDrainLatencyMs,
            videoPickupLatencyMs,
            videoMutexLatencyMs,
            videoRecreateLatencyMs,
            videoEnsureLatencyMs,
            videoCopyLatencyMs,
            videoConvertLatencyMs,
            videoFinalizeLatencyMs);
    }

    public void ReportRenderLoopMetrics(
        double sceneCpuLatencyMs,
        double imguiDrawLatencyMs,
        double presentLatencyMs)
    {
        _pipeline.ReportRenderLoopMetrics(
            sceneCpuLatencyMs,
            imguiDrawLatencyMs,
            presentLatencyMs);
    }

    public bool ShouldEscalateFrameStallToControlReconnect()
    {
        return _pipeline.ShouldEscalateFrameStallToControlReconnect();
    }

    public void SendMouseInput(MouseInputPacket packet)
    {
        _pipeline.SendMouseInput(packet);
    }

    public void SendKeyboardInput(KeyboardInputPacket packet)
    {
        _pipeline.SendKeyboardInput(packet);
    }

    /// <summary>
    /// Any previous hook is stopped and disposed first, so calling this twice leaves one hook. Each
    /// intercepted key is dropped when the canSendInput callback returns false. Otherwise it is
    /// sent with key-up equal to !isKeyDown and written to the console. The target window is set
    /// before Start, so the hook has its window from the moment it begins running.
    /// </summary>
    public void StartSystemKeyboardInterceptor(Func<bool>? canSendInput = null)
    {
        StopSystemKeyboardInterceptor();
        _keyboardHook = new KeyboardHook((vkCode, isKeyDown) =>
        {
            if (canSendInput != null && !canSendInput())
                return;
            SendKeyboardInput(vkCode, isKeyUp: !isKeyDown);
            Console.WriteLine($"[HOOK] System key: VK=0x{vkCode:X2} ({vkCode}) {(isKeyDown ? "DOWN" : "UP")}");
        });
        _keyboardHook.SetTargetWindow(_host.WindowHandle);
        _keyboardHook.Start();
    }

    /// <summary>
    /// Returns early when no hook is running, so repeated calls are harmless. Stop runs before
    /// Dispose, and the field is cleared so a later start builds a fresh hook.
    /// </summary>
    public void StopSystemKeyboardInterceptor()
    {
        if (_keyboardHook is null)
            return;

        _keyboardHook.Stop();
        _keyboardHook.Dispose();
        _keyboardHook = null;
    }

    public void SetSystemKeyboardInterceptorEnabled(bool enabled)
    {
        // Does nothing when no hook is running; the flag is not remembered for a hook created
        // later.
        _keyboardHook?.SetEnabled(enabled);
    }

    /// <summary>
    /// The wheel delta travels in the packet's Data field. Coordinates and flags are copied exactly
    /// as the caller built them.
    /// </summary>
    public void HandleMouseInput(RemotePointerInput input)
    {
        SendMouseInput(new MouseInputPacket
        {
            X = input.X,
            Y = input.Y,
            Flags = input.Flags,
            Data = input.WheelDelta
        });
    }

    public bool HasFpsCursorClientPosition => _hasFpsCursorClientPosition;

    public (int X, int Y) FpsCursorClientPosition => (_fpsCursorClientX, _fpsCursorClientY);

    /// <summary>
    /// Stores the anchor for the next FPS delta. CreateFpsDeltaPointerInput calls this itself after
    /// computing each delta.
    /// </summary>
    public void SetFpsCursorClientPosition(int clientX, int clientY)
    {
        _fpsCursorClientX = clientX;
        _fpsCursorClientY = clientY;
        _hasFpsCursorClientPosition = true;
    }

    /// <summary>
    /// After a reset, the first delta computed is (0, 0), because there is no earlier position to
    /// subtract.
    /// </summary>
    public void ResetFpsCursorClientPosition()
    {
        _fpsCursorClientX = 0;
        _fpsCursorClientY = 0;
        _hasFpsCursorClientPosition = false;
    }

    /// <summary>
    /// The viewport converts the client point into remote coordinates, and the Absolute flag is
    /// always added to the caller's flags.
    /// </summary>
    public RemotePointerInput CreateAbsolutePointerInput(
        RemoteViewportState viewport,
        int clientX,
        int clientY,
        MouseEventFlags flags = MouseEventFlags.Move,
        int wheelDelta = 0)
    {
        var (remoteX, remoteY) = viewport.MapClientPointToRemote(clientX, clientY);
        return new RemotePointerInput(
            remoteX,
            remoteY,
            flags | MouseEventFlags.Absolute,
            wheelDelta);
    }

    /// <summary>
    /// Subtracts the stored client position from the current one, stores the current position as
    /// the new anchor, then lets the viewport scale the delta. For example, a stored (100, 200) and
    /// a current (110, 195) give a client delta of (10, -5) before mapping. The flags always gain
    /// Move and always lose Absolute, so the packet is read as relative motion.
    /// </summary>
    public RemotePointerInput CreateFpsDeltaPointerInput(
        RemoteViewportState viewport,
        int currentClientX,
        int currentClientY,
        MouseEventFlags flags = MouseEventFlags.Move,
        int wheelDelta = 0)
    {
        var clientDeltaX = _hasFpsCursorClientPosition ? currentClientX - _fpsCursorClientX : 0;
        var clientDeltaY = _hasFpsCursorClientPosition ? currentClientY - _fpsCursorClientY : 0;
        SetFpsCursorClientPosition(currentClientX, currentClientY);
        var (remoteDeltaX, remoteDeltaY) = viewport.MapClientDeltaToRemote(clientDeltaX, clientDeltaY);

        return new RemotePointerInput(
            remoteDeltaX,
            remoteDeltaY,
            (flags | MouseEventFlags.Move) & ~MouseEventFlags.Absolute,
            wheelDelta);
    }

    /// <summary>
    /// Reports buttons or wheel with zero movement. Absolute is cleared so the zero coordinates are
    /// not read as the top-left corner, and Move is not added.
    /// </summary>
    public RemotePointerInput CreateFpsButtonPointerInput(MouseEventFlags buttonFlags, int wheelDelta = 0)
    {
        return new RemotePointerInput(0, 0, buttonFlags & ~MouseEventFlags.Absolute, wheelDelta);
    }

    public void HandleKeyboardInput(RemoteKeyboardInput input)
    {
        SendKeyboardInput(new KeyboardInputPacket
        {
            VirtualKey = input.VirtualKey,
            ScanCode = input.ScanCode,
            Flags = input.Flags
        });
    }

    /// <summary>
    /// Builds a packet from only a virtual key, with scan code 0. The key is cast to ushort, so
    /// values above 0xFFFF wrap. For example, 0x25 released gives KeyUp | ExtendedKey, while an
    /// ordinary letter key pressed gives None.
    /// </summary>
    public void SendKeyboardInput(int virtualKey, bool isKeyUp)
    {
        var flags = KeyEventFlags.None;
        if (isKeyUp)
            flags |= KeyEventFlags.KeyUp;
        if (IsExtendedKey((ushort)virtualKey))
            flags |= KeyEventFlags.ExtendedKey;

        SendKeyboardInput(new KeyboardInputPacket
        {
            VirtualKey = (ushort)virtualKey,
            ScanCode = 0,
            Flags = flags
        });
    }

    /// <summary>
    /// The destination is stored on the pipeline before the request is sent, so it is already set
    /// when the request goes out. The same path is also carried inside the serialized packet.
    /// </summary>
    public async Task RequestClipboardAsync(string destinationPath)
    {
        var packet = new RequestClipboardPacket { DestinationPath = destinationPath };
        _pipeline.ClipboardPasteDestination = destinationPath;
        await SendPacketAsync(PacketType.RequestClipboard, packet.Serialize()).ConfigureAwait(false);
    }

    /// <summary>
    /// Keys in this list are sent with the extended-key flag; every other code is sent without it.
    /// The comparison uses the truncated ushort value from the caller.
    /// </summary>
    private static bool IsExtendedKey(ushort vk) => vk
        is 0x21 // PageUp
        or 0x22 // PageDown
        or 0x23 // End
        or 0x24 // Home
        or 0x25 // Left
        or 0x26 // Up
        or 0x27 // Right
        or 0x28 // Down
        or 0x2D // Insert
        or 0x2E // Delete
        or 0xA3 // RControl
        or 0xA5 // RAlt
        or 0x5B // LWin
        or 0x5C // RWin
        or 0x5D // Context Menu
        or 0x6F; // Numpad Divide

    /// <summary>
    /// The keyboard hook is stopped first so no more key packets are sent during teardown. The
    /// frame handler is removed before the surface is disposed, so the pipeline cannot publish into
    /// a disposed surface. The pipeline is disposed last.
    /// </summary>
    public void Dispose()
    {
        StopSystemKeyboardInterceptor();
        _pipeline.OnFrameReady -= OnPipelineFrameReady;
        _renderSurface.Dispose();
        _pipeline.Dispose();
    }

    /// <summary>
    /// The host is signalled only when the surface reports that it accepted the frame. A frame it
    /// rejects does not wake the host.
    /// </summary>
    private void OnPipelineFrameReady(DecodedVideoFrame frame)
    {
        if (_renderSurface.PublishFrame(frame))
            _host.SignalFrameReady();
    }
}
