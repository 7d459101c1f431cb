using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Text;
using ZalmeTro.Guest.Logging;
using ZalmeTro.Guest.Scenes;

namespace ZalmeTro.Guest.App;

/// <summary>
/// The Win32 window: class, window procedure, size/focus/minimize tracking and the window states
/// (borderless fullscreen, windowed default, title, topmost).
/// </summary>
public sealed partial class ImGuiApp
{
    private const string WindowClassName = "ZalmeTroGuestImGuiWindow";
    // Default client size: the reference size the title card and scenes are laid out for.
    private const int DefaultClientWidth = 1200;
    private const int DefaultClientHeight = 675;

    private WndProcDelegate? wndProc;
    private IntPtr hwnd;
    private IntPtr hInstance;
    private string windowTitle = "CalleNo";
    private volatile int clientWidth;
    private volatile int clientHeight;
    private volatile bool isMinimized;
    private volatile bool isHiddenToTray;
    private volatile bool isFocused;
    private volatile bool isFullscreen;
    private bool inSizeMove;
    private WINDOWPLACEMENT windowedPlacement;
    private bool resetToDefaultOnShow;
    private bool alwaysOnTopSetting;
    private bool remoteTopmost;
    private bool appliedTopmost;

    private void CreateMainWindow()
    {
        hInstance = GetModuleHandle(null);
        wndProc = WndProc; // kept in a field so the GC does not collect the delegate
        LoadAppIcon();

        var windowClass = new WNDCLASSEX
        {
            cbSize = (uint)Marshal.SizeOf<WNDCLASSEX>(),
            style = 0,
            lpfnWndProc = Marshal.GetFunctionPointerForDelegate(wndProc),
            hInstance = hInstance,
            hIcon = appIcon?.Handle ?? IntPtr.Zero,
            hCursor = LoadCursor(IntPtr.Zero, new IntPtr(IDC_ARROW)),
            hbrBackground = IntPtr.Zero,
            lpszClassName = WindowClassName,
            hIconSm = appIcon?.Handle ?? IntPtr.Zero
        };

        if (RegisterClassEx(ref windowClass) == 0)
        {
            throw new Win32Exception(Marshal.GetLastWin32Error(), "RegisterClassEx failed");
        }

        RECT bounds = ComputeDefaultWindowRect(MonitorFromPoint(new POINT(), MONITOR_DEFAULTTONEAREST));
        hwnd = CreateWindowEx(WS_EX_APPWINDOW, WindowClassName, windowTitle, WS_OVERLAPPEDWINDOW,
            bounds.Left, bounds.Top, bounds.Right - bounds.Left, bounds.Bottom - bounds.Top,
            IntPtr.Zero, IntPtr.Zero, hInstance, IntPtr.Zero);
        if (hwnd == IntPtr.Zero)
        {
            throw new Win32Exception(Marshal.GetLastWin32Error(), "CreateWindowEx failed");
        }

        _windowHandle = hwnd;
        DragAcceptFiles(hwnd, true);
        if (GetClientRect(hwnd, out RECT client))
        {
            clientWidth = client.Right - client.Left;
            clientHeight = client.Bottom - client.Top;
        }
    }

    private void DestroyMainWindow()
    {
        if (hwnd != IntPtr.Zero)
        {
            _windowHandle = IntPtr.Zero;
            DestroyWindow(hwnd);
            hwnd = IntPtr.Zero;
            UnregisterClass(WindowClassName, hInstance);
        }

        appIcon?.Dispose();
        appIcon = null;
    }

    /// <summary>
    /// Window rectangle for the default client size, centred in the work area of the given monitor.
    /// </summary>
    private static RECT ComputeDefaultWindowRect(IntPtr monitor)
    {
        var info = new MONITORINFO { cbSize = (uint)Marshal.SizeOf<MONITORINFO>() };
        RECT work = GetMonitorInfo(monitor, ref info)
            ? info.rcWork
            : new RECT { Right = GetSystemMetrics(SM_CXSCREEN), Bottom = GetSystemMetrics(SM_CYSCREEN) };

        var rect = new RECT { Right = DefaultClientWidth, Bottom = DefaultClientHeight };
        AdjustWindowRectEx(ref rect, WS_OVERLAPPEDWINDOW, false, WS_EX_APPWINDOW);
        int width = Math.Min(rect.Right - rect.Left, work.Right - work.Left);
        int height = Math.Min(rect.Bottom - rect.Top, work.Bottom - work.Top);
        int left = work.Left + (work.Right - work.Left - width) / 2;
        int top = work.Top + (work.Bottom - work.Top - height) / 2;
        return new RECT { Left = left, Top = top, Right = left + width, Bottom = top + height };
    }

    private IntPtr WndProc(IntPtr hWnd, uint msg, IntPtr wParam, IntPtr lParam)
    {
        try
        {
            return HandleWindowMessage(hWnd, msg, wParam, lParam);
        }
        catch (Exception ex)
        {
            Log.Error($"[ImGuiApp] Window message 0x{msg:X4} failed: {ex}");
            return DefWindowProc(hWnd, msg, wParam, lParam);
        }
    }

    private IntPtr HandleWindowMessage(IntPtr hWnd, uint msg, IntPtr wParam, IntPtr lParam)
    {
        if (TryHandleInputMessage(hWnd, msg, wParam, lParam, out IntPtr inputResult))
        {
            return inputResult;
        }

        switch (msg)
        {
            case WM_SIZE:
                HandleSize((int)(long)wParam, LowWord(lParam), HighWord(lParam));
                return IntPtr.Zero;

            case WM_MOVE:
                UpdateCursorClip();
                return IntPtr.Zero;

            case WM_SETFOCUS:
                SetFocused(true);
                return IntPtr.Zero;

            case WM_KILLFOCUS:
                SetFocused(false);
                return IntPtr.Zero;

            case WM_ENTERSIZEMOVE:
                inSizeMove = true;
                UpdateCursorClip();
                OnResizeLoopActiveChanged?.Invoke(true);
                return IntPtr.Zero;

            case WM_EXITSIZEMOVE:
                inSizeMove = false;
                UpdateCursorClip();
                OnResizeLoopActiveChanged?.Invoke(false);
                RequestRender();
                return IntPtr.Zero;

            case WM_DROPFILES:
                HandleDroppedFiles(wParam);
                return IntPtr.Zero;

            case WM_SETCURSOR:
                if (HandleSetCursor(LowWord(lParam)))
                {
                    return new IntPtr(1);
                }
                break;

            case WM_APP_APPLY_CURSOR:
                ApplyCursorIfOverClientArea();
                return IntPtr.Zero;

            case WM_SYSCOMMAND:
                // No window menu on Alt / F10: those keys belong to the scene (and the remote host).
                if (((int)(long)wParam & 0xFFF0) == SC_KEYMENU)
                {
                    return IntPtr.Zero;
                }
                break;

            case WM_CLOSE:
                CloseToTray();
                return IntPtr.Zero;

            case WM_ERASEBKGND:
                return new IntPtr(1);

            case WM_PAINT:
                RequestRender();
                break;

            case WM_DPICHANGED:
                {
                    var suggested = Marshal.PtrToStructure<RECT>(lParam);
                    if (!isFullscreen)
                    {
                        SetWindowPos(hWnd, IntPtr.Zero, suggested.Left, suggested.Top,
                            suggested.Right - suggested.Left, suggested.Bottom - suggested.Top,
                            SWP_NOZORDER | SWP_NOACTIVATE);
                    }
                    return IntPtr.Zero;
                }

            case WM_DESTROY:
                _windowHandle = IntPtr.Zero;
                return IntPtr.Zero;
        }

        return DefWindowProc(hWnd, msg, wParam, lParam);
    }

    private void HandleSize(int sizeType, int width, int height)
    {
        if (sizeType == SIZE_MINIMIZED)
        {
            SetMinimized(true);
            return;
        }

        bool sizeChanged = width != clientWidth || height != clientHeight;
        clientWidth = width;
        clientHeight = height;
        if (sizeChanged)
        {
            ResizeSwapChain(width, height);
        }

        SetMinimized(false);
        UpdateCursorClip();
        if (sizeChanged)
        {
            OnClientSizeChanged?.Invoke();
        }

        if (inSizeMove)
        {
            // Inside the modal size loop the main loop does not run: draw the new size right away.
            RenderFrame();
        }
        else
        {
            RequestRender();
        }
    }

    private void SetMinimized(bool minimized)
    {
        if (isMinimized == minimized)
        {
            return;
        }

        isMinimized = minimized;
        Log.Info($"[ImGuiApp] Window {(minimized ? "minimized" : "restored")}");
        UpdateCursorClip();
        OnWindowMinimizedChanged?.Invoke(minimized);
        RequestRender();
    }

    private void SetFocused(bool focused)
    {
        if (isFocused == focused)
        {
            return;
        }

        isFocused = focused;
        if (imguiReady)
        {
            ImGuiNET.ImGui.GetIO().AddFocusEvent(focused);
        }

        UpdateCursorClip();
        OnWindowFocusChanged?.Invoke(focused);
        RequestRender();
    }

    public void ToggleFullscreen()
    {
        RunOnMainThread(() => SetFullscreen(!isFullscreen));
    }

    /// <summary>
    /// Borderless fullscreen over the window's monitor; leaving it restores the saved windowed placement.
    /// </summary>
    private void SetFullscreen(bool enable)
    {
        if (hwnd == IntPtr.Zero || enable == isFullscreen)
        {
            return;
        }

        long style = (long)GetWindowLongPtr(hwnd, GWL_STYLE);
        if (enable)
        {
            windowedPlacement = new WINDOWPLACEMENT { length = (uint)Marshal.SizeOf<WINDOWPLACEMENT>() };
            GetWindowPlacement(hwnd, ref windowedPlacement);
            SetWindowLongPtr(hwnd, GWL_STYLE, new IntPtr(style & ~(long)WS_OVERLAPPEDWINDOW));
            isFullscreen = true;
            FitToMonitor();
        }
        else
        {
            SetWindowLongPtr(hwnd, GWL_STYLE, new IntPtr(style | WS_OVERLAPPEDWINDOW));
            isFullscreen = false;
            var placement = windowedPlacement;
            if (isHiddenToTray)
            {
                placement.showCmd = SW_HIDE;
            }
            SetWindowPlacement(hwnd, ref placement);
            SetWindowPos(hwnd, IntPtr.Zero, 0, 0, 0, 0,
                SWP_NOMOVE | SWP_NOSIZE | SWP_NOZORDER | SWP_NOOWNERZORDER | SWP_FRAMECHANGED);
        }

        Log.Info($"[ImGuiApp] Fullscreen: {isFullscreen}");
        UpdateCursorClip();
        OnFullscreenChanged?.Invoke();
        RequestRender();
    }

    private void FitToMonitor()
    {
        var info = new MONITORINFO { cbSize = (uint)Marshal.SizeOf<MONITORINFO>() };
        if (!GetMonitorInfo(MonitorFromWindow(hwnd, MONITOR_DEFAULTTONEAREST), ref info))
        {
            return;
        }

        RECT monitor = info.rcMonitor;
        SetWindowPos(hwnd, HWND_TOP, monitor.Left, monitor.Top, monitor.Right - monitor.Left, monitor.Bottom - monitor.Top,
            SWP_NOOWNERZORDER | SWP_FRAMECHANGED | SWP_NOACTIVATE);
    }

    /// <summary>
    /// Back to a plain window of the default size (after a remote session): leaves fullscreen, restores a
    /// maximized/minimized window, centres the default size and drops the session's topmost state.
    /// A window hidden in the tray gets its default size when it is shown again.
    /// </summary>
    public void ResetToWindowedDefault()
    {
        RunOnMainThread(() =>
        {
            if (hwnd == IntPtr.Zero)
            {
                return;
            }

            SetFullscreen(false);
            remoteTopmost = false;
            ApplyTopmost();
            if (isHiddenToTray)
            {
                resetToDefaultOnShow = true;
                return;
            }

            if (IsZoomed(hwnd) || IsIconic(hwnd))
            {
                ShowWindow(hwnd, SW_RESTORE);
            }
            MoveToDefaultRect();
        });
    }

    private void MoveToDefaultRect()
    {
        RECT bounds = ComputeDefaultWindowRect(MonitorFromWindow(hwnd, MONITOR_DEFAULTTONEAREST));
        SetWindowPos(hwnd, IntPtr.Zero, bounds.Left, bounds.Top, bounds.Right - bounds.Left, bounds.Bottom - bounds.Top,
            SWP_NOZORDER | SWP_NOACTIVATE);
    }

    public bool TryGetClientSize(out int width, out int height)
    {
        width = 0;
        height = 0;
        if (hwnd == IntPtr.Zero || !GetClientRect(hwnd, out RECT rect))
        {
            return false;
        }

        width = rect.Right - rect.Left;
        height = rect.Bottom - rect.Top;
        return width > 0 && height > 0;
    }

    public void SetWindowTitle(string title)
    {
        windowTitle = title ?? string.Empty;
        RunOnMainThread(() =>
        {
            if (hwnd != IntPtr.Zero)
            {
                SetWindowText(hwnd, windowTitle);
            }
            UpdateTrayText();
        });
    }

    /// <summary>
    /// The user's "always on top" setting. It takes effect while a remote session holds the window on top
    /// (SetRemoteTopmost).
    /// </summary>
    public void SetAlwaysOnTopSetting(bool enabled)
    {
        RunOnMainThread(() =>
        {
            alwaysOnTopSetting = enabled;
            ApplyTopmost();
        });
    }

    /// <summary>
    /// Topmost while connected to a remote PC (when the user setting allows it).
    /// </summary>
    public void SetRemoteTopmost(bool enabled)
    {
        RunOnMainThread(() =>
        {
            remoteTopmost = enabled;
            ApplyTopmost();
        });
    }

    private void ApplyTopmost()
    {
        if (hwnd == IntPtr.Zero)
        {
            return;
        }

        bool topmost = alwaysOnTopSetting && remoteTopmost;
        if (topmost == appliedTopmost)
        {
            return;
        }

        appliedTopmost = topmost;
        SetWindowPos(hwnd, topmost ? HWND_TOPMOST : HWND_NOTOPMOST, 0, 0, 0, 0, SWP_NOMOVE | SWP_NOSIZE | SWP_NOACTIVATE);
        Log.Info($"[ImGuiApp] Topmost: {topmost}");
    }

    /// <summary>
    /// Files dropped on the window during a remote session go up to the host (ScreenScene.UploadDroppedFiles).
    /// </summary>
    private void HandleDroppedFiles(IntPtr hDrop)
    {
        var paths = new string[DragQueryFile(hDrop, 0xFFFFFFFF, null, 0)];
        for (uint i = 0; i < paths.Length; i++)
        {
            var path = new StringBuilder((int)DragQueryFile(hDrop, i, null, 0) + 1);
            DragQueryFile(hDrop, i, path, (uint)path.Capacity);
            paths[i] = path.ToString();
        }
        DragFinish(hDrop);

        if (SceneManager.CurrentScene is ScreenScene screenScene)
        {
            Log.Info($"[ImGuiApp] {paths.Length} file(s) dropped on the remote window");
            screenScene.UploadDroppedFiles(paths);
        }
    }

    /// <summary>
    /// The close box does not end the app (it lives in the tray): a running remote session is ended,
    /// like the scene's own exit button, and the window goes to the tray.
    /// </summary>
    private void CloseToTray()
    {
        if (SceneManager.CurrentScene is ScreenScene screenScene)
        {
            Log.Info("[ImGuiApp] Window closed during a remote session: disconnecting");
            screenScene.Disconnect();
        }

        HideWindowToTray();
    }
}
