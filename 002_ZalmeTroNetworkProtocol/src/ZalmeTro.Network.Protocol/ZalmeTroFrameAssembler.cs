using System;
using System.Collections.Generic;

namespace ZalmeTro.Network.Protocol
{
    /// <summary>
    /// Reassembles chunked packets (see PacketProtocol.CreateChunkedPacketsWithSize) read from one stream.
    /// Frames are keyed by (Timestamp + Type); duplicate and out-of-range chunks are counted and dropped.
    /// </summary>
    public sealed class ZalmeTroFrameAssembler
    {
        /// <summary>
        /// Assembler counters
        /// </summary>
        public sealed class FrameAssemblerStats
        {
            public long CompletedFrames { get; init; }
            public long DuplicateChunks { get; init; }
            public long OutOfRangeChunks { get; init; }
        }

        private sealed class PendingFrame
        {
            public PendingFrame(ushort totalChunks)
            {
                Chunks = new byte[]?[totalChunks];
            }

            public byte[]?[] Chunks { get; }
            public int ReceivedChunks { get; set; }
            public int TotalLength { get; set; }
        }

        private readonly Dictionary<(ushort Timestamp, PacketType Type), PendingFrame> _pending = new();
        private readonly object _lock = new();
        private long _completedFrames;
        private long _duplicateChunks;
        private long _outOfRangeChunks;

        public Action<string>? OnDiagnostic { get; set; }

        /// <summary>
        /// Adds one chunk. Returns the whole payload once the frame's last chunk arrives, otherwise null.
        /// </summary>
        public byte[]? ProcessChunk(PacketHeader header, ReadOnlySpan<byte> payload)
        {
            string? diagnostic = null;
            byte[]? assembled = null;

            lock (_lock)
            {
                if (header.Sequence >= header.TotalChunks)
                {
                    _outOfRangeChunks++;
                    diagnostic = $"Out-of-range chunk seq={header.Sequence} total={header.TotalChunks} ts={header.Timestamp} type={header.Type}";
                }
                else if (header.TotalChunks == 1)
                {
                    assembled = payload.ToArray();
                    _completedFrames++;
                }
                else
                {
                    var key = (header.Timestamp, header.Type);
                    // A pending frame with another chunk count is a stale partial one (the 16-bit timestamp wrapped): replaced.
                    if (!_pending.TryGetValue(key, out var frame) || frame.Chunks.Length != header.TotalChunks)
                    {
                        frame = new PendingFrame(header.TotalChunks);
                        _pending[key] = frame;
                    }

                    if (frame.Chunks[header.Sequence] != null)
                    {
                        _duplicateChunks++;
                        diagnostic = $"Duplicate chunk seq={header.Sequence}/{header.TotalChunks} ts={header.Timestamp} type={header.Type}";
                    }
                    else
                    {
                        frame.Chunks[header.Sequence] = payload.ToArray();
                        frame.ReceivedChunks++;
                        frame.TotalLength += payload.Length;

                        if (frame.ReceivedChunks == frame.Chunks.Length)
                        {
                            _pending.Remove(key);
                            assembled = new byte[frame.TotalLength];
                            int offset = 0;
                            foreach (var chunk in frame.Chunks)
                            {
                                chunk!.CopyTo(assembled, offset);
                                offset += chunk!.Length;
                            }
                            _completedFrames++;
                        }
                    }
                }
            }

            if (diagnostic != null)
            {
                OnDiagnostic?.Invoke(diagnostic);
            }

            return assembled;
        }

        public FrameAssemblerStats GetStats()
        {
            lock (_lock)
            {
                return new FrameAssemblerStats
                {
                    CompletedFrames = _completedFrames,
                    DuplicateChunks = _duplicateChunks,
                    OutOfRangeChunks = _outOfRangeChunks
                };
            }
        }
    }
}
