/*
 * Builds the straight gutter piece between two connectors of a run. Create copies the connector
 * positions and run parameters and measures the 3D length. For each end it gets a cutback and a
 * fitting offset, both chosen by the connector's class; the outer corner cutback also depends on
 * the run's cross-section width. The segment's source key is formed from the two connector ids in
 * ordinal order.
 */
using Newtonsoft.Json;

namespace CalleBex
{
    public class GutterSegment : IGutterComponent
    {
        public const string RevitParamStartCutback = "Start cutback";
        public const string RevitParamEndCutback = "End cutback";
        /// <summary>
        /// Fitting offsets in millimetres for each connector kind, converted to feet by
        /// FittingOffsetFeet.
        /// </summary>
        public const double DrainFittingOffsetMm = 47.5;
        public const double HighPointFittingOffsetMm = 75.0;
        public const double OuterCornerFittingOffsetMm = 75.0;
        public const double InnerCornerFittingOffsetMm = 75.0;
        public const double StopEndFittingOffsetMm = 20.0;
        public string ComponentId { get; private set; }
        public string SourceKey { get; private set; }
        public GutterComponentType ComponentType => GutterComponentType.Segment;
        public string ParentRunId { get; private set; }
        public int OrderInRun { get; set; }
        public int RevitElementId { get; set; } = -1;
        public List<string> ParentEdgeIds { get; private set; } = new List<string>();
        public double StartX { get; private set; }
        public double StartY { get; private set; }
        public double StartZ { get; private set; }
        public double EndX { get; private set; }
        public double EndY { get; private set; }
        public double EndZ { get; private set; }
        public double LengthFeet { get; private set; }
        public double StartCutbackFeet { get; private set; }
        public double EndCutbackFeet { get; private set; }

        [JsonIgnore] public double StartFittingOffsetFeet { get; private set; }
        [JsonIgnore] public double EndFittingOffsetFeet { get; private set; }

        /// <summary>
        /// Maps the connector's class to a millimetre offset, with zero for any other kind, and
        /// divides by 304.8 mm per foot; a drain gives 47.5 / 304.8 ≈ 0.156 ft.
        /// </summary>
        private static double FittingOffsetFeet(GutterConnectorBase connector)
        {
            double mm;
            if (connector is GutterEndConnector) mm = StopEndFittingOffsetMm;
            else if (connector is GutterAngleConnector) mm = GutterSegment.OuterCornerFittingOffsetMm;
            else if (connector is GutterNegativeAngleConnector) mm = GutterSegment.InnerCornerFittingOffsetMm;
            else if (connector is DrainConnector) mm = GutterSegment.DrainFittingOffsetMm;
            else if (connector is HighPointConnector) mm = HighPointFittingOffsetMm;
            else mm = 0.0;
            return mm / 304.8;
        }
        public double RunParameterStart { get; private set; }
        public double RunParameterEnd { get; private set; }
        public string StartConnectorId { get; private set; }
        public string EndConnectorId { get; private set; }

        [JsonIgnore] public double SlopePercent { get; set; }
        [JsonIgnore] public double StartElevationOffsetFeet { get; set; }
        [JsonIgnore] public double EndElevationOffsetFeet { get; set; }
        [JsonIgnore] public double ExpectedStockDemand { get; set; }

        /// <summary>
        /// Cutback in feet for one end: 1 mm at a stop end, a width-dependent value at an outer
        /// corner, 300 mm at an inner corner, and otherwise the connector's own half width, such as
        /// 1 mm for a high point connector.
        /// </summary>
        private static double CutbackFeet(GutterRun run, GutterConnectorBase connector)
        {
            if (connector is GutterEndConnector) return 1.0 / 304.8;
            if (connector is GutterAngleConnector angleConnector)
            {
                double mm = ExternalCutbackMm(angleConnector.AngleDegrees, run?.GutterCrossSection);
                return mm / 304.8;
            }
            if (connector is GutterNegativeAngleConnector) return 300.0 / 304.8;
            return connector.HalfWidthFeet;
        }

        private static double ExternalCutbackMm(double angleDegrees, string gutterCrossSection)
        {
            // The angle is clamped to 60–179 degrees, then multiplied by pi/360 to give half the
            // angle in radians, so 90 degrees gives pi/4.
            double theta = Math.Max(60.0, Math.Min(179.0, angleDegrees)) * Math.PI / 360.0;
            double tan = Math.Tan(theta);
            if (tan < 1e-9) tan = 1e-9;
            double width = GetGutterWidthMm(gutterCrossSection);
            // The cutback is 300 mm less the width divided by that tangent, floored at zero; for
            // T100 at 90 degrees this is 300 − 106.2 / 1 = 193.8 mm, and at 60 degrees it is 300 −
            // 106.2 / 0.577 ≈ 116.1 mm.
            double cap = 300.0 - (width / tan);
            return cap < 0.0 ? 0.0 : cap;
        }

        private static double GetGutterWidthMm(string gutterCrossSection)
        {
            // Null becomes an empty name, and padded or lower-case names are trimmed and
            // upper-cased; any unlisted name falls back to the T100 width.
            switch ((gutterCrossSection ?? "").Trim().ToUpperInvariant())
            {
                case "T120": return 120.0;
                case "T125": return 141.1;
                case "T150": return 150.0;
                case "T100":
                default: return 106.2;
            }
        }

        public static GutterSegment Create(GutterRun run, GutterConnectorBase startConnector, GutterConnectorBase endConnector, IEnumerable<string> parentEdgeIds)
        {
            string leftId = startConnector.ComponentId, rightId = endConnector.ComponentId;
            // Ordering the two ids ordinally makes the source key the same whichever connector is
            // the start.
            if (string.CompareOrdinal(leftId, rightId) > 0) { var t = leftId; leftId = rightId; rightId = t; }
            string key = ComponentIdFactory.BuildSourceKey("seg", leftId, rightId);
            // Cutbacks are taken per end from each connector's class, so a segment between a stop
            // end and an inner corner gets 1 mm and 300 mm.
            double sC = CutbackFeet(run, startConnector), eC = CutbackFeet(run, endConnector);
            double dx = endConnector.X - startConnector.X, dy = endConnector.Y - startConnector.Y, dz = endConnector.Z - startConnector.Z;
            // The segment copies the edge ids into a new list, which is empty when they are null,
            // and keeps the start and end connector ids in their given order, unlike the key.
            return new GutterSegment
            {
                ParentRunId = run.Id,
                ParentEdgeIds = parentEdgeIds != null ? parentEdgeIds.ToList() : new List<string>(),
                StartX = startConnector.X, StartY = startConnector.Y, StartZ = startConnector.Z, EndX = endConnector.X, EndY = endConnector.Y, EndZ = endConnector.Z,
                LengthFeet = Math.Sqrt(dx * dx + dy * dy + dz * dz),
                RunParameterStart = startConnector.RunParameter, RunParameterEnd = endConnector.RunParameter, StartConnectorId = startConnector.ComponentId, EndConnectorId = endConnector.ComponentId,
                StartCutbackFeet = sC, EndCutbackFeet = eC,
                StartFittingOffsetFeet = FittingOffsetFeet(startConnector),
                EndFittingOffsetFeet = FittingOffsetFeet(endConnector),
                SourceKey = key, ComponentId = ComponentIdFactory.Build(key)
            };
        }
    }
}
