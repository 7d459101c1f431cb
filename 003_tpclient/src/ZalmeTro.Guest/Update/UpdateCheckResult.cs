/*
 * Update check outcomes, where Available and Unavailable are aliases of UpdateStarted and
 * CheckFailed.
 */
namespace ZalmeTro.Guest.Update
{
    public enum UpdateCheckResult
    {
        UpToDate,
        UpdateStarted,
        CheckFailed,
        Available = UpdateStarted,
        Unavailable = CheckFailed
    }
}
