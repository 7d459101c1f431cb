using System;
using ZalmeTro.Guest.App;

namespace ZalmeTro.Guest.Scenes;

internal sealed class ShutdownNoticeTracker
{
    private string? lastNoticeId;
    private string? lastTimerId;
    private string? timerMessage;
    private long? deadlineEpoch;
    private double snapshotReceivedAt;
    private long serverEpoch;
    private int lastAnnouncedMinutes;
    private bool shouldDisconnect;

    public bool ShouldDisconnect
    {
        get => shouldDisconnect;
        private set => shouldDisconnect = value;
    }

    public string? ProcessSnapshot(AdminSessionActionSnapshot snapshot, double now)
    {
        string? result = null;

        if (snapshot.NoticeId != null && snapshot.NoticeId != lastNoticeId)
        {
            lastNoticeId = snapshot.NoticeId;
            result = "긴급 공지\n" + snapshot.NoticeMessage;
        }

        bool hadDeadline = deadlineEpoch != null;
        snapshotReceivedAt = now;
        serverEpoch = snapshot.ServerEpoch;
        deadlineEpoch = snapshot.DeadlineEpoch;
        timerMessage = snapshot.TimerMessage;
        ShouldDisconnect = snapshot.ShouldDisconnect;

        if (lastTimerId != snapshot.TimerId)
        {
            lastTimerId = snapshot.TimerId;
            lastAnnouncedMinutes = int.MaxValue;
        }

        if (hadDeadline && deadlineEpoch == null)
        {
            result = JoinMessages(result, SessionNoticeTexts.ScheduledDisconnectCancelled);
        }

        return result;
    }

    public double? GetRemainingSeconds(double now)
    {
        if (!deadlineEpoch.HasValue) return null;
        return Math.Max(0.0, deadlineEpoch.GetValueOrDefault() - serverEpoch - Math.Max(0.0, now - snapshotReceivedAt));
    }

    public string? BuildCountdownMessage(double now)
    {
        if (deadlineEpoch == null) return null;
        double? remaining = GetRemainingSeconds(now);
        if (remaining == null || remaining <= 0.0)
        {
            return null;
        }

        int minutes = (int)Math.Ceiling(remaining.GetValueOrDefault() / 60.0);
        if (minutes >= lastAnnouncedMinutes)
        {
            return null;
        }

        lastAnnouncedMinutes = minutes;
        DateTimeOffset kst = DateTimeOffset.FromUnixTimeSeconds(deadlineEpoch.GetValueOrDefault()).ToOffset(TimeSpan.FromHours(9));
        return $"관리자 예약 종료 · {kst:HH:mm:ss} (한국시간), 약 {minutes}분 남았습니다.\n{timerMessage}";
    }

    public static string? JoinMessages(string? first, string? second)
    {
        if (first == null) return second;
        if (second == null) return first;
        return first + "\n\n" + second;
    }
}
