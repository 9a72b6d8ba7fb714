/*
 * Converts a run's stock-piece count into fractional per-segment demand. Each edge's demand is its
 * full-stock count plus a share of the run's stock proportional to its cut remainder. That demand
 * is split over the segments that list the edge as a parent, weighted by net length divided by how
 * many parent edges the segment has. A segment under several edges sums its shares.
 * ApplyExpectedDemandToSegments zeroes every segment before writing these sums.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace CalleBex;

/// <summary>
/// Allocates run stock units (<see cref="GutterRun.CutPiecesStockSegmentsCount"/>) onto segments as fractional
/// <see cref="GutterSegment.ExpectedStockDemand"/> using per-edge cut remainders and full-stock counts.
/// </summary>
public static class GutterStockDemandAllocator
{
    private const double FeetToMeters = 0.3048;

    /// <summary>
    /// Epsilon for demand allocation and weight totals.
    /// </summary>
    private const double Tol = 1e-9;

    public static Dictionary<GutterSegment, double> AllocateForRun(GutterRun? run, List<GutterEdge>? runEdges)
    {
        var result = new Dictionary<GutterSegment, double>();
        if (run == null || runEdges == null || runEdges.Count == 0)
            return result;

        if (run.Segments == null || run.Segments.Count == 0)
            return result;

        // A negative count is clamped to zero, so no remainder share is handed out.
        var globalStock = Math.Max(0, run.CutPiecesStockSegmentsCount);
        var sumRemainders = runEdges.Sum(e => Math.Max(0d, e?.CutRemainderLengthMeters ?? 0d));
        var segmentsByEdge = BuildSegmentsByEdgeId(run);

        foreach (var edge in runEdges)
        {
            if (edge == null || string.IsNullOrWhiteSpace(edge.Id))
                continue;

            var rem = Math.Max(0d, edge.CutRemainderLengthMeters);
            // Example: stock 3 with remainders 1.0 and 2.0 gives shares 1 and 2; with 2 full
            // pieces the first edge's demand is 3.
            var allocatedRemainder = globalStock > 0 && sumRemainders > Tol
                ? (rem / sumRemainders) * globalStock
                : 0d;
            var demandUnits = Math.Max(0, edge.FullSegmentsCount) + allocatedRemainder;
            if (demandUnits <= Tol)
                continue;

            // An edge that no segment lists as a parent adds its demand to no segment.
            if (!segmentsByEdge.TryGetValue(edge.Id, out var candidates) || candidates == null || candidates.Count == 0)
                continue;

            var weighted = candidates
                .Select(s => new
                {
                    Segment = s,
                    // Shared corners: each incident parent edge receives an equal share of the shared-corner net length.
                    Weight = SegmentNetLengthMeters(s) / Math.Max(1, DistinctParentEdgeCount(s))
                })
                .Where(x => x.Weight > Tol)
                .ToList();

            // Weights are normalized per edge, so each edge's whole demand is spread only over its
            // own segments.
            var total = weighted.Sum(x => x.Weight);
            if (total <= Tol)
                continue;

            foreach (var w in weighted)
            {
                // Example: demand 3 and weights 2 and 4 give shares 1 and 2.
                var share = demandUnits * (w.Weight / total);
                // Accumulate because a segment under two edges receives a share from each.
                if (result.TryGetValue(w.Segment, out var prev))
                    result[w.Segment] = prev + share;
                else
                    result[w.Segment] = share;
            }
        }

        return result;
    }

    /// <summary>
    /// Resets <see cref="GutterSegment.ExpectedStockDemand"/> on all segments, then applies <see cref="AllocateForRun"/>.
    /// </summary>
    public static void ApplyExpectedDemandToSegments(GutterRun? run, List<GutterEdge>? runEdges)
    {
        if (run?.Segments == null)
            return;

        // Zero first so that segments with no allocation end at 0 rather than keeping an old
        // value.
        foreach (var s in run.Segments)
        {
            if (s != null)
                s.ExpectedStockDemand = 0d;
        }

        var alloc = AllocateForRun(run, runEdges);
        foreach (var kv in alloc)
        {
            if (kv.Key != null)
                kv.Key.ExpectedStockDemand = kv.Value;
        }
    }

    private static Dictionary<string, List<GutterSegment>> BuildSegmentsByEdgeId(GutterRun? run)
    {
        // Edge ids are matched case-sensitively, the same way edge.Id is looked up.
        var map = new Dictionary<string, List<GutterSegment>>(StringComparer.Ordinal);
        foreach (var seg in run?.Segments ?? new List<GutterSegment>())
        {
            if (seg == null || seg.ParentEdgeIds == null || seg.ParentEdgeIds.Count == 0)
                continue;

            // Distinct keeps a repeated id from listing the segment twice under one edge.
            foreach (var eid in seg.ParentEdgeIds.Where(id => !string.IsNullOrWhiteSpace(id)).Distinct(StringComparer.Ordinal))
            {
                if (!map.TryGetValue(eid, out var list))
                {
                    list = new List<GutterSegment>();
                    map[eid] = list;
                }

                list.Add(seg);
            }
        }

        return map;
    }

    private static int DistinctParentEdgeCount(GutterSegment? seg)
    {
        // A count of at least 1 keeps the weight division defined.
        if (seg?.ParentEdgeIds == null)
            return 1;

        var n = seg.ParentEdgeIds.Where(id => !string.IsNullOrWhiteSpace(id)).Distinct(StringComparer.Ordinal).Count();
        return Math.Max(1, n);
    }

    private static double SegmentNetLengthMeters(GutterSegment? seg)
    {
        if (seg == null)
            return 0d;

        // Negative cutbacks are ignored and a negative net is clamped to zero, so the weight falls
        // below Tol and the segment is dropped.
        var net = seg.LengthFeet - Math.Max(0d, seg.StartCutbackFeet) - Math.Max(0d, seg.EndCutbackFeet);
        return Math.Max(0d, net) * FeetToMeters;
    }
}
