/*
 * Holds the settings of one gutter run and the results computed for it. Public properties without
 * JsonIgnore are what Newtonsoft writes out: cross-sections, material, slope, drain spacing,
 * offsets, extensions, flashing and accessory options, color index and high point overrides.
 * JsonIgnore properties hold state that has to be rebuilt, such as the connector, segment,
 * flashing and high point lists, piece counts and lengths, and the labels, brushes and badges the
 * WPF views bind to. GutterSegment.Create reads the run's Id as the segment's parent, and reads
 * its GutterCrossSection to get the width used for outer corner cutbacks.
 */
using Autodesk.Revit.DB;
using Newtonsoft.Json;
using System.Windows;
using System.Windows.Media;

namespace CalleBex
{
    public class GutterRun
    {
        // ── Configuration ────────────────────────────────────────────────────────

        /// <summary>Gutter cross-section type. Default T100.</summary>
        public string GutterCrossSection { get; set; } = "T100";

        /// <summary>Downpipe cross-section type. Default N70.</summary>
        public string DownpipeCrossSection { get; set; } = "N70";
        public string MaterialMark { get; set; } = "GMA.01";
        public bool ApplyMaterial { get; set; } = true;
        /// <summary>
        /// Bracket end distance is held in whole millimetres, unlike the offsets and extensions,
        /// which are in feet.
        /// </summary>
        public int BracketEndDistanceMm { get; set; } = 100;

        public bool ShowDownpipeBracketSpacer { get; set; } = true;

        /// <summary>Minimum slope, as a percentage. Default 1%.</summary>
        public double MinSlopePercent { get; set; } = 1.0;

        /// <summary>
        /// Drain spacing has no initializer, so it is zero on a new run until it is set.
        /// </summary>
        public double DrainSpacingFeet { get; set; }

        /// <summary>Horizontal offset, in model units (feet).</summary>
        public double HorizontalOffsetFeet { get; set; }

        /// <summary>Vertical offset, in model units (feet).</summary>
        public double VerticalOffsetFeet { get; set; }

        /// <summary>
        /// Offset chain points are not serialized, and the list starts empty on a new or
        /// deserialized run.
        /// </summary>
        [JsonIgnore] public List<XYZ> OffsetChainVertices { get; set; } = new List<XYZ>();

        // ── Extension ───────────────────────────────────────────────────────────
        public double StartExtensionFeet { get; set; }
        public double EndExtensionFeet { get; set; }

        // ── Cached / transient ───────────────────────────────────────────────────
        [JsonIgnore] public int EdgeCount { get; set; }
        [JsonIgnore] public int DrainPointCount { get; set; }
        [JsonIgnore] public double TotalLengthFeet { get; set; }
        [JsonIgnore] public int SumFullSegmentsCount { get; set; }
        [JsonIgnore] public int CutPiecesCount { get; set; }
        [JsonIgnore] public int CutPiecesStockSegmentsCount { get; set; }
        [JsonIgnore] public List<double> CutPieceLengthsMeters { get; set; } = new List<double>();
        [JsonIgnore] public int DownpipePiecesCount { get; set; }
        [JsonIgnore] public int DownpipePieceStockSegmentsCount { get; set; }
        [JsonIgnore] public List<double> DownpipePieceLengthsMeters { get; set; } = new List<double>();
        [JsonIgnore] public bool IsBuildOkBadge { get; set; }
        [JsonIgnore] public bool IsDownpipeMetricsReady { get; set; }
        [JsonIgnore] public int FlashingFullPiecesCount { get; set; }
        [JsonIgnore] public int FlashingCutPiecesCount { get; set; }
        [JsonIgnore] public int FlashingStockPiecesCount { get; set; }
        [JsonIgnore] public List<double> FlashingPieceLengthsMeters { get; set; } = new List<double>();
        [JsonIgnore] public bool HasCatchmentOverflow { get; set; }
        [JsonIgnore] public string DisplayLabel { get; set; }
        [JsonIgnore] public string RunListSummaryLabel { get; set; }
        [JsonIgnore] public string RunListProfileLabel { get; set; }
        [JsonIgnore] public string RunListLengthSummaryLabel { get; set; }
        [JsonIgnore] public string TotalLengthLabel { get; set; }
        /// <summary>
        /// The badge fields start in the OK state, a check glyph in sea green with the tooltip
        /// Build OK!, so a new run shows as OK until these are reassigned.
        /// </summary>
        [JsonIgnore] public string BuildBadgeGlyph { get; set; } = "✔";
        [JsonIgnore] public Brush BuildBadgeBrush { get; set; } = Brushes.SeaGreen;
        [JsonIgnore] public string BuildBadgeTooltip { get; set; } = "Build OK!";
        [JsonIgnore] public bool HasGeometryDrift { get; set; }
        [JsonIgnore] public int GeometryDriftEdgeCount { get; set; }
        [JsonIgnore] public bool CanRepairGeometryDrift { get; set; }
        [JsonIgnore] public bool HasDeletedSourceGeometry { get; set; }
        [JsonIgnore] public bool IsBuildBlocked { get; set; }
        [JsonIgnore] public string BuildBlockReason { get; set; }
        [JsonIgnore] public bool IsClosed { get; set; }
        /// <summary>
        /// The drift fields likewise start in the in-sync state, with the repair button collapsed.
        /// </summary>
        [JsonIgnore] public string GeometryDriftTooltip { get; set; } = "Source geometry is in sync.";
        [JsonIgnore] public Visibility GeometryDriftRepairButtonVisibility { get; set; } = Visibility.Collapsed;
        public int ColorIndex { get; set; }

        /// <summary>Base run color.</summary>
        public static readonly (byte r, byte g, byte b) ColorUnselected = (120, 190, 235);

        /// <summary>Selected run color.</summary>
        public static readonly (byte r, byte g, byte b) ColorSelectedRun = (40, 150, 220);

        /// <summary>Selected edge color — subtly darker than the run color.</summary>
        public static readonly (byte r, byte g, byte b) ColorSelected = (0, 130, 210);

        /// <summary>Dimmed edge color — flat light gray.</summary>
        public static readonly (byte r, byte g, byte b) ColorDimmed = (190, 190, 190);

        /// <summary>Selected edge border color — darker blue ring to distinguish.</summary>
        public static readonly (byte r, byte g, byte b) ColorSelectedEdge = (0, 95, 175);

        /// <summary>Dimmed label color — grey.</summary>
        public static readonly (byte r, byte g, byte b) ColorLabelDimmed = (160, 160, 160);

        public static (byte r, byte g, byte b) GetBaseColor(int colorIndex) => ColorUnselected;

        /// <summary>
        /// The component lists are runtime only, so a deserialized run has all four of them empty.
        /// </summary>
        [JsonIgnore] public List<IGutterComponent> Connectors { get; set; } = new List<IGutterComponent>();
        [JsonIgnore] public List<GutterSegment> Segments { get; set; } = new List<GutterSegment>();
        [JsonIgnore] public List<FlashingSegment> FlashingSegments { get; set; } = new List<FlashingSegment>();
        [JsonIgnore] public List<HighPoint> HighPoints { get; set; } = new List<HighPoint>();
        /// <summary>
        /// High point overrides are persisted, unlike HighPoints, and start as an empty dictionary
        /// keyed by string.
        /// </summary>
        public Dictionary<string, double> HighPointOverrides { get; set; } = new Dictionary<string, double>();

        /// <summary>
        /// Builds a new SolidColorBrush from ColorUnselected on every read, so two reads never
        /// return the same instance.
        /// </summary>
        [JsonIgnore]
        public System.Windows.Media.SolidColorBrush ColorBrush
        {
            get
            {
                var (cr, cg, cb) = ColorUnselected;
                return new System.Windows.Media.SolidColorBrush(
                    System.Windows.Media.Color.FromRgb(cr, cg, cb));
            }
        }

        public string Id { get; set; }
        public DateTime CreatedAt { get; set; }

        /// <summary>
        /// Flashing and accessory switches default to false, and the flashing offsets default to
        /// zero feet.
        /// </summary>
        public bool GenerateFlashing { get; set; }
        public bool ShowBrackets { get; set; }
        public bool SetEqualEndDistanceForBrackets { get; set; }
        public bool ShowSupportRods { get; set; }
        public bool ShowGutterBracketSpacer { get; set; }
        public bool ShowLadderSupport { get; set; }
        public double FlashingHorizontalOffsetFeet { get; set; }
        public double FlashingVerticalOffsetFeet { get; set; }

        public string FlashingProductId { get; set; }
        public string FlashingMaterialMark { get; set; }
        /// <summary>
        /// Nullable millimetre and degree values keep an unset value distinct from zero; the
        /// IsCustom flags beside them are separate booleans.
        /// </summary>
        public double? FlashingCustomHeightMm { get; set; }
        public double? FlashingFilterThicknessMm { get; set; }
        public string FlashingFilterType { get; set; }
        public double? FlashingFilterTopAngleDeg { get; set; }
        public bool FlashingFilterTopAngleIsCustom { get; set; }
        public double? FlashingFilterHeightMm { get; set; }
        public bool FlashingFilterHeightIsCustom { get; set; }
        public string FlashingFilterColorName { get; set; }
        public bool FlashingFilterPersisted { get; set; }
        public string FlashingSelectedProductTypeCode { get; set; }

        /// <summary>
        /// A new run gets a 32-digit Guid string without hyphens and the current UTC time.
        /// </summary>
        public GutterRun() { Id = Guid.NewGuid().ToString("N"); CreatedAt = DateTime.UtcNow; }
    }
}
