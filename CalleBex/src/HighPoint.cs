/*
 * Stores a high point of a run as a position, the run's id and a parameter along the run.
 * WindowKey and IsUserOverride are not serialized, and every new high point gets a fresh Guid id.
 */
namespace CalleBex
{
    public class HighPoint
    {
        public string Id { get; set; }
        public double X { get; set; }
        public double Y { get; set; }
        public double Z { get; set; }
        public string ParentRunId { get; set; }
        public double RunParameter { get; set; }
        [Newtonsoft.Json.JsonIgnore] public string WindowKey { get; set; }
        [Newtonsoft.Json.JsonIgnore] public bool IsUserOverride { get; set; }
        public HighPoint() { Id = Guid.NewGuid().ToString("N"); }
        public HighPoint(double x, double y, double z, string parentRunId, double runParameter) : this()
        { X = x; Y = y; Z = z; ParentRunId = parentRunId; RunParameter = runParameter; }
    }
}
