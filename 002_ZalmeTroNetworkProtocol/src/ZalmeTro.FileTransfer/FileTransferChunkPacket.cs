/*
 * Carries one piece of a transferred file, tagged with its session id and chunk index, and
 * converts it to and from a flat byte array. The lengths and index are written with BitConverter
 * in the machine's byte order, and Deserialize reads the fields in the same order.
 */
using System;
using System.Text;

namespace ZalmeTro.FileTransfer;

public class FileTransferChunkPacket
{
    public string SessionId { get; set; } = string.Empty;
    public int ChunkIndex { get; set; }
    public byte[] Data { get; set; } = Array.Empty<byte>();

    /// <summary>
    /// Serialize to wire format: [2-byte SessionId length][SessionId][4-byte ChunkIndex][...Data]
    /// </summary>
    public byte[] Serialize()
    {
        var sessionBytes = Encoding.UTF8.GetBytes(SessionId);
        // Example: a 32-byte session id and 1000 data bytes give 2 + 32 + 4 + 1000 = 1038 bytes.
        var buf = new byte[2 + sessionBytes.Length + 4 + Data.Length];
        int offset = 0;
        BitConverter.GetBytes((ushort)sessionBytes.Length).CopyTo(buf, offset); offset += 2;
        sessionBytes.CopyTo(buf, offset); offset += sessionBytes.Length;
        BitConverter.GetBytes(ChunkIndex).CopyTo(buf, offset); offset += 4;
        Data.CopyTo(buf, offset);
        return buf;
    }

    public static FileTransferChunkPacket Deserialize(byte[] data)
    {
        int offset = 0;
        var sessionLen = BitConverter.ToUInt16(data, offset); offset += 2;
        var sessionId = Encoding.UTF8.GetString(data, offset, sessionLen); offset += sessionLen;
        var chunkIndex = BitConverter.ToInt32(data, offset); offset += 4;
        // No length field precedes the data, so every byte after the index belongs to the chunk,
        // and a packet ending at the index yields an empty Data array.
        var chunkData = new byte[data.Length - offset];
        Array.Copy(data, offset, chunkData, 0, chunkData.Length);
        return new FileTransferChunkPacket { SessionId = sessionId, ChunkIndex = chunkIndex, Data = chunkData };
    }
}
