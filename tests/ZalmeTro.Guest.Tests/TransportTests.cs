using System.Buffers.Binary;
using ZalmeTro.Network.Protocol;
using ZalmeTro.PcRoom.Network;

namespace ZalmeTro.Guest.Tests;

/// <summary>Packet framing and reassembly, the video frame envelope, and FEC (002).</summary>
public class TransportTests
{
    private static byte[] Bytes(int length, int seed)
    {
        var data = new byte[length];
        new Random(seed).NextBytes(data);
        return data;
    }

    private static (PacketHeader Header, byte[] Payload) Parse(byte[] packet)
    {
        Assert.True(PacketProtocol.TryParseHeader(packet, out var header));
        return (header, packet.AsSpan(PacketHeader.Size, header.PayloadSize).ToArray());
    }

    [Fact]
    public void ChunkedFramesReassembleOutOfOrderInterleavedAndWithDuplicates()
    {
        var frameA = Bytes(40_000, 1);
        var frameB = Bytes(20_000, 2);
        var chunksA = PacketProtocol.CreateChunkedPackets(PacketType.Screen, frameA, timestamp: 7).Select(Parse).ToArray();
        var chunksB = PacketProtocol.CreateChunkedPackets(PacketType.Screen, frameB, timestamp: 8).Select(Parse).ToArray();
        Assert.Equal(3, chunksA.Length);
        Assert.All(chunksA, c => Assert.Equal(3, c.Header.TotalChunks));

        using var assembler = new PacketAssembler();
        var arrival = new[] { chunksA[2], chunksB[1], chunksA[0], chunksA[0], chunksB[1], chunksB[0], chunksA[1] };
        var completed = new List<byte[]>();
        foreach (var (header, payload) in arrival)
        {
            if (assembler.TryAssemble(header, payload, out var assembled))
            {
                completed.Add(assembled!);
            }
        }

        // The assembled buffer comes from the packet pool and may be longer than the frame.
        Assert.Equal(2, completed.Count);
        Assert.Equal(frameB, completed[0][..frameB.Length]);
        Assert.Equal(frameA, completed[1][..frameA.Length]);

        var (pingHeader, pingPayload) = Parse(PacketProtocol.CreateSinglePacket(PacketType.Ping, new byte[] { 1, 2, 3 }, timestamp: 9));
        Assert.True(assembler.TryAssemble(pingHeader, pingPayload, out var ping));
        Assert.Equal(new byte[] { 1, 2, 3 }, ping![..3]);
    }

    [Fact]
    public void TruncatedOrCorruptHeadersAreRejected()
    {
        var packet = PacketProtocol.CreateSinglePacket(PacketType.Ping, new byte[] { 1 });

        Assert.False(PacketProtocol.TryParseHeader(packet.AsSpan(0, PacketHeader.Size - 1), out _));

        var badMagic = packet[..PacketHeader.Size];
        badMagic[0] = 0x7F;
        Assert.False(PacketProtocol.TryParseHeader(badMagic, out _));

        var oversized = new byte[PacketHeader.Size];
        PacketProtocol.WriteHeader(oversized, new PacketHeader { Type = PacketType.Screen, TotalChunks = 1, PayloadSize = PacketHeader.MaxPayloadSize + 1 });
        Assert.False(PacketProtocol.TryParseHeader(oversized, out _));
    }

    [Fact]
    public void VideoEnvelopeRoundTripsItsTimingFields()
    {
        var frame = Bytes(1_000, 3);
        var buffer = new byte[VideoFrameEnvelope.HeaderSize + frame.Length + 10];
        Assert.True(VideoFrameEnvelope.TryWrite(buffer, 42, 100, 101, VideoFrameKind.Idr, isReference: true, isDisposable: false,
            temporalLayer: 1, isKeyframe: true, isBootstrap: true, captureUnixUs: 1_700_000_000_000_000, encodeDoneUnixUs: 1_700_000_000_004_000,
            frame, out var length));
        Assert.Equal(VideoFrameEnvelope.HeaderSize + frame.Length, length);

        Assert.True(VideoFrameEnvelope.TryParse(buffer, out var header, out var payload));
        Assert.Equal(new VideoFrameEnvelopeHeader(42, 100, 101, VideoFrameKind.Idr, true, false, 1,
            VideoFrameEnvelopeFlags.Keyframe | VideoFrameEnvelopeFlags.Bootstrap | VideoFrameEnvelopeFlags.Reference,
            frame.Length, 1_700_000_000_000_000, 1_700_000_000_004_000), header);
        Assert.True(header.IsKeyframe && header.IsBootstrap);
        Assert.Equal(frame, payload.ToArray());

        // A frame kind this build doesn't know is read as Unknown, not refused.
        buffer[48] = 0xEE;
        Assert.True(VideoFrameEnvelope.TryParse(buffer, out header, out _));
        Assert.Equal(VideoFrameKind.Unknown, header.FrameKind);

        Assert.False(VideoFrameEnvelope.TryWrite(new byte[VideoFrameEnvelope.HeaderSize + frame.Length - 1], 1, 1, 1, VideoFrameKind.Reference,
            true, false, 0, false, false, 0, 0, frame, out _));
    }

    [Fact]
    public void CorruptEnvelopesAreRejected()
    {
        var buffer = new byte[VideoFrameEnvelope.HeaderSize + 16];
        Assert.True(VideoFrameEnvelope.TryWrite(buffer, 1, 1, 1, VideoFrameKind.Reference, true, false, 0, false, false, 0, 0, new byte[16], out _));

        Assert.False(VideoFrameEnvelope.TryParse(buffer.AsSpan(0, VideoFrameEnvelope.HeaderSize - 1), out _, out _));
        Assert.False(VideoFrameEnvelope.TryParse(buffer.AsSpan(0, VideoFrameEnvelope.HeaderSize + 15), out _, out _));

        var badMagic = (byte[])buffer.Clone();
        badMagic[0] ^= 0xFF;
        Assert.False(VideoFrameEnvelope.TryParse(badMagic, out _, out _));

        var badVersion = (byte[])buffer.Clone();
        BinaryPrimitives.WriteUInt16LittleEndian(badVersion.AsSpan(4), VideoFrameEnvelope.Version + 1);
        Assert.False(VideoFrameEnvelope.TryParse(badVersion, out _, out _));

        var negativeLength = (byte[])buffer.Clone();
        BinaryPrimitives.WriteInt32LittleEndian(negativeLength.AsSpan(12), -1);
        Assert.False(VideoFrameEnvelope.TryParse(negativeLength, out _, out _));
    }

    [Fact]
    public void H264AnnexBFramesAreClassifiedByTheirSliceNals()
    {
        byte[] sps = { 0, 0, 0, 1, 0x67, 0x42, 0xC0, 0x1F };
        byte[] pps = { 0, 0, 0, 1, 0x68, 0xCE, 0x3C, 0x80 };
        byte[] idr = { 0, 0, 1, 0x65, 0x88, 0x84, 0x00 };
        byte[] pSlice = { 0, 0, 0, 1, 0x41, 0x9A, 0x02, 0x04 };    // nal_ref_idc 2, type 1
        byte[] bSlice = { 0, 0, 0, 1, 0x01, 0x9E, 0x04, 0x08 };    // nal_ref_idc 0, type 1

        Assert.Equal(VideoFrameKind.Idr, VideoFrameAnalyzer.AnalyzeH264AnnexB([.. sps, .. pps, .. idr]));
        Assert.Equal(VideoFrameKind.Reference, VideoFrameAnalyzer.AnalyzeH264AnnexB(pSlice));
        Assert.Equal(VideoFrameKind.NonReference, VideoFrameAnalyzer.AnalyzeH264AnnexB(bSlice));
        Assert.Equal(VideoFrameKind.Unknown, VideoFrameAnalyzer.AnalyzeH264AnnexB([.. sps, .. pps]));
        Assert.Equal(VideoFrameKind.Unknown, VideoFrameAnalyzer.AnalyzeH264AnnexB(new byte[] { 9, 9, 9, 9, 9, 9 }));
    }

    [Fact]
    public void FecRecoversOneLostShardPerParityGroup()
    {
        var shards = Enumerable.Range(0, 6).Select(i => Bytes(200, 10 + i)).ToList();
        var parity = ReedSolomonFEC.EncodeFEC(shards, 2);
        Assert.Equal(2, parity.Count);

        var received = shards.Select(s => (byte[]?)s).ToList();
        received[3] = null;   // group 1
        received[4] = null;   // group 0

        var (success, recovered) = ReedSolomonFEC.DecodeFEC(received, parity, shards.Count);

        Assert.True(success);
        Assert.Equal(shards, recovered);
    }

    [Fact]
    public void FecCannotRecoverMoreLossesThanParity()
    {
        var shards = Enumerable.Range(0, 6).Select(i => Bytes(200, 20 + i)).ToList();
        var parity = ReedSolomonFEC.EncodeFEC(shards, 2);

        var tooMany = shards.Select(s => (byte[]?)s).ToList();
        tooMany[0] = tooMany[1] = tooMany[2] = null;
        Assert.False(ReedSolomonFEC.DecodeFEC(tooMany, parity, shards.Count).success);

        var sameGroup = shards.Select(s => (byte[]?)s).ToList();
        sameGroup[0] = sameGroup[2] = null;   // both in parity group 0
        Assert.False(ReedSolomonFEC.DecodeFEC(sameGroup, parity, shards.Count).success);
    }
}
