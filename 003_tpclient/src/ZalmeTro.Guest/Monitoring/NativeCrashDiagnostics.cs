using System.Diagnostics;
using System.Text;
using ZalmeTro.Guest.Logging;

namespace ZalmeTro.Guest.Monitoring
{
    /// <summary>
    /// Keeps the last known decoder/render state of each video component so that a crash
    /// (native decoder fault, device removal, unhandled exception) can be reported with it,
    /// and writes managed crash dump files into the log directory.
    /// </summary>
    public static class NativeCrashDiagnostics
    {
        private static readonly object SyncRoot = new();
        private static readonly Dictionary<string, DecoderStateSnapshot> LastStates = new(StringComparer.Ordinal);
        private static readonly Dictionary<string, string> LastLoggedStates = new(StringComparer.Ordinal);

        private sealed record DecoderStateSnapshot(
            string Component,
            string Stage,
            int Sequence,
            int Width,
            int Height,
            int PayloadLength,
            bool GpuPath,
            string? Detail,
            bool IsError,
            DateTime RecordedUtc,
            int ThreadId);

        /// <summary>
        /// Records the current state of a decoder/render component. The state is always kept as the
        /// component's last state; it is written to the log when forced or an error (once per distinct
        /// stage/detail) or when <paramref name="logWhenUnchanged"/> is set.
        /// </summary>
        public static void RecordDecoderState(
            string component,
            string stage,
            int sequence,
            int width,
            int height,
            int payloadLength,
            bool gpuPath,
            string? detail = null,
            bool force = false,
            bool isError = false,
            bool logWhenUnchanged = false)
        {
            var snapshot = new DecoderStateSnapshot(
                component,
                stage,
                sequence,
                width,
                height,
                payloadLength,
                gpuPath,
                detail,
                isError,
                DateTime.UtcNow,
                Environment.CurrentManagedThreadId);

            bool shouldLog;
            lock (SyncRoot)
            {
                LastStates[component] = snapshot;

                string logKey = $"{stage}|{detail}";
                bool changed = !LastLoggedStates.TryGetValue(component, out var lastKey) || lastKey != logKey;
                shouldLog = logWhenUnchanged || ((force || isError) && changed);
                if (shouldLog)
                {
                    LastLoggedStates[component] = logKey;
                }
            }

            if (!shouldLog)
            {
                return;
            }

            string line = $"[CRASH-DIAG] {Describe(snapshot)}";
            if (isError)
            {
                Log.Error(line);
            }
            else
            {
                Log.Info(line);
            }
        }

        /// <summary>
        /// Writes a managed crash dump (managed stack, last decoder states) into the log
        /// directory. One file per reason and session; a repeated reason rewrites it with the latest state.
        /// </summary>
        public static bool TryWriteManagedCrashDump(string reason)
        {
            try
            {
                List<DecoderStateSnapshot> states;
                lock (SyncRoot)
                {
                    states = LastStates.Values.OrderByDescending(s => s.RecordedUtc).ToList();
                }

                using var process = Process.GetCurrentProcess();
                var builder = new StringBuilder();
                builder.AppendLine("ZalmeTro Guest managed crash dump");
                builder.AppendLine($"Reason: {reason}");
                builder.AppendLine($"TimeUtc: {DateTime.UtcNow:O}");
                builder.AppendLine();
                builder.AppendLine("Last decoder states (newest first):");
                if (states.Count == 0)
                {
                    builder.AppendLine("  (none recorded)");
                }

                foreach (var state in states)
                {
                    builder.AppendLine($"  {Describe(state)}");
                }

                builder.AppendLine();
                builder.AppendLine("Managed stack:");
                builder.AppendLine(Environment.StackTrace);

                string filePath = Path.Combine(
                    Path.GetDirectoryName(Path.GetFullPath(Log.FilePath!))!,
                    $"managed_crash_{process.StartTime:yyyyMMdd_HHmmss}_{process.Id}_{reason}.txt");
                File.WriteAllText(filePath, builder.ToString(), new UTF8Encoding(false));

                Log.Warning($"[CRASH-DIAG] Managed crash dump written ({reason}): {filePath}");
                return true;
            }
            catch (Exception ex)
            {
                Log.Warning($"[CRASH-DIAG] Failed to write managed crash dump ({reason}): {ex.Message}");
                return false;
            }
        }

        private static string Describe(DecoderStateSnapshot state)
        {
            return $"component={state.Component} stage={state.Stage} seq={state.Sequence} " +
                $"size={state.Width}x{state.Height} payload={state.PayloadLength} gpu={state.GpuPath} " +
                $"error={state.IsError} thread={state.ThreadId} at={state.RecordedUtc:HH:mm:ss.fff}Z " +
                $"detail={state.Detail ?? "-"}";
        }
    }
}
