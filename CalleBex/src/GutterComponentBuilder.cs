/*
 * Rebuilds, for each gutter run, its connector, segment and flashing lists from the run's source
 * edges, drain points and high points. Recompute orients the run's edges into a chain and offsets
 * that chain once. It then places end, angle, drain and high-point connectors on the chain, each
 * tagged with a run parameter in [0,1] along the run. The raw connectors are sorted and merged by
 * type priority, and high points close to a neighbour are folded into it. The surviving ordered
 * list drives segment creation, with each segment listing the source edges it covers. Flashings
 * are built per source edge from a second offset chain, and component links are applied once for
 * all runs at the end.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace CalleBex
{
    public static class GutterComponentBuilder
    {
        /// <summary>
        /// Distance in feet under which two connectors count as the same point. It is divided by
        /// the run length to get a run-parameter threshold: on a 100 ft run this is about 0.000328.
        /// </summary>
        public const double CoincidenceMergeFeet = 0.03280839895013123;
        /// <summary>
        /// A joint whose angle from ComputeJointAngleDegrees is within this many degrees of 180
        /// (nearly straight) gets no angle connector.
        /// </summary>
        public const double NegligibleBendDeg = 1.0;

        // Единственный источник значения — GarvetiaConfig.HighPointAbsorptionFeet.
        public static double HighPointAbsorptionFeet
        {
            get { return GarvetiaConfig.HighPointAbsorptionFeet; }
        }

        // ---------------------------------------------------------------------
        // Публичный конвейер: родные описывающие линии → компоненты → сегменты.
        // ---------------------------------------------------------------------

        /// <summary>
        /// Пересобирает водостоки из <paramref name="runs"/>. На входе: исходные
        /// ребра, точки дренажа и высотные точки водостоков. На выходе: для каждого
        /// водостока списки <c>run.Connectors</c>, <c>run.Segments</c> (включая
        /// carrier-ребра на каждый сегмент) и <c>run.FlashingSegments</c>.
        /// </summary>
        public static void Recompute(
            List<GutterRun> runs, List<GutterEdge> edges, List<DrainPoint> drainPoints)
        {
            // Null or empty runs leave everything unchanged, and ApplyComponentLinks is not called
            // either.
            if (runs == null || runs.Count == 0) return;
            // ToDictionary throws if two edges share an Id. The map lets each drain point be tied
            // to a run through its parent edge.
            Dictionary<string, GutterEdge> edgeById = edges
                .ToDictionary(e => e.Id, e => e);

            foreach (GutterRun run in runs)
            {
                // These are the run's edges in their stored order; OrientChain then decides each
                // edge's direction along the run.
                List<GutterEdge> parentEdges = edges
                    .Where(e => e.ParentRunId == run.Id)
                    .OrderBy(e => e.OrderInRun)
                    .ToList();
                // Drain points whose parent edge is unknown or belongs to another run are ignored
                // for this run.
                List<DrainPoint> runDrainPoints = drainPoints
                    .Where(p => !string.IsNullOrEmpty(p.ParentEdgeId)
                        && edgeById.TryGetValue(p.ParentEdgeId, out GutterEdge pe)
                        && pe.ParentRunId == run.Id)
                    .ToList();

                List<GutterRunMetrics.OrientedEdge> oriented =
                    GutterRunMetrics.OrientChain(parentEdges);
                double totalLen = run.TotalLengthFeet;

                // Пересборка выходов компоновщика — затирает компоненты, сегменты
                // и отливы.
                run.Connectors = new List<IGutterComponent>();
                run.Segments = new List<GutterSegment>();
                run.FlashingSegments = new List<FlashingSegment>();

                // Runs with no oriented edges or near-zero length keep the empty lists just
                // assigned. This skip also guarantees that totalLen is positive when the merge and
                // absorb steps divide by it.
                if (oriented.Count == 0 || totalLen <= 1e-9) continue;

                // Цепочка смещения построена один раз: вершины понадобятся и компоновщику
                // (координаты стыков, концов и точек дренажа), и сборке сегментов.
                GutterRunOffsetBuilder.OffsetChain offsetChain =
                    GutterRunOffsetBuilder.Compute(run, oriented, run.IsClosed);
                run.OffsetChainVertices = offsetChain.Vertices;

                // Maps an edge Id to its position in the oriented chain, so drain points can be
                // located on the offset chain.
                Dictionary<string, int> edgeIdToOrientedIndex =
                    new Dictionary<string, int>(oriented.Count);
                for (int i = 0; i < oriented.Count; i++)
                    edgeIdToOrientedIndex[oriented[i].Edge.Id] = i;

                var raw = new List<GutterConnectorBase>();

                // 1. Концевые коннекторы (только для открытого контура) — в концах
                // цепочки смещения.
                if (!run.IsClosed && offsetChain.Vertices.Count >= 2)
                {
                    XYZ start = offsetChain.Vertices[0];
                    raw.Add(GutterEndConnector.Create(
                        run, GutterRunEndKind.RunStart, start.X, start.Y, start.Z));

                    XYZ end = offsetChain.Vertices[offsetChain.Vertices.Count - 1];
                    raw.Add(GutterEndConnector.Create(
                        run, GutterRunEndKind.RunEnd, end.X, end.Y, end.Z));
                }

                // 2. Угловые стыки между исходными ребрами — координаты стыков
                // берутся прямо из вершин цепочки смещения.
                int jointCount = oriented.Count - 1 + (run.IsClosed ? 1 : 0);
                // An open run of 3 edges has 2 joints (0–1, 1–2). A closed run of 3 has 3 joints,
                // and the last one joins edge 2 back to edge 0 through the modulo below.
                for (int i = 0; i < jointCount; i++)
                {
                    int edgeA = i;
                    int edgeB = (i + 1) % oriented.Count;

                    GutterRunMetrics.OrientedEdge oe_previous = oriented[edgeA];
                    GutterRunMetrics.OrientedEdge oe_current = oriented[edgeB];

                    // Joint i sits at the vertex after edge i; for a closed run the index is
                    // wrapped modulo the vertex count.
                    int vertexIndexAlongLine = run.IsClosed
                        ? (i + 1) % offsetChain.Vertices.Count
                        : (i + 1);
                    XYZ joint = offsetChain.Vertices[vertexIndexAlongLine];
                    double jx = joint.X, jy = joint.Y, jz = joint.Z;
                    // Параметр стыка — начало ребра edgeB в параметре водостока.
                    double jointParameter = offsetChain.EdgeParamToRunParam(edgeB, 0.0);
                    // Замкнутый контур: последний стык совпадает с началом цепочки.
                    if (run.IsClosed && i == jointCount - 1) jointParameter = 0.0;

                    double angle = ComputeJointAngleDegrees(oe_previous, oe_current);
                    // Example: collinear edges give a deflection of 0° and an angle of 180°, and
                    // 180 − 180 = 0 < 1, so no connector is made. A right-angle turn gives 90° and
                    // is kept.
                    if (180.0 - angle < NegligibleBendDeg) continue;

                    // Знак излома — 2D-кросс-произведение в горизонтальной проекции:
                    // положительный — GutterAngleConnector, иначе —
                    // GutterNegativeAngleConnector.
                    GutterRunMetrics.GetInPoint(oe_previous, out double ipx, out double ipy, out double ipz);
                    GutterRunMetrics.GetOutPoint(oe_previous, out double opx, out double opy, out double opz);
                    GutterRunMetrics.GetOutPoint(oe_current, out double cpx_out, out double cpy_out, out double cpz_out);
                    // v1 is the previous edge's direction and v2 runs from its end to the current
                    // edge's end. crossZ > 0 means a counterclockwise turn in plan. Zero or
                    // negative, including a bend that is purely vertical, goes to the
                    // negative-angle type.
                    double v1x = opx - ipx, v1y = opy - ipy;
                    double v2x = cpx_out - opx, v2y = cpy_out - opy;
                    double crossZ = v1x * v2y - v1y * v2x;
                    if (crossZ > 0)
                        raw.Add(GutterAngleConnector.Create(
                            run, oe_previous.Edge.Id, oe_current.Edge.Id, jx, jy, jz, jointParameter, angle));
                    else
                        raw.Add(GutterNegativeAngleConnector.Create(
                            run, oe_previous.Edge.Id, oe_current.Edge.Id, jx, jy, jz, jointParameter, angle));
                }

                // 3. DrainConnector для точек дренажа. Если родительское ребро есть в
                // цепочке, параметр на ребре (с учётом его ориентации) проецируется на
                // цепочку смещения; иначе коннектор строится по самой точке.
                foreach (DrainPoint dp in runDrainPoints)
                {
                    // The parent edge belongs to this run, but if the oriented chain does not
                    // contain it, the connector is built from the drain point's own data.
                    if (!edgeIdToOrientedIndex.TryGetValue(dp.ParentEdgeId, out int parentOrientedIndex))
                    {
                        raw.Add(DrainConnector.Create(run, dp));
                        continue;
                    }
                    // Stored parameters run along the edge's own direction, so on a reversed edge
                    // 0.25 becomes 0.75 along the chain; the value is then clamped to [0,1].
                    double edgeParamInParent = oriented[parentOrientedIndex].Reversed
                        ? 1.0 - dp.EdgeParameter
                        : dp.EdgeParameter;
                    if (edgeParamInParent < 0.0) edgeParamInParent = 0.0;
                    if (edgeParamInParent > 1.0) edgeParamInParent = 1.0;

                    XYZ onFall = offsetChain.ProjectOnEdge(parentOrientedIndex, edgeParamInParent);
                    double runParam = offsetChain.EdgeParamToRunParam(
                        parentOrientedIndex, edgeParamInParent);
                    raw.Add(DrainConnector.CreateAt(
                        run, dp, onFall.X, onFall.Y, onFall.Z, runParam));
                }

                // 4. Высотные коннекторы — их параметр водостока переводится в ребро
                // цепочки смещения и проецируется на неё.
                if (run.HighPoints != null)
                {
                    foreach (HighPoint hp in run.HighPoints)
                    {
                        // TryFindEdgeAt maps the run parameter to a chain edge and a local
                        // parameter; the connector then gets a run parameter recomputed from that
                        // edge.
                        if (offsetChain.TryFindEdgeAt(hp.RunParameter, out int hpEdgeIdx, out double hpEdgeParam))
                        {
                            XYZ onFall = offsetChain.ProjectOnEdge(hpEdgeIdx, hpEdgeParam);
                            double runParam = offsetChain.EdgeParamToRunParam(hpEdgeIdx, hpEdgeParam);
                            raw.Add(HighPointConnector.CreateAt(
                                run, hp, onFall.X, onFall.Y, onFall.Z, runParam));
                        }
                        else
                        {
                            // Параметр вне диапазона цепочки — строим по самой высотной точке.
                            raw.Add(HighPointConnector.Create(run, hp));
                        }
                    }
                }

                // 5. Слияние совпадающих коннекторов (приоритет DRAIN > ANGLE > END > HIGHPOINT).
                List<GutterConnectorBase> normalized = ResolveCoincidences(raw, totalLen, run.IsClosed);

                // 6. Поглощение высотных коннекторов ближайшими соседями.
                normalized = AbsorbHighPointConnectors(normalized, totalLen, run.IsClosed);

                run.Connectors = normalized.Cast<IGutterComponent>().ToList();
                // Segments are built from the final connector list, so a merged or absorbed
                // connector never bounds a segment.
                run.Segments = BuildSegments(run, normalized, oriented, offsetChain);
                AssignOrderInRun(run);
                GutterSlopeProfileBuilder.Recompute(run);
                run.FlashingSegments = BuildFlashingSegments(run, oriented);
            }

            // Called once after every run is processed, including runs left empty by the early
            // continue.
            GutterDataStore.ApplyComponentLinks(runs);
        }

        /// <summary>Сквозная нумерация всех компонентов (коннекторы, сегменты и
        /// отливы) по возрастанию параметра начала (у коннекторов —
        /// <c>RunParameter</c>, у компонентов длины — <c>RunParameterStart</c>);
        /// при равном старте: коннектор раньше сегмента, сегмент раньше отлива.</summary>
        private static void AssignOrderInRun(GutterRun run)
        {
            // kind is the tie-breaker for equal start parameters: 0 for a connector, 1 for a
            // segment, 2 for a flashing.
            var all = new List<(double paramStart, int kind, IGutterComponent comp)>();
            if (run.Connectors != null)
            {
                foreach (IGutterComponent c in run.Connectors)
                    all.Add((c is GutterConnectorBase cb ? cb.RunParameter : 0.0, 0, c));
            }
            if (run.Segments != null)
            {
                foreach (GutterSegment s in run.Segments)
                    all.Add((s.RunParameterStart, 1, s));
            }
            if (run.FlashingSegments != null)
            {
                foreach (FlashingSegment f in run.FlashingSegments)
                    all.Add((f.RunParameterStart, 2, f));
            }
            // List.Sort is not stable, so items with equal parameter and kind may come out in
            // either order.
            all.Sort((a, b) =>
            {
                int c = a.paramStart.CompareTo(b.paramStart);
                if (c != 0) return c;
                return a.kind.CompareTo(b.kind);
            });
            // Numbering starts at 1 and runs across all collected lists together.
            for (int i = 0; i < all.Count; i++)
                all[i].comp.OrderInRun = i + 1;
        }

        // ---------------------------------------------------------------------
        // Слияние совпадающих коннекторов с приоритетом по типу
        // ---------------------------------------------------------------------

        // Между совпадающими коннекторами остаётся тот, чей тип старше по приоритету;
        // если проигравший — высотный коннектор, победитель получает флаг IsHighPoint.
        private static List<GutterConnectorBase> ResolveCoincidences(
            List<GutterConnectorBase> raw, double totalLen, bool isClosed)
        {
            // Sorting first means each connector is compared only with the last kept one, so a
            // cluster of close connectors collapses into a single survivor.
            List<GutterConnectorBase> sorted = raw.OrderBy(c => c.RunParameter).ToList();
            if (sorted.Count <= 1) return sorted;

            double mergeThresholdInRunParam = CoincidenceMergeFeet / totalLen;
            var normalized = new List<GutterConnectorBase>(sorted.Count);
            foreach (GutterConnectorBase c in sorted)
            {
                if (normalized.Count == 0)
                {
                    normalized.Add(c);
                    continue;
                }
                GutterConnectorBase prev = normalized[normalized.Count - 1];
                // Example on a 100 ft run: an angle at 0.5000 and a drain at 0.5002 differ by
                // 0.0002 ≤ 0.000328, so the drain (priority 4) replaces the angle (priority 3).
                if (Math.Abs(c.RunParameter - prev.RunParameter) <= mergeThresholdInRunParam)
                {
                    // On equal priority the earlier connector stays. In both branches, a high
                    // point that loses passes its flag to the winner.
                    if (Priority(c.ComponentType) > Priority(prev.ComponentType))
                    {
                        if (prev is HighPointConnector || prev.IsHighPoint) c.IsHighPoint = true;
                        normalized[normalized.Count - 1] = c;
                    }
                    else if (c is HighPointConnector)
                    {
                        prev.IsHighPoint = true;
                    }
                }
                else
                {
                    normalized.Add(c);
                }
            }

            // Замкнутый контур: первый и последний коннекторы сравниваются по
            // кратчайшей круговой дистанции.
            if (isClosed && normalized.Count >= 2)
            {
                // In a closed run, parameters 0.999 and 0.001 are only 0.002 apart across the
                // seam, so they can merge too. On equal priority the first connector is kept.
                GutterConnectorBase first = normalized[0];
                GutterConnectorBase last = normalized[normalized.Count - 1];
                double diffPlain = Math.Abs(last.RunParameter - first.RunParameter);
                double diff = Math.Min(diffPlain, 1.0 - diffPlain);
                if (diff <= mergeThresholdInRunParam)
                {
                    if (Priority(last.ComponentType) > Priority(first.ComponentType))
                    {
                        if (first is HighPointConnector) last.IsHighPoint = true;
                        normalized.RemoveAt(0);
                    }
                    else
                    {
                        if (last is HighPointConnector) first.IsHighPoint = true;
                        normalized.RemoveAt(normalized.Count - 1);
                    }
                }
            }
            return normalized;
        }

        // ---------------------------------------------------------------------
        // Поглощение высотных коннекторов соседними (кроме DrainConnector)
        // ---------------------------------------------------------------------

        /// <summary>
        /// Высотный коннектор, ближайший к которому коннектор (не высотный и не
        /// DrainConnector) находится не дальше HighPointAbsorptionFeet, удаляется;
        /// флаг IsHighPoint переносится на этого соседа.
        /// </summary>
        private static List<GutterConnectorBase> AbsorbHighPointConnectors(
            List<GutterConnectorBase> connectors, double totalLen, bool isClosed)
        {
            if (connectors.Count == 0) return connectors;

            // The threshold is in run-parameter units; for example, 1 ft on a 50 ft run becomes
            // 0.02.
            double absorbThreshold = HighPointAbsorptionFeet / totalLen;
            var absorbedFlags = new HashSet<int>();

            // Each high point looks for the nearest connector that is neither a high point nor a
            // drain. In a closed run the distance is measured the short way around the seam.
            for (int i = 0; i < connectors.Count; i++)
            {
                if (!(connectors[i] is HighPointConnector)) continue;
                double hpParam = connectors[i].RunParameter;

                int closest = -1;
                double closestDist = double.MaxValue;
                for (int j = 0; j < connectors.Count; j++)
                {
                    if (i == j) continue;
                    if (connectors[j] is HighPointConnector) continue;
                    if (connectors[j] is DrainConnector) continue;
                    double dist = Math.Abs(connectors[j].RunParameter - hpParam);
                    if (isClosed) dist = Math.Min(dist, 1.0 - dist);
                    // Strict < keeps the first of equally close neighbours in list order.
                    if (dist < closestDist)
                    {
                        closestDist = dist;
                        closest = j;
                    }
                }

                // Only the flag moves here; the high points are removed afterwards so that indexes
                // stay valid during the scan.
                if (closest >= 0 && closestDist <= absorbThreshold)
                {
                    connectors[closest].IsHighPoint = true;
                    absorbedFlags.Add(i);
                }
            }

            // Survivors keep their order, so the list stays sorted by RunParameter.
            if (absorbedFlags.Count == 0) return connectors;
            var filtered = new List<GutterConnectorBase>(connectors.Count - absorbedFlags.Count);
            for (int i = 0; i < connectors.Count; i++)
                if (!absorbedFlags.Contains(i)) filtered.Add(connectors[i]);
            return filtered;
        }
        /// <summary>
        /// The higher number wins in ResolveCoincidences. Both angle types tie, and unlisted types
        /// rank lowest.
        /// </summary>
        private static int Priority(GutterComponentType t)
        {
            switch (t)
            {
                case GutterComponentType.DrainConnector: return 4;
                case GutterComponentType.GutterAngleConnector: return 3;
                case GutterComponentType.GutterNegativeAngleConnector: return 3;
                case GutterComponentType.GutterEndConnector: return 2;
                case GutterComponentType.HighPointConnector: return 1;
                default: return 0;
            }
        }

        /// <summary>Сегменты между соседними по RunParameter коннекторами; у
        /// замкнутого контура добавляется сегмент от последнего коннектора к
        /// первому. Для каждого сегмента собираются исходные ребра, которые он
        /// покрывает.</summary>
        private static List<GutterSegment> BuildSegments(
            GutterRun run,
            List<GutterConnectorBase> connectors,
            List<GutterRunMetrics.OrientedEdge> oriented,
            GutterRunOffsetBuilder.OffsetChain offsetChain)
        {
            var segs = new List<GutterSegment>();
            // Fewer than two connectors yield no segments, even for a closed run.
            if (connectors.Count < 2) return segs;

            // An open run with n connectors gets n−1 segments. A closed run gets n, the last going
            // from connectors[n−1] back to connectors[0].
            int pairCount = run.IsClosed ? connectors.Count : connectors.Count - 1;
            for (int i = 0; i < pairCount; i++)
            {
                GutterConnectorBase start = connectors[i];
                GutterConnectorBase end = connectors[(i + 1) % connectors.Count];

                double tStart = start.RunParameter;
                double tEnd = end.RunParameter;

                // Последний сегмент замкнутого контура переходит через RunParameter = 0,
                // поэтому его диапазон разбивается на два под-диапазона.
                List<string> carrierIds = (run.IsClosed && i == connectors.Count - 1)
                    ? CollectParentEdgesWrap(oriented, offsetChain, tStart, tEnd)
                    : CollectParentEdges(oriented, offsetChain, tStart, tEnd);

                GutterSegment seg = GutterSegment.Create(run, start, end, carrierIds);
                segs.Add(seg);
            }
            return segs;
        }

        /// <summary>Отливы: по одному на каждое исходное ребро, между соседними
        /// вершинами цепочки, смещённой на отступы отлива водостока. Отрезки
        /// нулевой длины отбрасываются.</summary>
        private static List<FlashingSegment> BuildFlashingSegments(
            GutterRun run, List<GutterRunMetrics.OrientedEdge> oriented)
        {
            var flashings = new List<FlashingSegment>();
            if (run == null || oriented == null || oriented.Count == 0) return flashings;

            // A second offset chain using the flashing offsets; its vertex i is the start of
            // oriented edge i.
            GutterRunOffsetBuilder.OffsetChain flashingChain = GutterRunOffsetBuilder.Compute(
                run, oriented, run.IsClosed,
                run.FlashingHorizontalOffsetFeet, run.FlashingVerticalOffsetFeet);
            int edgeCount = oriented.Count;
            int vertexCount = flashingChain.Vertices.Count;
            for (int i = 0; i < edgeCount; i++)
            {
                GutterRunMetrics.OrientedEdge oe = oriented[i];
                XYZ from = flashingChain.Vertices[i];
                // The modulo wraps the last edge of a closed run back to the first vertex.
                XYZ to = flashingChain.Vertices[(i + 1) % vertexCount];
                // Parameters come from the source edge's cumulative length over the run length,
                // not from the offset chain. For example, an edge starting at 30 ft with length 20
                // on a 100 ft run spans 0.3 to 0.5.
                double paramStart = run.TotalLengthFeet > 1e-9
                    ? oe.CumStartFeet / run.TotalLengthFeet
                    : 0.0;
                double paramEnd = run.TotalLengthFeet > 1e-9
                    ? (oe.CumStartFeet + oe.Length) / run.TotalLengthFeet
                    : 0.0;
                FlashingSegment flashing = FlashingSegment.Create(
                    run, oe.Edge?.Id, from.X, from.Y, from.Z, to.X, to.Y, to.Z, paramStart, paramEnd);
                // Null results and spans of 1e-9 ft or less are dropped.
                if (flashing != null && !(flashing.LengthFeet <= 1e-9))
                    flashings.Add(flashing);
            }
            return flashings;
        }

        private static List<string> CollectParentEdges(
            List<GutterRunMetrics.OrientedEdge> oriented,
            GutterRunOffsetBuilder.OffsetChain offsetChain,
            double matchT0, double matchT1)
        {
            // Run parameters are scaled by the offset chain's own length, so overlap is judged by
            // distance along the offset chain.
            double totalLen = offsetChain?.TotalLength ?? 0.0;
            if (totalLen <= 1e-12 || offsetChain.CumOffsetLengths.Count == 0) return new List<string>();

            // Диапазон параметров переводится в длину по цепочке смещения; берутся
            // ребра, чьи участки [CumOffsetLengths[i], +SegmentLengths[i]] с ним
            // пересекаются.
            double dStart = matchT0 * totalLen;
            double dEnd = matchT1 * totalLen;
            // Reversed bounds are swapped, so the caller may pass them in either order.
            if (dEnd < dStart) { double tmp = dStart; dStart = dEnd; dEnd = tmp; }

            var ids = new List<string>();
            int n = Math.Min(oriented.Count, offsetChain.CumOffsetLengths.Count);
            for (int i = 0; i < n; i++)
            {
                double eStart = offsetChain.CumOffsetLengths[i];
                double eEnd = offsetChain.CumOffsetLengths[i] + offsetChain.SegmentLengths[i];
                // The 1e-9 margin excludes edges that only touch the range at an endpoint.
                if (eEnd > dStart + 1e-9 && eStart < dEnd - 1e-9)
                    ids.Add(oriented[i].Edge.Id);
            }
            // This fallback handles a range that overlaps no edge, such as two connectors at one
            // spot, by picking the edge whose midpoint is nearest. Example: two 10 ft edges
            // starting at 0 and 10, with a range of 10..10, have midpoints 5 and 15, both 5 away,
            // and strict < keeps edge 0.
            if (ids.Count == 0 && n > 0)
            {
                double mid = (dStart + dEnd) * 0.5;
                int best = 0;
                double bestDist = double.MaxValue;
                for (int i = 0; i < n; i++)
                {
                    double eStart = offsetChain.CumOffsetLengths[i];
                    double eEnd = offsetChain.CumOffsetLengths[i] + offsetChain.SegmentLengths[i];
                    double edgeMid = (eStart + eEnd) * 0.5;
                    double d = Math.Abs(edgeMid - mid);
                    if (d < bestDist)
                    {
                        bestDist = d;
                        best = i;
                    }
                }
                ids.Add(oriented[best].Edge.Id);
            }

            return ids;
        }

        // Для последнего сегмента замкнутого контура диапазон разбивается по
        // границе 1.0 на [tStart, 1] и [0, tEnd]; ребра обоих под-диапазонов
        // объединяются без дубликатов.
        private static List<string> CollectParentEdgesWrap(
            List<GutterRunMetrics.OrientedEdge> oriented,
            GutterRunOffsetBuilder.OffsetChain offsetChain,
            double tStart, double tEnd)
        {
            var combined = new List<string>();
            // The tail part comes first, then the head part. HashSet.Add returning false drops an
            // Id already taken from the other half.
            combined.AddRange(CollectParentEdges(oriented, offsetChain, tStart, 1.0));
            combined.AddRange(CollectParentEdges(oriented, offsetChain, 0.0, tEnd));
            var seen = new HashSet<string>();
            var dedup = new List<string>(combined.Count);
            foreach (string id in combined)
                if (seen.Add(id)) dedup.Add(id);
            return dedup;
        }

        /// <summary>Угол между двумя соседними родными ребрами (в пространстве):
        /// 180° минус угол между их направлениями. Для ребра нулевой длины —
        /// 180°.</summary>
        private static double ComputeJointAngleDegrees(
            GutterRunMetrics.OrientedEdge a, GutterRunMetrics.OrientedEdge b)
        {
            GutterRunMetrics.GetInPoint(a, out double inAx, out double inAy, out double inAz);
            GutterRunMetrics.GetOutPoint(a, out double outAx, out double outAy, out double outAz);
            GutterRunMetrics.GetInPoint(b, out double inBx, out double inBy, out double inBz);
            GutterRunMetrics.GetOutPoint(b, out double outBx, out double outBy, out double outBz);

            double ux = outAx - inAx;
            double uy = outAy - inAy;
            double uz = outAz - inAz;
            double vx = outBx - inBx;
            double vy = outBy - inBy;
            double vz = outBz - inBz;

            double uLen = Math.Sqrt(ux * ux + uy * uy + uz * uz);
            double vLen = Math.Sqrt(vx * vx + vy * vy + vz * vz);
            // A degenerate edge yields 180°, which the caller treats as straight and skips.
            if (uLen < 1e-12 || vLen < 1e-12) return 180.0;

            double dot = (ux * vx + uy * vy + uz * vz) / (uLen * vLen);
            // Clamping keeps Acos valid when rounding pushes the value just outside [−1,1].
            if (dot > 1.0) dot = 1.0;
            if (dot < -1.0) dot = -1.0;
            double deflectionDeg = Math.Acos(dot) * 180.0 / Math.PI;
            // Directions are full 3D, so a change of slope between edges that are straight in plan
            // also lowers the angle.
            return 180.0 - deflectionDeg;
        }
    }
}
