/*
 * Collects the facts of one add-in run or error for telemetry. Callers fill the settable
 * properties after construction. ToJson then writes them as compact JSON under their C# names,
 * leaving out null strings.
 */
using System;
using Newtonsoft.Json;

namespace CalleBex.Telemetry
{
    /// <summary>
    /// One execution record. Command name, add-in name, success flag and
    /// timestamp go into their own stored-procedure parameters; every other
    /// property is serialized into the JSON payload.
    /// </summary>
    public sealed class TelemetryExecutionDetails
    {
        /// <summary>
        /// Overload for the main command: command name and add-in name are both "GarvetiaGutter".
        /// </summary>
        public TelemetryExecutionDetails(bool success)
            : this("GarvetiaGutter", "GarvetiaGutter", success)
        {
        }

        public TelemetryExecutionDetails(string commandName, string addinName, bool success)
        {
            CommandName = commandName;
            AddinName = addinName;
            Success = success;
        }

        [JsonIgnore]
        public string CommandName { get; }

        [JsonIgnore]
        public string AddinName { get; }

        [JsonIgnore]
        public bool Success { get; }

        /// <summary>
        /// Set when the object is built, in UTC, so it records creation time rather than the moment
        /// the report is sent.
        /// </summary>
        [JsonIgnore]
        public DateTime Timestamp { get; } = DateTime.UtcNow;

        public string UserId { get; set; }

        /// <summary>
        /// Value-type fields such as counts and flags are always written, as 0 or false when unset,
        /// because null handling only drops null values.
        /// </summary>
        public int ElementActionCount { get; set; }

        public long DurationMs { get; set; }

        public string Outcome { get; set; }

        public int FailedCount { get; set; }

        public string FailedComponents { get; set; }

        public string RevitVersion { get; set; }

        public string RevitVersionDetail { get; set; }

        public string GarvetiaAddinVersion { get; set; }

        public string TriggerAction { get; set; }

        public bool IsAutoBuildRun { get; set; }

        public bool AutoAlignDownpipes { get; set; }

        public bool RegeneratePerElement { get; set; }

        public string Language { get; set; }

        public bool IsOneClickSolution { get; set; }

        public int TotalComponentCount { get; set; }

        public int GeneratedCount { get; set; }

        public int RepairedCount { get; set; }

        public int UnchangedCount { get; set; }

        public int MissingLibraryCount { get; set; }

        public bool IsError { get; set; }

        public string ErrorCode { get; set; }

        public string ErrorType { get; set; }

        public string ErrorMessage { get; set; }

        public string ErrorContext { get; set; }

        public string ToJson()
        {
            try
            {
                var settings = new JsonSerializerSettings
                {
                    Formatting = Formatting.None,
                    NullValueHandling = NullValueHandling.Ignore
                };
                // With only UserId = "u" set, the output starts
                // {"UserId":"u","ElementActionCount":0,...} and skips every null string.
                return JsonConvert.SerializeObject(this, settings);
            }
            catch
            {
                // Any serialization failure is absorbed here, so a caller always gets a JSON
                // object string.
                return "{}";
            }
        }
    }
}
