namespace ZalmeTro.Network.Protocol;

/// <summary>
/// 클립보드 붙여넣기 패킷
/// </summary>
public class ClipboardPastePacket
{
    public string DestinationPath { get; set; } = string.Empty;
    public List<ClipboardFileInfo> Files { get; set; } = new();

    public byte[] Serialize()
    {
        using var stream = new MemoryStream();
        using var writer = new BinaryWriter(stream);

        writer.Write(DestinationPath);
        writer.Write(Files.Count);
        foreach (var file in Files)
        {
            writer.Write(file.RelativePath);
            writer.Write(file.IsDirectory);

            // Directories carry no length or content. Deserialize checks the same flag, so both
            // branches must stay identical.
            if (!file.IsDirectory)
            {
                writer.Write(file.Content.Length);
                writer.Write(file.Content);
            }
        }

        return stream.ToArray();
    }

    public static ClipboardPastePacket Deserialize(byte[] data)
    {
        using var stream = new MemoryStream(data);
        using var reader = new BinaryReader(stream);

        var packet = new ClipboardPastePacket();

        packet.DestinationPath = reader.ReadString();

        int fileCount = reader.ReadInt32();
        for (int i = 0; i < fileCount; i++)
        {
            var fileInfo = new ClipboardFileInfo
            {
                RelativePath = reader.ReadString(),
                IsDirectory = reader.ReadBoolean()
            };

            if (!fileInfo.IsDirectory)
            {
                int length = reader.ReadInt32();
                // ReadBytes returns fewer bytes than requested if the stream ends early, so
                // Content may be shorter than length.
                fileInfo.Content = reader.ReadBytes(length);
            }

            packet.Files.Add(fileInfo);
        }

        return packet;
    }
}
