/*
 * Reports the end of a transfer session as the session id, a hash string and a success flag.
 * Serialize packs them into one byte array with a length prefix on each string, and Deserialize
 * reads the fields back in the same order.
 */
using System;
using System.Text;

namespace ZalmeTro.FileTransfer;

public class FileTransferCompletePacket
{
    public string SessionId { get; set; } = string.Empty;
    public string FileHash { get; set; } = string.Empty;
    public bool Success { get; set; }

    public byte[] Serialize()
    {
        var sessionBytes = Encoding.UTF8.GetBytes(SessionId);
        var hashBytes = Encoding.UTF8.GetBytes(FileHash);
        // [2-byte sessionLen][session][2-byte hashLen][hash][1 byte success]
        var buf = new byte[2 + sessionBytes.Length + 2 + hashBytes.Length + 1];
        // Example: a 32-byte session id and a 64-character hex hash give 2 + 32 + 2 + 64 + 1 = 101
        // bytes.
        int offset = 0;
        BitConverter.GetBytes((ushort)sessionBytes.Length).CopyTo(buf, offset); offset += 2;
        sessionBytes.CopyTo(buf, offset); offset += sessionBytes.Length;
        BitConverter.GetBytes((ushort)hashBytes.Length).CopyTo(buf, offset); offset += 2;
        hashBytes.CopyTo(buf, offset); offset += hashBytes.Length;
        // The final byte holds the flag as 1 or 0.
        buf[offset] = (byte)(Success ? 1 : 0);
        return buf;
    }

    public static FileTransferCompletePacket Deserialize(byte[] data)
    {
        int offset = 0;
        var sessionLen = BitConverter.ToUInt16(data, offset); offset += 2;
        var sessionId = Encoding.UTF8.GetString(data, offset, sessionLen); offset += sessionLen;
        var hashLen = BitConverter.ToUInt16(data, offset); offset += 2;
        var fileHash = Encoding.UTF8.GetString(data, offset, hashLen); offset += hashLen;
        // Only the value 1 counts as success, and any other byte reads as false.
        bool success = data[offset] == 1;
        return new FileTransferCompletePacket { SessionId = sessionId, FileHash = fileHash, Success = success };
    }
}
