using ZalmeTro.FileTransfer;
using ZalmeTro.Network.Protocol;
using ZalmeTro.Shared.Clipboard;

namespace ZalmeTro.Guest.Tests;

/// <summary>Clipboard text, file transfer, connection, cursor and server-info packets (002).</summary>
public class PacketTests : IDisposable
{
    private readonly string _temp = Path.Combine(Path.GetTempPath(), "zt-tests-" + Guid.NewGuid().ToString("N"));

    public PacketTests() => Directory.CreateDirectory(_temp);

    public void Dispose() => Directory.Delete(_temp, recursive: true);

    [Fact]
    public void ClipboardTextTravelsAsAClipboardPacket()
    {
        var bytes = ClipboardPacketSerializer.Serialize(ClipboardPacketFactory.CreateText("안녕 clipboard ✓"));
        var packet = ClipboardPacketSerializer.Deserialize(bytes);

        Assert.Equal(ClipboardDataType.Text, packet.DataType);
        Assert.Equal("안녕 clipboard ✓", ClipboardPacketFactory.DecodeText(packet));

        Assert.Throws<ArgumentException>(() => ClipboardPacketSerializer.Deserialize(bytes.AsSpan(0, ClipboardPacket.HeaderSize - 1)));
        Assert.Throws<ArgumentException>(() => ClipboardPacketFactory.DecodeText(new ClipboardPacket { DataType = ClipboardDataType.Files, Data = bytes }));
    }

    [Fact]
    public void FileHashIsTheSha256OfTheFile()
    {
        var path = Path.Combine(_temp, "abc.txt");
        File.WriteAllText(path, "abc");

        Assert.Equal("ba7816bf8f01cfea414140de5dae2223b00361a396177a9cb410ff61f20015ad", FileHashUtil.ComputeSHA256(path));
    }

    [Fact]
    public void ConnectionRejectedPacketCarriesReasonAndMessage()
    {
        var bytes = ConnectionRejectedPacket.Serialize(ConnectionRejectedPacket.RejectReason.ServerFull, "다른 사용자가 사용 중입니다");

        Assert.Equal((ConnectionRejectedPacket.RejectReason.ServerFull, "다른 사용자가 사용 중입니다"), ConnectionRejectedPacket.Deserialize(bytes));
        Assert.Equal((ConnectionRejectedPacket.RejectReason.Other, "Invalid packet"), ConnectionRejectedPacket.Deserialize(bytes.AsSpan(0, 2)));
        Assert.Equal((ConnectionRejectedPacket.RejectReason.ServerFull, "Incomplete message"), ConnectionRejectedPacket.Deserialize(bytes.AsSpan(0, bytes.Length - 1)));
    }

    [Fact]
    public void CursorPositionPacketRejectsBadInput()
    {
        var bytes = new CursorPositionPacket(-1920, 1080, true, DateTime.UtcNow.Ticks).Serialize();

        Assert.False(CursorPositionPacket.TryDeserialize(bytes.AsSpan(0, CursorPositionPacket.Size - 1), out _));
        bytes[0] = CursorPositionPacket.Version + 1;
        Assert.False(CursorPositionPacket.TryDeserialize(bytes, out _));
    }

    [Fact]
    public void ServerInfoFromAnOlderHostGetsDefaultsForMissingFields()
    {
        var full = ServerInfoSerializer.Serialize(new ServerInfo
        {
            EncoderType = "QSV", Codec = "HEVC", Width = 1280, Height = 720, TargetFps = 30, Bitrate = 8_000_000,
            ActualScreenWidth = 1920, ActualScreenHeight = 1080, MaxFrameSize = 999, GenerationId = 7, ProfileVersion = 5,
            VideoColorRange = ServerInfo.ColorRangeLimited, VideoColorMatrix = ServerInfo.ColorMatrixBt601, VideoInputMode = ServerInfo.InputModeBgraDirect,
        });
        var strings = 4 + 3 + 4 + 4;

        // Up to Bitrate only: screen = stream size, NV12-sized frame buffer, generation 0, full range BT.709.
        Assert.True(ServerInfoSerializer.TryDeserialize(full.AsSpan(0, strings + 16), out var basic));
        Assert.Equal((1280, 720, 1280 * 720 * 3 / 2, 0, 0), (basic.ActualScreenWidth, basic.ActualScreenHeight, basic.MaxFrameSize, basic.GenerationId, basic.ProfileVersion));
        Assert.Equal((ServerInfo.ColorRangeFull, ServerInfo.ColorMatrixBt709, ServerInfo.InputModeUnknown), (basic.VideoColorRange, basic.VideoColorMatrix, basic.VideoInputMode));

        // Up to ProfileVersion: those are read, colour fields still default.
        Assert.True(ServerInfoSerializer.TryDeserialize(full.AsSpan(0, strings + 36), out var withGeneration));
        Assert.Equal((1920, 1080, 999, 7, 5), (withGeneration.ActualScreenWidth, withGeneration.ActualScreenHeight, withGeneration.MaxFrameSize, withGeneration.GenerationId, withGeneration.ProfileVersion));
        Assert.Equal((ServerInfo.ColorRangeFull, ServerInfo.ColorMatrixBt709, ServerInfo.InputModeUnknown), (withGeneration.VideoColorRange, withGeneration.VideoColorMatrix, withGeneration.VideoInputMode));
    }
}
