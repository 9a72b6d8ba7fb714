/*
 * Carries Revit element links from an old run model over to a rebuilt one by matching components
 * on type and position. Reconcile first flattens every linked old connector, segment and flashing
 * segment into a pool of typed points through BuildLinkedItems. It then gathers every ComponentId
 * in the new model and walks the new runs, asking FindBest for the nearest unclaimed pool entry
 * within the tolerance for each unlinked component. Segments and flashing segments are placed at
 * their midpoints on both sides, so old and new positions compare alike. The links dictionary is
 * edited in place, and a shared consumed set keeps each old link from being handed out twice.
 */
using System;
using System.Collections.Generic;

namespace CalleBex
{
    // Re-maps Revit-element ↔ ComponentId links after a data rebuild. When the
    // source JSON is re-exported the generator issues fresh ComponentIds, which
    // breaks every takeoff link. This pairs unlinked components in the new run
    // model with still-linked ones of the same type and nearby position, then
    // transfers the ElementID link to the new component in memory. Links whose
    // component is gone and found no successor are reported as stale.

    public static class ComponentLinkReconciler
    {
        // Clean boundary rebuilds keep component positions unchanged. The small
        // tolerance absorbs coordinate round/precision drift between exports.
        public const double MatchToleranceFeet = 2.0;

        /// <summary>
        /// Transferred counts links moved to a new ComponentId. StaleRevitElementIds lists element
        /// ids whose old component vanished without a successor; these have already been removed
        /// from links.
        /// </summary>
        public sealed class ReconcileResult
        {
            public int Transferred;
            public List<int> StaleRevitElementIds = new List<int>();
        }

        /// <summary>
        /// Snapshot of one linked old component, taken before links is edited, so later removals
        /// from links don't change the pool.
        /// </summary>
        private sealed class LinkedItem
        {
            public GutterComponentType Type;
            public double X, Y, Z;
            public string ComponentId;
            public int RevitElementId;
        }

        /// <summary>
        /// Mutates links: new ids gain entries, and moved or stale old ids lose theirs. Any null
        /// argument returns an empty result and leaves links untouched.
        /// </summary>
        public static ReconcileResult Reconcile(
            IEnumerable<GutterRun> oldRuns,
            IEnumerable<GutterRun> newRuns,
            Dictionary<string, int> links)
        {
            var result = new ReconcileResult();
            if (oldRuns == null || newRuns == null || links == null) return result;

            var linkedOld = BuildLinkedItems(oldRuns, links);
            // With no linked old components there is nothing to transfer and nothing stale, so
            // links is left exactly as it was.
            if (linkedOld.Count == 0) return result;

            var newIds = CollectAllComponentIds(newRuns);

            // Old ComponentIds already handed over, so two new components can never take the same
            // Revit element. IDs carried over unchanged start out taken, so they keep their link.
            var consumed = new HashSet<string>();
            foreach (var item in linkedOld)
                if (newIds.Contains(item.ComponentId)) consumed.Add(item.ComponentId);
            // Matching is greedy in walk order: runs in sequence, then connectors, segments and
            // flashing segments within each run. An earlier new component can therefore claim an
            // old link that a later, closer one would also have matched.
            foreach (var run in newRuns)
            {
                foreach (var connector in run.Connectors ?? new List<IGutterComponent>())
                {
                    // New components that are already linked, including those whose id was carried
                    // over unchanged, keep their link and are not rematched.
                    if (links.ContainsKey(connector.ComponentId)) continue;
                    // Only GutterConnectorBase exposes a component type and position, so any other
                    // connector stays unlinked.
                    if (!(connector is GutterConnectorBase connectorBase)) continue;
                    var match = FindBest(linkedOld, connectorBase.ComponentType, connectorBase.X, connectorBase.Y, connectorBase.Z, consumed);
                    if (match != null)
                    {
                        links[connector.ComponentId] = match.RevitElementId;
                        // The old id is dropped so the element is linked to just one component.
                        // Adding it to consumed stops FindBest offering the same entry again.
                        links.Remove(match.ComponentId);
                        consumed.Add(match.ComponentId);
                        result.Transferred += 1;
                    }
                }

                foreach (var segment in run.Segments ?? new List<GutterSegment>())
                {
                    if (links.ContainsKey(segment.ComponentId)) continue;
                    // Midpoint of the segment: start (0,0,10) and end (10,0,10) give (5,0,10), the
                    // same way BuildLinkedItems placed old segments.
                    double mx = (segment.StartX + segment.EndX) * 0.5;
                    double my = (segment.StartY + segment.EndY) * 0.5;
                    double mz = (segment.StartZ + segment.EndZ) * 0.5;
                    var match = FindBest(linkedOld, GutterComponentType.Segment, mx, my, mz, consumed);
                    if (match != null)
                    {
                        links[segment.ComponentId] = match.RevitElementId;
                        links.Remove(match.ComponentId);
                        consumed.Add(match.ComponentId);
                        result.Transferred += 1;
                    }
                }

                foreach (var flashing in run.FlashingSegments ?? new List<FlashingSegment>())
                {
                    if (links.ContainsKey(flashing.ComponentId)) continue;
                    double mx = (flashing.StartX + flashing.EndX) * 0.5;
                    double my = (flashing.StartY + flashing.EndY) * 0.5;
                    double mz = (flashing.StartZ + flashing.EndZ) * 0.5;
                    var match = FindBest(linkedOld, GutterComponentType.FlashingSegment, mx, my, mz, consumed);
                    if (match != null)
                    {
                        links[flashing.ComponentId] = match.RevitElementId;
                        links.Remove(match.ComponentId);
                        consumed.Add(match.ComponentId);
                        result.Transferred += 1;
                    }
                }
            }

            // Pool entries that were neither handed over nor found in the new model are stale, so
            // their link is removed and the element id is reported.
            foreach (var item in linkedOld)
            {
                if (consumed.Contains(item.ComponentId)) continue;
                if (newIds.Contains(item.ComponentId)) continue;
                result.StaleRevitElementIds.Add(item.RevitElementId);
                links.Remove(item.ComponentId);
            }

            return result;
        }

        private static List<LinkedItem> BuildLinkedItems(IEnumerable<GutterRun> runs, Dictionary<string, int> links)
        {
            var items = new List<LinkedItem>();
            foreach (var run in runs)
            {
                foreach (var connector in run.Connectors ?? new List<IGutterComponent>())
                {
                    if (!(connector is GutterConnectorBase connectorBase)) continue;
                    if (!links.TryGetValue(connector.ComponentId, out int elementId)) continue;
                    // Non-positive element ids are kept out of the pool. They are never
                    // transferred or reported stale, and their entries stay in links.
                    if (elementId <= 0) continue;
                    items.Add(new LinkedItem
                    {
                        Type = connectorBase.ComponentType,
                        X = connectorBase.X,
                        Y = connectorBase.Y,
                        Z = connectorBase.Z,
                        ComponentId = connector.ComponentId,
                        RevitElementId = elementId
                    });
                }
                foreach (var segment in run.Segments ?? new List<GutterSegment>())
                {
                    if (!links.TryGetValue(segment.ComponentId, out int elementId)) continue;
                    if (elementId <= 0) continue;
                    items.Add(new LinkedItem
                    {
                        Type = GutterComponentType.Segment,
                        X = (segment.StartX + segment.EndX) * 0.5,
                        Y = (segment.StartY + segment.EndY) * 0.5,
                        Z = (segment.StartZ + segment.EndZ) * 0.5,
                        ComponentId = segment.ComponentId,
                        RevitElementId = elementId
                    });
                }
                foreach (var flashing in run.FlashingSegments ?? new List<FlashingSegment>())
                {
                    if (!links.TryGetValue(flashing.ComponentId, out int elementId)) continue;
                    if (elementId <= 0) continue;
                    items.Add(new LinkedItem
                    {
                        Type = GutterComponentType.FlashingSegment,
                        X = (flashing.StartX + flashing.EndX) * 0.5,
                        Y = (flashing.StartY + flashing.EndY) * 0.5,
                        Z = (flashing.StartZ + flashing.EndZ) * 0.5,
                        ComponentId = flashing.ComponentId,
                        RevitElementId = elementId
                    });
                }
            }
            return items;
        }

        /// <summary>
        /// Null ids are skipped, so the set holds only real ids from connectors, segments and
        /// flashing segments alike.
        /// </summary>
        private static HashSet<string> CollectAllComponentIds(IEnumerable<GutterRun> runs)
        {
            var ids = new HashSet<string>();
            foreach (var run in runs)
            {
                foreach (var connector in run.Connectors ?? new List<IGutterComponent>())
                    if (connector.ComponentId != null) ids.Add(connector.ComponentId);
                foreach (var segment in run.Segments ?? new List<GutterSegment>())
                    if (segment.ComponentId != null) ids.Add(segment.ComponentId);
                foreach (var flashing in run.FlashingSegments ?? new List<FlashingSegment>())
                    if (flashing.ComponentId != null) ids.Add(flashing.ComponentId);
            }
            return ids;
        }

        /// <summary>
        /// Returns the closest unconsumed item of the same type that lies strictly under
        /// MatchToleranceFeet, or null. Starting bestDist at the tolerance makes it both the cutoff
        /// and the running minimum. With candidates at 1.5 ft and then 0.5 ft, best becomes the
        /// first and then the second. An item at exactly 2.0 ft is never chosen, and on equal
        /// distances the earlier item wins.
        /// </summary>
        private static LinkedItem FindBest(List<LinkedItem> pool, GutterComponentType type, double x, double y, double z, HashSet<string> consumed)
        {
            LinkedItem best = null;
            double bestDist = MatchToleranceFeet;
            foreach (var item in pool)
            {
                if (item.Type != type) continue;
                if (consumed.Contains(item.ComponentId)) continue;
                double dx = item.X - x;
                double dy = item.Y - y;
                double dz = item.Z - z;
                double d = Math.Sqrt(dx * dx + dy * dy + dz * dz);
                if (d < bestDist)
                {
                    bestDist = d;
                    best = item;
                }
            }
            return best;
        }
    }
}
