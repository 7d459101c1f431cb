namespace ZalmeTro.Network.Protocol;

/// <summary>
/// 클립보드 요청 패킷
/// </summary>
public class RequestClipboardPacket
{
    public string DestinationPath { get; set; } = string.Empty;

    public byte[] Serialize()
    {
        var pathBytes = System.Text.Encoding.UTF8.GetBytes(DestinationPath);
        // Same layout as RequestFileListPacket: Int32 length, then the UTF-8 bytes.
        var data = new byte[4 + pathBytes.Length];
        BitConverter.GetBytes(pathBytes.Length).CopyTo(data, 0);
        pathBytes.CopyTo(data, 4);
        return data;
    }

    public static RequestClipboardPacket Deserialize(byte[] data)
    {
        if (data.Length < 4)
            throw new ArgumentException("Invalid packet size");
        
        var pathLength = BitConverter.ToInt32(data, 0);
        // Zero, negative or overlong lengths give an empty path. Input under 4 bytes has already
        // thrown above.
        var path = pathLength > 0 && data.Length >= 4 + pathLength 
            ? System.Text.Encoding.UTF8.GetString(data, 4, pathLength) 
            : string.Empty;
        
        return new RequestClipboardPacket { DestinationPath = path };
    }
}
