using ZalmeTro.Guest.Runtime;

namespace ZalmeTro.Guest.App;

/// <summary>
/// Cursor state of the window. Static because the remote cursor sync (network threads, under its own lock)
/// and the renderer get these members as callbacks: setters only store the handle and post a message;
/// the UI thread applies the cursor (WM_SETCURSOR / WM_APP_APPLY_CURSOR) and never blocks the callers.
/// Precedence over the client area: hidden (remote cursor overlay or FPS mouse) > ImGui's cursor wish >
/// remote cursor > arrow. Over the frame DefWindowProc shows the resize/move cursors.
/// </summary>
public sealed partial class ImGuiApp
{
    private static IntPtr _windowHandle;
    private static IntPtr _remoteCursor;
    private static IntPtr _imguiCursor;
    private static IntPtr _arrowCursor;
    private static volatile bool _remoteCursorOverlayEnabled;
    private static volatile bool _localCursorHidden;
    private static volatile bool _windowFrameCursorActive;

    // Cursor state shared with the renderer and the remote cursor sync (static: handed in as callbacks).
    public static bool IsRemoteCursorOverlayEnabled => _remoteCursorOverlayEnabled;
    public static bool HasRemoteCursorOverride => Volatile.Read(ref _remoteCursor) != IntPtr.Zero;
    public static bool IsWindowFrameCursorActive => _windowFrameCursorActive;

    /// <summary>
    /// The remote PC's cursor shape (from CursorSync, any thread).
    /// </summary>
    public static void SetCurrentCursor(IntPtr hCursor)
    {
        Volatile.Write(ref _remoteCursor, hCursor);
        RequestCursorRefresh();
    }

    public static void ClearCurrentCursorOverride()
    {
        Volatile.Write(ref _remoteCursor, IntPtr.Zero);
        RequestCursorRefresh();
    }

    /// <summary>
    /// The scene draws the remote cursor itself: the OS cursor is hidden over the client area.
    /// </summary>
    public static void SetRemoteCursorOverlayEnabled(bool enabled)
    {
        if (_remoteCursorOverlayEnabled == enabled)
        {
            return;
        }

        _remoteCursorOverlayEnabled = enabled;
        RequestCursorRefresh();
    }

    public static bool TryGetRemoteCursorHandle(out nint cursorHandle)
    {
        cursorHandle = Volatile.Read(ref _remoteCursor);
        return cursorHandle != IntPtr.Zero;
    }

    /// <summary>
    /// ImGui's cursor wish for this frame (from ImGuiRenderer.UpdateCursor on the UI thread).
    /// </summary>
    public static void SetImGuiCursor(IntPtr hCursor)
    {
        if (Volatile.Read(ref _imguiCursor) == hCursor)
        {
            return;
        }

        Volatile.Write(ref _imguiCursor, hCursor);
        ApplyCursorIfOverClientArea();
    }

    public static void ClearTransientImGuiCursor()
    {
        if (Volatile.Read(ref _imguiCursor) == IntPtr.Zero)
        {
            return;
        }

        Volatile.Write(ref _imguiCursor, IntPtr.Zero);
        ApplyCursorIfOverClientArea();
    }

    void IClientImGuiD3DHost.SetCurrentCursor(IntPtr hCursor) => SetCurrentCursor(hCursor);
    void IClientImGuiD3DHost.ClearCurrentCursorOverride() => ClearCurrentCursorOverride();
    void IClientImGuiD3DHost.SetRemoteCursorOverlayEnabled(bool enabled) => SetRemoteCursorOverlayEnabled(enabled);

    /// <summary>
    /// Asks the UI thread to re-apply the cursor (PostMessage: never blocks).
    /// </summary>
    private static void RequestCursorRefresh()
    {
        IntPtr window = _windowHandle;
        if (window != IntPtr.Zero)
        {
            PostMessage(window, WM_APP_APPLY_CURSOR, IntPtr.Zero, IntPtr.Zero);
        }
    }

    /// <summary>
    /// WM_SETCURSOR: true when the cursor was set here (client area), false to let DefWindowProc set the
    /// frame's cursors.
    /// </summary>
    private static bool HandleSetCursor(int hitTest)
    {
        _windowFrameCursorActive = hitTest != HTCLIENT;
        if (_windowFrameCursorActive)
        {
            return false;
        }

        ApplyClientCursor();
        return true;
    }

    private static void ApplyCursorIfOverClientArea()
    {
        IntPtr window = _windowHandle;
        if (window == IntPtr.Zero || _windowFrameCursorActive || !GetCursorPos(out POINT point))
        {
            return;
        }

        if (WindowFromPoint(point) != window || !ScreenToClient(window, ref point) || !GetClientRect(window, out RECT client))
        {
            return;
        }

        if (point.X >= client.Left && point.X < client.Right && point.Y >= client.Top && point.Y < client.Bottom)
        {
            ApplyClientCursor();
        }
    }

    private static void ApplyClientCursor()
    {
        IntPtr cursor;
        if (_remoteCursorOverlayEnabled || _localCursorHidden)
        {
            cursor = IntPtr.Zero;
        }
        else
        {
            cursor = Volatile.Read(ref _imguiCursor);
            if (cursor == IntPtr.Zero)
            {
                cursor = Volatile.Read(ref _remoteCursor);
            }
            if (cursor == IntPtr.Zero)
            {
                if (_arrowCursor == IntPtr.Zero)
                {
                    _arrowCursor = LoadCursor(IntPtr.Zero, new IntPtr(IDC_ARROW));
                }
                cursor = _arrowCursor;
            }
        }

        SetCursor(cursor);
    }
}
