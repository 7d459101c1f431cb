using System.Buffers.Binary;
using System.Diagnostics.CodeAnalysis;

namespace ZalmeTro.Network.Protocol;

/// <summary>
/// Represents a packet containing remote cursor position information.
///
/// Packet structure (20 bytes):
/// - 0: Version (1 byte) - currently 1
/// - 1: Visible (1 byte) - 0 = hidden, 1 = visible
/// - 2-3: Reserved (2 bytes)
/// - 4-7: X coordinate (Int32, Little Endian)
/// - 8-11: Y coordinate (Int32, Little Endian)
/// - 12-19: Timestamp (Int64)
/// </summary>
public readonly record struct CursorPositionPacket
{
    /// <summary>
    /// Current packet format version.
    /// </summary>
    public const byte Version = 1;

    /// <summary>
    /// Fixed packet size in bytes.
    /// </summary>
    public const int Size = 20;

    /// <summary>
    /// X coordinate.
    /// </summary>
    public int X { get; init; }

    /// <summary>
    /// Y coordinate.
    /// </summary>
    public int Y { get; init; }

    /// <summary>
    /// Whether the cursor is visible.
    /// </summary>
    public bool Visible { get; init; }

    /// <summary>
    /// Timestamp in UTC ticks.
    /// </summary>
    public long TimestampUtcTicks { get; init; }

    /// <summary>
    /// Initializes a new instance of the CursorPositionPacket.
    /// </summary>
    public CursorPositionPacket(int X, int Y, bool Visible, long TimestampUtcTicks)
    {
        this.X = X;
        this.Y = Y;
        this.Visible = Visible;
        this.TimestampUtcTicks = TimestampUtcTicks;
    }

    /// <summary>
    /// Deconstructs this packet into its components.
    /// </summary>
    public void Deconstruct(out int X, out int Y, out bool Visible, out long TimestampUtcTicks)
    {
        X = this.X;
        Y = this.Y;
        Visible = this.Visible;
        TimestampUtcTicks = this.TimestampUtcTicks;
    }

    /// <summary>
    /// Serializes this packet to a 20-byte array.
    /// </summary>
    public byte[] Serialize()
    {
        var buffer = new byte[Size];
        buffer[0] = Version;
        // Writes exactly 1 for visible. Readers accept any nonzero byte as visible.
        buffer[1] = (byte)(Visible ? 1 : 0);
        // 2-3: Reserved
        BinaryPrimitives.WriteInt16LittleEndian(buffer.AsSpan(2, 2), 0);
        BinaryPrimitives.WriteInt32LittleEndian(buffer.AsSpan(4, 4), X);
        BinaryPrimitives.WriteInt32LittleEndian(buffer.AsSpan(8, 4), Y);
        // Ticks are 100 ns units, so one second between two packets is a difference of 10,000,000.
        BinaryPrimitives.WriteInt64LittleEndian(buffer.AsSpan(12, 8), TimestampUtcTicks);
        return buffer;
    }

    /// <summary>
    /// Attempts to deserialize a packet from the specified span.
    /// </summary>
    /// <returns>True if deserialization succeeded; otherwise false.</returns>
    public static bool TryDeserialize(ReadOnlySpan<byte> data, out CursorPositionPacket packet)
    {
        packet = default;
        // Longer input is accepted, and any bytes past Size are ignored.
        if (data.Length < Size)
            return false;

        var version = data[0];
        // A different version byte fails instead of being parsed, so a layout change needs a new
        // Version on both ends.
        if (version != Version)
            return false;

        var visible = data[1] != 0;
        var x = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(4, 4));
        var y = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(8, 4));
        var timestamp = BinaryPrimitives.ReadInt64LittleEndian(data.Slice(12, 8));

        packet = new CursorPositionPacket(x, y, visible, timestamp);
        return true;
    }
}
