/*
 * Converts text to and from ClipboardPacket using UTF-8.
 */
using System.Text;
using ZalmeTro.Network.Protocol;

namespace ZalmeTro.Shared.Clipboard;

public static class ClipboardPacketFactory
{
    public static ClipboardPacket CreateText(string text)
    {
        // Round trip: CreateText then DecodeText returns the original string for well-formed text.
        return new ClipboardPacket
        {
            DataType = ClipboardDataType.Text,
            Data = Encoding.UTF8.GetBytes(text)
        };
    }

    public static string DecodeText(ClipboardPacket packet)
    {
        // Only Text packets decode; Image or Files packets throw ArgumentException naming the
        // actual type.
        if (packet.DataType != ClipboardDataType.Text)
        {
            throw new ArgumentException($"Clipboard packet is not text: {packet.DataType}", nameof(packet));
        }

        return Encoding.UTF8.GetString(packet.Data);
    }
}
