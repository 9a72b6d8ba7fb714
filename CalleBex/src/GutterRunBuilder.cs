using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;

namespace CalleBex
{
    /// <summary>
    /// Groups the edges into runs: edges joined end to end form one run. Writes ParentRunId and
    /// OrderInRun on every edge and returns the runs, reusing stored runs where their edges are.
    /// </summary>
    public static class GutterRunBuilder
    {
        /// <summary>
        /// Same tolerance as GutterRunMetrics uses to chain edges.
        /// </summary>
        private const double ConnectToleranceFeet = 0.1d;
        private const double FeetPerMillimeter = 0.0032808398950131233;

        /// <summary>
        /// Edges join where exactly two edge ends meet; a point where three or more ends meet ends
        /// every run there, since a gutter cannot branch. A rebuilt run keeps the Id and settings of
        /// the stored run that owned most of its edges; when two stored runs merge, preferredRunId
        /// wins, and when a stored run splits, the larger part keeps it. The other parts become new
        /// runs with new Ids and the settings of the run they came from; runs from edges no stored
        /// run owned get the configured defaults. Stored runs left without edges are dropped.
        /// preferredEdges, when given, supplies the previous ParentRunId and OrderInRun by edge Id
        /// instead of the edges themselves. preferredStoredRuns, when given, is refreshed in place to
        /// the returned runs, since callers read the runs from the list they handed in.
        /// </summary>
        public static List<GutterRun> RebuildRuns(List<GutterEdge> edges, List<GutterRun> preferredStoredRuns = null,
            string preferredRunId = null, List<GutterEdge> preferredEdges = null)
        {
            var result = new List<GutterRun>();
            if (edges == null || edges.Count == 0)
            {
                preferredStoredRuns?.Clear();
                return result;
            }
            int n = edges.Count;

            var storedRuns = new List<GutterRun>();
            var storedById = new Dictionary<string, GutterRun>();
            foreach (var run in preferredStoredRuns ?? new List<GutterRun>())
            {
                if (run?.Id == null || storedById.ContainsKey(run.Id)) continue;
                storedById[run.Id] = run;
                storedRuns.Add(run);
            }

            // Previous membership, read before anything is overwritten.
            var oldRunId = new string[n];
            var oldOrder = new int[n];
            Dictionary<string, GutterEdge> previousById = null;
            if (preferredEdges != null)
            {
                previousById = new Dictionary<string, GutterEdge>();
                foreach (var pe in preferredEdges)
                    if (pe?.Id != null && !previousById.ContainsKey(pe.Id)) previousById[pe.Id] = pe;
            }
            for (int i = 0; i < n; i++)
            {
                GutterEdge previous = edges[i];
                if (previousById != null)
                    previous = edges[i].Id != null && previousById.TryGetValue(edges[i].Id, out var pe) ? pe : null;
                oldRunId[i] = previous?.ParentRunId;
                oldOrder[i] = previous != null && previous.ParentRunId != null ? previous.OrderInRun : int.MaxValue;
            }

            // End k of edge i is slot 2i + k (0 = start, 1 = end). Slots within tolerance share a
            // vertex.
            var vertexOf = ClusterEndpoints(edges);
            var slotsAtVertex = new Dictionary<int, List<int>>();
            for (int s = 0; s < 2 * n; s++)
            {
                if (!slotsAtVertex.TryGetValue(vertexOf[s], out var list))
                    slotsAtVertex[vertexOf[s]] = list = new List<int>();
                list.Add(s);
            }

            // neighbour[2i + k] is the edge joined at end k of edge i, or -1.
            var neighbour = Enumerable.Repeat(-1, 2 * n).ToArray();
            foreach (var slots in slotsAtVertex.Values)
            {
                if (slots.Count != 2) continue;
                int a = slots[0] / 2, b = slots[1] / 2;
                // Both ends of one edge at the same point join nothing.
                if (a == b) continue;
                neighbour[slots[0]] = b;
                neighbour[slots[1]] = a;
            }

            Comparison<int> byKey = (x, y) =>
            {
                int c = oldOrder[x].CompareTo(oldOrder[y]);
                return c != 0 ? c : x.CompareTo(y);
            };

            // Connected groups, each ordered end to end. Groups are numbered by their lowest edge
            // index.
            var groups = new List<List<int>>();
            var inGroup = new bool[n];
            for (int i = 0; i < n; i++)
            {
                if (inGroup[i]) continue;
                var members = new List<int>();
                var stack = new Stack<int>();
                stack.Push(i);
                inGroup[i] = true;
                while (stack.Count > 0)
                {
                    int e = stack.Pop();
                    members.Add(e);
                    foreach (int nb in new[] { neighbour[2 * e], neighbour[2 * e + 1] })
                    {
                        if (nb < 0 || inGroup[nb]) continue;
                        inGroup[nb] = true;
                        stack.Push(nb);
                    }
                }
                groups.Add(OrderChain(members, neighbour, byKey));
            }

            // Stored runs go to the groups holding their edges: the preferred run first, then the
            // largest shares.
            var candidates = new List<(int group, GutterRun run, int count, int storedIndex)>();
            for (int g = 0; g < groups.Count; g++)
            {
                foreach (var grp in groups[g].Where(e => oldRunId[e] != null && storedById.ContainsKey(oldRunId[e]))
                                              .GroupBy(e => oldRunId[e]))
                {
                    var run = storedById[grp.Key];
                    candidates.Add((g, run, grp.Count(), storedRuns.IndexOf(run)));
                }
            }
            var ordered = candidates
                .OrderBy(c => c.run.Id == preferredRunId ? 0 : 1)
                .ThenByDescending(c => c.count)
                .ThenBy(c => c.group)
                .ThenBy(c => c.storedIndex)
                .ToList();

            var runOfGroup = new GutterRun[groups.Count];
            var usedRuns = new HashSet<GutterRun>();
            foreach (var c in ordered)
            {
                if (runOfGroup[c.group] != null || usedRuns.Contains(c.run)) continue;
                runOfGroup[c.group] = c.run;
                usedRuns.Add(c.run);
            }

            var usedColors = new HashSet<int>(usedRuns.Select(r => r.ColorIndex));
            var newRuns = new List<GutterRun>();
            for (int g = 0; g < groups.Count; g++)
            {
                if (runOfGroup[g] != null) continue;
                // The part of a split run copies that run's settings.
                var source = ordered.FirstOrDefault(c => c.group == g).run;
                var run = source != null ? CopySettings(source) : CreateWithDefaults();
                int color = 0;
                while (usedColors.Contains(color)) color++;
                usedColors.Add(color);
                run.ColorIndex = color;
                runOfGroup[g] = run;
                newRuns.Add(run);
            }

            for (int g = 0; g < groups.Count; g++)
            {
                for (int k = 0; k < groups[g].Count; k++)
                {
                    var edge = edges[groups[g][k]];
                    edge.ParentRunId = runOfGroup[g].Id;
                    edge.OrderInRun = k;
                }
            }

            // Kept runs stay in their stored order; new runs follow.
            result.AddRange(storedRuns.Where(usedRuns.Contains));
            result.AddRange(newRuns);
            if (preferredStoredRuns != null)
            {
                preferredStoredRuns.Clear();
                preferredStoredRuns.AddRange(result);
            }
            return result;
        }

        private static int[] ClusterEndpoints(List<GutterEdge> edges)
        {
            int count = 2 * edges.Count;
            var xs = new double[count];
            var ys = new double[count];
            var zs = new double[count];
            for (int i = 0; i < edges.Count; i++)
            {
                var e = edges[i];
                xs[2 * i] = e.StartX; ys[2 * i] = e.StartY; zs[2 * i] = e.StartZ;
                xs[2 * i + 1] = e.EndX; ys[2 * i + 1] = e.EndY; zs[2 * i + 1] = e.EndZ;
            }

            var parent = Enumerable.Range(0, count).ToArray();
            int Find(int s)
            {
                while (parent[s] != s) { parent[s] = parent[parent[s]]; s = parent[s]; }
                return s;
            }
            for (int a = 0; a < count; a++)
            {
                for (int b = a + 1; b < count; b++)
                {
                    double dx = xs[a] - xs[b], dy = ys[a] - ys[b], dz = zs[a] - zs[b];
                    if (Math.Sqrt(dx * dx + dy * dy + dz * dz) > ConnectToleranceFeet) continue;
                    int ra = Find(a), rb = Find(b);
                    if (ra != rb) parent[Math.Max(ra, rb)] = Math.Min(ra, rb);
                }
            }

            var vertexOf = new int[count];
            for (int s = 0; s < count; s++) vertexOf[s] = Find(s);
            return vertexOf;
        }

        /// <summary>
        /// Orders a group so that each edge touches the next. An open chain starts at the end edge
        /// that comes first by previous order; a closed loop starts at its first edge and walks
        /// toward the earlier of its two neighbours.
        /// </summary>
        private static List<int> OrderChain(List<int> members, int[] neighbour, Comparison<int> byKey)
        {
            var ends = members.Where(e => neighbour[2 * e] < 0 || neighbour[2 * e + 1] < 0).ToList();
            var starts = ends.Count > 0 ? ends : members;
            starts.Sort(byKey);
            int start = starts[0];

            var chain = new List<int>(members.Count);
            var visited = new HashSet<int>();
            int current = start;
            while (current >= 0 && visited.Add(current))
            {
                chain.Add(current);
                var next = new[] { neighbour[2 * current], neighbour[2 * current + 1] }
                    .Where(nb => nb >= 0 && !visited.Contains(nb))
                    .ToList();
                next.Sort(byKey);
                current = next.Count > 0 ? next[0] : -1;
            }
            return chain;
        }

        private static GutterRun CopySettings(GutterRun source)
        {
            // Only persisted settings are copied; the copy gets its own Id, time and high points.
            var copy = JsonConvert.DeserializeObject<GutterRun>(JsonConvert.SerializeObject(source));
            copy.Id = Guid.NewGuid().ToString("N");
            copy.CreatedAt = DateTime.UtcNow;
            copy.HighPointOverrides = new Dictionary<string, double>();
            return copy;
        }

        private static GutterRun CreateWithDefaults()
        {
            return new GutterRun
            {
                GutterCrossSection = GarvetiaConfig.DefaultGutterSection,
                DownpipeCrossSection = GarvetiaConfig.DefaultDownpipeSection,
                MaterialMark = GarvetiaConfig.DefaultMaterialMark,
                ApplyMaterial = GarvetiaConfig.ApplyMaterialByDefault,
                HorizontalOffsetFeet = GarvetiaConfig.DefaultHorizontalOffsetFeet,
                VerticalOffsetFeet = GarvetiaConfig.DefaultVerticalOffsetFeet,
                StartExtensionFeet = GarvetiaConfig.DefaultStartExtensionFeet,
                EndExtensionFeet = GarvetiaConfig.DefaultEndExtensionFeet,
                DrainSpacingFeet = GarvetiaConfig.DefaultDrainSpacingFeet,
                // The run panel shows the stored default in its slope box as it is.
                MinSlopePercent = GarvetiaConfig.DefaultMinSlopeMmPerMeter,
                GenerateFlashing = GarvetiaConfig.DefaultGenerateFlashing,
                ShowBrackets = GarvetiaConfig.DefaultShowBrackets,
                SetEqualEndDistanceForBrackets = GarvetiaConfig.DefaultSetEqualEndDistanceForBrackets,
                BracketEndDistanceMm = GarvetiaConfig.DefaultBracketEndDistanceMm,
                ShowSupportRods = GarvetiaConfig.DefaultShowSupportRods,
                ShowLadderSupport = GarvetiaConfig.DefaultShowLadderSupport,
                FlashingProductId = GarvetiaConfig.DefaultFlashingProductId,
                FlashingMaterialMark = GarvetiaConfig.DefaultFlashingMaterialMark,
                FlashingCustomHeightMm = GarvetiaConfig.DefaultFlashingCustomHeightMm,
                // The flashing offsets are entered in millimetres, like the gutter offsets.
                FlashingHorizontalOffsetFeet = GarvetiaConfig.DefaultFlashingHorizontalOffset * FeetPerMillimeter,
                FlashingVerticalOffsetFeet = GarvetiaConfig.DefaultFlashingVerticalOffset * FeetPerMillimeter
            };
        }
    }
}
