// HostAgentStub, part two: file transfer with FileTransferClient (003; protocol in its header comment) and the
// remote file manager (RequestFileList -> FileListData; FileRename / FileDelete / FileCreateFolder ->
// FileOperationResult), both on the host's disk <store>/disk, where the Windows path "C:\Users\x" is <disk>/C/Users/x.
using System.Collections.Concurrent;
using System.Text;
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
                var start = FileTransferStartPacket.Deserialize(payload);
                if (start.Direction == FileTransferDirection.Upload)
                {
                    BeginUpload(connection, start);
                }
                else
                {
                    _ = Task.Run(() => SendDownload(connection, start));
                }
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
                else
                {
                    Log($"download {complete.SessionId}: guest {(complete.Success ? "verified" : "could not verify")} the file");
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

    private void SendDownload(Connection connection, FileTransferStartPacket request)
    {
        var path = MapPath(request.FileName);
        if (path == null || !File.Exists(path))
        {
            SendTransferError(connection, request.SessionId, $"File not found: {request.FileName}");
            return;
        }

        var chunkSize = request.ChunkSize > 0 ? request.ChunkSize : 2 * 1024 * 1024;
        var size = new FileInfo(path).Length;
        connection.Send(PacketType.FileTransferStart, new FileTransferStartPacket
        {
            SessionId = request.SessionId,
            FileName = Path.GetFileName(path),
            FileSize = size,
            Direction = FileTransferDirection.Download,
            ChunkSize = chunkSize,
        }.Serialize());

        using (var stream = File.OpenRead(path))
        {
            var buffer = new byte[chunkSize];
            for (var index = 0; ; index++)
            {
                var read = stream.ReadAtLeast(buffer, buffer.Length, throwOnEndOfStream: false);
                if (read == 0) break;
                connection.Send(PacketType.FileTransferChunk, new FileTransferChunkPacket { SessionId = request.SessionId, ChunkIndex = index, Data = buffer[..read] }.Serialize());
            }
        }

        connection.Send(PacketType.FileTransferComplete, new FileTransferCompletePacket { SessionId = request.SessionId, FileHash = FileHashUtil.ComputeSHA256(path), Success = true }.Serialize());
        Log($"download of {request.FileName} ({size} bytes) sent");
    }

    private static void SendTransferError(Connection connection, string sessionId, string message)
    {
        Log($"transfer {sessionId}: {message}");
        connection.Send(PacketType.FileTransferError, new FileTransferChunkPacket { SessionId = sessionId, Data = Encoding.UTF8.GetBytes(message) }.Serialize());
    }

    private void HandleFileManager(Connection connection, PacketType type, byte[] payload)
    {
        string? error;
        try
        {
            switch (type)
            {
                case PacketType.RequestFileList:
                    var path = RequestFileListPacket.Deserialize(payload).Path;
                    var list = ListFiles(path);
                    if (list != null)
                    {
                        connection.Send(PacketType.FileListData, list.Serialize());
                        return;
                    }
                    error = $"Folder not found: {path}";
                    break;

                case PacketType.FileRename:
                    var rename = FileRenamePacket.Deserialize(payload);
                    var source = MapPath(rename.FilePath);
                    var renamed = source == null || rename.NewName.IndexOfAny(['\\', '/', ':']) >= 0 || rename.NewName.Trim('.', ' ').Length == 0
                        ? null
                        : Path.Combine(Path.GetDirectoryName(source)!, rename.NewName);
                    error = source == null || !Exists(source) ? $"Not found: {rename.FilePath}"
                        : renamed == null ? $"Invalid name: {rename.NewName}"
                        : Exists(renamed) ? $"Already exists: {rename.NewName}"
                        : null;
                    if (error == null)
                    {
                        if (Directory.Exists(source)) Directory.Move(source!, renamed!); else File.Move(source!, renamed!);
                    }
                    break;

                case PacketType.FileDelete:
                    var deletePath = FileDeletePacket.Deserialize(payload).FilePath;
                    var target = MapPath(deletePath);
                    error = target == null || !Exists(target) ? $"Not found: {deletePath}" : null;
                    if (error == null)
                    {
                        if (Directory.Exists(target)) Directory.Delete(target!, recursive: true); else File.Delete(target!);
                    }
                    break;

                default:
                    var folderPath = FileCreateFolderPacket.Deserialize(payload).FolderPath;
                    var folder = MapPath(folderPath);
                    error = folder == null || !Directory.Exists(Path.GetDirectoryName(folder)) ? $"Parent folder not found: {folderPath}"
                        : Exists(folder) ? $"Already exists: {folderPath}"
                        : null;
                    if (error == null)
                    {
                        Directory.CreateDirectory(folder!);
                    }
                    break;
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            error = ex.Message;
        }

        Log($"{type}: {error ?? "done"}");
        connection.Send(PacketType.FileOperationResult, new FileOperationResultPacket { Success = error == null, Message = error ?? string.Empty }.Serialize());
    }

    /// <summary>Folder listing (folders first, then files, by name); the empty path lists the drives. Null if no such folder.</summary>
    private FileListDataPacket? ListFiles(string path)
    {
        var list = new FileListDataPacket { Path = path };
        if (path.Trim().Length == 0)
        {
            foreach (var drive in Directory.GetDirectories(DiskDirectory).Order(StringComparer.Ordinal))
            {
                list.Files.Add(new FileItemInfo { Filename = Path.GetFileName(drive) + ":", IsDirectory = true, LastWriteTime = Stamp(Directory.GetLastWriteTime(drive)) });
            }
            return list;
        }

        var folder = MapPath(path);
        if (folder == null || !Directory.Exists(folder))
        {
            return null;
        }
        foreach (var directory in new DirectoryInfo(folder).GetDirectories().OrderBy(d => d.Name, StringComparer.OrdinalIgnoreCase))
        {
            list.Files.Add(new FileItemInfo { Filename = directory.Name, IsDirectory = true, IsHidden = directory.Name.StartsWith('.'), LastWriteTime = Stamp(directory.LastWriteTime) });
        }
        foreach (var file in new DirectoryInfo(folder).GetFiles().Where(f => !f.Name.Contains(".part-")).OrderBy(f => f.Name, StringComparer.OrdinalIgnoreCase))
        {
            list.Files.Add(new FileItemInfo { Filename = file.Name, IsHidden = file.Name.StartsWith('.'), Size = file.Length, LastWriteTime = Stamp(file.LastWriteTime) });
        }
        return list;
    }

    private static string Stamp(DateTime time) => time.ToString("yyyy-MM-dd HH:mm");

    private static bool Exists(string path) => File.Exists(path) || Directory.Exists(path);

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
