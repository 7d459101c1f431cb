using System;
using System.Text;

namespace ZalmeTro.Network.Protocol;

/// <summary>
/// ScreenInfoSerializer
/// Byte packing for ScreenInfo: 13 Int32 fields in declaration order,
/// [4-byte encoderInfo length][encoderInfo UTF-8], then the 8-byte guestUniqueId.
/// </summary>
public static class ScreenInfoSerializer
{
    public static byte[] Serialize(ref readonly ScreenInfo info)
    {
        var encoderBytes = Encoding.UTF8.GetBytes(info.encoderInfo ?? string.Empty);
        var buffer = new byte[13 * 4 + 4 + encoderBytes.Length + 8];

        int offset = 0;
        BitConverter.GetBytes(info.frameSpeed).CopyTo(buffer, offset); offset += 4;
        BitConverter.GetBytes(info.Quality).CopyTo(buffer, offset); offset += 4;
        BitConverter.GetBytes(info.ViewMode).CopyTo(buffer, offset); offset += 4;
        BitConverter.GetBytes(info._client_width).CopyTo(buffer, offset); offset += 4;
        BitConverter.GetBytes(info._client_height).CopyTo(buffer, offset); offset += 4;
        BitConverter.GetBytes(info._rate).CopyTo(buffer, offset); offset += 4;
        BitConverter.GetBytes(info._index).CopyTo(buffer, offset); offset += 4;
        BitConverter.GetBytes(info._pic_width).CopyTo(buffer, offset); offset += 4;
        BitConverter.GetBytes(info._pic_height).CopyTo(buffer, offset); offset += 4;
        BitConverter.GetBytes(info._accel).CopyTo(buffer, offset); offset += 4;
        BitConverter.GetBytes(info._cursor).CopyTo(buffer, offset); offset += 4;
        BitConverter.GetBytes(info._sound).CopyTo(buffer, offset); offset += 4;
        BitConverter.GetBytes(info._videoProtocol).CopyTo(buffer, offset); offset += 4;
        BitConverter.GetBytes(encoderBytes.Length).CopyTo(buffer, offset); offset += 4;
        encoderBytes.CopyTo(buffer, offset); offset += encoderBytes.Length;
        BitConverter.GetBytes(info.guestUniqueId).CopyTo(buffer, offset);
        return buffer;
    }
}
