// ZalmeTro.Shared/Network/Protocol/ClipboardPacket.cs
// 클립보드 전송을 위한 패킷 구조 정의

namespace ZalmeTro.Network.Protocol;

/// <summary>
/// 클립보드 데이터 타입
/// </summary>
public enum ClipboardDataType : byte
{
    /// <summary>
    /// Zero is left unassigned, so a default or zeroed DataType matches no named member.
    /// </summary>
    Text = 1,        // UTF-8 문자열
    Image = 2,       // 이미지
    Files = 3        // 파일 목록
}

/// <summary>
/// 클립보드 패킷 헤더
/// </summary>
public struct ClipboardPacket
{
    public ClipboardDataType DataType;  // 1 byte
    public byte[] Data;                  // Variable length

    // 헤더 크기 (데이터 제외): DataType(1) + DataLength(4) = 5 bytes
    public const int HeaderSize = 5;
}
