using System.Diagnostics.CodeAnalysis;

namespace ObneFen.Client.Services;

[SuppressMessage("Design", "CA1031:Do not catch general exception types", Justification = "The guest worker boundary must continue operating when update state is temporarily unavailable.")]
internal sealed class UpdateScheduler(ZalmeTro.Guest.Services.IClientAutoUpdateRuntime runtime, ZalmeTro.Guest.Services.IUpdateStatusBroadcaster broadcaster) : IDisposable {
    private System.Threading.Timer? _timer;

    internal void Start() => this._timer = new System.Threading.Timer(this.CheckForUpdate, null, TimeSpan.FromSeconds(10), System.Threading.Timeout.InfiniteTimeSpan);

    private void CheckForUpdate(object? state) {
        var timer = System.Threading.Volatile.Read(ref this._timer);
        if (timer is null) {
            return;
        }

        try {
            if (!this.CanReplaceGuestModules()) {
                return;
            }

            broadcaster.BroadcastUpdateStatus("checking", "업데이트 확인 중...", 10);

            switch (UpdateChecker.CheckAndUpdate(this.CanReplaceGuestModules)) {
                case ZalmeTro.Guest.Update.UpdateCheckResult.UpToDate:
                    broadcaster.BroadcastUpdateStatus("uptodate", "최신 버전입니다.", 100);
                    break;
                case ZalmeTro.Guest.Update.UpdateCheckResult.Available:
                    broadcaster.BroadcastUpdateStatus("available", "새 버전이 발견되었습니다! 업데이트를 시작합니다...", 50);
                    runtime.ResetRemoteSessionStateForUpdate();
                    Thread.Sleep(1000);
                    broadcaster.BroadcastUpdateStatus("installing", "업데이트 중... 잠시만 기다려주세요.", 75);
                    runtime.RequestApplicationExit(0);
                    break;
                case ZalmeTro.Guest.Update.UpdateCheckResult.Unavailable:
                    broadcaster.BroadcastUpdateStatus("error", "업데이트를 확인하지 못했습니다.", 0);
                    break;
            }
        } catch (Exception ex) {
            ZalmeTro.Guest.Logging.Log.Warning($"[AutoUpdate] Guest update check failed: {ex.Message}");
        } finally {
            try {
                timer.Change(TimeSpan.FromMinutes(1), System.Threading.Timeout.InfiniteTimeSpan);
            } catch (ObjectDisposedException) {
            }
        }
    }

    private bool CanReplaceGuestModules() => !runtime.GetSnapshot().IsRemoteSessionActive;

    public void Dispose() => System.Threading.Interlocked.Exchange(ref this._timer, null)?.Dispose();
}
