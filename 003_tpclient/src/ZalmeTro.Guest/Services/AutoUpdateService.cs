using System;
using System.Threading;
using ZalmeTro.Guest.Logging;
using ZalmeTro.Guest.Update;

namespace ZalmeTro.Guest.Services
{
    /// <summary>
    /// SceneName defaults to the literal text "null" rather than a null reference, so the scene log
    /// line always has a value.
    /// </summary>
    public sealed class AutoUpdateRuntimeSnapshot
    {
        public bool IsRemoteSessionActive { get; init; }
        public string SceneName { get; init; } = "null";
    }

    /// <summary>
    /// Service to handle periodic update checking
    /// Checks for updates every minute unless a remote session is active
    /// Triggers autoupdate.exe and terminates the application when update is found
    /// </summary>
    public class AutoUpdateService : IDisposable
    {
        private readonly IClientAutoUpdateRuntime _runtime;
        private readonly IUpdateStatusBroadcaster _broadcaster;
        private Timer? _updateTimer;
        /// <summary>
        /// Guards against overlapping callbacks, since System.Threading.Timer can fire on another
        /// pool thread before the previous callback returns.
        /// </summary>
        private bool _isChecking;
        private bool _disposed;
        /// <summary>
        /// MinValue lets the first callback pass the 50-second gate.
        /// </summary>
        private DateTime _lastCheckTime = DateTime.MinValue;

        public AutoUpdateService(IClientAutoUpdateRuntime runtime, IUpdateStatusBroadcaster broadcaster)
        {
            _runtime = runtime ?? throw new ArgumentNullException(nameof(runtime));
            _broadcaster = broadcaster ?? throw new ArgumentNullException(nameof(broadcaster));
        }

        /// <summary>
        /// Start periodic update checking (every 1 minute)
        /// </summary>
        public void Start()
        {
            Console.WriteLine($"[AutoUpdate] Starting periodic update check (every 1 minute)...");
            
            // Start timer to check every 1 minute, first check after 10 seconds
            _updateTimer = new Timer(
                CheckForUpdateCallback, 
                null, 
                TimeSpan.FromSeconds(10), 
                TimeSpan.FromMinutes(1));
        }

        /// <summary>
        /// Stop the update checker
        /// </summary>
        public void Stop()
        {
            Console.WriteLine($"[AutoUpdate] Stopping update check...");
            // Halting the timer before disposing stops further scheduled ticks; a callback already
            // running still completes.
            _updateTimer?.Change(Timeout.Infinite, Timeout.Infinite);
            _updateTimer?.Dispose();
            _updateTimer = null;
        }

        /// <summary>
        /// Timer callback - check for updates
        /// </summary>
        private void CheckForUpdateCallback(object? state)
        {
            // Prevent concurrent checks
            if (_isChecking || _disposed)
            {
                return;
            }

            // Rate limit: skip if checked too recently (within 50 seconds to allow some jitter)
            if ((DateTime.UtcNow - _lastCheckTime).TotalSeconds < 50)
            {
                Console.WriteLine("[AutoUpdate] Skipping check (too soon)");
                return;
            }

            _isChecking = true;
            // Stamped before the check runs, so a slow or failing check still counts toward the
            // 50-second gap. With the 60-second period, a tick that lands 58 s after the last one
            // still runs.
            _lastCheckTime = DateTime.UtcNow;

            try
            {
                Console.WriteLine($"========================================");
                Log.Info($"[AutoUpdate] Periodic update check triggered");
                Console.WriteLine($"[AutoUpdate] Time: {DateTime.Now:yyyy-MM-dd HH:mm:ss}");

                var runtimeSnapshot = _runtime.GetSnapshot();
                Console.WriteLine($"[AutoUpdate] Current scene: {runtimeSnapshot.SceneName}");

                // A remote session blocks the check entirely, because a found update ends with the
                // application exiting.
                if (runtimeSnapshot.IsRemoteSessionActive)
                {
                    Log.Info($"[AutoUpdate] User is connected to PC, skipping update check");
                    Console.WriteLine("========================================");
                    return;
                }

                Log.Info($"[AutoUpdate] Checking for updates...");
                
                // Broadcast checking status
                _broadcaster.BroadcastUpdateStatus("checking", "업데이트 확인 중...", 10);
                
                // True only when the updater process has actually been started.
                bool updateStarted = UpdateManager.CheckForUpdate();
                if (updateStarted)
                {
                    Console.WriteLine($"[AutoUpdate] ========================================");
                    Log.Info($"[AutoUpdate] NEW VERSION AVAILABLE!");
                    Log.Info($"[AutoUpdate] Launching autoupdate.exe...");
                    Log.Info($"[AutoUpdate] Exiting Guest3...");
                    Console.WriteLine($"[AutoUpdate] ========================================");
                    
                    // Broadcast update available status
                    _broadcaster.BroadcastUpdateStatus("available", "새 버전이 발견되었습니다! 업데이트를 시작합니다...", 50);
                    // Reset while the app is still running, before the pause and the exit request.
                    _runtime.ResetRemoteSessionStateForUpdate();
                    
                    // Wait for status to be sent
                    Thread.Sleep(1000);
                    
                    _broadcaster.BroadcastUpdateStatus("installing", "업데이트 중... 잠시만 기다려주세요.", 75);
                    
                    // The updater is already running at this point, so this process leaves with
                    // exit code 0.
                    _runtime.RequestApplicationExit(0);
                }
                else
                {
                    Log.Info($"[AutoUpdate] Already up to date");
                    Console.WriteLine($"========================================");
                    
                    // Broadcast uptodate status
                    _broadcaster.BroadcastUpdateStatus("uptodate", "최신 버전입니다.", 100);
                }
            }
            catch (Exception ex)
            {
                Log.Warning($"[AutoUpdate] Error during update check: {ex.Message}");
                Console.WriteLine($"========================================");
                
                // Broadcast error status
                _broadcaster.BroadcastUpdateStatus("error", $"업데이트 확인 중 오류: {ex.Message}", 0);
            }
            finally
            {
                // Cleared in finally, so an exception or the early return for an active session
                // never leaves later checks blocked.
                _isChecking = false;
            }
        }

        public void Dispose()
        {
            if (_disposed)
            {
                return;
            }

            // Set before Stop, so a callback firing during shutdown returns at the guard.
            _disposed = true;
            Stop();
        }
    }
}
