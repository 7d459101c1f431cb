/*
 * Holds receive and decode frame rates, bitrate, and running packet, frame and byte totals as
 * settable values for performance display.
 */
namespace ZalmeTro.Guest.Rendering
{
    /// <summary>
    /// Rendering statistics for performance monitoring
    /// </summary>
    public class RenderingStats
    {
        public double ReceiveFps { get; set; }
        public double DecodeFps { get; set; }
        public long Bitrate { get; set; }
        public int TotalPackets { get; set; }
        public int TotalFrames { get; set; }
        public long TotalBytes { get; set; }
    }
}
