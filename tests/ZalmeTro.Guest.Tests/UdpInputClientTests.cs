using System.Net;
using System.Net.Sockets;
using System.Threading.Channels;
using ZalmeTro.Guest.Network;
using ZalmeTro.Network.Protocol;

namespace ZalmeTro.Guest.Tests;

/// <summary>UdpInputClient (003) against a UDP socket standing for the host's audio/cursor port on 127.0.0.1.</summary>
public class UdpInputClientTests : IDisposable
{
    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(10);
    private readonly UdpClient _host = new(new IPEndPoint(IPAddress.Loopback, 0));
    private readonly UdpInputClient _client = new();

    public UdpInputClientTests()
    {
        Assert.True(_client.Connect("127.0.0.1", ((IPEndPoint)_host.Client.LocalEndPoint!).Port));
    }

    public void Dispose()
    {
        _client.Dispose();
        _host.Dispose();
    }

    private async Task<UdpReceiveResult> ReceiveAsync()
    {
        using var cts = new CancellationTokenSource(Timeout);
        return await _host.ReceiveAsync(cts.Token);
    }

    [Fact]
    public async Task AudioFramesArriveInSequenceWithLossesConcealedAndCursorsAreRaised()
    {
        var audio = Channel.CreateUnbounded<byte[]>();
        var standardCursor = new TaskCompletionSource<ushort>(TaskCreationOptions.RunContinuationsAsynchronously);
        var customCursor = new TaskCompletionSource<byte[]>(TaskCreationOptions.RunContinuationsAsynchronously);
        _client.OnAudioReceived += data => audio.Writer.TryWrite(data);
        _client.OnStandardCursorReceived += id => standardCursor.TrySetResult(id);
        _client.OnCustomCursorReceived += data => customCursor.TrySetResult(data);

        // The host answers to where the client's datagrams come from.
        _client.SendPing();
        var ping = await ReceiveAsync();
        Assert.Equal(new[] { (byte)PacketType.Ping }, ping.Buffer);

        void SendAudio(ushort sequence) =>
            _host.Send(new byte[] { (byte)PacketType.Audio, (byte)sequence, (byte)(sequence >> 8), 0xA0, (byte)sequence }, ping.RemoteEndPoint);

        // 65534, 65535, then 2 (0 and 1 lost across the wrap), 1 arriving late, then 20 after 17 lost.
        foreach (var sequence in new ushort[] { 65534, 65535, 2, 1, 20 })
        {
            SendAudio(sequence);
        }

        var expected = new List<byte[]> { new byte[] { 0xA0, 0xFE }, new byte[] { 0xA0, 0xFF }, Array.Empty<byte>(), Array.Empty<byte>(), new byte[] { 0xA0, 2 } };
        expected.AddRange(Enumerable.Repeat(Array.Empty<byte>(), 10));   // concealment stops at 10 frames per gap
        expected.Add(new byte[] { 0xA0, 20 });
        var received = new List<byte[]>();
        using (var cts = new CancellationTokenSource(Timeout))
        {
            while (received.Count < expected.Count)
            {
                received.Add(await audio.Reader.ReadAsync(cts.Token));
            }
        }
        Assert.Equal(expected, received);

        _host.Send(new byte[] { (byte)PacketType.StandardCursor, (byte)StandardCursor.IBeam, 0 }, ping.RemoteEndPoint);
        Assert.Equal((ushort)StandardCursor.IBeam, await standardCursor.Task.WaitAsync(Timeout));
        _host.Send(new byte[] { (byte)PacketType.CustomCursorFull, 1, 2, 3, 4 }, ping.RemoteEndPoint);
        Assert.Equal(new byte[] { 1, 2, 3, 4 }, await customCursor.Task.WaitAsync(Timeout));
    }
}
