/*
 * Compares stored gutter edges with the current geometry of their host elements and can write
 * moved endpoints back to the stored edges. DetectChanges groups stored edges by host element and
 * collects each host's current edges, keyed by the stable representation of their references. It
 * then reports a missing host, a missing edge, or endpoints moved beyond MoveToleranceFeet.
 * ApplyChanges takes those results and updates only GeometryChanged edges, keeping each edge's
 * stored direction. After that it re-derives drain point coordinates from their edge parameters.
 */
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace CalleBex
{
    /// <summary>
    /// Сверка родных описывающих линий водостока (<see cref="GutterEdge"/>) с
    /// живой геометрией модели. Источник — рёбра host-элемента, найденные по
    /// StableRepresentation их Reference, записанному при создании ребра.
    ///
    /// ComputeReferences = true обязателен: без него у рёбер нет Reference, и
    /// сохранённым рёбрам не сопоставить ни одной существующей линии.
    /// </summary>
    public static class GutterEdgeChangeTracker
    {
        /// <summary>Порог смещения конца ребра (в футах), начиная с которого
        /// изменение считается реальным.</summary>
        public const double MoveToleranceFeet = 0.003;

        /// <summary>
        /// Обнаруживает отличия текущей геометрии от сохранённой для каждого
        /// ребра: host не найден — RoofMissing, ребро с таким StableRepresentation
        /// не найдено — EdgeMissing, концы сдвинулись дальше порога —
        /// GeometryChanged.
        /// </summary>
        public static List<EdgeChange> DetectChanges(Document doc, IEnumerable<GutterEdge> storedEdges)
        {
            var changes = new List<EdgeChange>();
            // Null inputs give an empty list rather than an exception.
            if (doc == null || storedEdges == null) return changes;

            // Stable representations built with these options are matched as exact strings against
            // the stored ones.
            var options = new Options
            {
                ComputeReferences = true,
                IncludeNonVisibleObjects = false,
                DetailLevel = ViewDetailLevel.Fine,
            };

            // Edges without a positive host id or without a stored stable representation are
            // skipped and never reported.
            foreach (IGrouping<int, GutterEdge> hostGroup in storedEdges
                .Where(e => e != null && e.RoofElementId > 0
                    && !string.IsNullOrEmpty(e.RevitGeometryStableRepresentation))
                .GroupBy(e => e.RoofElementId))
            {
                var hostId = new ElementId((long)hostGroup.Key);
                Element host = doc.GetElement(hostId);
                if (host == null)
                {
                    foreach (GutterEdge edge in hostGroup)
                        changes.Add(new EdgeChange { StoredEdge = edge, Kind = EdgeChangeKind.RoofMissing });
                    continue;
                }

                // Geometry is extracted once per host and shared by all of that host's stored
                // edges.
                Dictionary<string, (XYZ start, XYZ end)> currentEdges =
                    ExtractEdges(doc, host, options);

                foreach (GutterEdge stored in hostGroup)
                {
                    if (!currentEdges.TryGetValue(
                            stored.RevitGeometryStableRepresentation,
                            out (XYZ start, XYZ end) now))
                    {
                        changes.Add(new EdgeChange
                        {
                            StoredEdge = stored,
                            Kind = EdgeChangeKind.EdgeMissing,
                        });
                        continue;
                    }

                    // Сопоставление концов: начало к началу или начало к концу
                    // (инверт направления ребра в Revit) — берём вариант с
                    // меньшей суммарной ошибкой.
                    double direct = now.start.DistanceTo(
                        new XYZ(stored.StartX, stored.StartY, stored.StartZ))
                        + now.end.DistanceTo(
                            new XYZ(stored.EndX, stored.EndY, stored.EndZ));
                    double flipped = now.start.DistanceTo(
                        new XYZ(stored.EndX, stored.EndY, stored.EndZ))
                        + now.end.DistanceTo(
                            new XYZ(stored.StartX, stored.StartY, stored.StartZ));

                    double dStart;
                    double dEnd;
                    // Example: stored (0,0,0)–(10,0,0) and now (10,0,0)–(0,0,0) give direct 20 and
                    // flipped 0. The ends are paired crosswise, both deltas are 0, and no change
                    // is reported. A tie keeps the direct pairing.
                    if (flipped < direct)
                    {
                        dStart = now.start.DistanceTo(
                            new XYZ(stored.EndX, stored.EndY, stored.EndZ));
                        dEnd = now.end.DistanceTo(
                            new XYZ(stored.StartX, stored.StartY, stored.StartZ));
                    }
                    else
                    {
                        dStart = now.start.DistanceTo(
                            new XYZ(stored.StartX, stored.StartY, stored.StartZ));
                        dEnd = now.end.DistanceTo(
                            new XYZ(stored.EndX, stored.EndY, stored.EndZ));
                    }

                    // One end moving past the tolerance is enough; a move of exactly 0.003 ft does
                    // not count.
                    if (dStart > MoveToleranceFeet || dEnd > MoveToleranceFeet)
                    {
                        changes.Add(new EdgeChange
                        {
                            StoredEdge = stored,
                            Kind = EdgeChangeKind.GeometryChanged,
                            NewStart = now.start,
                            NewEnd = now.end,
                            StartDeltaFeet = dStart,
                            EndDeltaFeet = dEnd,
                        });
                    }
                }
            }

            return changes;
        }

        /// <summary>
        /// Применяет GeometryChanged-изменения к совпавшим рёбрам в памяти (концы —
        /// к новым координатам с сохранением направления ребра). Если что-то
        /// применено, координаты точек дренажа пересчитываются по их параметру на
        /// родительском ребре.
        /// </summary>
        public static int ApplyChanges(IList<EdgeChange> changes, List<GutterEdge> edges, List<DrainPoint> drainPoints)
        {
            // Returns how many edges were updated; null changes or edges update nothing.
            if (changes == null || edges == null) return 0;
            // ToDictionary throws on duplicate edge Ids. Changes are matched by Id, so the edge
            // object held in the list is the one updated.
            var byId = edges.ToDictionary(e => e.Id, e => e);
            int applied = 0;
            foreach (EdgeChange change in changes)
            {
                if (change.Kind != EdgeChangeKind.GeometryChanged)
                    continue;
                if (change.NewStart == null || change.NewEnd == null
                    || change.StoredEdge == null
                    || !byId.TryGetValue(change.StoredEdge.Id, out GutterEdge edge))
                {
                    continue;
                }

                var storedStart = new XYZ(edge.StartX, edge.StartY, edge.StartZ);
                var storedEnd = new XYZ(edge.EndX, edge.EndY, edge.EndZ);
                // The pairing is chosen as in DetectChanges so the edge keeps its stored
                // direction. If the edge is now reported reversed, NewEnd goes to Start.
                double direct = storedStart.DistanceTo(change.NewStart)
                    + storedEnd.DistanceTo(change.NewEnd);
                double flipped = storedStart.DistanceTo(change.NewEnd)
                    + storedEnd.DistanceTo(change.NewStart);

                XYZ start = change.NewStart;
                XYZ end = change.NewEnd;
                if (flipped < direct)
                {
                    start = change.NewEnd;
                    end = change.NewStart;
                }

                edge.StartX = start.X;
                edge.StartY = start.Y;
                edge.StartZ = start.Z;
                edge.EndX = end.X;
                edge.EndY = end.Y;
                edge.EndZ = end.Z;
                applied++;
            }

            // Drain points are left alone when no edge was updated.
            if (applied == 0 || drainPoints == null)
                return applied;

            // Every drain point with a parent in the list is recomputed, not only those on updated
            // edges. For an unchanged parent this is plain interpolation between its current ends.
            foreach (DrainPoint point in drainPoints)
            {
                if (string.IsNullOrEmpty(point.ParentEdgeId)
                    || !byId.TryGetValue(point.ParentEdgeId, out GutterEdge parent))
                {
                    continue;
                }

                // EdgeParameter itself is not changed; a value of 1.2 is clamped to 1 and puts the
                // point at the edge end.
                double t = point.EdgeParameter;
                if (t < 0.0) t = 0.0;
                if (t > 1.0) t = 1.0;

                point.X = parent.StartX + (parent.EndX - parent.StartX) * t;
                point.Y = parent.StartY + (parent.EndY - parent.StartY) * t;
                point.Z = parent.StartZ + (parent.EndZ - parent.StartZ) * t;
            }

            return applied;
        }

        /// <summary>Все рёбра элемента по ключу StableRepresentation их Reference:
        /// обход геометрии (с рекурсией в экземпляры) → грани → контуры → рёбра;
        /// значение — концы кривой ребра.</summary>
        private static Dictionary<string, (XYZ start, XYZ end)> ExtractEdges(
            Document doc, Element host, Options opts)
        {
            var map = new Dictionary<string, (XYZ start, XYZ end)>();
            // A null geometry gives an empty map, which makes every stored edge of this host
            // EdgeMissing.
            GeometryElement geom = host.get_Geometry(opts);
            if (geom == null)
                return map;
            foreach (GeometryObject go in geom)
                CollectEdges(doc, go, map);
            return map;
        }

        private static void CollectEdges(
            Document doc, GeometryObject go, Dictionary<string, (XYZ start, XYZ end)> map)
        {
            // Instances are unpacked recursively through their instance geometry, so edges inside
            // nested instances are collected too.
            if (go is GeometryInstance inst)
            {
                GeometryElement inner = inst.GetInstanceGeometry();
                if (inner == null)
                    return;
                foreach (GeometryObject child in inner)
                    CollectEdges(doc, child, map);
                return;
            }

            var solid = go as Solid;
            // Non-solid objects and solids without faces contribute nothing.
            if (solid == null || solid.Faces == null || solid.Faces.IsEmpty)
                return;

            // An edge shared by two faces can be met twice; the first entry for a key wins.
            foreach (Face face in solid.Faces)
            foreach (EdgeArray loop in face.EdgeLoops)
            foreach (Edge edge in loop)
            {
                Reference reference = edge.Reference;
                if (reference == null)
                    continue;

                string key;
                // An edge whose reference cannot be converted is skipped instead of aborting the
                // scan.
                try { key = reference.ConvertToStableRepresentation(doc); }
                catch { continue; }
                if (string.IsNullOrEmpty(key) || map.ContainsKey(key))
                    continue;

                Curve curve = edge.AsCurve();
                if (curve == null)
                    continue;

                // Endpoints follow the curve's own direction, which may differ from the stored
                // direction, so callers compare both pairings.
                map[key] = (curve.GetEndPoint(0), curve.GetEndPoint(1));
            }
        }

        /// <summary>
        /// Result of DetectChanges for one stored edge. NewStart, NewEnd and the deltas are filled
        /// only for GeometryChanged, and ApplyChanges ignores entries without both new ends.
        /// </summary>
        public sealed class EdgeChange
        {
            public GutterEdge StoredEdge;
            public EdgeChangeKind Kind;
            public XYZ NewStart;
            public XYZ NewEnd;
            public double StartDeltaFeet;
            public double EndDeltaFeet;
        }
        public enum EdgeChangeKind
        {
            /// <summary>Host-элемент ребра не найден.</summary>
            RoofMissing,
            /// <summary>Ребро не найдено на существующем host-е (удалено/разбито).</summary>
            EdgeMissing,
            /// <summary>Найдено, но концы сдвинулись дальше порога.</summary>
            GeometryChanged,
        }
    }
}
