namespace ZalmeTro.Guest.Scenes;

public partial class ScreenScene
{
    /// <summary>
    /// Carries the remaining minutes known before a host status update to the main thread,
    /// where the title is refreshed and added time is announced.
    /// </summary>
    private sealed class RemainingTimeUpdate
    {
        public ScreenScene owner;
        public int previousMinutes;

        public void NotifyRemainingTime()
        {
            if (owner.remainingMinutes == previousMinutes)
            {
                return;
            }

            owner.RefreshWindowTitle(true);
            if (owner.remainingMinutes > previousMinutes)
            {
                owner.ShowRemainingTime();
            }
        }
    }
}
