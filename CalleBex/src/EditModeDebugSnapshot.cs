/*
 * Writes a JSON snapshot of the gutter store and of the matching Revit family instances before an
 * operation, then another snapshot afterwards, then a diff of the two, all into one output folder.
 * Begin checks the enable switches, rebuilds and serialises the store's edges, runs, drain points,
 * downpipes and link dictionary, collects Generic Model instances whose family name mentions
 * gutter or downpipe, and writes the "before" file. It returns a Session that holds that "before"
 * tree, and Dispose builds the "after" tree the same way. Dispose then diffs the two trees by id
 * and by position key. Every stage catches its own exceptions, so a failed capture leaves the host
 * operation running and only loses files.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using DrateNex;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace CalleBex
{
    /// <summary>
    /// Captures a deep, Revit-verified JSON snapshot of Edit Mode state before a
    /// move / paste / burst / delete operation and after it, then writes a diff
    /// that exposes drift between the add-in's internal bookkeeping and what
    /// Revit actually has:
    ///
    ///   - GutterDataStore (runs/edges/drainPoints/downpipes)  vs
    ///   - FilteredElementCollector (Generic Models in GutterComponents/Downpipes)
    ///
    /// Motivation: user report "moving a gutter connector with the same ID to
    /// a different position creates offsetting phantom heights that propagate
    /// and grow with each move, and older connectors/segments stop moving."
    /// These snapshots let us PROVE (or rule out) that drift is attributable to
    /// GutterDataStore vs. something else (Join Geometry, CleanUpTransitionAreas,
    /// selection weirdness, etc).
    /// </summary>
    public static class EditModeDebugSnapshot
    {
        /// <summary>
        /// Master switch, checked first by IsSnapshotEnabled; when false no other setting can turn
        /// snapshots on and Begin returns the shared no-op session.
        /// </summary>
        public static bool Enabled { get; set; } = true;

        /// <summary>
        /// Handle returned by Begin; disposing it produces the "after" file and the diff, so
        /// callers are expected to wrap the operation in a using block.
        /// </summary>
        public sealed class Session : IDisposable
        {
            /// <summary>
            /// False only for the no-op instance; every other field is left at its default in that
            /// case and is never read.
            /// </summary>
            private readonly bool _active;
            private readonly Document _doc;
            private readonly string _action;
            private readonly DateTime _stamp;
            /// <summary>
            /// The complete "before" tree kept in memory, so Dispose can diff against it without
            /// reading the file back.
            /// </summary>
            private readonly JObject _beforeRoot;
            private readonly string _baseDir;
            /// <summary>
            /// Shared prefix of the three output files, which lets the before, after and diff files
            /// of one session sort together in the folder.
            /// </summary>
            private readonly string _fileStem;
            private bool _disposed;

            /// <summary>
            /// Used only to build NoOp, whose Dispose does nothing.
            /// </summary>
            private Session() { _active = false; }

            /// <summary>
            /// Called only by Begin, after the "before" file has been written successfully.
            /// </summary>
            internal Session(Document doc, string action, DateTime stamp,
                             JObject beforeRoot, string baseDir, string fileStem)
            {
                _active     = true;
                _doc        = doc;
                _action     = action;
                _stamp      = stamp;
                _beforeRoot = beforeRoot;
                _baseDir    = baseDir;
                _fileStem   = fileStem;
            }

            /// <summary>
            /// Writes the "after" snapshot first and the diff second, so if the diff step throws
            /// the folder still holds both full snapshots.
            /// </summary>
            public void Dispose()
            {
                // The _disposed flag makes a second Dispose call a no-op, so the after and diff
                // files are written at most once per session.
                if (!_active || _disposed)
                    return;
                _disposed = true;

                // Any exception in this block is swallowed, so a failed "after" capture never
                // reaches the caller's operation; it just leaves no after or diff file.
                try
                {
                    // Reuses the stamp taken in Begin, so the "after" JSON carries the start time
                    // of the session rather than the time Dispose ran.
                    JObject afterRoot = BuildRoot(_doc, _action, "after", _stamp);
                    File.WriteAllText(
                        Path.Combine(_baseDir, _fileStem + "__after.json"),
                        JsonConvert.SerializeObject(afterRoot, Formatting.Indented));

                    // BuildDiff casts the store sections to JArray/JObject; both trees come from
                    // BuildRoot, so the same keys exist on each side.
                    JObject diff = BuildDiff(_beforeRoot, afterRoot, _action, _stamp);
                    File.WriteAllText(
                        Path.Combine(_baseDir, _fileStem + "__diff.json"),
                        JsonConvert.SerializeObject(diff, Formatting.Indented));
                }
                catch
                {
                    // best-effort diagnostic only
                }
            }

            /// <summary>
            /// Shared inactive session; because its Dispose returns at once, any number of callers
            /// can dispose it without effect.
            /// </summary>
            internal static readonly Session NoOp = new Session();
        }

        // ------------------------------------------------------------------
        // Public entry point
        // ------------------------------------------------------------------

        /// <summary>
        /// Begin a snapshot session. Dispose it after the operation completes --
        /// the "after" snapshot + diff are written at Dispose time so any
        /// rebuild triggered by the caller's Dispose is included.
        /// </summary>
        public static Session Begin(Document doc, string action)
        {
            // When snapshots are off, callers still receive a disposable object, so they can use
            // the same using pattern either way.
            if (!IsSnapshotEnabled())
                return Session.NoOp;

            try
            {
                // A single timestamp feeds both the file stem and the "timestamp" field of every
                // document in the session.
                DateTime stamp = DateTime.Now;
                string baseDir = ResolveOutputDirectory(doc);
                Directory.CreateDirectory(baseDir);
                // Stem layout is the stamp in year-month-day_hour-minute-second-millisecond form,
                // then an underscore, then the sanitised action; for example an action of
                // "move/paste" becomes "move_paste" in the name.
                string stemGts = $"{stamp:yyyy-MM-dd_HH-mm-ss-fff}_{Sanitize(action)}";

                // BuildRoot runs the store's rebuild routines before serialising, so the snapshot
                // itself recomputes runs and components on the lists it is handed.
                JObject root = BuildRoot(doc, action, "before", stamp);
                File.WriteAllText(
                    Path.Combine(baseDir, stemGts + "__before.json"),
                    JsonConvert.SerializeObject(root, Formatting.Indented));

                // The in-memory "before" root is handed to the session for the later diff.
                return new Session(doc, action, stamp, root, baseDir, stemGts);
            }
            catch
            {
                // Any failure (folder creation, serialisation, the rebuild inside BuildRoot)
                // degrades to the no-op session, so no after or diff file will follow.
                return Session.NoOp;
            }
        }

        /// <summary>
        /// Precedence is the static Enabled switch, then the edit window's checkbox when a window
        /// exists, then the config flag.
        /// </summary>
        private static bool IsSnapshotEnabled()
        {
            if (!Enabled)
                return false;
            try
            {
                // When a window exists its setting wins outright, even if the config flag says
                // otherwise; if reading it throws, the config flag is used instead.
                if (EditModeManager.EditWindow != null)
                    return EditModeManager.EditWindow.EnableDebugSnapshots;
            }
            catch
            {
            }
            return GarvetiaConfig.EnableEditModeDebugSnapshot;
        }

        // ------------------------------------------------------------------
        // Snapshot builder
        // ------------------------------------------------------------------

        private static JObject BuildRoot(Document doc, string action, string phase, DateTime stamp)
        {
            // The same builder serves both phases, so the before and after trees always have
            // identical top-level shape: timestamp, action, phase, store and revitGenericModels.
            var root = new JObject();
            root["timestamp"] = stamp.ToString("o");
            root["action"]    = action;
            root["phase"]     = phase;   // "before" | "after"

            // All five collections are fetched before the rebuild below; the serialisation that
            // follows uses these same list and dictionary references.
            List<GutterEdge>   edges              = GutterDataStore.GetEdges();
            List<GutterRun>    runs               = GutterDataStore.GetRuns();
            List<DrainPoint>   drainPoints        = GutterDataStore.GetDrainPoints();
            List<Downpipe>     downpipes          = GutterDataStore.GetDownpipes();
            // The link dictionary captured here is the one serialised, inverted for the Revit
            // section and used for the HasLink flags.
            Dictionary<string, int> links         = GutterDataStore.GetComponentLinks();

            // Rebuild runs + components before serialising so the snapshot
            // captures the CURRENT connectors/segments in each run rather than
            // the last-rebuilt-state stored in the runs, which can be empty
            // or stale.  Without this, the snapshot's components array is
            // empty and any diff between before/after is empty too.
            try
            {
                // With no edges the run rebuild is skipped, but metrics, components and link
                // application still run on whatever runs the store returned.
                if (edges.Count > 0)
                    GutterRunBuilder.RebuildRuns(edges, runs, null);
                GutterRunMetrics.Recompute(runs, edges, drainPoints, null);
                GutterComponentBuilder.Recompute(runs, edges, drainPoints);
                GutterDataStore.ApplyComponentLinks(runs);
                GutterDataStore.ApplyDownpipeLinks(downpipes);
            }
            catch
            {
                // best-effort rebuild -- fall back to stored state on failure
            }

            // Store section mirrors the add-in's own bookkeeping; revitGenericModels below is the
            // document-side view it is compared against.
            var store = new JObject();
            store["edges"]        = SerializeEdges(edges);
            store["runs"]         = SerializeRuns(runs, links);
            store["drainPoints"]  = SerializeDrainPoints(drainPoints);
            store["downpipes"]    = SerializeDownpipes(downpipes);
            store["componentLinks"] = SerializeLinks(links);
            // Health tally is written into each snapshot but is not part of the diff, so compare
            // it by reading the before and after files side by side.
            store["componentLinksHealth"] = BuildComponentLinksHealth(runs, downpipes, links);
            root["store"] = store;

            // A null document yields an empty array here rather than an exception.
            root["revitGenericModels"] = CollectRevitGenericModels(doc, links);
            return root;
        }

        /// <summary>
        /// Flat copy of each edge's fields; StableRep holds the Revit geometry stable
        /// representation string exactly as stored on the edge.
        /// </summary>
        private static JArray SerializeEdges(List<GutterEdge> edges)
        {
            var arr = new JArray();
            foreach (GutterEdge e in edges)
            {
                // CreatedAt uses the round-trip "o" format so timestamps compare exactly in
                // DiffObject.
                arr.Add(new JObject
                {
                    ["Id"]              = e.Id,
                    ["ParentRunId"]     = e.ParentRunId,
                    ["OrderInRun"]      = e.OrderInRun,
                    ["StartX"]          = e.StartX,
                    ["StartY"]          = e.StartY,
                    ["StartZ"]          = e.StartZ,
                    ["EndX"]            = e.EndX,
                    ["EndY"]            = e.EndY,
                    ["EndZ"]            = e.EndZ,
                    ["LengthFeet"]      = e.LengthFeet,
                    ["RoofElementId"]   = e.RoofElementId,
                    ["RoofSideNormalX"] = e.RoofSideNormalX,
                    ["RoofSideNormalY"] = e.RoofSideNormalY,
                    ["DrainPointCount"] = e.DrainPointCount,
                    ["StableRep"]       = e.RevitGeometryStableRepresentation,
                    ["CreatedAt"]       = e.CreatedAt.ToString("o"),
                });
            }
            return arr;
        }

        /// <summary>
        /// Each run becomes one object with summary fields plus its Connectors, Segments and
        /// HighPoints arrays, which FlattenComponents later pulls apart by run Id.
        /// </summary>
        private static JArray SerializeRuns(List<GutterRun> runs, Dictionary<string, int> links)
        {
            var arr = new JArray();
            foreach (GutterRun r in runs)
            {
                var rObj = new JObject();
                rObj["Id"]                 = r.Id;
                rObj["ColorIndex"]         = r.ColorIndex;
                rObj["IsClosed"]           = r.IsClosed;
                rObj["IsBuildBlocked"]     = r.IsBuildBlocked;
                rObj["BuildBlockReason"]   = r.BuildBlockReason;
                rObj["EdgeCount"]          = r.EdgeCount;
                rObj["DrainPointCount"]    = r.DrainPointCount;
                rObj["TotalLengthFeet"]    = r.TotalLengthFeet;
                rObj["MinSlopePercent"]    = r.MinSlopePercent;
                rObj["CreatedAt"]          = r.CreatedAt.ToString("o");

                // Connectors / components -- these are what actually moves.
                var connectors = new JArray();
                // A null collection is written as an empty array, so the flatten and diff steps
                // always find an array under each key.
                if (r.Connectors != null)
                {
                    foreach (IGutterComponent c in r.Connectors)
                        connectors.Add(SerializeComponent(c, links));
                }
                rObj["Connectors"] = connectors;

                var segments = new JArray();
                if (r.Segments != null)
                {
                    foreach (GutterSegment s in r.Segments)
                        segments.Add(SerializeComponent(s, links));
                }
                rObj["Segments"] = segments;

                var highPoints = new JArray();
                if (r.HighPoints != null)
                {
                    // High points are serialised by reflection over all their public members using
                    // JsonSettings, so any property added to HighPoint appears in the snapshot
                    // automatically.
                    foreach (HighPoint hp in r.HighPoints)
                        highPoints.Add(
                            JObject.FromObject(hp, JsonSerializer.Create(JsonSettings)));
                }
                rObj["HighPoints"] = highPoints;

                arr.Add(rObj);
            }
            return arr;
        }

        /// <summary>
        /// Writes the shared component fields, then connector or segment specifics; a component
        /// that is neither gets only the shared fields and no PosKey, so the churn analysis skips
        /// it.
        /// </summary>
        private static JObject SerializeComponent(IGutterComponent c,
                                                   Dictionary<string, int> links)
        {
            var obj = new JObject();
            obj["ComponentId"]  = c.ComponentId;
            obj["SourceKey"]    = c.SourceKey;
            obj["ComponentType"] = c.ComponentType.ToString();
            obj["ParentRunId"]  = c.ParentRunId;
            obj["OrderInRun"]   = c.OrderInRun;
            obj["RevitElementId"] = c.RevitElementId;

            // Link counts only when the dictionary holds a positive element id for this
            // ComponentId; an entry of 0 or below is reported as HasLink false.
            bool hasLink = !string.IsNullOrEmpty(c.ComponentId)
                           && links != null
                           && links.TryGetValue(c.ComponentId, out int linkedId)
                           && linkedId > 0;
            obj["HasLink"]      = hasLink;
            // Components without a usable link get LinkedRevitId -1, so the field is always
            // present and numeric.
            obj["LinkedRevitId"] = hasLink ? links[c.ComponentId] : -1;

            // Connector vs Segment -- either of these gives us position data
            // the drift analysis cares about.
            if (c is GutterConnectorBase conn)
            {
                obj["X"]                     = conn.X;
                obj["Y"]                     = conn.Y;
                obj["Z"]                     = conn.Z;
                obj["RunParameter"]          = conn.RunParameter;
                obj["HalfWidthFeet"]         = conn.HalfWidthFeet;
                obj["IsHighPoint"]           = conn.IsHighPoint;
                obj["ElevationOffsetFeet"]   = conn.ElevationOffsetFeet;
                // Example: a connector whose ComponentType string is "P" at (1.23456, 2, 3.0004)
                // gets the key "P|1.235|2.000|3.000", printed with invariant culture so the
                // decimal point never depends on the machine locale.
                obj["PosKey"]                = BuildPosKey(conn.ComponentType.ToString(),
                                                           conn.X, conn.Y, conn.Z);
                // These type checks are independent ifs, not else-ifs, so every matching subtype
                // adds its own extra field.
                if (conn is GutterEndConnector end)
                    obj["EndKind"]           = end.EndKind.ToString();
                if (conn is GutterAngleConnector ang)
                    obj["AngleDeg"]          = ang.AngleDegrees;
                if (conn is GutterNegativeAngleConnector neg)
                    obj["AngleDeg"]          = neg.AngleDegrees;
                if (conn is DrainConnector drC)
                    obj["SourceDrainPointId"] = drC.SourceDrainPointId;
                if (conn is HighPointConnector hpC)
                    obj["SourceHighPointId"] = hpC.SourceHighPointId;
            }
            else if (c is GutterSegment seg)
            {
                obj["StartX"]                = seg.StartX;
                obj["StartY"]                = seg.StartY;
                obj["StartZ"]                = seg.StartZ;
                obj["EndX"]                  = seg.EndX;
                obj["EndY"]                  = seg.EndY;
                obj["EndZ"]                  = seg.EndZ;
                obj["LengthFeet"]            = seg.LengthFeet;
                obj["StartCutbackFeet"]      = seg.StartCutbackFeet;
                obj["EndCutbackFeet"]        = seg.EndCutbackFeet;
                obj["RunParameterStart"]     = seg.RunParameterStart;
                obj["RunParameterEnd"]       = seg.RunParameterEnd;
                obj["StartConnectorId"]      = seg.StartConnectorId;
                obj["EndConnectorId"]        = seg.EndConnectorId;
                obj["SlopePercent"]          = seg.SlopePercent;
                obj["StartElevationOffsetFeet"] = seg.StartElevationOffsetFeet;
                obj["EndElevationOffsetFeet"]   = seg.EndElevationOffsetFeet;
                obj["ExpectedStockDemand"]   = seg.ExpectedStockDemand;
                obj["ParentEdgeIds"]         = new JArray(seg.ParentEdgeIds ?? new List<string>());
                // Segments are keyed by their midpoint; start (0,0,0) and end (2,4,1) give
                // "Segment|1.000|2.000|0.500".
                obj["PosKey"]                = BuildPosKey(
                    "Segment",
                    (seg.StartX + seg.EndX) * 0.5,
                    (seg.StartY + seg.EndY) * 0.5,
                    (seg.StartZ + seg.EndZ) * 0.5);
            }

            return obj;
        }

        // Quantize to 3 dp (~0.3mm) so noise from the line-basis solver doesn't
        // cause mid-run components to look unlinked just because they were
        // recomputed with a fractional offset.
        private static string BuildPosKey(string type, double x, double y, double z)
            => string.Format(CultureInfo.InvariantCulture, "{0}|{1:F3}|{2:F3}|{3:F3}",
                             type, x, y, z);

        /// <summary>
        /// Drain points are flat records keyed by Id, diffed as-is by DiffArrayById.
        /// </summary>
        private static JArray SerializeDrainPoints(List<DrainPoint> points)
        {
            var arr = new JArray();
            foreach (DrainPoint dp in points)
            {
                arr.Add(new JObject
                {
                    ["Id"]            = dp.Id,
                    ["ParentEdgeId"]  = dp.ParentEdgeId,
                    ["EdgeParameter"] = dp.EdgeParameter,
                    ["RunParameter"]  = dp.RunParameter,
                    ["X"]             = dp.X,
                    ["Y"]             = dp.Y,
                    ["Z"]             = dp.Z,
                    ["RoofElementId"] = dp.RoofElementId,
                });
            }
            return arr;
        }

        /// <summary>
        /// Downpipes carry both their store Id and their ComponentId; the diff matches them on Id,
        /// while the health tally uses ComponentId.
        /// </summary>
        private static JArray SerializeDownpipes(List<Downpipe> downpipes)
        {
            var arr = new JArray();
            foreach (Downpipe d in downpipes)
            {
                var obj = new JObject();
                obj["Id"]                     = d.Id;
                obj["ComponentId"]            = d.ComponentId;
                obj["SourceKey"]              = d.SourceKey;
                obj["ParentDrainPointId"]     = d.ParentDrainPointId;
                obj["ParentRunId"]            = d.ParentRunId;
                obj["DrainConnectorComponentId"] = d.DrainConnectorComponentId;
                obj["TopX"]                   = d.TopX;
                obj["TopY"]                   = d.TopY;
                obj["TopZ"]                   = d.TopZ;
                obj["HorizontalReachFeet"]    = d.HorizontalReachFeet;
                obj["VerticalLengthFeet"]     = d.VerticalLengthFeet;
                obj["RevitFamilyInstanceId"]  = d.RevitFamilyInstanceId;

                // A5: pick up any face-hosting link fields added to Downpipe
                // via reflection so we stay compatible when the model grows
                // (e.g. WallDirX/Y/Z, HostHeightFeet) without a compile
                // dependency on fields that may not exist on every build.
                try
                {
                    // Looks up public properties by name; names the type lacks are simply skipped,
                    // and an exception abandons the rest of the loop for this downpipe while the
                    // downpipe itself is still added.
                    Type dt = d.GetType();
                    foreach (string name in new string[] {
                        "WallDirX", "WallDirY", "WallDirZ"
                    })
                    {
                        var pi = dt.GetProperty(name);
                        if (pi != null)
                            obj[name] = new JValue(pi.GetValue(d));
                    }
                }
                catch { }
                arr.Add(obj);
            }
            return arr;
        }

        /// <summary>
        /// A null dictionary becomes an empty object, so DiffObject always receives a JObject.
        /// </summary>
        private static JObject SerializeLinks(Dictionary<string, int> links)
        {
            var obj = new JObject();
            if (links == null)
                return obj;
            // Keys are written in ordinal order, so two snapshots with the same links produce
            // identical text.
            foreach (KeyValuePair<string, int> kv in links.OrderBy(k => k.Key, StringComparer.Ordinal))
                obj[kv.Key] = kv.Value;
            return obj;
        }

        /// <summary>
        /// Diagnostic tally of whether the persisted ComponentId -> RevitElementId
        /// dictionary matches the component ids actually alive on live runs /
        /// downpipes. A mismatch here is the core of T6: ApplyComponentLinks
        /// prunes dangling entries, and GetComponentLinks no longer backfills,
        /// so a component whose rebuilt ComponentId changed after Join Geometry
        /// now shows up as "link missing for this component" (the gutter
        /// unglues) instead of "link exists but points at a different Revit
        /// element" (the gutter moves the wrong fitting). Either way we still
        /// want visibility into whether it has started happening.
        /// </summary>
        private static JObject BuildComponentLinksHealth(List<GutterRun> runs,
                                                          List<Downpipe> downpipes,
                                                          Dictionary<string, int> links)
        {
            // Example: links {A:5, B:0, C:7} with live ids {A, D} gives totalLinks 3, validLinks
            // 1, danglingLinks 1 (C), liveComponents 2, linkedComponents 1, unlinkedComponents 1.
            var health = new JObject();
            // A null dictionary is treated as empty, so every live component counts as unlinked.
            links = links ?? new Dictionary<string, int>();

            // Collect every live ComponentId.
            var alive = new HashSet<string>(StringComparer.Ordinal);
            if (runs != null)
            {
                foreach (GutterRun r in runs)
                {
                    if (r?.Connectors != null)
                        foreach (IGutterComponent c in r.Connectors)
                            if (!string.IsNullOrEmpty(c.ComponentId))
                                alive.Add(c.ComponentId);
                    if (r?.Segments != null)
                        foreach (GutterSegment s in r.Segments)
                            if (!string.IsNullOrEmpty(s.ComponentId))
                                alive.Add(s.ComponentId);
                }
            }
            if (downpipes != null)
                foreach (Downpipe d in downpipes)
                    if (d != null && !string.IsNullOrEmpty(d.ComponentId))
                        alive.Add(d.ComponentId);

            int validLinks = 0;
            var dangling = new JArray();
            foreach (KeyValuePair<string, int> kv in links)
            {
                // Entries of 0 or below count toward totalLinks but neither as valid nor as
                // dangling.
                if (kv.Value <= 0)
                    continue;
                if (alive.Contains(kv.Key)) { validLinks++; continue; }
                // The id list is capped at 30 to bound file size; danglingLinks below still
                // reports the full count.
                if (dangling.Count < 30) dangling.Add(kv.Key);
            }

            // Counted from the component side: a live id counts only if its own dictionary entry
            // is positive.
            int linkedComponents = 0;
            foreach (string id in alive)
                if (links.TryGetValue(id, out int lid) && lid > 0)
                    linkedComponents++;

            health["totalLinks"]        = links.Count;
            health["validLinks"]        = validLinks;
            // Positive-valued entries minus the valid ones, clamped at zero; with the example
            // above that is 2 - 1 = 1.
            health["danglingLinks"]     = Math.Max(0, links.Values.Count(v => v > 0) - validLinks);
            health["liveComponents"]    = alive.Count;
            health["linkedComponents"]  = linkedComponents;
            health["unlinkedComponents"] = alive.Count - linkedComponents;
            health["danglingComponentIds"] = dangling;
            return health;
        }

        /// <summary>
        /// Returns one object per gutter or downpipe family instance, each tagged with the
        /// component ids whose link points at it.
        /// </summary>
        private static JArray CollectRevitGenericModels(Document doc,
                                                        Dictionary<string, int> links)
        {
            var arr = new JArray();
            // Without a document there is nothing to collect, and the diff then compares empty
            // arrays.
            if (doc == null)
                return arr;

            // Invert links: elementId -> list of componentIds that claim it.
            var elementIdToComponentIds = new Dictionary<int, List<string>>();
            if (links != null)
            {
                foreach (KeyValuePair<string, int> kv in links)
                {
                    // Every entry is inverted, including zero or negative values, so several
                    // component ids can share one element id key and each instance lists all its
                    // claimants.
                    if (!elementIdToComponentIds.TryGetValue(kv.Value, out List<string> list))
                        elementIdToComponentIds[kv.Value] = list = new List<string>();
                    list.Add(kv.Key);
                }
            }

            try
            {
                // Restricting to Generic Model family instances keeps the scan to the category
                // these components are placed in; the family name filter below narrows it further.
                var all = new FilteredElementCollector(doc)
                    .OfCategory(BuiltInCategory.OST_GenericModel)
                    .OfClass(typeof(FamilyInstance))
                    .Cast<FamilyInstance>();

                foreach (FamilyInstance fi in all)
                {
                    // Instances without a resolvable symbol or family are skipped rather than
                    // serialised half-empty.
                    if (fi?.Symbol?.Family == null)
                        continue;
                    string famName = fi.Symbol.Family.Name ?? string.Empty;
                    string low = famName.ToLowerInvariant();
                    // Case-insensitive substring match on the family name, so a family named "Box
                    // Gutter Corner" or "DOWNPIPE" both qualify.
                    if (!low.Contains("gutter") && !low.Contains("downpipe"))
                        continue;
                    arr.Add(SerializeFamilyInstance(fi, famName, elementIdToComponentIds));
                }
            }
            catch
            {
                // ignore collector failures, snapshot still useful
            }
            return arr;
        }

        /// <summary>
        /// Parameter names are matched case-insensitively against Definition.Name, so only these
        /// instance parameters are copied into "params".
        /// </summary>
        private static readonly HashSet<string> RevitParamWhitelist
            = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "Offset From Host",
            "Elevation from Level",
            "Schedule Level",
            "Level",
            "Host",
            "Moves With Nearby Elements",
            // Generic-model Parameter("X") / Parameter("H") toggles set by
            // GutterComponentBuilder for circular vs rectangular downpipes --
            // including these lets the bug-report JSON explain why some
            // downpipe family instances were created/deleted on a Join.
            "Start cutback",
            "End cutback",
            "Slope percentage",
            "H",
            "X",
        };

        /// <summary>
        /// Builds one element's record: identity, claiming component ids, placement, host,
        /// whitelisted parameters and level elevation, each section guarded on its own so one
        /// failure leaves the others intact.
        /// </summary>
        private static JObject SerializeFamilyInstance(FamilyInstance fi,
                                                        string famName,
                                                        Dictionary<int, List<string>> elementIdToComponentIds)
        {
            // The element id is narrowed to int, the same type used for the link dictionary's
            // values and for the inverted lookup below.
            int elementId = (int)fi.Id.Value;
            var obj = new JObject();
            obj["elementId"]  = elementId;
            obj["familyName"] = famName;
            obj["typeName"]   = fi.Symbol?.Name;

            var linked = new JArray();
            if (elementIdToComponentIds.TryGetValue(elementId, out List<string> ids))
                foreach (string id in ids) linked.Add(id);
            obj["linkedComponentIds"] = linked;
            // True when no link entry, of any value, names this element id.
            obj["isOrphan"] = linked.Count == 0;

            // Location -- this is the empirical ground truth we're testing
            // against. If GutterDataStore says a component is "at (0,5,8)" but
            // Revit's FamilyInstance.Location.Point says it's at (0,13,8), the
            // drift theory is confirmed.
            var loc = new JObject();
            try
            {
                // Point-based instances record position, rotation about Z and the facing and hand
                // vectors; curve-based ones record the curve's two end points and its length.
                if (fi.Location is LocationPoint lp)
                {
                    loc["kind"] = "point";
                    loc["pos"]  = XYZToJson(lp.Point);
                    loc["rotZ"] = lp.Rotation;
                    if (fi.FacingOrientation != null)
                        loc["facing"] = XYZToJson(fi.FacingOrientation);
                    if (fi.HandOrientation != null)
                        loc["hand"]   = XYZToJson(fi.HandOrientation);
                }
                else if (fi.Location is LocationCurve lc && lc.Curve != null)
                {
                    loc["kind"]   = "line";
                    loc["start"]  = XYZToJson(lc.Curve.GetEndPoint(0));
                    loc["end"]    = XYZToJson(lc.Curve.GetEndPoint(1));
                    loc["length"] = lc.Curve.Length;
                }
                else
                {
                    // Any other location type is recorded only by its CLR type name, or "null"
                    // when the instance has no location.
                    loc["kind"] = fi.Location?.GetType().Name ?? "null";
                }
            }
            catch (Exception ex)
            {
                // The message is kept in the JSON and the exception is also sent to the shared
                // error log under code EDIT-008; snapshot building then continues.
                loc["error"] = ex.Message;
                ErrorLog.ReportError("EDIT-008", "EditModeDebugSnapshot.Location", ex);
            }
            obj["location"] = loc;

            // Host (wall/roof id) for the curve-hosted gutter families.
            try
            {
                // The host id is written only when a host exists, so unhosted instances simply
                // lack the key.
                if (fi.Host != null)
                    obj["hostId"] = (int)fi.Host.Id.Value;
            }
            catch { }

            // Whitelist a handful of params Edit Mode actually touches.
            var paramsObj = new JObject();
            try
            {
                // Each parameter whose name is on the whitelist is read through
                // ReadParameterValue; a later parameter with the same name overwrites an earlier
                // one.
                foreach (Parameter p in fi.Parameters)
                {
                    if (p?.Definition == null) continue;
                    string n = p.Definition.Name;
                    if (!RevitParamWhitelist.Contains(n)) continue;
                    paramsObj[n] = ReadParameterValue(p);
                }
                // Also grab the implicit built-in Offset From Host so we have
                // it even when the family label differs ("Offset", "Add Height"...).
                Parameter offHost = fi.get_Parameter(BuiltInParameter.INSTANCE_FREE_HOST_OFFSET_PARAM);
                // The built-in host offset is added only if a whitelisted parameter did not
                // already supply "Offset From Host".
                if (offHost != null && !paramsObj.ContainsKey("Offset From Host"))
                    paramsObj["Offset From Host"] = ReadParameterValue(offHost);

                // Level/base elevation (the underlying Level element's Elevation
                // property is what "Base at Story" resolves against). A family
                // instance with LevelId = <a level> and
                // INSTANCE_SCHEDULE_ONLY_LEVEL_PARAM = 13.5 is STACKED upward,
                // which is the exact phantom the log report describes: the
                // computed book elevation is correct but the element Revit is
                // actually drawing is Roof Face + 13.5.
                try
                {
                    // Level resolution order is LevelId, then the family level parameter, then the
                    // schedule base level parameter, taking the first that yields a positive id.
                    ElementId levelId = fi.LevelId;
                    if (levelId == null || levelId.Value <= 0)
                    {
                        var lvlParam = fi.get_Parameter(BuiltInParameter.FAMILY_LEVEL_PARAM)
                                       ?? fi.get_Parameter(BuiltInParameter.SCHEDULE_BASE_LEVEL_PARAM);
                        if (lvlParam != null) levelId = lvlParam.AsElementId();
                    }
                    if (levelId != null && levelId.Value > 0)
                    {
                        Level lvl = fi.Document.GetElement(levelId) as Level;
                        if (lvl != null)
                        {
                            // Underscore-prefixed keys mark derived values so they are not
                            // mistaken for real parameter names.
                            paramsObj["_LevelElevation"] = lvl.Elevation;
                            paramsObj["_LevelName"] = lvl.Name ?? string.Empty;
                        }
                    }
                }
                catch { }
            }
            catch { }
            obj["params"] = paramsObj;

            return obj;
        }

        /// <summary>
        /// Converts one parameter to a JSON token by its storage type; any exception while reading
        /// yields a JSON null instead of failing the instance.
        /// </summary>
        private static JToken ReadParameterValue(Parameter p)
        {
            try
            {
                switch (p.StorageType)
                {
                    case StorageType.Double:    return new JValue(p.AsDouble());
                    // Integer values are widened to long so they share a JSON numeric type with
                    // the ElementId case below.
                    case StorageType.Integer:   return new JValue((long)p.AsInteger());
                    case StorageType.String:    return new JValue(p.AsString() ?? string.Empty);
                    // ElementId parameters record the raw numeric id, or -1 when AsElementId
                    // returns null.
                    case StorageType.ElementId: return new JValue(p.AsElementId()?.Value ?? -1L);
                    default:                    return new JValue(p.AsValueString() ?? string.Empty);
                }
            }
            catch
            {
                // A null here marks a parameter that existed but could not be read, distinct from
                // one that was never captured.
                return JValue.CreateNull();
            }
        }

        /// <summary>
        /// Lowercase x/y/z keys distinguish Revit-side coordinates from the capitalised store
        /// fields.
        /// </summary>
        private static JObject XYZToJson(XYZ p)
            => new JObject { ["x"] = p.X, ["y"] = p.Y, ["z"] = p.Z };

        // ------------------------------------------------------------------
        // Diff
        // ------------------------------------------------------------------

        private static JObject BuildDiff(JObject before, JObject after, string action, DateTime stamp)
        {
            // The diff's timestamp is the session's start stamp, matching the before and after
            // files.
            var diff = new JObject();
            diff["timestamp"] = stamp.ToString("o");
            diff["action"]    = action;

            var storeDiff = new JObject();
            // Edges, drain points and downpipes are matched on their store Id; runs get the
            // run-level and component-level treatment in DiffRuns.
            storeDiff["edges"]        = DiffArrayById(
                (JArray)before["store"]["edges"],
                (JArray)after ["store"]["edges"],
                "Id");
            storeDiff["runs"]         = DiffRuns(
                (JArray)before["store"]["runs"],
                (JArray)after ["store"]["runs"]);
            storeDiff["drainPoints"]  = DiffArrayById(
                (JArray)before["store"]["drainPoints"],
                (JArray)after ["store"]["drainPoints"],
                "Id");
            storeDiff["downpipes"]    = DiffArrayById(
                (JArray)before["store"]["downpipes"],
                (JArray)after ["store"]["downpipes"],
                "Id");
            // Link changes are reported per key, so a component whose element id changed shows
            // before and after values, and a new or removed key shows null on one side.
            storeDiff["componentLinks"] = DiffObject(
                (JObject)before["store"]["componentLinks"],
                (JObject)after ["store"]["componentLinks"]);
            diff["store"] = storeDiff;

            // Revit instances are matched on elementId, so a deleted-and-recreated instance
            // appears as one removal plus one addition.
            diff["revitGenericModels"] = DiffArrayById(
                (JArray)before["revitGenericModels"],
                (JArray)after ["revitGenericModels"],
                "elementId");

            return diff;
        }

        /// <summary>
        /// Produces three views of the runs: run objects by Id, components flattened across runs by
        /// ComponentId, and position-keyed churn.
        /// </summary>
        private static JObject DiffRuns(JArray before, JArray after)
        {
            // Treat runs specially: a moved component changes the run.Connectors
            // array which we want to see. Use outer-id diff plus per-run the
            // connectors/segments diff by ComponentId.
            var result = new JObject
            {
                ["runs"] = DiffArrayById(before, after, "Id"),
            };
            // Flattening turns each connector and segment into a top-level entry, so a component
            // that moves between runs shows as modified with a changed __runId rather than as
            // removed and added.
            JArray flatBefore = FlattenComponents(before);
            JArray flatAfter  = FlattenComponents(after);
            // Components whose ComponentId changes appear here as one removal plus one addition;
            // the churn step below pairs such cases up by position.
            result["components"] = DiffArrayById(flatBefore, flatAfter, "ComponentId");

            // Churn analysis: a connector that was "moved" under the old code is
            // really "removed + added" (BuildRunConnectors used to Remove and
            // recreate the component every rebuild). Detect that by following
            // the stable PosKey across the before/after CopyofConnector sets --
            // same position, different (new) ComponentId. Also call out which of
            // those positions held a GutterComponentLinks entry pre-rebuild,
            // which is the concrete evidence that the component lost its link
            // and fell back to the phantom "create new connector" path.
            result["churn"] = DiffComponentChurn(flatBefore, flatAfter);

            return result;
        }

        /// <summary>
        /// Reports which connectors/segments were re-identified between the
        /// before/after snapshots by position (PosKey) rather than id.
        /// Revit-authoritative "actual" lives at the position; the add-in id
        /// changes across a rebuild purely because BuildRunConnectors wipes
        /// and re-creates the component each time. If the link dictionary
        /// has no entry for the pre-rebuild id, the link is lost and a
        /// subsequent sync would place a new Generic Model instead of
        /// editing the old one.
        /// </summary>
        private static JObject DiffComponentChurn(JArray before, JArray after)
        {
            // Both indexes keep the first component seen for each PosKey, so of two components
            // quantised to the same key only the earlier one takes part.
            Dictionary<string, JObject> beforeByPos = IndexByField(before, "PosKey");
            Dictionary<string, JObject> afterByPos  = IndexByField(after,  "PosKey");

            var items = new JArray();
            int linkedChurn = 0;
            foreach (KeyValuePair<string, JObject> kv in beforeByPos)
            {
                // Positions present on only one side are ignored here; they already show up as
                // added or removed in the components diff.
                if (!afterByPos.TryGetValue(kv.Key, out JObject aftComp)) continue;
                string oldId = (string)kv.Value["ComponentId"];
                string newId = (string)aftComp   ["ComponentId"];
                // Same position and same id means the component stayed put under its identity,
                // which is not churn.
                if (string.Equals(oldId, newId, StringComparison.Ordinal)) continue;

                // HasLink is read defensively, so a missing or non-boolean value counts as no
                // link.
                bool oldHadLink = kv.Value["HasLink"] is JToken t
                                  && t.Type == JTokenType .Boolean
                                  && (bool)kv.Value["HasLink"];
                if (oldHadLink) linkedChurn++;

                items.Add(new JObject
                {
                    ["PosKey"]        = kv.Key,
                    ["ComponentType"] = kv.Value["ComponentType"],
                    ["oldComponentId"] = oldId,
                    ["newComponentId"] = newId,
                    ["oldHadLink"]    = oldHadLink,
                    ["oldLinkedRevitId"] = kv.Value["LinkedRevitId"] ?? (JToken)(new JValue(-1L)),
                });
            }

            // Example: a key holding id "c1" before and "c9" after, with HasLink true before,
            // gives count 1 and linkedChurn 1.
            return new JObject
            {
                ["count"]       = items.Count,
                ["linkedChurn"] = linkedChurn,
                ["summary"]     = $"churned={items.Count} (with persisted link={linkedChurn}) — these are reconciled by position, not deleted",
                ["items"]       = items,
            };
        }

        /// <summary>
        /// Position index used only by the churn analysis; entries with a missing or null field are
        /// left out.
        /// </summary>
        private static Dictionary<string, JObject> IndexByField(JArray arr, string field)
        {
            var result = new Dictionary<string, JObject>(StringComparer.Ordinal);
            if (arr == null) return result;
            foreach (JObject item in arr.OfType<JObject>())
            {
                JToken tok = item[field];
                if (tok == null || tok.Type == JTokenType.Null) continue;
                string key = tok.ToString();
                // First occurrence wins, unlike IndexById, where a later item replaces an earlier
                // one.
                if (!result.ContainsKey(key)) result[key] = item;
            }
            return result;
        }

        /// <summary>
        /// Returns copies of every connector and segment from every run, each tagged with the Id of
        /// the run it came from.
        /// </summary>
        private static JArray FlattenComponents(JArray runs)
        {
            var result = new JArray();
            if (runs == null) return result;
            foreach (JObject run in runs.OfType<JObject>())
            {
                // A run without an Id gives a null __runId, and every component from that run
                // carries the null.
                string runId = (string)run["Id"];
                foreach (JObject c in ((JArray)(run["Connectors"] ?? new JArray()))
                                     .OfType<JObject>())
                {
                    // The copy keeps the added __runId off the run's own Connectors and Segments
                    // objects in the snapshot tree.
                    var cloned = (JObject)((JToken)c).DeepClone();
                    cloned["__runId"] = runId;
                    result.Add(cloned);
                }
                foreach (JObject s in ((JArray)(run["Segments"] ?? new JArray()))
                                     .OfType<JObject>())
                {
                    var cloned = (JObject)((JToken)s).DeepClone();
                    cloned["__runId"] = runId;
                    result.Add(cloned);
                }
            }
            return result;
        }

        /// <summary>
        /// Sorts entries into added, removed and modified by the named id field; entries without
        /// that field are invisible to all three lists.
        /// </summary>
        private static JObject DiffArrayById(JArray before, JArray after, string idField)
        {
            // Null inputs become empty arrays, so a section missing on one side reports every
            // entry of the other as added or removed.
            before = before ?? new JArray();
            after  = after  ?? new JArray();

            var bIndex = IndexById(before, idField);
            var aIndex = IndexById(after,  idField);

            var added   = new JArray();
            var removed = new JArray();
            var changed = new JArray();

            foreach (KeyValuePair<string, JObject> kv in aIndex)
            {
                if (!bIndex.ContainsKey(kv.Key))
                    added.Add(kv.Value);
            }
            foreach (KeyValuePair<string, JObject> kv in bIndex)
            {
                if (!aIndex.ContainsKey(kv.Key))
                    removed.Add(kv.Value);
            }
            // Only ids present on both sides are compared field by field; each modified record
            // holds just the differing keys.
            foreach (KeyValuePair<string, JObject> kv in bIndex)
            {
                if (!aIndex.TryGetValue(kv.Key, out JObject aftEntry))
                    continue;
                JObject delta = DiffObject(kv.Value, aftEntry);
                // An entry whose fields are all deep-equal produces an empty delta and is left out
                // of "modified".
                if (delta.HasValues)
                {
                    changed.Add(new JObject
                    {
                        [idField]   = kv.Key,
                        ["changes"] = delta,
                    });
                }
            }

            return new JObject
            {
                ["added"]   = added,
                ["removed"] = removed,
                ["modified"] = changed,
                ["summary"] = $"added={added.Count}, removed={removed.Count}, modified={changed.Count}",
            };
        }

        /// <summary>
        /// Ids are compared as strings via ToString, so the numeric elementId 123 and the string
        /// "123" are the same key.
        /// </summary>
        private static Dictionary<string, JObject> IndexById(JArray arr, string idField)
        {
            var result = new Dictionary<string, JObject>(StringComparer.Ordinal);
            foreach (JObject item in arr.OfType<JObject>())
            {
                JToken idTok = item[idField];
                // Items lacking the id field, or holding a null id, are skipped.
                if (idTok == null || idTok.Type == JTokenType.Null) continue;
                string key = idTok.ToString();
                // Duplicate ids keep the last item, so a repeated id in one snapshot hides the
                // earlier entry from the diff.
                result[key] = item;
            }
            return result;
        }

        /// <summary>
        /// Compares two objects over the union of their top-level keys, in ordinal key order; a
        /// nested array or object that differs is reported whole rather than recursed into.
        /// </summary>
        private static JObject DiffObject(JObject before, JObject after)
        {
            var result = new JObject();
            before = before ?? new JObject();
            after  = after  ?? new JObject();

            // Example: {X:1,Y:2} against {X:1,Y:3,Z:4} yields Y with before 2 and after 3, and Z
            // with before null and after 4.
            var keys = new HashSet<string>(StringComparer.Ordinal);
            foreach (JProperty p in before.Properties()) keys.Add(p.Name);
            foreach (JProperty p in after.Properties())  keys.Add(p.Name);

            foreach (string key in keys.OrderBy(k => k, StringComparer.Ordinal))
            {
                JToken bVal = before[key];
                JToken aVal = after[key];
                // DeepEquals compares values and structure, so a double that changes only in a
                // late decimal place still counts as a change.
                if (!JToken.DeepEquals(bVal, aVal))
                {
                    result[key] = new JObject
                    {
                        ["before"] = bVal ?? JValue.CreateNull(),
                        ["after"]  = aVal ?? JValue.CreateNull(),
                    };
                }
            }
            return result;
        }

        // ------------------------------------------------------------------
        // Path / file helpers
        // ------------------------------------------------------------------

        private static string ResolveOutputDirectory(Document doc)
        {
            try
            {
                // An unsaved document has an empty PathName, which sends output to the temp
                // folder.
                string modelPath = doc?.PathName;
                if (!string.IsNullOrEmpty(modelPath))
                {
                    string dir = Path.GetDirectoryName(modelPath);
                    // Files are written to a GarvetiaDebug folder next to the model, but only when
                    // the model's folder still exists.
                    if (!string.IsNullOrEmpty(dir) && Directory.Exists(dir))
                        return Path.Combine(dir, "GarvetiaDebug");
                }
            }
            catch
            {
            }
            // Fallback used when the model has no path, its folder is gone, or resolving the path
            // throws; Begin creates whichever folder is chosen.
            return Path.Combine(Path.GetTempPath(), "GarvetiaDebug");
        }

        /// <summary>
        /// Swaps each character that is invalid in file names for an underscore, so the action text
        /// can be used directly in the file stem.
        /// </summary>
        private static string Sanitize(string s)
        {
            // A null or empty action becomes "unknown" so the stem never ends with a bare
            // underscore.
            if (string.IsNullOrEmpty(s)) return "unknown";
            char[] invalid = Path.GetInvalidFileNameChars();
            var chars = s.ToCharArray();
            for (int i = 0; i < chars.Length; i++)
                if (Array.IndexOf(invalid, chars[i]) >= 0)
                    chars[i] = '_';
            return new string(chars);
        }

        /// <summary>
        /// Used only for reflection-based HighPoint serialisation; nulls and default values are
        /// kept so every property appears, and reference loops are skipped rather than thrown.
        /// </summary>
        private static readonly JsonSerializerSettings JsonSettings = new JsonSerializerSettings
        {
            NullValueHandling     = NullValueHandling.Include,
            DefaultValueHandling  = DefaultValueHandling.Include,
            ReferenceLoopHandling = ReferenceLoopHandling.Ignore,
            Formatting            = Formatting.Indented,
        };
    }
}
