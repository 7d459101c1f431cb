/*
 * Declares broadcasting an update status and message, with progress defaulting to 0.
 */
namespace ZalmeTro.Guest.Services
{
    public interface IUpdateStatusBroadcaster
    {
        void BroadcastUpdateStatus(string status, string message, int progress = 0);
    }
}
