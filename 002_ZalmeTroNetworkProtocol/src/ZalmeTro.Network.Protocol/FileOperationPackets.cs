using System;
using System.Text;

namespace ZalmeTro.Network.Protocol;

[System.Serializable]
public class FileRenamePacket
{
    public string FilePath { get; set; } = "";
    public string NewName { get; set; } = "";

    public byte[] Serialize()
    {
        byte[] filePathBytes = Encoding.UTF8.GetBytes(FilePath);
        byte[] newNameBytes = Encoding.UTF8.GetBytes(NewName);

        // Two length-prefixed UTF-8 strings back to back: path first, then the new name.
        byte[] packet = new byte[4 + filePathBytes.Length + 4 + newNameBytes.Length];
        int offset = 0;

        BitConverter.GetBytes(filePathBytes.Length).CopyTo(packet, offset);
        offset += 4;
        filePathBytes.CopyTo(packet, offset);
        offset += filePathBytes.Length;

        BitConverter.GetBytes(newNameBytes.Length).CopyTo(packet, offset);
        offset += 4;
        newNameBytes.CopyTo(packet, offset);

        return packet;
    }

    public static FileRenamePacket Deserialize(byte[] data)
    {
        int offset = 0;

        int filePathLength = BitConverter.ToInt32(data, offset);
        offset += 4;
        string filePath = Encoding.UTF8.GetString(data, offset, filePathLength);
        offset += filePathLength;

        int newNameLength = BitConverter.ToInt32(data, offset);
        offset += 4;
        string newName = Encoding.UTF8.GetString(data, offset, newNameLength);

        return new FileRenamePacket
        {
            FilePath = filePath,
            NewName = newName
        };
    }
}

/// <summary>
/// 파일 삭제 패킷
/// </summary>
[System.Serializable]
public class FileDeletePacket
{
    public string FilePath { get; set; } = "";

    public byte[] Serialize()
    {
        byte[] filePathBytes = Encoding.UTF8.GetBytes(FilePath);
        byte[] packet = new byte[4 + filePathBytes.Length];

        BitConverter.GetBytes(filePathBytes.Length).CopyTo(packet, 0);
        filePathBytes.CopyTo(packet, 4);

        return packet;
    }

    public static FileDeletePacket Deserialize(byte[] data)
    {
        // Input shorter than 4 bytes, or a length running past the end, throws from BitConverter
        // or GetString.
        int filePathLength = BitConverter.ToInt32(data, 0);
        string filePath = Encoding.UTF8.GetString(data, 4, filePathLength);

        return new FileDeletePacket { FilePath = filePath };
    }
}

/// <summary>
/// 폴더 생성 패킷
/// </summary>
[System.Serializable]
public class FileCreateFolderPacket
{
    public string FolderPath { get; set; } = "";

    public byte[] Serialize()
    {
        byte[] folderPathBytes = Encoding.UTF8.GetBytes(FolderPath);
        byte[] packet = new byte[4 + folderPathBytes.Length];

        BitConverter.GetBytes(folderPathBytes.Length).CopyTo(packet, 0);
        folderPathBytes.CopyTo(packet, 4);

        return packet;
    }

    public static FileCreateFolderPacket Deserialize(byte[] data)
    {
        int folderPathLength = BitConverter.ToInt32(data, 0);
        string folderPath = Encoding.UTF8.GetString(data, 4, folderPathLength);

        return new FileCreateFolderPacket { FolderPath = folderPath };
    }
}

/// <summary>
/// 파일 작업 결과 패킷 (공통)
/// </summary>
[System.Serializable]
public class FileOperationResultPacket
{
    public bool Success { get; set; }
    public string Message { get; set; } = "";

    public byte[] Serialize()
    {
        byte[] messageBytes = Encoding.UTF8.GetBytes(Message);
        // Layout: 1 success byte, Int32 message length at offset 1, message from offset 5. For
        // example, "OK" gives 7 bytes.
        byte[] packet = new byte[1 + 4 + messageBytes.Length];

        packet[0] = (byte)(Success ? 1 : 0);
        BitConverter.GetBytes(messageBytes.Length).CopyTo(packet, 1);
        messageBytes.CopyTo(packet, 5);

        return packet;
    }

    public static FileOperationResultPacket Deserialize(byte[] data)
    {
        // Only the byte 1 means success.
        bool success = data[0] == 1;
        int messageLength = BitConverter.ToInt32(data, 1);
        // A zero length skips decoding and gives an empty message.
        string message = messageLength > 0 ? Encoding.UTF8.GetString(data, 5, messageLength) : "";

        return new FileOperationResultPacket
        {
            Success = success,
            Message = message
        };
    }
}
