/*
 * Describes one straight gutter stretch along a single edge of a run. Create takes the run, the
 * edge id, both 3D end points and their run parameters, and stores them. It also computes the
 * straight-line length and derives a stable component id from the run and edge ids.
 */
using System;

namespace CalleBex
{
    /// <summary>
    /// A straight gutter segment along one edge of a run, between two
    /// run-parameter positions. Coordinates are in feet.
    /// </summary>
    public sealed class FlashingSegment : IGutterComponent
    {
        /// <summary>Stable component id derived from <see cref="SourceKey"/>.</summary>
        public string ComponentId { get; private set; }

        /// <summary>Stable source-key for identity; format fls::{ParentRunId}|{ParentEdgeId}.</summary>
        public string SourceKey { get; private set; }

        public GutterComponentType ComponentType => GutterComponentType.FlashingSegment;
        public string ParentRunId { get; private set; }
        /// <summary>
        /// Only OrderInRun, the stock demand and the Revit element id stay writable after creation;
        /// every geometric value is fixed by Create.
        /// </summary>
        public int    OrderInRun  { get; set; }

        public double StartX { get; private set; }
        public double StartY { get; private set; }
        public double StartZ { get; private set; }
        public double EndX   { get; private set; }
        public double EndY   { get; private set; }
        public double EndZ   { get; private set; }
        public double LengthFeet { get; private set; }

        public string ParentEdgeId { get; private set; }
        public double RunParameterStart { get; private set; }
        public double RunParameterEnd   { get; private set; }

        // Runtime field, not serialized.
        [Newtonsoft.Json.JsonIgnore]
        public double ExpectedStockDemand { get; set; }

        /// <summary>Factory: constructs a flashing segment along an edge between two run-parameter points.</summary>
        public static FlashingSegment Create(GutterRun run, string parentEdgeId,
                                             double startX, double startY, double startZ,
                                             double endX,   double endY,   double endZ,
                                             double runParameterStart, double runParameterEnd)
        {
            // A missing run or a blank edge id gives null, so callers must check the result.
            if (run == null || string.IsNullOrWhiteSpace(parentEdgeId)) return null;

            // LengthFeet is the 3D distance between the two ends; for example, (0,0,0) to (3,4,0)
            // gives 5.
            double dx = endX - startX, dy = endY - startY, dz = endZ - startZ;
            // The key uses only the run and edge ids, so run "r1" and edge "e7" give "fls::r1|e7",
            // and two segments on the same edge of one run share a ComponentId. A null run id
            // enters the key as an empty string, while ParentRunId stays null.
            string sourceKey = ComponentIdFactory.BuildSourceKey("fls", run.Id ?? "", parentEdgeId);
            return new FlashingSegment
            {
                ParentRunId      = run.Id,
                ParentEdgeId     = parentEdgeId,
                StartX = startX, StartY = startY, StartZ = startZ,
                EndX   = endX,   EndY   = endY,   EndZ   = endZ,
                LengthFeet       = Math.Sqrt(dx * dx + dy * dy + dz * dz),
                RunParameterStart = runParameterStart,
                RunParameterEnd   = runParameterEnd,
                SourceKey         = sourceKey,
                ComponentId       = ComponentIdFactory.Build(sourceKey)
            };
        }

        /// <summary>
        /// Stays -1 until a Revit element id is assigned.
        /// </summary>
        public int RevitElementId { get; set; } = -1;
    }
}
