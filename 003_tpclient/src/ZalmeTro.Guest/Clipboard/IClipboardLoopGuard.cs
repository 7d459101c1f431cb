/*
 * Exposes the text and time of the most recent clipboard write.
 */
using System;

namespace ZalmeTro.Guest.Clipboard
{
    public interface IClipboardLoopGuard
    {
        DateTime LastClipboardSetTime { get; }
        string LastClipboardSetText { get; }
    }
}
