using System.Buffers.Binary;

namespace ZalmeTro.Network.Protocol;

/// <summary>
/// Guest decoder pipeline state reported to the host (Client → Server).
///
/// Packet structure (36 bytes):
/// - 0: Version (1 byte) - currently 1
/// - 1: Flags (1 byte, StreamFeedbackFlags)
/// - 2-3: Reserved (2 bytes)
/// - 4-7: FramesQueued (Int32, Little Endian)
/// - 8-11: TotalFramesDropped (Int32)
/// - 12-15: ConsecutiveNoDecodes (Int32)
/// - 16-19: DisposableFramesDropped (Int32)
/// - 20-23: BacklogFrames (Int32)
/// - 24-27: DecodeLatencyMs (Int32)
/// - 28-31: RenderLatencyMs (Int32)
/// - 32-35: RequestedIdrCount (Int32)
/// </summary>
public readonly record struct StreamFeedbackPacket
{
    public const byte Version = 1;
    public const int Size = 36;

    public int FramesQueued { get; init; }
    public int TotalFramesDropped { get; init; }
    public int ConsecutiveNoDecodes { get; init; }
    public int DisposableFramesDropped { get; init; }
    public int BacklogFrames { get; init; }
    public int DecodeLatencyMs { get; init; }
    public int RenderLatencyMs { get; init; }
    public int RequestedIdrCount { get; init; }
    public StreamFeedbackFlags Flags { get; init; }

    public StreamFeedbackPacket(
        int framesQueued,
        int totalFramesDropped,
        int consecutiveNoDecodes,
        int disposableFramesDropped,
        int backlogFrames,
        int decodeLatencyMs,
        int renderLatencyMs,
        int requestedIdrCount,
        StreamFeedbackFlags flags)
    {
        FramesQueued = framesQueued;
        TotalFramesDropped = totalFramesDropped;
        ConsecutiveNoDecodes = consecutiveNoDecodes;
        DisposableFramesDropped = disposableFramesDropped;
        BacklogFrames = backlogFrames;
        DecodeLatencyMs = decodeLatencyMs;
        RenderLatencyMs = renderLatencyMs;
        RequestedIdrCount = requestedIdrCount;
        Flags = flags;
    }

    public byte[] Serialize()
    {
        var buffer = new byte[Size];
        buffer[0] = Version;
        buffer[1] = (byte)Flags;
        // 2-3: Reserved
        BinaryPrimitives.WriteInt16LittleEndian(buffer.AsSpan(2, 2), 0);
        BinaryPrimitives.WriteInt32LittleEndian(buffer.AsSpan(4, 4), FramesQueued);
        BinaryPrimitives.WriteInt32LittleEndian(buffer.AsSpan(8, 4), TotalFramesDropped);
        BinaryPrimitives.WriteInt32LittleEndian(buffer.AsSpan(12, 4), ConsecutiveNoDecodes);
        BinaryPrimitives.WriteInt32LittleEndian(buffer.AsSpan(16, 4), DisposableFramesDropped);
        BinaryPrimitives.WriteInt32LittleEndian(buffer.AsSpan(20, 4), BacklogFrames);
        BinaryPrimitives.WriteInt32LittleEndian(buffer.AsSpan(24, 4), DecodeLatencyMs);
        BinaryPrimitives.WriteInt32LittleEndian(buffer.AsSpan(28, 4), RenderLatencyMs);
        BinaryPrimitives.WriteInt32LittleEndian(buffer.AsSpan(32, 4), RequestedIdrCount);
        return buffer;
    }
}
