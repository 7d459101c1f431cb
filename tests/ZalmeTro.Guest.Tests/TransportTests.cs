using System.Buffers.Binary;
using ZalmeTro.Network.Protocol;

namespace ZalmeTro.Guest.Tests;

/// <summary>Packet headers and the video frame envelope (002).</summary>
public class TransportTests
{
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
    public void CorruptEnvelopesAreRejectedAndAnUnknownFrameKindIsRead()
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

        // A frame kind this build doesn't know is read as Unknown, not refused.
        var unknownKind = (byte[])buffer.Clone();
        unknownKind[48] = 0xEE;
        Assert.True(VideoFrameEnvelope.TryParse(unknownKind, out var header, out _));
        Assert.Equal(VideoFrameKind.Unknown, header.FrameKind);
    }
}
