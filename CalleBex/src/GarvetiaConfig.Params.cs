/*
 * Persists the add-in's settings as one JSON string inside a Revit DataStorage element, and
 * exposes each setting as a typed, unit-converted property. A load path finds or creates the
 * extensible-storage schema and reads the current storage entry. If that fails it reads the legacy
 * entry, then merges the result over DefaultParams into the shared static Params. It records the
 * Schema in DataStorageToWrite and the document in OwnerDocument. LoadParams and SaveParams later
 * re-read or write that entry, but only while the active document is the owner. Typed getters read
 * Params through GetParamString, which falls back to DefaultParams.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;
using Newtonsoft.Json;

namespace CalleBex
{
    public static partial class GarvetiaConfig
    {
        #region DataStorage

        /// <summary>
        /// Legacy storage identifiers. They are only read, as a fallback when the current entry is
        /// missing or unreadable; nothing in this class writes under them.
        /// </summary>
        public static Guid DataStorageGuid_OldDev = new Guid("72C68593-5519-42A1-ADF8-86E0928F0B26");
        public static string DataStorageName_OldDev = "CalleBex_DataStructure";
        public static string DataStorageFieldName_OldDev = "CalleBexParameters";

        /// <summary>
        /// Current storage identifiers. DataStorageName is used both as the schema name and as the
        /// DataStorage element name, because elements are found later by matching the element name
        /// to schema.SchemaName.
        /// </summary>
        public static Guid DataStorageGuid = new Guid("C7584AD4-429E-46A7-9DB6-4C15FEE2F801");
        public static string DataStorageName = "GarvetiaGutter_Addin_DataStructure";
        public static string DataStorageVendor = "ObroFen";
        public static string DataStorageFieldName = "GarvetiaGutter_AddinParameters";

        /// <summary>
        /// Baseline value for every setting, always stored as a string. The getters below fix the
        /// units: offsets, extensions and downpipe lengths are millimetres, drain spacing and the
        /// clearance values are metres, and toggles are "true"/"false". CompareParameters copies
        /// Param objects out of this instance, so editing Params never alters these defaults.
        /// </summary>
        public static Params DefaultParams = new Params()
        {
            DefaultFolderName = new Param { Name = "DefaultFolderName", Value = "00_DEFAULT" },
            GutterEdgesJson = new Param { Name = "GutterEdgesJson", Value = "[]" },
            DrainPointsJson = new Param { Name = "DrainPointsJson", Value = "[]" },
            GutterRunsJson = new Param { Name = "GutterRunsJson", Value = "[]" },
            LineThickness = new Param { Name = "LineThickness", Value = "3.0" },
            AutoRepairOnGeometryChange = new Param { Name = "AutoRepairOnGeometryChange", Value = "true" },
            
            ShowHighPoints = new Param { Name = "ShowHighPoints", Value = "false" },
            ShowOffsetNormals = new Param { Name = "ShowOffsetNormals", Value = "false" },
            ShowSlopeProfile = new Param { Name = "ShowSlopeProfile", Value = "false" },
            ShowFlashingChain = new Param { Name = "ShowFlashingChain", Value = "false" },
            SlopeProfileThickness = new Param { Name = "SlopeProfileThickness", Value = "2.5" },
            EditModeWindowWidth = new Param { Name = "EditModeWindowWidth", Value = "1375" },
            EditModeWindowHeight = new Param { Name = "EditModeWindowHeight", Value = "440" },
            EditModeWorkPanelExpanded = new Param { Name = "EditModeWorkPanelExpanded", Value = "false" },
            EditModeDebugPanelExpanded = new Param { Name = "EditModeDebugPanelExpanded", Value = "false" },
            EditModeVisualizationPanelExpanded = new Param { Name = "EditModeVisualizationPanelExpanded", Value = "false" },
            EditModeMainColumnWidth = new Param { Name = "EditModeMainColumnWidth", Value = "470" },
            EditModeWorkPanelHeight = new Param { Name = "EditModeWorkPanelHeight", Value = "240" },
            EditModeDebugPanelWidth = new Param { Name = "EditModeDebugPanelWidth", Value = "340" },
            EditModeVisualizationPanelWidth = new Param { Name = "EditModeVisualizationPanelWidth", Value = "320" },
            EditModeRunInfoHeight = new Param { Name = "EditModeRunInfoHeight", Value = "0" },
            EditModeAdvancedColumnWidth = new Param { Name = "EditModeAdvancedColumnWidth", Value = "0" },

            DefaultGutterSection = new Param { Name = "DefaultGutterSection", Value = "T100" },
            DefaultDownpipeSection = new Param { Name = "DefaultDownpipeSection", Value = "N70" },
            DefaultMaterial = new Param { Name = "DefaultMaterial", Value = "GMA.01" },
            ApplyMaterialByDefault = new Param { Name = "ApplyMaterialByDefault", Value = "false" },
            DefaultHorizontalOffset = new Param { Name = "DefaultHorizontalOffset", Value = "50" },
            DefaultVerticalOffset = new Param { Name = "DefaultVerticalOffset", Value = "150" },
            DefaultStartExtension = new Param { Name = "DefaultStartExtension", Value = "0" },
            DefaultEndExtension = new Param { Name = "DefaultEndExtension", Value = "0" },
            DefaultDrainSpacing = new Param { Name = "DefaultDrainSpacing", Value = "10" },
            DefaultMinSlope = new Param { Name = "DefaultMinSlope", Value = "1" },
            DefaultGenerateFlashing = new Param { Name = "DefaultGenerateFlashing", Value = "true" },
            DefaultShowBrackets = new Param { Name = "DefaultShowBrackets", Value = "true" },
            DefaultSetEqualEndDistanceForBrackets = new Param { Name = "DefaultSetEqualEndDistanceForBrackets", Value = "true" },
            DefaultBracketEndDistanceMm = new Param { Name = "DefaultBracketEndDistanceMm", Value = "100" },
            DefaultShowSupportRods = new Param { Name = "DefaultShowSupportRods", Value = "false" },
            DefaultShowLadderSupport = new Param { Name = "DefaultShowLadderSupport", Value = "false" },

            DefaultFlashingProductId = new Param { Name = "DefaultFlashingProductId", Value = FlashingCatalog.Default?.ProductId ?? "" },
            DefaultFlashingMaterial = new Param { Name = "DefaultFlashingMaterial", Value = FlashingCatalog.Default?.ColorMark ?? "GMA.01" },
            DefaultFlashingFilterThickness = new Param { Name = "DefaultFlashingFilterThickness", Value = "" },
            DefaultFlashingFilterType = new Param { Name = "DefaultFlashingFilterType", Value = "" },
            DefaultFlashingFilterTopAngle = new Param { Name = "DefaultFlashingFilterTopAngle", Value = "" },
            DefaultFlashingFilterHeight = new Param { Name = "DefaultFlashingFilterHeight", Value = "" },
            DefaultFlashingFilterColor = new Param { Name = "DefaultFlashingFilterColor", Value = "" },
            DefaultFlashingCustomHeight = new Param { Name = "DefaultFlashingCustomHeight", Value = "" },
            DefaultFlashingHorizontalOffset = new Param { Name = "DefaultFlashingHorizontalOffset", Value = "0" },
            DefaultFlashingVerticalOffset = new Param { Name = "DefaultFlashingVerticalOffset", Value = "0" },
            DefaultDownpipeReach = new Param { Name = "DefaultDownpipeReach", Value = "1000" },
            DefaultDownpipeLength = new Param { Name = "DefaultDownpipeLength", Value = "3000" },
            DefaultDownpipeGooseneckLength = new Param { Name = "DefaultDownpipeGooseneckLength", Value = "1000" },
            DefaultDownpipeHeight = new Param { Name = "DefaultDownpipeHeight", Value = "3000" },
            DefaultDownpipeAngle = new Param { Name = "DefaultDownpipeAngle", Value = "0" },
            DefaultDownpipeElbowAngleSelector = new Param { Name = "DefaultDownpipeElbowAngleSelector", Value = "1" },
            DefaultDownpipeTopSegmentHeight = new Param { Name = "DefaultDownpipeTopSegmentHeight", Value = "0" },
            DefaultDownpipeGooseneckCustomHeight = new Param { Name = "DefaultDownpipeGooseneckCustomHeight", Value = "300" },
            DefaultDownpipeTopConnectorSelector = new Param { Name = "DefaultDownpipeTopConnectorSelector", Value = "0" },
            DefaultDownpipeConnector2Selector = new Param { Name = "DefaultDownpipeConnector2Selector", Value = "0" },
            DefaultDownpipeConnector2Height = new Param { Name = "DefaultDownpipeConnector2Height", Value = "1500" },
            DefaultDownpipeConnector2Angle = new Param { Name = "DefaultDownpipeConnector2Angle", Value = "0" },
            DefaultDownpipeConnector1Selector = new Param { Name = "DefaultDownpipeConnector1Selector", Value = "0" },
            DefaultDownpipeConnector1Height = new Param { Name = "DefaultDownpipeConnector1Height", Value = "600" },
            DefaultDownpipeConnector1Angle = new Param { Name = "DefaultDownpipeConnector1Angle", Value = "0" },
            DefaultDownpipeBranch1AngleSelector = new Param { Name = "DefaultDownpipeBranch1AngleSelector", Value = "1" },
            DefaultDownpipeBranch1CustomAngle = new Param { Name = "DefaultDownpipeBranch1CustomAngle", Value = "60" },
            DefaultDownpipeBranch2AngleSelector = new Param { Name = "DefaultDownpipeBranch2AngleSelector", Value = "1" },
            DefaultDownpipeBranch2CustomAngle = new Param { Name = "DefaultDownpipeBranch2CustomAngle", Value = "60" },
            DefaultDownpipeBottomConnectorSelector = new Param { Name = "DefaultDownpipeBottomConnectorSelector", Value = "1" },
            DefaultDownpipeAdapterProfileSelector = new Param { Name = "DefaultDownpipeAdapterProfileSelector", Value = "1" },
            DefaultDownpipeBottomConnectorAngle = new Param { Name = "DefaultDownpipeBottomConnectorAngle", Value = "0" },
            DrainPointEndpointClearance = new Param { Name = "DrainPointEndpointClearance", Value = "0.5" },
            HighPointAbsorption = new Param { Name = "HighPointAbsorption", Value = "0.5" },

            ShowDebugOptions = new Param { Name = "ShowDebugOptions", Value = "false" },
            EnableEditModeDebugSnapshot = new Param { Name = "EnableEditModeDebugSnapshot", Value = "false" },
            EnableTraceLog = new Param { Name = "EnableTraceLog", Value = "false" },
            EnableTelemetry = new Param { Name = "EnableTelemetry", Value = "false" },
            EnableLocalTelemetryLogging = new Param { Name = "EnableLocalTelemetryLogging", Value = "false" },
            RegeneratePerElement = new Param { Name = "RegeneratePerElement", Value = "false" },
            UseAlternativeSlopeProfile = new Param { Name = "UseAlternativeSlopeProfile", Value = "false" },
            ShowDownpipeProjectionDebug = new Param { Name = "ShowDownpipeProjectionDebug", Value = "false" },
            ShowDownpipeAutoWallProjectionDebug = new Param { Name = "ShowDownpipeAutoWallProjectionDebug", Value = "false" },
            WriteSchedulingData = new Param { Name = "WriteSchedulingData", Value = "false" },
            SchedulingRunIdParam = new Param { Name = "SchedulingRunIdParam", Value = "" },
            SchedulingStockIdParam = new Param { Name = "SchedulingStockIdParam", Value = "" },
            SchedulingGutterStockDemandParam = new Param { Name = "SchedulingGutterStockDemandParam", Value = "" },
            SchedulingDownpipeStockDemandParam = new Param { Name = "SchedulingDownpipeStockDemandParam", Value = "" },
            SchedulingFlashingStockDemandParam = new Param { Name = "SchedulingFlashingStockDemandParam", Value = "" },
        };

        /// <summary>
        /// Schema used by LoadParams and SaveParams. While it is null, both methods return without
        /// doing anything.
        /// </summary>
        public static Schema DataStorageToWrite = null;
        public static Params Params = new Params();
        public static Schema SchemaToWrite = null;

        /// <summary>
        /// 1 / 0.3048, used to turn metre settings into Revit's internal feet; 10 m becomes about
        /// 32.81 ft.
        /// </summary>
        private const double FeetPerMeter = 3.280839895013123;
        /// <summary>
        /// FeetPerMeter / 1000, used to turn millimetre settings into feet; 50 mm becomes about
        /// 0.164 ft.
        /// </summary>
        private const double FeetPerMillimeter = 0.0032808398950131233;
        /// <summary>
        /// Lower bound in metres, applied with Math.Max in DrainPointEndpointClearanceFeet. Stored
        /// values below it are raised to it.
        /// </summary>
        private const double MinimumDrainPointEndpointClearanceMeters = 0.5;
        private const double MinimumHighPointAbsorptionMeters = 0.5;
        /// <summary>
        /// Stored in DefaultFlashingFilterHeight to mean Custom with no number yet. It is compared
        /// case-insensitively and is never parsed as a number.
        /// </summary>
        internal const string FlashingFilterHeightCustomSentinel = "__CUSTOM__";

        /// <summary>
        /// Document that the current <see cref="Params"/> snapshot belongs to. Set by
        /// <see cref="LoadParamsForDocument"/> and by <see cref="DataStorageReadExistingOrCreate"/>,
        /// cleared by <see cref="DetachOwner"/>. Compared against the active document before
        /// loads or saves run so one document's settings never leak into another.
        /// </summary>
        public static Document OwnerDocument { get; private set; }

        /// <summary>
        /// Current UI document, or null when Revit does not have one available. DataStorage lookup is
        /// document-scoped and must never fall back to a stale document when the tab is gone.
        /// </summary>
        public static Document GetActiveDocumentOrNull()
        {
            // Any exception while reaching the active UI document is treated as "no document", so
            // callers get null instead of an exception.
            try
            {
                return Globals.App?.ActiveUIDocument?.Document;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Returns true when <paramref name="doc"/> is the document whose settings are currently
        /// loaded. Use this before any load or save path that touches the document's DataStorage.
        /// </summary>
        public static bool IsOwnedBy(Document doc)
        {
            // A missing document on either side means no ownership, so LoadParams and SaveParams
            // stop early.
            if (doc == null || OwnerDocument == null) return false;
            try
            {
                // Both objects must still be valid before Equals is called, and any exception from
                // a closed document counts as not owned.
                return OwnerDocument.IsValidObject
                    && doc.IsValidObject
                    && OwnerDocument.Equals((object)doc);
            }
            catch { return false; }
        }

        /// <summary>True when <see cref="OwnerDocument"/> still refers to a live, valid Revit document.</summary>
        public static bool OwnerDocumentIsAlive
        {
            get
            {
                // With no owner recorded this is false, and IsValidObject is never touched.
                if (OwnerDocument == null) return false;
                try { return OwnerDocument.IsValidObject; }
                catch { return false; }
            }
        }

        /// <summary>
        /// Releases <see cref="OwnerDocument"/> and resets <see cref="Params"/> to defaults, so a
        /// later save cannot persist the previous document's settings into another document.
        /// </summary>
        public static void DetachOwner()
        {
            // Ownership is cleared before Params is replaced, so IsOwnedBy fails from now on.
            OwnerDocument = null;
            var cleanParams = new Params();
            // Passing an empty Params as the read set makes CompareParameters copy the
            // DefaultParams value for each Param property left null in a fresh Params.
            CompareParameters(DefaultParams, new Params(), cleanParams);
            Params = cleanParams;
        }

        /// <summary>
        /// Reads a string config param from the in-memory <see cref="Params"/> cache with
        /// <see cref="DefaultParams"/> fallback. Tolerates a null <see cref="Params"/> object
        /// and a missing/empty cached value. Empty / whitespace strings always fall back so
        /// callers never receive a blank that would then fail downstream number parsing.
        /// </summary>
        private static string GetParamString(System.Func<Params, Param> selector, string fallback)
        {
            // Step one: the cached value is used only when it has non-whitespace text. A selector
            // that throws, or a missing Param, falls through to the defaults.
            try
            {
                var cp = Params != null ? selector(Params) : null;
                if (cp != null && !string.IsNullOrWhiteSpace(cp.Value))
                    return cp.Value;
            }
            catch { }
            // Step two: the DefaultParams value is returned whenever it is not null, even when it
            // is an empty string. For keys that DefaultParams initializes, the caller's fallback
            // is therefore reached only if the default Param is missing or the selector throws.
            try
            {
                var dp = selector(DefaultParams);
                if (dp != null && dp.Value != null)
                    return dp.Value;
            }
            catch { }
            return fallback;
        }

        private static int GetParamInt(System.Func<Params, Param> selector, int fallback)
        {
            // Passing null as the string fallback lets a wholly missing value reach this method's
            // own numeric fallback.
            string s = GetParamString(selector, null);
            int parsed;
            // Parsing uses the invariant culture. A value such as "1.5" or "abc" fails integer
            // parsing and yields the fallback, not the DefaultParams number.
            return !string.IsNullOrWhiteSpace(s)
                && int.TryParse(s, System.Globalization.NumberStyles.Integer,
                    System.Globalization.CultureInfo.InvariantCulture, out parsed)
                ? parsed
                : fallback;
        }

        private static double GetParamDouble(System.Func<Params, Param> selector, double fallback)
        {
            string s = GetParamString(selector, null);
            double parsed;
            // Float style with the invariant culture, so "2.5" parses the same under any Windows
            // locale and "2,5" falls back.
            return !string.IsNullOrWhiteSpace(s)
                && double.TryParse(s, System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out parsed)
                ? parsed
                : fallback;
        }

        public static string DefaultGutterSection
        {
            get { return GetParamString(p => p.DefaultGutterSection, "T100"); }
        }

        public static string DefaultDownpipeSection
        {
            get { return GetParamString(p => p.DefaultDownpipeSection, "N70"); }
        }

        public static string DefaultMaterialMark
        {
            // The raw mark is passed through the material library's normaliser before it is
            // returned, so callers get its result, not the stored text.
            get { return RunMaterialLibrary.NormalizeMaterialMarkOrDefault(GetParamString(p => p.DefaultMaterial, "GMA.01")); }
        }

        /// <summary>
        /// Reads the persisted "apply material by default" toggle. Falls back to true when the
        /// stored value cannot be parsed.
        /// </summary>
        public static bool ApplyMaterialByDefault
        {
            get
            {
                bool parsed;
                // The string fallback is reached only when DefaultParams lacks this key. The final
                // "true" applies when the stored text is not a valid boolean, for example "yes".
                string raw = GetParamString(p => p.ApplyMaterialByDefault, "true");
                return bool.TryParse(raw, out parsed) ? parsed : true;
            }
        }

        public static double DefaultHorizontalOffsetFeet
        {
            // Millimetres to feet. The default "50" gives 50 × 0.0032808 ≈ 0.164 ft, and an
            // unparseable value gives 0.
            get { return GetParamDouble(p => p.DefaultHorizontalOffset, 0.0) * FeetPerMillimeter; }
        }

        public static double DefaultVerticalOffsetFeet
        {
            get { return GetParamDouble(p => p.DefaultVerticalOffset, 0.0) * FeetPerMillimeter; }
        }

        public static double DefaultStartExtensionFeet
        {
            get { return GetParamDouble(p => p.DefaultStartExtension, 0.0) * FeetPerMillimeter; }
        }

        public static double DefaultEndExtensionFeet
        {
            get { return GetParamDouble(p => p.DefaultEndExtension, 0.0) * FeetPerMillimeter; }
        }

        public static double DefaultDrainSpacingFeet
        {
            // Metres to feet. The default "10" gives about 32.81 ft.
            get { return GetParamDouble(p => p.DefaultDrainSpacing, 10.0) * FeetPerMeter; }
        }

        /// <summary>Default minimum slope applied when a new drain point is created, in mm per
        /// metre, clamped to the range 0–100.</summary>
        public static double DefaultMinSlopeMmPerMeter
        {
            get
            {
                // The 5.0 fallback applies only when parsing fails. Otherwise the DefaultParams
                // value "1" is used when the cache is blank.
                double raw = GetParamDouble(p => p.DefaultMinSlope, 5.0);
                // Clamped to 0–100. For example, a stored 150 returns 100 and a stored -2 returns
                // 0.
                if (raw < 0.0) raw = 0.0;
                if (raw > 100.0) raw = 100.0;
                return raw;
            }
        }

        /// <summary>
        /// Persisted scheduling opt-in. False by default and when the stored value cannot be parsed.
        /// </summary>
        public static bool WriteSchedulingData
        {
            get
            {
                bool parsed;
                string raw = GetParamString(p => p.WriteSchedulingData, "false");
                // Both conditions must hold, so anything but a parseable "true" (case-insensitive)
                // yields false.
                return bool.TryParse(raw, out parsed) && parsed;
            }
        }

        /// <summary>
        /// Optional project parameter names used for scheduling data. Empty when not set.
        /// </summary>
        public static string SchedulingRunIdParam
        {
            // The ?? guards against GetParamString returning null when neither the cache nor the
            // defaults supply a value, so callers always get a string.
            get { return GetParamString(p => p.SchedulingRunIdParam, "") ?? ""; }
        }

        public static string SchedulingStockIdParam
        {
            get { return GetParamString(p => p.SchedulingStockIdParam, "") ?? ""; }
        }

        public static string SchedulingGutterStockDemandParam
        {
            get { return GetParamString(p => p.SchedulingGutterStockDemandParam, "") ?? ""; }
        }

        public static string SchedulingDownpipeStockDemandParam
        {
            get { return GetParamString(p => p.SchedulingDownpipeStockDemandParam, "") ?? ""; }
        }

        public static string SchedulingFlashingStockDemandParam
        {
            get { return GetParamString(p => p.SchedulingFlashingStockDemandParam, "") ?? ""; }
        }

        /// <summary>
        /// Default value for the per-run "Generate flashing" option. Falls back to true when the
        /// stored value cannot be parsed.
        /// </summary>
        public static bool DefaultGenerateFlashing
        {
            get
            {
                bool parsed;
                string raw = GetParamString(p => p.DefaultGenerateFlashing, "true");
                return bool.TryParse(raw, out parsed) ? parsed : true;
            }
        }

        /// <summary>
        /// Per-user default for the "Show brackets" checkbox in Edit Mode. Falls back to false
        /// when the stored value cannot be parsed.
        /// </summary>
        public static bool DefaultShowBrackets
        {
            get
            {
                bool parsed;
                // When the cache is blank, the DefaultParams value "true" is returned before this
                // "false" fallback is ever used.
                string raw = GetParamString(p => p.DefaultShowBrackets, "false");
                return bool.TryParse(raw, out parsed) ? parsed : false;
            }
        }

        /// <summary>
        /// Per-user default for the "Set all equal end distance" checkbox plus the
        /// bracket end distance value (mm, clamped to 10–600) that follows it.
        /// </summary>
        public static bool DefaultSetEqualEndDistanceForBrackets
        {
            get
            {
                bool parsed;
                string raw = GetParamString(p => p.DefaultSetEqualEndDistanceForBrackets, "true");
                return bool.TryParse(raw, out parsed) ? parsed : true;
            }
        }

        public static int DefaultBracketEndDistanceMm
        {
            get
            {
                // GetParamInt returns 100 on a missing or non-integer value, and the result is
                // then clamped to 10–600. For example, 5 becomes 10 and 900 becomes 600.
                int parsed = GetParamInt(p => p.DefaultBracketEndDistanceMm, 100);
                if (parsed < 10) return 10;
                if (parsed > 600) return 600;
                return parsed;
            }
        }

        /// <summary>
        /// Per-user default for the "Auto Generate Support Rods" checkbox. Default false.
        /// </summary>
        public static bool DefaultShowSupportRods
        {
            get
            {
                bool parsed;
                string raw = GetParamString(p => p.DefaultShowSupportRods, "false");
                return bool.TryParse(raw, out parsed) ? parsed : false;
            }
        }

        /// <summary>
        /// Per-user default for the "Ladder Supports" checkbox. Default false.
        /// </summary>
        public static bool DefaultShowLadderSupport
        {
            get
            {
                bool parsed;
                string raw = GetParamString(p => p.DefaultShowLadderSupport, "false");
                return bool.TryParse(raw, out parsed) ? parsed : false;
            }
        }

        public static string DefaultFlashingProductId
        {
            get
            {
                // The catalog default is resolved on every read, and "" is used when the catalog
                // has no default entry.
                var fallback = FlashingCatalog.Default?.ProductId ?? "";
                return GetParamString(p => p.DefaultFlashingProductId, fallback);
            }
        }

        public static string DefaultFlashingMaterialMark
        {
            get
            {
                var fallback = FlashingCatalog.Default?.ColorMark ?? "GMA.01";
                return GetParamString(p => p.DefaultFlashingMaterial, fallback);
            }
        }

        /// <summary>
        /// Filter thickness in mm to use for a flashing run. <c>null</c> = None (empty or
        /// unparseable stored value).
        /// </summary>
        public static double? DefaultFlashingFilterThicknessMm
        {
            get
            {
                string raw = GetParamString(p => p.DefaultFlashingFilterThickness, "");
                // Blank or unparseable text returns null, meaning no filter thickness.
                return ParseNullableDouble(raw);
            }
        }

        /// <summary>Filter type name. null/empty = None.</summary>
        public static string DefaultFlashingFilterType
        {
            get
            {
                string raw = GetParamString(p => p.DefaultFlashingFilterType, "");
                // Whitespace-only text is turned into null, so callers can test for None with a
                // single null check.
                return string.IsNullOrWhiteSpace(raw) ? null : raw;
            }
        }

        /// <summary>Filter top angle in degrees. null = None.</summary>
        public static double? DefaultFlashingFilterTopAngleDeg
        {
            get
            {
                string raw = GetParamString(p => p.DefaultFlashingFilterTopAngle, "");
                return ParseNullableDouble(raw);
            }
        }

        /// <summary>
        /// True when the stored filter height is the literal
        /// <see cref="FlashingFilterHeightCustomSentinel"/>, i.e. Custom mode without a numeric
        /// height yet.
        /// </summary>
        public static bool DefaultFlashingFilterHeightIsCustom
        {
            get
            {
                string raw = GetParamString(p => p.DefaultFlashingFilterHeight, "");
                // Only the sentinel text matches; numeric heights and blanks return false.
                return string.Equals(raw, FlashingFilterHeightCustomSentinel,
                    StringComparison.OrdinalIgnoreCase);
            }
        }

        /// <summary>
        /// Filter Height mm. null = None. When the persisted value is the Custom
        /// sentinel, this returns null too and callers should consult
        /// <see cref="DefaultFlashingFilterHeightIsCustom"/> to disambiguate.
        /// </summary>
        public static double? DefaultFlashingFilterHeightMm
        {
            get
            {
                string raw = GetParamString(p => p.DefaultFlashingFilterHeight, "");
                // The sentinel is checked before parsing, so Custom mode always reads as null
                // here, the same as None.
                if (string.Equals(raw, FlashingFilterHeightCustomSentinel, StringComparison.OrdinalIgnoreCase))
                    return null;
                return ParseNullableDouble(raw);
            }
        }

        /// <summary>Filter color tag. null/empty = None.</summary>
        public static string DefaultFlashingFilterColor
        {
            get
            {
                string raw = GetParamString(p => p.DefaultFlashingFilterColor, "");
                return string.IsNullOrWhiteSpace(raw) ? null : raw;
            }
        }

        /// <summary>Custom Height mm. null = not set.</summary>
        public static double? DefaultFlashingCustomHeightMm
        {
            get
            {
                string raw = GetParamString(p => p.DefaultFlashingCustomHeight, "");
                return ParseNullableDouble(raw);
            }
        }

        public static double DefaultFlashingHorizontalOffset
        {
            // The value is returned as stored, with no unit conversion, and blank or unparseable
            // text gives 0.0.
            get { return ParseNullableDouble(GetParamString(p => p.DefaultFlashingHorizontalOffset, "0")) ?? 0.0; }
        }

        public static double DefaultFlashingVerticalOffset
        {
            get { return ParseNullableDouble(GetParamString(p => p.DefaultFlashingVerticalOffset, "0")) ?? 0.0; }
        }

        /// <summary>
        /// Strict-empty parser for the nullable flashing params. Empty / unparseable strings
        /// both decode as null so the UI can distinguish "user has set nothing" from a real value.
        /// </summary>
        private static double? ParseNullableDouble(string s)
        {
            // Checked first, so empty text never reaches TryParse and maps straight to null.
            if (string.IsNullOrWhiteSpace(s)) return null;
            double parsed;
            // Invariant culture with Float style. For example, "12.5" gives 12.5 and "12,5" gives
            // null.
            return double.TryParse(s,
                NumberStyles.Float,
                CultureInfo.InvariantCulture,
                out parsed)
                ? (double?)parsed
                : null;
        }

        public static double DefaultDownpipeReachFeet
        {
            // Millimetres to feet. The default "1000" gives about 3.281 ft.
            get { return GetParamDouble(p => p.DefaultDownpipeReach, 1000.0) * FeetPerMillimeter; }
        }

        public static double DefaultDownpipeLengthFeet
        {
            get { return GetParamDouble(p => p.DefaultDownpipeLength, 3000.0) * FeetPerMillimeter; }
        }

        public static string DefaultDownpipeGooseneckLengthValue
        {
            // Returned as raw text for the caller to parse. With a blank cache this is the
            // DefaultParams "1000", not the "0" fallback.
            get { return GetParamString(p => p.DefaultDownpipeGooseneckLength, "0"); }
        }

        public static string DefaultDownpipeHeightValue
        {
            get { return GetParamString(p => p.DefaultDownpipeHeight, "0"); }
        }

        public static string DefaultDownpipeAngleValue
        {
            get { return GetParamString(p => p.DefaultDownpipeAngle, "0"); }
        }

        public static int DefaultDownpipeElbowAngleSelector
        {
            // Selector values are plain integers whose meaning is decided by the caller. A
            // non-integer stored value gives 1.
            get { return GetParamInt(p => p.DefaultDownpipeElbowAngleSelector, 1); }
        }

        public static string DefaultDownpipeTopSegmentHeightValue
        {
            get { return GetParamString(p => p.DefaultDownpipeTopSegmentHeight, "0"); }
        }

        public static string DefaultDownpipeGooseneckCustomHeightValue
        {
            get { return GetParamString(p => p.DefaultDownpipeGooseneckCustomHeight, "300"); }
        }

        public static int DefaultDownpipeTopConnectorSelector
        {
            get { return GetParamInt(p => p.DefaultDownpipeTopConnectorSelector, 0); }
        }

        public static int DefaultDownpipeConnector2Selector
        {
            get { return GetParamInt(p => p.DefaultDownpipeConnector2Selector, 0); }
        }

        public static string DefaultDownpipeConnector2HeightValue
        {
            get { return GetParamString(p => p.DefaultDownpipeConnector2Height, "0"); }
        }

        public static string DefaultDownpipeConnector2AngleValue
        {
            get { return GetParamString(p => p.DefaultDownpipeConnector2Angle, "0"); }
        }

        public static int DefaultDownpipeConnector1Selector
        {
            get { return GetParamInt(p => p.DefaultDownpipeConnector1Selector, 0); }
        }

        public static string DefaultDownpipeConnector1HeightValue
        {
            get { return GetParamString(p => p.DefaultDownpipeConnector1Height, "0"); }
        }

        public static string DefaultDownpipeConnector1AngleValue
        {
            get { return GetParamString(p => p.DefaultDownpipeConnector1Angle, "0"); }
        }

        public static int DefaultDownpipeBranch1AngleSelector
        {
            get { return GetParamInt(p => p.DefaultDownpipeBranch1AngleSelector, 1); }
        }

        public static string DefaultDownpipeBranch1CustomAngleValue
        {
            get { return GetParamString(p => p.DefaultDownpipeBranch1CustomAngle, "60"); }
        }

        public static int DefaultDownpipeBranch2AngleSelector
        {
            get { return GetParamInt(p => p.DefaultDownpipeBranch2AngleSelector, 1); }
        }

        public static string DefaultDownpipeBranch2CustomAngleValue
        {
            get { return GetParamString(p => p.DefaultDownpipeBranch2CustomAngle, "60"); }
        }

        public static int DefaultDownpipeBottomConnectorSelector
        {
            get { return GetParamInt(p => p.DefaultDownpipeBottomConnectorSelector, 1); }
        }

        public static int DefaultDownpipeAdapterProfileSelector
        {
            get { return GetParamInt(p => p.DefaultDownpipeAdapterProfileSelector, 1); }
        }

        public static string DefaultDownpipeBottomConnectorAngleValue
        {
            get { return GetParamString(p => p.DefaultDownpipeBottomConnectorAngle, "0"); }
        }

        public static double DrainPointEndpointClearanceFeet
        {
            // The larger of the stored metres and the 0.5 m minimum, converted to feet. A stored
            // 0.2 gives 0.5 m ≈ 1.640 ft, and 2 gives about 6.562 ft.
            get { return System.Math.Max(MinimumDrainPointEndpointClearanceMeters,
                GetParamDouble(p => p.DrainPointEndpointClearance, MinimumDrainPointEndpointClearanceMeters)) * FeetPerMeter; }
        }

        public static double HighPointAbsorptionFeet
        {
            // Same floor as the drain clearance: values below 0.5 m are raised to 0.5 m before the
            // conversion to feet.
            get { return System.Math.Max(MinimumHighPointAbsorptionMeters,
                GetParamDouble(p => p.HighPointAbsorption, MinimumHighPointAbsorptionMeters)) * FeetPerMeter; }
        }

        public static bool ShowDebugOptions
        {
            get
            {
                bool parsed;
                // Only a parseable "true" enables the option; any other text reads as off.
                return bool.TryParse(GetParamString(p => p.ShowDebugOptions, "false"), out parsed) ? parsed : false;
            }
        }

        public static bool EnableEditModeDebugSnapshot
        {
            get
            {
                bool parsed;
                return bool.TryParse(GetParamString(p => p.EnableEditModeDebugSnapshot, "false"), out parsed) ? parsed : false;
            }
        }

        public static bool EnableTraceLog
        {
            get
            {
                bool parsed;
                return bool.TryParse(GetParamString(p => p.EnableTraceLog, "false"), out parsed) ? parsed : false;
            }
        }

        public static bool EnableTelemetry
        {
            get
            {
                bool parsed;
                return bool.TryParse(GetParamString(p => p.EnableTelemetry, "false"), out parsed) ? parsed : false;
            }
        }

        public static bool EnableLocalTelemetryLogging
        {
            get
            {
                bool parsed;
                return bool.TryParse(GetParamString(p => p.EnableLocalTelemetryLogging, "false"), out parsed) ? parsed : false;
            }
        }

        /// <summary>
        /// Enables per-element regeneration diagnostics. Off by default.
        /// </summary>
        public static bool RegeneratePerElement
        {
            // Same rule as the other debug toggles: only a parseable "true" enables it.
            get { bool b; return bool.TryParse(GetParamString(p => p.RegeneratePerElement, "false"), out b) ? b : false; }
        }

        /// <summary>
        /// Selects the alternative slope profile. Off by default.
        /// </summary>
        public static bool UseAlternativeSlopeProfile
        {
            get
            {
                bool parsed;
                return bool.TryParse(GetParamString(p => p.UseAlternativeSlopeProfile, "false"), out parsed) ? parsed : false;
            }
        }

        /// <summary>
        /// Enables downpipe projection debug output. Off by default.
        /// </summary>
        public static bool ShowDownpipeProjectionDebug
        {
            get
            {
                bool parsed;
                return bool.TryParse(GetParamString(p => p.ShowDownpipeProjectionDebug, "false"), out parsed) ? parsed : false;
            }
        }

        /// <summary>
        /// Enables downpipe auto wall projection debug output. Off by default.
        /// </summary>
        public static bool ShowDownpipeAutoWallProjectionDebug
        {
            get
            {
                bool parsed;
                return bool.TryParse(GetParamString(p => p.ShowDownpipeAutoWallProjectionDebug, "false"), out parsed) ? parsed : false;
            }
        }
        #endregion

        #region Public Methods

        public static Schema GetDataStorageSchemaByGuidAndDataStorageElement(Guid guid, DataStorage dataStorageElement)
        {
            // Returns the first registered schema with this GUID, and only when a DataStorage
            // element is supplied. A null element always yields null, even when the schema exists.
            Schema schema = null;
            var list = Schema.ListSchemas();
            if (list != null && list.Count > 0)
            {
                foreach (var s in list)
                {
                    if (s.GUID == guid && dataStorageElement != null)
                    {
                        schema = s;
                        break;
                    }
                }
            }

            return schema;
        }
        public static DataStorage GetDataStorageElementByName(string name)
        {
            // This overload works on Globals.Docu, which may differ from the active document that
            // IsOwnedBy checks.
            return GetDataStorageElementByName((Document)Globals.Docu, name);
        }

        public static DataStorage GetDataStorageElementByName(Document doc, string name)
        {
            // A null or closed document returns null, so callers can treat the result as "not
            // found".
            if (doc == null || !doc.IsValidObject) return null;
            DataStorage schemaStorageElement = null;
            List<DataStorage> list = new List<DataStorage>();
            // Every DataStorage element in the document is collected, whatever schema it carries.
            List<Element> elements = new FilteredElementCollector(doc)
                                                  .OfClass(typeof(DataStorage)).ToList();
            if (elements?.Count > 0)
            {
                foreach (var elem in elements)
                {
                    DataStorage ds = elem as DataStorage;
                    if (ds != null) list.Add(ds);
                }
            }
            if (list.Count > 0)
            {
                // Exact, case-sensitive name match. If several elements share the name, the first
                // one in collector order is returned.
                schemaStorageElement = list.FirstOrDefault(x => x.Name == name);
            }
            return schemaStorageElement;
        }

        public static Schema CreateNewSchema(Guid guid, string schemaName, string vendor, string schemaContent, string fieldName)
        {
            // The callers shown here call this only after Schema.Lookup has found nothing for the
            // GUID.
            var schemaList = Schema.ListSchemas();

            var schemaBuilder = new SchemaBuilder(guid);
            // Public read and write access let any add-in read or write the entity.
            schemaBuilder.SetReadAccessLevel(AccessLevel.Public);
            schemaBuilder.SetWriteAccessLevel(AccessLevel.Public);
            schemaBuilder.SetVendorId(vendor);
            schemaBuilder.SetSchemaName(schemaName);

            // The schema has a single string field, which holds the whole serialized Params
            // object. The content text is set as the field's documentation.
            var field = schemaBuilder.AddSimpleField(fieldName, typeof(string)).SetDocumentation(schemaContent);
            return schemaBuilder.Finish();
        }

        public static Params DataStorageReadExistingOrCreate(Guid guid, string schemaName, string vendor)
        {
            // Every step here works on Globals.Docu, which then becomes the owner document.
            var doc = Globals.Docu;
            Params readP = new Params();
            Schema schema = Schema.Lookup(guid);
            // A missing or invalid schema is rebuilt under the current field name, whatever
            // schemaName and vendor the caller passes.
            if (schema == null || !schema.IsValidObject)
                schema = CreateNewSchema(guid, schemaName, vendor, Globals.AppName + " - Configuration JSON stored in DataStorage entity field.", DataStorageFieldName);



            // The element is found by schemaName, so the element name and the schema name must
            // match for later lookups.
            DataStorage ds = GetDataStorageElementByName(schemaName);
            if (ds == null)
            {
                // The element is created in its own transaction, so it already exists when the
                // JSON write below runs.
                Transaction acreateNewDStorage = new Transaction(doc, "Creating DataStorage");
                acreateNewDStorage.Start();
                ds = DataStorage.Create(doc);
                ds.Name = schemaName;
                acreateNewDStorage.Commit();
            }

            Params existingP = new Params();
            // Read order: the current entry first, then the legacy entry only if the current one
            // fails. If both fail, existingP is an empty Params and every value comes from the
            // defaults.
            if (!TryReadParamsFromStore(doc, guid, schemaName, DataStorageFieldName, out existingP))
            {
                // Fall back to the settings saved under the legacy storage entity.
                TryReadParamsFromStore(doc, DataStorageGuid_OldDev, DataStorageName_OldDev, DataStorageFieldName_OldDev, out existingP);
            }
            // Builds readP from the stored Param objects, with defaults filling the gaps. readP is
            // returned and assigned to Params only by the caller.
            CompareParameters(DefaultParams, existingP, readP);
            // Write the merged Params back into the current schema/DataStorage field.
            try
            {
                // The merged set is written back, so a document read through the legacy entry gets
                // a current entry, and new keys gain their default values.
                string json = JsonConvert.SerializeObject(readP, Formatting.Indented);
                // Revit will not start a Transaction while the document is already modifiable, so
                // the existing transaction is reused in that case. A null in a using statement is
                // allowed and is simply not disposed.
                using (Transaction writeBack = doc.IsModifiable ? null : new Transaction(doc, "Writing DataStorage"))
                {
                    writeBack?.Start();
                    // An entity with no schema is replaced by a fresh one before the field is set.
                    Entity entity = ds.GetEntity(schema);
                    if (entity == null || entity.Schema == null)
                        entity = new Entity(schema);
                    entity.Set(DataStorageFieldName, json);
                    ds.SetEntity(entity);
                    writeBack?.Commit();
                }
            }
            catch { }
            // These are set even when the write-back failed, because the catch above swallows all
            // errors. The read values are still returned and the document becomes the owner.
            DataStorageToWrite = schema;
            OwnerDocument = doc;
            return readP;
        }

        /// <summary>
        /// Reads the given document's stored settings (falling back to the legacy entity and to
        /// defaults) into Params and DataStorageToWrite, and makes the document the owner.
        /// Ensures the schema exists; does not create a DataStorage element.
        /// </summary>
        public static void LoadParamsForDocument(Document doc)
        {
            // No document means there are no settings to own. DetachOwner resets Params to
            // defaults, so a later SaveParams refuses to write.
            if (doc == null || !doc.IsValidObject)
            {
                // No valid document — clear ownership so later saves are refused.
                DetachOwner();
                return;
            }

            // The schema is registered if needed, but no DataStorage element and no entity are
            // written, so loading never modifies the document.
            Schema schema = Schema.Lookup(DataStorageGuid);
            if (schema == null || !schema.IsValidObject)
                schema = CreateNewSchema(DataStorageGuid, DataStorageName, DataStorageVendor, Globals.AppName + " - Configuration JSON stored in DataStorage entity field.", DataStorageFieldName);

            Params existingP = new Params();
            // Same order as in DataStorageReadExistingOrCreate: current entry, then legacy, then
            // defaults only.
            if (!TryReadParamsFromStore(doc, DataStorageGuid, DataStorageName, DataStorageFieldName, out existingP))
            {
                // Fall back to the settings saved under the legacy storage entity.
                TryReadParamsFromStore(doc, DataStorageGuid_OldDev, DataStorageName_OldDev, DataStorageFieldName_OldDev, out existingP);
            }

            Params readP = new Params();
            CompareParameters(DefaultParams, existingP, readP);

            // Schema, Params and owner are assigned together at the end, so a failure before this
            // point leaves the previous document's state untouched.
            DataStorageToWrite = schema;
            Params = readP;
            OwnerDocument = doc;
        }

        public static void CompareParameters(Params defaultParameters, Params readParameters, Params parameters)
        {
            // Reflection walks every public property of Params, so a new Param property is merged
            // without any change to this method.
            foreach (PropertyInfo prop in typeof(Params).GetProperties())
            {
                object value = prop.GetValue(readParameters);
                object dt = prop.GetValue(defaultParameters);
                // A read Param wins whenever it exists, even when its Value is empty. Blank values
                // are left for GetParamString to fall back on at read time.
                Param p = value as Param;
                if (p != null)
                {
                    // New Param instances are created, so the result shares no objects with the
                    // read set or with DefaultParams.
                    var param = new Param() { Name = p.Name, Value = p.Value };
                    prop.SetValue(parameters, param);
                }
                else
                {
                    Param p2 = dt as Param;
                    if (p2 != null)
                    {
                        var param = new Param() { Name = p2.Name, Value = p2.Value };
                        prop.SetValue(parameters, param);
                    }
                    else
                        prop.SetValue(parameters, value ?? dt);
                }
            }
        }

        public static void SetDataStorageStringFieldValue(Schema schema, string fieldValue)
        {
            // The element is located through the Globals.Docu overload, by matching the schema's
            // name.
            DataStorage dStorage = GetDataStorageElementByName(schema.SchemaName);
            if (dStorage == null)
            {
                // Creating an element and setting an entity modify the document, and this method
                // starts no Transaction, so callers must already have one open.
                dStorage = DataStorage.Create(Globals.Docu);
                dStorage.Name = GarvetiaConfig.DataStorageName;
            }

            Entity newEntity = dStorage.GetEntity(schema);
            // An entity with no schema means the element does not yet carry this schema, so a new
            // entity is built.
            if (newEntity.Schema == null)
                newEntity = new Entity(schema);

            Field stringFiled = GetFieldFromSchemaByName(schema, DataStorageFieldName);
            // The value is set only when it is non-null and the schema really has the field.
            // Otherwise the entity is stored without it.
            if (fieldValue != null && stringFiled != null)
                newEntity.Set(DataStorageFieldName, fieldValue);

            dStorage.SetEntity(newEntity);
        }

        public static string GetDataStorageFieldValue(Schema schema, string fieldName)
        {
            string fieldValue = null;
            // Each missing piece ends the search with null: the schema, the element, a
            // string-typed field, or an entity for the schema.
            if (schema != null)
            {
                if (schema.IsValidObject)
                {
                    DataStorage dStorage = GetDataStorageElementByName(schema.SchemaName);
                    if (dStorage != null)
                    {
                        Field stringFiled = GetFieldFromSchemaByName(schema, fieldName);
                        if (stringFiled != null && stringFiled.ValueType == typeof(string))
                        {
                            Entity entity = dStorage.GetEntity(schema);
                            if (entity != null && entity.Schema != null)
                            {
                                // The typed Get must match the field's string value type, which
                                // the check above ensures.
                                string fv_ = entity.Get<string>(fieldName);
                                if (fv_ != null)
                                    fieldValue = fv_;
                            }
                        }
                    }
                }
            }

            return fieldValue;
        }

        /// <summary>
        /// Reads the named DataStorage entity + JSON field. Returns false without throwing
        /// when the schema or storage element doesn't exist yet, or the field is empty.
        /// Used by both the current-GUID path and the legacy-GUID fallback.
        /// </summary>
        private static bool TryReadParamsFromStore(Document doc, Guid schemaGuid, string dataStorageName, string fieldName, out Params readParams)
        {
            // Defaulted first, so the out value is a usable Params on every false return.
            readParams = new Params();
            if (doc == null || !doc.IsValidObject) return false;
            try
            {
                Schema schema = Schema.Lookup(schemaGuid);
                // Each missing link returns false instead of throwing. The caller treats false as
                // "try the legacy entry" or "use defaults".
                if (schema == null || !schema.IsValidObject) return false;
                DataStorage dStorage = GetDataStorageElementByName(doc, dataStorageName);
                if (dStorage == null || !dStorage.IsValidObject) return false;
                Entity entity = dStorage.GetEntity(schema);
                if (entity == null || entity.Schema == null) return false;
                Field stringField = GetFieldFromSchemaByName(schema, fieldName);
                // Only a string-typed field is read, because the stored value is a JSON string.
                if (stringField == null || stringField.ValueType != typeof(string)) return false;
                string json = entity.Get<string>(fieldName);
                // A blank JSON string counts as no stored data, so the caller's fallback is tried.
                if (string.IsNullOrWhiteSpace(json)) return false;
                // A JSON literal null deserializes to null and becomes an empty Params. It still
                // returns true, so the legacy fallback is skipped.
                readParams = JsonConvert.DeserializeObject<Params>(json) ?? new Params();
                return true;
            }
            catch
            {
                // Malformed JSON or a Revit exception is reported as "not found", with an empty
                // Params.
                readParams = new Params();
                return false;
            }
        }

        public static Field GetFieldFromSchemaByName(Schema schema, string fieldName)
        {
            Field fd = null;
            // Linear, case-sensitive search over the schema's fields, returning the first field
            // whose name matches, or null.
            var list = schema.ListFields();
            if (list != null && list.Count > 0)
            {
                foreach (var l in list)
                {
                    if (l.FieldName == fieldName)
                    {
                        fd = l;
                        break;
                    }
                }
            }

            return fd;
        }

        public static void LoadParams()
        {
            // Nothing is read until a load path has set the schema.
            if (DataStorageToWrite == null) return;
            // Never inject another document's DataStorage params into the active document.
            if (!IsOwnedBy(GetActiveDocumentOrNull())) return;
            try
            {
                // The JSON is read through the Globals.Docu lookup, after the ownership check
                // against the active document.
                string json = GetDataStorageFieldValue(DataStorageToWrite, DataStorageFieldName);
                // A blank or missing field leaves the current Params untouched, as does any
                // exception from deserialization.
                if (!string.IsNullOrWhiteSpace(json))
                {
                    var readP = JsonConvert.DeserializeObject<Params>(json) ?? new Params();
                    Params compareParams = new Params();
                    // The re-read values are merged over the defaults, the same way the load paths
                    // do it, so missing keys get defaults.
                    CompareParameters(DefaultParams, readP, compareParams);
                    Params = compareParams;
                }
            }
            catch { }
        }

        public static void SaveParams()
        {
            // Saving is refused until a load path has run and recorded the schema.
            if (DataStorageToWrite == null) return;
            // Never write another document's state into the active document.
            if (!IsOwnedBy(GetActiveDocumentOrNull())) return;
            // The full Params object is serialized, defaults included, so the stored JSON holds
            // every key.
            var json = JsonConvert.SerializeObject(Params, Formatting.Indented);
            // This goes through SetDataStorageStringFieldValue, which starts no transaction, so
            // SaveParams must run inside an open one.
            SetDataStorageStringFieldValue(DataStorageToWrite, json);
            try
            {
                // The same JSON is also written to a fixed debug file. Any I/O failure there is
                // ignored and has no effect on the copy stored in the document.
                var path = Path.Combine(@"W:\MUNKA\GARVETIA\_config\", "GarvetiaConfig_Debug.json");
                File.WriteAllText(path, json);
            }
            catch
            {
            }
        }
        #endregion
    }
}
