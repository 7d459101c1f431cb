using System;
using System.Collections.Generic;
using System.Text;

namespace ZalmeTro.Network.Protocol;

public static class ClipboardPacketSerializer
{
    public static byte[] Serialize(ClipboardPacket packet)
    {
        var data = new byte[ClipboardPacket.HeaderSize + packet.Data.Length];  // Type (1 byte) + Length (4 bytes) + Data

        int offset = 0;
        data[offset++] = (byte)packet.DataType;

        BitConverter.GetBytes(packet.Data.Length).CopyTo(data, offset);
        offset += 4;

        packet.Data.CopyTo(data, offset);

        return data;
    }

    public static ClipboardPacket Deserialize(ReadOnlySpan<byte> data)
    {
        if (data.Length < ClipboardPacket.HeaderSize)
            throw new ArgumentException("Data too short");

        int offset = 0;

        ClipboardPacket packet = default;

        packet.DataType = (ClipboardDataType)data[offset++];

        int length = BitConverter.ToInt32(data.Slice(offset, 4));
        offset += 4;

        packet.Data = data.Slice(offset, length).ToArray();

        return packet;
    }
}
