namespace ZalmeTro.Guest.Scenes;
internal sealed record AdminSessionActionSnapshot(long ServerEpoch, string? NoticeId, string? NoticeMessage, string? TimerId, string? TimerMessage, long? DeadlineEpoch, bool ShouldDisconnect);
