/*
 * Turns a HighPoint into a connector on its run. Create places it at the high point's own position
 * and parameter. CreateAt places it at a given position and parameter while still recording the
 * high point's id.
 */
using System.Globalization;

namespace CalleBex
{
    public class HighPointConnector : GutterConnectorBase
    {
        public const double HalfWidthMm = 1.0;
        public override GutterComponentType ComponentType => GutterComponentType.HighPointConnector;
        public string SourceHighPointId { get; private set; }
        /// <summary>
        /// A half width of 1 mm in feet, about 0.00328 ft, which GutterSegment uses as the cutback
        /// at a high point end.
        /// </summary>
        public override double HalfWidthFeet => HalfWidthMm / 304.8;

        public static HighPointConnector Create(GutterRun run, HighPoint hp)
        {
            // The parameter is written with six decimals in the invariant culture, so 2.5 gives
            // 2.500000 on any locale, and connectors at the same parameter on one run share a
            // source key.
            string runParamKey = hp.RunParameter.ToString("F6", CultureInfo.InvariantCulture);
            string sourceKey = ComponentIdFactory.BuildSourceKey("high", run.Id, "p=" + runParamKey);
            return new HighPointConnector { ParentRunId = run.Id, SourceHighPointId = hp.Id, X = hp.X, Y = hp.Y, Z = hp.Z, RunParameter = hp.RunParameter, SourceKey = sourceKey, ComponentId = ComponentIdFactory.Build(sourceKey) };
        }

        public static HighPointConnector CreateAt(GutterRun run, HighPoint hp, double x, double y, double z, double runParameter)
        {
            string runParamKey = runParameter.ToString("F6", CultureInfo.InvariantCulture);
            string sourceKey = ComponentIdFactory.BuildSourceKey("high", run.Id, "p=" + runParamKey);
            return new HighPointConnector { ParentRunId = run.Id, SourceHighPointId = hp.Id, X = x, Y = y, Z = z, RunParameter = runParameter, SourceKey = sourceKey, ComponentId = ComponentIdFactory.Build(sourceKey) };
        }
    }
}
