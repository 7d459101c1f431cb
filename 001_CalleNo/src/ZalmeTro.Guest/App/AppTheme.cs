/*
 * Sets up the dark look of an ImGui front end. Palette turns 0–255 RGBA literals into 0–1 Vector4
 * colors and writes them, with rounding and padding sizes, into the live ImGui style. FontRegistry
 * bakes a fixed set of role and pixel-size pairs into the current font atlas, then returns the
 * nearest baked font at draw time. The font path is EnsureFontAtlas, then Build: Build loads two
 * embedded TTF files into unmanaged memory, collects the glyph ranges to merge, and registers
 * every size of every role. The static fonts dictionary and builtAtlas pointer are shared state,
 * so GetFont only works after a build for the atlas in use, and a new atlas clears and refills the
 * dictionary.
 */
using System;
using System.Collections.Generic;
using System.Numerics;

namespace ZalmeTro.Guest.App
{
    /// <summary>
    /// 다크 테마 색 토큰과 크기 상수. 색은 Vector4(0–1).
    /// </summary>
    internal static class Palette
    {
        /// <summary>
        /// Size scale in pixels that Apply uses for rounding radii and padding; SizeFull is far
        /// larger than any widget, so as a radius it asks for fully rounded ends.
        /// </summary>
        public const float SizeSmall = 8f;
        public const float SizeMedium = 12f;
        public const float SizeLarge = 14f;
        public const float SizeXLarge = 18f;
        public const float SizeFull = 999f;

        /// <summary>
        /// Maps 8-bit channels to the 0–1 floats ImGui expects by dividing by 255, with alpha
        /// defaulting to opaque. Example: C(0xF6, 0xB7, 0x3C) gives about (0.965, 0.718, 0.235,
        /// 1.0), and an alpha of 0xC7 (199) gives about 0.78.
        /// </summary>
        private static Vector4 C(int r, int g, int b, int a = 255) =>
            new Vector4(r / 255f, g / 255f, b / 255f, a / 255f);

        // background
        public static readonly Vector4 Background = C(0x05, 0x06, 0x08);
        public static readonly Vector4 BackgroundAlt = C(0x08, 0x09, 0x0B);
        public static readonly Vector4 Surface = C(0x11, 0x13, 0x17);
        public static readonly Vector4 SurfaceRaised = C(0x1A, 0x1D, 0x23);
        /// <summary>
        /// Scrim has the same RGB as BackgroundAlt with partial alpha, so the modal dim layer keeps
        /// the background hue while the page stays visible through it.
        /// </summary>
        public static readonly Vector4 Scrim = C(0x08, 0x09, 0x0B, 0xC7);
        public static readonly Vector4 Border = C(0x28, 0x2D, 0x35);
        public static readonly Vector4 BorderStrong = C(0x3A, 0x41, 0x4C);
        /// <summary>
        /// White at alpha 0x0F, about 6%, so this line only faintly lightens whatever dark surface
        /// it is drawn on.
        /// </summary>
        public static readonly Vector4 Hairline = C(0xFF, 0xFF, 0xFF, 0x0F);

        // text
        public static readonly Vector4 TextPrimary = C(0xF6, 0xF8, 0xFB);
        public static readonly Vector4 TextSecondary = C(0xB8, 0xC0, 0xCC);
        public static readonly Vector4 TextMuted = C(0x74, 0x7B, 0x86);
        public static readonly Vector4 Ink = C(0x08, 0x09, 0x0B);

        // accent — amber (#F6B73C)
        public static readonly Vector4 Accent = C(0xF6, 0xB7, 0x3C);
        public static readonly Vector4 AccentLight = C(0xFF, 0xD8, 0x6B);
        public static readonly Vector4 AccentDark = C(0xBF, 0x84, 0x22);
        /// <summary>
        /// The Glow and Subtle variants keep the accent RGB and only lower alpha (0x24 is about
        /// 14%, 0x0F about 6%), so they blend over what lies beneath.
        /// </summary>
        public static readonly Vector4 AccentGlow = C(0xF6, 0xB7, 0x3C, 0x24);
        public static readonly Vector4 AccentSubtle = C(0xF6, 0xB7, 0x3C, 0x0F);

        // cyan (#65E8FF)
        public static readonly Vector4 Cyan = C(0x65, 0xE8, 0xFF);
        public static readonly Vector4 CyanSubtle = C(0x65, 0xE8, 0xFF, 0x14);
        public static readonly Vector4 CyanMuted = C(0x65, 0xE8, 0xFF, 0x40);

        // orange (#FF7A45)
        public static readonly Vector4 Orange = C(0xFF, 0x7A, 0x45);
        public static readonly Vector4 OrangeSubtle = C(0xFF, 0x7A, 0x45, 0x1A);
        public static readonly Vector4 OrangeMuted = C(0xFF, 0x7A, 0x45, 0x4D);

        /// <summary>
        /// 토큰으로 ImGui 스타일(색, 둥글기)을 설정한다.
        /// </summary>
        public static void Apply()
        {
            // GetStyle returns a reference to the current context's style, so every assignment
            // below changes live ImGui state; a current ImGui context must exist before Apply
            // runs.
            var style = ImGuiNET.ImGui.GetStyle();
            style.WindowRounding = SizeLarge;
            style.ChildRounding = SizeMedium;
            style.PopupRounding = SizeMedium;
            style.FrameRounding = SizeSmall;
            // A radius of 999 exceeds any scrollbar width, so the scrollbar grab is drawn with
            // fully rounded ends.
            style.ScrollbarRounding = SizeFull;
            style.WindowPadding = new Vector2(SizeMedium, SizeMedium);
            style.WindowBorderSize = 1f;
            style.PopupBorderSize = 1f;
            // Frames get no border, so inputs are set apart only by their FrameBg fills.
            style.FrameBorderSize = 0f;

            // Colors is a view onto the native color array indexed by ImGuiCol; slots not assigned
            // below keep whatever value the style already had.
            var colors = style.Colors;
            colors[(int)ImGuiNET.ImGuiCol.Text] = TextPrimary;
            colors[(int)ImGuiNET.ImGuiCol.TextDisabled] = TextMuted;
            colors[(int)ImGuiNET.ImGuiCol.WindowBg] = Background;
            colors[(int)ImGuiNET.ImGuiCol.PopupBg] = SurfaceRaised;
            colors[(int)ImGuiNET.ImGuiCol.Border] = Border;
            colors[(int)ImGuiNET.ImGuiCol.FrameBg] = Surface;
            colors[(int)ImGuiNET.ImGuiCol.FrameBgHovered] = SurfaceRaised;
            colors[(int)ImGuiNET.ImGuiCol.FrameBgActive] = BorderStrong;
            colors[(int)ImGuiNET.ImGuiCol.ScrollbarBg] = BackgroundAlt;
            colors[(int)ImGuiNET.ImGuiCol.ScrollbarGrab] = Border;
            colors[(int)ImGuiNET.ImGuiCol.ScrollbarGrabHovered] = BorderStrong;
            colors[(int)ImGuiNET.ImGuiCol.ScrollbarGrabActive] = TextMuted;
            colors[(int)ImGuiNET.ImGuiCol.CheckMark] = Accent;
            colors[(int)ImGuiNET.ImGuiCol.Button] = SurfaceRaised;
            colors[(int)ImGuiNET.ImGuiCol.ButtonHovered] = BorderStrong;
            // The pressed states, ButtonActive here and HeaderActive below, use AccentDark, so
            // amber shows on interaction while resting buttons stay on gray surfaces.
            colors[(int)ImGuiNET.ImGuiCol.ButtonActive] = AccentDark;
            colors[(int)ImGuiNET.ImGuiCol.Header] = AccentSubtle;
            colors[(int)ImGuiNET.ImGuiCol.HeaderHovered] = AccentGlow;
            colors[(int)ImGuiNET.ImGuiCol.HeaderActive] = AccentDark;
            colors[(int)ImGuiNET.ImGuiCol.Separator] = Border;
            colors[(int)ImGuiNET.ImGuiCol.SeparatorHovered] = BorderStrong;
            colors[(int)ImGuiNET.ImGuiCol.SeparatorActive] = Accent;
            colors[(int)ImGuiNET.ImGuiCol.TextSelectedBg] = AccentGlow;
            colors[(int)ImGuiNET.ImGuiCol.NavHighlight] = Accent;
            colors[(int)ImGuiNET.ImGuiCol.ModalWindowDimBg] = Scrim;
        }
    }

    /// <summary>
    /// role × px 조합별로 별도 ImFont 를 등록한다(ImGui 폰트는 빌드 후 크기 변경 불가).
    /// </summary>
    internal static class FontRegistry
    {
        /// <summary>
        /// Each role has its own size list below; GetFont maps a role to its list, and Build
        /// registers one atlas font per entry.
        /// </summary>
        public enum Role { Body, BodyMedium, BodySemiBold, BodyBold, Mono, MonoBold, DisplayBold, Display, Hint, Subtitle }

        /// <summary>
        /// Dictionary key. As a record struct it compares by role and exact float size, so lookups
        /// must use a size that appears in that role's list.
        /// </summary>
        public record struct FontKey(Role FontRole, float Size);

        /// <summary>
        /// Filled by RegisterRole and read by GetFont; its ImFontPtr values point into the atlas
        /// that was current at the last build.
        /// </summary>
        private static readonly Dictionary<FontKey, ImGuiNET.ImFontPtr> fonts = new();
        /// <summary>
        /// Keeps the unmanaged font-file buffers from LoadEmbedded referenced; fonts are registered
        /// with FontDataOwnedByAtlas = 0, so the atlas reads this memory without taking ownership
        /// of it.
        /// </summary>
        private static readonly List<nint> fontBuffers = new();

        private static readonly float[] bodySizes = { 14f, 16f, 18f, 20f, 22f };
        private static readonly float[] bodyMediumSizes = { 14f, 16f, 18f };
        private static readonly float[] bodySemiBoldSizes = { 18f };
        private static readonly float[] bodyBoldSizes = { 18f };
        private static readonly float[] monoSizes = { 14f, 16f, 18f, 20f, 22f };
        private static readonly float[] monoBoldSizes = { 13f, 16f, 18f };
        private static readonly float[] displayBoldSizes = { 22f, 34f, 40f, 48f };
        private static readonly float[] displaySizes = { 14f, 16f, 18f };
        private static readonly float[] hintSizes = { 12f, 14f };
        private static readonly float[] subtitleSizes = { 16f, 18f, 20f };
        /// <summary>
        /// Native address of the atlas last built into; EnsureFontAtlas rebuilds whenever the
        /// current IO reports a different address.
        /// </summary>
        private static nint builtAtlas;

        // NotoSansKR 복합 폰트(Basic Latin + 한글)를 병합하는 조합.
        private static readonly HashSet<(Role, float)> koreanCompositeSizes = new()
        {
            (Role.Body, 14f), (Role.Body, 16f), (Role.Body, 18f), (Role.Body, 20f),
            (Role.BodyMedium, 14f), (Role.BodyMedium, 16f), (Role.BodyMedium, 18f),
            (Role.Mono, 14f), (Role.Mono, 16f), (Role.Mono, 18f), (Role.Mono, 20f), (Role.Mono, 22f),
            (Role.DisplayBold, 22f), (Role.DisplayBold, 34f), (Role.DisplayBold, 40f), (Role.DisplayBold, 48f),
            (Role.Display, 14f), (Role.Display, 16f), (Role.Display, 18f),
            (Role.Hint, 12f), (Role.Hint, 14f),
            (Role.Subtitle, 16f), (Role.Subtitle, 18f), (Role.Subtitle, 20f),
        };

        /// <summary>
        /// 주어진 role/px 에 가장 가까운 등록 폰트를 반환한다.
        /// </summary>
        public static ImGuiNET.ImFontPtr GetFont(Role role, float px)
        {
            // Picks the role's size list. Sizes are searched rather than scaled, because each
            // baked font has a fixed pixel height.
            var sizes = role switch
            {
                Role.Body => bodySizes,
                Role.BodyMedium => bodyMediumSizes,
                Role.BodySemiBold => bodySemiBoldSizes,
                Role.BodyBold => bodyBoldSizes,
                Role.Mono => monoSizes,
                Role.MonoBold => monoBoldSizes,
                Role.DisplayBold => displayBoldSizes,
                Role.Display => displaySizes,
                Role.Hint => hintSizes,
                Role.Subtitle => subtitleSizes,
                _ => bodySizes,
            };
            // Linear nearest-match search. The strict less-than keeps the earlier entry on a tie,
            // so the smaller size wins. Example: Body at 15px finds 14 and 16 both 1 away and
            // returns the 14px font, while 30px returns 22, the largest Body size.
            float best = sizes[0];
            float bestDiff = Math.Abs(px - best);
            for (int i = 1; i < sizes.Length; i++)
            {
                float d = Math.Abs(px - sizes[i]);
                if (d < bestDiff) { bestDiff = d; best = sizes[i]; }
            }
            // The indexer throws KeyNotFoundException if Build has not yet registered this role
            // and size for the current atlas, so EnsureFontAtlas must run first.
            return fonts[new FontKey(role, best)];
        }

        /// <summary>
        /// 현재 ImGui 컨텍스트의 폰트 아틀라스에 제품 폰트를 한 번 등록한다(아틀라스는 텍스처 생성 때 구워진다).
        /// </summary>
        public static unsafe void EnsureFontAtlas()
        {
            var io = ImGuiNET.ImGui.GetIO();
            // The atlas's native pointer serves as its identity; a different ImGui context has a
            // different atlas address, which forces a rebuild.
            nint atlas = (nint)io.Fonts.NativePtr;
            if (builtAtlas == atlas)
            {
                return;
            }

            // Entries from an earlier atlas point into memory that atlas owned, so they are
            // dropped before re-registering.
            fonts.Clear();
            Build(io);
            // Recorded only after Build returns, so if Build throws, for example on a missing font
            // resource, the next call tries again.
            builtAtlas = atlas;
        }

        public static unsafe void Build(ImGuiNET.ImGuiIOPtr io)
        {
            // Both font files are loaded into unmanaged memory once per build and shared by every
            // role and size registered below.
            var baseFontPtr = LoadEmbedded("NotoSans-Regular.ttf", out int baseLen);
            var notoFontPtr = LoadEmbedded("NotoSansKR-Regular.ttf", out int notoLen);

            // KR ranges for UI strings: U+0009–U+0014, space (20), bar (7C), U+2000–U+2FFF, U+FF0C, U+FF09
            ushort[] koreanRanges = { 0x0009, 0x0014, 0x0020, 0x0020, 0x007C, 0x007C, 0x2000, 0x2FFF, 0xFF0C, 0xFF09, 0 };
            // The range list is copied into unmanaged memory because ImGui reads glyph ranges
            // through a pointer; the trailing 0 ends the list.
            var koreanRangesPtr = System.Runtime.InteropServices.Marshal.AllocHGlobal(koreanRanges.Length * sizeof(ushort));
            System.Runtime.InteropServices.Marshal.Copy((short[])(object)koreanRanges, 0, koreanRangesPtr, koreanRanges.Length);
            // The fixed ranges are replaced by a builder-made list that also holds every glyph
            // found in the UI string literals.
            koreanRangesPtr = AddUiStringGlyphs(koreanRangesPtr);

            // Every role is registered from the same two regular font files; roles differ only in
            // their size lists and in whether the Korean font is merged at a given size.
            RegisterRole(io, Role.Body, baseFontPtr, baseLen, bodySizes, notoFontPtr, notoLen, koreanRangesPtr);
            RegisterRole(io, Role.BodyMedium, baseFontPtr, baseLen, bodyMediumSizes, notoFontPtr, notoLen, koreanRangesPtr);
            RegisterRole(io, Role.BodySemiBold, baseFontPtr, baseLen, bodySemiBoldSizes, notoFontPtr, notoLen, koreanRangesPtr);
            RegisterRole(io, Role.BodyBold, baseFontPtr, baseLen, bodyBoldSizes, notoFontPtr, notoLen, koreanRangesPtr);
            RegisterRole(io, Role.Mono, baseFontPtr, baseLen, monoSizes, notoFontPtr, notoLen, koreanRangesPtr);
            RegisterRole(io, Role.MonoBold, baseFontPtr, baseLen, monoBoldSizes, notoFontPtr, notoLen, koreanRangesPtr);
            RegisterRole(io, Role.DisplayBold, baseFontPtr, baseLen, displayBoldSizes, notoFontPtr, notoLen, koreanRangesPtr);
            RegisterRole(io, Role.Display, baseFontPtr, baseLen, displaySizes, notoFontPtr, notoLen, koreanRangesPtr);
            RegisterRole(io, Role.Hint, baseFontPtr, baseLen, hintSizes, notoFontPtr, notoLen, koreanRangesPtr);
            RegisterRole(io, Role.Subtitle, baseFontPtr, baseLen, subtitleSizes, notoFontPtr, notoLen, koreanRangesPtr);
        }

        /// <summary>
        /// UI 문자열(앱과 클라이언트 코어 어셈블리의 문자열 리터럴)에 쓰인 한글을 기본 KR 범위에 더한다.
        /// 한글 전체(11,172자)를 크기마다 구우면 아틀라스가 텍스처 한계를 넘으므로 쓰이는 글자만 넣는다.
        /// 범위 버퍼는 아틀라스가 살아 있는 동안 유지된다(해제하지 않음).
        /// </summary>
        private static unsafe nint AddUiStringGlyphs(nint baseRanges)
        {
            // A native glyph-range builder collects the fixed ranges plus each qualifying char; it
            // keeps one bit per code point, so adding a char twice has no extra effect.
            var builder = new ImGuiNET.ImFontGlyphRangesBuilderPtr(ImGuiNET.ImGuiNative.ImFontGlyphRangesBuilder_ImFontGlyphRangesBuilder());
            builder.AddRanges(baseRanges);
            // Scans the app assembly and the assembly that holds IClientImGuiD3DHost, so literals
            // from both end up in the atlas.
            var assemblies = new[] { typeof(FontRegistry).Assembly, typeof(ZalmeTro.Guest.Runtime.IClientImGuiD3DHost).Assembly };
            foreach (var asm in assemblies)
            {
                // If raw metadata cannot be obtained, the assembly is skipped and its strings add
                // no glyphs.
                if (!System.Reflection.Metadata.AssemblyExtensions.TryGetRawMetadata(asm, out byte* blob, out int length))
                {
                    continue;
                }

                var reader = new System.Reflection.Metadata.MetadataReader(blob, length);
                // The user-string heap begins with a single empty entry at offset 0, so a size of
                // 1 or less means there are no literals to scan.
                if (System.Reflection.Metadata.Ecma335.MetadataReaderExtensions.GetHeapSize(reader, System.Reflection.Metadata.Ecma335.HeapIndex.UserString) <= 1)
                {
                    continue;
                }

                // Offset 1 is the first real entry; GetNextHandle walks the heap entry by entry
                // and returns a nil handle after the last one.
                var handle = System.Reflection.Metadata.Ecma335.MetadataTokens.UserStringHandle(1);
                while (!handle.IsNil)
                {
                    foreach (char c in reader.GetUserString(handle))
                    {
                        // Keeps every char from U+1100 upward, which covers Hangul and also other
                        // non-Latin symbols in literals; surrogate halves are skipped because
                        // 16-bit ranges cannot express code points above U+FFFF. Example: a
                        // literal mixing Hangul with ASCII digits adds only its Hangul syllables.
                        if (c >= 0x1100 && !char.IsSurrogate(c))
                        {
                            builder.AddChar(c);
                        }
                    }
                    handle = System.Reflection.Metadata.Ecma335.MetadataReaderExtensions.GetNextHandle(reader, handle);
                }
            }

            // BuildRanges emits sorted, zero-terminated start/end pairs; the returned pointer is
            // what the merged Korean fonts receive in RegisterRole.
            builder.BuildRanges(out ImGuiNET.ImVector ranges);
            return ranges.Data;
        }

        /// <summary>
        /// For each size, this adds the base font and then may merge the Korean font into it. The
        /// order matters because ImGui merge mode adds glyphs to the most recently added font.
        /// </summary>
        private static unsafe void RegisterRole(ImGuiNET.ImGuiIOPtr io, Role role, nint baseFont, int baseLen, float[] sizes, nint noto, int notoLen, nint koreanRanges)
        {
            foreach (var px in sizes)
            {
                var config = ImGuiNET.ImGuiNative.ImFontConfig_ImFontConfig();
                // Zero stops ImGui from freeing the TTF buffer, which every size and role shares;
                // otherwise each font would claim the same memory.
                config->FontDataOwnedByAtlas = 0;
                // Oversampling of 1 plus horizontal pixel snapping keep each baked font small,
                // which matters with this many sizes in one atlas.
                config->OversampleH = 1;
                config->OversampleV = 1;
                config->PixelSnapH = 1;

                // With no range pointer, ImGui bakes its default Latin ranges for the base font.
                var f = io.Fonts.AddFontFromMemoryTTF(baseFont, baseLen, px, config);

                // Only pairs in koreanCompositeSizes get the merge. All BodySemiBold, BodyBold and
                // MonoBold sizes, and Body at 22px, get the base font alone, so no Hangul is baked
                // for them.
                if (noto != nint.Zero && koreanCompositeSizes.Contains((role, px)))
                {
                    var mergeConfig = ImGuiNET.ImGuiNative.ImFontConfig_ImFontConfig();
                    mergeConfig->FontDataOwnedByAtlas = 0;
                    // MergeMode adds these glyphs to the font f just created instead of making a
                    // new font entry, so f alone serves both Latin and Korean text.
                    mergeConfig->MergeMode = 1;
                    mergeConfig->OversampleH = 1;
                    mergeConfig->OversampleV = 1;
                    mergeConfig->PixelSnapH = 1;
                    io.Fonts.AddFontFromMemoryTTF(noto, notoLen, px, mergeConfig, koreanRanges);
                }

                // Stored under the exact size from the list, which is the key GetFont rebuilds
                // from its nearest-size search.
                fonts[new FontKey(role, px)] = f;
            }
        }

        /// <summary>
        /// Matches by suffix because manifest resource names carry the default namespace and folder
        /// as a prefix; the first case-insensitive match wins.
        /// </summary>
        private static nint LoadEmbedded(string fileName, out int length)
        {
            var asm = System.Reflection.Assembly.GetExecutingAssembly();
            string? resName = null;
            foreach (var n in asm.GetManifestResourceNames())
            {
                if (n.EndsWith(fileName, StringComparison.OrdinalIgnoreCase)) { resName = n; break; }
            }
            if (resName == null) throw new InvalidOperationException($"font resource '{fileName}' not found");

            using var stream = asm.GetManifestResourceStream(resName) ?? throw new InvalidOperationException($"stream null for '{resName}'");
            var data = new byte[stream.Length];
            int read = 0;
            // Stream.Read may return fewer bytes than requested, so reading loops until the buffer
            // is full or the stream ends.
            while (read < data.Length)
            {
                int n = stream.Read(data, read, data.Length - read);
                if (n == 0) break;
                read += n;
            }
            // Copied to unmanaged memory because ImGui keeps a raw pointer to the TTF data, and
            // the garbage collector can move a managed array.
            var ptr = System.Runtime.InteropServices.Marshal.AllocHGlobal(data.Length);
            System.Runtime.InteropServices.Marshal.Copy(data, 0, ptr, data.Length);
            fontBuffers.Add(ptr);
            length = data.Length;
            return ptr;
        }
    }
}
