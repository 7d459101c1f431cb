using System;
using System.Collections.Concurrent;
using System.IO;
using System.Text;
using System.Threading.Channels;
using System.Threading.Tasks;
using ZalmeTro.FileTransfer;
using ZalmeTro.Guest.Logging;
using ZalmeTro.Guest.Network;
using ZalmeTro.Network.Protocol;

namespace ZalmeTro.Guest.FileTransfer
{
    /// <summary>
    /// File upload/download over the control connection with the FileTransfer* packets.
    ///
    /// Upload:   guest → FileTransferStart(Upload, FileName, FileSize, ChunkSize, DestinationPath)
    ///           guest → FileTransferChunk(i), host → FileTransferAck(i)   (one chunk in flight)
    ///           guest → FileTransferComplete(SHA-256, Success=true), host → FileTransferComplete(Success = hash verified)
    /// Download: guest → FileTransferStart(Download, FileName = remote path)
    ///           host → FileTransferStart(FileSize, ChunkSize)
    ///           host → FileTransferChunk(i), guest → FileTransferAck(i)
    ///           host → FileTransferComplete(SHA-256), guest → FileTransferComplete(Success = hash verified)
    /// Ack, Cancel and Error use the FileTransferChunkPacket layout (SessionId, ChunkIndex, Data = UTF-8 error message).
    /// The host may send FileTransferError / FileTransferCancel to abort a session; the guest sends FileTransferCancel
    /// when its user cancels (CancelTransfers). A transfer whose control connection is gone ends with an error.
    /// </summary>
    public sealed class FileTransferClient
    {
        private readonly ConcurrentDictionary<string, Channel<(PacketType Type, byte[] Payload)>> _inboxes = new();
        private readonly object _connectionLock = new();
        private TcpConnection _connection;

        public event Action<FileTransferSession>? OnProgressUpdate;
        public event Action<FileTransferSession>? OnTransferComplete;
        public event Action<FileTransferSession, string>? OnTransferError;

        public FileTransferClient(TcpConnection connection)
        {
            _connection = connection ?? throw new ArgumentNullException(nameof(connection));
            _connection.OnPacketReceived += HandlePacketReceived;
            _connection.OnDisconnected += HandleDisconnected;
        }

        public void SetTcpConnection(TcpConnection connection)
        {
            if (connection == null) throw new ArgumentNullException(nameof(connection));

            TcpConnection oldConn;
            lock (_connectionLock)
            {
                if (ReferenceEquals(_connection, connection)) return;
                oldConn = _connection;
                _connection = connection;
                _connection.OnPacketReceived += HandlePacketReceived;
                _connection.OnDisconnected += HandleDisconnected;
            }

            // The old connection's OnDisconnected stays subscribed: transfers still waiting on it end when it closes.
            oldConn.OnPacketReceived -= HandlePacketReceived;
        }

        public async Task<bool> UploadFileAsync(string filePath, string? destinationPath, Action<FileTransferSession>? onProgress)
        {
            var session = new FileTransferSession
            {
                FileName = Path.GetFileName(filePath),
                FilePath = filePath,
                Direction = FileTransferDirection.Upload,
                State = FileTransferState.Starting,
                StartTime = DateTime.UtcNow
            };
            var inbox = OpenInbox(session);

            try
            {
                session.TotalBytes = new FileInfo(filePath).Length;
                Log.Info($"[FileTransfer] Upload start: {filePath} ({session.TotalBytes} bytes) -> {destinationPath ?? "(default)"}");

                await SendAsync(PacketType.FileTransferStart, new FileTransferStartPacket
                {
                    SessionId = session.SessionId,
                    FileName = session.FileName,
                    FileSize = session.TotalBytes,
                    Direction = FileTransferDirection.Upload,
                    ChunkSize = session.ChunkSize,
                    DestinationPath = destinationPath ?? string.Empty
                }.Serialize()).ConfigureAwait(false);

                session.State = FileTransferState.Transferring;
                var buffer = new byte[session.ChunkSize];
                using (var stream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    for (int chunkIndex = 0; chunkIndex < session.TotalChunks; chunkIndex++)
                    {
                        int read = await stream.ReadAtLeastAsync(buffer, buffer.Length, throwOnEndOfStream: false).ConfigureAwait(false);
                        if (read == 0)
                            throw new IOException("File ended before its announced size");

                        await SendAsync(PacketType.FileTransferChunk, new FileTransferChunkPacket
                        {
                            SessionId = session.SessionId,
                            ChunkIndex = chunkIndex,
                            Data = buffer.AsSpan(0, read).ToArray()
                        }.Serialize()).ConfigureAwait(false);

                        await WaitForAckAsync(inbox, chunkIndex).ConfigureAwait(false);

                        session.CurrentChunk = chunkIndex + 1;
                        session.TransferredBytes += read;
                        OnProgressUpdate?.Invoke(session);
                        onProgress?.Invoke(session);
                    }
                }

                session.State = FileTransferState.Completing;
                session.FileHash = await Task.Run(() => FileHashUtil.ComputeSHA256(filePath)).ConfigureAwait(false);
                await SendAsync(PacketType.FileTransferComplete, new FileTransferCompletePacket
                {
                    SessionId = session.SessionId,
                    FileHash = session.FileHash,
                    Success = true
                }.Serialize()).ConfigureAwait(false);

                var reply = FileTransferCompletePacket.Deserialize(
                    await ReceiveExpectedAsync(inbox, PacketType.FileTransferComplete).ConfigureAwait(false));
                if (!reply.Success)
                    throw new IOException("Host could not verify the uploaded file");

                CompleteSession(session);
                return true;
            }
            catch (Exception ex)
            {
                await FailSessionAsync(session, ex).ConfigureAwait(false);
                return false;
            }
            finally
            {
                _inboxes.TryRemove(session.SessionId, out _);
            }
        }

        public async Task<bool> DownloadFileAsync(string remoteFilePath, string localSavePath, Action<FileTransferSession>? onProgress)
        {
            var session = new FileTransferSession
            {
                FileName = Path.GetFileName(remoteFilePath),
                FilePath = localSavePath,
                Direction = FileTransferDirection.Download,
                State = FileTransferState.Starting,
                StartTime = DateTime.UtcNow
            };
            var inbox = OpenInbox(session);

            try
            {
                Log.Info($"[FileTransfer] Download start: {remoteFilePath} -> {localSavePath}");

                await SendAsync(PacketType.FileTransferStart, new FileTransferStartPacket
                {
                    SessionId = session.SessionId,
                    FileName = remoteFilePath,
                    Direction = FileTransferDirection.Download,
                    ChunkSize = session.ChunkSize
                }.Serialize()).ConfigureAwait(false);

                var start = FileTransferStartPacket.Deserialize(
                    await ReceiveExpectedAsync(inbox, PacketType.FileTransferStart).ConfigureAwait(false));
                session.TotalBytes = start.FileSize;
                if (start.ChunkSize > 0)
                    session.ChunkSize = start.ChunkSize;
                session.State = FileTransferState.Transferring;

                FileTransferCompletePacket complete;
                using (var stream = new FileStream(localSavePath, FileMode.Create, FileAccess.Write, FileShare.None))
                {
                    while (true)
                    {
                        var (type, payload) = await ReceiveAsync(inbox).ConfigureAwait(false);
                        if (type == PacketType.FileTransferComplete)
                        {
                            complete = FileTransferCompletePacket.Deserialize(payload);
                            break;
                        }

                        if (type != PacketType.FileTransferChunk)
                            continue;

                        var chunk = FileTransferChunkPacket.Deserialize(payload);
                        stream.Position = (long)chunk.ChunkIndex * session.ChunkSize;
                        await stream.WriteAsync(chunk.Data).ConfigureAwait(false);

                        await SendAsync(PacketType.FileTransferAck, new FileTransferChunkPacket
                        {
                            SessionId = session.SessionId,
                            ChunkIndex = chunk.ChunkIndex
                        }.Serialize()).ConfigureAwait(false);

                        session.CurrentChunk = chunk.ChunkIndex + 1;
                        session.TransferredBytes += chunk.Data.Length;
                        OnProgressUpdate?.Invoke(session);
                        onProgress?.Invoke(session);
                    }
                }

                session.State = FileTransferState.Completing;
                if (!complete.Success)
                    throw new IOException("Host reported the download as failed");

                session.FileHash = await Task.Run(() => FileHashUtil.ComputeSHA256(localSavePath)).ConfigureAwait(false);
                bool hashMatches = string.Equals(session.FileHash, complete.FileHash, StringComparison.OrdinalIgnoreCase);
                await SendAsync(PacketType.FileTransferComplete, new FileTransferCompletePacket
                {
                    SessionId = session.SessionId,
                    FileHash = session.FileHash,
                    Success = hashMatches
                }.Serialize()).ConfigureAwait(false);

                if (!hashMatches)
                    throw new IOException($"Hash mismatch: host {complete.FileHash}, local {session.FileHash}");

                CompleteSession(session);
                return true;
            }
            catch (Exception ex)
            {
                await FailSessionAsync(session, ex).ConfigureAwait(false);
                return false;
            }
            finally
            {
                _inboxes.TryRemove(session.SessionId, out _);
            }
        }

        private Channel<(PacketType Type, byte[] Payload)> OpenInbox(FileTransferSession session)
        {
            var inbox = Channel.CreateUnbounded<(PacketType Type, byte[] Payload)>();
            _inboxes[session.SessionId] = inbox;
            if (!_connection.IsConnected)
            {
                HandleDisconnected();
            }
            return inbox;
        }

        /// <summary>
        /// TransferProgressForm's cancel: every transfer in flight ends at once, also while it waits for the host's answer,
        /// as Cancelled, and tells the host with FileTransferCancel.
        /// </summary>
        public void CancelTransfers()
        {
            foreach (var inbox in _inboxes.Values)
            {
                inbox.Writer.TryComplete(new OperationCanceledException("Cancelled by the user"));
            }
        }

        /// <summary>No answer comes on a closed connection: the transfers waiting on it end with an error.</summary>
        private void HandleDisconnected()
        {
            foreach (var (sessionId, inbox) in _inboxes)
            {
                var error = new FileTransferChunkPacket { SessionId = sessionId, Data = Encoding.UTF8.GetBytes("Control connection closed") };
                inbox.Writer.TryWrite((PacketType.FileTransferError, error.Serialize()));
            }
        }

        private void HandlePacketReceived(PacketType type, ReadOnlyMemory<byte> payload)
        {
            if (type != PacketType.FileTransferStart &&
                type != PacketType.FileTransferChunk &&
                type != PacketType.FileTransferAck &&
                type != PacketType.FileTransferComplete &&
                type != PacketType.FileTransferCancel &&
                type != PacketType.FileTransferError)
            {
                return;
            }

            // Every FileTransfer* payload starts with [2-byte SessionId length][SessionId].
            var span = payload.Span;
            int sessionLength = BitConverter.ToUInt16(span.Slice(0, 2));
            var sessionId = Encoding.UTF8.GetString(span.Slice(2, sessionLength));

            // Packets of sessions this client doesn't run (finished, or another client's) are ignored.
            if (_inboxes.TryGetValue(sessionId, out var inbox))
            {
                inbox.Writer.TryWrite((type, payload.ToArray()));
            }
        }

        private async Task SendAsync(PacketType type, byte[] payload)
        {
            TcpConnection connection;
            lock (_connectionLock)
            {
                connection = _connection;
            }

            await connection.SendPacketAsync(type, payload).ConfigureAwait(false);
        }

        private static async Task<(PacketType Type, byte[] Payload)> ReceiveAsync(Channel<(PacketType Type, byte[] Payload)> inbox)
        {
            var item = await inbox.Reader.ReadAsync().ConfigureAwait(false);

            if (item.Type == PacketType.FileTransferError || item.Type == PacketType.FileTransferCancel)
            {
                var abort = FileTransferChunkPacket.Deserialize(item.Payload);
                throw new IOException(abort.Data.Length > 0
                    ? Encoding.UTF8.GetString(abort.Data)
                    : $"Transfer aborted by host ({item.Type})");
            }

            return item;
        }

        private static async Task<byte[]> ReceiveExpectedAsync(Channel<(PacketType Type, byte[] Payload)> inbox, PacketType expected)
        {
            while (true)
            {
                var (type, payload) = await ReceiveAsync(inbox).ConfigureAwait(false);
                if (type == expected)
                    return payload;
            }
        }

        private static async Task WaitForAckAsync(Channel<(PacketType Type, byte[] Payload)> inbox, int chunkIndex)
        {
            while (true)
            {
                var ack = FileTransferChunkPacket.Deserialize(
                    await ReceiveExpectedAsync(inbox, PacketType.FileTransferAck).ConfigureAwait(false));
                if (ack.ChunkIndex == chunkIndex)
                    return;
            }
        }

        private void CompleteSession(FileTransferSession session)
        {
            session.State = FileTransferState.Completed;
            session.EndTime = DateTime.UtcNow;
            Log.Info($"[FileTransfer] {session.Direction} complete: {session.FileName} ({session.TransferredBytes} bytes, {session.SpeedMBps:F1} MB/s, sha256={session.FileHash})");
            OnTransferComplete?.Invoke(session);
        }

        private async Task FailSessionAsync(FileTransferSession session, Exception ex)
        {
            session.State = ex is OperationCanceledException ? FileTransferState.Cancelled : FileTransferState.Error;
            session.ErrorMessage = ex.Message;
            session.EndTime = DateTime.UtcNow;
            Log.Warning($"[FileTransfer] {session.Direction} {session.State}: {session.FileName}: {ex.Message}");
            if (session.State == FileTransferState.Cancelled)
            {
                // Let the host drop its partial file.
                await SendAsync(PacketType.FileTransferCancel, new FileTransferChunkPacket { SessionId = session.SessionId }.Serialize()).ConfigureAwait(false);
            }
            OnTransferError?.Invoke(session, ex.Message);
        }
    }
}
