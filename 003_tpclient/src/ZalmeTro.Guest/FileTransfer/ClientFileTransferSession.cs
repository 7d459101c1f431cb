/*
 * Wraps one TCP control connection for the guest side. Uploads, downloads and cancellation go
 * through an inner FileTransferClient, and its progress, completion and error events are raised
 * again from this class. Every packet the current connection receives is passed on through
 * OnPacketReceived. SetControlConnection can swap the connection at runtime, moving both the
 * packet handler and the inner client to the new one. Dispose detaches the handler from whichever
 * connection is current at that moment.
 */
using ZalmeTro.FileTransfer;
using ZalmeTro.Network.Protocol;
using ZalmeTro.Guest.Network;

namespace ZalmeTro.Guest.FileTransfer;

public sealed class ClientFileTransferSession : IClientFileTransferSession, IDisposable
{
    /// <summary>
    /// Not readonly because SetControlConnection replaces it. Reads and writes go through
    /// _connectionLock so a swap and a send never see a half-changed state.
    /// </summary>
    private TcpConnection _connection;
    private readonly FileTransferClient _client;
    private readonly object _connectionLock = new();

    public ClientFileTransferSession(TcpConnection connection)
    {
        _connection = connection ?? throw new ArgumentNullException(nameof(connection));

        _client = new FileTransferClient(connection);
        // The lambdas read this class's events when they fire, so handlers attached after
        // construction still receive the inner client's notifications.
        _client.OnProgressUpdate += s => OnProgressUpdate?.Invoke(s);
        _client.OnTransferComplete += s => OnTransferComplete?.Invoke(s);
        _client.OnTransferError += (s, e) => OnTransferError?.Invoke(s, e);

        _connection.OnPacketReceived += HandlePacketReceived;
    }

    public event Action<FileTransferSession>? OnProgressUpdate;
    public event Action<FileTransferSession>? OnTransferComplete;
    public event Action<FileTransferSession, string>? OnTransferError;
    public event Action<PacketType, ReadOnlyMemory<byte>>? OnPacketReceived;


    public void SetControlConnection(TcpConnection connection)
    {
        if (connection == null) throw new ArgumentNullException(nameof(connection));

        TcpConnection oldConn;
        lock (_connectionLock)
        {
            // Returning on the same instance keeps HandlePacketReceived from being attached twice,
            // which would forward each packet twice.
            if (ReferenceEquals(_connection, connection)) return;
            oldConn = _connection;
            _connection = connection;
            _connection.OnPacketReceived += HandlePacketReceived;
        }

        // The old connection is detached outside the lock. Until then both connections may forward
        // packets, so a late packet from the old one can still arrive.
        oldConn.OnPacketReceived -= HandlePacketReceived;

        // The inner client is moved last, so transfers switch only after packet forwarding already
        // follows the new connection.
        _client.SetTcpConnection(connection);
    }

    public Task<bool> UploadFileAsync(string filePath, string? destinationPath = null)
    {
        return _client.UploadFileAsync(filePath, destinationPath, null);
    }

    public Task<bool> DownloadFileAsync(string remoteFilePath, string localSavePath)
    {
        return _client.DownloadFileAsync(remoteFilePath, localSavePath, null);
    }

    public void CancelTransfers()
    {
        _client.CancelTransfers();
    }

    public ValueTask SendPacketAsync(PacketType type, ReadOnlyMemory<byte> payload)
    {
        lock (_connectionLock)
        {
            // The lock only covers choosing the connection and starting the send. The returned
            // ValueTask completes after the lock is released, so a swap during a send does not
            // block.
            return _connection.SendPacketAsync(type, payload);
        }
    }

    public async Task RequestClipboardAsync(string? destinationPath)
    {
        var packet = new RequestClipboardPacket { DestinationPath = destinationPath };
        await SendPacketAsync(PacketType.RequestClipboard, packet.Serialize()).ConfigureAwait(false);
    }

    private void HandlePacketReceived(PacketType type, ReadOnlyMemory<byte> payload)
    {
        OnPacketReceived?.Invoke(type, payload);
    }

    public void Dispose()
    {
        lock (_connectionLock)
        {
            // Only the handler is detached here. Neither the connection nor the inner client is
            // disposed by this method.
            _connection.OnPacketReceived -= HandlePacketReceived;
        }
    }
}
