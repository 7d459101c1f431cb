using ImGuiNET;

namespace ZalmeTro.Guest.Scenes;

/// <summary>
/// Drawing state of the remote status panel, passed by ref through its row helpers: the draw list, the text and
/// accent colours, the current line (LineY) and the label and value columns (LabelX, ValueX).
/// </summary>
internal struct StatusPanelCursor
{
    public ImDrawListPtr DrawList;
    public uint TextColor;
    public uint AccentColor;
    public float LineY;
    public float LabelX;
    public float ValueX;
}
