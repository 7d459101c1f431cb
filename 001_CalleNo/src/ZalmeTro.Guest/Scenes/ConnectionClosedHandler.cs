namespace ZalmeTro.Guest.Scenes;

public partial class ScreenScene
{
    /// <summary>
    /// Carries the auto-reconnect generation current when the host closed the connection
    /// to the main thread, where the reconnect loop starts for that generation.
    /// </summary>
    private sealed class ConnectionClosedHandler
    {
        public ScreenScene owner;
        public int generation;

        public void StartAutoReconnect()
        {
            _ = owner.TryAutoReconnectLoopAsync(generation);
        }
    }
}
