namespace ZalmeTro.Guest.Update
{
    public enum UpdateCheckResult
    {
        UpToDate,
        UpdateStarted,
        CheckFailed
    }
}
