/*
 * Tracks the identity, size, direction, state and timing of one file transfer, and derives chunk
 * count, percentage, speed and remaining time from those values. Callers update the counters and
 * State.
 */
using System;

namespace ZalmeTro.FileTransfer;

public class FileTransferSession
{
    public string SessionId { get; init; } = Guid.NewGuid().ToString("N");
    public string FileName { get; set; } = string.Empty;
    public string FilePath { get; set; } = string.Empty;
    public long TotalBytes { get; set; }
    public long TransferredBytes { get; set; }
    public FileTransferDirection Direction { get; set; }
    public FileTransferState State { get; set; } = FileTransferState.Idle;
    public DateTime StartTime { get; set; }
    public DateTime? EndTime { get; set; }
    public string? ErrorMessage { get; set; }
    public int ChunkSize { get; set; } = 2 * 1024 * 1024; // 2 MB per chunk
    /// <summary>
    /// Rounds up, so 5 MB at 2 MB per chunk gives 3 chunks and 0 bytes gives 0.
    /// </summary>
    public int TotalChunks => (int)Math.Ceiling((double)TotalBytes / ChunkSize);
    public int CurrentChunk { get; set; }
    public string? FileHash { get; set; } // SHA256

    public int ProgressPercent => TotalBytes <= 0 ? 0 : (int)(TransferredBytes * 100 / TotalBytes);
    public double SpeedMBps
    {
        get
        {
            // Measures against UtcNow until EndTime is set, so StartTime should be in UTC, and
            // reports 0 for elapsed times under 0.1 s.
            var elapsed = (EndTime ?? DateTime.UtcNow) - StartTime;
            if (elapsed.TotalSeconds < 0.1) return 0;
            return TransferredBytes / 1024.0 / 1024.0 / elapsed.TotalSeconds;
        }
    }
    public TimeSpan EstimatedRemaining => SpeedMBps > 0 && TransferredBytes < TotalBytes
        ? TimeSpan.FromSeconds((TotalBytes - TransferredBytes) / 1024.0 / 1024.0 / SpeedMBps)
        : TimeSpan.Zero;
}
