using System;
using System.Numerics;
using ImGuiNET;

namespace ZalmeTro.Guest.App;

/// <summary>
/// Guest ImGui drawing primitives: colour conversion, ImDrawList geometry
/// and product-font text shared by the scenes.
/// </summary>
internal static class UiWidgets
{
    /// <summary>Vector4 → packed U32 (ImGui.ColorConvertFloat4ToU32).</summary>
    public static uint ColorToU32(Vector4 c) => ImGui.ColorConvertFloat4ToU32(c);

    /// <summary>
    /// Only the alpha is scaled; the RGB channels pass through. For example, W 0.8 with alphaMul
    /// 0.25 gives 0.2.
    /// </summary>
    public static uint ColorToU32WithAlpha(Vector4 c, float alphaMul)
        => ImGui.ColorConvertFloat4ToU32(new Vector4(c.X, c.Y, c.Z, c.W * alphaMul));

    /// <summary>
    /// One text draw in the given font role, size and colour.
    /// </summary>
    public static void DrawStyledText(FontRegistry.Role role, float px, Vector4 color, string text)
    {
        // Each push is matched by a pop in reverse order, which keeps ImGui's font and colour
        // stacks balanced.
        ImGui.PushFont(FontRegistry.GetFont(role, px));
        ImGui.PushStyleColor(ImGuiCol.Text, color);
        ImGui.TextUnformatted(text);
        ImGui.PopStyleColor();
        ImGui.PopFont();
    }

    // Small caption text.
    public static void DrawCaption(string text, Vector4? color = null, float px = 11f)
        => DrawStyledText(FontRegistry.Role.Body, px, color ?? Palette.TextMuted, text);

    // Subtitle text.
    public static void DrawSubtitle(string text, float px, Vector4? color = null)
        => DrawStyledText(FontRegistry.Role.Subtitle, px, color ?? Palette.TextPrimary, text);

    // Label text.
    public static void DrawLabel(string text, float px, Vector4? color = null)
        => DrawStyledText(FontRegistry.Role.Mono, px, color ?? Palette.TextPrimary, text);

    // Hint text.
    public static void DrawHint(string text, float px, Vector4? color = null)
        => DrawStyledText(FontRegistry.Role.Hint, px, color ?? Palette.TextPrimary, text);

    /// <summary>Vertical gap.</summary>
    public static void AddVerticalSpace(float px) => ImGui.Dummy(new Vector2(0, px));

    /// <summary>Horizontal gap.</summary>
    public static void AddHorizontalSpace(float px) => ImGui.Dummy(new Vector2(px, 0));

    /// <summary>Hairline rule across the content width.</summary>
    public static void DrawSeparator(Vector4? color = null, float thickness = 1.0f)
    {
        var dl = ImGui.GetWindowDrawList();
        Vector2 p0 = ImGui.GetCursorScreenPos();
        float w = ImGui.GetContentRegionAvail().X;
        dl.AddRectFilled(p0, new Vector2(p0.X + w, p0.Y + thickness), ColorToU32(color ?? Palette.Border));
        // Draw-list shapes do not move the layout cursor; the Dummy reserves the rule's space so
        // the next item goes below it.
        ImGui.Dummy(new Vector2(w, thickness));
    }

    /// <summary>
    /// Filled pill = the primary action; outlined pill = secondary.
    /// </summary>
    public static bool DrawFilledPillButton(string label, float fontPx = 14f, float? width = null, float heightPx = 38f)
        => DrawPill(label, fontPx, Palette.Accent, Palette.Ink,
            Palette.AccentLight, width, heightPx, filled: true);

    // Secondary/outlined pill (use next to the primary action).
    public static bool DrawOutlinePillButton(string label, float fontPx = 14f, float? width = null, float heightPx = 38f)
        => DrawPill(label, fontPx, Palette.BackgroundAlt, Palette.TextSecondary,
            Palette.SurfaceRaised, width, heightPx, filled: false);

    private static bool DrawPill(string label, float fontPx, Vector4 bg, Vector4 fg, Vector4 hover,
                                 float? width, float heightPx, bool filled)
    {
        // A null width sizes the pill to its content plus padding.
        ImGui.PushFont(FontRegistry.GetFont(filled ? FontRegistry.Role.DisplayBold : FontRegistry.Role.Display, fontPx));
        // Measured after PushFont, so the width and centring match the font the label is drawn in.
        Vector2 ts = ImGui.CalcTextSize(label);
        // Auto width adds 22 px of padding on each side; for example, 100 px of text gives a 144
        // px pill.
        float w = width ?? ts.X + 44f;
        var size = new Vector2(w, heightPx);

        // Captured before InvisibleButton, because that call advances the cursor past the pill.
        Vector2 p = ImGui.GetCursorScreenPos();
        // The button ID comes from the label text, which keeps the hidden "##" ID out of view.
        ImGui.InvisibleButton("##pill_" + label, size);
        // Both queries read the last submitted item, so they must follow InvisibleButton directly.
        bool clicked = ImGui.IsItemClicked();
        bool hovered = ImGui.IsItemHovered();

        var dl = ImGui.GetWindowDrawList();
        Vector4 fill = hovered ? hover : bg;
        // Half the height makes both ends semicircles; for example, a 38 px pill gets a radius of
        // 19.
        float rounding = heightPx / 2f; // fully round
        if (filled)
        {
            dl.AddRectFilled(p, p + size, ColorToU32(fill), rounding);
        }
        else
        {
            dl.AddRectFilled(p, p + size, ColorToU32(fill), rounding);
            // The outline is drawn after the fill so the border sits on top.
            dl.AddRect(p, p + size, ColorToU32(Palette.Border), rounding);
        }

        // Center the label within the pill.
        var textPos = new Vector2(p.X + (size.X - ts.X) / 2f, p.Y + (size.Y - ts.Y) / 2f);
        // Added last so the text draws over the fill. It uses the pushed font, so PopFont must
        // come after it.
        dl.AddText(textPos, ColorToU32(fg), label);
        ImGui.PopFont();
        return clicked;
    }

    /// <summary>Filled circle at a precise point (LED / dot).</summary>
    public static void DrawFilledCircle(Vector2 center, float radius, Vector4 color)
        => ImGui.GetWindowDrawList().AddCircleFilled(center, radius, ColorToU32(color));

    /// <summary>
    /// Glowing status dot — a soft translucent halo behind the dot.
    /// glowAlpha == 0 draws a plain dot.
    /// </summary>
    public static void DrawStatusDot(Vector2 center, float dotR, float glowR, Vector4 color, float glowAlpha)
    {
        var dl = ImGui.GetWindowDrawList();
        // The halo is drawn first so the dot covers its centre. An alpha of zero or less skips the
        // halo.
        if (glowAlpha > 0f)
            dl.AddCircleFilled(center, glowR, ColorToU32WithAlpha(color, glowAlpha));
        dl.AddCircleFilled(center, dotR, ColorToU32(color));
    }

    // Rounded filled rect at the cursor.
    public static void DrawFilledRect(Vector2 size, float radius, Vector4 fill)
    {
        Vector2 p = ImGui.GetCursorScreenPos();
        ImGui.GetWindowDrawList().AddRectFilled(p, p + size, ColorToU32(fill), radius);
        // Reserves the rect's space in the layout, as drawing alone does not advance the cursor.
        ImGui.Dummy(size);
    }

    // Rounded border around an absolute rect.
    public static void DrawRectOutline(Vector2 min, Vector2 max, float radius, Vector4 color, float thickness = 1.0f)
        => ImGui.GetWindowDrawList().AddRect(min, max, ColorToU32(color), radius, ImDrawFlags.None, thickness);

    /// <summary>
    /// Spinner: a circular track plus an arc traced as a segmented polyline.
    /// `phase` rotates the arc around the circle.
    /// </summary>
    public static void DrawSpinner(Vector2 center, float radius, float phase, Vector4 color, float thickness = 2f)
    {
        var dl = ImGui.GetWindowDrawList();
        // The track is drawn first so the arc overlays it.
        dl.AddCircle(center, radius, ColorToU32(Palette.Border), 64, thickness);
        // Phase is in turns, so 0.25 starts the arc at 90°. Values past 1 wrap through cos and
        // sin.
        float a0 = phase * (float)(2.0 * Math.PI);
        // 0.28 turn is about 100.8°; split over 16 segments, that is about 6.3° per line.
        float span = 0.28f * (float)(2.0 * Math.PI); // 0.28 turn
        const int seg = 16;
        // The polyline starts at the arc's first point, so the loop runs from 1 and draws exactly
        // 16 lines.
        Vector2 prev = center + new Vector2(MathF.Cos(a0), MathF.Sin(a0)) * radius;
        for (int i = 1; i <= seg; i++)
        {
            float t = i / (float)seg;
            float a = a0 + span * t;
            Vector2 cur = center + new Vector2(MathF.Cos(a), MathF.Sin(a)) * radius;
            dl.AddLine(prev, cur, ColorToU32(color), thickness);
            prev = cur;
        }
    }

    /// <summary>
    /// Badge: rounded box + colour dot + label.
    /// </summary>
    public static void DrawLabeledBadge(string label, Vector4 color, float widthPx, float heightPx = 44f,
                                        Vector4? bg = null, Vector4? border = null)
    {
        var dl = ImGui.GetWindowDrawList();
        Vector2 p = ImGui.GetCursorScreenPos();
        Vector2 size = new Vector2(widthPx, heightPx);
        const float r = 12f;
        dl.AddRectFilled(p, p + size, ColorToU32(bg ?? Palette.Surface), r);
        dl.AddRect(p, p + size, ColorToU32(border ?? Palette.Border), r, ImDrawFlags.None, 1f);
        var cc = new Vector2(p.X + 18f, p.Y + heightPx / 2f);
        dl.AddCircleFilled(cc, 5f, ColorToU32(color));
        ImGui.PushFont(FontRegistry.GetFont(FontRegistry.Role.DisplayBold, 18f));
        var ts = ImGui.CalcTextSize(label);
        // The label is centred vertically; for example, a 44 px badge with 22 px text is offset 11
        // px. It starts at 36 px, clear of the dot at 18 px.
        dl.AddText(new Vector2(p.X + 36f, p.Y + (heightPx - ts.Y) / 2f), ColorToU32(color), label);
        ImGui.PopFont();
        // Reserves the badge's space so the next item lays out below it.
        ImGui.Dummy(size);
    }
}
