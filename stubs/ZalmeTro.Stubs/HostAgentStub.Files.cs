// HostAgentStub, part two: uploads from FileTransferClient (003; protocol in its header comment; the guest's cancel
// drops the partial file) and the files copied on the host (RequestClipboard -> ClipboardFileNotification /
// ClipboardPasteFiles), both on the host's disk <store>/disk, where the Windows path "C:\Users\x" is <disk>/C/Users/x.
using System.Collections.Concurrent;
using System.Text;
using System.Text.Json.Nodes;
using ZalmeTro.FileTransfer;
using ZalmeTro.Network.Protocol;

namespace ZalmeTro.Stubs;

public sealed partial class HostAgentStub
{
    private readonly ConcurrentDictionary<string, Upload> _uploads = new();

    private void HandleFileTransfer(Connection connection, PacketType type, byte[] payload)
    {
        switch (type)
        {
            case PacketType.FileTransferStart:
                BeginUpload(connection, FileTransferStartPacket.Deserialize(payload));
                break;

            case PacketType.FileTransferChunk:
                var chunk = FileTransferChunkPacket.Deserialize(payload);
                if (!_uploads.TryGetValue(chunk.SessionId, out var upload))
                {
                    SendTransferError(connection, chunk.SessionId, "Unknown transfer session");
                    break;
                }
                using (var stream = new FileStream(upload.TempPath, FileMode.Open, FileAccess.Write))
                {
                    stream.Position = (long)chunk.ChunkIndex * upload.ChunkSize;
                    stream.Write(chunk.Data);
                }
                connection.Send(PacketType.FileTransferAck, new FileTransferChunkPacket { SessionId = chunk.SessionId, ChunkIndex = chunk.ChunkIndex }.Serialize());
                break;

            case PacketType.FileTransferComplete:
                var complete = FileTransferCompletePacket.Deserialize(payload);
                if (_uploads.TryRemove(complete.SessionId, out upload))
                {
                    var hash = FileHashUtil.ComputeSHA256(upload.TempPath);
                    var verified = complete.Success && string.Equals(hash, complete.FileHash, StringComparison.OrdinalIgnoreCase);
                    if (verified)
                    {
                        File.Move(upload.TempPath, upload.TargetPath, overwrite: true);
                    }
                    else
                    {
                        File.Delete(upload.TempPath);
                    }
                    Log($"upload {upload.TargetPath}: {(verified ? "stored" : "hash mismatch, dropped")}");
                    connection.Send(PacketType.FileTransferComplete, new FileTransferCompletePacket { SessionId = complete.SessionId, FileHash = hash, Success = verified }.Serialize());
                }
                break;

            case PacketType.FileTransferCancel:
                var cancel = FileTransferChunkPacket.Deserialize(payload);
                if (_uploads.TryRemove(cancel.SessionId, out upload))
                {
                    File.Delete(upload.TempPath);
                    Log($"upload {upload.TargetPath}: cancelled by the guest, partial file dropped");
                }
                break;
        }
    }

    private void BeginUpload(Connection connection, FileTransferStartPacket start)
    {
        var folderPath = start.DestinationPath.Length > 0 ? start.DestinationPath : _config.UploadFolder;
        var folder = MapPath(folderPath);
        var name = Path.GetFileName(start.FileName.Replace('\\', '/'));
        if (folder == null || !Directory.Exists(folder) || name.Length == 0 || start.ChunkSize <= 0)
        {
            SendTransferError(connection, start.SessionId, $"Cannot store '{start.FileName}' in '{folderPath}'");
            return;
        }

        var target = Path.Combine(folder, name);
        var upload = new Upload(target + ".part-" + start.SessionId, target, start.ChunkSize);
        File.Create(upload.TempPath).Dispose();
        _uploads[start.SessionId] = upload;
        Log($"upload of {start.FileName} ({start.FileSize} bytes) into {folderPath}");
    }

    private static void SendTransferError(Connection connection, string sessionId, string message)
    {
        Log($"transfer {sessionId}: {message}");
        connection.Send(PacketType.FileTransferError, new FileTransferChunkPacket { SessionId = sessionId, Data = Encoding.UTF8.GetBytes(message) }.Serialize());
    }

    /// <summary>RequestClipboard: the files copied on the host are host.json clipboardFiles (read on every request) that
    /// are on its disk. Without a destination (the guest at session start) it answers their paths in a
    /// ClipboardFileNotification; with one (the guest's paste into that folder) their contents in a ClipboardPasteFiles.</summary>
    private void AnswerClipboardRequest(Connection connection, byte[] payload)
    {
        var destination = RequestClipboardPacket.Deserialize(payload).DestinationPath;
        var config = JsonNode.Parse(File.ReadAllText(Path.Combine(_dataDirectory, "host.json")))!;
        var copied = (config["clipboardFiles"]?.AsArray() ?? new JsonArray()).Select(p => (string)p!).Where(p => MapPath(p) is { } path && File.Exists(path)).ToList();
        if (destination.Length == 0)
        {
            Log($"clipboard holds {copied.Count} file(s)");
            connection.Send(PacketType.ClipboardFileNotification, new ClipboardFileNotificationPacket { FileNames = copied }.Serialize());
            return;
        }

        var paste = new ClipboardPastePacket { DestinationPath = destination };
        paste.Files.AddRange(copied.Select(MapPath).Select(path => new ClipboardFileInfo { RelativePath = Path.GetFileName(path!), Content = File.ReadAllBytes(path!) }));
        Log($"paste of {paste.Files.Count} file(s) into {destination}");
        connection.Send(PacketType.ClipboardPasteFiles, paste.Serialize());
    }

    /// <summary>"C:\Users\guest" -> &lt;disk&gt;/C/Users/guest; null for a path that is not absolute or climbs out.</summary>
    private string? MapPath(string windowsPath)
    {
        var parts = windowsPath.Split(['\\', '/'], StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length == 0 || parts[0].Length != 2 || parts[0][1] != ':' || !char.IsAsciiLetter(parts[0][0]) || parts.Any(p => p is "." or ".."))
        {
            return null;
        }
        return Path.Combine([DiskDirectory, parts[0][..1].ToUpperInvariant(), .. parts[1..]]);
    }

    private sealed record Upload(string TempPath, string TargetPath, int ChunkSize);
}
