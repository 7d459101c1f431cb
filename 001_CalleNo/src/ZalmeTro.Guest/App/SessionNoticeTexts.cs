namespace ZalmeTro.Guest.App;

/// <summary>
/// Fixed notice texts of the session-time notices.
/// </summary>
internal static class SessionNoticeTexts
{
    /// <summary>Shown when an administrator withdraws a scheduled disconnect.</summary>
    public const string ScheduledDisconnectCancelled = "관리자 예약 종료가 취소되었습니다.";
}
