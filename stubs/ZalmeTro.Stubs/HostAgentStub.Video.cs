// Part of the stand-in for a PC's host agent (HostAgentStub.cs): its screen capture and video encoder. Where the real
// host captures the screen and encodes it with NVENC, the stand-in draws a picture from its own state (frame number,
// stream size, the last input it received, a red mark where the host's cursor is) at the size ScreenInfoRequest
// negotiated, and encodes it as Baseline-profile H.264 that any decoder takes (D3D11VA, NVDEC, FFmpeg): SPS/PPS with
// that size (cropped to it when not a multiple of 16), I_PCM macroblocks (raw 4:2:0 samples, in the BT.709 limited range
// that ServerInfo announces);
// a keyframe is an IDR picture, any other frame a P picture that sends the macroblocks that changed and skips the rest.
using System.Numerics;
using ZalmeTro.Network.Protocol;

namespace ZalmeTro.Stubs;

public sealed partial class HostAgentStub
{
    private static readonly (byte Y, byte U, byte V) Background = (50, 152, 117);   // dark blue
    private static readonly (byte Y, byte U, byte V) Ink = (235, 128, 128);         // white
    private static readonly (byte Y, byte U, byte V) CursorMark = (63, 102, 240);   // red

    // 3x5 pixel font: one octal digit per row, 4 = left column, 2 = middle, 1 = right.
    private const string GlyphChars = "0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZ,:-";
    private static readonly string[] GlyphRows =
    [
        "75557", "26227", "71747", "71717", "55711", "74717", "74757", "71111", "75757", "75717",
        "25755", "65656", "34443", "65556", "74647", "74644", "34553", "55755", "72227", "11152", "55655", "44447", "57755",
        "65555", "25552", "65644", "25563", "65655", "34216", "72222", "55557", "55552", "55775", "55255", "55222", "71247",
        "00024", "02020", "00700",
    ];

    /// <summary>Largest access unit BuildFrame makes for this size: SPS, PPS and an IDR picture.</summary>
    private static int MaxFrameSize(int width, int height) => (width + 15) / 16 * ((height + 15) / 16) * 390 + 256;

    private void SendFrame(Session session)
    {
        var video = session.Video;
        if (video == null) return;

        var frameNumber = ++session.FrameNumber;
        var (width, height) = (session.Width, session.Height);
        var keyframe = session.ForceKeyframe || (frameNumber - 1) % (uint)Math.Max(1, _config.KeyframeInterval) == 0
                       || session.Reference is not { } reference || reference.Width != width || reference.Height != height;
        session.ForceKeyframe = false;
        var captureUs = HostNowUs();
        var payload = BuildFrame(session, width, height, keyframe);
        var envelope = new byte[VideoFrameEnvelope.HeaderSize + payload.Length];
        VideoFrameEnvelope.TryWrite(envelope, frameNumber, frameNumber, frameNumber, keyframe ? VideoFrameKind.Idr : VideoFrameKind.Reference,
            isReference: true, isDisposable: false, temporalLayer: 0, isKeyframe: keyframe, isBootstrap: false,
            captureUs, HostNowUs(), payload, out _);
        video.Send(PacketType.Screen, envelope);
    }

    /// <summary>Draws the session's picture and encodes it as one Annex-B access unit: SPS+PPS+IDR slice for a keyframe,
    /// a P slice against the previous picture otherwise.</summary>
    private byte[] BuildFrame(Session session, int width, int height, bool keyframe)
    {
        var picture = session.Spare is { } spare && spare.Width == width && spare.Height == height ? spare : new Picture(width, height);
        picture.Fill(0, 0, picture.MbWidth * 16, picture.MbHeight * 16, Background);
        var scale = Math.Max(1, height / 120);
        var lines = new[] { $"FRAME {session.FrameNumber}", $"{width}X{height}", session.LastInput ?? "NO INPUT" };
        for (var i = 0; i < lines.Length; i++)
        {
            picture.Text(4 * scale, (4 + 7 * i) * scale, scale, lines[i].ToUpperInvariant());
        }
        picture.Fill((int)((long)session.CursorX * width / _config.ScreenWidth), (int)((long)session.CursorY * height / _config.ScreenHeight),
            3 * scale, 3 * scale, CursorMark);

        var output = new MemoryStream();
        if (keyframe)
        {
            session.FrameNum = 0;
            WriteNal(output, 0x67, Sps(picture));
            WriteNal(output, 0x68, Pps());
        }
        else
        {
            session.FrameNum = (session.FrameNum + 1) % 16;
        }

        var slice = new BitWriter();
        slice.Ue(0);                        // first_mb_in_slice
        slice.Ue(keyframe ? 7 : 5);         // slice_type: I / P (every slice of the picture)
        slice.Ue(0);                        // pic_parameter_set_id
        slice.Bits(session.FrameNum, 4);    // frame_num (log2_max_frame_num = 4)
        if (keyframe)
        {
            slice.Ue(session.IdrCount++ % 2);   // idr_pic_id: differs between neighbouring IDR pictures
            slice.Bits(0, 2);                   // no_output_of_prior_pics_flag, long_term_reference_flag
        }
        else
        {
            slice.Bits(0, 3);   // num_ref_idx_active_override_flag, ref_pic_list_modification_flag_l0, adaptive_ref_pic_marking_mode_flag
        }
        slice.Se(0);                        // slice_qp_delta
        slice.Ue(1);                        // disable_deblocking_filter_idc: off

        var skipped = 0;
        for (var mbY = 0; mbY < picture.MbHeight; mbY++)
        {
            for (var mbX = 0; mbX < picture.MbWidth; mbX++)
            {
                if (!keyframe && picture.SameMacroblock(session.Reference!, mbX, mbY))
                {
                    skipped++;
                    continue;
                }
                if (!keyframe)
                {
                    slice.Ue(skipped);      // mb_skip_run
                    skipped = 0;
                }
                slice.Ue(keyframe ? 25 : 30);   // mb_type I_PCM (in an I / a P slice)
                slice.Align();                  // pcm_alignment_zero_bit
                picture.WriteMacroblock(slice, mbX, mbY);
            }
        }
        if (skipped > 0)
        {
            slice.Ue(skipped);
        }
        WriteNal(output, keyframe ? (byte)0x65 : (byte)0x41, slice.Trailing());

        session.Spare = session.Reference;
        session.Reference = picture;
        return output.ToArray();
    }

    private static byte[] Sps(Picture picture)
    {
        var sps = new BitWriter();
        sps.Bits(66, 8);                    // profile_idc: Baseline
        sps.Bits(0xC0, 8);                  // constraint_set0_flag, constraint_set1_flag: Constrained Baseline
        sps.Bits(51, 8);                    // level_idc 5.1: any size up to 4096x2304
        sps.Ue(0);                          // seq_parameter_set_id
        sps.Ue(0);                          // log2_max_frame_num_minus4
        sps.Ue(2);                          // pic_order_cnt_type 2: output order is decoding order
        sps.Ue(1);                          // max_num_ref_frames
        sps.Bits(0, 1);                     // gaps_in_frame_num_value_allowed_flag
        sps.Ue(picture.MbWidth - 1);        // pic_width_in_mbs_minus1
        sps.Ue(picture.MbHeight - 1);       // pic_height_in_map_units_minus1
        sps.Bits(0b11, 2);                  // frame_mbs_only_flag, direct_8x8_inference_flag
        var cropRight = (picture.MbWidth * 16 - picture.Width) / 2;     // in 2-pixel units (4:2:0)
        var cropBottom = (picture.MbHeight * 16 - picture.Height) / 2;
        sps.Bits(cropRight + cropBottom > 0 ? 1 : 0, 1);               // frame_cropping_flag
        if (cropRight + cropBottom > 0)
        {
            sps.Ue(0);
            sps.Ue(cropRight);
            sps.Ue(0);
            sps.Ue(cropBottom);
        }
        sps.Bits(1, 1);                     // vui_parameters_present_flag
        sps.Bits(0, 8);                     // aspect ratio, overscan, video signal, chroma location, timing, NAL/VCL HRD, pic_struct: none
        sps.Bits(0b11, 2);                  // bitstream_restriction_flag, motion_vectors_over_pic_boundaries_flag
        sps.Ue(0);                          // max_bytes_per_pic_denom
        sps.Ue(0);                          // max_bits_per_mb_denom
        sps.Ue(16);                         // log2_max_mv_length_horizontal
        sps.Ue(16);                         // log2_max_mv_length_vertical
        sps.Ue(0);                          // max_num_reorder_frames: shown as soon as decoded
        sps.Ue(1);                          // max_dec_frame_buffering
        return sps.Trailing();
    }

    private static byte[] Pps()
    {
        var pps = new BitWriter();
        pps.Ue(0);                          // pic_parameter_set_id
        pps.Ue(0);                          // seq_parameter_set_id
        pps.Bits(0, 2);                     // entropy_coding_mode_flag (CAVLC), bottom_field_pic_order_in_frame_present_flag
        pps.Ue(0);                          // num_slice_groups_minus1
        pps.Ue(0);                          // num_ref_idx_l0_default_active_minus1
        pps.Ue(0);                          // num_ref_idx_l1_default_active_minus1
        pps.Bits(0, 3);                     // weighted_pred_flag, weighted_bipred_idc
        pps.Se(0);                          // pic_init_qp_minus26
        pps.Se(0);                          // pic_init_qs_minus26
        pps.Se(0);                          // chroma_qp_index_offset
        pps.Bits(0b100, 3);                 // deblocking_filter_control_present_flag, constrained_intra_pred_flag, redundant_pic_cnt_present_flag
        return pps.Trailing();
    }

    /// <summary>Start code, NAL header, then the RBSP with an emulation-prevention byte wherever two zero bytes precede a byte up to 3.</summary>
    private static void WriteNal(MemoryStream output, byte header, byte[] rbsp)
    {
        output.Write([0, 0, 0, 1, header]);
        var zeros = 0;
        foreach (var value in rbsp)
        {
            if (zeros == 2 && value <= 3)
            {
                output.WriteByte(3);
                zeros = 0;
            }
            output.WriteByte(value);
            zeros = value == 0 ? zeros + 1 : 0;
        }
    }

    /// <summary>A 4:2:0 picture in whole macroblocks; Width x Height of it is shown.</summary>
    private sealed class Picture
    {
        public Picture(int width, int height)
        {
            (Width, Height) = (width, height);
            (MbWidth, MbHeight) = ((width + 15) / 16, (height + 15) / 16);
            Y = new byte[MbWidth * 16 * MbHeight * 16];
            U = new byte[Y.Length / 4];
            V = new byte[Y.Length / 4];
        }

        public int Width { get; }
        public int Height { get; }
        public int MbWidth { get; }
        public int MbHeight { get; }
        public byte[] Y { get; }
        public byte[] U { get; }
        public byte[] V { get; }

        public void Fill(int x, int y, int width, int height, (byte Y, byte U, byte V) color)
        {
            var (left, top, right, bottom) = (Math.Max(0, x), Math.Max(0, y), Math.Min(MbWidth * 16, x + width), Math.Min(MbHeight * 16, y + height));
            if (left >= right || top >= bottom) return;
            for (var row = top; row < bottom; row++)
            {
                Y.AsSpan(row * MbWidth * 16 + left, right - left).Fill(color.Y);
            }
            for (var row = top / 2; row < (bottom + 1) / 2; row++)
            {
                U.AsSpan(row * MbWidth * 8 + left / 2, (right + 1) / 2 - left / 2).Fill(color.U);
                V.AsSpan(row * MbWidth * 8 + left / 2, (right + 1) / 2 - left / 2).Fill(color.V);
            }
        }

        public void Text(int x, int y, int scale, string text)
        {
            foreach (var c in text)
            {
                var glyph = GlyphChars.IndexOf(c);
                for (var row = 0; glyph >= 0 && row < 5; row++)
                {
                    for (var column = 0; column < 3; column++)
                    {
                        if (((GlyphRows[glyph][row] - '0') & (4 >> column)) != 0)
                        {
                            Fill(x + column * scale, y + row * scale, scale, scale, Ink);
                        }
                    }
                }
                x += 4 * scale;
            }
        }

        public bool SameMacroblock(Picture other, int mbX, int mbY)
        {
            for (var row = 0; row < 16; row++)
            {
                var at = (mbY * 16 + row) * MbWidth * 16 + mbX * 16;
                if (!Y.AsSpan(at, 16).SequenceEqual(other.Y.AsSpan(at, 16))) return false;
            }
            for (var row = 0; row < 8; row++)
            {
                var at = (mbY * 8 + row) * MbWidth * 8 + mbX * 8;
                if (!U.AsSpan(at, 8).SequenceEqual(other.U.AsSpan(at, 8)) || !V.AsSpan(at, 8).SequenceEqual(other.V.AsSpan(at, 8))) return false;
            }
            return true;
        }

        /// <summary>The macroblock's pcm_sample_luma (16x16) then pcm_sample_chroma (8x8 Cb, 8x8 Cr), row by row.</summary>
        public void WriteMacroblock(BitWriter output, int mbX, int mbY)
        {
            for (var row = 0; row < 16; row++)
            {
                output.Bytes(Y.AsSpan((mbY * 16 + row) * MbWidth * 16 + mbX * 16, 16));
            }
            foreach (var plane in new[] { U, V })
            {
                for (var row = 0; row < 8; row++)
                {
                    output.Bytes(plane.AsSpan((mbY * 8 + row) * MbWidth * 8 + mbX * 8, 8));
                }
            }
        }
    }

    /// <summary>H.264 RBSP bits, most significant first; exp-Golomb codes ue(v)/se(v).</summary>
    private sealed class BitWriter
    {
        private readonly MemoryStream _bytes = new();
        private int _current;
        private int _count;

        public void Bits(int value, int count)
        {
            for (var i = count - 1; i >= 0; i--)
            {
                _current = (_current << 1) | ((value >> i) & 1);
                if (++_count == 8)
                {
                    _bytes.WriteByte((byte)_current);
                    (_current, _count) = (0, 0);
                }
            }
        }

        public void Ue(int value)
        {
            var length = 32 - BitOperations.LeadingZeroCount((uint)value + 1);
            Bits(0, length - 1);
            Bits(value + 1, length);
        }

        public void Se(int value) => Ue(value <= 0 ? -2 * value : 2 * value - 1);

        public void Align()
        {
            while (_count != 0) Bits(0, 1);
        }

        /// <summary>Whole bytes, written where the bits are byte-aligned.</summary>
        public void Bytes(ReadOnlySpan<byte> bytes) => _bytes.Write(bytes);

        /// <summary>rbsp_trailing_bits, then the RBSP.</summary>
        public byte[] Trailing()
        {
            Bits(1, 1);
            Align();
            return _bytes.ToArray();
        }
    }
}
