using System.Text;

namespace ZalmeTro.Network.Protocol;

[System.Serializable]
public class RequestFileListPacket
{
    public string Path { get; set; } = "";

    public byte[] Serialize()
    {
        byte[] pathBytes = Encoding.UTF8.GetBytes(Path);
        // Layout: Int32 byte length in BitConverter machine order, then the UTF-8 path. For
        // example, "C:\" becomes 4 + 3 = 7 bytes.
        byte[] packet = new byte[4 + pathBytes.Length];
        BitConverter.GetBytes(pathBytes.Length).CopyTo(packet, 0);
        pathBytes.CopyTo(packet, 4);
        return packet;
    }

    public static RequestFileListPacket Deserialize(byte[] data)
    {
        if (data.Length < 4)
            throw new ArgumentException("Invalid packet size");

        int pathLength = BitConverter.ToInt32(data, 0);
        // A zero, negative or overlong length gives an empty path instead of an exception.
        string path = pathLength > 0 && data.Length >= 4 + pathLength 
            ? Encoding.UTF8.GetString(data, 4, pathLength) 
            : "";

        return new RequestFileListPacket { Path = path };
    }
}

/// <summary>
/// 파일 항목 정보
/// </summary>
[System.Serializable]
public class FileItemInfo
{
    public string Filename { get; set; } = "";
    public bool IsDirectory { get; set; }
    public bool IsHidden { get; set; }
    public long Size { get; set; } = 0;
    public string LastWriteTime { get; set; } = "";
    public int IconIndex {get; set; } = -1;

    public byte[] Serialize()
    {
        byte[] filenameBytes = Encoding.UTF8.GetBytes(Filename);
        byte[] lastWriteBytes = Encoding.UTF8.GetBytes(LastWriteTime);

        // The fixed part is 22 bytes: name length 4, two flag bytes, Size 8, time length 4,
        // IconIndex 4. For example, name "a.txt" with an empty time gives 27 bytes.
        byte[] packet = new byte[4 + filenameBytes.Length + 1 + 1 + 8 + 4 + lastWriteBytes.Length + 4];
        int offset = 0;

        BitConverter.GetBytes(filenameBytes.Length).CopyTo(packet, offset);
        offset += 4;
        filenameBytes.CopyTo(packet, offset);
        offset += filenameBytes.Length;

        packet[offset++] = (byte)(IsDirectory ? 1 : 0);
        packet[offset++] = (byte)(IsHidden ? 1 : 0);

        BitConverter.GetBytes(Size).CopyTo(packet, offset);
        offset += 8;

        BitConverter.GetBytes(lastWriteBytes.Length).CopyTo(packet, offset);
        offset += 4;
        lastWriteBytes.CopyTo(packet, offset);
        offset += lastWriteBytes.Length;

        BitConverter.GetBytes(IconIndex).CopyTo(packet, offset);

        return packet;
    }

    /// <summary>
    /// Reads one item at offset and advances offset past it, so items can be read back to back from
    /// one buffer.
    /// </summary>
    public static FileItemInfo Deserialize(byte[] data, ref int offset)
    {
        var info = new FileItemInfo();

        int filenameLength = BitConverter.ToInt32(data, offset);
        offset += 4;
        info.Filename = Encoding.UTF8.GetString(data, offset, filenameLength);
        offset += filenameLength;

        // Only the byte 1 counts as true.
        info.IsDirectory = data[offset++] == 1;
        info.IsHidden = data[offset++] == 1;

        info.Size = BitConverter.ToInt64(data, offset);
        offset += 8;

        int lastWriteLength = BitConverter.ToInt32(data, offset);
        offset += 4;
        info.LastWriteTime = Encoding.UTF8.GetString(data, offset, lastWriteLength);
        offset += lastWriteLength;

        info.IconIndex = BitConverter.ToInt32(data, offset);
        offset += 4;

        return info;
    }
}

/// <summary>
/// 파일 목록 응답 패킷
/// </summary>
[System.Serializable]
public class FileListDataPacket
{
    public string Path { get; set; } = "";
    public List<byte[]> IconList{get;set;} = new();
    public List<FileItemInfo> Files { get; set; } = new();

    public byte[] Serialize()
    {
        byte[] pathBytes = Encoding.UTF8.GetBytes(Path);

        // Covers the path length prefix, the path, and the Int32 file count. The icon count is
        // added below.
        int totalSize = 4 + pathBytes.Length + 4;

        foreach(var icon in IconList)
        {
            totalSize += 4 + icon.Length;
        }

        totalSize += 4; // IconCount
        
        // Each item is serialized once here to size the buffer, and the same bytes are copied
        // below.
        var fileDataList = new List<byte[]>();
        foreach (var file in Files)
        {
            var fileData = file.Serialize();
            fileDataList.Add(fileData);
            totalSize += fileData.Length;
        }

        byte[] packet = new byte[totalSize];
        int offset = 0;

        BitConverter.GetBytes(pathBytes.Length).CopyTo(packet, offset);
        offset += 4;
        pathBytes.CopyTo(packet, offset);
        offset += pathBytes.Length;

        // Wire order is path, icon count, length-prefixed icons, file count, then items.
        // Deserialize reads in the same order.
        BitConverter.GetBytes(IconList.Count).CopyTo(packet, offset);
        offset += 4;

        foreach (var icon in IconList)
        {
            BitConverter.GetBytes(icon.Length).CopyTo(packet, offset);
            offset += 4;
            icon.CopyTo(packet, offset);
            offset += icon.Length;
        }

        BitConverter.GetBytes(Files.Count).CopyTo(packet, offset);
        offset += 4;

        foreach (var fileData in fileDataList)
        {
            fileData.CopyTo(packet, offset);
            offset += fileData.Length;
        }

        return packet;
    }

    public static FileListDataPacket Deserialize(byte[] data)
    {
        var packet = new FileListDataPacket();
        int offset = 0;

        int pathLength = BitConverter.ToInt32(data, offset);
        offset += 4;
        packet.Path = Encoding.UTF8.GetString(data, offset, pathLength);
        offset += pathLength;

        int iconCount = BitConverter.ToInt32(data, offset);
        offset += 4;
        for(int i = 0; i < iconCount; i++)
        {
            int iconSize = BitConverter.ToInt32(data, offset);
            offset += 4;

            byte[] iconData = new byte[iconSize];
            Array.Copy(data, offset, iconData, 0, iconSize);
            
            offset += iconSize;
            packet.IconList.Add(iconData);
        }

        int fileCount = BitConverter.ToInt32(data, offset);
        offset += 4;

        for (int i = 0; i < fileCount; i++)
        {
            // Each call advances offset by exactly the bytes that item occupies.
            var fileInfo = FileItemInfo.Deserialize(data, ref offset);
            packet.Files.Add(fileInfo);
        }

        return packet;
    }
}
