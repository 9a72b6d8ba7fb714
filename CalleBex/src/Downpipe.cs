using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace CalleBex
{
    /// <summary>
    /// Downpipe (vertical rainwater pipe) attached to a <see cref="DrainPoint"/>. Geometry
    /// is stored in feet.
    ///
    /// The insertion offsets are derived from the parent run's gutter profile.
    /// The downpipe profile remains round/default for now.
    /// </summary>
    public class Downpipe
    {
        public const string RevitParamHeight = "H";
        public const string RevitParamDepth = "X";

        public const double DefaultHeightFeet = 13.123359580052492;
        public const double DefaultDepthFeet = 1.3123359580052494;

        /// <summary>
        /// T100 default placement. The offsets are driven by the selected/resolved
        /// <b>gutter</b> profile only. T100 is currently the validated gold standard.
        /// </summary>
        public const double DefaultElevationOffsetFeet = -0.25426509186351703;
        public const double DefaultYOffsetFeet = -0.16699475065616798;

        /// <summary>
        /// The profile name is trimmed and upper-cased first, so " t120 " matches T120; null falls
        /// through to the default.
        /// </summary>
        public static double GetDefaultYOffsetFeet(string outletGutterProfile)
        {
            switch ((outletGutterProfile ?? string.Empty).Trim().ToUpperInvariant())
            {
                // -60 mm / 304.8 mm per foot = -0.19685 ft.
                case "T120":
                    // -60 mm
                    return -0.19685039370078738;
                case "T125":
                    // -62.5 mm
                    return -0.2050524934383202;
                case "T150":
                    // -75 mm
                    return -0.24606299212598423;
                default:
                    // T100 and unknown/custom gutters use the validated T100 baseline.
                    return DefaultYOffsetFeet;
            }
        }

        /// <summary>
        /// Only T150 has its own elevation offset; T120 and T125 change the Y offset alone.
        /// </summary>
        public static double GetDefaultElevationOffsetFeet(string outletGutterProfile)
        {
            switch ((outletGutterProfile ?? string.Empty).Trim().ToUpperInvariant())
            {
                case "T150":
                    return -0.31988188976377950;
                default:
                    // All other profiles share the validated T100 baseline.
                    return DefaultElevationOffsetFeet;
            }
        }

        public string  Id                      { get; set; }
        public string  ComponentId             { get; set; }
        public int     RevitFamilyInstanceId   { get; set; } = -1;
        public string  SourceKey               { get; set; }
        public string  ParentDrainPointId      { get; set; }
        public string  ParentRunId             { get; set; }
        public string  DrainConnectorComponentId { get; set; }

        /// <summary>Catchment outlet where this downpipe starts; taken from the drain point.</summary>
        public double  TopX                    { get; set; }
        public double  TopY                    { get; set; }
        public double  TopZ                    { get; set; }
        public double  WallDirX                { get; set; }
        public double  WallDirY                { get; set; }
        public double  HorizontalReachFeet     { get; set; }
        public double  VerticalLengthFeet      { get; set; }
        public DateTime CreatedAt              { get; set; }

        // Runtime fields, not serialized.
        [JsonIgnore] public string        DisplayLabel       { get; set; }
        [JsonIgnore] public int           PieceCount         { get; set; }
        [JsonIgnore] public List<double>  PieceLengthsMeters { get; set; } = new List<double>();
        [JsonIgnore] public int           PieceStockSegmentsCount { get; set; }

        /// <summary>
        /// Id is a fresh GUID on each construction. Newtonsoft sets properties after the default
        /// constructor, so a stored Id and CreatedAt replace these values on load.
        /// </summary>
        public Downpipe()
        {
            Id        = System.Guid.NewGuid().ToString("N");
            CreatedAt = DateTime.UtcNow;
        }

        /// <summary>
        /// Static factory. The caller supplies the drain connector already created for this
        /// outlet so the downpipe can reference the drain connector's component id.
        /// </summary>
        public static Downpipe Create(GutterRun run, DrainPoint dp, DrainConnector drainConnector)
        {
            // Only dp is required; a null run or connector leaves ParentRunId or
            // DrainConnectorComponentId null.
            if (dp == null) throw new ArgumentNullException(nameof(dp));
            // The key depends only on the drain point id, so recreating a downpipe for the same
            // drain point yields the same ComponentId.
            string sourceKey = ComponentIdFactory.BuildSourceKey("downpipe", dp.Id);
            return new Downpipe
            {
                ParentDrainPointId       = dp.Id,
                ParentRunId              = run?.Id,
                DrainConnectorComponentId = drainConnector?.ComponentId,
                TopX                     = dp.X,
                TopY                     = dp.Y,
                TopZ                     = dp.Z,
                SourceKey                = sourceKey,
                ComponentId              = ComponentIdFactory.Build(sourceKey)
            };
        }

        /// <summary>End of the horizontal leg: the top moved along the wall direction by the horizontal reach.</summary>
        [JsonIgnore] public (double X, double Y, double Z) HorizontalEnd =>
            (TopX + WallDirX * HorizontalReachFeet, TopY + WallDirY * HorizontalReachFeet, TopZ);
        /// <summary>
        /// The vertical leg drops straight down from HorizontalEnd. WallDir is not normalized
        /// there, so its length scales the horizontal reach.
        /// </summary>
        [JsonIgnore] public (double X, double Y, double Z) Bottom =>
            (HorizontalEnd.X, HorizontalEnd.Y, HorizontalEnd.Z - VerticalLengthFeet);

        /// <summary>
        /// World-space insertion point: the top moved against the wall direction by the
        /// gutter profile's Y offset and shifted vertically by its elevation offset.
        /// </summary>
        [JsonIgnore] public (double X, double Y, double Z) ExpectedInsertPosition
        {
            // Each read looks up the parent run's profile in GutterDataStore again.
            get
            {
                string gutterProfile = ResolveOutletGutterProfile();
                double yOffsetFeet = GetDefaultYOffsetFeet(gutterProfile);

                double elevationOffsetFeet = GetDefaultElevationOffsetFeet(gutterProfile);

                double wdx = WallDirX;
                double wdy = WallDirY;
                double wl = System.Math.Sqrt(wdx * wdx + wdy * wdy);
                // A zero-length wall direction falls back to (0, 1) as the outward direction.
                double outX = wl > 1e-9 ? -wdx / wl : 0.0;
                double outY = wl > 1e-9 ? -wdy / wl : 1.0;

                // The offsets are negative, so the point moves along WallDir: WallDir (1, 0) with
                // T120 gives out (-1, 0) and X = TopX + 0.19685.
                return (
                    X: TopX + outX * yOffsetFeet,
                    Y: TopY + outY * yOffsetFeet,
                    Z: TopZ + elevationOffsetFeet);
            }
        }

        /// <summary>
        /// Returns "T100" when there is no parent run id, no matching run or a blank cross section,
        /// or when the store lookup throws.
        /// </summary>
        private string ResolveOutletGutterProfile()
        {
            if (string.IsNullOrWhiteSpace(ParentRunId))
                return "T100";

            try
            {
                foreach (var run in GutterDataStore.GetRuns())
                {
                    if (run == null || run.Id != ParentRunId) continue;
                    return string.IsNullOrWhiteSpace(run.GutterCrossSection)
                        ? "T100"
                        : run.GutterCrossSection;
                }
            }
            catch
            {
                // Geometry-only callers can still use the validated T100 fallback.
            }

            return "T100";
        }
    }
}
