/*
 * Declares a client file-transfer session bound to a TCP control connection through
 * SetControlConnection. It sends typed packets, uploads and downloads files, and requests
 * clipboard content to a destination path. Progress, completion, errors and received packets are
 * reported through events.
 */
using System;
using System.Threading.Tasks;
using ZalmeTro.FileTransfer;
using ZalmeTro.Guest.Network;
using ZalmeTro.Network.Protocol;

namespace ZalmeTro.Guest.FileTransfer
{
    public interface IClientFileTransferSession
    {
        event Action<FileTransferSession> OnProgressUpdate;
        event Action<FileTransferSession> OnTransferComplete;
        event Action<FileTransferSession, string> OnTransferError;
        event Action<PacketType, ReadOnlyMemory<byte>> OnPacketReceived;

        void SetControlConnection(TcpConnection connection);
        ValueTask SendPacketAsync(PacketType type, ReadOnlyMemory<byte> payload);
        Task RequestClipboardAsync(string destinationPath);
        Task<bool> UploadFileAsync(string filePath, string destinationPath = null);
        Task<bool> DownloadFileAsync(string remoteFilePath, string localSavePath);
        void CancelTransfers();
    }
}
