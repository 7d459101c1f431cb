using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Reflection;
using ZalmeTro.Guest.Config;

namespace ZalmeTro.Guest.Update
{
    /// <summary>
    /// Update Manager for ZalmeTro Guest3
    /// </summary>
    public static class UpdateManager
    {
        // Use centralized URL from AppConstants for consistency
        private static string UPDATE_SERVER => AppConstants.UpdateVersionUrl;

        /// <summary>
        /// Check for updates and launch the updater if a new version is available
        /// </summary>
        /// <returns>True if update process has started, false otherwise.</returns>
        public static bool CheckForUpdate()
        {
            return CheckForUpdateDetailed() == UpdateCheckResult.UpdateStarted;
        }
        
        /// <summary>
        /// Check for updates with detailed result
        /// </summary>
        public static UpdateCheckResult CheckForUpdateDetailed()
        {
            try
            {
                // DownloadFile overwrites new.upt on every check; the file is left next to the app
                // afterwards.
                string tempPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "new.upt");
                
                // Backup currently running executable path so updater can name
                // the extracted binary exactly like the old app launch target.
                string productExePath = GetProductExecutablePath();
                
                // Get current version from FileVersionInfo
                string currentVersion = FileVersionInfo.GetVersionInfo(productExePath).FileVersion ?? "0.0.0.0";

                // The version is read from the running executable, so it reflects the file's
                // version resource, not assembly metadata.
                Console.WriteLine($"[UPDATE] Checking for updates from {UPDATE_SERVER}");
                Console.WriteLine($"[UPDATE] Current version: {currentVersion}");

                using (var client = new WebClient())
                {
                    client.DownloadFile(UPDATE_SERVER, tempPath);
                }

                // Read version info: first line = version, second line = URL
                string[] lines = File.ReadAllLines(tempPath);
                // At least two lines are required, although only the first (the version) is used
                // here.
                if (lines.Length < 2)
                {
                    Console.WriteLine("[UPDATE] Invalid new.upt format");
                    return UpdateCheckResult.CheckFailed;
                }
                
                string newVersionStr = lines[0].Trim().Replace(".", "");
                string currentVersionStr = currentVersion.Replace(".", "");

                int newVersion = Convert.ToInt32(newVersionStr);
                int oldVersion = Convert.ToInt32(currentVersionStr);

                Console.WriteLine($"[UPDATE] Server version: {lines[0].Trim()} ({newVersion})");
                Console.WriteLine($"[UPDATE] App version: {currentVersion} ({oldVersion})");

                if (newVersion > oldVersion)
                {
                    Console.WriteLine($"[UPDATE] New version available: {lines[0].Trim()}");

                    // Launch autoupdate.exe
                    string updateExe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "autoupdate.exe");
                    // A newer version with no autoupdate.exe counts as a failure, not as up to
                    // date, so the app keeps running.
                    if (File.Exists(updateExe))
                    {
                        // Start autoupdate.exe with product path as parameter
                        var startInfo = new ProcessStartInfo
                        {
                            FileName = updateExe,
                            Arguments = $"\"{productExePath}\"",
                            WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory,
                            UseShellExecute = true,
                            Verb = "runas" // Run as administrator
                        };
                        
                        // With UseShellExecute and the "runas" verb, Windows shows an elevation
                        // prompt. Declining it makes Process.Start throw, which the generic catch
                        // turns into CheckFailed.
                        Process.Start(startInfo);
                        Console.WriteLine("[UPDATE] Updater launched, exiting application...");
                        return UpdateCheckResult.UpdateStarted;
                    }
                    else
                    {
                        Console.WriteLine($"[UPDATE] autoupdate.exe not found: {updateExe}");
                        return UpdateCheckResult.CheckFailed;
                    }
                }
                else
                {
                    Console.WriteLine("[UPDATE] Already up to date");
                    return UpdateCheckResult.UpToDate;
                }
            }
            catch (WebException ex)
            {
                Console.WriteLine($"[UPDATE] Network error: {ex.Message}");
                return UpdateCheckResult.CheckFailed;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[UPDATE] Update check failed: {ex.Message}");
                return UpdateCheckResult.CheckFailed;
            }
        }

        /// <summary>
        /// Prefers the main module file, the actual process image. Next comes the entry assembly
        /// location, then the executing assembly. Location is empty for single-file apps, hence the
        /// fallbacks.
        /// </summary>
        private static string GetProductExecutablePath()
        {
            string? executablePath = Process.GetCurrentProcess().MainModule?.FileName;
            if (!string.IsNullOrWhiteSpace(executablePath))
            {
                return executablePath;
            }

            string? entryAssemblyPath = Assembly.GetEntryAssembly()?.Location;
            if (!string.IsNullOrWhiteSpace(entryAssemblyPath))
            {
                return entryAssemblyPath;
            }

            return Assembly.GetExecutingAssembly().Location;
        }
    }
}
