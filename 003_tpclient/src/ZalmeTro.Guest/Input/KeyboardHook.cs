using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;
using ZalmeTro.Guest.Logging;

namespace ZalmeTro.Guest.Input
{
    /// <summary>
    /// Low-level keyboard hook (WH_KEYBOARD_LL). While enabled and while the target window is in the
    /// foreground, it takes the system keys that Windows would act on locally (Win keys, Alt+Tab, Alt+Esc,
    /// Ctrl+Esc), or the keys the owner's filter names, hands them to the callback (virtual key, key down)
    /// and swallows them locally. The hook runs on its own thread with a message loop.
    /// </summary>
    public sealed class KeyboardHook : IDisposable
    {
        private const int WH_KEYBOARD_LL = 13;
        private const int WM_KEYDOWN = 0x0100;
        private const int WM_KEYUP = 0x0101;
        private const int WM_SYSKEYDOWN = 0x0104;
        private const int WM_SYSKEYUP = 0x0105;
        private const int WM_QUIT = 0x0012;
        private const uint LLKHF_INJECTED = 0x10;
        private const uint LLKHF_ALTDOWN = 0x20;
        private const uint GA_ROOT = 2;

        private const int VK_TAB = 0x09;
        private const int VK_CONTROL = 0x11;
        private const int VK_ESCAPE = 0x1B;
        private const int VK_LWIN = 0x5B;
        private const int VK_RWIN = 0x5C;

        private readonly Action<int, bool> _onSystemKey;
        private readonly Func<int, uint, bool> _isHookedKey;
        private readonly LowLevelKeyboardProc _hookProc;
        private readonly HashSet<int> _forwardedKeysDown = new();
        private readonly object _lock = new();
        private Thread? _hookThread;
        private uint _hookThreadId;
        private IntPtr _hookHandle;
        private IntPtr _targetWindow;
        private volatile bool _enabled;
        private bool _disposed;

        /// <param name="isHookedKey">Filter (virtual key, LLKHF flags) of the presses to take; the system keys if null.</param>
        public KeyboardHook(Action<int, bool> onSystemKey, Func<int, uint, bool>? isHookedKey = null)
        {
            _onSystemKey = onSystemKey ?? throw new ArgumentNullException(nameof(onSystemKey));
            _isHookedKey = isHookedKey ?? IsSystemKey;
            _hookProc = HookCallback; // kept in a field so the GC does not collect the delegate
        }

        public void SetTargetWindow(IntPtr windowHandle)
        {
            _targetWindow = windowHandle;
        }

        public void SetEnabled(bool enabled)
        {
            _enabled = enabled;
        }

        public void Start()
        {
            lock (_lock)
            {
                if (_disposed || _hookThread != null)
                    return;

                using var started = new ManualResetEventSlim(false);
                _hookThread = new Thread(() => HookThreadMain(started))
                {
                    IsBackground = true,
                    Name = "KeyboardHook"
                };
                _hookThread.Start();
                started.Wait();
            }
        }

        public void Stop()
        {
            Thread? thread;
            lock (_lock)
            {
                thread = _hookThread;
                _hookThread = null;
            }

            if (thread == null)
                return;

            if (_hookThreadId != 0)
                PostThreadMessage(_hookThreadId, WM_QUIT, IntPtr.Zero, IntPtr.Zero);

            thread.Join(1000);
            _hookThreadId = 0;
        }

        public void Dispose()
        {
            Stop();
            lock (_lock)
            {
                _disposed = true;
            }
        }

        private void HookThreadMain(ManualResetEventSlim started)
        {
            try
            {
                _hookThreadId = GetCurrentThreadId();
                _hookHandle = SetWindowsHookEx(WH_KEYBOARD_LL, _hookProc, GetModuleHandle(null), 0);
                if (_hookHandle == IntPtr.Zero)
                {
                    Log.Warning($"[HOOK] SetWindowsHookEx failed (error {Marshal.GetLastWin32Error()})");
                    _hookThreadId = 0;
                    return;
                }
            }
            catch (Exception ex)
            {
                Log.Warning($"[HOOK] Keyboard hook unavailable: {ex.Message}");
                _hookThreadId = 0;
                return;
            }
            finally
            {
                started.Set();
            }

            Console.WriteLine("[HOOK] Low-level keyboard hook installed");

            try
            {
                while (GetMessage(out MSG msg, IntPtr.Zero, 0, 0) > 0)
                {
                    TranslateMessage(ref msg);
                    DispatchMessage(ref msg);
                }
            }
            finally
            {
                UnhookWindowsHookEx(_hookHandle);
                _hookHandle = IntPtr.Zero;
                lock (_forwardedKeysDown)
                {
                    _forwardedKeysDown.Clear();
                }
                Console.WriteLine("[HOOK] Low-level keyboard hook removed");
            }
        }

        private IntPtr HookCallback(int nCode, IntPtr wParam, IntPtr lParam)
        {
            if (nCode >= 0)
            {
                try
                {
                    var info = Marshal.PtrToStructure<KBDLLHOOKSTRUCT>(lParam);
                    int message = (int)wParam;
                    bool isKeyDown = message == WM_KEYDOWN || message == WM_SYSKEYDOWN;
                    bool isKeyUp = message == WM_KEYUP || message == WM_SYSKEYUP;
                    int vkCode = (int)info.vkCode;

                    if ((isKeyDown || isKeyUp) && (info.flags & LLKHF_INJECTED) == 0 && ShouldForward(vkCode, isKeyDown, info.flags))
                    {
                        _onSystemKey(vkCode, isKeyDown);
                        return (IntPtr)1; // swallowed locally
                    }
                }
                catch (Exception ex)
                {
                    Log.Warning($"[HOOK] Keyboard hook error: {ex.Message}");
                }
            }

            return CallNextHookEx(_hookHandle, nCode, wParam, lParam);
        }

        private bool ShouldForward(int vkCode, bool isKeyDown, uint flags)
        {
            lock (_forwardedKeysDown)
            {
                if (!isKeyDown)
                {
                    // The release of a key whose press went to the host goes there too, so no key stays down on the host.
                    return _forwardedKeysDown.Remove(vkCode);
                }

                if (_forwardedKeysDown.Contains(vkCode))
                    return true; // auto-repeat

                if (!_enabled || !IsTargetWindowForeground() || !_isHookedKey(vkCode, flags))
                    return false;

                _forwardedKeysDown.Add(vkCode);
                return true;
            }
        }

        private static bool IsSystemKey(int vkCode, uint flags)
        {
            bool altDown = (flags & LLKHF_ALTDOWN) != 0;
            bool ctrlDown = (GetAsyncKeyState(VK_CONTROL) & 0x8000) != 0;

            return vkCode switch
            {
                VK_LWIN or VK_RWIN => true,       // Start menu, Win+<key>
                VK_TAB => altDown,                 // Alt+Tab
                VK_ESCAPE => altDown || ctrlDown,  // Alt+Esc, Ctrl+Esc, Ctrl+Shift+Esc
                _ => false
            };
        }

        private bool IsTargetWindowForeground()
        {
            IntPtr target = _targetWindow;
            if (target == IntPtr.Zero)
                return false;

            IntPtr foreground = GetForegroundWindow();
            return foreground == target || foreground == GetAncestor(target, GA_ROOT);
        }

        private delegate IntPtr LowLevelKeyboardProc(int nCode, IntPtr wParam, IntPtr lParam);

        [StructLayout(LayoutKind.Sequential)]
        private struct KBDLLHOOKSTRUCT
        {
            public uint vkCode;
            public uint scanCode;
            public uint flags;
            public uint time;
            public IntPtr dwExtraInfo;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct MSG
        {
            public IntPtr hwnd;
            public uint message;
            public IntPtr wParam;
            public IntPtr lParam;
            public uint time;
            public int ptX;
            public int ptY;
        }

        [DllImport("user32.dll", SetLastError = true)]
        private static extern IntPtr SetWindowsHookEx(int idHook, LowLevelKeyboardProc lpfn, IntPtr hMod, uint dwThreadId);

        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool UnhookWindowsHookEx(IntPtr hhk);

        [DllImport("user32.dll")]
        private static extern IntPtr CallNextHookEx(IntPtr hhk, int nCode, IntPtr wParam, IntPtr lParam);

        [DllImport("user32.dll")]
        private static extern int GetMessage(out MSG lpMsg, IntPtr hWnd, uint wMsgFilterMin, uint wMsgFilterMax);

        [DllImport("user32.dll")]
        private static extern bool TranslateMessage(ref MSG lpMsg);

        [DllImport("user32.dll")]
        private static extern IntPtr DispatchMessage(ref MSG lpMsg);

        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool PostThreadMessage(uint idThread, int msg, IntPtr wParam, IntPtr lParam);

        [DllImport("user32.dll")]
        private static extern IntPtr GetForegroundWindow();

        [DllImport("user32.dll")]
        private static extern IntPtr GetAncestor(IntPtr hwnd, uint gaFlags);

        [DllImport("user32.dll")]
        private static extern short GetAsyncKeyState(int vKey);

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
        private static extern IntPtr GetModuleHandle(string? lpModuleName);

        [DllImport("kernel32.dll")]
        private static extern uint GetCurrentThreadId();
    }
}
