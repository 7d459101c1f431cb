using ZalmeTro.Guest.Rendering;
using ZalmeTro.Network.Protocol;

namespace ZalmeTro.Guest.Tests;

/// <summary>
/// The remote session through ClientRemoteRuntime as ScreenScene builds and wires it (ScreenSceneRuntime: the decoder is a
/// recorder, the audio player has no WinMM output) against the host-agent stand-in: connect, auth, channels, frames,
/// input, cursor, audio, session time and planned disconnect. What ScreenScene does with the runtime's events (its
/// UpdateSessionStatus, ApplyPlannedDisconnectState, OnRemoteConnectionClosed) can't run here: the scene's connect
/// (InitializeAndConnectAsync) installs a Win32 keyboard hook and builds the Direct3D/FFmpeg decoder, and its handlers act on
/// its private state and the ImGuiApp main-thread queue; the tests stop at the events and state they read.
/// </summary>
[Collection("host")]
public class StreamingPipelineTests
{
    private static readonly TimeSpan Timeout = HostFixture.Timeout;
    private readonly HostFixture _host;

    public StreamingPipelineTests(HostFixture host) => _host = host;

    [Fact]
    public async Task ConnectingGetsServerInfoTimeSyncAndFramesInOrderIntoTheDecoder()
    {
        using var scene = new ScreenSceneRuntime();
        var serverInfo = HostFixture.Expect<ServerInfo>();
        scene.Runtime.OnServerInfoReceived += info => serverInfo.TrySetResult(info);
        var perSecond = HostFixture.Expect<RenderingStats>();
        var totals = HostFixture.Expect<DetailedStats>();
        scene.Runtime.OnStatsUpdated += stats => { if (stats.TotalPackets > 0) perSecond.TrySetResult(stats); };
        scene.Runtime.OnDetailedStats += stats => { if (stats.PacketsReceived >= 4) totals.TrySetResult(stats); };

        Assert.True(await scene.ConnectAsync(_host, new ScreenInfo { _pic_width = 1280, _pic_height = 720, _cursor = 1, _sound = 1 }));

        var info = await serverInfo.Task.WaitAsync(Timeout);
        Assert.Equal((1280, 720, 1920, 1080, "H264"), (info.Width, info.Height, info.ActualScreenWidth, info.ActualScreenHeight, info.Codec));

        var frames = await scene.Decoder.TakeAsync(4);
        // The envelope is gone: the decoder gets Annex-B, the first access unit an IDR with SPS/PPS, then P slices.
        Assert.Equal(new byte[] { 0, 0, 0, 1, 0x67 }, frames[0].Data[..5]);
        Assert.All(frames.Skip(1), f => Assert.Equal(new byte[] { 0, 0, 0, 1, 0x41 }, f.Data[..5]));

        // The host's clock runs 1.5 s ahead (host.json clockOffsetMs); TimeSync learnt it, and capture times come in host time.
        var offset = TimeSync.GetServerTimeOffsetMs();
        Assert.InRange(offset, 1000, 2000);
        var hostNowUs = TimeSync.ClientToServerTime(TimeSync.GetCurrentUnixMs()) * 1000;
        Assert.All(frames, f => Assert.InRange(f.CaptureUnixUs, hostNowUs - 5_000_000, hostNowUs + 100_000));
        Assert.Equal(frames.Select(f => f.CaptureUnixUs).Order(), frames.Select(f => f.CaptureUnixUs));

        // The stats count the bytes of the frames the host sent, envelopes included: in all, those of every frame the
        // decoder got up to then; per second, as bits.
        var total = await totals.Task.WaitAsync(Timeout);
        var counted = frames.Concat(await scene.Decoder.TakeAsync(total.PacketsReceived - frames.Count)).Take(total.PacketsReceived);
        Assert.Equal(counted.Sum(f => (long)VideoFrameEnvelope.HeaderSize + f.Data.Length), total.TotalBytesReceived);
        var second = await perSecond.Task.WaitAsync(Timeout);
        Assert.Equal(8 * second.TotalBytes * second.ReceiveFps / second.TotalPackets, second.Bitrate, 1.0);
    }

    [Fact]
    public async Task MouseAndKeyboardGoOverTheInputChannelAndTheRemoteCursorFollows()
    {
        using var scene = new ScreenSceneRuntime();
        var cursor = HostFixture.Expect<CursorPositionPacket>();
        scene.Runtime.OnCursorPositionReceived += position => cursor.TrySetResult(position);
        Assert.True(await scene.ConnectAsync(_host));
        var before = _host.Host.Input.Count;

        // As ScreenScene's SendMouseMove and SendKey send them: an absolute move, then the Left arrow down and up.
        scene.Runtime.SendMouseInput(new MouseInputPacket { Flags = MouseEventFlags.Move | MouseEventFlags.Absolute, X = 32768, Y = 16384 });
        scene.Runtime.SendKeyboardInput(0x25, isKeyUp: false);
        scene.Runtime.SendKeyboardInput(0x25, isKeyUp: true);
        await _host.WaitForHostAsync(() => _host.Host.Input.Count >= before + 3);

        var received = _host.Host.Input.Skip(before).ToArray();
        Assert.All(received, e => Assert.Equal("input", e.Transport));
        Assert.Equal((MouseEventFlags.Move | MouseEventFlags.Absolute, 32768, 16384), (received[0].Mouse!.Value.Flags, received[0].Mouse!.Value.X, received[0].Mouse!.Value.Y));
        // The arrow keys are extended keys.
        Assert.Equal(new[] { (0x25, KeyEventFlags.ExtendedKey), (0x25, KeyEventFlags.ExtendedKey | KeyEventFlags.KeyUp) },
            received[1..].Select(e => ((int)e.Keyboard!.Value.VirtualKey, e.Keyboard.Value.Flags)));

        // Half way across, a quarter down the host's 1920x1080 screen.
        var position = await cursor.Task.WaitAsync(Timeout);
        Assert.Equal((960, 270, true), (position.X, position.Y, position.Visible));
    }

    [Fact]
    public async Task OpusAudioFromTheHostIsDecodedByTheAudioPlayer()
    {
        using var scene = new ScreenSceneRuntime();
        Assert.True(await scene.ConnectAsync(_host));

        // 20 ms packets decoded into PCM (the buffer holds at most 200 ms).
        Assert.True(SpinWait.SpinUntil(() => scene.Audio.GetBufferedDuration() >= TimeSpan.FromMilliseconds(100), Timeout));
    }

    [Fact]
    public async Task RemainingTimeAndPlannedDisconnectAcksReachTheHandlers()
    {
        using var scene = new ScreenSceneRuntime();
        var status = HostFixture.Expect<(int RemainingMinutes, bool ShouldDisconnect, bool NonBillable)>();
        scene.Runtime.OnSessionRuntimeStatusReceived += (minutes, expired, nonBillable) => status.TrySetResult((minutes, expired, nonBillable));
        (bool Supported, DateTime? At, string State, bool Terminating) state = default;
        scene.Runtime.OnPlannedDisconnectStateChanged += (supported, at, name, terminating) => state = (supported, at, name, terminating);
        Assert.True(await scene.ConnectAsync(_host, minutes: 90));

        Assert.Equal((90, false, false), await status.Task.WaitAsync(Timeout));
        Assert.True(scene.Runtime.HostSupportsPlannedDisconnect);

        var requested = DateTime.UtcNow;
        Assert.True(await scene.Runtime.RequestScheduledDisconnectAsync(30));
        Assert.Equal((true, "pending", false), (state.Supported, state.State, state.Terminating));
        Assert.InRange(state.At!.Value, requested.AddMinutes(30).AddSeconds(-2), DateTime.UtcNow.AddMinutes(30));

        Assert.True(await scene.Runtime.CancelScheduledDisconnectAsync());
        Assert.Equal((null, "cancelled"), (state.At, state.State));
        Assert.False(await scene.Runtime.CancelScheduledDisconnectAsync());
    }

    [Fact]
    public async Task WhenTheSessionsTimeRunsOutTheExpiryIsReportedAndTheHostEndsTheSession()
    {
        using var scene = new ScreenSceneRuntime();
        var expired = HostFixture.Expect<int>();
        var disconnected = HostFixture.Expect<bool>();
        // ScreenScene.UpdateSessionStatus: shouldDisconnect (or no minutes left) shows the time-up notice, and waits for the host.
        scene.Runtime.OnSessionRuntimeStatusReceived += (minutes, shouldDisconnect, _) => { if (shouldDisconnect) expired.TrySetResult(minutes); };
        scene.Runtime.OnDisconnected += () => disconnected.TrySetResult(expired.Task.IsCompleted);
        Assert.True(await scene.ConnectAsync(_host, minutes: 1));

        _host.Host.PassTime(TimeSpan.FromMinutes(1));

        Assert.Equal(0, await expired.Task.WaitAsync(Timeout));
        Assert.True(await disconnected.Task.WaitAsync(Timeout));   // after the expiry
        Assert.False(scene.Runtime.IsConnected);
    }

    [Fact]
    public async Task AScheduledDisconnectFiringEndsTheSessionWithTheScheduledReason()
    {
        using var scene = new ScreenSceneRuntime();
        var fired = HostFixture.Expect<bool>();
        var disconnected = HostFixture.Expect<bool>();
        // ScreenScene.ApplyPlannedDisconnectState: "fired" and terminating -> DisconnectAndHide("scheduled").
        scene.Runtime.OnPlannedDisconnectStateChanged += (supported, at, name, terminating) => { if (name == "fired") fired.TrySetResult(supported && terminating); };
        scene.Runtime.OnDisconnected += () => disconnected.TrySetResult(true);
        Assert.True(await scene.ConnectAsync(_host));
        Assert.True(await scene.Runtime.RequestScheduledDisconnectAsync(1));

        _host.Host.PassTime(TimeSpan.FromMinutes(1));

        Assert.True(await fired.Task.WaitAsync(Timeout));
        await disconnected.Task.WaitAsync(Timeout);
        // The scene's auto-reconnect stops at the terminal reason (TryAutoReconnectLoopAsync).
        Assert.Equal("scheduled", scene.Runtime.TerminalDisconnectReason);
    }

    [Fact]
    public async Task AWrongSessionTokenIsRejectedWithTheHostsReason()
    {
        using var scene = new ScreenSceneRuntime();
        var errors = new List<string>();
        var rejectionShown = HostFixture.Expect<string>();
        var disconnected = HostFixture.Expect<bool>();
        scene.Runtime.OnError += error =>
        {
            lock (errors) errors.Add(error);
            if (error.StartsWith("연결 거부", StringComparison.Ordinal)) rejectionShown.TrySetResult(error);
        };
        scene.Runtime.OnDisconnected += () => disconnected.TrySetResult(true);

        Assert.False(await scene.ConnectAsync(_host, sessionToken: "not-the-session-token"));

        lock (errors) Assert.Contains("Connection rejected: Reject", errors);
        Assert.Equal("연결 거부: The session token is not valid for this PC.", await rejectionShown.Task.WaitAsync(Timeout));
        await disconnected.Task.WaitAsync(Timeout);
    }
}
