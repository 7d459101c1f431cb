using System.Text;
using ZalmeTro.FileTransfer;
using ZalmeTro.Network.Protocol;
using ZalmeTro.Shared.Clipboard;

namespace ZalmeTro.Guest.Tests;

/// <summary>Clipboard, file transfer, file manager, connection, cursor and server-info packets (002).</summary>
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
    public async Task ClipboardFileNotificationAndPasteRoundTripAndPasteIsSaved()
    {
        var notification = ClipboardFileNotificationPacket.Deserialize(
            new ClipboardFileNotificationPacket { FileNames = { "report.pdf", "사진.png" } }.Serialize());
        Assert.Equal(new[] { "report.pdf", "사진.png" }, notification.FileNames);
        Assert.Throws<ArgumentException>(() => ClipboardFileNotificationPacket.Deserialize(new byte[3]));

        var paste = ClipboardPastePacket.Deserialize(new ClipboardPastePacket
        {
            DestinationPath = @"C:\Users\guest\Desktop",
            Files =
            {
                new ClipboardFileInfo { RelativePath = "folder", IsDirectory = true },
                new ClipboardFileInfo { RelativePath = "folder/a.txt", Content = Encoding.UTF8.GetBytes("alpha") },
                new ClipboardFileInfo { RelativePath = "b.bin", Content = new byte[] { 1, 2, 3 } },
            },
        }.Serialize());
        Assert.Equal(@"C:\Users\guest\Desktop", paste.DestinationPath);

        var result = await ClipboardFilePayload.SavePasteFilesAsync(paste, _temp);

        Assert.Equal(new ClipboardPasteSaveResult(2, 8), result);
        Assert.True(Directory.Exists(Path.Combine(_temp, "folder")));
        Assert.Equal("alpha", File.ReadAllText(Path.Combine(_temp, "folder", "a.txt")));
        Assert.Equal(new byte[] { 1, 2, 3 }, File.ReadAllBytes(Path.Combine(_temp, "b.bin")));
    }

    [Fact]
    public void ClipboardFilePayloadIsExtractedIntoAFreshTempDirectory()
    {
        using var ms = new MemoryStream();
        using (var writer = new BinaryWriter(ms, Encoding.UTF8, leaveOpen: true))
        {
            writer.Write(3);
            writer.Write("docs");
            writer.Write(-1);
            writer.Write("docs/a.txt");
            writer.Write(5);
            writer.Write(Encoding.UTF8.GetBytes("hello"));
            writer.Write("b.bin");
            writer.Write(2);
            writer.Write(new byte[] { 7, 8 });
        }

        var name = Path.GetFileName(_temp) + "-clip";
        var stale = Path.Combine(Path.GetTempPath(), name, "stale.txt");
        Directory.CreateDirectory(Path.GetDirectoryName(stale)!);
        File.WriteAllText(stale, "from an earlier copy");
        try
        {
            var result = ClipboardFilePayload.ExtractToTempDirectory(ms.ToArray(), name);

            Assert.Equal(3, result.TotalItems);
            Assert.Equal(new[] { Path.Combine(result.TempDirectory, "b.bin"), Path.Combine(result.TempDirectory, "docs") },
                result.RootItems.OrderBy(p => p, StringComparer.Ordinal));
            Assert.Equal("hello", File.ReadAllText(Path.Combine(result.TempDirectory, "docs", "a.txt")));
            Assert.Equal(new byte[] { 7, 8 }, File.ReadAllBytes(Path.Combine(result.TempDirectory, "b.bin")));
            Assert.False(File.Exists(stale));
        }
        finally
        {
            Directory.Delete(Path.Combine(Path.GetTempPath(), name), recursive: true);
        }
    }

    [Fact]
    public void ClipboardSetTrackerOnlyFlagsTheRecentEchoOfTheSameText()
    {
        var tracker = new ClipboardSetTracker();
        tracker.RecordTextSet("from remote");

        Assert.True(tracker.IsRecentTextSet("from remote", 2));
        Assert.False(tracker.IsRecentTextSet("typed locally", 2));

        tracker.RecordTextSet("from remote", DateTime.UtcNow.AddSeconds(-5));
        Assert.False(tracker.IsRecentTextSet("from remote", 2));
    }

    [Fact]
    public void FileTransferPacketsRoundTrip()
    {
        var start = new FileTransferStartPacket
        {
            SessionId = "9f2c",
            FileName = "보고서.pdf",
            FileSize = 5L * 1024 * 1024 * 1024,
            Direction = FileTransferDirection.Download,
            ChunkSize = 1024 * 1024,
            DestinationPath = @"D:\Downloads",
        };
        var parsed = FileTransferStartPacket.Deserialize(start.Serialize());
        Assert.Equivalent(start, parsed, strict: true);

        // A peer that doesn't write DestinationPath yet.
        var older = start.Serialize();
        older = older[..^(2 + Encoding.UTF8.GetByteCount(start.DestinationPath))];
        parsed = FileTransferStartPacket.Deserialize(older);
        Assert.Equal(string.Empty, parsed.DestinationPath);
        Assert.Equal(start.FileSize, parsed.FileSize);
        Assert.Equal(start.ChunkSize, parsed.ChunkSize);

        var chunk = new FileTransferChunkPacket { SessionId = "9f2c", ChunkIndex = 17, Data = new byte[] { 0, 255, 1, 254 } };
        Assert.Equivalent(chunk, FileTransferChunkPacket.Deserialize(chunk.Serialize()), strict: true);

        var complete = new FileTransferCompletePacket { SessionId = "9f2c", FileHash = FileHashUtil.ComputeSHA256(chunk.Data), Success = true };
        Assert.Equivalent(complete, FileTransferCompletePacket.Deserialize(complete.Serialize()), strict: true);
    }

    [Fact]
    public void FileHashOfAFileMatchesTheHashOfItsBytes()
    {
        var path = Path.Combine(_temp, "abc.txt");
        File.WriteAllText(path, "abc");

        const string expected = "ba7816bf8f01cfea414140de5dae2223b00361a396177a9cb410ff61f20015ad";
        Assert.Equal(expected, FileHashUtil.ComputeSHA256(path));
        Assert.Equal(expected, FileHashUtil.ComputeSHA256(Encoding.ASCII.GetBytes("abc")));
    }

    [Fact]
    public void FileManagerPacketsRoundTrip()
    {
        Assert.Equal(@"C:\Users", RequestFileListPacket.Deserialize(new RequestFileListPacket { Path = @"C:\Users" }.Serialize()).Path);
        Assert.Throws<ArgumentException>(() => RequestFileListPacket.Deserialize(new byte[3]));

        var list = new FileListDataPacket
        {
            Path = @"C:\Users\guest",
            IconList = { new byte[] { 1, 2, 3 }, new byte[] { 4 } },
            Files =
            {
                new FileItemInfo { Filename = "Documents", IsDirectory = true, LastWriteTime = "2024-05-01 10:00", IconIndex = 0 },
                new FileItemInfo { Filename = ".secret", IsHidden = true, Size = 1234567890123, LastWriteTime = "2024-05-02 11:30", IconIndex = 1 },
            },
        };
        Assert.Equivalent(list, FileListDataPacket.Deserialize(list.Serialize()), strict: true);

        var rename = new FileRenamePacket { FilePath = @"C:\a.txt", NewName = "b.txt" };
        Assert.Equivalent(rename, FileRenamePacket.Deserialize(rename.Serialize()), strict: true);
        Assert.Equal(@"C:\a.txt", FileDeletePacket.Deserialize(new FileDeletePacket { FilePath = @"C:\a.txt" }.Serialize()).FilePath);
        Assert.Equal(@"C:\새 폴더", FileCreateFolderPacket.Deserialize(new FileCreateFolderPacket { FolderPath = @"C:\새 폴더" }.Serialize()).FolderPath);

        var failed = new FileOperationResultPacket { Success = false, Message = "Access denied" };
        Assert.Equivalent(failed, FileOperationResultPacket.Deserialize(failed.Serialize()), strict: true);
        Assert.Equivalent(new FileOperationResultPacket { Success = true }, FileOperationResultPacket.Deserialize(new FileOperationResultPacket { Success = true }.Serialize()), strict: true);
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
    public void CursorPositionPacketRoundTripsAndRejectsBadInput()
    {
        var packet = new CursorPositionPacket(-1920, 1080, true, DateTime.UtcNow.Ticks);
        var bytes = packet.Serialize();

        Assert.True(CursorPositionPacket.TryDeserialize(bytes, out var parsed));
        Assert.Equal(packet, parsed);

        Assert.False(CursorPositionPacket.TryDeserialize(bytes.AsSpan(0, CursorPositionPacket.Size - 1), out _));
        bytes[0] = CursorPositionPacket.Version + 1;
        Assert.False(CursorPositionPacket.TryDeserialize(bytes, out _));
    }

    [Fact]
    public void GenerationReadyPacketRoundTripsAndRejectsBadInput()
    {
        var bytes = GenerationReadyPacket.Create(12, 3).ToBytes();

        Assert.True(GenerationReadyPacket.TryDeserialize(bytes, out var parsed));
        Assert.Equal(new GenerationReadyPacket(12, 3), parsed);

        Assert.False(GenerationReadyPacket.TryDeserialize(bytes.AsSpan(0, GenerationReadyPacket.Size - 1), out _));
        bytes[0] = GenerationReadyPacket.Version + 1;
        Assert.False(GenerationReadyPacket.TryDeserialize(bytes, out _));
    }

    [Fact]
    public void ServerInfoRoundTrips()
    {
        var info = new ServerInfo
        {
            EncoderType = "NVENC", Codec = "H264", Width = 1920, Height = 1080, TargetFps = 60, Bitrate = 20_000_000,
            ActualScreenWidth = 2560, ActualScreenHeight = 1440, MaxFrameSize = 4 * 1024 * 1024, GenerationId = 4, ProfileVersion = 2,
            VideoColorRange = ServerInfo.ColorRangeLimited, VideoColorMatrix = ServerInfo.ColorMatrixBt601, VideoInputMode = ServerInfo.InputModePreparedNv12,
        };

        Assert.True(ServerInfoSerializer.TryDeserialize(ServerInfoSerializer.Serialize(info), out var parsed));
        Assert.Equal(info, parsed);
        Assert.False(ServerInfoSerializer.TryDeserialize(new byte[] { 5, 0, 0, 0, (byte)'N' }, out _));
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
