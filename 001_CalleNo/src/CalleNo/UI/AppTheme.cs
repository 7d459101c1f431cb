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
        public const float SizeSmall = 8f;
        public const float SizeMedium = 12f;
        public const float SizeLarge = 14f;
        public const float SizeXLarge = 18f;
        public const float SizeFull = 999f;

        private static Vector4 C(int r, int g, int b, int a = 255) =>
            new Vector4(r / 255f, g / 255f, b / 255f, a / 255f);

        // background
        public static readonly Vector4 Background = C(0x05, 0x06, 0x08);
        public static readonly Vector4 BackgroundAlt = C(0x08, 0x09, 0x0B);
        public static readonly Vector4 Surface = C(0x11, 0x13, 0x17);
        public static readonly Vector4 SurfaceRaised = C(0x1A, 0x1D, 0x23);
        public static readonly Vector4 Scrim = C(0x08, 0x09, 0x0B, 0xC7);
        public static readonly Vector4 Border = C(0x28, 0x2D, 0x35);
        public static readonly Vector4 BorderStrong = C(0x3A, 0x41, 0x4C);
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
    }

    /// <summary>
    /// role × px 조합별로 별도 ImFont 를 등록한다(ImGui 폰트는 빌드 후 크기 변경 불가).
    /// </summary>
    internal static class FontRegistry
    {
        public enum Role { Body, BodyMedium, BodySemiBold, BodyBold, Mono, MonoBold, DisplayBold }

        public record struct FontKey(Role FontRole, float Size);

        private static readonly Dictionary<FontKey, ImGuiNET.ImFontPtr> fonts = new();
        private static readonly List<nint> fontBuffers = new();

        private static readonly float[] bodySizes = { 14f, 16f, 18f, 20f, 22f };
        private static readonly float[] bodyMediumSizes = { 14f, 16f, 18f };
        private static readonly float[] bodySemiBoldSizes = { 18f };
        private static readonly float[] bodyBoldSizes = { 18f };
        private static readonly float[] monoSizes = { 14f, 16f, 18f, 20f, 22f };
        private static readonly float[] monoBoldSizes = { 13f, 16f, 18f };
        private static readonly float[] displayBoldSizes = { 22f, 34f, 40f, 48f };

        // NotoSansKR 복합 폰트(Basic Latin + 한글)를 병합하는 조합.
        private static readonly HashSet<(Role, float)> koreanCompositeSizes = new()
        {
            (Role.Body, 14f), (Role.Body, 16f), (Role.Body, 18f), (Role.Body, 20f),
            (Role.BodyMedium, 14f), (Role.BodyMedium, 16f), (Role.BodyMedium, 18f),
            (Role.Mono, 14f), (Role.Mono, 16f), (Role.Mono, 18f), (Role.Mono, 20f), (Role.Mono, 22f),
            (Role.DisplayBold, 22f), (Role.DisplayBold, 34f), (Role.DisplayBold, 40f), (Role.DisplayBold, 48f),
        };

        /// <summary>
        /// 주어진 role/px 에 가장 가까운 등록 폰트를 반환한다.
        /// </summary>
        public static ImGuiNET.ImFontPtr GetFont(Role role, float px)
        {
            var sizes = role switch
            {
                Role.Body => bodySizes,
                Role.BodyMedium => bodyMediumSizes,
                Role.BodySemiBold => bodySemiBoldSizes,
                Role.BodyBold => bodyBoldSizes,
                Role.Mono => monoSizes,
                Role.MonoBold => monoBoldSizes,
                Role.DisplayBold => displayBoldSizes,
                _ => bodySizes,
            };
            float best = sizes[0];
            float bestDiff = Math.Abs(px - best);
            for (int i = 1; i < sizes.Length; i++)
            {
                float d = Math.Abs(px - sizes[i]);
                if (d < bestDiff) { bestDiff = d; best = sizes[i]; }
            }
            return fonts[new FontKey(role, best)];
        }

        public static unsafe void Build(ImGuiNET.ImGuiIOPtr io)
        {
            var baseFontPtr = LoadEmbedded("NotoSans-Regular.ttf", out int baseLen);
            var notoFontPtr = LoadEmbedded("NotoSansKR-Regular.ttf", out int notoLen);

            // KR ranges for UI strings: U+0009–U+0014, space (20), bar (7C), U+2000–U+2FFF, U+FF0C, U+FF09
            ushort[] koreanRanges = { 0x0009, 0x0014, 0x0020, 0x0020, 0x007C, 0x007C, 0x2000, 0x2FFF, 0xFF0C, 0xFF09, 0 };
            var koreanRangesPtr = System.Runtime.InteropServices.Marshal.AllocHGlobal(koreanRanges.Length * sizeof(ushort));
            System.Runtime.InteropServices.Marshal.Copy((short[])(object)koreanRanges, 0, koreanRangesPtr, koreanRanges.Length);

            RegisterRole(io, Role.Body, baseFontPtr, baseLen, bodySizes, notoFontPtr, notoLen, koreanRangesPtr);
            RegisterRole(io, Role.BodyMedium, baseFontPtr, baseLen, bodyMediumSizes, notoFontPtr, notoLen, koreanRangesPtr);
            RegisterRole(io, Role.BodySemiBold, baseFontPtr, baseLen, bodySemiBoldSizes, notoFontPtr, notoLen, koreanRangesPtr);
            RegisterRole(io, Role.BodyBold, baseFontPtr, baseLen, bodyBoldSizes, notoFontPtr, notoLen, koreanRangesPtr);
            RegisterRole(io, Role.Mono, baseFontPtr, baseLen, monoSizes, notoFontPtr, notoLen, koreanRangesPtr);
            RegisterRole(io, Role.MonoBold, baseFontPtr, baseLen, monoBoldSizes, notoFontPtr, notoLen, koreanRangesPtr);
            RegisterRole(io, Role.DisplayBold, baseFontPtr, baseLen, displayBoldSizes, notoFontPtr, notoLen, koreanRangesPtr);
        }

        private static unsafe void RegisterRole(ImGuiNET.ImGuiIOPtr io, Role role, nint baseFont, int baseLen, float[] sizes, nint noto, int notoLen, nint koreanRanges)
        {
            foreach (var px in sizes)
            {
                var config = ImGuiNET.ImGuiNative.ImFontConfig_ImFontConfig();
                config->FontDataOwnedByAtlas = 0;
                config->OversampleH = 1;
                config->OversampleV = 1;
                config->PixelSnapH = 1;

                var f = io.Fonts.AddFontFromMemoryTTF(baseFont, baseLen, px, config);

                if (noto != nint.Zero && koreanCompositeSizes.Contains((role, px)))
                {
                    var config2 = ImGuiNET.ImGuiNative.ImFontConfig_ImFontConfig();
                    config2->FontDataOwnedByAtlas = 0;
                    config2->MergeMode = 1;
                    config2->OversampleH = 1;
                    config2->OversampleV = 1;
                    config2->PixelSnapH = 1;
                    io.Fonts.AddFontFromMemoryTTF(noto, notoLen, px, config2, koreanRanges);
                }

                fonts[new FontKey(role, px)] = f;
            }
        }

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
            while (read < data.Length)
            {
                int n = stream.Read(data, read, data.Length - read);
                if (n == 0) break;
                read += n;
            }
            var ptr = System.Runtime.InteropServices.Marshal.AllocHGlobal(data.Length);
            System.Runtime.InteropServices.Marshal.Copy(data, 0, ptr, data.Length);
            fontBuffers.Add(ptr);
            length = data.Length;
            return ptr;
        }
    }
}
