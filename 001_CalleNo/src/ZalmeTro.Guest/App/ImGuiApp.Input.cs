using System.Numerics;
using System.Runtime.InteropServices;
using ImGuiNET;
using ZalmeTro.Guest.Input;
using ZalmeTro.Guest.Logging;
using ZalmeTro.Guest.Scenes;

namespace ZalmeTro.Guest.App;

/// <summary>
/// Input of the window host: ImGui IO from window messages (mouse, keys, characters), mouse confinement,
/// FPS-mouse raw input and the FPS-mouse hotkey (Ctrl+Shift+F10). While a remote session is shown, mouse
/// input off its UI also goes to the host (ScreenScene sends the keyboard from ImGui's key state).
/// </summary>
public sealed partial class ImGuiApp
{
    private bool imguiReady;
    private bool mouseTracked;
    private int mouseButtonsDown;
    private int remoteMouseButtonsDown;

    // Mouse confinement: the scene's "confine mouse" policy and the FPS-mouse click guard both clip the
    // cursor to the client area while the window has focus.
    private bool mouseConfineRequested;
    private bool fpsClickGuardEnabled;
    private bool cursorClipApplied;

    private bool rawMouseInputEnabled;
    private bool hasLastAbsoluteMouse;
    private int lastAbsoluteMouseX;
    private int lastAbsoluteMouseY;

    // FPS-mouse hotkeys (Ctrl+F10, Ctrl+Shift+F10), taken by a low-level keyboard hook.
    private KeyboardHook? hotkeyHook;
    private bool hotkeyF10Down;

    private void ConfigureImGuiBackend()
    {
        var io = ImGui.GetIO();
        io.BackendFlags |= ImGuiBackendFlags.HasMouseCursors;
        imguiReady = true;
    }

    private void MarkInputActivity()
    {
        settleFrames = SettleFrameCount;
        Interlocked.Exchange(ref renderRequested, 1);
    }

    private bool TryHandleInputMessage(IntPtr hWnd, uint msg, IntPtr wParam, IntPtr lParam, out IntPtr result)
    {
        result = IntPtr.Zero;
        if (!imguiReady)
        {
            return false;
        }

        var io = ImGui.GetIO();
        switch (msg)
        {
            case WM_MOUSEMOVE:
                if (!mouseTracked)
                {
                    var track = new TRACKMOUSEEVENT
                    {
                        cbSize = (uint)Marshal.SizeOf<TRACKMOUSEEVENT>(),
                        dwFlags = TME_LEAVE,
                        hwndTrack = hWnd
                    };
                    TrackMouseEvent(ref track);
                    mouseTracked = true;
                }
                io.AddMousePosEvent(SignedLowWord(lParam), SignedHighWord(lParam));
                RemoteMouseTarget(SignedLowWord(lParam), SignedHighWord(lParam))?.SendMouseMoveImmediate(SignedLowWord(lParam), SignedHighWord(lParam));
                MarkInputActivity();
                return true;

            case WM_MOUSELEAVE:
                mouseTracked = false;
                io.AddMousePosEvent(-float.MaxValue, -float.MaxValue);
                MarkInputActivity();
                return true;

            case WM_LBUTTONDOWN:
            case WM_LBUTTONDBLCLK:
            case WM_RBUTTONDOWN:
            case WM_RBUTTONDBLCLK:
            case WM_MBUTTONDOWN:
            case WM_MBUTTONDBLCLK:
            case WM_XBUTTONDOWN:
            case WM_XBUTTONDBLCLK:
                HandleMouseButton(io, msg, wParam, lParam, true);
                result = msg >= WM_XBUTTONDOWN ? new IntPtr(1) : IntPtr.Zero;
                return true;

            case WM_LBUTTONUP:
            case WM_RBUTTONUP:
            case WM_MBUTTONUP:
            case WM_XBUTTONUP:
                HandleMouseButton(io, msg, wParam, lParam, false);
                result = msg == WM_XBUTTONUP ? new IntPtr(1) : IntPtr.Zero;
                return true;

            case WM_MOUSEWHEEL:
                io.AddMouseWheelEvent(0f, SignedHighWord(wParam) / 120f);
                if (TryGetCursorClientPosition(out Vector2 wheelAt))
                {
                    RemoteMouseTarget((int)wheelAt.X, (int)wheelAt.Y)?.SendMouseWheelImmediate((int)wheelAt.X, (int)wheelAt.Y, SignedHighWord(wParam));
                }
                MarkInputActivity();
                return true;

            case WM_MOUSEHWHEEL:
                io.AddMouseWheelEvent(-SignedHighWord(wParam) / 120f, 0f);
                MarkInputActivity();
                return true;

            case WM_KEYDOWN:
            case WM_KEYUP:
            case WM_SYSKEYDOWN:
            case WM_SYSKEYUP:
                HandleKey(io, msg == WM_KEYDOWN || msg == WM_SYSKEYDOWN, wParam, lParam);
                MarkInputActivity();
                // Alt+F4, Alt+Space and friends stay local only outside a remote session.
                if ((msg == WM_SYSKEYDOWN || msg == WM_SYSKEYUP) && SceneManager.CurrentScene is not ScreenScene)
                {
                    result = DefWindowProc(hWnd, msg, wParam, lParam);
                }
                return true;

            case WM_CHAR:
                long character = (long)wParam;
                if (character > 0 && character < 0x10000)
                {
                    io.AddInputCharacterUTF16((ushort)character);
                }
                MarkInputActivity();
                return true;

            case WM_INPUT:
                HandleRawInput(lParam);
                result = DefWindowProc(hWnd, msg, wParam, lParam);
                return true;
        }

        return false;
    }

    /// <summary>
    /// The remote session's scene when the point (client coordinates) is not over its own UI and its input is not locked.
    /// </summary>
    private ScreenScene? RemoteMouseTarget(int x, int y)
    {
        return SceneManager.CurrentScene is ScreenScene screenScene && !screenScene.IsInputLocked && !screenScene.IsMouseOverAnyUI(x, y) ? screenScene : null;
    }

    private void HandleMouseButton(ImGuiIOPtr io, uint msg, IntPtr wParam, IntPtr lParam, bool down)
    {
        int button = msg switch
        {
            WM_LBUTTONDOWN or WM_LBUTTONDBLCLK or WM_LBUTTONUP => 0,
            WM_RBUTTONDOWN or WM_RBUTTONDBLCLK or WM_RBUTTONUP => 1,
            WM_MBUTTONDOWN or WM_MBUTTONDBLCLK or WM_MBUTTONUP => 2,
            _ => HighWord(wParam) == XBUTTON1 ? 3 : 4
        };

        if (down)
        {
            if (mouseButtonsDown == 0 && GetCapture() == IntPtr.Zero)
            {
                SetCapture(hwnd);
            }
            mouseButtonsDown |= 1 << button;
        }
        else
        {
            mouseButtonsDown &= ~(1 << button);
            if (mouseButtonsDown == 0 && GetCapture() == hwnd)
            {
                ReleaseCapture();
            }
        }

        io.AddMouseButtonEvent(button, down);
        MarkInputActivity();

        // Left, right and middle go to the host too: a press off the scene's UI, and the release of such a press.
        int x = SignedLowWord(lParam);
        int y = SignedHighWord(lParam);
        int bit = 1 << button;
        var remote = down ? RemoteMouseTarget(x, y) : (remoteMouseButtonsDown & bit) != 0 ? SceneManager.CurrentScene as ScreenScene : null;
        if (remote != null && button <= 2)
        {
            remoteMouseButtonsDown = down ? remoteMouseButtonsDown | bit : remoteMouseButtonsDown & ~bit;
            remote.SendMouseInputImmediate(x, y, button == 0 && down, button == 0 && !down,
                button == 1 && down, button == 1 && !down, button == 2 && down, button == 2 && !down);
        }
    }

    private static bool IsVkDown(int vk) => (GetKeyState(vk) & 0x8000) != 0;
    private static bool IsAsyncKeyDown(int vk) => (GetAsyncKeyState(vk) & 0x8000) != 0;

    private static void HandleKey(ImGuiIOPtr io, bool down, IntPtr wParam, IntPtr lParam)
    {
        long vkParam = (long)wParam;
        if (vkParam >= 256)
        {
            return;
        }

        io.AddKeyEvent(ImGuiKey.ImGuiMod_Ctrl, IsVkDown(VK_CONTROL));
        io.AddKeyEvent(ImGuiKey.ImGuiMod_Shift, IsVkDown(VK_SHIFT));
        io.AddKeyEvent(ImGuiKey.ImGuiMod_Alt, IsVkDown(VK_MENU));
        io.AddKeyEvent(ImGuiKey.ImGuiMod_Super, IsVkDown(VK_LWIN) || IsVkDown(VK_RWIN));

        int vk = (int)vkParam;
        if (vk == VK_RETURN && (HighWord(lParam) & KF_EXTENDED) != 0)
        {
            vk = IM_VK_KEYPAD_ENTER;
        }

        int scancode = HighWord(lParam) & 0xFF;
        ImGuiKey key = VirtualKeyToImGuiKey(vk);
        if (key != ImGuiKey.None)
        {
            AddKeyEvent(io, key, down, vk, scancode);
        }

        // The generic Shift/Ctrl/Alt messages stand for either side: submit the side(s) whose state matches.
        if (vk == VK_SHIFT)
        {
            AddSideKeyEvent(io, ImGuiKey.LeftShift, down, VK_LSHIFT, scancode);
            AddSideKeyEvent(io, ImGuiKey.RightShift, down, VK_RSHIFT, scancode);
        }
        else if (vk == VK_CONTROL)
        {
            AddSideKeyEvent(io, ImGuiKey.LeftCtrl, down, VK_LCONTROL, scancode);
            AddSideKeyEvent(io, ImGuiKey.RightCtrl, down, VK_RCONTROL, scancode);
        }
        else if (vk == VK_MENU)
        {
            AddSideKeyEvent(io, ImGuiKey.LeftAlt, down, VK_LMENU, scancode);
            AddSideKeyEvent(io, ImGuiKey.RightAlt, down, VK_RMENU, scancode);
        }
    }

    private static void AddSideKeyEvent(ImGuiIOPtr io, ImGuiKey key, bool down, int vk, int scancode)
    {
        if (IsVkDown(vk) == down)
        {
            AddKeyEvent(io, key, down, vk, scancode);
        }
    }

    private static void AddKeyEvent(ImGuiIOPtr io, ImGuiKey key, bool down, int nativeKeycode, int nativeScancode)
    {
        io.AddKeyEvent(key, down);
        io.SetKeyEventNativeData(key, nativeKeycode, nativeScancode);
    }

    private static ImGuiKey VirtualKeyToImGuiKey(int vk)
    {
        if (vk >= '0' && vk <= '9')
        {
            return ImGuiKey._0 + (vk - '0');
        }
        if (vk >= 'A' && vk <= 'Z')
        {
            return ImGuiKey.A + (vk - 'A');
        }
        if (vk >= VK_F1 && vk <= VK_F12)
        {
            return ImGuiKey.F1 + (vk - VK_F1);
        }
        if (vk >= VK_NUMPAD0 && vk <= VK_NUMPAD9)
        {
            return ImGuiKey.Keypad0 + (vk - VK_NUMPAD0);
        }

        return vk switch
        {
            VK_TAB => ImGuiKey.Tab,
            VK_LEFT => ImGuiKey.LeftArrow,
            VK_RIGHT => ImGuiKey.RightArrow,
            VK_UP => ImGuiKey.UpArrow,
            VK_DOWN => ImGuiKey.DownArrow,
            VK_PRIOR => ImGuiKey.PageUp,
            VK_NEXT => ImGuiKey.PageDown,
            VK_HOME => ImGuiKey.Home,
            VK_END => ImGuiKey.End,
            VK_INSERT => ImGuiKey.Insert,
            VK_DELETE => ImGuiKey.Delete,
            VK_BACK => ImGuiKey.Backspace,
            VK_SPACE => ImGuiKey.Space,
            VK_RETURN => ImGuiKey.Enter,
            VK_ESCAPE => ImGuiKey.Escape,
            VK_OEM_7 => ImGuiKey.Apostrophe,
            VK_OEM_COMMA => ImGuiKey.Comma,
            VK_OEM_MINUS => ImGuiKey.Minus,
            VK_OEM_PERIOD => ImGuiKey.Period,
            VK_OEM_2 => ImGuiKey.Slash,
            VK_OEM_1 => ImGuiKey.Semicolon,
            VK_OEM_PLUS => ImGuiKey.Equal,
            VK_OEM_4 => ImGuiKey.LeftBracket,
            VK_OEM_5 => ImGuiKey.Backslash,
            VK_OEM_6 => ImGuiKey.RightBracket,
            VK_OEM_3 => ImGuiKey.GraveAccent,
            VK_CAPITAL => ImGuiKey.CapsLock,
            VK_SCROLL => ImGuiKey.ScrollLock,
            VK_NUMLOCK => ImGuiKey.NumLock,
            VK_SNAPSHOT => ImGuiKey.PrintScreen,
            VK_PAUSE => ImGuiKey.Pause,
            VK_DECIMAL => ImGuiKey.KeypadDecimal,
            VK_DIVIDE => ImGuiKey.KeypadDivide,
            VK_MULTIPLY => ImGuiKey.KeypadMultiply,
            VK_SUBTRACT => ImGuiKey.KeypadSubtract,
            VK_ADD => ImGuiKey.KeypadAdd,
            IM_VK_KEYPAD_ENTER => ImGuiKey.KeypadEnter,
            VK_LSHIFT => ImGuiKey.LeftShift,
            VK_LCONTROL => ImGuiKey.LeftCtrl,
            VK_LMENU => ImGuiKey.LeftAlt,
            VK_LWIN => ImGuiKey.LeftSuper,
            VK_RSHIFT => ImGuiKey.RightShift,
            VK_RCONTROL => ImGuiKey.RightCtrl,
            VK_RMENU => ImGuiKey.RightAlt,
            VK_RWIN => ImGuiKey.RightSuper,
            VK_APPS => ImGuiKey.Menu,
            _ => ImGuiKey.None
        };
    }

    public void SetMouseConfine(bool enabled)
    {
        RunOnMainThread(() =>
        {
            mouseConfineRequested = enabled;
            Log.Info($"[ImGuiApp] Mouse confine: {enabled}");
            UpdateCursorClip();
        });
    }

    public void SetMouseConfineFromScenePolicy(bool enabled)
    {
        RunOnMainThread(() =>
        {
            if (mouseConfineRequested == enabled)
            {
                return;
            }

            mouseConfineRequested = enabled;
            UpdateCursorClip();
        });
    }

    /// <summary>
    /// Confinement off: releases the cursor clip now (the FPS-mouse guard keeps its own clip).
    /// </summary>
    public void ClearMouseConfiningClip()
    {
        RunOnMainThread(() =>
        {
            mouseConfineRequested = false;
            ReleaseCursorClip();
            UpdateCursorClip();
        });
    }

    private void UpdateCursorClip()
    {
        bool clip = (mouseConfineRequested || fpsClickGuardEnabled)
            && hwnd != IntPtr.Zero && isFocused && !isMinimized && !isHiddenToTray && !inSizeMove;
        if (!clip)
        {
            if (cursorClipApplied)
            {
                ReleaseCursorClip();
            }
            return;
        }

        if (!GetClientRect(hwnd, out RECT client) || client.Right <= client.Left || client.Bottom <= client.Top)
        {
            return;
        }

        var topLeft = new POINT { X = client.Left, Y = client.Top };
        var bottomRight = new POINT { X = client.Right, Y = client.Bottom };
        ClientToScreen(hwnd, ref topLeft);
        ClientToScreen(hwnd, ref bottomRight);
        var screenRect = new RECT { Left = topLeft.X, Top = topLeft.Y, Right = bottomRight.X, Bottom = bottomRight.Y };
        cursorClipApplied = ClipCursor(ref screenRect);
    }

    private void ReleaseCursorClip()
    {
        ClipCursorRelease(IntPtr.Zero);
        cursorClipApplied = false;
    }

    /// <summary>
    /// Registers (or removes) the window for raw mouse input; WM_INPUT deltas go to OnRawMouseDeltaReceived.
    /// </summary>
    public bool SetFpsMouseRawInputEnabled(bool enabled)
    {
        if (!IsOnMainThread && mainThreadId != -1)
        {
            ExecuteOnMainThread(() => SetFpsMouseRawInputEnabled(enabled));
            return true;
        }

        if (enabled == rawMouseInputEnabled)
        {
            return true;
        }

        if (enabled && hwnd == IntPtr.Zero)
        {
            return false;
        }

        var devices = new[]
        {
            new RAWINPUTDEVICE
            {
                usUsagePage = 0x01, // generic desktop
                usUsage = 0x02,     // mouse
                dwFlags = enabled ? 0u : RIDEV_REMOVE,
                hwndTarget = enabled ? hwnd : IntPtr.Zero
            }
        };

        if (!RegisterRawInputDevices(devices, 1, (uint)Marshal.SizeOf<RAWINPUTDEVICE>()))
        {
            Log.Warning($"[ImGuiApp] RegisterRawInputDevices({(enabled ? "mouse" : "remove")}) failed (error {Marshal.GetLastWin32Error()})");
            if (!enabled)
            {
                rawMouseInputEnabled = false;
            }
            return false;
        }

        rawMouseInputEnabled = enabled;
        hasLastAbsoluteMouse = false;
        Log.Info($"[ImGuiApp] FPS mouse raw input: {enabled}");
        return true;
    }

    private void HandleRawInput(IntPtr rawInputHandle)
    {
        if (!rawMouseInputEnabled)
        {
            return;
        }

        uint headerSize = (uint)Marshal.SizeOf<RAWINPUTHEADER>();
        uint size = 0;
        GetRawInputData(rawInputHandle, RID_INPUT, IntPtr.Zero, ref size, headerSize);
        if (size == 0 || size < Marshal.SizeOf<RAWINPUTMOUSE>())
        {
            return;
        }

        IntPtr buffer = Marshal.AllocHGlobal((int)size);
        try
        {
            if (GetRawInputData(rawInputHandle, RID_INPUT, buffer, ref size, headerSize) == unchecked((uint)-1))
            {
                return;
            }

            var input = Marshal.PtrToStructure<RAWINPUTMOUSE>(buffer);
            if (input.header.dwType != RIM_TYPEMOUSE)
            {
                return;
            }

            int dx;
            int dy;
            if ((input.mouse.usFlags & MOUSE_MOVE_ABSOLUTE) == 0)
            {
                dx = input.mouse.lLastX;
                dy = input.mouse.lLastY;
            }
            else
            {
                // Absolute devices (remote sessions, tablets): turn positions into deltas in screen pixels.
                bool virtualDesktop = (input.mouse.usFlags & MOUSE_VIRTUAL_DESKTOP) != 0;
                int left = virtualDesktop ? GetSystemMetrics(SM_XVIRTUALSCREEN) : 0;
                int top = virtualDesktop ? GetSystemMetrics(SM_YVIRTUALSCREEN) : 0;
                int width = GetSystemMetrics(virtualDesktop ? SM_CXVIRTUALSCREEN : SM_CXSCREEN);
                int height = GetSystemMetrics(virtualDesktop ? SM_CYVIRTUALSCREEN : SM_CYSCREEN);
                int x = left + (int)(input.mouse.lLastX / 65535.0 * width);
                int y = top + (int)(input.mouse.lLastY / 65535.0 * height);
                dx = hasLastAbsoluteMouse ? x - lastAbsoluteMouseX : 0;
                dy = hasLastAbsoluteMouse ? y - lastAbsoluteMouseY : 0;
                lastAbsoluteMouseX = x;
                lastAbsoluteMouseY = y;
                hasLastAbsoluteMouse = true;
            }

            if ((dx != 0 || dy != 0) && isFocused)
            {
                OnRawMouseDeltaReceived?.Invoke(dx, dy);
                MarkInputActivity();
            }
        }
        finally
        {
            Marshal.FreeHGlobal(buffer);
        }
    }

    /// <summary>
    /// Hides the local cursor over the client area while the FPS mouse drives the remote one.
    /// </summary>
    public void SetFpsMouseLocalCursorHidden(bool hidden)
    {
        _localCursorHidden = hidden;
        RequestCursorRefresh();
    }

    /// <summary>
    /// While the FPS mouse is active, clicks must not leave the window: the cursor stays clipped to the
    /// client area (the scene recentres it after every raw delta).
    /// </summary>
    public void SetFpsMouseExternalClickGuardEnabled(bool enabled)
    {
        RunOnMainThread(() =>
        {
            fpsClickGuardEnabled = enabled;
            UpdateCursorClip();
        });
    }

    public bool TryGetCursorClientPosition(out Vector2 position)
    {
        position = default;
        if (hwnd == IntPtr.Zero || !GetCursorPos(out POINT point) || !ScreenToClient(hwnd, ref point))
        {
            return false;
        }

        position = new Vector2(point.X, point.Y);
        return true;
    }

    public bool TryCenterCursorInClientArea(out Vector2 center)
    {
        center = default;
        if (hwnd == IntPtr.Zero || !GetClientRect(hwnd, out RECT client))
        {
            return false;
        }

        int width = client.Right - client.Left;
        int height = client.Bottom - client.Top;
        if (width <= 0 || height <= 0)
        {
            return false;
        }

        var point = new POINT { X = width / 2, Y = height / 2 };
        if (!ClientToScreen(hwnd, ref point) || !SetCursorPos(point.X, point.Y))
        {
            return false;
        }

        center = new Vector2(width / 2, height / 2);
        return true;
    }

    /// <summary>
    /// Installs the low-level keyboard hook for the session hotkeys, which work even while the keyboard goes
    /// to the remote PC: Ctrl+Shift+F10 toggles the FPS mouse (turning it off gives the cursor back and opens
    /// the settings menu), Ctrl+F10 toggles the remote status panel. The keys are not passed on.
    /// </summary>
    public void InstallFpsMouseHotkeyHook()
    {
        if (hotkeyHook != null)
        {
            return;
        }

        hotkeyHook = new KeyboardHook(OnHotkey, (vkCode, _) => vkCode == VK_F10 && IsAsyncKeyDown(VK_CONTROL) && !IsAsyncKeyDown(VK_MENU));
        hotkeyHook.SetTargetWindow(hwnd);
        hotkeyHook.SetEnabled(true);
        hotkeyHook.Start();
    }

    public void UninstallFpsMouseHotkeyHook()
    {
        hotkeyHook?.Dispose();
        hotkeyHook = null;
    }

    /// <summary>
    /// Hook thread: a hotkey press (not its auto-repeat or release) runs its toggle on the UI thread.
    /// </summary>
    private void OnHotkey(int vkCode, bool isKeyDown)
    {
        if (isKeyDown && !hotkeyF10Down)
        {
            ExecuteOnMainThread(IsAsyncKeyDown(VK_SHIFT) ? ToggleFpsMouseFromHotkey : ToggleRemoteStatusPanelFromHotkey);
        }
        hotkeyF10Down = isKeyDown;
    }

    private void ToggleFpsMouseFromHotkey()
    {
        if (SceneManager.CurrentScene is ScreenScene screenScene)
        {
            screenScene.ToggleFpsMouseModeFromHotkey();
        }
    }

    private void ToggleRemoteStatusPanelFromHotkey()
    {
        if (SceneManager.CurrentScene is ScreenScene screenScene)
        {
            screenScene.ToggleRemoteStatusPanel();
        }
    }
}
