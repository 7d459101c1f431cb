using ZalmeTro.Network.Protocol;

namespace ZalmeTro.Guest.Scenes;

/// <summary>
/// How ScreenScene.RunRemoteSessionAsync applies a ServerInfo received from the host.
/// </summary>
internal sealed class RemoteSessionRunOptions
{
    public string ConnectedLogPrefix { get; init; } = string.Empty;
    public bool PreserveCursorLock { get; init; }
    public bool ResumeReceiveReadyNotificationsAfterStart { get; init; }
    public bool StartRemoteAudioAfterClientReady { get; init; }
    public bool StartCalibrationAfterTransportReady { get; init; }
    public bool StartClipboardInitialDownloadFromGuestThread { get; init; }
    public ScreenInfo InitialScreenInfoPreview { get; init; }
}
