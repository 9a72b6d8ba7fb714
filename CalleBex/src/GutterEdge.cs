/*
 * Describes one picked edge of a gutter run by its start and end coordinates, the roof element it
 * came from and a stable string form of its Revit reference. Properties marked JsonIgnore are
 * skipped when Newtonsoft serializes the edge. Only the geometry, ids, order, creation time and
 * roof side normal are written out; the rest are computed values and WPF display values.
 */
using Autodesk.Revit.DB;
using Newtonsoft.Json;
using System.Windows.Media;

namespace CalleBex
{
    public class GutterEdge
    {
        public string Id { get; set; }

        public double StartX { get; set; }
        public double StartY { get; set; }
        public double StartZ { get; set; }
        public double EndX { get; set; }
        public double EndY { get; set; }
        public double EndZ { get; set; }

        public int RoofElementId { get; set; } = -1;

        public string ParentRunId { get; set; }
        public DateTime CreatedAt { get; set; }

        [JsonIgnore] public double LengthFeet { get { double dx = EndX - StartX, dy = EndY - StartY, dz = EndZ - StartZ; return Math.Sqrt(dx * dx + dy * dy + dz * dz); } }
        [JsonIgnore] public double OffsetLengthFeet { get; set; }
        [JsonIgnore] public int FullSegmentsCount { get; set; }
        [JsonIgnore] public double CutRemainderLengthMeters { get; set; }
        public string RevitGeometryStableRepresentation { get; set; }
        [JsonIgnore] public int DrainPointCount { get; set; }
        [JsonIgnore] public bool IsInvalid { get; set; }
        [JsonIgnore] public GutterEdgeInvalidReason InvalidReason { get; set; }
        public int OrderInRun { get; set; }
        [JsonIgnore] public string DisplayLabel { get; set; }
        [JsonIgnore] public string LengthLabel { get; set; }
        [JsonIgnore] public string SegmentSummaryLabel { get; set; }
        [JsonIgnore] public string SegmentSummaryTooltip { get; set; }
        [JsonIgnore] public string FlashingSummaryLabel { get; set; }
        [JsonIgnore] public string FlashingSummaryTooltip { get; set; }
        /// <summary>
        /// The drift badge starts as an empty glyph on a transparent brush, so it shows nothing
        /// until these are reassigned.
        /// </summary>
        [JsonIgnore] public string GeometryDriftBadgeGlyph { get; set; } = string.Empty;
        [JsonIgnore] public Brush GeometryDriftBadgeBrush { get; set; } = Brushes.Transparent;
        [JsonIgnore] public string GeometryDriftTooltip { get; set; } = string.Empty;
        [JsonIgnore] public Brush DisplayLabelBrush { get; set; } = Brushes.Black;

        public double RoofSideNormalX { get; set; }
        public double RoofSideNormalY { get; set; }

        /// <summary>
        /// Every edge gets a fresh 32-digit Guid string with no hyphens and the current UTC time;
        /// the coordinate constructor chains here first.
        /// </summary>
        public GutterEdge()
        {
            Id = Guid.NewGuid().ToString("N");
            CreatedAt = DateTime.UtcNow;
        }

        public GutterEdge(double sx, double sy, double sz,
                          double ex, double ey, double ez,
                          Reference edgeRef, Document doc, int roofId = -1) : this()
        {
            StartX = sx; StartY = sy; StartZ = sz;
            EndX = ex; EndY = ey; EndZ = ez;
            RoofElementId = roofId;
            // A null edge reference leaves the stable representation null instead of calling into
            // Revit.
            RevitGeometryStableRepresentation = edgeRef?.ConvertToStableRepresentation(doc);
        }
    }
}
