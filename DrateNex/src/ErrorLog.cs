using System;
using System.IO;
using System.Reflection;

namespace DrateNex
{
    /// <summary>
    /// Writes errors of the loader and of Garvetia.dll to one error log file, and hands each
    /// one on to the reporter that Garvetia's telemetry registers.
    /// </summary>
    public static class ErrorLog
    {
        private static readonly object _lock = new object();

        public static string FilePath { get; set; } = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Garvetia", "ErrorLog.txt");

        /// <summary>Set by Garvetia's TelemetryService.RegisterErrorReporter.</summary>
        public static Action<string, string, Exception> ErrorReporter { get; set; }

        /// <summary>Returns the file the report was written to, or null when it could not be written.</summary>
        public static string ReportError(string errorCode, string context, Exception ex)
        {
            Exception inner = UnwrapTargetInvocation(ex);
            string logFile = null;
            try
            {
                lock (_lock)
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
                    File.AppendAllText(FilePath,
                        $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {errorCode} in {context}{Environment.NewLine}{inner}{Environment.NewLine}{Environment.NewLine}");
                }
                logFile = FilePath;
            }
            catch
            {
                // The caller still shows the error; only the file is missing.
            }

            try
            {
                ErrorReporter?.Invoke(errorCode, context, inner);
            }
            catch
            {
                // A failing reporter must not hide the original error.
            }

            return logFile;
        }

        /// <summary>MethodInfo.Invoke wraps the command's own exception; this returns that one.</summary>
        public static Exception UnwrapTargetInvocation(Exception ex)
        {
            while (ex is TargetInvocationException && ex.InnerException != null)
                ex = ex.InnerException;
            return ex;
        }
    }
}
