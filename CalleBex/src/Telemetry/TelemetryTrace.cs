using System;
using System.IO;

namespace CalleBex.Telemetry
{
    /// <summary>
    /// Writes Garvetia Gutter telemetry events, SQL send results, and optional
    /// errors to a local trace file while <see cref="Enabled"/> is set.
    /// </summary>
    public static class TelemetryTrace
    {
        /// <summary>
        /// Same folder as TelemetryService's data files. Keep both sets of constants in step.
        /// </summary>
        private const string VendorFolderName = "Garvetia";
        private const string ProductFolderName = "Garvetia Gutter For Revit";
        private const string LogSubFolderName = "Telemetry";

        private static readonly object _writeLock = new object();

        /// <summary>
        /// Set by <see cref="TelemetryService.Report"/> according to whether
        /// local telemetry logging is enabled.
        /// </summary>
        public static bool Enabled { get; set; }

        public static string LogFolderPath =>
            Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                VendorFolderName,
                ProductFolderName,
                LogSubFolderName);

        public static string CurrentTraceFilePath
        {
            get
            {
                // Re-evaluated on every write, so lines written after local midnight go to the
                // next day's file.
                string traceFileName = $"Garvetia_Telemetry_Trace_{DateTime.Now:yyyy-MM-dd}.log";
                return Path.Combine(LogFolderPath, traceFileName);
            }
        }

        /// <summary>
        /// Appends a context-tagged trace line. No-op when tracing is
        /// disabled. Never throws.
        /// </summary>
        public static void LogMessage(string context, string message)
        {
            // Read without the lock, so a thread-pool send may see a value already changed by a
            // later Report call.
            if (!Enabled)
            {
                return;
            }

            try
            {
                Directory.CreateDirectory(LogFolderPath);

                string timestamp = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff");
                string line = $"[{timestamp}] {context ?? "(no context)"}: {message}" + Environment.NewLine;

                // The lock covers only this process's appends. It keeps concurrent lines from
                // interleaving.
                lock (_writeLock)
                {
                    File.AppendAllText(CurrentTraceFilePath, line);
                }
            }
            catch
            {
                // Trace logging must never block telemetry or UI actions.
            }
        }
    }
}
