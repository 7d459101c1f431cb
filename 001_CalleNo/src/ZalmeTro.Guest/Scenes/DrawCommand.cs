using ImGuiNET;

namespace ZalmeTro.Guest.Scenes;

/// <summary>
/// Drawing state of the remote status panel, passed by ref through its row helpers.
/// X is the current line (screen y), Y the label column (screen x), Thickness the value column (screen x).
/// </summary>
internal struct DrawCommand
{
    public ImDrawListPtr DrawList;
    public uint Flags;
    public uint Color;
    public float X;
    public float Y;
    public float Thickness;
}
