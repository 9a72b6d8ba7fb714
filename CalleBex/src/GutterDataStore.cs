/*
 * Keeps gutter edges, drain points, runs, downpipes and a component-link map as static cached
 * collections, each mirrored as a compact JSON string in a Param under GarvetiaConfig.Params. Each
 * Get method re-reads its Param and replaces the cached property. Each Set method replaces the
 * cache and rewrites the Param's Value, but nothing reaches storage until PersistToDataStorage
 * calls GarvetiaConfig.SaveParams. The link map ties string component ids to integer ids.
 * ApplyComponentLinks and ApplyDownpipeLinks copy those ids onto run parts and downpipes, and
 * ExtractOrphanedRevitIds prunes the map against the surviving runs and drain points.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DrateNex;
using Newtonsoft.Json;

namespace CalleBex
{
    /// <summary>
    /// Persists gutter data in Garvetia internal params.
    /// </summary>
    public static class GutterDataStore
    {
        /// <summary>
        /// The five cached collections start empty and are swapped for new objects on every Get or
        /// Set call, so a reference a caller kept from an earlier call may no longer be the one
        /// held here.
        /// </summary>
        public static List<GutterEdge> Edges { get; private set; } = new List<GutterEdge>();
        public static List<DrainPoint> Points { get; private set; } = new List<DrainPoint>();
        public static List<GutterRun> Runs { get; private set; } = new List<GutterRun>();
        public static List<Downpipe> Downpipes { get; private set; } = new List<Downpipe>();
        public static Dictionary<string, int> ComponentLinks { get; private set; } = new Dictionary<string, int>();

        // ================= Edges =================

        public static List<GutterEdge> GetEdges()
        {
            // Both ?. steps let a missing Params object or a missing Param read as no data, unlike
            // the setters; null, empty and whitespace text all yield a fresh empty list.
            string json = GarvetiaConfig.Params?.GutterEdgesJson?.Value;
            if (string.IsNullOrWhiteSpace(json))
            {
                Edges = new List<GutterEdge>();
                return Edges;
            }

            // JSON text "null" deserializes to null, hence the fallback to an empty list;
            // malformed JSON is not caught here, so Newtonsoft's exception reaches the caller and
            // Edges keeps its previous value.
            Edges = JsonConvert.DeserializeObject<List<GutterEdge>>(json) ?? new List<GutterEdge>();
            return Edges;
        }

        public static void SetEdges(List<GutterEdge> edges)
        {
            // The cache holds the caller's own list object rather than a copy, so later edits to
            // that list show up in Edges but not in the stored JSON until a Set method runs again.
            Edges = edges ?? new List<GutterEdge>();
            // Setters dereference GarvetiaConfig.Params without a null check, so Params must
            // already exist. Only the individual Param is created here, with Name matching the
            // property name.
            if (GarvetiaConfig.Params.GutterEdgesJson == null)
                GarvetiaConfig.Params.GutterEdgesJson = new Param { Name = "GutterEdgesJson" };

            GarvetiaConfig.Params.GutterEdgesJson.Value = JsonConvert.SerializeObject(Edges, Formatting.None);
        }

        // ================= Drain Points =================

        public static List<DrainPoint> GetDrainPoints()
        {
            string json = GarvetiaConfig.Params?.DrainPointsJson?.Value;
            if (string.IsNullOrWhiteSpace(json))
            {
                Points = new List<DrainPoint>();
                return Points;
            }

            Points = JsonConvert.DeserializeObject<List<DrainPoint>>(json) ?? new List<DrainPoint>();
            return Points;
        }

        public static void SetDrainPoints(List<DrainPoint> points)
        {
            Points = points ?? new List<DrainPoint>();
            if (GarvetiaConfig.Params.DrainPointsJson == null)
                GarvetiaConfig.Params.DrainPointsJson = new Param { Name = "DrainPointsJson" };

            GarvetiaConfig.Params.DrainPointsJson.Value = JsonConvert.SerializeObject(Points, Formatting.None);
        }

        // ================= Runs =================

        public static List<GutterRun> GetRuns()
        {
            string json = GarvetiaConfig.Params?.GutterRunsJson?.Value;
            if (string.IsNullOrWhiteSpace(json))
            {
                Runs = new List<GutterRun>();
                return Runs;
            }

            Runs = JsonConvert.DeserializeObject<List<GutterRun>>(json) ?? new List<GutterRun>();
            return Runs;
        }

        public static void SetRuns(List<GutterRun> runs)
        {
            Runs = runs ?? new List<GutterRun>();
            if (GarvetiaConfig.Params.GutterRunsJson == null)
                GarvetiaConfig.Params.GutterRunsJson = new Param { Name = "GutterRunsJson" };

            GarvetiaConfig.Params.GutterRunsJson.Value = JsonConvert.SerializeObject(Runs, Formatting.None);
        }

        // ================= Downpipes =================

        public static List<Downpipe> GetDownpipes()
        {
            string json = GarvetiaConfig.Params?.DownpipesJson?.Value;
            if (string.IsNullOrWhiteSpace(json))
            {
                Downpipes = new List<Downpipe>();
                return Downpipes;
            }

            // Unlike the other getters, a non-empty read also stamps link ids onto each downpipe,
            // and that call re-reads the stored map, so it replaces the ComponentLinks cache as a
            // side effect; the empty-JSON branch skips it.
            Downpipes = JsonConvert.DeserializeObject<List<Downpipe>>(json) ?? new List<Downpipe>();
            ApplyDownpipeLinks(Downpipes);
            return Downpipes;
        }

        public static void SetDownpipes(List<Downpipe> downpipes)
        {
            Downpipes = downpipes ?? new List<Downpipe>();
            if (GarvetiaConfig.Params.DownpipesJson == null)
                GarvetiaConfig.Params.DownpipesJson = new Param { Name = "DownpipesJson" };

            GarvetiaConfig.Params.DownpipesJson.Value = JsonConvert.SerializeObject(Downpipes, Formatting.None);
        }

        // ================= Component Links =================

        public static Dictionary<string, int> GetComponentLinks()
        {
            string json = GarvetiaConfig.Params?.ComponentLinksJson?.Value;
            if (string.IsNullOrWhiteSpace(json))
            {
                ComponentLinks = new Dictionary<string, int>();
                return ComponentLinks;
            }

            ComponentLinks = JsonConvert.DeserializeObject<Dictionary<string, int>>(json) ?? new Dictionary<string, int>();
            return ComponentLinks;
        }

        public static void SetComponentLinks(Dictionary<string, int> links)
        {
            ComponentLinks = links ?? new Dictionary<string, int>();
            if (GarvetiaConfig.Params.ComponentLinksJson == null)
                GarvetiaConfig.Params.ComponentLinksJson = new Param { Name = "ComponentLinksJson" };

            GarvetiaConfig.Params.ComponentLinksJson.Value = JsonConvert.SerializeObject(ComponentLinks, Formatting.None);
        }

        /// <summary>
        /// Overwrites RevitElementId on every connector, segment and flashing segment of each run
        /// from a fresh read of the stored map, so unsaved edits made directly to the
        /// ComponentLinks dictionary are discarded first. With stored links {"c1": 512}, a
        /// connector with ComponentId "c1" gets 512 and one with "c2" gets -1. A null part
        /// collection is skipped, but each ComponentId looked up must be non-null, since
        /// Dictionary.TryGetValue throws on a null key.
        /// </summary>
        public static void ApplyComponentLinks(IEnumerable<GutterRun> runs)
        {
            if (runs == null)
                return;

            var links = GetComponentLinks();
            foreach (var run in runs)
            {
                if (run.Connectors != null)
                {
                    foreach (var c in run.Connectors)
                    {
                        c.RevitElementId = links.TryGetValue(c.ComponentId, out var elementId) ? elementId : -1;
                    }
                }
                if (run.Segments != null)
                {
                    foreach (var seg in run.Segments)
                    {
                        seg.RevitElementId = links.TryGetValue(seg.ComponentId, out var elementId) ? elementId : -1;
                    }
                }
                if (run.FlashingSegments != null)
                {
                    foreach (var fs in run.FlashingSegments)
                    {
                        fs.RevitElementId = links.TryGetValue(fs.ComponentId, out var elementId) ? elementId : -1;
                    }
                }
            }
        }

        /// <summary>
        /// Same lookup as ApplyComponentLinks, writing RevitFamilyInstanceId and using -1 when a
        /// downpipe's ComponentId has no entry.
        /// </summary>
        public static void ApplyDownpipeLinks(IEnumerable<Downpipe> downpipes)
        {
            if (downpipes == null)
                return;

            var links = GetComponentLinks();
            foreach (var dp in downpipes)
            {
                dp.RevitFamilyInstanceId = links.TryGetValue(dp.ComponentId, out var elementId) ? elementId : -1;
            }
        }

        /// <summary>
        /// Returns the integer ids of link entries whose component is no longer used. As a side
        /// effect it drops those entries and every downpipe whose parent drain point is gone.
        /// Example: stored links {"a":10,"b":11,"d":12}, runs using only "a", and one downpipe "d"
        /// whose parent is in currentDrainPoints give [11] and leave links {"a":10,"d":12}. Changes
        /// go only through the Set methods, so PersistToDataStorage is still needed to save them.
        /// </summary>
        public static List<int> ExtractOrphanedRevitIds(
            IEnumerable<GutterRun> runs,
            List<DrainPoint> currentDrainPoints)
        {
            // Step 1: collect valid component IDs from surviving runs
            var validIds = new HashSet<string>();
            foreach (var run in runs ?? Enumerable.Empty<GutterRun>())
            {
                if (run.Connectors != null)
                    foreach (var c in run.Connectors)
                        if (!string.IsNullOrEmpty(c.ComponentId))
                            validIds.Add(c.ComponentId);

                if (run.Segments != null)
                    foreach (var seg in run.Segments)
                        if (!string.IsNullOrEmpty(seg.ComponentId))
                            validIds.Add(seg.ComponentId);

                if (run.FlashingSegments != null)
                    foreach (var fs in run.FlashingSegments)
                        if (!string.IsNullOrEmpty(fs.ComponentId))
                            validIds.Add(fs.ComponentId);
            }

            // Step 2: preserve downpipes that belong to surviving drain points
            var validDrainPointIds = new HashSet<string>(
                (currentDrainPoints ?? new List<DrainPoint>()).Select(p => p.Id));

            var allDownpipes = GetDownpipes();
            var preservedDownpipes = new List<Downpipe>();
            var orphanedDownpipes = new List<Downpipe>();

            foreach (var dp in allDownpipes)
            {
                // A downpipe with an empty parent id counts as orphaned, and its component id is
                // never added to validIds, so its link entry is dropped in step 3 unless a run
                // part uses the same id.
                if (!string.IsNullOrEmpty(dp.ParentDrainPointId) && validDrainPointIds.Contains(dp.ParentDrainPointId))
                    preservedDownpipes.Add(dp);
                else
                    orphanedDownpipes.Add(dp);
            }

            foreach (var dp in preservedDownpipes)
                if (!string.IsNullOrEmpty(dp.ComponentId))
                    validIds.Add(dp.ComponentId);

            // Step 3: find orphaned entries in ComponentLinks
            var links = GetComponentLinks();
            var orphan = new List<int>();
            var orphanKeys = new List<string>();
            // The result follows the dictionary's enumeration order; keys are gathered first and
            // removed afterwards because a Dictionary cannot be modified while it is being
            // enumerated.
            foreach (var pair in links)
            {
                if (!validIds.Contains(pair.Key))
                {
                    orphan.Add(pair.Value);
                    orphanKeys.Add(pair.Key);
                }
            }

            // Step 4: cleanup only when needed
            if (orphanKeys.Count > 0 || orphanedDownpipes.Count > 0)
            {
                foreach (var key in orphanKeys)
                    links.Remove(key);

                // links is the same object GetComponentLinks placed in ComponentLinks, so the
                // removals have already changed the cache and this call rewrites the Param; when
                // only downpipes are orphaned it rewrites unchanged content.
                SetComponentLinks(links);

                // Otherwise Downpipes keeps the list read at the start of this method, since
                // GetDownpipes already cached it.
                if (orphanedDownpipes.Count > 0)
                    SetDownpipes(preservedDownpipes);
            }

            return orphan;
        }

        /// <summary>
        /// The Set methods only change in-memory values; this hands them to
        /// GarvetiaConfig.SaveParams.
        /// </summary>
        public static void PersistToDataStorage()
        {
            GarvetiaConfig.SaveParams();
        }
    }
}
