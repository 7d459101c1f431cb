using System.Reflection;
using ZalmeTro.Guest.Rendering;
using ZalmeTro.Network.Protocol;

namespace ZalmeTro.Guest.Tests;

/// <summary>
/// RenderingPipeline (003) against the host-agent stand-in: connect, auth, channels, frames, input, session notices.
/// The pipeline runs for real from ConnectAsync down; only the decoder behind it is a recorder, because Initialize()
/// builds a Direct3D/NVDEC/FFmpeg decoder that Linux doesn't have.
/// </summary>
[Collection("host")]
public class StreamingPipelineTests
{
    private static readonly TimeSpan Timeout = HostFixture.Timeout;
    private readonly HostFixture _host;

    public StreamingPipelineTests(HostFixture host) => _host = host;

    private static RenderingPipeline NewPipeline(RecordingDecoder decoder)
    {
        // What Initialize() does, minus building the GPU/FFmpeg decoder: set the decoder and start the decoder thread.
        var pipeline = new RenderingPipeline("h264", useGpuPipe: false);
        typeof(RenderingPipeline).GetField("_decoder", BindingFlags.NonPublic | BindingFlags.Instance)!.SetValue(pipeline, decoder);
        typeof(RenderingPipeline).GetMethod("RefreshDecoderExecutionMode", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(pipeline, null);
        return pipeline;
    }

    private Task<bool> ConnectAsync(RenderingPipeline pipeline, string sessionToken, ScreenInfo? screen = null) =>
        pipeline.ConnectAsync("127.0.0.1", _host.Host.Port, sessionToken, pcSessionId: 501, guestUniqueId: 1_000_001, initialScreenInfo: screen);

    [Fact]
    public async Task ConnectingGetsServerInfoTimeSyncAndFramesInOrderIntoTheDecoder()
    {
        var decoder = new RecordingDecoder();
        using var pipeline = NewPipeline(decoder);
        var serverInfo = HostFixture.Expect<ServerInfo>();
        pipeline.OnServerInfoReceived += info => serverInfo.TrySetResult(info);

        Assert.True(await ConnectAsync(pipeline, _host.SessionToken, new ScreenInfo { _pic_width = 1280, _pic_height = 720, _cursor = 1, _sound = 1 }));

        var info = await serverInfo.Task.WaitAsync(Timeout);
        Assert.Equal((1280, 720, 1920, 1080, "H264"), (info.Width, info.Height, info.ActualScreenWidth, info.ActualScreenHeight, info.Codec));

        var frames = await decoder.TakeAsync(4);
        // The envelope is gone: the decoder gets Annex-B, the first access unit an IDR with SPS/PPS, then P slices.
        Assert.Equal(new byte[] { 0, 0, 0, 1, 0x67 }, frames[0].Data[..5]);
        Assert.All(frames.Skip(1), f => Assert.Equal(new byte[] { 0, 0, 0, 1, 0x41 }, f.Data[..5]));

        // The host's clock runs 1.5 s ahead (host.json clockOffsetMs); TimeSync learnt it, and capture times come in host time.
        var offset = TimeSync.GetServerTimeOffsetMs();
        Assert.InRange(offset, 1000, 2000);
        var hostNowUs = TimeSync.ClientToServerTime(TimeSync.GetCurrentUnixMs()) * 1000;
        Assert.All(frames, f => Assert.InRange(f.CaptureUnixUs, hostNowUs - 5_000_000, hostNowUs + 100_000));
        Assert.Equal(frames.Select(f => f.CaptureUnixUs).Order(), frames.Select(f => f.CaptureUnixUs));
    }

    [Fact]
    public async Task MouseAndKeyboardGoOverTheInputChannelAndTheRemoteCursorFollows()
    {
        using var pipeline = NewPipeline(new RecordingDecoder());
        var cursor = HostFixture.Expect<CursorPositionPacket>();
        pipeline.OnCursorPositionReceived += position => cursor.TrySetResult(position);
        Assert.True(await ConnectAsync(pipeline, _host.SessionToken));
        var before = _host.Host.Input.Count;

        pipeline.SendMouseInput(new MouseInputPacket { Flags = MouseEventFlags.Move | MouseEventFlags.Absolute, X = 32768, Y = 16384 });
        pipeline.SendKeyboardInput(new KeyboardInputPacket { VirtualKey = 0x41, ScanCode = 0x1E });
        pipeline.SendKeyboardInput(new KeyboardInputPacket { VirtualKey = 0x41, ScanCode = 0x1E, Flags = KeyEventFlags.KeyUp });
        await _host.WaitForHostAsync(() => _host.Host.Input.Count >= before + 3);

        var received = _host.Host.Input.Skip(before).ToArray();
        Assert.All(received, e => Assert.Equal("input", e.Transport));
        Assert.Equal((MouseEventFlags.Move | MouseEventFlags.Absolute, 32768, 16384), (received[0].Mouse!.Value.Flags, received[0].Mouse!.Value.X, received[0].Mouse!.Value.Y));
        Assert.Equal(new[] { (0x41, KeyEventFlags.None), (0x41, KeyEventFlags.KeyUp) },
            received[1..].Select(e => ((int)e.Keyboard!.Value.VirtualKey, e.Keyboard.Value.Flags)));

        // Half way across, a quarter down the host's 1920x1080 screen.
        var position = await cursor.Task.WaitAsync(Timeout);
        Assert.Equal((960, 270, true), (position.X, position.Y, position.Visible));
    }

    [Fact]
    public async Task RemainingTimeAndPlannedDisconnectAcksReachTheHandlers()
    {
        using var pipeline = NewPipeline(new RecordingDecoder());
        var status = HostFixture.Expect<(int RemainingMinutes, bool ShouldDisconnect, bool NonBillable)>();
        pipeline.OnSessionRuntimeStatusReceived += (minutes, expired, nonBillable) => status.TrySetResult((minutes, expired, nonBillable));
        (bool Supported, DateTime? At, string State, bool Terminating) state = default;
        pipeline.OnPlannedDisconnectStateChanged += (supported, at, name, terminating) => state = (supported, at, name, terminating);
        Assert.True(await ConnectAsync(pipeline, _host.SessionToken));

        Assert.Equal((120, false, false), await status.Task.WaitAsync(Timeout));
        Assert.True(pipeline.HostSupportsPlannedDisconnect);

        var requested = DateTime.UtcNow;
        Assert.True(await pipeline.RequestScheduledDisconnectAsync(30));
        Assert.Equal((true, "pending", false), (state.Supported, state.State, state.Terminating));
        Assert.InRange(state.At!.Value, requested.AddMinutes(30).AddSeconds(-2), DateTime.UtcNow.AddMinutes(30));

        Assert.True(await pipeline.CancelScheduledDisconnectAsync());
        Assert.Equal((null, "cancelled"), (state.At, state.State));
        Assert.False(await pipeline.CancelScheduledDisconnectAsync());
    }

    [Fact]
    public async Task AWrongSessionTokenIsRejectedWithTheHostsReason()
    {
        using var pipeline = NewPipeline(new RecordingDecoder());
        var errors = new List<string>();
        var rejectionShown = HostFixture.Expect<string>();
        var disconnected = HostFixture.Expect<bool>();
        pipeline.OnError += error =>
        {
            lock (errors) errors.Add(error);
            if (error.StartsWith("연결 거부", StringComparison.Ordinal)) rejectionShown.TrySetResult(error);
        };
        pipeline.OnDisconnected += () => disconnected.TrySetResult(true);

        Assert.False(await ConnectAsync(pipeline, "not-the-session-token"));

        lock (errors) Assert.Contains("Connection rejected: Reject", errors);
        Assert.Equal("연결 거부: The session token is not valid for this PC.", await rejectionShown.Task.WaitAsync(Timeout));
        await disconnected.Task.WaitAsync(Timeout);
    }

    [Fact]
    public async Task TheHostGoingAwayMidSessionIsNoticed()
    {
        using var pipeline = NewPipeline(new RecordingDecoder());
        var disconnected = HostFixture.Expect<bool>();
        pipeline.OnDisconnected += () => disconnected.TrySetResult(true);
        Assert.True(await ConnectAsync(pipeline, _host.SessionToken));

        Assert.True(_host.Host.DropGuests() > 0);

        await disconnected.Task.WaitAsync(Timeout);
        Assert.False(pipeline.IsConnected);
    }
}
