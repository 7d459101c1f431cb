using System;
namespace ZalmeTro.Network.Protocol;

public static class InputPacketSerializer
{
    public static unsafe byte[] SerializeMouse(MouseInputPacket packet)
    {
        var data = new byte[MouseInputPacket.Size];
        fixed (byte* dataPtr = data)
        {
            *(MouseInputPacket*)dataPtr = packet;
        }
        return data;
    }

    public static unsafe byte[] SerializeKeyboard(KeyboardInputPacket packet)
    {
        var data = new byte[KeyboardInputPacket.Size];
        fixed (byte* dataPtr = data)
        {
            *(KeyboardInputPacket*)dataPtr = packet;
        }
        return data;
    }

    public static unsafe MouseInputPacket DeserializeMouse(ReadOnlySpan<byte> data)
    {
        if (data.Length < MouseInputPacket.Size)
        {
            throw new ArgumentException($"Data too small for MouseInputPacket (expected {MouseInputPacket.Size}, got {data.Length})");
        }

        fixed (byte* dataPtr = &data.GetPinnableReference())
        {
            return *(MouseInputPacket*)dataPtr;
        }
    }

    public static unsafe KeyboardInputPacket DeserializeKeyboard(ReadOnlySpan<byte> data)
    {
        if (data.Length < KeyboardInputPacket.Size)
        {
            throw new ArgumentException($"Data too small for KeyboardInputPacket (expected {KeyboardInputPacket.Size}, got {data.Length})");
        }

        fixed (byte* dataPtr = &data.GetPinnableReference())
        {
            return *(KeyboardInputPacket*)dataPtr;
        }
    }
}
