using System.Linq;
using Autodesk.Revit.DB;

namespace CalleBex
{
    /// <summary>
    /// Drain connector: a point marker derived from <see cref="DrainPoint"/>.
    /// Use <see cref="Create"/> for the drain point's own position, or
    /// <see cref="CreateAt"/> for an arbitrary position.
    /// Geometry is either the drain point's position (dp.X / dp.Y / dp.Z) or the
    /// given location; <see cref="SourceDrainPointId"/> keeps the connector bound
    /// to its DrainPoint.
    /// </summary>
    public class DrainConnector : GutterConnectorBase
    {
        /// <summary>
        /// HalfWidthFeet is this value in feet: 45 / 304.8 = 0.1476378 ft. Change the two together.
        /// </summary>
        public const double HalfWidthMm = 45;

        public override GutterComponentType ComponentType => GutterComponentType.DrainConnector;
        public override double HalfWidthFeet => 0.14763779527559054;

        /// <summary>
        /// The ID of the <see cref="DrainPoint"/> this connector was derived from.
        /// </summary>
        public string SourceDrainPointId { get; private set; }

        /// <summary>Factory: creates a DrainConnector at the DrainPoint's position.</summary>
        public static DrainConnector Create(GutterRun run, DrainPoint dp)
        {
            // run and dp must not be null. The key uses only dp.Id, so each drain point maps to
            // one connector id.
            string sourceKey = ComponentIdFactory.BuildSourceKey("drain", dp.Id);
            return new DrainConnector
            {
                ParentRunId        = run.Id,
                SourceDrainPointId = dp.Id,
                X = dp.X, Y = dp.Y, Z = dp.Z,
                RunParameter       = dp.RunParameter,
                SourceKey          = sourceKey,
                ComponentId        = ComponentIdFactory.Build(sourceKey)
            };
        }

        /// <summary>Factory: creates a DrainConnector at an arbitrary
        /// location; <see cref="DrainConnector.SourceDrainPointId"/> is still set so
        /// the binding and stable ids are preserved.</summary>
        public static DrainConnector CreateAt(GutterRun run, DrainPoint dp, double x, double y, double z, double runParameter)
        {
            // Same key as Create, so a relocated connector keeps its ComponentId, and a downpipe
            // referencing it stays linked.
            string sourceKey = ComponentIdFactory.BuildSourceKey("drain", dp.Id);
            return new DrainConnector
            {
                ParentRunId        = run.Id,
                SourceDrainPointId = dp.Id,
                X = x, Y = y, Z = z,
                RunParameter       = runParameter,
                SourceKey          = sourceKey,
                ComponentId        = ComponentIdFactory.Build(sourceKey)
            };
        }
    }
}
