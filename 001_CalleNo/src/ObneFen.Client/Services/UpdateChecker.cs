using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Net.Http;

namespace ObneFen.Client.Services {
    internal static class UpdateChecker {
        private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(8) };
        private static readonly object SyncRoot = new();
        private static bool UpdateStarted;

        internal static ZalmeTro.Guest.Update.UpdateCheckResult CheckAndUpdate(Func<bool> canUpdate) {
            lock (SyncRoot) {
                if (UpdateStarted) return ZalmeTro.Guest.Update.UpdateCheckResult.Available;
                if (!canUpdate()) return ZalmeTro.Guest.Update.UpdateCheckResult.Unavailable;
                try {
                    var executable = Environment.ProcessPath;
                    if (executable is null) return ZalmeTro.Guest.Update.UpdateCheckResult.Unavailable;
                    var baseDirectory = AppContext.BaseDirectory;
                    var updater = Path.Combine(baseDirectory, "autoupdate.exe");
                    var manifestUrl = new Uri(ZalmeTro.Guest.Config.AppConstants.UpdateVersionUrl);
                    var content = Http.GetStringAsync(manifestUrl).GetAwaiter().GetResult();
                    using var manifest = new StringReader(content);
                    if (!Version.TryParse(manifest.ReadLine()?.Trim(), out var latest)
                        || !Version.TryParse(FileVersionInfo.GetVersionInfo(executable).FileVersion, out var installed)
                        || !int.TryParse(manifest.ReadLine()?.Trim(), out var size) || size <= 0) {
                        Console.WriteLine("[UPDATE] Invalid guest release manifest or installed version.");
                        return ZalmeTro.Guest.Update.UpdateCheckResult.Unavailable;
                    }
                    if (latest <= installed) {
                        return ZalmeTro.Guest.Update.UpdateCheckResult.UpToDate;
                    }
                    if (!File.Exists(updater) || !canUpdate()) return ZalmeTro.Guest.Update.UpdateCheckResult.Unavailable;
                    File.WriteAllText(Path.Combine(baseDirectory, "new.upt"), content);
                    using var process = Process.Start(BuildUpdaterStartInfo(updater, executable));
                    if (process is null) return ZalmeTro.Guest.Update.UpdateCheckResult.Unavailable;
                    UpdateStarted = true;
                    Console.WriteLine($"[UPDATE] Started ObneFen Guest update to {latest} at the current permission level.");
                    return ZalmeTro.Guest.Update.UpdateCheckResult.Available;
                } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or HttpRequestException or TaskCanceledException or System.ComponentModel.Win32Exception) {
                    Console.WriteLine($"[UPDATE] Guest update unavailable: {ex.GetType().Name}");
                    return ZalmeTro.Guest.Update.UpdateCheckResult.Unavailable;
                }
            }
        }

        [SuppressMessage("Security", "CA2000:Dispose objects before losing scope", Justification = "The process start information transfers ownership to the launched process.")]
        internal static ProcessStartInfo BuildUpdaterStartInfo(string updater, string target) => new(updater) {
            UseShellExecute = false,
            WorkingDirectory = Path.GetDirectoryName(updater)!,
            ArgumentList = { target }
        };
    }
}
