/*
 * Defines a 56-byte little-endian header placed before each encoded video frame. It carries the
 * frame number, decode and display order, capture and encode-finish times in microseconds, the
 * frame kind, the temporal layer and flag bits. TryWrite lays out the header and copies the
 * payload into a buffer the caller supplies. TryParse checks the length, magic and version, then
 * returns the header and a slice of the same input as the payload. VideoFrameAnalyzer scans an
 * H.264 Annex-B byte stream and classifies it as IDR, reference or non-reference, using the same
 * kind type that the header stores.
 */
using System;
using System.Buffers.Binary;

namespace ZalmeTro.Network.Protocol;

/// <summary>
/// 視訊幀信封頭的解析結果（56 bytes）。
/// </summary>
public readonly record struct VideoFrameEnvelopeHeader(
    uint FrameNumber,
    long DecodeOrder,
    long DisplayOrder,
    VideoFrameKind FrameKind,
    bool IsReference,
    bool IsDisposable,
    byte TemporalLayer,
    VideoFrameEnvelopeFlags Flags,
    int PayloadLength,
    long CaptureUnixUs,
    long EncodeDoneUnixUs)
{
    /// <summary>此幀是否為關鍵幀</summary>
    public bool IsKeyframe => (Flags & VideoFrameEnvelopeFlags.Keyframe) != 0;

    /// <summary>此幀是否為啟動一致性幀</summary>
    public bool IsBootstrap => (Flags & VideoFrameEnvelopeFlags.Bootstrap) != 0;
}

/// <summary>
/// 視訊幀信封（56 bytes 定長頭 + 變長 payload）。
/// 透過內嵌時間語意欄位，客戶端可依 DecodeOrder 與 TemporalLayer 安全地
/// 垃圾回收非參考幀，避免 H.264/H.265 reference chain 損壞。
/// </summary>
public static class VideoFrameEnvelope
{
    /// <summary>封包魔數 "TDV2"</summary>
    public const uint Magic = 0x32564454;

    /// <summary>協議版本</summary>
    public const ushort Version = 2;

    /// <summary>信封頭固定大小</summary>
    public const int HeaderSize = 56;

    /// <summary>將一個完整的編碼幀包進 V2 信封。</summary>
    public static bool TryWrite(
        Span<byte> destination,
        uint frameNumber,
        long decodeOrder,
        long displayOrder,
        VideoFrameKind frameKind,
        bool isReference,
        bool isDisposable,
        byte temporalLayer,
        bool isKeyframe,
        bool isBootstrap,
        long captureUnixUs,
        long encodeDoneUnixUs,
        ReadOnlySpan<byte> payload,
        out int totalLength)
    {
        // The length is zeroed first, so a failed call reports no length. Nothing is written when
        // the buffer is too small.
        totalLength = 0;
        // Example: a 1000-byte payload needs a destination of at least 1056 bytes.
        int requiredLength = HeaderSize + payload.Length;
        if (destination.Length < requiredLength)
        {
            return false;
        }

        // The four booleans become bits of one 16-bit field. TryParse reads keyframe, bootstrap,
        // reference and disposable back from these bits alone.
        var flags = VideoFrameEnvelopeFlags.None;
        if (isKeyframe) flags |= VideoFrameEnvelopeFlags.Keyframe;
        if (isBootstrap) flags |= VideoFrameEnvelopeFlags.Bootstrap;
        if (isReference) flags |= VideoFrameEnvelopeFlags.Reference;
        if (isDisposable) flags |= VideoFrameEnvelopeFlags.Disposable;

        // Offsets: 0 magic, 4 version, 6 flags, 8 frame number, 12 payload length, 16 decode
        // order, 24 display order, 32 capture time, 40 encode-done time, 48 kind, 49 layer, 50 to
        // 55 zero.
        BinaryPrimitives.WriteUInt32LittleEndian(destination.Slice(0, 4), Magic);
        BinaryPrimitives.WriteUInt16LittleEndian(destination.Slice(4, 2), Version);
        BinaryPrimitives.WriteUInt16LittleEndian(destination.Slice(6, 2), (ushort)flags);
        BinaryPrimitives.WriteUInt32LittleEndian(destination.Slice(8, 4), frameNumber);
        BinaryPrimitives.WriteInt32LittleEndian(destination.Slice(12, 4), payload.Length);
        BinaryPrimitives.WriteInt64LittleEndian(destination.Slice(16, 8), decodeOrder);
        BinaryPrimitives.WriteInt64LittleEndian(destination.Slice(24, 8), displayOrder);
        BinaryPrimitives.WriteInt64LittleEndian(destination.Slice(32, 8), captureUnixUs);
        BinaryPrimitives.WriteInt64LittleEndian(destination.Slice(40, 8), encodeDoneUnixUs);
        destination[48] = (byte)frameKind;
        destination[49] = temporalLayer;
        // Bytes 50 to 55 are written as zero, so the header carries no leftover content from the
        // caller's buffer.
        BinaryPrimitives.WriteUInt16LittleEndian(destination.Slice(50, 2), 0);
        BinaryPrimitives.WriteUInt32LittleEndian(destination.Slice(52, 4), 0);

        // The payload starts right after the header, and any bytes past totalLength are left
        // untouched.
        payload.CopyTo(destination.Slice(HeaderSize, payload.Length));
        totalLength = requiredLength;
        return true;
    }

    /// <summary>解析一個信封封包。</summary>
    public static bool TryParse(
        ReadOnlySpan<byte> data,
        out VideoFrameEnvelopeHeader header,
        out ReadOnlySpan<byte> payload)
    {
        // The outputs are set to their defaults first, so every false return leaves an empty
        // header and payload.
        header = default;
        payload = default;
        if (data.Length < HeaderSize)
        {
            return false;
        }

        uint magic = BinaryPrimitives.ReadUInt32LittleEndian(data.Slice(0, 4));
        // A wrong magic value or any version other than 2 rejects the packet before the other
        // fields are read.
        if (magic != Magic)
        {
            return false;
        }

        ushort version = BinaryPrimitives.ReadUInt16LittleEndian(data.Slice(4, 2));
        if (version != Version)
        {
            return false;
        }

        var flags = (VideoFrameEnvelopeFlags)BinaryPrimitives.ReadUInt16LittleEndian(data.Slice(6, 2));
        uint frameNumber = BinaryPrimitives.ReadUInt32LittleEndian(data.Slice(8, 4));
        int payloadLength = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(12, 4));
        long decodeOrder = BinaryPrimitives.ReadInt64LittleEndian(data.Slice(16, 8));
        long displayOrder = BinaryPrimitives.ReadInt64LittleEndian(data.Slice(24, 8));
        long captureUnixUs = BinaryPrimitives.ReadInt64LittleEndian(data.Slice(32, 8));
        long encodeDoneUnixUs = BinaryPrimitives.ReadInt64LittleEndian(data.Slice(40, 8));

        // A kind byte that is not a defined enum member becomes Unknown, so IsReference and
        // IsDisposable both return false for it.
        byte rawFrameKind = data[48];
        var frameKind = Enum.IsDefined(typeof(VideoFrameKind), rawFrameKind)
            ? (VideoFrameKind)rawFrameKind
            : VideoFrameKind.Unknown;

        byte temporalLayer = data[49];

        // The stated length comes from the data, so it is compared with the bytes actually present
        // before slicing. A negative value is rejected, and bytes after the payload are ignored.
        if (payloadLength < 0 || data.Length < HeaderSize + payloadLength)
        {
            return false;
        }

        bool isReference = (flags & VideoFrameEnvelopeFlags.Reference) != 0;
        bool isDisposable = (flags & VideoFrameEnvelopeFlags.Disposable) != 0;

        header = new VideoFrameEnvelopeHeader(
            frameNumber,
            decodeOrder,
            displayOrder,
            frameKind,
            isReference,
            isDisposable,
            temporalLayer,
            flags,
            payloadLength,
            captureUnixUs,
            encodeDoneUnixUs);
        // The payload is a slice of the input span, not a copy, so it is valid only while the
        // caller's buffer is.
        payload = data.Slice(HeaderSize, payloadLength);
        return true;
    }
}

/// <summary>
/// 從 Annex-B 位元流輕量掃描 NAL 單元，判斷是否為 IDR / reference / non-reference。
/// 不解析參數集（SPS/PPS/VPS），只看各 VCL NAL 的類型與 nal_ref_idc。
/// </summary>
public static class VideoFrameAnalyzer
{
    /// <summary>
    /// 對 Annex-B H.264 位元流進行輕量掃描。
    /// </summary>
    public static VideoFrameKind AnalyzeH264AnnexB(ReadOnlySpan<byte> data)
    {
        // These flags record what the scan has seen. When choosing the result, IDR takes priority
        // over reference, and reference over non-reference.
        bool foundIdr = false;
        bool foundReference = false;
        bool foundNonReference = false;

        int pos = 0;
        // The loop runs only while at least five bytes remain from pos.
        while (pos + 4 < data.Length)
        {
            // 尋找 start code: 0x000001 or 0x00000001
            int startLen = 0;
            // For 00 00 00 01 the three-byte test fails at pos and the four-byte test matches.
            // Either way, nalPos lands on the NAL header byte.
            if (data[pos] == 0 && data[pos + 1] == 0 && data[pos + 2] == 1)
            {
                startLen = 3;
            }
            else if (pos + 5 < data.Length && data[pos] == 0 && data[pos + 1] == 0 && data[pos + 2] == 0 && data[pos + 3] == 1)
            {
                startLen = 4;
            }

            if (startLen == 0)
            {
                pos++;
                continue;
            }

            int nalPos = pos + startLen;
            if (nalPos >= data.Length)
            {
                break;
            }

            byte header = data[nalPos];
            // The header byte keeps nal_ref_idc in bits 5 and 6 and the NAL type in its low five
            // bits. For example, 0x65 gives ref_idc 3 and type 5 (IDR), and 0x41 gives ref_idc 2
            // and type 1.
            int nalRefIdc = (header >> 5) & 0x03;
            int nalType = header & 0x1F;

            if (nalType == 5) // IDR slice
            {
                foundIdr = true;
                break; // IDR 最嚴格，可以提早退出
            }

            // Only slice types 1 to 4 reach this point, because type 5 leaves the loop above.
            // Parameter sets and other NAL types do not affect the result.
            if (nalType >= 1 && nalType <= 5)
            {
                if (nalRefIdc == 0)
                {
                    foundNonReference = true;
                }
                else
                {
                    foundReference = true;
                }
            }

            // Scanning resumes just past the header byte, so the NAL's own bytes are searched for
            // the next start code.
            pos = nalPos + 1;
        }

        if (foundIdr)
        {
            return VideoFrameKind.Idr;
        }
        if (foundReference)
        {
            return VideoFrameKind.Reference;
        }
        if (foundNonReference)
        {
            return VideoFrameKind.NonReference;
        }

        // Unknown is returned when no slice NAL was found, for example when the data holds only
        // parameter sets or has no start code.
        return VideoFrameKind.Unknown;
    }

    /// <summary>判斷給定幀種是否屬於參考幀（IDR 與 Reference）。</summary>
    public static bool IsReference(VideoFrameKind kind) =>
        kind == VideoFrameKind.Idr || kind == VideoFrameKind.Reference;

    /// <summary>判斷給定幀種是否可安全丟棄（非參考幀）。</summary>
    public static bool IsDisposable(VideoFrameKind kind) =>
        kind == VideoFrameKind.NonReference;
}
