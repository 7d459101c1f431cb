using System.Text;

namespace ZalmeTro.Guest.Logging
{
    /// <summary>
    /// Client log: every line goes to the console and, once <see cref="Open"/> is called, to the log file.
    /// </summary>
    public static class Log
    {
        private static readonly object SyncRoot = new();
        private static StreamWriter? _writer;

        public static string? FilePath { get; private set; }

        public static void Open(string filePath)
        {
            lock (SyncRoot)
            {
                _writer?.Dispose();
                Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(filePath))!);
                var stream = new FileStream(filePath, FileMode.Append, FileAccess.Write, FileShare.ReadWrite | FileShare.Delete);
                _writer = new StreamWriter(stream, new UTF8Encoding(false)) { AutoFlush = true };
                FilePath = filePath;
            }
        }

        public static void Close()
        {
            lock (SyncRoot)
            {
                _writer?.Dispose();
                _writer = null;
            }
        }

        public static void Info(string message) => Write(LogLevel.Info, message);

        public static void Warning(string message) => Write(LogLevel.Warning, message);

        public static void Error(string message) => Write(LogLevel.Error, message);

        private static void Write(LogLevel level, string message)
        {
            var line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{level}] {message}";
            lock (SyncRoot)
            {
                Console.WriteLine(line);
                _writer?.WriteLine(line);
            }
        }
    }

    /// <summary>
    /// Thins out log lines on hot paths.
    /// </summary>
    public static class LogSampler
    {
        public static bool EveryN(long count, int n) => n <= 1 || count % n == 0;

        public static bool Percent(int percent) => percent >= 100 || (percent > 0 && Random.Shared.Next(100) < percent);
    }
}
