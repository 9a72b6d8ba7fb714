/*
 * Holds parameter names as string constants, grouped by the kind of element they apply to, so code
 * that reads or writes these parameters uses one shared spelling. The class is static and has no
 * fields with state and no methods. Some constants in different groups share the same text, so
 * they name the same parameter string.
 */
namespace CalleBex;

/// <summary>
/// Parameter name constants organized by element type.
/// These correspond to the shared parameters loaded by the add-in.
/// </summary>
public static class ParamNames
{
    // ── Flashing ────────────────────────────────────────────────────────
    public const string FlashingGutterAngle = "Angle_Gutter";
    /// <summary>
    /// C# copies const values into every assembly that uses them when it compiles, so a changed
    /// value takes effect there only after those assemblies are rebuilt.
    /// </summary>
    public const string FlashingRoofAngle = "Angle_Roof";
    public const string FlashingProductAngle = "Angle_Product";
    /// <summary>
    /// Same text as DownpipeHeightSimple in the Downpipe-Simple group.
    /// </summary>
    public const string FlashingHeight = "Height";
    /// <summary>
    /// Same text as MaterialSelector in the Production group, so both constants produce the
    /// identical string.
    /// </summary>
    public const string FlashingMaterialSelector = "Material selector";

    // ── Gutter-Corner ───────────────────────────────────────────────────
    public const string GutterCornerAngleInput = "Angle_Input";
    /// <summary>
    /// Same text as DownpipeAngle, so code that has only the string cannot tell which of the two
    /// constants supplied it.
    /// </summary>
    public const string GutterCornerAngle = "Angle";

    // ── Gutter-Segment ──────────────────────────────────────────────────
    public const string SegmentStartCutback = "Start cutback";
    /// <summary>
    /// Capitalization is not uniform in this group ("Start cutback" but "Start Bracket"), so each
    /// value must be kept exactly as written, case and spaces included.
    /// </summary>
    public const string SegmentEndCutback = "End cutback";
    public const string SegmentStartBracket = "Start Bracket";
    public const string SegmentBracketDistance = "Bracket Distance";
    public const string SegmentNumberOfBrackets = "Number of brackets";
    /// <summary>
    /// Same text as DownpipeLength in the Downpipe-Simple group.
    /// </summary>
    public const string SegmentLength = "Length";
    public const string SegmentSlopeAngle = "Slope angle";
    public const string SegmentSlopePercent = "Slope percentage";
    public const string SegmentSupportRodRoofAngle = "Support rod_Angle_Roof";

    // ── EndCap ──────────────────────────────────────────────────────────
    public const string GutterEndcapLeft = "Left";

    // ── Gutter-Stopend ──────────────────────────────────────────────────
    public const string Brackets = "Brackets";
    public const string SupportRods = "Support rods";
    public const string GutterBracketSpacer = "Bracket spacer";
    public const string LadderSupport = "Ladder support";

    // ── Downpipe-Connector ──────────────────────────────────────────────
    // Selectors
    public const string DownpipeConnector1Selector = "Connector_1_Selector";
    public const string DownpipeConnector2Selector = "Connector_2_Selector";
    public const string DownpipeConnectorBottomSelector = "Connector_Bottom_Selector";
    public const string DownpipeConnectorTopSelector = "Connector_Top_Selector";

    // Dimensions
    public const string DownpipeConnector1Height = "Connector_1_Height";
    public const string DownpipeConnector1Angle = "Connector_1_Angle";
    public const string DownpipeConnector2Height = "Connector_2_Height";
    public const string DownpipeConnector2Angle = "Connector_2_Angle";

    // Branch types
    public const string DownpipeBranch1AngleSelector = "Angle selector_Branch_1";
    /// <summary>
    /// The branch number is placed differently in the selector and custom-angle names ("_Branch_1"
    /// against "Branch1"), so these strings cannot be built from one pattern.
    /// </summary>
    public const string DownpipeBranch1CustomAngle = "Angle_Custom_Branch1";
    public const string DownpipeBranch2AngleSelector = "Angle selector_Branch_2";
    public const string DownpipeBranch2CustomAngle = "Angle_Custom_Branch2";

    // Special types
    public const string DownpipeConnectorBottomAngle = "Connector_Bottom_Angle";
    public const string DownpipeAdapterProfileSelector = "Profile selector_Adapter";
    /// <summary>
    /// Same text as GutterCornerAngle in the Gutter-Corner group.
    /// </summary>
    public const string DownpipeAngle = "Angle";
    public const string DownpipeBracketsAngle = "Brackets_Angle";
    public const string DownpipeElbowAngleSelector = "Angle selector_Elbow";

    // Top segment
    public const string DownpipeTopSegmentHeight = "Height_Top segment";
    public const string DownpipeGooseneckCustomHeight = "Gooseneck_Custom_Height";

    // ── Downpipe-Simple ─────────────────────────────────────────────────
    public const string DownpipeHeight = "H";
    public const string DownpipeDepth = "X";
    public const string DownpipeLength = "Length";
    public const string DownpipeGooseneckLength = "Gooseneck_Length";
    /// <summary>
    /// Same text as FlashingHeight, while DownpipeHeight in this group is a different string.
    /// </summary>
    public const string DownpipeHeightSimple = "Height";
    public const string DownpipeBracketSpacer = "Bracket_Spacer";

    // ── Production ──────────────────────────────────────────────────────
    public const string DownpipeCutLength = "Cut Length";
    public const string Material = "Material";
    /// <summary>
    /// Distinct from Material, so the two are separate parameter names.
    /// </summary>
    public const string MaterialCoarse = "Material_Coarse";
    public const string MaterialSelector = "Material selector";
    public const string Mark = "Mark";
    public const string TypeId = "Type ID";

    // ── Scheduling ──────────────────────────────────────────────
    public const string SchedulingRunId = "GARVETIA_Run_ID";
    /// <summary>
    /// All five scheduling names carry the same GARVETIA_ prefix as part of the stored text itself.
    /// </summary>
    public const string SchedulingStockId = "GARVETIA_Stock_ID";
    public const string SchedulingGutterStockDemand = "GARVETIA_Gutter_Stock_Demand";
    public const string SchedulingDownpipeStockDemand = "GARVETIA_Downpipe_Stock_Demand";
    public const string SchedulingFlashingStockDemand = "GARVETIA_Flashing_Stock_Demand";
}
