using System.Text;

namespace ZalmeTro.Network.Protocol;

/// <summary>
/// 연결 거부 패킷
/// </summary>
public static class ConnectionRejectedPacket
{
    /// <summary>
    /// 연결 거부 사유
    /// </summary>
    public enum RejectReason : byte
    {
        /// <summary>
        /// 이미 연결된 Guest
        /// </summary>
        AlreadyConnected = 1,

        /// <summary>
        /// 권한 없음
        /// </summary>
        Unauthorized = 2,

        /// <summary>
        /// 서버 가득참
        /// </summary>
        ServerFull = 3,

        /// <summary>
        /// 유지보수 모드
        /// </summary>
        MaintenanceMode = 4,

        /// <summary>
        /// 버전 불일치
        /// </summary>
        VersionMismatch = 5,

        /// <summary>
        /// 기타
        /// </summary>
        Other = 99
    }

    /// <summary>
    /// 연결 거부 패킷 직렬화
    /// </summary>
    public static byte[] Serialize(RejectReason reason, string message)
    {
        using var ms = new MemoryStream();
        using var writer = new BinaryWriter(ms);

        writer.Write((byte)reason);

        var messageBytes = Encoding.UTF8.GetBytes(message);
        // The prefix is 16 bits, so the message is limited to 65535 UTF-8 bytes.
        writer.Write((ushort)messageBytes.Length);
        writer.Write(messageBytes);

        return ms.ToArray();
    }

    /// <summary>
    /// 연결 거부 패킷 역직렬화
    /// </summary>
    public static (RejectReason reason, string message) Deserialize(ReadOnlySpan<byte> data)
    {
        // The minimum is three bytes: the reason byte plus the two-byte length. Shorter input
        // returns Other instead of throwing.
        if (data.Length < 3)
            return (RejectReason.Other, "Invalid packet");

        var reason = (RejectReason)data[0];
        var messageLength = BitConverter.ToUInt16(data.Slice(1, 2));

        // A truncated message keeps the parsed reason and substitutes fixed text.
        if (data.Length < 3 + messageLength)
            return (reason, "Incomplete message");

        var message = Encoding.UTF8.GetString(data.Slice(3, messageLength));

        return (reason, message);
    }
}
