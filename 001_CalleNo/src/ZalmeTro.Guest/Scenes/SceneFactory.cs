/*
 * Picks the starting scene: a ConnectingScene unless CalleNo.Program.IsDevDebugMode is set, and
 * otherwise a MainScene that gets the optional gatewayManager.
 */
using ZalmeTro.Guest.App;
using ZalmeTro.Guest.Network;

namespace ZalmeTro.Guest.Scenes;

public static class SceneFactory
{
    public static IScene CreateHome(SceneManager sceneManager, ImGuiApp app, GatewayManager gatewayManager = null)
    {
        if (!CalleNo.Program.IsDevDebugMode)
        {
            return new ConnectingScene(sceneManager, app);
        }
        return new MainScene(sceneManager, app, gatewayManager);
    }
}
