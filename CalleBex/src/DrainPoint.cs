using Autodesk.Revit.DB;
using Newtonsoft.Json;
using System;

namespace CalleBex
{
    /// <summary>
    /// Marks a location where a downpipe will be placed on a gutter run.
    /// Coordinates are in feet.
    /// </summary>
    public class DrainPoint
    {
        public string Id           { get; set; }
        public double X            { get; set; }
        public double Y            { get; set; }
        public double Z            { get; set; }
        public string ParentEdgeId { get; set; }

        /// <summary>0..1 parameter along the parent edge.</summary>
        public double EdgeParameter { get; set; }

        /// <summary>Label shown in the preview.</summary>
        [JsonIgnore] public string DisplayLabel { get; set; }

        /// <summary>Parameter along the full run, range 0..1, not tied to the parent edge.</summary>
        [JsonIgnore] public double RunParameter { get; set; }

        public int RoofElementId   { get; set; } = -1;

        // Catchment-length data stored on the drain point. Runtime-only: never
        // persisted (see [JsonIgnore]).
        [JsonIgnore] public double CatchmentLengthLeftFeet  { get; set; }
        [JsonIgnore] public double CatchmentLengthRightFeet { get; set; }
        [JsonIgnore] public double CatchmentLengthTotalFeet { get; set; }

        /// <summary>Minimum distance, in feet, between a drain point and the ends of its edge.</summary>
        public static double EndpointClearanceFeet => GarvetiaConfig.DrainPointEndpointClearanceFeet;

        /// <summary>Clamps a 0..1 parameter along an edge of <paramref name="edgeLengthFeet"/> to the
        /// endpoint clearance. Returns the clamped t.</summary>
        public static double ClampParameterToEndpointClearance(double t, double edgeLengthFeet)
        {
            // A degenerate edge has no usable length, so the centre is returned.
            if (edgeLengthFeet <= 1e-9) return 0.5;
            // Edge too short for the clearance at both ends: keep the drain point centred.
            if (edgeLengthFeet < 2.0 * EndpointClearanceFeet) return 0.5;
            // Example: a 10 ft edge with 1 ft clearance allows t in [0.1, 0.9], so t = 0.05
            // becomes 0.1.
            double clearanceT = EndpointClearanceFeet / edgeLengthFeet;
            double maxT = 1.0 - clearanceT;
            if (t < clearanceT) return clearanceT;
            if (t > maxT) return maxT;
            return t;
        }

        /// <summary>
        /// The Id is persisted and feeds the "drain" and "downpipe" source keys, so those component
        /// ids stay stable only while it is kept.
        /// </summary>
        public DrainPoint() { Id = System.Guid.NewGuid().ToString("N"); }

        public DrainPoint(double x, double y, double z, string parentEdgeId = null,
                          double edgeParameter = 0.0) : this()
        {
            X = x; Y = y; Z = z;
            ParentEdgeId = parentEdgeId;
            EdgeParameter = edgeParameter;
        }
    }
}
