using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.Revit.DB;

namespace CalleBex
{
    /// <summary>
    /// Static layout metrics for gutter runs. It orients edges into chains, builds and checks the
    /// offset chain, spaces drains, places high points, splits catchment and counts stock pieces.
    /// Run positions are fractions from 0 to 1 of the offset-chain length.
    /// </summary>
    public static class GutterRunMetrics
    {
        // Minimum distance between a highpoint and a drain point (0.25 m).
        public const double HighPointSuppressDistanceFeet = 0.8202099737532808d;

        public const double HighPointAngleClearanceFeet = 0.8202099737532808d;  // 0.25 m

        /// <summary>
        /// Endpoints within 0.1 ft by 3D distance count as joined, both for chaining and for
        /// closure.
        /// </summary>
        private const double ConnectToleranceFeet = 0.1d;

        private const double FeetToMeters = 0.3048d;
        private const double StockSegmentLengthMeters = 4.0d;
        private const double SegmentCalcToleranceMeters = 0.000001d;

        /// <summary>
        /// Cheap per-frame recompute for edge-mutations that do NOT change topology, directions,
        /// drain positions, or run membership (currently: HighpointOverhang plan-view drag).
        /// Runs only the offset chain + per-edge length + segment metrics, using the same shared
        /// helpers as <see cref="Recompute"/>. Everything else stays untouched — no topological
        /// validation, no high-point regeneration, no catchment recompute, no MEP re-registration.
        /// </summary>
        internal static void RefreshEdgeCutMetricsFromComponents(List<GutterRun> runs, List<GutterEdge> edges)
        {
            if (runs == null || edges == null)
                return;
            foreach (var run in runs)
            {
                // Runs without an Id are skipped, since edges are matched to runs by ParentRunId.
                if (run == null || string.IsNullOrWhiteSpace(run.Id))
                    continue;

                var runEdges = edges
                    .Where(e => e != null && string.Equals(e.ParentRunId, run.Id, StringComparison.Ordinal))
                    .OrderBy(e => e.OrderInRun)
                    .ToList();

                var oriented = OrientChain(runEdges);
                var offsetChain = GutterRunOffsetBuilder.Compute(run, oriented, run.IsClosed);
                // OffsetLengthFeet must be set before ComputeSegmentCutMetrics reads it. Stored
                // edge directions are not canonicalised on this path.
                ApplyOffsetLengthsToEdges(oriented, offsetChain);

                ComputeSegmentCutMetrics(run, runEdges);

                // Also re-run stock allocation so the demand-driven cut-position preference
                // stays fresh during a drag.
                GutterStockDemandAllocator.ApplyExpectedDemandToSegments(run, runEdges);

                // Flashing allocator reads only segment positions/cutbacks and overall run length,
                // so a full re-run is cheap and keeps the per-frame recompute self-contained.
                FlashingStockDemandAllocator.ApplyExpectedDemandToFlashingSegments(run);
            }
        }

        public static void Recompute(List<GutterRun> runs, List<GutterEdge> edges, List<DrainPoint> drainPoints, string movedDrainPointId = null)
        {
            if (runs == null || runs.Count == 0) return;

            // ToDictionary throws on a duplicate or null edge Id, so edge Ids must be unique and
            // set. Unlike the refresh path, edges and drainPoints must not be null here.
            var edgeById = edges.ToDictionary(e => e.Id, e => e);
            foreach (var run in runs)
            {
                var runEdges = edges.Where(e => e.ParentRunId == run.Id).OrderBy(e => e.OrderInRun).ToList();
                // Drains are matched to a run through their parent edge. One with an empty or
                // unknown ParentEdgeId belongs to no run and is left untouched.
                var runDps = drainPoints.Where(p => !string.IsNullOrEmpty(p.ParentEdgeId)
                    && edgeById.TryGetValue(p.ParentEdgeId, out var edge)
                    && edge.ParentRunId == run.Id).ToList();
                var oriented = OrientChain(runEdges);

                // If we flipped any stored edge coordinates to satisfy canonical direction,
                // re-orient once so cumulative offsets/length stay aligned.
                if (CanonicalizeStoredEdgeDirections(oriented, runDps))
                    oriented = OrientChain(runEdges);

                run.IsClosed = DetectClosed(oriented);

                // Walk the run as a single connected offset chain: each edge's roof-up
                // offset is clipped against its neighbour's offset at every corner (with
                // angle-aware stitch joints for the gaps), so the final inner-wall
                // polyline has no overlaps, no diagonal cap lines, and runs unbroken
                // through every corner. The resulting total length is what every
                // downstream metric (highpoint windows, drain catchment, cut segments)
                // now consumes.
                var offsetChain = GutterRunOffsetBuilder.Compute(run, oriented, run.IsClosed);

                // Per-edge effective length = the portion of that edge's mid-line that
                // survives at the OFFSET level after corner clipping. This replaces the
                // raw input edge.LengthFeet for stock and cut metrics so SUM_FULL_SEGMENTS
                // and CUT_PIECES_STOCK_SEGMENTS reflect what is really supplied (e.g. a 90°
                // corner -> 0 full +1 cut recipe instead of 1 full +1 cut). In-plane
                // angled edges shorten meaningfully because of the inner offset crossing.
                ApplyOffsetLengthsToEdges(oriented, offsetChain);
                // ComputeSegmentCutMetrics reads OffsetLengthFeet, so the offset lengths must be
                // applied first.
                ComputeSegmentCutMetrics(run, runEdges);

                // Re-validate edges after geometry change (catch vertical/sloping edges after mouse-up drag).
                // NOTE: build blocking happens above slope validation, then geometry safety (self-intersection).
                run.IsBuildBlocked = false;
                run.BuildBlockReason = null;
                GutterEdge firstInvalid = null;
                GutterEdgeInvalidReason firstReason = GutterEdgeInvalidReason.None;
                foreach (var edge in runEdges)
                {
                    var reason = GutterEdgeValidator.CheckHorizontal(edge);
                    if (reason != GutterEdgeInvalidReason.None)
                    {
                        edge.IsInvalid = true;
                        edge.InvalidReason = reason;
                        if (firstInvalid == null)
                        {
                            firstInvalid = edge;
                            firstReason = reason;
                        }
                    }
                    else if (edge.InvalidReason == GutterEdgeInvalidReason.SlopingEdge ||
                             edge.InvalidReason == GutterEdgeInvalidReason.VerticalEdge)
                    {
                        edge.IsInvalid = false;
                        edge.InvalidReason = GutterEdgeInvalidReason.None;
                    }
                }
                if (firstInvalid != null)
                {
                    run.IsBuildBlocked = true;
                    run.BuildBlockReason = firstReason == GutterEdgeInvalidReason.VerticalEdge
                        ? "An edge is no longer horizontal (vertical edge). Only horizontal edges are allowed as gutter edges; fix the roof geometry or remove the edge."
                        : "An edge is no longer horizontal (sloping edge). Only horizontal edges are allowed as gutter edges; fix the roof geometry or remove the edge.";
                }

                // Geometry validity guard: if the offset chain self-intersects in 2D,
                // block the run build. This mirrors native Revit behavior (degenerate loops are disallowed).
                if (!run.IsBuildBlocked)
                {
                    var hasSelfIntersection = HasSelfIntersection2D(offsetChain?.Vertices, run.IsClosed);
                    if (hasSelfIntersection)
                    {
                        run.IsBuildBlocked = true;
                        run.BuildBlockReason = "Offset curve self-intersects";
                    }
                }

                // run.TotalLengthFeet equals the summed offset-chain length (corner
                // overhangs/joints included).
                double totalLen = offsetChain.TotalLength;
                run.TotalLengthFeet = totalLen;

                // Reset drain point outputs for this run.
                foreach (var dp in runDps)
                {
                    dp.RunParameter = 0.0;
                    dp.CatchmentLengthLeftFeet = 0.0;
                    dp.CatchmentLengthRightFeet = 0.0;
                    dp.CatchmentLengthTotalFeet = 0.0;
                }

                // Zero-length or edgeless runs get no high points, no drain separation and zero
                // catchment.
                if (totalLen <= 1e-9 || oriented.Count == 0)
                {
                    run.HighPoints = new List<HighPoint>();
                    continue;
                }

                // Compute RunParameter per DP (arc-length ÷ total length), mapping each DP's
                // owning edge to its index in the oriented chain.
                var ownerToOrientedIdx = new Dictionary<string, int>(oriented.Count);
                for (int i = 0; i < oriented.Count; i++) ownerToOrientedIdx[oriented[i].Edge.Id] = i;
                foreach (var dp in runDps)
                {
                    // A drain whose edge is not in the oriented chain keeps RunParameter 0.
                    if (!ownerToOrientedIdx.TryGetValue(dp.ParentEdgeId, out var idx)) continue;
                    // EdgeParameter is stored in the edge's Start->End frame, while the offset
                    // chain is indexed in traversal order. A reversed edge therefore needs 1 - t:
                    // a stored 0.3 becomes 0.7 along the traversal.
                    double edgeT = oriented[idx].Reversed ? 1.0 - dp.EdgeParameter : dp.EdgeParameter;
                    if (edgeT < 0d) edgeT = 0d;
                    if (edgeT > 1d) edgeT = 1d;
                    // Map the drain point's along-edge parameter (still anchored to the
                    // mid-line) onto the actual offset arc-length so every downstream
                    // consumer (highpoints, catchment, sort order, centreline derivation)
                    // sees the drain point sitting exactly where the supporter lives.
                    dp.RunParameter = offsetChain.EdgeParamToRunParam(idx, edgeT);
                }

                // Hard minimum separation enforcement at RunParameter level (includes wrap for closed runs).
                EnforceDrainPointMinSeparation(runDps, oriented, offsetChain, totalLen, run.IsClosed, movedDrainPointId);

                // Now compute high points (highest joints not too close to drains) + assign catchment ownership per run.
                run.HighPoints = ComputeHighPoints(run, oriented, runDps, totalLen, offsetChain);
                RecomputeDrainPointCatchmentLengths(run, runDps, totalLen);
            }
        }

        private static void EnforceDrainPointMinSeparation(
            List<DrainPoint> runDps,
            List<GutterRunMetrics.OrientedEdge> oriented,
            GutterRunOffsetBuilder.OffsetChain offsetChain,
            double totalLen,
            bool isClosed,
            string movedDrainPointId)
        {
            // With fewer than two drains nothing is moved, so a single drain is not clamped into
            // the end clearance here.
            if (runDps == null || runDps.Count < 2) return;
            if (oriented == null || oriented.Count == 0) return;
            if (offsetChain == null || totalLen <= 1e-9) return;

            // Drains must sit at least two endpoint clearances apart; a non-positive clearance
            // turns enforcement off.
            double req = 2.0d * DrainPoint.EndpointClearanceFeet;
            if (req <= 1e-9) return;

            if (!string.IsNullOrEmpty(movedDrainPointId))
            {
                var moved = runDps.FirstOrDefault(d => d.Id == movedDrainPointId);
                // A moved id that is not on this run leaves every drain where it is, and no global
                // pass runs.
                if (moved == null) return;
                EnforceByHoldingOthers(moved, runDps, oriented, offsetChain, totalLen, isClosed, req);
                return;
            }

            // No specific moved DP: do a simple global ordering using the along-arc parameter
            // and enforce spacing on that order.
            var sorted = runDps.Select(dp => new { Dp = dp, S = Clamp01(dp.RunParameter) * totalLen }).OrderBy(x => x.S).ToList();
            if (sorted.Count < 2) return;

            var ss = sorted.Select(x => x.S).ToArray();

            if (!isClosed)
            {
                // Clamp the whole ordered cluster into [clearance, totalLen-clearance] and spread with req if feasible.
                double lo = DrainPoint.EndpointClearanceFeet;
                double hi = totalLen - DrainPoint.EndpointClearanceFeet;
                // When the run is too short for both end clearances, every drain collapses onto
                // the run midpoint.
                if (hi < lo)
                {
                    double mid = totalLen * 0.5;
                    for (int i = 0; i < ss.Length; i++) ss[i] = mid;
                }
                else
                {
                    double maxSpan = hi - lo;
                    double effectiveReq = req;
                    // Example: with a 2 ft clearance on a 10 ft run, lo = 2, hi = 8 and req = 4.
                    // Three drains would need 8 ft but only 6 fit, so the spacing shrinks to 3.
                    if (ss.Length > 1 && maxSpan < (ss.Length - 1) * effectiveReq)
                        effectiveReq = maxSpan / (ss.Length - 1);

                    ss[0] = Math.Max(lo, Math.Min(hi, ss[0]));
                    // A forward pass pushes each drain at least effectiveReq past the previous
                    // one. If that overruns hi, the last drain is pinned to hi and a backward pass
                    // pulls the others down. A final forward pass from lo then restores the
                    // spacing.
                    for (int i = 1; i < ss.Length; i++)
                        ss[i] = Math.Max(ss[i], ss[i - 1] + effectiveReq);

                    if (ss[ss.Length - 1] > hi)
                    {
                        ss[ss.Length - 1] = hi;
                        for (int i = ss.Length - 2; i >= 0; i--)
                            ss[i] = Math.Min(ss[i], ss[i + 1] - effectiveReq);
                        if (ss[0] < lo)
                        {
                            ss[0] = lo;
                            for (int i = 1; i < ss.Length; i++)
                                ss[i] = Math.Max(ss[i], ss[i - 1] + effectiveReq);
                        }
                    }
                }
            }
            else
            {
                // If there are multiple DPs, even spacing is the most deterministic satisfier of a single cluster on a ring.
                double even = totalLen / ss.Length;
                // Even spacing is applied only when it can satisfy req; on a ring too short for
                // that, drains keep their positions. It also runs only when some cyclic gap,
                // including last-to-first across the seam, is below req, and it starts from the
                // first drain's position.
                if (even + 1e-9 >= req)
                {
                    bool needsEven = false;
                    for (int i = 0; i < ss.Length; i++)
                    {
                        double a = ss[i];
                        double b = ss[(i + 1) % ss.Length];
                        double d = b - a;
                        if (d < 0) d += totalLen;
                        if (d + 1e-9 < req) { needsEven = true; break; }
                    }
                    if (needsEven)
                    {
                        double baseS = ss[0];
                        for (int i = 0; i < ss.Length; i++)
                        {
                            double v = baseS + i * even;
                            ss[i] = v % totalLen;
                        }
                        Array.Sort(ss);
                    }
                }
            }

            // Apply clamped arc-length params to each DP and recompute its 3D position.
            for (int i = 0; i < sorted.Count; i++)
                ApplyArcPositionToDrainPoint(sorted[i].Dp, ss[i], oriented, offsetChain, totalLen);
        }

        private static void EnforceByHoldingOthers(
            DrainPoint moved,
            List<DrainPoint> runDps,
            List<GutterRunMetrics.OrientedEdge> oriented,
            GutterRunOffsetBuilder.OffsetChain offsetChain,
            double totalLen,
            bool isClosed,
            double minSep)
        {
            // Other drains stay put; the moved drain is placed at the nearest allowed arc-length.
            var otherParams = runDps.Where(d => !ReferenceEquals(d, moved))
                                    .Select(d => Clamp01(d.RunParameter) * totalLen)
                                    .OrderBy(s => s)
                                    .ToList();
            double naturalS = Clamp01(moved.RunParameter) * totalLen;

            double chosenS;
            if (otherParams.Count == 0)
            {
                chosenS = naturalS;
            }
            else if (!isClosed)
            {
                double lo = DrainPoint.EndpointClearanceFeet;
                double hi = totalLen - DrainPoint.EndpointClearanceFeet;
                chosenS = naturalS;
                double best = double.MaxValue;
                bool found = false;
                // Gap i lies between neighbours i-1 and i, shrunk by minSep on each side, and the
                // run ends bound the outer gaps at the endpoint clearance. The moved drain is
                // clamped into each feasible gap, and the closest result wins.
                for (int i = 0; i <= otherParams.Count; i++)
                {
                    double a = (i == 0) ? lo : otherParams[i - 1] + minSep;
                    double b = (i == otherParams.Count) ? hi : otherParams[i] - minSep;
                    if (a > b) continue;
                    double cand = Math.Max(a, Math.Min(b, naturalS));
                    double d = Math.Abs(cand - naturalS);
                    if (d < best) { best = d; chosenS = cand; found = true; }
                }
                // When no gap is wide enough, only the endpoint clearance is kept, and the moved
                // drain may sit closer than minSep to a neighbour.
                if (!found)
                    chosenS = Math.Max(lo, Math.Min(hi, naturalS));
            }
            else
            {
                chosenS = naturalS;
                double best = double.MaxValue;
                bool found = false;
                int n = otherParams.Count;
                for (int i = 0; i < n; i++)
                {
                    double a = otherParams[i];
                    double b = otherParams[(i + 1) % n];
                    // The last gap runs from the highest other drain across the seam to the
                    // lowest, so its end is lifted by one lap. With a single other drain, this is
                    // the whole ring minus 2*minSep.
                    if (i + 1 >= n) b = b + totalLen;

                    double aLo = a + minSep;
                    double bHi = b - minSep;
                    if (aLo > bHi) continue;

                    // Trying the natural position one lap either way lets it clamp into the seam
                    // gap from either side; the distance is then taken around the ring.
                    foreach (double shift in new[] { -totalLen, 0.0d, totalLen })
                    {
                        double cand = naturalS + shift;
                        double wraped = (Math.Max(aLo, Math.Min(bHi, cand)) % totalLen + totalLen) % totalLen;
                        double d0 = Math.Abs(wraped - naturalS) % totalLen;
                        double d = Math.Min(d0, totalLen - d0);
                        if (d < best) { best = d; chosenS = wraped; found = true; }
                    }
                }
                if (!found) chosenS = ((naturalS % totalLen) + totalLen) % totalLen;
            }

            ApplyArcPositionToDrainPoint(moved, chosenS, oriented, offsetChain, totalLen);
        }

        /// <summary>
        /// Denormalise an arc-length parameter back to a concrete (edgeIndex, edgeT) pair so the
        /// edge-based code keeps working off consistent data. Also rewrites the DP's X/Y/Z to
        /// match the new arc position.
        /// </summary>
        private static void ApplyArcPositionToDrainPoint(DrainPoint dp, double s,
            List<GutterRunMetrics.OrientedEdge> oriented,
            GutterRunOffsetBuilder.OffsetChain offsetChain, double totalLen)
        {
            if (s < 0d) s = 0d;
            if (s > totalLen) s = totalLen;
            double runParam = totalLen > 1e-12 ? s / totalLen : 0d;

            // If no edge is found at runParam, the drain is left exactly as it was, including its
            // previous RunParameter.
            if (!offsetChain.TryFindEdgeAt(runParam, out int edgeIdx, out double edgeT))
                return;

            var oe = oriented[edgeIdx];
            dp.ParentEdgeId = oe.Edge?.Id;
            // Converted back to the stored Start->End frame for a reversed edge.
            dp.EdgeParameter = oe.Reversed ? 1.0 - edgeT : edgeT;
            // Pin the saved run-parameter to the exact s enforced during separation/clamp
            // so the round trip s -> edgeT -> s cannot drift.
            dp.RunParameter = runParam;

            GetInPoint(oe, out double ax, out double ay, out double az);
            GetOutPoint(oe, out double bx, out double by, out double bz);
            // The 3D position is interpolated on the edge's own line between its in and out
            // points, using the edgeT found on the offset chain.
            dp.X = ax + (bx - ax) * edgeT;
            dp.Y = ay + (by - ay) * edgeT;
            dp.Z = az + (bz - az) * edgeT;
        }

        private static void RecomputeDrainPointCatchmentLengths(GutterRun run, List<DrainPoint> runDps, double totalLen)
        {
            // Catchment ownership is split at HIGH-POINT boundaries only: each drain gets the
            // length back to the high point behind it (left) and up to the high point ahead (right).
            if (runDps == null || runDps.Count == 0 || totalLen <= 1e-9)
                return;

            var sortedHp = (run.HighPoints ?? new List<HighPoint>())
                .Select(h => Clamp01(h.RunParameter))
                .OrderBy(p => p)
                .ToList();

            foreach (var dp in runDps)
            {
                double p = Clamp01(dp.RunParameter);

                double left = 0.0;
                double right = 0.0;

                if (run.IsClosed)
                {
                    // With no high points, a drain on a closed run keeps zero catchment on both
                    // sides.
                    if (sortedHp.Count > 0)
                    {
                        // FirstOrDefault yields 0.0 when no high point lies ahead. The next check
                        // treats that as none and uses the first high point one lap on (+1.0).
                        double nextHp = sortedHp.FirstOrDefault(v => v > p + 1e-9);
                        if (nextHp <= p + 1e-9) nextHp = sortedHp[0] + 1.0;

                        // Likewise, with no high point behind, the last one is taken one lap back
                        // (-1.0). Example: high points at 0.2 and 0.7 and a drain at 0.9 give next
                        // 1.2 and prev 0.7, so right = 0.3 and left = 0.2 of the run length.
                        double prevHp = sortedHp.Where(v => v < p - 1e-9).DefaultIfEmpty(sortedHp[sortedHp.Count - 1] - 1.0).Last();

                        double dRight = nextHp - p;
                        double dLeft = p - prevHp;
                        if (dRight < 0) dRight += 1.0;
                        if (dLeft < 0) dLeft += 1.0;

                        // LEFT = between drain and the high point behind it; RIGHT = between
                        // the drain and the high point ahead of it.
                        right = dRight * totalLen;
                        left = dLeft * totalLen;
                    }
                }
                else
                {
                    // On an open run the run ends act as boundaries where no high point lies on
                    // that side. Example: a 40 ft run with drains at 0.25 and 0.75 and one high
                    // point at 0.5 gives each drain 10 ft left and 10 ft right. A lone drain gets
                    // p*L left and (1-p)*L right.
                    double prev = 0.0;
                    double next = 1.0;
                    foreach (var v in sortedHp)
                    {
                        if (v < p - 1e-9 && v > prev) prev = v;
                        if (v > p + 1e-9 && v < next) next = v;
                    }
                    left = (p - prev) * totalLen;
                    right = (next - p) * totalLen;
                }

                if (left < 0) left = 0;
                if (right < 0) right = 0;

                dp.CatchmentLengthLeftFeet = left;
                dp.CatchmentLengthRightFeet = right;
                dp.CatchmentLengthTotalFeet = left + right;
            }
        }

        /// <summary>
        /// OrientedEdge is a struct: a changed copy must be written back into the list, as the flip
        /// loop does.
        /// </summary>
        internal struct OrientedEdge
        {
            public GutterEdge Edge;
            public bool Reversed;   // true if we traverse End->Start
            public double Length;
            public double CumStartFeet; // distance from run start to the beginning of this oriented edge
        }

        // Orders edges into a connected chain and orients each so that OUT(prev) ≈ IN(next).
        // A single-edge run keeps its stored Start->End direction; for longer runs the first
        // edge is oriented so that its OUT end touches the second edge. Each following edge
        // is oriented tip-to-tip with its predecessor, and the whole chain is finally
        // canonicalised against the stored roof-side direction.
        internal static List<OrientedEdge> OrientChain(List<GutterEdge> chain)
        {
            // Edges are taken in list order, and callers sort them by OrderInRun; only each edge's
            // direction is chosen here. CumStartFeet accumulates the raw LengthFeet, not offset
            // lengths.
            var result = new List<OrientedEdge>(chain.Count);
            if (chain.Count == 0) return result;

            bool firstReversed;
            if (chain.Count == 1)
            {
                firstReversed = false;
            }
            else
            {
                var e0 = chain[0];
                var e1 = chain[1];
                // Pick the shared vertex between the first two edges as e0's "out" end and walk outward.
                bool e0StartConnectsToE1 =
                    PointsClose(e0.EndX, e0.EndY, e0.EndZ, e1.StartX, e1.StartY, e1.StartZ)
                    || PointsClose(e0.EndX, e0.EndY, e0.EndZ, e1.EndX, e1.EndY, e1.EndZ);
                bool e0EndConnectsToE1 =
                    PointsClose(e0.StartX, e0.StartY, e0.StartZ, e1.StartX, e1.StartY, e1.StartZ)
                    || PointsClose(e0.StartX, e0.StartY, e0.StartZ, e1.EndX, e1.EndY, e1.EndZ);
                if (e0StartConnectsToE1 && !e0EndConnectsToE1)
                    firstReversed = false;
                else if (e0EndConnectsToE1 && !e0StartConnectsToE1)
                    firstReversed = true;
                else
                    firstReversed = false;
            }

            double cum = 0.0;
            var first = MakeOriented(chain[0], firstReversed, cum);
            result.Add(first);
            cum += first.Length;

            GetOutPoint(first, out double prevX, out double prevY, out double prevZ);

            for (int i = 1; i < chain.Count; i++)
            {
                var e = chain[i];
                bool shareStart =
                    PointsClose(prevX, prevY, prevZ, e.StartX, e.StartY, e.StartZ);
                bool shareEnd =
                    PointsClose(prevX, prevY, prevZ, e.EndX, e.EndY, e.EndZ);

                bool reverseThis;
                // A touching Start wins over a touching End, so an edge with both ends within
                // tolerance of the previous out-point keeps its stored direction.
                if (shareStart) reverseThis = false;
                else if (shareEnd) reverseThis = true;
                else
                {
                    // Fall back to "closer to previous out" so degenerate edges don't get
                    // skipped entirely; the cut-back solver still operates on whatever lines up.
                    double dStart = Dist(prevX, prevY, prevZ, e.StartX, e.StartY, e.StartZ);
                    double dEnd = Dist(prevX, prevY, prevZ, e.EndX, e.EndY, e.EndZ);
                    reverseThis = dEnd < dStart;
                }

                var oe = MakeOriented(e, reverseThis, cum);
                result.Add(oe);
                cum += oe.Length;

                GetOutPoint(oe, out prevX, out prevY, out prevZ);
            }

            // Final direction check against the stored per-edge roof-side selector (or, when no
            // edge carries one, against the plan winding of the chain); reverses the whole chain
            // if they disagree.
            CanonicalizeChainDirection(result);

            return result;
        }

        private static void CanonicalizeChainDirection(List<OrientedEdge> result)
        {
            if (result.Count == 0) return;

            // If any edge carries a roof-side selector, sum the agreement between the
            // left-hand normal of each traversed edge and its roof-side direction; if
            // negative overall, flip.
            double totalDot = 0d;
            // After this pass the roof side lies on the left of the traversal for the chain as a
            // whole. Edges with no plan-length roof normal, or no plan length of their own, do not
            // vote.
            int sampled = 0;
            foreach (var oe in result)
            {
                double nx = Math.Sqrt(oe.Edge.RoofSideNormalX * oe.Edge.RoofSideNormalX
                                    + oe.Edge.RoofSideNormalY * oe.Edge.RoofSideNormalY);
                if (nx < 1e-9) continue;

                double dx = oe.Reversed ? oe.Edge.StartX - oe.Edge.EndX : oe.Edge.EndX - oe.Edge.StartX;
                double dy = oe.Reversed ? oe.Edge.StartY - oe.Edge.EndY : oe.Edge.EndY - oe.Edge.StartY;
                double len = Math.Sqrt(dx * dx + dy * dy);
                if (len < 1e-9) continue;
                dx /= len; dy /= len;

                // Rotate the traversal direction by +90° around Z: (dx,dy) -> (-dy,dx).
                double rdx = -dy, rdy = dx;
                // Example: traversal along +X gives a left normal of (0, 1). A roof normal of (0,
                // 1) scores +1; one of (0, -1) scores -1.
                totalDot += rdx * (oe.Edge.RoofSideNormalX / nx) + rdy * (oe.Edge.RoofSideNormalY / nx);
                sampled++;
            }

            bool flip;
            if (sampled > 0)
            {
                flip = totalDot < 0;
            }
            else
            {
                // No roof-side data: use the signed (shoelace) area of the chain in plan
                // and flip clockwise chains.
                double area = 0d;
                GetInPoint(result[0], out double px, out double py, out _);
                double firstX = px, firstY = py;
                foreach (var oe in result)
                {
                    GetOutPoint(oe, out double qx, out double qy, out _);
                    area += px * qy - qx * py;
                    px = qx;
                    py = qy;
                }
                area += px * firstY - firstX * py;
                flip = area < 0;
            }

            if (flip)
            {
                result.Reverse();
                // Reversing the list also reverses each edge's traversal, so Reversed flips and
                // CumStartFeet is rebuilt from the new first edge.
                double cum = 0.0;
                for (int i = 0; i < result.Count; i++)
                {
                    var oe = result[i];
                    oe.Reversed = !oe.Reversed;
                    oe.CumStartFeet = cum;
                    cum += oe.Length;
                    result[i] = oe;
                }
            }
        }

        private static OrientedEdge MakeOriented(GutterEdge e, bool reversed, double cumStart)
        {
            return new OrientedEdge
            {
                Edge = e,
                Reversed = reversed,
                Length = e.LengthFeet,
                CumStartFeet = cumStart
            };
        }

        internal static void GetOutPoint(OrientedEdge oe, out double x, out double y, out double z)
        {
            if (oe.Reversed)
            {
                x = oe.Edge.StartX; y = oe.Edge.StartY; z = oe.Edge.StartZ;
            }
            else
            {
                x = oe.Edge.EndX; y = oe.Edge.EndY; z = oe.Edge.EndZ;
            }
        }

        internal static void GetInPoint(OrientedEdge oe, out double x, out double y, out double z)
        {
            if (oe.Reversed)
            {
                x = oe.Edge.EndX; y = oe.Edge.EndY; z = oe.Edge.EndZ;
            }
            else
            {
                x = oe.Edge.StartX; y = oe.Edge.StartY; z = oe.Edge.StartZ;
            }
        }

        internal static bool DetectClosed(List<OrientedEdge> oriented)
        {
            // A single edge is never closed, even with coincident ends. Otherwise, the first
            // in-point and last out-point must lie within ConnectToleranceFeet.
            if (oriented.Count < 2) return false;
            GetInPoint(oriented[0], out double sx, out double sy, out double sz);
            GetOutPoint(oriented[oriented.Count - 1], out double ex, out double ey, out double ez);
            return PointsClose(sx, sy, sz, ex, ey, ez);
        }

        /// <summary>
        /// Returns one high point per window and none when the run has no drains. A window whose
        /// parameter finds no edge on the offset chain is dropped.
        /// </summary>
        private static List<HighPoint> ComputeHighPoints(GutterRun run, List<OrientedEdge> oriented, List<DrainPoint> runDps, double totalLen, GutterRunOffsetBuilder.OffsetChain offsetChain)
        {
            var result = new List<HighPoint>();
            if (runDps.Count == 0)
                return result;

            // Sorted DP parameters (RUN-based, arc-length / total-length).
            var dpParams = runDps.Select(p => Clamp01(p.RunParameter)).OrderBy(p => p).ToList();

            // Minimum arc-length gap that must remain between any high-point and any drain.
            double minDrainSep = HighPointSuppressDistanceFeet / totalLen;

            // Minimum arc-length gap between a high point and any corner joint.
            double minJointSep = HighPointSuppressDistanceFeet / totalLen; // keep it consistent

            // -----------------------------------------------------------------
            // One high point per window between neighbouring drains, placed as
            // close as possible to the window's midpoint while keeping at least
            // 0.25 m from every drain and every corner joint. A user override
            // stored under the window key wins when it lies inside the window;
            // if no clean candidate exists the midpoint is used.
            // -----------------------------------------------------------------

            // Joint parameters (RUN-based) at every non-straight corner, taken from the offset chain.
            var jointParams = new List<double>(oriented.Count);
            // An open run has one joint between each pair of neighbouring edges; a closed run adds
            // the last-to-first joint.
            int boundaryEdgeCount = oriented.Count - 1 + (run.IsClosed ? 1 : 0);
            for (int k = 0; k < boundaryEdgeCount; k++)
            {
                int outIdx = k;
                int inIdx = (k + 1) % oriented.Count;

                var prev = oriented[outIdx];
                var cur = oriented[inIdx];
                double jointDeg = ComputeJointAngleDegrees(prev, cur);
                // Corners within 1° of straight (joint angle above 179°) are not treated as
                // joints.
                if (180.0d - jointDeg < 1.0d) continue;

                // A joint sits at the start of the incoming edge on the offset chain.
                double jointT = offsetChain.EdgeParamToRunParam(inIdx, 0.0d);

                // Closed wrap joint: the join of the last and first edges sits at run parameter 0.
                if (run.IsClosed && k == oriented.Count - 1)
                {
                    jointT = 0.0;
                }

                jointParams.Add(jointT);
            }

            // Build windows.
            // Open run : n drains -> n-1 windows between consecutive drains.
            // Closed run: n drains -> n windows between consecutive drains (cyclically).
            var windows = new List<(double lo, double hi, double natMid, bool wraps)>();
            if (run.IsClosed)
            {
                if (dpParams.Count == 1)
                {
                    // A single DP on a closed run gets a natural HP placed at the opposite
                    // side (+180 degrees); a user override still applies via its window key.
                    double dp = dpParams[0];
                    // Example: a drain at 0.8 gives a natural high point at 0.3. Because lo == hi,
                    // the window test accepts every parameter, so an override stored under this
                    // key is always used.
                    double opp = WrapParam(dp + 0.5);
                    windows.Add((dp, dp, opp, true));
                }
                else
                {
                    for (int i = 0; i < dpParams.Count; i++)
                    {
                        double lo = dpParams[i];
                        double hi = dpParams[(i + 1) % dpParams.Count];
                        bool wraps = (i + 1 >= dpParams.Count);
                        // Wrap window example: drains at 0.8 and 0.2 give 0.8 + 0.5*(0.2 + 0.2) =
                        // 1.0, which wraps to 0.0.
                        double midT = wraps
                            ? WrapParam(lo + 0.5 * ((1.0d - lo) + hi))
                            : 0.5d * (lo + hi);
                        windows.Add((lo, hi, midT, wraps));
                    }
                }
            }
            else
            {
                // An open run with fewer than two drains builds no windows and so gets no high
                // points.
                for (int i = 0; i + 1 < dpParams.Count; i++)
                {
                    double lo = dpParams[i];
                    double hi = dpParams[i + 1];
                    windows.Add((lo, hi, 0.5d * (lo + hi), false));
                }
            }

            foreach (var win in windows)
            {
                // The key is built from the window's bounding drain parameters to six decimals.
                // Moving either bounding drain changes the key, and a stored override then no
                // longer matches that window.
                string wkey = BuildHighPointWindowKey(win.lo, win.hi, win.wraps);

                double chosenT;
                bool userOverride = false;
                if (run.HighPointOverrides != null && run.HighPointOverrides.TryGetValue(wkey, out double ov)
                    && IsParameterInWindow(ov, win.lo, win.hi, win.wraps, 0.0d))
                {
                    chosenT = ov;
                    userOverride = true;
                }
                else if (run.IsClosed && win.wraps)
                {
                    // The wrap window on a closed run takes its natural midpoint.
                    chosenT = WrapParam(win.natMid);
                }
                else
                {
                    chosenT = ChooseHighPointInWindow(
                        win.lo, win.hi, win.natMid, win.wraps,
                        dpParams, jointParams, minDrainSep, minJointSep, run.IsClosed);
                }

                if (offsetChain.TryFindEdgeAt(chosenT, out int edgeIdx, out double edgeT))
                {
                    var oe = oriented[edgeIdx];
                    GetInPoint(oe, out double edgeXin, out double edgeYin, out double edgeZin);
                    GetOutPoint(oe, out double edgeXout, out double edgeYout, out double edgeZout);
                    double hx = edgeXin + (edgeXout - edgeXin) * edgeT;
                    double hy = edgeYin + (edgeYout - edgeYin) * edgeT;
                    double hz = edgeZin + (edgeZout - edgeZin) * edgeT;
                    var hp = new HighPoint(hx, hy, hz, run.Id, chosenT)
                    {
                        WindowKey = wkey,
                        IsUserOverride = userOverride
                    };
                    result.Add(hp);
                }
            }

            return result;
        }

        // Place each high point as close as possible to the midpoint of its inter-drain gap,
        // while sitting >= minDrainSep away from any drain parameter and >= minJointSep away
        // from any joint.

        internal static string BuildHighPointWindowKey(double lo, double hi, bool wraps)
        {
            // Invariant culture keeps the key identical on every locale, e.g. "0.250000:0.750000".
            string loStr = lo.ToString("F6", CultureInfo.InvariantCulture);
            string hiStr = hi.ToString("F6", CultureInfo.InvariantCulture);
            if (!wraps) return loStr + ":" + hiStr;
            return "wrap:" + loStr + ":" + hiStr;
        }

        private static bool IsParameterInWindow(double t, double lo, double hi, bool wraps, double minDrainSep)
        {
            if (!wraps)
                return t >= lo + minDrainSep - 1e-9 && t <= hi - minDrainSep + 1e-9;
            // Wrap window: t in (lo, 1.0] U [0, hi)
            return (t >= lo + minDrainSep - 1e-9) || (t <= hi - minDrainSep + 1e-9);
        }

        private static double ChooseHighPointInWindow(double lo, double hi, double naturalMid, bool wraps,
            List<double> dpParams, List<double> jointParams, double minDrainSep, double minJointSep, bool isClosedRun)
        {
            // On a closed run, distances are measured around the ring: 0.95 and 0.05 are 0.1
            // apart.
            Func<double, double, double> cyclicDist = (a, n) =>
            {
                if (!isClosedRun) return Math.Abs(a - n);
                double d = Math.Abs(a - n);
                return Math.Min(d, 1.0 - d);
            };
            Func<double, double> minJointDist = t =>
            {
                double best = double.PositiveInfinity;
                foreach (var j in jointParams)
                {
                    double d = cyclicDist(t, j);
                    if (d < best) best = d;
                }
                return best;
            };
            Func<double, bool> tooCloseToDrain = t =>
            {
                foreach (var dp in dpParams)
                {
                    if (cyclicDist(t, dp) < minDrainSep) return true;
                }
                return false;
            };

            Func<double, bool> InWindow = t =>
            {
                if (!wraps)
                    return t >= lo - 1e-12 && t <= hi + 1e-12;
                return (t >= lo - 1e-12 && t <= 1.0 + 1e-12) || (t >= -1e-12 && t <= hi + 1e-12);
            };

            // If the natural midpoint is clear of every drain and joint, use it directly.
            if (!tooCloseToDrain(naturalMid) && minJointDist(naturalMid) >= minJointSep)
                return naturalMid;

            // Otherwise search candidates just either side of each joint inside the window.
            var cand = new List<double>
            {
                naturalMid
            };
            // Each candidate lies exactly minJointSep from its own joint, so no score exceeds
            // minJointSep. Ties keep the earlier candidate, which makes the list order decide:
            // midpoint first, then each joint's right side before its left. With no joints the
            // joint test always passes, and only drain clearance can reject a point.
            foreach (var j in jointParams)
            {
                double cRight = wraps ? WrapParam(j + minJointSep) : j + minJointSep;
                double cLeft = wraps ? WrapParam(j - minJointSep) : j - minJointSep;
                cand.Add(cRight);
                cand.Add(cLeft);
            }

            double bestT = naturalMid;
            double bestScore = double.NegativeInfinity;
            bool found = false;
            foreach (var ct in cand)
            {
                double t = isClosedRun ? WrapParam(ct) : Clamp01(ct);
                if (!InWindow(t)) continue;
                if (tooCloseToDrain(t)) continue;

                double d = minJointDist(t);
                if (d < minJointSep) continue;
                if (d > bestScore)
                {
                    bestScore = d;
                    bestT = t;
                    found = true;
                }
            }

            // If every candidate falls outside the window or too close to a drain or joint, the
            // midpoint is returned even though it lacks the clearance.
            if (!found) return naturalMid;

            return bestT;
        }

        private static bool TryEvaluateRunParam(List<OrientedEdge> oriented, double totalLen, double t, out double x, out double y, out double z)
        {
            x = y = z = 0;
            if (oriented.Count == 0 || totalLen <= 0)
                return false;

            // Maps a run fraction using raw edge lengths and CumStartFeet rather than the offset
            // chain. A target past the end lands on the last edge, clamped to its out-point.
            double target = t * totalLen;
            for (int i = 0; i < oriented.Count; i++)
            {
                var e = oriented[i];
                double start = e.CumStartFeet;
                double end = e.CumStartFeet + e.Length;
                bool atLast = (i == oriented.Count - 1);
                if (target <= end + 1e-9 || atLast)
                {
                    double frac = e.Length > 1e-12
                        ? (target - start) / e.Length
                        : 0.0;
                    if (frac < 0) frac = 0;
                    if (frac > 1) frac = 1;

                    GetInPoint(e, out double ax, out double ay, out double az);
                    GetOutPoint(e, out double bx, out double by, out double bz);

                    x = ax + (bx - ax) * frac;
                    y = ay + (by - ay) * frac;
                    z = az + (bz - az) * frac;
                    return true;
                }
            }

            return false;
        }

        private static bool CanonicalizeStoredEdgeDirections(List<OrientedEdge> oriented, List<DrainPoint> runDps)
        {
            if (oriented == null || oriented.Count == 0)
                return false;

            Dictionary<string, List<DrainPoint>> dpByEdge = null;
            if (runDps != null && runDps.Count > 0)
            {
                dpByEdge = runDps
                    .Where(p => p != null && !string.IsNullOrEmpty(p.ParentEdgeId))
                    .GroupBy(p => p.ParentEdgeId)
                    .ToDictionary(g => g.Key, g => g.ToList());
            }

            bool any = false;
            foreach (var oe in oriented)
            {
                if (!oe.Reversed || oe.Edge == null) continue;
                var e = oe.Edge;
                double tx = e.StartX, ty = e.StartY, tz = e.StartZ;
                e.StartX = e.EndX; e.StartY = e.EndY; e.StartZ = e.EndZ;
                e.EndX = tx; e.EndY = ty; e.EndZ = tz;

                if (dpByEdge != null && dpByEdge.TryGetValue(e.Id, out var edgeDps))
                {
                    foreach (var dp in edgeDps)
                    {
                        double nt = 1.0 - Clamp01(dp.EdgeParameter);
                        dp.EdgeParameter = nt;
                        dp.X = e.StartX + (e.EndX - e.StartX) * nt;
                        dp.Y = e.StartY + (e.EndY - e.StartY) * nt;
                        dp.Z = e.StartZ + (e.EndZ - e.StartZ) * nt;
                    }
                }

                any = true;
            }
            return any;
        }

        private static bool PointsClose(double ax, double ay, double az, double bx, double by, double bz)
        {
            return Dist(ax, ay, az, bx, by, bz) <= ConnectToleranceFeet;
        }

        private static bool HasSelfIntersection2D(List<XYZ> vertices, bool isClosed)
        {
            if (vertices == null)
                return false;

            int n = vertices.Count;
            // Fewer than four vertices give no pair of non-adjacent segments to test.
            if (n < 4)
                return false;

            int segCount = isClosed ? n : (n - 1);
            if (segCount < 3)
                return false;

            for (int i = 0; i < segCount; i++)
            {
                XYZ a1 = vertices[i];
                XYZ a2 = vertices[(i + 1) % n];
                for (int j = i + 1; j < segCount; j++)
                {
                    // Skip adjacent segments
                    if (j == i + 1)
                        continue;
                    // On a closed chain the first and last segments share the seam vertex and
                    // count as adjacent.
                    if (isClosed && i == 0 && j == segCount - 1)
                        continue;

                    XYZ b1 = vertices[j];
                    XYZ b2 = vertices[(j + 1) % n];
                    // Only X and Y are used, so crossings are judged in plan.
                    if (SegmentsIntersect2D(a1, a2, b1, b2))
                        return true;
                }
            }

            return false;
        }

        private static bool SegmentsIntersect2D(XYZ a1, XYZ a2, XYZ b1, XYZ b2)
        {
            double o1 = Orient2D(a1, a2, b1);
            double o2 = Orient2D(a1, a2, b2);
            double o3 = Orient2D(b1, b2, a1);
            double o4 = Orient2D(b1, b2, a2);
            const double eps = 1e-9;

            bool proper =
                ((o1 > eps && o2 < -eps) || (o1 < -eps && o2 > eps)) &&
                ((o3 > eps && o4 < -eps) || (o3 < -eps && o4 > eps));
            if (proper)
                return true;

            // Collinear/touching cases
            if (Math.Abs(o1) <= eps && OnSegment2D(a1, a2, b1, eps)) return true;
            if (Math.Abs(o2) <= eps && OnSegment2D(a1, a2, b2, eps)) return true;
            if (Math.Abs(o3) <= eps && OnSegment2D(b1, b2, a1, eps)) return true;
            if (Math.Abs(o4) <= eps && OnSegment2D(b1, b2, a2, eps)) return true;

            return false;
        }

        private static double Orient2D(XYZ a, XYZ b, XYZ c)
        {
            // This is twice the signed area of triangle abc, positive when c lies left of a->b.
            // Example: a=(0,0), b=(1,0), c=(0,1) gives 1.
            return (b.X - a.X) * (c.Y - a.Y) - (b.Y - a.Y) * (c.X - a.X);
        }

        private static bool OnSegment2D(XYZ a, XYZ b, XYZ p, double eps)
        {
            return p.X >= Math.Min(a.X, b.X) - eps && p.X <= Math.Max(a.X, b.X) + eps &&
                   p.Y >= Math.Min(a.Y, b.Y) - eps && p.Y <= Math.Max(a.Y, b.Y) + eps;
        }

        private static double Dist(double ax, double ay, double az, double bx, double by, double bz)
        {
            double dx = ax - bx, dy = ay - by, dz = az - bz;
            return Math.Sqrt(dx * dx + dy * dy + dz * dz);
        }

        private static void ComputeSegmentCutMetrics(GutterRun run, List<GutterEdge> runEdges)
        {
            if (run == null) return;

            run.SumFullSegmentsCount = 0;
            // Counts and the cut list are reset up front, so an empty edge list reports zeros.
            if (run.CutPieceLengthsMeters == null) run.CutPieceLengthsMeters = new List<double>();
            else run.CutPieceLengthsMeters.Clear();

            if (runEdges == null || runEdges.Count == 0)
            {
                run.CutPiecesCount = 0;
                run.CutPiecesStockSegmentsCount = 0;
                return;
            }

            // Connector lookup used to identify corner pieces (Angle / Negative Angle) so the
            // cutback each corner takes from an edge can be removed from that edge's length
            // before it is split into stock segments.
            var connectorById = (run.Connectors ?? new List<IGutterComponent>())
                .OfType<GutterConnectorBase>()
                .Where(c => c != null && !string.IsNullOrWhiteSpace(c.ComponentId))
                .ToDictionary(c => c.ComponentId, c => c, StringComparer.Ordinal);

            var segmentsByEdgeId = BuildSegmentsByEdgeId(run);

            foreach (var edge in runEdges)
            {
                // Use the offset-chain length (with corner overhangs/joints included) so the
                // number of supplied stock segments always matches what the chain will later
                // derive from gutter segment lengths (because total length drops by the
                // overhang at the same time the segments shrink).
                double offsetLenFeet = edge.OffsetLengthFeet > 1e-9
                    ? edge.OffsetLengthFeet
                    : edge.LengthFeet;
                double edgeLenMeters = Math.Max(0.0d, offsetLenFeet * FeetToMeters);

                // Subtract sum of cutbacks delivered by the corner connectors that touch this
                // edge. The synthesized gutter segments adjacent to a corner have their
                // cutback-reduced lengths already set, so this just removes that same reduction
                // from the orphan edge's own length.
                double cornerCutbackFeet = SumCornerCutbacksForEdge(edge, segmentsByEdgeId, connectorById);
                // Cutbacks are in feet and are converted before subtracting; the length never goes
                // below zero.
                edgeLenMeters = Math.Max(0.0d, edgeLenMeters - cornerCutbackFeet * FeetToMeters);

                // Example: 9.3 m gives floor(2.325) = 2 full pieces and a 1.3 m cut. The tolerance
                // is added to the ratio, so 7.9999995 m still counts as 2 full pieces, and its
                // tiny negative remainder is zeroed below.
                int fullSegments = (int)Math.Floor((edgeLenMeters / StockSegmentLengthMeters) + SegmentCalcToleranceMeters);
                double remainder = edgeLenMeters - (fullSegments * StockSegmentLengthMeters);
                // Remainders within tolerance of zero, or of a full stock length, are snapped, so
                // float noise neither adds a sliver cut nor loses a full piece.
                if (remainder < SegmentCalcToleranceMeters)
                {
                    remainder = 0.0d;
                }
                else if (remainder > StockSegmentLengthMeters - SegmentCalcToleranceMeters)
                {
                    fullSegments++;
                    remainder = 0.0d;
                }

                edge.FullSegmentsCount = fullSegments;
                edge.CutRemainderLengthMeters = remainder;
                run.SumFullSegmentsCount += fullSegments;

                // Only a real remainder is listed, so CutPiecesCount is the number of edges that
                // need a cut piece.
                if (remainder > SegmentCalcToleranceMeters)
                    run.CutPieceLengthsMeters.Add(remainder);
            }

            run.CutPiecesCount = run.CutPieceLengthsMeters.Count;
            run.CutPiecesStockSegmentsCount = ComputeStockSegmentsForCutPieces(run.CutPieceLengthsMeters);
        }

        /// <summary>
        /// Stores each oriented edge's offset-chain segment length (corner clipping applied)
        /// as its OffsetLengthFeet; falls back to the raw edge length when the chain has no
        /// entry for that edge.
        /// </summary>
        private static void ApplyOffsetLengthsToEdges(List<OrientedEdge> oriented, GutterRunOffsetBuilder.OffsetChain offsetChain)
        {
            if (oriented == null || oriented.Count == 0)
                return;

            for (int i = 0; i < oriented.Count; i++)
            {
                var src = oriented[i].Edge;
                if (src == null)
                    continue;

                double lenFeet = src.LengthFeet;
                if (offsetChain != null && offsetChain.SegmentLengths != null && i >= 0 && i < offsetChain.SegmentLengths.Count)
                {
                    lenFeet = Math.Max(0.0d, offsetChain.SegmentLengths[i]);
                }

                src.OffsetLengthFeet = lenFeet;
            }
        }

        private static Dictionary<string, List<GutterSegment>> BuildSegmentsByEdgeId(GutterRun run)
        {
            var map = new Dictionary<string, List<GutterSegment>>(StringComparer.Ordinal);
            foreach (var seg in run?.Segments ?? new List<GutterSegment>())
            {
                if (seg == null || seg.ParentEdgeIds == null || seg.ParentEdgeIds.Count == 0)
                    continue;
                // A segment spanning several edges is listed once under each of them.
                foreach (var edgeId in seg.ParentEdgeIds.Where(id => !string.IsNullOrWhiteSpace(id)).Distinct(StringComparer.Ordinal))
                {
                    if (!map.TryGetValue(edgeId, out var list))
                    {
                        list = new List<GutterSegment>();
                        map[edgeId] = list;
                    }
                    list.Add(seg);
                }
            }
            return map;
        }

        /// <summary>
        /// Sums each unique corner connector's cutback (the length that backs off the
        /// supporting edge from the corner) connected to this edge through any of the
        /// segments assigned to it. Each corner connector that touches the edge contributes
        /// exactly one cutback, taken from the segment end attached to it.
        /// </summary>
        private static double SumCornerCutbacksForEdge(
            GutterEdge edge,
            Dictionary<string, List<GutterSegment>> segmentsByEdgeId,
            Dictionary<string, GutterConnectorBase> connectorById)
        {
            if (edge == null || segmentsByEdgeId == null || connectorById == null) return 0.0d;
            if (string.IsNullOrWhiteSpace(edge.Id)) return 0.0d;
            if (!segmentsByEdgeId.TryGetValue(edge.Id, out var segs) || segs == null || segs.Count == 0)
                return 0.0d;

            // Keyed by connector id, so a connector reached through several segments adds one
            // cutback, and the last segment seen supplies the value.
            var cutbackByConnector = new Dictionary<string, double>(StringComparer.Ordinal);
            foreach (var seg in segs)
            {
                if (seg == null) continue;

                if (!string.IsNullOrWhiteSpace(seg.StartConnectorId)
                    && connectorById.TryGetValue(seg.StartConnectorId, out var startConn)
                    && IsCornerConnector(startConn)
                    && ConnectorTouchesEdge(startConn, edge.Id))
                {
                    cutbackByConnector[seg.StartConnectorId] = Math.Max(0.0d, seg.StartCutbackFeet);
                }

                if (!string.IsNullOrWhiteSpace(seg.EndConnectorId)
                    && connectorById.TryGetValue(seg.EndConnectorId, out var endConn)
                    && IsCornerConnector(endConn)
                    && ConnectorTouchesEdge(endConn, edge.Id))
                {
                    cutbackByConnector[seg.EndConnectorId] = Math.Max(0.0d, seg.EndCutbackFeet);
                }
            }

            return cutbackByConnector.Values.Sum();
        }

        private static bool IsCornerConnector(GutterConnectorBase connector)
        {
            return connector is GutterAngleConnector || connector is GutterNegativeAngleConnector;
        }

        private static bool ConnectorTouchesEdge(GutterConnectorBase connector, string edgeId)
        {
            if (connector == null || string.IsNullOrWhiteSpace(edgeId)) return false;
            if (connector is GutterAngleConnector angle)
            {
                return string.Equals(angle.EdgeAId, edgeId, StringComparison.Ordinal)
                    || string.Equals(angle.EdgeBId, edgeId, StringComparison.Ordinal);
            }
            if (connector is GutterNegativeAngleConnector neg)
            {
                return string.Equals(neg.EdgeAId, edgeId, StringComparison.Ordinal)
                    || string.Equals(neg.EdgeBId, edgeId, StringComparison.Ordinal);
            }
            return false;
        }

        private static int ComputeStockSegmentsForCutPieces(List<double> cutPieceLengthsMeters)
        {
            if (cutPieceLengthsMeters == null || cutPieceLengthsMeters.Count == 0)
                return 0;

            // First-fit decreasing: pieces are taken longest first. Each goes into the first
            // opened stock length with enough left, or else opens a new one, and the result is the
            // number of stock lengths opened. Example: 3.0, 2.5, 1.0 and 0.8 m. The 3.0 opens one
            // (1.0 left), the 2.5 opens another (1.5 left), the 1.0 fills the first exactly and
            // the 0.8 goes into the second, giving 2.
            var pieces = cutPieceLengthsMeters.Where(v => v > SegmentCalcToleranceMeters)
                                             .OrderByDescending(v => v)
                                             .ToList();
            var remainders = new List<double>();

            foreach (var raw in pieces)
            {
                // Never allow a single demand piece to consume more than one stock segment.
                double piece = Math.Min(raw, StockSegmentLengthMeters);
                bool consumed = false;
                for (int i = 0; i < remainders.Count; i++)
                {
                    if (remainders[i] + SegmentCalcToleranceMeters >= piece)
                    {
                        remainders[i] -= piece;
                        consumed = true;
                        break;
                    }
                }

                if (!consumed)
                    remainders.Add(StockSegmentLengthMeters - piece);
            }

            return remainders.Count;
        }

        private static double Clamp01(double v)
        {
            if (v < 0.0d) return 0.0d;
            if (v > 1.0d) return 1.0d;
            return v;
        }

        // Joint angle between two oriented edges, computed as 180 minus the angle between their
        // traversal directions (IN -> OUT). So:
        //   joint_deg = 180 -> straight continuation (no corner)
        //   joint_deg = 90  -> right angle corner
        //   joint_deg = 0   -> the chain folds back on itself
        internal static double ComputeJointAngleDegrees(OrientedEdge a, OrientedEdge b)
        {
            // a direction: (in_a -> out_a)
            GetInPoint(a, out double aix, out double aiy, out double aiz);
            GetOutPoint(a, out double aox, out double aoy, out double aoz);
            // b direction: (in_b -> out_b)
            GetInPoint(b, out double bix, out double biy, out double biz);
            GetOutPoint(b, out double box, out double boy, out double boz);

            double ax = aox - aix, ay = aoy - aiy, az = aoz - aiz;
            double bx = box - bix, by = boy - biy, bz = boz - biz;

            double alen = Math.Sqrt(ax * ax + ay * ay + az * az);
            double blen = Math.Sqrt(bx * bx + by * by + bz * bz);
            if (alen < 1e-12 || blen < 1e-12) return 180.0; // degenerate edge -> treat as straight (no corner)

            // Directions are 3D, so a change in slope alone also lowers the joint angle. Example:
            // perpendicular edges give phi = 90 and a joint of 90.
            double cos = (ax * bx + ay * by + az * bz) / (alen * blen);
            if (cos > 1.0) cos = 1.0; if (cos < -1.0) cos = -1.0;
            double phi = Math.Acos(cos) * 180.0 / Math.PI;
            return 180.0 - phi;
        }

        private static double WrapParam(double v)
        {
            // Example: -0.2 -> 0.8 and 1.3 -> 0.3; exactly 1.0 maps to 0.
            v %= 1.0;
            if (v < 0) v += 1.0;
            return v;
        }
    }
}
