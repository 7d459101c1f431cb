using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using System.Threading.Channels;
using ZalmeTro.Guest.Network;
using ZalmeTro.Network.Protocol;

namespace ZalmeTro.Guest.Tests;

/// <summary>UdpInputClient (003) against a UDP socket standing for the host's input/audio port on 127.0.0.1.</summary>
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
    public async Task MouseAndKeyboardInputArriveAsTypeBytePlusTheWireStruct()
    {
        _client.SendMouseInput(new MouseInputPacket { Flags = MouseEventFlags.LeftDown | MouseEventFlags.Absolute, X = 32768, Y = 65535, Data = -120 });
        var mouse = (await ReceiveAsync()).Buffer;
        Assert.Equal(1 + MouseInputPacket.Size, mouse.Length);
        Assert.Equal((byte)PacketType.MouseEvent, mouse[0]);
        Assert.Equal((0x8002u, 32768, 65535, -120), (
            BinaryPrimitives.ReadUInt32LittleEndian(mouse.AsSpan(1)),
            BinaryPrimitives.ReadInt32LittleEndian(mouse.AsSpan(5)),
            BinaryPrimitives.ReadInt32LittleEndian(mouse.AsSpan(9)),
            BinaryPrimitives.ReadInt32LittleEndian(mouse.AsSpan(13))));

        _client.SendKeyboardInput(new KeyboardInputPacket { VirtualKey = 0x41, ScanCode = 0x1E, Flags = KeyEventFlags.KeyUp | KeyEventFlags.ExtendedKey });
        var key = (await ReceiveAsync()).Buffer;
        Assert.Equal(1 + KeyboardInputPacket.Size, key.Length);
        Assert.Equal((byte)PacketType.KeyboardEvent, key[0]);
        Assert.Equal(((ushort)0x41, (ushort)0x1E, 3u), (
            BinaryPrimitives.ReadUInt16LittleEndian(key.AsSpan(1)),
            BinaryPrimitives.ReadUInt16LittleEndian(key.AsSpan(3)),
            BinaryPrimitives.ReadUInt32LittleEndian(key.AsSpan(5))));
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
