using System;
namespace ZalmeTro.Network.Protocol;

public static class InputPacketSerializer
{
    public static unsafe byte[] SerializeMouse(MouseInputPacket packet)
    {
        var data = new byte[16];
        fixed (byte* dataPtr = data)
        {
            *(MouseInputPacket*)dataPtr = packet;
        }
        return data;
    }

    public static unsafe byte[] SerializeKeyboard(KeyboardInputPacket packet)
    {
        var data = new byte[8];
        fixed (byte* dataPtr = data)
        {
            *(KeyboardInputPacket*)dataPtr = packet;
        }
        return data;
    }

    public static unsafe MouseInputPacket DeserializeMouse(ReadOnlySpan<byte> data)
    {
        if (data.Length < 16)
        {
            throw new ArgumentException($"Data too small for MouseInputPacket (expected {16}, got {data.Length})");
        }

        fixed (byte* dataPtr = &data.GetPinnableReference())
        {
            return *(MouseInputPacket*)dataPtr;
        }
    }

    public static unsafe KeyboardInputPacket DeserializeKeyboard(ReadOnlySpan<byte> data)
    {
        if (data.Length < 8)
        {
            throw new ArgumentException($"Data too small for KeyboardInputPacket (expected {8}, got {data.Length})");
        }

        fixed (byte* dataPtr = &data.GetPinnableReference())
        {
            return *(KeyboardInputPacket*)dataPtr;
        }
    }
}
