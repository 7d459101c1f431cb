using ZalmeTro.Network.Protocol;
using ZalmeTro.PcRoom.Network;

namespace ZalmeTro.Guest.Tests;

/// <summary>ZalmeTroFrameAssembler (002), the reassembly TcpConnection runs on every chunk it reads.</summary>
public class FrameAssemblyTests
{
    internal static byte[] Bytes(int length, int seed)
    {
        var data = new byte[length];
        new Random(seed).NextBytes(data);
        return data;
    }

    private static (PacketHeader Header, byte[] Payload)[] Chunks(PacketType type, byte[] frame, ushort timestamp) =>
        PacketProtocol.CreateChunkedPacketsWithSize(type, frame, timestamp)
            .Select(c =>
            {
                Assert.True(PacketProtocol.TryParseHeader(c.Packet.AsSpan(0, c.ActualSize), out var header));
                return (header, c.Packet.AsSpan(PacketHeader.Size, c.ActualSize - PacketHeader.Size).ToArray());
            })
            .ToArray();

    [Fact]
    public void ChunksReassembleInAnyOrderAndDuplicateOrStrayChunksAreCountedAndDropped()
    {
        var screen = Bytes(40_000, 1);
        var file = Bytes(20_000, 2);
        var ping = Bytes(10, 3);
        var screenChunks = Chunks(PacketType.Screen, screen, 7);
        var fileChunks = Chunks(PacketType.FileTransferChunk, file, 7);   // same timestamp, other type: another frame
        var pingChunk = Chunks(PacketType.Ping, ping, 8).Single();
        Assert.Equal(3, screenChunks.Length);
        Assert.Equal(2, fileChunks.Length);
        var stray = (Header: screenChunks[0].Header with { Sequence = 3 }, screenChunks[0].Payload);
        var stale = Chunks(PacketType.Screen, Bytes(20_000, 4), 7)[0];   // a partial 2-chunk frame left before the timestamp wrapped

        var assembler = new ZalmeTroFrameAssembler();
        var arrival = new[] { stale, screenChunks[2], fileChunks[1], screenChunks[0], screenChunks[0], stray, pingChunk, fileChunks[0], screenChunks[1] };
        var completed = arrival.Select(c => assembler.ProcessChunk(c.Header, c.Payload)).Where(f => f != null).ToList();

        Assert.Equal(new[] { ping, file, screen }, completed);
        var stats = assembler.GetStats();
        Assert.Equal((3L, 1L, 1L), (stats.CompletedFrames, stats.DuplicateChunks, stats.OutOfRangeChunks));
    }
}

/// <summary>ReedSolomonFEC (002): a frame's lost packets rebuilt from the parity packets that reached the guest.</summary>
public class ReedSolomonFecTests
{
    [Fact]
    public void ALostPartialPacketIsRebuiltAtItsLengthWhileAnotherGroupsParityIsLost()
    {
        var data = Enumerable.Range(1, 5).Select(i => FrameAssemblyTests.Bytes(i == 5 ? 300 : 1200, i)).ToList();
        var parity = ReedSolomonFEC.EncodeFEC(data, 2).Select(p => (byte[]?)p).ToList();   // groups {0, 2, 4} and {1, 3}
        var received = data.Select(p => (byte[]?)p).ToList();
        received[4] = null;   // the final partial packet
        parity[1] = null;

        var (success, rebuilt) = ReedSolomonFEC.DecodeFEC(received, parity, data.Count);

        Assert.True(success);
        Assert.Equal(data, rebuilt);
    }
}
