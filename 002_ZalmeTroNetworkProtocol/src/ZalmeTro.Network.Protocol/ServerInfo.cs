/*
 * Holds the server's encoder and stream settings and packs them into bytes after authentication.
 * Serialize writes two length-prefixed UTF-8 strings, then twelve Int32 fields in a fixed order,
 * using BitConverter and so the machine's byte order. TryDeserialize reads them back by position.
 * It requires the strings and the first four integers, and fills defaults for three later groups
 * when the buffer ends early, so shorter payloads still parse.
 */
using System;
using System.Text;

namespace ZalmeTro.Network.Protocol
{
    /// <summary>
    /// Server encoder capabilities and production info (sent after auth)
    /// </summary>
    public struct ServerInfo
    {
        /// <summary>
        /// Must be non-null for Serialize, because Encoding.UTF8.GetBytes throws on a null string;
        /// the same applies to Codec.
        /// </summary>
        public string EncoderType;
        public string Codec;
        public int Width;               // Encoded stream Width
        public int Height;              // Encoded stream Height
        public int TargetFps;
        public int Bitrate;             // bits per second
        public int ActualScreenWidth;       // Actual screen Width
        public int ActualScreenHeight;      // Actual screen Height
        public int MaxFrameSize;        // Buffer allocation size
        public int GenerationId;        // Video stream generation
        public int ProfileVersion;      // Current performance profile version
        public int VideoColorRange;     // 1=limited (16-235), 2=full/extended (0-255)
        public int VideoColorMatrix;    // 0=BT.601, 1=BT.709
        public int VideoInputMode;      // VideoInputMode.BgraDirect, .PreparedNv12

        public const int ColorRangeLimited = 1;
        public const int ColorRangeFull = 2;
        public const int ColorMatrixBt601 = 0;
        public const int ColorMatrixBt709 = 1;
        public const int InputModeUnknown = 0;
        public const int InputModeBgraDirect = 1;
        public const int InputModePreparedNv12 = 2;

        /// <summary>
        /// Values other than the named constants print as "unknown", and any matrix other than
        /// BT.709 prints as 601. Bitrate and MaxFrameSize use integer division, so 5,000,000 bps
        /// shows as 5000kbps and 3,110,400 bytes as 3037KB.
        /// </summary>
        public override string ToString()
        {
            var colorRange = VideoColorRange == ColorRangeLimited ? "limited" : VideoColorRange == ColorRangeFull ? "full" : "unknown";
            var inputMode = VideoInputMode == InputModeBgraDirect ? "bgra_direct" : VideoInputMode == InputModePreparedNv12 ? "prepared_nv12" : "unknown";
            return $"ServerInfo[Encoder:{EncoderType}, Codec:{Codec}, Stream:{Width}x{Height}, Screen:{ActualScreenWidth}x{ActualScreenHeight}, Gen:{GenerationId}, Profile:{ProfileVersion}, Color:{colorRange}/BT.{(VideoColorMatrix == ColorMatrixBt709 ? "709" : "601")}, Input:{inputMode}, {TargetFps}fps, {Bitrate / 1000}kbps, MaxFrame:{MaxFrameSize / 1024}KB]";
        }
    }

    /// <summary>
    /// ServerInfoSerializer
    /// Byte packing for ServerInfo (fixed 48-byte trailing fields)
    /// </summary>
    public static class ServerInfoSerializer
    {
        public static byte[] Serialize(ServerInfo info)
        {
            // Buffer size is 4 + type bytes + 4 + codec bytes + 48. A 5-byte EncoderType and a
            // 4-byte Codec give 65 bytes, with Width at offset 17.
            var typeBytes = Encoding.UTF8.GetBytes(info.EncoderType);
            var codecBytes = Encoding.UTF8.GetBytes(info.Codec);
            var buffer = new byte[4 + typeBytes.Length + 4 + codecBytes.Length + 48];

            int offset = 0;
            BitConverter.GetBytes(typeBytes.Length).CopyTo(buffer, offset); offset += 4;
            typeBytes.CopyTo(buffer, offset); offset += typeBytes.Length;
            BitConverter.GetBytes(codecBytes.Length).CopyTo(buffer, offset); offset += 4;
            codecBytes.CopyTo(buffer, offset); offset += codecBytes.Length;
            // The twelve integers follow in this order, and TryDeserialize reads them back group
            // by group in the same order; changing the order on one side breaks the other.
            BitConverter.GetBytes(info.Width).CopyTo(buffer, offset); offset += 4;
            BitConverter.GetBytes(info.Height).CopyTo(buffer, offset); offset += 4;
            BitConverter.GetBytes(info.TargetFps).CopyTo(buffer, offset); offset += 4;
            BitConverter.GetBytes(info.Bitrate).CopyTo(buffer, offset); offset += 4;
            BitConverter.GetBytes(info.ActualScreenWidth).CopyTo(buffer, offset); offset += 4;
            BitConverter.GetBytes(info.ActualScreenHeight).CopyTo(buffer, offset); offset += 4;
            BitConverter.GetBytes(info.MaxFrameSize).CopyTo(buffer, offset); offset += 4;
            BitConverter.GetBytes(info.GenerationId).CopyTo(buffer, offset); offset += 4;
            BitConverter.GetBytes(info.ProfileVersion).CopyTo(buffer, offset); offset += 4;
            BitConverter.GetBytes(info.VideoColorRange).CopyTo(buffer, offset); offset += 4;
            BitConverter.GetBytes(info.VideoColorMatrix).CopyTo(buffer, offset); offset += 4;
            // The last field, so the offset is not advanced.
            BitConverter.GetBytes(info.VideoInputMode).CopyTo(buffer, offset);
            return buffer;
        }

        /// <summary>
        /// Returns false instead of throwing when the data is too short for the required part, or
        /// when a length prefix is negative or too large: Slice throws and the catch swallows it.
        /// info may then hold the fields read before the failure.
        /// </summary>
        public static bool TryDeserialize(ReadOnlySpan<byte> data, out ServerInfo info)
        {
            info = default;
            try
            {
                int offset = 0;
                int typeLength = BitConverter.ToInt32(data.Slice(offset, 4)); offset += 4;
                info.EncoderType = Encoding.UTF8.GetString(data.Slice(offset, typeLength)); offset += typeLength;
                int codecLength = BitConverter.ToInt32(data.Slice(offset, 4)); offset += 4;
                info.Codec = Encoding.UTF8.GetString(data.Slice(offset, codecLength)); offset += codecLength;
                info.Width = BitConverter.ToInt32(data.Slice(offset, 4)); offset += 4;
                info.Height = BitConverter.ToInt32(data.Slice(offset, 4)); offset += 4;
                info.TargetFps = BitConverter.ToInt32(data.Slice(offset, 4)); offset += 4;
                info.Bitrate = BitConverter.ToInt32(data.Slice(offset, 4)); offset += 4;

                // First optional group, 12 bytes. If it is absent, screen size falls back to the
                // stream size and MaxFrameSize to Width*Height*3/2; for 1920x1080 that is
                // 3,110,400 bytes.
                if (offset + 12 <= data.Length)
                {
                    info.ActualScreenWidth = BitConverter.ToInt32(data.Slice(offset, 4)); offset += 4;
                    info.ActualScreenHeight = BitConverter.ToInt32(data.Slice(offset, 4)); offset += 4;
                    info.MaxFrameSize = BitConverter.ToInt32(data.Slice(offset, 4)); offset += 4;
                }
                else
                {
                    info.ActualScreenWidth = info.Width;
                    info.ActualScreenHeight = info.Height;
                    info.MaxFrameSize = info.Width * info.Height * 3 / 2;
                }

                // Second optional group, 8 bytes; if it is absent, generation and profile are 0.
                if (offset + 8 <= data.Length)
                {
                    info.GenerationId = BitConverter.ToInt32(data.Slice(offset, 4)); offset += 4;
                    info.ProfileVersion = BitConverter.ToInt32(data.Slice(offset, 4)); offset += 4;
                }
                else
                {
                    info.GenerationId = 0;
                    info.ProfileVersion = 0;
                }

                // Third optional group; if it is absent, color defaults to full range and BT.709
                // with an unknown input mode. Groups are read by position, so a payload carrying a
                // later group must also carry every earlier one.
                if (offset + 12 <= data.Length)
                {
                    info.VideoColorRange = BitConverter.ToInt32(data.Slice(offset, 4)); offset += 4;
                    info.VideoColorMatrix = BitConverter.ToInt32(data.Slice(offset, 4)); offset += 4;
                    info.VideoInputMode = BitConverter.ToInt32(data.Slice(offset, 4));
                }
                else
                {
                    info.VideoColorRange = ServerInfo.ColorRangeFull;
                    info.VideoColorMatrix = ServerInfo.ColorMatrixBt709;
                    info.VideoInputMode = ServerInfo.InputModeUnknown;
                }
                return true;
            }
            catch
            {
                return false;
            }
        }
    }
}
