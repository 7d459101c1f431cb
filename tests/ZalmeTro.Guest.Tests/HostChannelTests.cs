using ZalmeTro.FileTransfer;
using ZalmeTro.Guest.Audio;
using ZalmeTro.Guest.FileTransfer;
using ZalmeTro.Guest.Network;
using ZalmeTro.Network.Protocol;
using ZalmeTro.Shared.Clipboard;

namespace ZalmeTro.Guest.Tests;

/// <summary>
/// Clipboard, audio and file transfer against the host-agent stand-in, entered below the parts that need Windows:
/// the control TcpConnection (ClipboardMonitor and the pipeline's clipboard handler use the WinForms clipboard on an
/// STA thread), UdpInputClient feeding AudioPlayer's decode (playback is WinMM), ClientFileTransferSession.
/// </summary>
[Collection("host")]
public class HostChannelTests : IDisposable
{
    private static readonly TimeSpan Timeout = HostFixture.Timeout;
    private readonly HostFixture _host;
    private readonly string _temp = Path.Combine(Path.GetTempPath(), "zt-tests-" + Guid.NewGuid().ToString("N"));

    public HostChannelTests(HostFixture host)
    {
        _host = host;
        Directory.CreateDirectory(_temp);
    }

    public void Dispose() => Directory.Delete(_temp, recursive: true);

    [Fact]
    public async Task ClipboardTextTravelsBothWaysOnTheControlChannel()
    {
        using var control = await _host.ConnectControlAsync();
        var fromHost = HostFixture.Expect<string>();
        control.OnPacketReceived += (type, payload) =>
        {
            if (type == PacketType.Clipboard) fromHost.TrySetResult(ClipboardPacketFactory.DecodeText(ClipboardPacketSerializer.Deserialize(payload.Span)));
        };

        // What ClipboardMonitor sends when the guest copies text.
        await control.SendPacketAsync(PacketType.Clipboard, ClipboardPacketSerializer.Serialize(ClipboardPacketFactory.CreateText("게스트에서 복사 ✓")));
        await _host.WaitForHostAsync(() => _host.Host.ClipboardText == "게스트에서 복사 ✓");

        Assert.True(_host.Host.SetClipboardText("copied on the host\r\nline 2"));
        Assert.Equal("copied on the host\r\nline 2", await fromHost.Task.WaitAsync(Timeout));
    }

    [Fact]
    public async Task OpusAudioFromTheHostIsDecodedByTheAudioPlayer()
    {
        using var control = await _host.ConnectControlAsync();
        using var player = new AudioPlayer();
        player.Initialize();   // the Opus decoder and buffer are made; opening the WinMM output fails off Windows
        using var udp = new UdpInputClient();
        var packets = 0;
        var fivePackets = HostFixture.Expect<bool>();
        // As the pipeline joins them (HandleUdpAudioReceived): every UDP audio packet goes to ProcessAudioPacket.
        udp.OnAudioReceived += player.ProcessAudioPacket;
        udp.OnAudioReceived += _ => { if (Interlocked.Increment(ref packets) == 5) fivePackets.TrySetResult(true); };
        Assert.True(udp.Connect("127.0.0.1", _host.Host.AudioPort!.Value));

        udp.SendPing();
        await fivePackets.Task.WaitAsync(Timeout);

        // Five 20 ms packets decoded into PCM (the buffer holds at most 200 ms).
        Assert.InRange(player.GetBufferedDuration(), TimeSpan.FromMilliseconds(100), TimeSpan.FromMilliseconds(200));
    }

    [Fact]
    public async Task AFileGoesUpInChunksAndComesBackDownIntact()
    {
        using var control = await _host.ConnectControlAsync();
        using var session = new ClientFileTransferSession(control);
        var local = Path.Combine(_temp, "사진 묶음.bin");
        var content = new byte[5 * 1024 * 1024 + 123];   // three 2 MB chunks
        new Random(7).NextBytes(content);
        File.WriteAllBytes(local, content);

        Assert.True(await session.UploadFileAsync(local, @"C:\Users\guest\Documents"));
        Assert.Equal(content, File.ReadAllBytes(Path.Combine(_host.Host.DiskDirectory, "C", "Users", "guest", "Documents", "사진 묶음.bin")));

        var back = Path.Combine(_temp, "back.bin");
        Assert.True(await session.DownloadFileAsync(@"C:\Users\guest\Documents\사진 묶음.bin", back));
        Assert.Equal(content, File.ReadAllBytes(back));
    }

    [Fact]
    public async Task DownloadingAMissingRemoteFileFailsAndLeavesNothingBehind()
    {
        using var control = await _host.ConnectControlAsync();
        using var session = new ClientFileTransferSession(control);
        var error = HostFixture.Expect<(FileTransferSession Session, string Message)>();
        session.OnTransferError += (s, message) => error.TrySetResult((s, message));
        var target = Path.Combine(_temp, "missing.txt");

        Assert.False(await session.DownloadFileAsync(@"C:\Users\guest\Desktop\missing.txt", target));

        var (failed, message) = await error.Task.WaitAsync(Timeout);
        Assert.Equal(@"File not found: C:\Users\guest\Desktop\missing.txt", message);
        Assert.Equal(FileTransferState.Error, failed.State);
        Assert.False(File.Exists(target));
    }
}
