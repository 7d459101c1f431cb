/*
 * Describes a transfer before any chunk is sent: the session id, file name, size, direction, chunk
 * size and an optional destination directory. Serialize writes the strings as UTF-8 with a
 * two-byte length prefix and writes the numbers with BitConverter. Deserialize reads the fields
 * back in the same order. It also accepts a buffer that ends right after ChunkSize, which leaves
 * the destination path empty.
 */
using System;
using System.Text;

namespace ZalmeTro.FileTransfer;

public class FileTransferStartPacket
{
    public string SessionId { get; set; } = string.Empty;
    public string FileName { get; set; } = string.Empty;
    public long FileSize { get; set; }
    public FileTransferDirection Direction { get; set; }
    public int ChunkSize { get; set; } = 2 * 1024 * 1024;

    /// <summary>
    /// Destination directory on the receiving peer. Optional when reading, so
    /// packets from peers that don't write this field still deserialize.
    /// </summary>
    public string DestinationPath { get; set; } = string.Empty;

    /// <summary>
    /// Serialize to wire format: [2-byte SessionId length][SessionId][2-byte FileName length][FileName]
    /// [8-byte FileSize][1-byte Direction][4-byte ChunkSize][2-byte DestinationPath length][DestinationPath].
    /// </summary>
    public byte[] Serialize()
    {
        var sessionBytes = Encoding.UTF8.GetBytes(SessionId);
        var nameBytes = Encoding.UTF8.GetBytes(FileName);
        var destBytes = Encoding.UTF8.GetBytes(DestinationPath);
        // The fixed fields take 2+2+8+1+4+2 = 19 bytes, plus the three strings. For example, a
        // 32-byte id, an 8-byte name and an empty path give 59 bytes.
        var buf = new byte[2 + sessionBytes.Length + 2 + nameBytes.Length + 8 + 1 + 4 + 2 + destBytes.Length];
        int offset = 0;
        BitConverter.GetBytes((ushort)sessionBytes.Length).CopyTo(buf, offset); offset += 2;
        sessionBytes.CopyTo(buf, offset); offset += sessionBytes.Length;
        BitConverter.GetBytes((ushort)nameBytes.Length).CopyTo(buf, offset); offset += 2;
        nameBytes.CopyTo(buf, offset); offset += nameBytes.Length;
        // FileSize takes eight bytes because it is a long, so sizes above 4 GB fit.
        BitConverter.GetBytes(FileSize).CopyTo(buf, offset); offset += 8;
        // Direction is narrowed to one byte, so it round-trips only for enum values from 0 to 255.
        buf[offset++] = (byte)Direction;
        BitConverter.GetBytes(ChunkSize).CopyTo(buf, offset); offset += 4;
        BitConverter.GetBytes((ushort)destBytes.Length).CopyTo(buf, offset); offset += 2;
        destBytes.CopyTo(buf, offset);
        return buf;
    }

    public static FileTransferStartPacket Deserialize(byte[] data)
    {
        int offset = 0;
        var sessionLen = BitConverter.ToUInt16(data, offset); offset += 2;
        var sessionId = Encoding.UTF8.GetString(data, offset, sessionLen); offset += sessionLen;
        var nameLen = BitConverter.ToUInt16(data, offset); offset += 2;
        var fileName = Encoding.UTF8.GetString(data, offset, nameLen); offset += nameLen;
        var fileSize = BitConverter.ToInt64(data, offset); offset += 8;
        var direction = (FileTransferDirection)data[offset++];
        var chunkSize = BitConverter.ToInt32(data, offset); offset += 4;
        // DestinationPath is optional for backward-compat with older peers which don't write it.
        string destinationPath = string.Empty;
        // If the buffer stops right after ChunkSize, the path stays empty and no further bytes are
        // read.
        if (offset < data.Length)
        {
            var destLen = BitConverter.ToUInt16(data, offset); offset += 2;
            // A zero length, or a length that runs past the end of the buffer, leaves the path
            // empty instead of throwing.
            if (destLen > 0 && offset + destLen <= data.Length)
            {
                destinationPath = Encoding.UTF8.GetString(data, offset, destLen);
            }
        }
        return new FileTransferStartPacket
        {
            SessionId = sessionId,
            FileName = fileName,
            FileSize = fileSize,
            Direction = direction,
            ChunkSize = chunkSize,
            DestinationPath = destinationPath,
        };
    }
}
