using System;
using System.Data;
using System.IO;
using System.Threading.Tasks;
using Microsoft.Data.SqlClient;
using Newtonsoft.Json;

namespace CalleBex.Telemetry
{
    /// <summary>
    /// Sends Garvetia Gutter execution telemetry to the SQL database and mirrors
    /// locally when local telemetry logging is enabled.
    /// </summary>
    public static class TelemetryService
    {
        /// <summary>
        /// Must match the folder constants in TelemetryTrace so that data files and trace files
        /// share one directory.
        /// </summary>
        private const string VendorFolderName = "Garvetia";
        private const string ProductFolderName = "Garvetia Gutter For Revit";
        private const string DataSubFolderName = "Telemetry";

        /// <summary>
        /// IDEMPOTENT registration guard for <c>ErrorLog.ReportError</c>. <see cref="System.Threading.Interlocked.CompareExchange(ref int, int, int)"/>
        /// flips 0 → 1 once; only one caller ever wires the reporter.
        /// </summary>
        private static int _errorReporterRegistered;

        /// <summary>
        /// Master enable flag for telemetry submission.
        /// </summary>
        public static bool TelemetrySubmissionEnabled = false;

        /// <summary>
        /// Gate for the Telemetry debug source checkboxes in the Debug panel.
        /// </summary>
        public static bool ShowTelemetryDebugCheckBoxes = false;

        private const string ConnectionString =
            "Server=telemetry-db.example;Database=TelemetryDb;User Id=<db-user>;Password=<db-password>;";
        private const string StoredProcedureName = "InsertExecutionDetail";

        /// <summary>
        /// Serializes appends to the daily data file within this process only. Other processes
        /// writing the same file are not covered.
        /// </summary>
        private static readonly object _fileLock = new object();

        /// <summary>
        /// Sends telemetry to SQL (fire-and-forget background task) and, if
        /// local logging is enabled, mirrors to the local data file. Safe to
        /// call from a command's normal exit, from an exception path, and
        /// from an application shutdown handler — never throws.
        /// </summary>
        public static void Report(TelemetryExecutionDetails details)
        {
            if (details == null)
            {
                return;
            }

            try
            {
                // Both the in-code master flag and the user configuration must be on. Otherwise
                // nothing is sent, mirrored or traced.
                bool sendTelemetry = SafeIsTelemetryEnabled();
                if (!sendTelemetry)
                {
                    return;
                }

                // sendTelemetry is always true here, so the local-logging setting is read only
                // once submission is enabled.
                bool localLoggingEnabled = sendTelemetry && SafeIsLocalLoggingEnabled();

                // Returns at once. The SQL task is queued before the trace flag below is set, so
                // its result line is written only if Enabled is true when that task finishes.
                SendToSqlDatabase(details);

                if (localLoggingEnabled)
                {
                    // The trace switch is global and is set again on every report, so a config
                    // change takes effect on the next call.
                    TelemetryTrace.Enabled = true;
                    TelemetryTrace.LogMessage(
                        "TelemetryService.Report",
                        $"userId={details.UserId}; outcome={details.Outcome}; elementActions={details.ElementActionCount}; " +
                        $"failed={details.FailedCount}; durationMs={details.DurationMs}");
                    WriteLocalDataFile(details);
                }
                else
                {
                    TelemetryTrace.Enabled = false;
                }
            }
            catch
            {
                // Swallow all. A telemetry submission failure must never
                // surface to the user.
            }
        }

        private static void WriteLocalDataFile(TelemetryExecutionDetails details)
        {
            try
            {
                string folder = DataFolderPath;
                Directory.CreateDirectory(folder);

                // One file per local day (DateTime.Now, not UTC). A record near midnight can land
                // in a different file than its UTC Timestamp suggests.
                string dataFileName = $"Garvetia_Telemetry_Data_{DateTime.Now:yyyy-MM-dd}.log";
                string dataFilePath = Path.Combine(folder, dataFileName);

                // One JSON object per line: the four column values plus the payload as an embedded
                // JSON string, the same split the stored procedure receives.
                string dataLine =
                    JsonConvert.SerializeObject(
                        new
                        {
                            commandName = details.CommandName,
                            addinName = details.AddinName,
                            success = details.Success,
                            timestamp = details.Timestamp,
                            jsonData = details.ToJson()
                        },
                        Formatting.None) +
                    Environment.NewLine;

                lock (_fileLock)
                {
                    File.AppendAllText(dataFilePath, dataLine);
                }
            }
            catch
            {
                // Swallow — local mirror is best-effort.
            }
        }

        private static string DataFolderPath =>
            Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                VendorFolderName,
                ProductFolderName,
                DataSubFolderName);

        /// <summary>
        /// Returns <c>false</c> when <see cref="TelemetrySubmissionEnabled"/> is
        /// off; otherwise delegates to <see cref="GarvetiaConfig.EnableTelemetry"/>
        /// and returns <c>false</c> on any failure.
        /// </summary>
        private static bool SafeIsTelemetryEnabled()
        {
            // Checked first, so GarvetiaConfig is never read while the master flag is off.
            if (!TelemetrySubmissionEnabled)
            {
                return false;
            }

            try
            {
                return GarvetiaConfig.EnableTelemetry;
            }
            catch
            {
                return false;
            }
        }

        private static bool SafeIsLocalLoggingEnabled()
        {
            try
            {
                return GarvetiaConfig.EnableLocalTelemetryLogging;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Fire-and-forget SQL submission. The caller never awaits this; any
        /// exception inside the Task.Run closure is swallowed locally so a
        /// late failure cannot affect shutdown or the UI thread.
        /// </summary>
        private static void SendToSqlDatabase(TelemetryExecutionDetails details)
        {
            if (details == null)
            {
                return;
            }

            // The Task is not awaited. Callers continue immediately, and every exception is
            // handled inside this closure.
            Task.Run(async () =>
            {
                try
                {
                    using (var connection = new SqlConnection(ConnectionString))
                    using (var command = new SqlCommand(StoredProcedureName, connection))
                    {
                        command.CommandType = CommandType.StoredProcedure;
                        // In seconds. It covers the procedure call only. OpenAsync uses the
                        // connection string's own timeout.
                        command.CommandTimeout = 60;
                        command.Parameters.Add(new SqlParameter("@CommandName", SqlDbType.NVarChar) { Value = details.CommandName });
                        command.Parameters.Add(new SqlParameter("@AddinName", SqlDbType.NVarChar) { Value = details.AddinName });
                        command.Parameters.Add(new SqlParameter("@Success", SqlDbType.Bit) { Value = details.Success });
                        // DateTime2 keeps the sub-millisecond precision that the older DateTime
                        // type would round away.
                        command.Parameters.Add(new SqlParameter("@TimeStamp", SqlDbType.DateTime2) { Value = details.Timestamp });
                        // Serialized when the task runs, not when Report was called, so later
                        // changes to details can still reach the payload.
                        command.Parameters.Add(new SqlParameter("@JsonData", SqlDbType.NVarChar) { Value = details.ToJson() });

                        await connection.OpenAsync().ConfigureAwait(false);
                        await command.ExecuteNonQueryAsync().ConfigureAwait(false);
                        SafeTraceDataSend(true, null);
                    }
                }
                catch (Exception ex)
                {
                    SafeTraceDataSend(false, ex);
                }
            });
        }

        /// <summary>
        /// Records, at most once per send attempt, a local trace entry
        /// describing the SQL-submission outcome. The timeout branch runs
        /// only on a timeout-shaped exception.
        /// </summary>
        private static void SafeTraceDataSend(bool succeeded, Exception error)
        {
            try
            {
                string message;
                if (succeeded)
                {
                    message = "DataSendSucceeded=true";
                }
                else if (error == null)
                {
                    message = "DataSendSucceeded=false; error=Unknown";
                }
                else if (IsConnectionTimeout(error))
                {
                    message = "DataSendSucceeded=false; error=ConnectionTimeout";
                }
                else
                {
                    message = "DataSendSucceeded=false; error=" + error.GetType().Name;
                }

                TelemetryTrace.LogMessage("TelemetryService.SendToSqlDatabase", message);
            }
            catch
            {
                // Never allow trace-log writing to throw into the telemetry path.
            }
        }

        /// <summary>
        /// A timeout is a TimeoutException, a SqlException with number -2 (the client timeout
        /// code), or a message containing "timeout". The outer exception is checked first, then
        /// each inner one.
        /// </summary>
        private static bool IsConnectionTimeout(Exception error)
        {
            if (error == null)
            {
                return false;
            }
            if (error is System.TimeoutException)
            {
                return true;
            }
            if (error is SqlException sqlEx && sqlEx.Number == -2)
            {
                return true;
            }
            // The text match ignores case and is broad: any message that mentions a timeout
            // counts.
            string msg = error.Message;
            if (!string.IsNullOrEmpty(msg) && msg.IndexOf("timeout", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return true;
            }
            for (Exception inner = error.InnerException; inner != null; inner = inner.InnerException)
            {
                if (inner is System.TimeoutException)
                {
                    return true;
                }
                if (inner is SqlException innerSql && innerSql.Number == -2)
                {
                    return true;
                }
                string innerMsg = inner.Message;
                if (!string.IsNullOrEmpty(innerMsg) && innerMsg.IndexOf("timeout", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// IDEMPOTENT registration of the framework-side error reporter.
        /// </summary>
        public static void RegisterErrorReporter()
        {
            try
            {
                // Only the first caller sees 0 and installs the delegate. Later and concurrent
                // calls return here. The flag never resets, so a failed assignment below is not
                // retried.
                if (System.Threading.Interlocked.CompareExchange(ref _errorReporterRegistered, 1, 0) != 0)
                {
                    return;
                }
                DrateNex.ErrorLog.ErrorReporter = (code, context, ex) => ReportError(code, context, ex);
            }
            catch
            {
                // Registration must never affect add-in startup.
            }
        }

        /// <summary>
        /// Builds a record with Success false and passes it through Report, so it obeys the same
        /// enable flags and is dropped while telemetry is off.
        /// </summary>
        public static void ReportError(string errorCode, string context, Exception ex)
        {
            try
            {
                var details = new TelemetryExecutionDetails(
                    commandName: "GarvetiaGutter.Error",
                    addinName: "GarvetiaGutter",
                    success: false)
                {
                    IsError = true,
                    ErrorCode = errorCode,
                    ErrorContext = context,
                    ErrorType = ex?.GetType().FullName,
                    ErrorMessage = ex?.Message,
                    // Mirror the convention other failure-path reports use so rows
                    // stay aggregatable by outcome.
                    Outcome = "Error",
                    TriggerAction = "Error",
                    FailedCount = 1,
                    UserId = SafeComputeUserId(),
                    GarvetiaAddinVersion = SafeGarvetiaVersion()
                };
                Report(details);
            }
            catch
            {
                // Swallow — reporting an error must never itself surface to the user.
            }
        }

        /// <summary>
        /// Revit user name is preferred over the OS logon so a user who signs
        /// into Revit with a different account than the workstation login still
        /// gets their own hash.
        /// </summary>
        private static string SafeComputeUserId()
        {
            // Falls back to the OS logon when no document is active or the Revit name is blank.
            string identifier = SafeRevitUserName() ?? Environment.UserName;
            try
            {
                // "D" gives the hyphenated 36-character Guid form.
                return TelemetryUserHash.ComputeUserId(identifier).ToString("D");
            }
            catch
            {
                // A null UserId is omitted from the JSON payload by ToJson.
                return null;
            }
        }

        private static string SafeRevitUserName()
        {
            try
            {
                // Every step is null-conditional, so this is null when no document is open.
                string name = Globals.App?.ActiveUIDocument?.Document?.Application?.Username;
                return string.IsNullOrWhiteSpace(name) ? null : name;
            }
            catch
            {
                return null;
            }
        }

        private static string SafeGarvetiaVersion()
        {
            try
            {
                return GarvetiaVersionInfo.Value;
            }
            catch
            {
                return null;
            }
        }
    }
}
