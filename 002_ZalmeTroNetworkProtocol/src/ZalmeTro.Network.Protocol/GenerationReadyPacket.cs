using System.Buffers.Binary;
using System.Diagnostics.CodeAnalysis;

namespace ZalmeTro.Network.Protocol;

public readonly record struct GenerationReadyPacket
{
    public const byte Version = 1;
    /// <summary>
    /// 9 bytes: a version byte, then two little-endian Int32 fields at offsets 1 and 5.
    /// </summary>
    public const int Size = 9;

    public int GenerationId { get; init; }
    public int ProfileVersion { get; init; }
    public PacketType Type => PacketType.GenerationReady;

    public GenerationReadyPacket(int GenerationId, int ProfileVersion)
    {
        this.GenerationId = GenerationId;
        this.ProfileVersion = ProfileVersion;
    }

    public void Deconstruct(out int GenerationId, out int ProfileVersion)
    {
        GenerationId = this.GenerationId;
        ProfileVersion = this.ProfileVersion;
    }

    public static GenerationReadyPacket Create(int generationId, int profileVersion)
    {
        return new GenerationReadyPacket(generationId, profileVersion);
    }

    public byte[] Serialize()
    {
        var buffer = new byte[Size];
        buffer[0] = Version;
        BinaryPrimitives.WriteInt32LittleEndian(buffer.AsSpan(1, 4), GenerationId);
        BinaryPrimitives.WriteInt32LittleEndian(buffer.AsSpan(5, 4), ProfileVersion);
        return buffer;
    }

    /// <summary>
    /// Alias of Serialize that produces the same 9 bytes.
    /// </summary>
    public byte[] ToBytes() => Serialize();

    public static bool TryDeserialize(ReadOnlySpan<byte> data, out GenerationReadyPacket packet)
    {
        packet = default;
        if (data.Length < Size)
            return false;

        // Any other version byte is rejected, so a layout change needs a new Version value.
        if (data[0] != Version)
            return false;

        packet = new GenerationReadyPacket(
            GenerationId: BinaryPrimitives.ReadInt32LittleEndian(data.Slice(1, 4)),
            ProfileVersion: BinaryPrimitives.ReadInt32LittleEndian(data.Slice(5, 4))
        );
        return true;
    }
}
