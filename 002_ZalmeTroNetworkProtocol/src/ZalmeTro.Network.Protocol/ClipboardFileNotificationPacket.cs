namespace ZalmeTro.Network.Protocol;

/// <summary>
/// 클립보드 파일 알림 패킷
/// </summary>
public class ClipboardFileNotificationPacket
{
    public List<string> FileNames { get; set; } = new();
    public int FileCount => FileNames.Count;

    /// <summary>
    /// Layout: Int32 count, then each name as a BinaryWriter length-prefixed UTF-8 string.
    /// </summary>
    public byte[] Serialize()
    {
        using var stream = new MemoryStream();
        using var writer = new BinaryWriter(stream);

        // 파일명 전송
        writer.Write(FileNames.Count);
        foreach (var fileName in FileNames)
        {
            writer.Write(fileName);
        }

        return stream.ToArray();
    }

    public static ClipboardFileNotificationPacket Deserialize(byte[] data)
    {
        // Four bytes is the minimum, because even an empty list writes its Int32 count.
        if (data == null || data.Length < 4)
            throw new ArgumentException("Invalid packet data");

        using var stream = new MemoryStream(data);
        using var reader = new BinaryReader(stream);

        var packet = new ClipboardFileNotificationPacket();

        int fileCount = reader.ReadInt32();
        for (int i = 0; i < fileCount; i++)
        {
            packet.FileNames.Add(reader.ReadString());
        }

        return packet;
    }
}
