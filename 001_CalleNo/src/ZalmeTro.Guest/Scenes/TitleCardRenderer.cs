/*
 * Draws a centred loading card over the given rectangle. It shows a background, a spinner drawn at
 * the given phase, four stacked text lines and an optional outlined cancel button. Sizes and gaps
 * scale from a 1200×675 reference, and each text is shortened with an ellipsis to fit the width.
 * Every line is measured first, so the whole stack can be centred vertically before anything is
 * drawn. Each measure and draw sits between a matching PushFont and PopFont, which leaves the font
 * stack as it was found. It draws to the current ImGui window's draw list, so a window must be
 * active when it is called.
 */
using System;
using System.Numerics;
using ImGuiNET;
using ZalmeTro.Guest.App;

namespace ZalmeTro.Guest.Scenes;

internal static class TitleCardRenderer
{
    private const float ReferenceWidth = 1200f;
    private const float ReferenceHeight = 675f;

    public static Vector4? DrawTitleCard(
        Vector2 origin,
        Vector2 size,
        float phase,
        string eyebrow,
        string title,
        string sub,
        string status,
        string cancelLabel)
    {
        var drawList = ImGui.GetWindowDrawList();
        // Uniform scale taken from the tighter axis and clamped to 0.72–1, so the card never grows
        // past the reference or shrinks below 72%. For example, 960×540 gives min(0.8, 0.8) = 0.8,
        // which makes the spinner radius 17.6.
        float scale = Math.Clamp(MathF.Min(size.X / ReferenceWidth, size.Y / ReferenceHeight), 0.72f, 1f);
        float spinnerRadius = 22f * scale;
        float spinnerThickness = 3f * scale;
        float spinnerGap = 24f * scale;
        float eyebrowGap = 10f * scale;
        float titleGap = 14f * scale;
        float subGap = 8f * scale;
        float cancelGap = 28f * scale;
        float buttonHeight = 38f * scale;
        float buttonPadding = 38f * scale;
        float sideMargin = Math.Max(32f, 48f * scale);
        // Font sizes jump between two fixed steps instead of following scale: below 0.85 the
        // smaller size is used. The title instead switches on the raw size and drops to 34 px when
        // the width is under 760 or the height is under 520.
        float eyebrowPx = ((scale < 0.85f) ? 13 : 16);
        float titlePx = ((size.X < 760f || size.Y < 520f) ? 34 : 40);
        float subPx = ((scale < 0.85f) ? 16 : 18);
        float statusPx = ((scale < 0.85f) ? 16 : 18);
        float cancelPx = ((scale < 0.85f) ? 14 : 16);
        drawList.AddRectFilled(origin, origin + size, UiWidgets.ColorToU32(Palette.Background));
        // Text width allowed inside the side margins, floored at 160 so a very narrow area still
        // shows some text, even if it runs past the edges.
        float maxWidth = Math.Max(160f, size.X - sideMargin * 2f);
        string eyebrowText = Fit(eyebrow, FontRegistry.Role.MonoBold, eyebrowPx, maxWidth);
        string titleText = Fit(title, FontRegistry.Role.DisplayBold, titlePx, maxWidth);
        string subText = Fit(sub, FontRegistry.Role.Mono, subPx, maxWidth);
        string statusText = Fit(status, FontRegistry.Role.Body, statusPx, maxWidth);
        // Each line is measured with its own font pushed, before anything is drawn, because the
        // sizes are needed to centre the stack.
        ImGui.PushFont(FontRegistry.GetFont(FontRegistry.Role.MonoBold, eyebrowPx));
        Vector2 eyebrowSize = ImGui.CalcTextSize(eyebrowText);
        ImGui.PopFont();
        ImGui.PushFont(FontRegistry.GetFont(FontRegistry.Role.DisplayBold, titlePx));
        Vector2 titleSize = ImGui.CalcTextSize(titleText);
        ImGui.PopFont();
        ImGui.PushFont(FontRegistry.GetFont(FontRegistry.Role.Mono, subPx));
        Vector2 subSize = ImGui.CalcTextSize(subText);
        ImGui.PopFont();
        ImGui.PushFont(FontRegistry.GetFont(FontRegistry.Role.Body, statusPx));
        Vector2 statusSize = ImGui.CalcTextSize(statusText);
        ImGui.PopFont();
        // The button's gap and height count only when cancelLabel is set, matching the branch that
        // draws the button below.
        float totalHeight = spinnerRadius * 2f + spinnerGap + eyebrowSize.Y + eyebrowGap + titleSize.Y + titleGap + subSize.Y + subGap + statusSize.Y + ((cancelLabel != null) ? (cancelGap + buttonHeight) : 0f);
        float x = origin.X + size.X / 2f;
        float y = origin.Y + (size.Y - totalHeight) / 2f;
        // When the stack is taller than the area, the top is pinned 42×scale below the origin and
        // the overflow runs off the bottom.
        y = Math.Max(origin.Y + 42f * scale, y);
        UiWidgets.DrawSpinner(new Vector2(x, y + spinnerRadius), spinnerRadius, phase, Palette.Accent, spinnerThickness);
        y += spinnerRadius * 2f + spinnerGap;
        ImGui.PushFont(FontRegistry.GetFont(FontRegistry.Role.MonoBold, eyebrowPx));
        drawList.AddText(new Vector2(x - eyebrowSize.X / 2f, y), UiWidgets.ColorToU32(Palette.Accent), eyebrowText);
        ImGui.PopFont();
        y += eyebrowSize.Y + eyebrowGap;
        ImGui.PushFont(FontRegistry.GetFont(FontRegistry.Role.DisplayBold, titlePx));
        drawList.AddText(new Vector2(x - titleSize.X / 2f, y), UiWidgets.ColorToU32(Palette.TextPrimary), titleText);
        ImGui.PopFont();
        y += titleSize.Y + titleGap;
        ImGui.PushFont(FontRegistry.GetFont(FontRegistry.Role.Mono, subPx));
        drawList.AddText(new Vector2(x - subSize.X / 2f, y), UiWidgets.ColorToU32(Palette.TextSecondary), subText);
        ImGui.PopFont();
        y += subSize.Y + subGap;
        ImGui.PushFont(FontRegistry.GetFont(FontRegistry.Role.Body, statusPx));
        drawList.AddText(new Vector2(x - statusSize.X / 2f, y), UiWidgets.ColorToU32(Palette.TextMuted), statusText);
        ImGui.PopFont();
        y += statusSize.Y;
        if (cancelLabel != null)
        {
            y += cancelGap;
            ImGui.PushFont(FontRegistry.GetFont(FontRegistry.Role.Mono, cancelPx));
            // Fit pushes and pops its own copy of the same font, so the font pushed just above is
            // still active for the measure that follows.
            string cancelText = Fit(cancelLabel, FontRegistry.Role.Mono, cancelPx, maxWidth);
            Vector2 cancelSize = ImGui.CalcTextSize(cancelText);
            float buttonWidth = cancelSize.X + buttonPadding;
            Vector2 buttonMin = new Vector2(x - buttonWidth / 2f, y);
            Vector2 buttonMax = new Vector2(x + buttonWidth / 2f, y + buttonHeight);
            drawList.AddRect(buttonMin, buttonMax, UiWidgets.ColorToU32(Palette.Border), buttonHeight / 2f, ImDrawFlags.None, 1f);
            drawList.AddText(new Vector2(x - cancelSize.X / 2f, y + (buttonHeight - cancelSize.Y) / 2f), UiWidgets.ColorToU32(Palette.TextMuted), cancelText);
            ImGui.PopFont();
            // Returns the button rectangle packed as min X, min Y, max X, max Y. With no cancel
            // label, no button is drawn and null is returned.
            return new Vector4(buttonMin.X, buttonMin.Y, buttonMax.X, buttonMax.Y);
        }
        return null;
    }

    /// <summary>
    /// Returns text unchanged when it is null, empty or already fits. Otherwise it returns the
    /// longest prefix that, trimmed and followed by "...", fits maxWidth in the given font.
    /// </summary>
    private static string Fit(string text, FontRegistry.Role role, float px, float maxWidth)
    {
        if (string.IsNullOrEmpty(text))
        {
            return text;
        }

        ImGui.PushFont(FontRegistry.GetFont(role, px));
        if (ImGui.CalcTextSize(text).X <= maxWidth)
        {
            ImGui.PopFont();
            return text;
        }

        // Binary search on prefix length: low holds a length taken to fit and high the largest
        // length still possible. Mid rounds up, so setting low = mid always narrows the range. For
        // example, a 10-character text starts at mid 5; if that fits, low becomes 5 and the next
        // mid is 8.
        int low = 0;
        int high = text.Length;
        while (low < high)
        {
            int mid = (low + high + 1) / 2;
            if (ImGui.CalcTextSize(text.Substring(0, mid).TrimEnd() + "...").X <= maxWidth)
            {
                low = mid;
            }
            else
            {
                high = mid - 1;
            }
        }

        // If no prefix fits, low stays 0 and the result is just "...", which may itself be wider
        // than maxWidth.
        string result = text.Substring(0, Math.Max(0, low)).TrimEnd() + "...";
        ImGui.PopFont();
        return result;
    }
}
