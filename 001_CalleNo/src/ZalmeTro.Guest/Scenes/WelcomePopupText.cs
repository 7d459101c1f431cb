namespace ZalmeTro.Guest.Scenes;

/// <summary>
/// Title and message of the connection welcome popup (default text or the welcome service's override).
/// </summary>
internal sealed class WelcomePopupText
{
    public WelcomePopupText(string title, string message)
    {
        Title = title;
        Message = message;
    }

    public string Title { get; }
    public string Message { get; }
}
