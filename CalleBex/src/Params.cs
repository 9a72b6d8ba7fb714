/*
 * Defines the shape of the stored settings: Params is a flat set of named Param slots,
 * SchemaParams holds a single ScopeId slot, and Param pairs a name with a string value. Because
 * Value is a string, every setting is held as text and must be converted wherever it is read,
 * whether it is a flag, a size or one of the JSON lists kept by GutterDataStore.
 */
namespace CalleBex
{
    /// <summary>
    /// Every slot starts null and stays null until some code assigns a Param to it. Reads must
    /// therefore guard with ?. as the GutterDataStore getters do. Its setters create the Param on
    /// first write, with Name set to the property's own name, as in new Param { Name =
    /// "DrainPointsJson" }.
    /// </summary>
    public class Params
    {
        /// <summary>
        /// The explicit null initializers give the same result as the default for a reference-type
        /// property; they create no Param objects.
        /// </summary>
        public Param DefaultFolderName { get; set; } = null;
        /// <summary>
        /// Holds the GutterEdge list as one line of JSON written by SetEdges; a null, empty or
        /// whitespace Value reads back as an empty list.
        /// </summary>
        public Param GutterEdgesJson { get; set; } = null;
        public Param DrainPointsJson { get; set; } = null;
        public Param GutterRunsJson { get; set; } = null;
        /// <summary>
        /// Downpipe list as JSON. Reading it through GetDownpipes also stamps ids from
        /// ComponentLinksJson onto each entry, and ExtractOrphanedRevitIds can rewrite it with only
        /// the downpipes whose parent drain point survives.
        /// </summary>
        public Param DownpipesJson { get; set; } = null;
        /// <summary>
        /// Map from component id string to integer id, stored as a JSON object; both apply methods
        /// and ExtractOrphanedRevitIds read it afresh from here rather than from the cached
        /// dictionary.
        /// </summary>
        public Param ComponentLinksJson { get; set; } = null;
        /// <summary>
        /// None of the slots from here on is read or written by GutterDataStore; each holds only
        /// text in Value, so its meaning and format are set by whichever code assigns it.
        /// </summary>
        public Param LineThickness { get; set; } = null;
        public Param CrossSize { get; set; } = null;
        public Param PointerSize { get; set; } = null;
        public Param CrossThickness { get; set; } = null;
        public Param ShowHighPoints { get; set; } = null;
        public Param ShowOffsetCurve { get; set; } = null;
        public Param ShowOffsetNormals { get; set; } = null;
        public Param ShowSlopeProfile { get; set; } = null;
        public Param ShowFlashingChain { get; set; } = null;
        public Param OffsetCurveThickness { get; set; } = null;
        public Param SlopeProfileThickness { get; set; } = null;
        public Param RunLabelSize { get; set; } = null;
        public Param AutoRepairOnGeometryChange { get; set; } = null;
        public Param AutoRepairRunOnDrift { get; set; } = null;
        public Param AutoAlignDownpipes { get; set; } = null;
        public Param SyncSelectionWithRevit { get; set; } = null;
        public Param AutoZoomToSelectedRun { get; set; } = null;
        public Param EditModeWindowWidth { get; set; } = null;
        public Param EditModeWindowHeight { get; set; } = null;
        public Param EditModeWorkPanelExpanded { get; set; } = null;
        public Param EditModeDebugPanelExpanded { get; set; } = null;
        public Param EditModeMainColumnWidth { get; set; } = null;
        public Param EditModeWorkPanelHeight { get; set; } = null;
        public Param EditModeDebugPanelWidth { get; set; } = null;
        public Param EditModeVisualizationPanelExpanded { get; set; } = null;
        public Param EditModeVisualizationPanelWidth { get; set; } = null;
        public Param EditModeRunInfoHeight { get; set; } = null;
        public Param EditModeAdvancedColumnWidth { get; set; } = null;
        public Param DefaultGutterSection { get; set; } = null;
        public Param DefaultDownpipeSection { get; set; } = null;
        public Param DefaultMaterial { get; set; } = null;
        public Param ApplyMaterialByDefault { get; set; } = null;
        public Param DefaultHorizontalOffset { get; set; } = null;
        public Param DefaultVerticalOffset { get; set; } = null;
        public Param DefaultStartExtension { get; set; } = null;
        public Param DefaultEndExtension { get; set; } = null;
        public Param DefaultDrainSpacing { get; set; } = null;
        public Param DefaultMinSlope { get; set; } = null;
        public Param DefaultGenerateFlashing { get; set; } = null;
        public Param DefaultShowBrackets { get; set; } = null;
        public Param DefaultSetEqualEndDistanceForBrackets { get; set; } = null;
        public Param DefaultBracketEndDistanceMm { get; set; } = null;
        public Param DefaultShowSupportRods { get; set; } = null;
        public Param DefaultShowLadderSupport { get; set; } = null;
        public Param DefaultFlashingProductId { get; set; } = null;
        public Param DefaultFlashingMaterial { get; set; } = null;
        public Param DefaultFlashingFilterThickness { get; set; } = null;
        public Param DefaultFlashingFilterType { get; set; } = null;
        public Param DefaultFlashingFilterTopAngle { get; set; } = null;
        public Param DefaultFlashingFilterHeight { get; set; } = null;
        public Param DefaultFlashingFilterColor { get; set; } = null;
        public Param DefaultFlashingCustomHeight { get; set; } = null;
        public Param DefaultFlashingHorizontalOffset { get; set; } = null;
        public Param DefaultFlashingVerticalOffset { get; set; } = null;
        public Param DefaultDownpipeReach { get; set; } = null;
        public Param DefaultDownpipeLength { get; set; } = null;
        public Param DefaultDownpipeGooseneckLength { get; set; } = null;
        public Param DefaultDownpipeHeight { get; set; } = null;
        public Param DefaultDownpipeAngle { get; set; } = null;
        public Param DefaultDownpipeElbowAngleSelector { get; set; } = null;
        public Param DefaultDownpipeTopSegmentHeight { get; set; } = null;
        public Param DefaultDownpipeGooseneckCustomHeight { get; set; } = null;
        public Param DefaultDownpipeTopConnectorSelector { get; set; } = null;
        public Param DefaultDownpipeConnector2Selector { get; set; } = null;
        public Param DefaultDownpipeConnector2Height { get; set; } = null;
        public Param DefaultDownpipeConnector2Angle { get; set; } = null;
        public Param DefaultDownpipeConnector1Selector { get; set; } = null;
        public Param DefaultDownpipeConnector1Height { get; set; } = null;
        public Param DefaultDownpipeConnector1Angle { get; set; } = null;
        public Param DefaultDownpipeBranch1AngleSelector { get; set; } = null;
        public Param DefaultDownpipeBranch1CustomAngle { get; set; } = null;
        public Param DefaultDownpipeBranch2AngleSelector { get; set; } = null;
        public Param DefaultDownpipeBranch2CustomAngle { get; set; } = null;
        public Param DefaultDownpipeBottomConnectorSelector { get; set; } = null;
        public Param DefaultDownpipeAdapterProfileSelector { get; set; } = null;
        public Param DefaultDownpipeBottomConnectorAngle { get; set; } = null;
        public Param DrainPointEndpointClearance { get; set; } = null;
        public Param HighPointAbsorption { get; set; } = null;
        public Param ShowDebugOptions { get; set; } = null;
        public Param EnableEditModeDebugSnapshot { get; set; } = null;
        public Param EnableTraceLog { get; set; } = null;
        public Param EnableTelemetry { get; set; } = null;
        public Param EnableLocalTelemetryLogging { get; set; } = null;
        public Param RegeneratePerElement { get; set; } = null;
        public Param UseAlternativeSlopeProfile { get; set; } = null;
        public Param ShowDownpipeProjectionDebug { get; set; } = null;
        public Param ShowDownpipeAutoWallProjectionDebug { get; set; } = null;
        public Param WriteSchedulingData { get; set; } = null;
        public Param SchedulingRunIdParam { get; set; } = null;
        public Param SchedulingStockIdParam { get; set; } = null;
        public Param SchedulingGutterStockDemandParam { get; set; } = null;
        public Param SchedulingDownpipeStockDemandParam { get; set; } = null;
        public Param SchedulingFlashingStockDemandParam { get; set; } = null;
    }

    /// <summary>
    /// Kept apart from Params, with one slot of its own that starts null in the same way.
    /// </summary>
    public class SchemaParams
    {
        public Param ScopeId { get; set;} = null;
    }
    /// <summary>
    /// A Name and Value pair of strings with no validation; both default to null.
    /// </summary>
    public class Param
    {
        /// <summary>
        /// A Param built without an initializer keeps Name null, whereas GutterDataStore always
        /// sets it to the matching Params property name when it creates one.
        /// </summary>
        public string Name { get; set; } = null;
        /// <summary>
        /// GutterDataStore treats a null, empty or whitespace Value the same way, as no stored
        /// data.
        /// </summary>
        public string Value { get; set; } = null;

        /// <summary>
        /// Returns Value unchanged, so string interpolation or concatenation of a Param yields its
        /// raw text, and a Param with a null Value formats as an empty string.
        /// </summary>
        public override string ToString()
        {
            return Value;
        }
    }
}
