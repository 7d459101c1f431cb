namespace ZalmeTro.Shared.Clipboard;

/// <summary>
/// Client-side guard that records clipboard text set by incoming remote events.
/// The observable clipboard change is only the consequence of ZalmeTro writing the
/// remote payload into the local OS clipboard; it must not be reflected back to
/// the sender.
/// </summary>
public sealed class ClipboardSetTracker
{
    private readonly object _lock = new();
    private string _lastSetText = string.Empty;
    private DateTime _lastSetTime = DateTime.MinValue;

    public string LastSetText
    {
        get { lock (_lock) return _lastSetText; }
    }

    public DateTime LastSetTime
    {
        get { lock (_lock) return _lastSetTime; }
    }

    public void RecordTextSet(string text, DateTime? nowUtc = null)
    {
        lock (_lock)
        {
            // Text and time change under one lock, so readers never pair one call's text with
            // another's time.
            _lastSetText = text;
            _lastSetTime = nowUtc ?? DateTime.UtcNow;
        }
    }

    public bool IsRecentTextSet(string text, double windowSeconds)
    {
        lock (_lock)
        {
            // Ordinal match against DateTime.UtcNow, so nowUtc must be UTC. Recorded 2.5 s ago
            // with window 3 gives true; exactly 3 s gives false.
            return text == _lastSetText
                && (DateTime.UtcNow - _lastSetTime).TotalSeconds < windowSeconds;
        }
    }
}
