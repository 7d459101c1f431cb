namespace ZalmeTro.Network.Protocol;

/// <summary>
/// Represents information about the host PC's cursor shape.
/// </summary>
public sealed class CursorInfo
{
    /// <summary>
    /// Gets the width of the cursor image in pixels.
    /// </summary>
    public required int Width { get; init; }

    /// <summary>
    /// Gets the height of the cursor image in pixels.
    /// </summary>
    public required int Height { get; init; }

    /// <summary>
    /// Gets the X-coordinate of the cursor hotspot (click point).
    /// </summary>
    public required int HotspotX { get; init; }

    /// <summary>
    /// Gets the Y-coordinate of the cursor hotspot (click point).
    /// </summary>
    public required int HotspotY { get; init; }

    /// <summary>
    /// Gets the cursor image data.
    /// </summary>
    public required byte[] ImageData { get; init; }
}
