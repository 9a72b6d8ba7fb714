using System;
using System.IO;

namespace DrateNex
{
    /// <summary>
    /// Trace log shared by the loader and Garvetia.dll. Lines are appended only while
    /// <see cref="Enabled"/> is on; the Edit Mode window switches it with the saved setting.
    /// </summary>
    public static class TraceLog
    {
        private static readonly object _lock = new object();

        public static bool Enabled { get; set; } = false;

        public static string FilePath { get; set; } = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Garvetia", "TraceLog.txt");

        public static void LogMessage(string context, string message)
        {
            if (!Enabled)
                return;

            try
            {
                lock (_lock)
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
                    File.AppendAllText(FilePath, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{context}] {message}{Environment.NewLine}");
                }
            }
            catch
            {
                // Tracing must never break the command that traces.
            }
        }

        public static void Info(string message) => LogMessage("Info", message);
    }
}
