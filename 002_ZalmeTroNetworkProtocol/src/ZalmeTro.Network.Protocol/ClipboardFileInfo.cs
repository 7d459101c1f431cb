namespace ZalmeTro.Network.Protocol;

/// <summary>
/// 클립보드 파일 정보
/// </summary>
public class ClipboardFileInfo
{
    public string RelativePath { get; set; } = string.Empty;
    public bool IsDirectory { get; set; }
    /// <summary>
    /// Only used for files: ClipboardPastePacket neither writes nor reads Content for directories.
    /// </summary>
    public byte[] Content { get; set; } = Array.Empty<byte>();
}
