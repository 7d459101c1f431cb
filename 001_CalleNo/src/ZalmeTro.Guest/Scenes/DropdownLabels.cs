namespace ZalmeTro.Guest.Scenes;

/// <summary>
/// Text of the settings menu buttons and the session status panel, built off the render thread
/// (ScreenScene.UpdateOverlayStats) and handed to the UI as one snapshot.
/// </summary>
internal sealed class DropdownLabels
{
    public static readonly DropdownLabels Default = new DropdownLabels
    {
        QualityMenuLabel = "화질##QualityMenu",
        FrameRateMenuLabel = "프레임##FrameRateMenu",
        TransportMenuLabel = "전송 방식##TransportMenu",
        FpsText = "FPS      --",
        LatencyText = "Latency  --",
        ConnectionText = "Link     --",
        ResolutionText = "Res      --",
        QualityText = "Quality  --",
        BitrateText = "Bitrate  --"
    };

    public string QualityMenuLabel { get; init; } = string.Empty;
    public string FrameRateMenuLabel { get; init; } = string.Empty;
    public string TransportMenuLabel { get; init; } = string.Empty;
    public string FpsText { get; init; } = string.Empty;
    public string LatencyText { get; init; } = string.Empty;
    public string ConnectionText { get; init; } = string.Empty;
    public string ResolutionText { get; init; } = string.Empty;
    public string QualityText { get; init; } = string.Empty;
    public string BitrateText { get; init; } = string.Empty;
}
