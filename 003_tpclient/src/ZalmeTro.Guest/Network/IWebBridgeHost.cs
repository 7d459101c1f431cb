/*
 * Declares host callbacks for web session start and end, restoring the window from the tray, and
 * client info.
 */
namespace ZalmeTro.Guest.Network
{
    public interface IWebBridgeHost
    {
        void NotifyWebSessionStarted(string loginId, int timeBalanceMinutes, string? sessionId);
        void NotifyWebSessionEnded();
        void ShowWindowFromTray();

        WebBridgeClientInfo GetClientInfo();
    }
}
