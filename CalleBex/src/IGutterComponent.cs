/*
 * Defines the connector types placed along a gutter run: run ends, angle joints and negative-angle
 * joints, all on a shared base that holds the component id, source key, parent run, position and
 * run parameter. Each subclass adds a static Create factory that fills those protected setters.
 * The factory builds a source key from its own prefix and ids, then hashes it through
 * ComponentIdFactory, so rebuilding the same connector gives the same ComponentId. Half-widths are
 * fixed per subclass; end connectors inherit the base value of zero.
 */
using System;

namespace CalleBex
{
    /// <summary>
    /// Protected setters mean position, ids and run parameter can only be set from subclasses, such
    /// as the factories below. OrderInRun, the high-point flags and the Revit element id can be
    /// changed by any caller.
    /// </summary>
    public abstract class GutterConnectorBase : IGutterComponent
    {
        public abstract GutterComponentType ComponentType { get; }

        public string ComponentId { get; protected set; }
        public string SourceKey { get; protected set; }
        public string ParentRunId { get; protected set; }
        public int OrderInRun { get; set; }

        public double X { get; protected set; }
        public double Y { get; protected set; }
        public double Z { get; protected set; }
        public double RunParameter { get; protected set; }

        /// <summary>Marks the connector as a high point. Runtime-only metadata.</summary>
        [Newtonsoft.Json.JsonIgnore]
        public bool IsHighPoint { get; set; }

        /// <summary>Elevation offset in feet relative to <c>Z</c>.
        /// Runtime-only metadata — not serialized.</summary>
        [Newtonsoft.Json.JsonIgnore]
        public double ElevationOffsetFeet { get; set; }

        /// <summary>Half the connector's width in feet. Subclasses that don't
        /// override this fall back to 0, meaning "no horizontal extent".</summary>
        public virtual double HalfWidthFeet => 0.0;

        /// <summary>
        /// Defaults to -1 until a Revit element id is assigned.
        /// </summary>
        public int RevitElementId { get; set; } = -1;
    }

    public class GutterEndConnector : GutterConnectorBase
    {
        public override GutterComponentType ComponentType => GutterComponentType.GutterEndConnector;
        public GutterRunEndKind EndKind { get; private set; }

        /// <summary>Factory: creates a run-end connector at the given position.</summary>
        public static GutterEndConnector Create(GutterRun run,
                                                 GutterRunEndKind endKind,
                                                 double x, double y, double z)
        {
            // Any kind other than RunStart is keyed as "finish" and gets RunParameter 1.
            string endTag = endKind == GutterRunEndKind.RunStart ? "start" : "finish";
            // The key holds the run id and an end tag, for example "end::r1|start". A run
            // therefore has at most two distinct end-connector ids, start and finish.
            string sourceKey = ComponentIdFactory.BuildSourceKey("end", run.Id, endTag);
            return new GutterEndConnector
            {
                ParentRunId = run.Id,
                EndKind      = endKind,
                X = x, Y = y, Z = z,
                RunParameter = endKind == GutterRunEndKind.RunStart ? 0.0 : 1.0,
                SourceKey   = sourceKey,
                ComponentId = ComponentIdFactory.Build(sourceKey)
            };
        }
    }

    public class GutterAngleConnector : GutterConnectorBase
    {
        public const double HalfWidthMm = 225.0;

        public override GutterComponentType ComponentType => GutterComponentType.GutterAngleConnector;
        /// <summary>
        /// HalfWidthMm converted to feet: 225 / 304.8 = 0.73819 ft.
        /// </summary>
        public override double HalfWidthFeet => 0.7381889763779528;
        public string EdgeAId { get; private set; }
        public string EdgeBId { get; private set; }
        public double AngleDegrees { get; private set; }

        /// <summary>Factory: creates an angle connector between two edges.</summary>
        public static GutterAngleConnector Create(GutterRun run, string edgeIdA, string edgeIdB,
                                                   double x, double y, double z, double runParameter,
                                                   double angleDegrees)
        {
            // Canonicalize order so reversal doesn't flip the identity.
            string pa = edgeIdA, pb = edgeIdB;
            // Ordinal comparison is culture-independent, so the sorted pair, and with it the id,
            // does not depend on locale. Edges passed as "e2","e1" or as "e1","e2" both give the
            // key "angle::e1|e2".
            if (string.CompareOrdinal(pa, pb) > 0)
            {
                string tmp = pa; pa = pb; pb = tmp;
            }
            // The key holds only the two edge ids, not the run id.
            string sourceKey = ComponentIdFactory.BuildSourceKey("angle", pa, pb);
            return new GutterAngleConnector
            {
                ParentRunId   = run.Id,
                EdgeAId  = pa, EdgeBId = pb,
                X = x, Y = y, Z = z,
                RunParameter = runParameter,
                AngleDegrees  = angleDegrees,
                SourceKey    = sourceKey,
                ComponentId  = ComponentIdFactory.Build(sourceKey)
            };
        }
    }

    public class GutterNegativeAngleConnector : GutterConnectorBase
    {
        public const double HalfWidthMm = 150.0;

        public override GutterComponentType ComponentType => GutterComponentType.GutterNegativeAngleConnector;
        /// <summary>
        /// HalfWidthMm converted to feet: 150 / 304.8 = 0.49213 ft.
        /// </summary>
        public override double HalfWidthFeet => 0.49212598425196846;
        public string EdgeAId { get; private set; }
        public string EdgeBId { get; private set; }
        public double AngleDegrees { get; private set; }

        /// <summary>Factory: creates a negative-angle connector between two edges.</summary>
        public static GutterNegativeAngleConnector Create(GutterRun run, string edgeIdA, string edgeIdB,
                                                           double x, double y, double z, double runParameter,
                                                           double angleDegrees)
        {
            string pa = edgeIdA, pb = edgeIdB;
            // Same ordinal swap as the angle connector, so the order in which the edges are given
            // does not change the id.
            if (string.CompareOrdinal(pa, pb) > 0)
            {
                string tmp = pa; pa = pb; pb = tmp;
            }
            // The "negangle" prefix keeps this id apart from a positive angle connector on the
            // same two edges.
            string sourceKey = ComponentIdFactory.BuildSourceKey("negangle", pa, pb);
            return new GutterNegativeAngleConnector
            {
                ParentRunId   = run.Id,
                EdgeAId  = pa, EdgeBId = pb,
                X = x, Y = y, Z = z,
                RunParameter = runParameter,
                AngleDegrees  = angleDegrees,
                SourceKey    = sourceKey,
                ComponentId  = ComponentIdFactory.Build(sourceKey)
            };
        }
    }
}
