using System.Diagnostics;
using System.Runtime.InteropServices;

namespace ZalmeTro.Shared;

/// <summary>
/// Utility class to ensure only one instance of an application runs at a time.
/// Handles activation of existing instance when a duplicate is detected.
/// </summary>
public static class SingleInstance
{
    /// <summary>
    /// Values for the Win32 ShowWindow nCmdShow parameter.
    /// </summary>
    private const int SW_RESTORE = 9;
    private const int SW_SHOW = 5;
    private const int SW_SHOWNORMAL = 1;
    
    // Shared event to coordinate between instances
    private static EventWaitHandle? _showEvent;
    /// <summary>
    /// Invoked on the listener thread rather than the caller's thread, so a callback that touches
    /// UI must marshal to the UI thread itself.
    /// </summary>
    private static Action? _showWindowCallback;

    [DllImport("user32.dll")]
    private static extern bool SetForegroundWindow(nint hWnd);

    [DllImport("user32.dll")]
    private static extern bool ShowWindow(nint hWnd, int nCmdShow);

    [DllImport("user32.dll")]
    private static extern bool IsIconic(nint hWnd);

    [DllImport("user32.dll")]
    private static extern bool IsWindowVisible(nint hWnd);

    /// <summary>
    /// Ensures only one instance of the application runs.
    /// If another instance is detected, it attempts to bring it to the foreground and the current instance exits.
    /// </summary>
    /// <param name="mutexName">Unique name for the mutex (e.g., "ZalmeTro.TPC.ControlCenter")</param>
    /// <param name="processName">Process name to search for (e.g., "zalmetro-tpc-controlcenter")</param>
    /// <param name="showWindowCallback">Optional callback to invoke when this instance receives a show request from a duplicate instance (service mode)</param>
    /// <returns>True if this is the first instance, false if another instance is already running</returns>
    public static bool EnsureSingleInstance(string mutexName, string processName, Action? showWindowCallback = null)
    {
        // Initial ownership is granted only when this call creates the named mutex. isNewInstance
        // is false when a mutex with this name already exists, normally in another running
        // instance.
        _applicationMutex = new Mutex(true, mutexName, out bool isNewInstance);
        
        if (!isNewInstance)
        {
            Console.WriteLine($"[SingleInstance] Another instance of {processName} is already running");
            Console.WriteLine($"[SingleInstance] Attempting to activate existing instance...");
            
            // Try to signal the existing instance to show its window
            SignalExistingInstance(mutexName, processName);
            
            Console.WriteLine($"[SingleInstance] Exiting duplicate instance");
            
            // This instance can exit
            _applicationMutex.Dispose();
            // Cleared so the static field never refers to a disposed mutex.
            _applicationMutex = null;
            // False tells the caller it is the duplicate and should exit.
            return false;
        }
        
        Console.WriteLine($"[SingleInstance] This is the first instance of {processName}");
        
        // Store the callback for when we're signaled to show the window
        _showWindowCallback = showWindowCallback;
        
        // Setup event listener to respond to signals from duplicate instances
        SetupEventListener(mutexName);
        
        // Note: The mutex is held by this instance and will be released on application exit
        
        Console.WriteLine($"[SingleInstance] Mutex acquired and will be held until application exits");
        // The mutex stays referenced from the static field, so the name stays taken until this
        // process exits.
        return true;
    }
    
    /// <summary>
    /// Sets up an event listener that monitors for signals from duplicate instances
    /// requesting this instance to show its window.
    /// </summary>
    private static void SetupEventListener(string mutexName)
    {
        // Must match the name built in SignalExistingInstance, e.g. "ZalmeTro.TPC.ControlCenter"
        // becomes "ZalmeTro.TPC.ControlCenter_ShowWindow".
        string eventName = $"{mutexName}_ShowWindow";
        try
        {
            // Create an auto-reset event that the first instance listens on
            _showEvent = new EventWaitHandle(false, EventResetMode.AutoReset, eventName);
            
            // Start listening thread
            var listenerThread = new Thread(() =>
            {
                Console.WriteLine("[SingleInstance] Event listener started");
                // Auto-reset means each wait consumes one signal, and several Set calls made
                // before the wait returns count as one.
                while (true)
                {
                    // The try is inside the loop so a throwing callback is logged and the listener
                    // keeps waiting.
                    try
                    {
                        _showEvent.WaitOne();
                        Console.WriteLine("[SingleInstance] Received show window signal");
                        // Invoke the callback to show the window
                        _showWindowCallback?.Invoke();
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine($"[SingleInstance] Event listener error: {ex.Message}");
                    }
                }
            })
            { IsBackground = true };
            // Background thread, so the endless loop does not keep the process alive at exit.
            listenerThread.Start();
        }
        catch (Exception ex)
        {
            // Even on failure the caller still gets true, and duplicates then fall back to the
            // process-name search.
            Console.WriteLine($"[SingleInstance] Failed to setup event listener: {ex.Message}");
        }
    }

    /// <summary>
    /// Signals an existing instance to bring itself to the foreground.
    /// Uses EventWaitHandle to communicate with the first instance via IPC.
    /// </summary>
    private static void SignalExistingInstance(string mutexName, string processName)
    {
        string eventName = $"{mutexName}_ShowWindow";
        
        // OpenExisting throws WaitHandleCannotBeOpenedException when no event has this name. This
        // happens if the first instance has not reached SetupEventListener yet or its setup
        // failed.
        try
        {
            Console.WriteLine($"[SingleInstance] Trying to signal via EventWaitHandle: {eventName}");
            // Open the existing event and signal it
            using (EventWaitHandle? showEvent = EventWaitHandle.OpenExisting(eventName))
            {
                Console.WriteLine($"[SingleInstance] Event opened, signaling existing instance");
                // Signal the first instance to show its window
                showEvent.Set();
                Console.WriteLine($"[SingleInstance] Signal sent, waiting 500ms...");
                // Give the first instance time to process the signal before we exit
                Thread.Sleep(500);
                Console.WriteLine($"[SingleInstance] Done");
            }
        }
        catch (WaitHandleCannotBeOpenedException)
        {
            // Event doesn't exist yet - fallback to Win32 API approach
            Console.WriteLine($"[SingleInstance] Could not open EventWaitHandle, falling back to Win32 API");
            ActivateExistingInstanceFallback(processName);
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[SingleInstance] Error signaling: {ex.Message}");
            // Try fallback method
            Console.WriteLine($"[SingleInstance] Trying fallback method...");
            ActivateExistingInstanceFallback(processName);
        }
    }

    /// <summary>
    /// Fallback method to activate an existing process by name.
    /// This is used if the event-based approach fails.
    /// </summary>
    private static void ActivateExistingInstanceFallback(string processName)
    {
        try
        {
            Console.WriteLine($"[SingleInstance] Searching for process: {processName}");
            Process currentProcess = Process.GetCurrentProcess();
            // The name is matched without the ".exe" extension, and the result can include this
            // process, hence the PID check below.
            Process[] runningProcesses = Process.GetProcessesByName(processName);
            
            Console.WriteLine($"[SingleInstance] Found {runningProcesses.Length} process(es)");
            
            foreach (var process in runningProcesses)
            {
                Console.WriteLine($"[SingleInstance] Checking PID {process.Id} (current: {currentProcess.Id})");
                
                // Skip the current process
                if (process.Id == currentProcess.Id)
                {
                    Console.WriteLine($"[SingleInstance] Skipping current process");
                    continue;
                }

                // MainWindowHandle is zero when the process has no visible main window, such as a
                // hidden or tray-only instance. Such processes are skipped.
                IntPtr windowHandle = process.MainWindowHandle;
                Console.WriteLine($"[SingleInstance] Window handle: {windowHandle}");

                if (windowHandle != IntPtr.Zero)
                {
                    Console.WriteLine($"[SingleInstance] Activating window...");
                    
                    // If minimized, restore it first
                    if (IsIconic(windowHandle))
                    {
                        // SW_RESTORE returns a minimized window to its previous size and position.
                        _ = ShowWindow(windowHandle, SW_RESTORE);
                        Console.WriteLine($"[SingleInstance] Window restored from minimized");
                    }
                    
                    // Show the window
                    _ = ShowWindow(windowHandle, SW_SHOW);
                    
                    // Bring it to foreground
                    _ = ShowWindow(windowHandle, SW_SHOWNORMAL);
                    Thread.Sleep(150);
                    _ = SetForegroundWindow(windowHandle);
                    
                    Console.WriteLine($"[SingleInstance] Window activated successfully");
                    // Only the first other process with a window is activated.
                    return; // Successfully found and activated the window
                }
                else
                {
                    Console.WriteLine($"[SingleInstance] Window handle is zero, trying next process...");
                }
            }
            
            Console.WriteLine($"[SingleInstance] No window found to activate");
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[SingleInstance] Fallback error: {ex.Message}");
            Console.WriteLine($"[SingleInstance] Stack: {ex.StackTrace}");
        }
    }

    // Keep a static reference to the mutex so it's not garbage collected while the app is running
    private static Mutex? _applicationMutex = null;
}
