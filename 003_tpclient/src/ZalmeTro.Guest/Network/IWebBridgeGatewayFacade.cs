/*
 * Declares the gateway calls the web bridge uses: a connection check, a reset of transient connect
 * state with a reason, and a connect request by target id and session token whose results arrive
 * through callbacks. It also offers a timed PC lookup by franchise.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace ZalmeTro.Guest.Network
{
    public interface IWebBridgeGatewayFacade
    {
        bool IsConnected { get; }

        Task<bool> EnsureConnectedAsync();

        void ResetTransientConnectState(string reason);

        IDisposable RequestConnectWithAuth(
            long targetUniqueId,
            string sessionToken,
            Action<WebBridgeGatewayConnectInfo> onConnectInfo,
            Action<string>? onError = null,
            Action<WebBridgeGatewayDecisionError>? onErrorDetailed = null);

        Task<IReadOnlyList<WebBridgeGatewayPcInfo>> RequestPcsByFranchiseAsync(string franchiseId, int timeoutMs);
    }
}
