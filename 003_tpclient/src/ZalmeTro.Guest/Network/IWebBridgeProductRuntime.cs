/*
 * Declares product-level hooks the web bridge calls: version and last session token, an update
 * check before connecting, and a reset of remote session state. It also covers announcing a
 * connection in progress and the no-time-balance warning.
 */
using System.Threading.Tasks;

namespace ZalmeTro.Guest.Network
{
    public interface IWebBridgeProductRuntime
    {
        string ProductVersion { get; }

        string LastActiveSessionToken { get; }

        Task<bool> EnsureUpdateReadyBeforeConnectAsync(string reason);

        void ResetRemoteSessionState(bool clearActiveSessionToken, bool preserveLoginIdForWebSession, string reason);

        void NotifyRemoteConnecting(
            string loginId,
            string? serverName,
            int pcNumber,
            int remainingMinutes);

        void ShowNoTimeBalanceWarningAndOpenChargePage();
    }
}
