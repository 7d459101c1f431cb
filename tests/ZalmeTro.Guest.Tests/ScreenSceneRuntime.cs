using System.Reflection;
using Vortice.Direct3D11;
using ZalmeTro.Guest.Audio;
using ZalmeTro.Guest.FileTransfer;
using ZalmeTro.Guest.Rendering;
using ZalmeTro.Guest.Runtime;
using ZalmeTro.Network.Protocol;
using ZalmeTro.Shared.Gateway;

namespace ZalmeTro.Guest.Tests;

/// <summary>
/// ClientRemoteRuntime built and wired as ScreenScene does it: its constructor (ScreenScene.EnterAndRender.cs:
/// "h264", graphics acceleration on, cursor streaming on, video protocol 0), then InitializeAndConnectAsync
/// (ScreenScene.Connect.cs: the file-transfer session that follows the control connection, Initialize, ConnectAsync with
/// the scene's arguments: the gateway's connect info, as the lobby hands it on). Replaced, because they need Windows: the
/// window host (no window, no Direct3D device), the decoder Initialize builds (Direct3D/NVDEC/FFmpeg: a RecordingDecoder),
/// the AudioPlayer's WinMM output (its Initialize fails at opening it, after making the Opus decoder and the buffer: the
/// player is kept, as on Windows), and SetupInputCapture / the system keyboard interceptor (WinForms clipboard polling, a
/// Win32 keyboard hook).
/// </summary>
internal sealed class ScreenSceneRuntime : IDisposable
{
    private readonly GatewayClient _gateway = new();

    public ScreenSceneRuntime()
    {
        Runtime = new ClientRemoteRuntime(new WindowlessHost(), "h264", useGpuPipe: true);
        Runtime.SetCursorStreamingEnabled(true);
        Runtime.SetVideoProtocol(0);

        FileTransfer = Runtime.CreateFileTransferSession();
        Runtime.OnControlConnectionChanged += FileTransfer.SetControlConnection;

        // What Initialize() does, minus building the GPU/FFmpeg decoder: set the decoder and the audio player, start the decoder thread.
        var pipeline = typeof(ClientRemoteRuntime).GetField("_pipeline", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(Runtime);
        typeof(RenderingPipeline).GetField("_decoder", BindingFlags.NonPublic | BindingFlags.Instance)!.SetValue(pipeline, Decoder);
        Audio.Initialize();
        typeof(RenderingPipeline).GetField("_audioPlayer", BindingFlags.NonPublic | BindingFlags.Instance)!.SetValue(pipeline, Audio);
        typeof(RenderingPipeline).GetMethod("RefreshDecoderExecutionMode", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(pipeline, null);
    }

    public ClientRemoteRuntime Runtime { get; }

    /// <summary>ScreenScene's fileTransferSession.</summary>
    public IClientFileTransferSession FileTransfer { get; }

    public RecordingDecoder Decoder { get; } = new();

    public AudioPlayer Audio { get; } = new();

    /// <summary>The pcSessionId of the gateway's connect.</summary>
    public int PcSessionId { get; private set; }

    /// <summary>ConnectAsync as ScreenScene calls it with the connect info of the gateway's connect to PC-01 for guest1, who
    /// has <paramref name="minutes"/> paid minutes (LobbyScene's tryConnectLogin; no producer version); a given
    /// <paramref name="sessionToken"/> in place of the one the gateway issued.</summary>
    public async Task<bool> ConnectAsync(HostFixture host, ScreenInfo? screen = null, int minutes = 60, string? sessionToken = null)
    {
        host.Store.SetMinutes("guest1", minutes);
        // PC-01 is free once the previous test's guest has left it (the host or the gateway ended its session).
        SpinWait.SpinUntil(() => !host.Store.InUse(7001), HostFixture.Timeout);
        var registered = HostFixture.Expect<long>();
        var connectInfo = HostFixture.Expect<ConnectInfo>();
        _gateway.OnUniqueIdReceived += id => registered.TrySetResult(id);
        _gateway.OnConnectInfo += info => connectInfo.TrySetResult(info);
        _gateway.OnError += error => connectInfo.TrySetException(new InvalidOperationException(error));
        Assert.True(await _gateway.ConnectAsync("127.0.0.1", host.Gateway.Port));
        _gateway.RegisterDevice(new DeviceInfo { DeviceId = "screen-scene", LoginId = "guest1", InsideIp = "127.0.0.1", Mac = string.Empty, Version = string.Empty });
        var guestUniqueId = await registered.Task.WaitAsync(HostFixture.Timeout);
        _gateway.RequestConnectWithAuth(7001, host.SignInToken);
        var info = await connectInfo.Task.WaitAsync(HostFixture.Timeout);
        PcSessionId = info.SessionId;
        return await Runtime.ConnectAsync(info.Ip, info.Port, sessionToken ?? info.Token, info.SessionId, info.LeaseId, info.LeaseExpiresAt, info.DeviceEpoch,
            null, false, false, true, guestUniqueId, 0, "connect", screen);
    }

    public void Dispose()
    {
        ((IDisposable)FileTransfer).Dispose();
        Runtime.Dispose();
        _gateway.Dispose();
    }

    /// <summary>ImGuiApp without its Win32 window and Direct3D device.</summary>
    private sealed class WindowlessHost : IClientImGuiD3DHost
    {
        public IntPtr WindowHandle => IntPtr.Zero;
        public ID3D11Device Device => null!;
        public ID3D11DeviceContext Context => null!;
        public ID3D11RenderTargetView RenderTargetView => null!;
        public object RenderDeviceLock { get; } = new();
        public bool CanRenderFrameOutput => false;
        public bool IsFullscreen => false;

        public void RequestRender()
        {
        }

        public void SignalFrameReady()
        {
        }

        public void SetCurrentCursor(IntPtr hCursor)
        {
        }

        public void ClearCurrentCursorOverride()
        {
        }

        public void SetRemoteCursorOverlayEnabled(bool enabled)
        {
        }

        public bool TryRecoverGraphicsDevice(string reason) => false;
    }
}
