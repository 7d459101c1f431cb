/*
 * Immutable transport metrics snapshot built with init properties; TransportType defaults to
 * "Unknown" and FecParityPackets to 2 when not set.
 */
namespace ZalmeTro.Guest.Network
{
    public record TransportStats
    {
        public int Rtt { get; init; }
        public int PacketsSent { get; init; }
        public int PacketsReceived { get; init; }
        public int PacketsLost { get; init; }
        public int FecRecovered { get; init; }
        public float BitrateKbps { get; init; }
        public string TransportType { get; init; } = "Unknown";
        public int FecParityPackets { get; init; } = 2;
    }
}
