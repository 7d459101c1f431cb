/*
 * Frames data for this protocol. Each packet starts with a 12-byte big-endian header.
 * PacketProtocol splits payloads over 16000 bytes into numbered chunks, and PacketAssembler groups
 * incoming chunks by timestamp and type until every sequence number has arrived, then joins them
 * in order. Outgoing packet buffers are rented from the shared ArrayPool through PacketPool, so a
 * returned array can be longer than the packet and callers must use the reported size. Small
 * payload types sit alongside: an auth response with a length-prefixed reason and an optional
 * trailing protocol version, a one-byte handshake marker, and frame and input records.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Linq;

namespace ZalmeTro.Network.Protocol
{
    /// <summary>
    /// Packet header structure for parsing and serialization
    /// </summary>
    public readonly struct PacketHeader
    {
        /// <summary>
        /// Wire header length: the magic byte, the type byte, then five big-endian UInt16 fields,
        /// laid out the same way by TryParseHeader and WriteHeader.
        /// </summary>
        public const int Size = 12;
        public const byte MagicByte = 0xFE;
        /// <summary>
        /// Largest payload per packet and the chunk size CreateChunkedPacketsWithSize splits by; a
        /// header announcing more fails IsValid.
        /// </summary>
        public const int MaxPayloadSize = 16000; // 16KB max payload

        public byte Magic { get; init; }
        public PacketType Type { get; init; }
        /// <summary>
        /// Zero-based index of this chunk within TotalChunks.
        /// </summary>
        public ushort Sequence { get; init; }
        public ushort TotalChunks { get; init; }
        /// <summary>
        /// Sixteen-bit frame id; together with Type it forms the key PacketAssembler groups chunks
        /// under.
        /// </summary>
        public ushort Timestamp { get; init; }
        public ushort PayloadSize { get; init; }
        public ushort ComNum { get; init; }

        /// <summary>
        /// Checks only the magic byte and the size cap; Type, Sequence and TotalChunks are not
        /// range-checked here.
        /// </summary>
        public bool IsValid => Magic == MagicByte && PayloadSize <= MaxPayloadSize;
    }

    /// <summary>
    /// Encoded frame output
    /// </summary>
    public sealed class EncodedFrame
    {
        /// <summary>
        /// Required, so every EncodedFrame is created with its encoded bytes, type and timestamp
        /// set.
        /// </summary>
        public required byte[] Data { get; init; }
        public required PacketType Type { get; init; }
        public required long Timestamp { get; init; }
        public int Width { get; init; }
        public int Height { get; init; }
        public bool IsKeyFrame { get; init; }
    
        /// <summary>
        /// ReadOnlyMemory over encoded data for optimized sending
        /// </summary>
        public ReadOnlyMemory<byte> DataMemory => Data;
    }

    /// <summary>
    /// Input event
    /// </summary>
    public readonly struct InputEvent
    {
        public InputEventType Type { get; init; }
        public int X { get; init; }
        public int Y { get; init; }
        public int Value { get; init; } // Button, Key, or Wheel delta
        public long Timestamp { get; init; }
    }

    /// <summary>
    /// Authentication response packet
    /// </summary>
    public class AuthResponsePacket
    {
        public AuthResult Result { get; set; }
        public string Reason { get; set; } = string.Empty;
        public int RetryAfter { get; set; }
        public int ProtocolVersion { get; set; } // host protocol version (trailing Int32, optional: 0 when absent)
        
        /// <summary>
        /// Layout: byte 0 is Result, bytes 1-2 the reason's byte length as UInt16, bytes 3-6
        /// RetryAfter, then the UTF-8 reason, then ProtocolVersion. BitConverter writes integers in
        /// the machine's byte order. For Reason "busy" the array is 1+2+4+4+4 = 15 bytes, with the
        /// version at offset 11.
        /// </summary>
        public byte[] Serialize()
        {
            // A null Reason is sent as an empty string, which gives a zero length field.
            var reasonBytes = System.Text.Encoding.UTF8.GetBytes(Reason ?? string.Empty);
            var data = new byte[1 + 2 + 4 + reasonBytes.Length + 4];
            
            data[0] = (byte)Result;
            BitConverter.GetBytes((ushort)reasonBytes.Length).CopyTo(data, 1);
            BitConverter.GetBytes(RetryAfter).CopyTo(data, 3);
            reasonBytes.CopyTo(data, 7);
            BitConverter.GetBytes(ProtocolVersion).CopyTo(data, 7 + reasonBytes.Length);
            
            return data;
        }
        
        /// <summary>
        /// Throws if the 7-byte fixed prefix is missing. The reason and the version are read only
        /// when all their bytes are present, so a shorter packet yields an empty Reason and
        /// ProtocolVersion 0 instead of an error.
        /// </summary>
        public static AuthResponsePacket Deserialize(byte[] data)
        {
            if (data.Length < 7)
                throw new ArgumentException("Invalid packet size");
            
            var result = (AuthResult)data[0];
            var reasonLength = BitConverter.ToUInt16(data, 1);
            var retryAfter = BitConverter.ToInt32(data, 3);
            
            string reason = reasonLength > 0 && data.Length >= 7 + reasonLength
                ? System.Text.Encoding.UTF8.GetString(data, 7, reasonLength)
                : string.Empty;
            // The version starts right after the reason bytes, at offset 7 when the reason is
            // empty.
            var protocolVersion = data.Length >= 7 + reasonLength + 4
                ? BitConverter.ToInt32(data, 7 + reasonLength)
                : 0;
            
            return new AuthResponsePacket
            {
                Result = result,
                Reason = reason,
                RetryAfter = retryAfter,
                ProtocolVersion = protocolVersion
            };
        }
    }

    /// <summary>
    /// Handshake ready packet
    /// </summary>
    public struct HandshakeReadyPacket
    {
        public PacketType Type;
        
        public static HandshakeReadyPacket Create()
        {
            return new HandshakeReadyPacket { Type = PacketType.HandshakeReady };
        }
        
        /// <summary>
        /// Serializes to a single byte holding the packet type.
        /// </summary>
        public byte[] ToBytes()
        {
            return new[] { (byte)Type };
        }
    }
    
    /// <summary>
    /// Centralized packet buffer pool for high-performance operations
    /// </summary>
    public static class PacketPool
    {
        private static readonly System.Buffers.ArrayPool<byte> Pool = System.Buffers.ArrayPool<byte>.Shared;

        /// <summary>
        /// Rent a buffer from the pool
        /// </summary>
        public static byte[] Rent(int minimumSize)
        {
            // Returns an array of at least minimumSize bytes, often longer, so callers must keep
            // track of the length they asked for.
            return Pool.Rent(minimumSize);
        }

        /// <summary>
        /// Return a rented buffer back to the pool
        /// </summary>
        public static void Return(byte[] buffer, bool clearArray = false)
        {
            // clearArray defaults to false, so a returned buffer keeps its old contents for the
            // next renter.
            Pool.Return(buffer, clearArray);
        }
    }

    /// <summary>
    /// Provides ArrayPool buffer and automatic return mechanism via IDisposable.
    /// Usage: using var buffer = new PooledBuffer(1024);
    /// </summary>
    public readonly struct PooledBuffer : IDisposable
    {
        private readonly byte[] _buffer;
        /// <summary>
        /// The requested size; _buffer.Length can be larger because the pool rounds up.
        /// </summary>
        private readonly int _length;

        /// <summary>
        /// Span and Memory are cut to the requested size, while Buffer exposes the whole rented
        /// array.
        /// </summary>
        public PooledBuffer(int size)
        {
            _buffer = PacketPool.Rent(size);
            _length = size;
        }

        /// <summary>
        /// Span over entire buffer for zero-copy operations
        /// </summary>
        public Span<byte> Span => _buffer.AsSpan(0, _length);

        /// <summary>
        /// Memory over entire buffer for async operations
        /// </summary>
        public Memory<byte> Memory => _buffer.AsMemory(0, _length);

        /// <summary>
        /// Underlying buffer (for compatibility with existing code)
        /// </summary>
        public byte[] Buffer => _buffer;

        /// <summary>
        /// Buffer length actually used
        /// </summary>
        public int Length => _length;

        /// <summary>
        /// Automatic return to pool
        /// </summary>
        public void Dispose()
        {
            // A default PooledBuffer holds no array, so disposing it does nothing.
            if (_buffer != null)
            {
                PacketPool.Return(_buffer);
            }
        }
    }

    /// <summary>
    /// Handles accumulation and reassembly of chunked packets for both client and server.
    /// Uses (Timestamp + Type) as composite key for proper multi-frame handling.
    /// </summary>
    public sealed class PacketAssembler : IDisposable
    {
        /// <summary>
        /// Collection structure for chunk accumulation per frame
        /// </summary>
        private sealed class ChunkCollection : IDisposable
        {
            /// <summary>
            /// Maps a sequence number to a pooled copy of that chunk; Length is stored because the
            /// rented array can be longer than the chunk.
            /// </summary>
            private readonly Dictionary<ushort, (byte[] Data, int Length)> _chunks;
            private readonly int _totalChunks;
            private readonly PacketType _type;
            private readonly ushort _timestamp;
            /// <summary>
            /// Set at construction; CleanupStale compares against it to drop frames whose remaining
            /// chunks never arrive.
            /// </summary>
            private DateTime _createdAt = DateTime.UtcNow;

            /// <summary>
            /// AddChunk rejects out-of-range and repeated sequence numbers, so the count reaches
            /// _totalChunks only when every index from 0 to n-1 is present; HasAllChunks confirms
            /// this by scanning.
            /// </summary>
            public bool IsComplete => _chunks.Count == _totalChunks && HasAllChunks();

            public int TotalChunks => _totalChunks;

            public DateTime CreatedAt => _createdAt;

            public ChunkCollection(int totalChunks, PacketType type, ushort timestamp)
            {
                _totalChunks = totalChunks;
                _type = type;
                _timestamp = timestamp;
                _chunks = new Dictionary<ushort, (byte[] Data, int Length)>(totalChunks);
            }

            /// <summary>
            /// A span cannot be stored in a field, so the bytes are copied into a rented buffer
            /// that outlives the call.
            /// </summary>
            public void AddChunk(ushort sequence, ReadOnlySpan<byte> data)
            {
                // Out-of-range sequence numbers are logged and dropped rather than thrown.
                if (sequence >= _totalChunks)
                {
                    Console.WriteLine($"[PacketAssembler] Invalid sequence {sequence} >= {_totalChunks}");
                    return;
                }

                // The first copy wins; a resent chunk does not replace it and rents nothing.
                if (_chunks.ContainsKey(sequence))
                {
                    // Duplicate chunk, ignore
                    return;
                }

                var chunkBuffer = PacketPool.Rent(data.Length);
                data.CopyTo(chunkBuffer);
                _chunks[sequence] = (chunkBuffer, data.Length);
            }

            public bool HasAllChunks()
            {
                for (ushort i = 0; i < _totalChunks; i++)
                {
                    if (!_chunks.ContainsKey(i))
                        return false;
                }
                return true;
            }

            /// <summary>
            /// If any sequence is absent, logs the missing indices and returns null. Otherwise it
            /// allocates a new, unpooled array and copies the chunks in sequence order. For
            /// example, chunks of 16000, 16000 and 8000 bytes give a 40000-byte array with chunk 1
            /// at offset 16000 and chunk 2 at 32000.
            /// </summary>
            public byte[]? Assemble()
            {
                if (!HasAllChunks())
                {
                    // Log which chunks are missing
                    var missingChunks = new List<ushort>();
                    for (ushort i = 0; i < _totalChunks; i++)
                    {
                        if (!_chunks.ContainsKey(i))
                            missingChunks.Add(i);
                    }
                    Console.WriteLine($"[PacketAssembler] Frame dropped: Missing chunks [{string.Join(", ", missingChunks)}] for ts={_timestamp}, type={_type}");
                    return null;
                }

                // Assemble chunks into single buffer
                var totalSize = _chunks.Values.Sum(chunk => chunk.Length);
                var assembledBuffer = new byte[totalSize];
                
                var offset = 0;
                for (ushort i = 0; i < _totalChunks; i++)
                {
                    if (_chunks.TryGetValue(i, out var chunk))
                    {
                        Array.Copy(chunk.Data, 0, assembledBuffer, offset, chunk.Length);
                        offset += chunk.Length;
                    }
                }

                return assembledBuffer;
            }

            /// <summary>
            /// Returns every chunk buffer to the pool and empties the map, after which Assemble
            /// would report all chunks missing.
            /// </summary>
            public void Dispose()
            {
                foreach (var chunk in _chunks.Values)
                {
                    PacketPool.Return(chunk.Data);
                }
                _chunks.Clear();
            }
        }

        /// <summary>
        /// Open frames keyed by (Timestamp, Type), so chunks of different packet types that share a
        /// timestamp are kept apart.
        /// </summary>
        private readonly Dictionary<(ushort Timestamp, PacketType Type), ChunkCollection> _assemblyMap = new();
        private readonly object _lock = new();
        /// <summary>
        /// Counts every TryAssemble call, single-chunk ones included, to pace the periodic stale
        /// cleanup.
        /// </summary>
        private int _assemblyCount = 0;

        /// <summary>
        /// Try to add chunk and return complete packet if ready.
        /// Returns true if assembly is complete, data is available in assembledData.
        /// </summary>
        public bool TryAssemble(PacketHeader header, ReadOnlySpan<byte> payload, out byte[]? assembledData)
        {
            // Called once per received packet with its parsed header and payload. Returns true
            // with assembledData set when the packet is single-chunk or this chunk completes its
            // frame, and false while chunks are still missing or assembly fails. All map access
            // happens under _lock.
            assembledData = null;

            lock (_lock)
            {
                // PERIODIC CLEANUP: Clean up stale fragments every 100 packets
                if (++_assemblyCount % 100 == 0)
                {
                    CleanupStale(1000); // Clean up fragments older than 1 second
                }

                // Handle single-chunk packets (no need for assembly)
                if (header.TotalChunks == 1)
                {
                    assembledData = payload.ToArray();
                    return true;
                }

                var key = (header.Timestamp, header.Type);
                // The first chunk to arrive for a frame, whatever its sequence number, creates the
                // collection sized from its own header.
                if (!_assemblyMap.TryGetValue(key, out var collection))
                {
                    collection = new ChunkCollection(header.TotalChunks, header.Type, header.Timestamp);
                    _assemblyMap[key] = collection;
                }

                // Validate TotalChunks consistency in collection
                if (collection.TotalChunks != header.TotalChunks)
                {
                    Console.WriteLine($"[PacketAssembler] Chunk count mismatch. Discarding old frame (ts={header.Timestamp}, type={header.Type})");
                    collection.Dispose();
                    collection = new ChunkCollection(header.TotalChunks, header.Type, header.Timestamp);
                    _assemblyMap[key] = collection;
                }

                collection.AddChunk(header.Sequence, payload);

                // A complete frame is removed from the map whether or not assembly succeeds, so a
                // later chunk with the same key starts a new frame.
                if (collection.IsComplete)
                {
                    assembledData = collection.Assemble();
                    _assemblyMap.Remove(key);
                    
                    // Check if Assemble() returned null (missing chunks)
                    if (assembledData == null)
                    {
                        Console.WriteLine($"[PacketAssembler] Skipping incomplete frame (ts={header.Timestamp}, type={header.Type})");
                        return false; // Frame dropped, don't decode
                    }
                    
                    return true;
                }

                return false;
            }
        }

        /// <summary>
        /// Clean up stale chunk collections (for memory management)
        /// </summary>
        public void CleanupStale(int timeoutMs = 1000)
        {
            // Drops collections created more than timeoutMs ago and returns their buffers to the
            // pool; TryAssemble calls this while holding _lock. Keys are collected into a list
            // first because a Dictionary cannot be changed while it is being enumerated.
            var now = DateTime.UtcNow;
            var keysToRemove = _assemblyMap
                .Where(kvp => (now - kvp.Value.CreatedAt).TotalMilliseconds > timeoutMs)
                .Select(kvp => kvp.Key)
                .ToList();

            if (keysToRemove.Count > 0)
            {
                Console.WriteLine($"[PacketAssembler] Cleaning {keysToRemove.Count} stale packets");
            }

            foreach (var key in keysToRemove)
            {
                var collection = _assemblyMap[key];
                collection.Dispose();
                _assemblyMap.Remove(key);
            }
        }

        public void Dispose()
        {
            // Returns all pending chunk buffers and empties the map under the lock.
            lock (_lock)
            {
                foreach (var collection in _assemblyMap.Values)
                {
                    collection.Dispose();
                }
                _assemblyMap.Clear();
            }
        }
    }

    /// <summary>
    /// Protocol parsing and serialization
    /// </summary>
    public static class PacketProtocol
    {
        /// <summary>
        /// Parse header from span
        /// </summary>
        public static bool TryParseHeader(ReadOnlySpan<byte> data, out PacketHeader header)
        {
            // header stays default when the span is too short; when the span is long enough but
            // the validity check fails, the parsed fields are still returned alongside false.
            header = default;

            if (data.Length < PacketHeader.Size)
                return false;

            // Byte 0 is the magic, byte 1 the type, then big-endian UInt16 values at offset 2
            // Sequence, 4 TotalChunks, 6 Timestamp, 8 PayloadSize and 10 ComNum.
            header = new PacketHeader
            {
                Magic = data[0],
                Type = (PacketType)data[1],
                Sequence = BinaryPrimitives.ReadUInt16BigEndian(data.Slice(2, 2)),
                TotalChunks = BinaryPrimitives.ReadUInt16BigEndian(data.Slice(4, 2)),
                Timestamp = BinaryPrimitives.ReadUInt16BigEndian(data.Slice(6, 2)),
                PayloadSize = BinaryPrimitives.ReadUInt16BigEndian(data.Slice(8, 2)),
                ComNum = BinaryPrimitives.ReadUInt16BigEndian(data.Slice(10, 2))
            };

            return header.IsValid;
        }

        /// <summary>
        /// Write header to span
        /// </summary>
        public static void WriteHeader(Span<byte> destination, PacketHeader header)
        {
            if (destination.Length < PacketHeader.Size)
                throw new ArgumentException("Destination too small", nameof(destination));

            // Always writes MagicByte, whatever header.Magic holds.
            destination[0] = PacketHeader.MagicByte;
            destination[1] = (byte)header.Type;
            BinaryPrimitives.WriteUInt16BigEndian(destination.Slice(2, 2), header.Sequence);
            BinaryPrimitives.WriteUInt16BigEndian(destination.Slice(4, 2), header.TotalChunks);
            BinaryPrimitives.WriteUInt16BigEndian(destination.Slice(6, 2), header.Timestamp);
            BinaryPrimitives.WriteUInt16BigEndian(destination.Slice(8, 2), header.PayloadSize);
            BinaryPrimitives.WriteUInt16BigEndian(destination.Slice(10, 2), header.ComNum);
        }

        /// <summary>
        /// Calculate total chunks needed
        /// </summary>
        public static int CalculateChunkCount(int payloadSize)
            => Math.Max(1, (payloadSize + PacketHeader.MaxPayloadSize - 1) / PacketHeader.MaxPayloadSize); // empty payload: one header-only packet

        /// <summary>
        /// Create packet with header
        /// </summary>
        public static void CreatePacket(
            Span<byte> destination,
            PacketType type,
            ReadOnlySpan<byte> payload,
            ushort timestamp = 0,
            ushort comNum = 0)
        {
            // Builds a single chunk with sequence 0. destination must hold 12 + payload.Length
            // bytes, or the payload copy throws. A receiver's TryParseHeader rejects any
            // PayloadSize above MaxPayloadSize, so larger payloads go through
            // CreateChunkedPacketsWithSize.
            var header = new PacketHeader
            {
                Magic = PacketHeader.MagicByte,
                Type = type,
                Sequence = 0,
                TotalChunks = 1,
                Timestamp = timestamp,
                PayloadSize = (ushort)payload.Length,
                ComNum = comNum
            };

            WriteHeader(destination, header);
            payload.CopyTo(destination.Slice(PacketHeader.Size));
        }

        /// <summary>
        /// Create chunked packets - returns (packet, actualSize) tuples for proper size handling
        /// </summary>
        public static IEnumerable<(byte[] Packet, int ActualSize)> CreateChunkedPacketsWithSize(
            PacketType type,
            byte[] payload,
            ushort timestamp,
            ushort comNum = 0)
        {
            // Ceiling division: 40000 bytes gives (40000 + 15999) / 16000 = 3 chunks.
            var totalChunks = CalculateChunkCount(payload.Length);

            // A lazy iterator: each packet is rented and filled only when the caller advances the
            // enumeration.
            for (ushort i = 0; i < totalChunks; i++)
            {
                // Every chunk except the last is exactly MaxPayloadSize; 40000 bytes gives sizes
                // 16000, 16000 and 8000 at offsets 0, 16000 and 32000.
                var offset = i * PacketHeader.MaxPayloadSize;
                var chunkSize = Math.Min(PacketHeader.MaxPayloadSize, payload.Length - offset);
                var actualPacketSize = PacketHeader.Size + chunkSize;

                // The rented array can be longer than actualPacketSize. The consumer sends only
                // ActualSize bytes and owns the array, which can be handed back through
                // PacketPool.Return.
                var packet = PacketPool.Rent(actualPacketSize);
                var header = new PacketHeader
                {
                    Magic = PacketHeader.MagicByte,
                    Type = type,
                    Sequence = i,
                    TotalChunks = (ushort)totalChunks,
                    Timestamp = timestamp,
                    PayloadSize = (ushort)chunkSize,
                    ComNum = comNum
                };

                WriteHeader(packet, header);
                Array.Copy(payload, offset, packet, PacketHeader.Size, chunkSize);
                
                // Debug: Log first packet detail
                if (_packetsSent < 3)
                {
                    Console.Write($"   Packet header: ");
                    for (int j = 0; j < PacketHeader.Size; j++)
                        Console.Write($"{packet[j]:X2} ");
                    Console.WriteLine($"(Type={type}, Seq={i}/{totalChunks}, Size={chunkSize}, ActualSize={actualPacketSize})");
                    _packetsSent++;
                }

                yield return (packet, actualPacketSize);
            }
        }

        /// <summary>
        /// Create chunked packets - traditional method (for backward compatibility)
        /// </summary>
        public static IEnumerable<byte[]> CreateChunkedPackets(
            PacketType type,
            byte[] payload,
            ushort timestamp,
            ushort comNum = 0)
        {
            // Drops the size; callers of this overload can recover it as PacketHeader.Size plus
            // the header's PayloadSize, since the rented array may be longer.
            foreach (var (packet, actualSize) in CreateChunkedPacketsWithSize(type, payload, timestamp, comNum))
            {
                yield return packet;
            }
        }

        /// <summary>
        /// Create single packet from payload (with buffer pooling)
        /// </summary>
        public static byte[] CreateSinglePacket(
            PacketType type,
            ReadOnlySpan<byte> payload,
            ushort timestamp = 0,
            ushort comNum = 0)
        {
            // The returned array is rented and can exceed PacketHeader.Size + payload.Length; that
            // sum is the real packet length.
            var packet = PacketPool.Rent(PacketHeader.Size + payload.Length);
            CreatePacket(packet, type, payload, timestamp, comNum);
            return packet;
        }

        /// <summary>
        /// GenerateTimestamp returns the current value and then advances it; the counter is shared
        /// across the process and wraps from 65535 back to 0.
        /// </summary>
        private static ushort _timestampCounter = 0;
        private static int _packetsSent = 0;

        /// <summary>
        /// Generate timestamp counter
        /// </summary>
        public static ushort GenerateTimestamp()
            => _timestampCounter++;
    }
}
