/*
 * Declares the scene operations the web bridge drives: reading scene state, going home, connecting
 * from the lobby by unique id, starting or disconnecting a screen, and snapshots of connected
 * status and lobby servers.
 */
using System.Collections.Generic;
using System.Threading.Tasks;

namespace ZalmeTro.Guest.Network
{
    public interface IWebBridgeSceneFacade
    {
        WebBridgeSceneState GetState();
        Task SwitchToHomeAsync();
        Task<WebBridgeLobbyConnectResult> ConnectFromLobbyAsync(long uniqueId);
        void StartScreen(WebBridgeScreenStartRequest request);
        bool DisconnectCurrentScreen();
        WebBridgeConnectedStatusSnapshot GetConnectedStatusSnapshot();
        IReadOnlyList<WebBridgeServerSnapshot> GetLobbyServerSnapshots();
    }
}
