/*
 * Finds the folder shown in the window the user is working in. GetCurrentExplorerPath tries three
 * sources in order and returns the first non-empty result: a desktop check that yields the user's
 * Desktop folder, a Shell.Application COM lookup over the open shell windows, and a UI Automation
 * read of an element inside the foreground window. Each helper catches and logs its own exceptions
 * and returns false or null, so a failure in one stage lets the next one run. If no stage
 * succeeds, the caller gets null.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Automation;

namespace ZalmeTro.Guest.Utils
{
    /// <summary>
    /// Helper class to get the current path from the active File Explorer window
    /// </summary>
    public static class ExplorerPathHelper
    {
        [DllImport("user32.dll")]
        private static extern IntPtr GetForegroundWindow();

        [DllImport("user32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        private static extern int GetClassName(IntPtr hWnd, StringBuilder lpClassName, int nMaxCount);

        [DllImport("user32.dll")]
        private static extern IntPtr GetWindow(IntPtr hWnd, uint uCmd);

        /// <summary>
        /// Passed to GetWindow so that TryShell32 can step to the window just below the current one
        /// in Z-order.
        /// </summary>
        private const uint GW_HWNDNEXT = 2;

        /// <summary>
        /// Gets the current path from the active File Explorer window
        /// </summary>
        /// <returns>Full path of current location, or null if not found</returns>
        public static string? GetCurrentExplorerPath()
        {
            // No exception escapes this method; any unexpected error is logged and turned into a
            // null result.
            try
            {
                // Check if foreground window is Desktop
                if (IsDesktopForeground())
                {
                    Console.WriteLine("[ExplorerPath] Desktop detected");
                    // The desktop result comes from the current user's Desktop special folder, not
                    // from the window itself, and it skips both lookups below.
                    return Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
                }

                // Method 1: Try Shell32 COM (for standard Explorer)
                string? path = TryShell32();
                if (!string.IsNullOrEmpty(path))
                {
                    Console.WriteLine($"[ExplorerPath] Shell32 success: {path}");
                    return path;
                }

                // Method 2: Try UIAutomation (for special folders)
                path = TryUIAutomation();
                if (!string.IsNullOrEmpty(path))
                {
                    Console.WriteLine($"[ExplorerPath] UIAutomation success: {path}");
                    return path;
                }

                Console.WriteLine("[ExplorerPath] All methods failed");
                return null;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[ExplorerPath] Error: {ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// Checks if Desktop window is in foreground
        /// </summary>
        private static bool IsDesktopForeground()
        {
            try
            {
                IntPtr hWnd = GetForegroundWindow();
                if (hWnd == IntPtr.Zero)
                    return false;

                StringBuilder className = new StringBuilder(256);
                // The return value is ignored. If the call fails, the buffer stays empty, neither
                // class name matches, and the method returns false.
                GetClassName(hWnd, className, 256);
                string windowClass = className.ToString();

                // Desktop uses Progman or WorkerW class
                return windowClass == "Progman" || windowClass == "WorkerW";
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[ExplorerPath] IsDesktop error: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Try to get path using Shell32 COM (works for standard Explorer)
        /// </summary>
        private static string? TryShell32()
        {
            try
            {
                // The ProgID lookup returns null when it is not registered. That case is logged
                // and treated as "no path" so the UI Automation stage can run.
                Type? shellAppType = Type.GetTypeFromProgID("Shell.Application");
                if (shellAppType == null)
                {
                    Console.WriteLine("[ExplorerPath] Shell.Application ProgID not found");
                    return null;
                }

                dynamic? shell = Activator.CreateInstance(shellAppType);
                if (shell == null)
                    return null;

                try
                {
                    dynamic? windows = shell.Windows();

                    // Get foreground window handle
                    IntPtr foregroundHwnd = GetForegroundWindow();

                    // Enumerate all windows
                    var windowDict = new System.Collections.Generic.Dictionary<IntPtr, dynamic>();
                    // Each shell window's handle is read as a number, cast through long to IntPtr,
                    // and used as a key. If two windows report the same handle, the later one
                    // overwrites the earlier.
                    foreach (dynamic window in windows)
                    {
                        IntPtr windowHwnd = (IntPtr)(long)window.HWND;
                        windowDict[windowHwnd] = window;
                    }

                    // Look for foreground window or walk Z-order
                    IntPtr currentHwnd = foregroundHwnd;
                    // Starts at the foreground window and moves down the Z-order until it reaches
                    // a handle that belongs to a shell window, or zero. For example, if an
                    // unrelated window is in front and an Explorer window sits directly below it,
                    // one GetWindow step reaches the Explorer window.
                    while (currentHwnd != IntPtr.Zero && !windowDict.ContainsKey(currentHwnd))
                    {
                        currentHwnd = GetWindow(currentHwnd, GW_HWNDNEXT);
                    }

                    // If found Explorer window, get path
                    if (currentHwnd != IntPtr.Zero && windowDict.ContainsKey(currentHwnd))
                    {
                        dynamic window = windowDict[currentHwnd];

                        dynamic? doc = window.Document;

                        dynamic? folder = doc.Folder;
                        if (folder == null)
                            return null;

                        // Find the current folder among the items of its parent
                        dynamic? parentFolder = folder.ParentFolder;
                        if (parentFolder != null)
                        {
                            dynamic? items = parentFolder.Items();
                            int count = items.Count;
                            for (int i = 0; i < count; i++)
                            {
                                dynamic? item = items.Item(i);
                                if (item.IsFolder)
                                {
                                    dynamic targetFolder = item.GetFolder;
                                    if (targetFolder.Title == folder.Title)
                                    {
                                        string path = item.Path;
                                        // An empty path, or one starting with "::", ends the
                                        // search. The method then falls through to return null, so
                                        // GetCurrentExplorerPath moves on to the UI Automation
                                        // attempt.
                                        if (string.IsNullOrEmpty(path) || path.StartsWith("::"))
                                            break;
                                        return path;
                                    }
                                }
                            }
                        }
                    }
                }
                finally
                {
                    // Releases the Shell.Application object whether the lookup returns, finds
                    // nothing or throws.
                    Marshal.ReleaseComObject(shell);
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[ExplorerPath] Shell32 error: {ex.Message}");
            }

            return null;
        }

        /// <summary>
        /// Try to get path using UIAutomation (AddressBox value)
        /// Works for special folders
        /// </summary>
        private static string? TryUIAutomation()
        {
            try
            {
                // Only the foreground window itself is examined here. Unlike TryShell32, there is
                // no walk down the Z-order.
                IntPtr hWnd = GetForegroundWindow();
                if (hWnd == IntPtr.Zero)
                    return null;

                AutomationElement? element = AutomationElement.FromHandle(hWnd);
                if (element == null)
                    return null;

                // Check if it's Explorer window
                string className = element.Current.ClassName;
                // Any other window class ends this stage with null, so a foreground window of
                // another type gets no path from this method.
                if (className != "CabinetWClass")
                {
                    Console.WriteLine($"[ExplorerPath] UIAutomation: Not Explorer window (className={className})");
                    return null;
                }

                // Find AddressBox element
                AutomationElement? addressBox = element.FindFirst(
                    TreeScope.Descendants,
                    new PropertyCondition(AutomationElement.AutomationIdProperty, "41477")
                );

                // FindFirst searches every descendant and returns the first element with that
                // automation ID, or null when none matches.
                if (addressBox == null)
                {
                    Console.WriteLine("[ExplorerPath] UIAutomation: Address bar not found");
                    return null;
                }

                // Try to get value
                object valuePattern;
                if (addressBox.TryGetCurrentPattern(ValuePattern.Pattern, out valuePattern))
                {
                    // Whatever text the element holds is returned as-is. It is not checked to be
                    // an existing filesystem path.
                    string? path = (valuePattern as ValuePattern)?.Current.Value;
                    if (!string.IsNullOrEmpty(path))
                    {
                        return path;
                    }
                }

                // This message is also logged when the pattern exists but its value is empty, not
                // only when the pattern is missing.
                Console.WriteLine("[ExplorerPath] UIAutomation: ValuePattern not available");
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[ExplorerPath] UIAutomation error: {ex.Message}");
            }

            return null;
        }
    }
}
