/*
 * Declares what the auto-updater needs from the app: a snapshot, a session reset and exit with a
 * code.
 */
namespace ZalmeTro.Guest.Services
{
    public interface IClientAutoUpdateRuntime
    {
        AutoUpdateRuntimeSnapshot GetSnapshot();
        void ResetRemoteSessionStateForUpdate();
        void RequestApplicationExit(int exitCode);
    }
}
