/*
 * Writes scheduling parameters onto the placed Revit family instances of one gutter run: a
 * two-digit run number as text, and numeric stock-demand fractions for gutter pieces, downpipe
 * pieces and flashing. WriteForRun validates each configured parameter name, collects the run's
 * gutter and downpipe instances, writes the run number recursively into them, and then hands off
 * to WriteStockData. Gutter and flashing demand come from each segment's ExpectedStockDemand,
 * summed per element. Downpipe pieces, and gutters when no segment demand exists, are packed
 * first-fit decreasing into stock-length bins, and each piece receives its share of its bin's used
 * length. Elements inside groups are skipped and counted in static warning properties, which
 * persist until ResetRuntimeWarnings is called.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using CalleBex;
using Autodesk.Revit.DB;

namespace CalleBex
{
    public static class SchedulingParameterWriter
    {
        /// <summary>
        /// Stock length used only by the packing fallback for gutters, when no segment carries edge
        /// demand.
        /// </summary>
        private const double GutterStockLengthMeters = 4.0;
        private const double DownpipePieceStockLengthMeters = 3.0;
        /// <summary>
        /// Shared tolerance in meters and demand units: lengths or demands at or below it are
        /// dropped, bins accept a piece that overshoots by up to it, and existing numeric values
        /// within it are left unwritten.
        /// </summary>
        private const double PieceTol = 1e-6;
        /// <summary>
        /// Every target downpipe piece's Type ID must start with this prefix, compared ignoring
        /// case after trimming; the two sets below narrow it further for the N70 and N85
        /// cross-sections.
        /// </summary>
        private const string DownpipePieceTypePrefix = "D.3.S.";
        private static readonly HashSet<string> DownpipePieceTypeIdsN70 = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "D.3.S.V1",
            "D.3.S.S1"
        };
        private static readonly HashSet<string> DownpipePieceTypeIdsN85 = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "D.3.S.V2",
            "D.3.S.S2"
        };

        /// <summary>
        /// Static and cumulative across runs until ResetRuntimeWarnings; set whenever a demand
        /// write is skipped because the element belongs to a group.
        /// </summary>
        public static bool HasGroupBlockedUtilizationWrite { get; private set; }
        /// <summary>
        /// Incremented once per skipped write: once per packed chunk in WriteDemandForPieces and
        /// once per element key in the edge and flashing writers, so it can exceed the number of
        /// distinct grouped elements.
        /// </summary>
        public static int GroupBlockedUtilizationElementCount { get; private set; }

        public static void ResetRuntimeWarnings()
        {
            HasGroupBlockedUtilizationWrite = false;
            GroupBlockedUtilizationElementCount = 0;
        }

        /// <summary>Writes all configured scheduling fields for one run's host components.
        /// Silent no-op when WriteSchedulingData == false
        /// or when the relevant parameter name is empty/missing/wrong-kind.</summary>
        public static void WriteForRun(Document doc, GutterRun run)
        {
            // Returns without writing or flagging anything when the document or run is null, or
            // when scheduling output is switched off.
            if (doc == null || run == null) return;
            if (!GarvetiaConfig.WriteSchedulingData) return;

            string runIdParam   = GarvetiaConfig.SchedulingRunIdParam;
            string gutterDemand = GarvetiaConfig.SchedulingGutterStockDemandParam;
            string dpDemand     = GarvetiaConfig.SchedulingDownpipeStockDemandParam;
            string flashingDemand = GarvetiaConfig.SchedulingFlashingStockDemandParam;

            // Each name is checked against the storage kind it must hold; IsValid also returns
            // false for a blank name or when validation throws, so one bad setting disables only
            // its own category.
            bool runIdOk   = IsValid(doc, runIdParam,   SchedulingParameterService.SchedulingParamKind.Text);
            bool gutterOk  = IsValid(doc, gutterDemand, SchedulingParameterService.SchedulingParamKind.Number);
            bool dpOk      = IsValid(doc, dpDemand,     SchedulingParameterService.SchedulingParamKind.Number);
            bool flashingOk = IsValid(doc, flashingDemand, SchedulingParameterService.SchedulingParamKind.Number);

            // When no parameter is usable, the method returns before collecting any instances.
            if (!runIdOk && !gutterOk && !dpOk && !flashingOk)
                return;

            // Null when the run is not found in GutterDataStore.GetRuns; run-ID writing is then
            // skipped, while the demand writes still go ahead.
            string runNumber = ResolveRunDisplayNumber(run);

            var gutterInstances = CollectGutterInstances(doc, run);
            var downpipeInstances = CollectDownpipeInstances(doc, run);

            // Run IDs go to gutter instances and to the downpipe instances, including all nested
            // sub-components of each.
            if (runIdOk && !string.IsNullOrEmpty(runNumber))
            {
                foreach (var fi in gutterInstances)
                    WriteRunIdRecursive(doc, fi, runIdParam, runNumber);
                foreach (var fi in downpipeInstances)
                    WriteRunIdRecursive(doc, fi, runIdParam, runNumber);
            }

            // Passing null for a category disables it: every downstream writer returns early on a
            // blank parameter name.
            if (gutterOk || dpOk || flashingOk)
                WriteStockData(doc, run, gutterInstances, downpipeInstances,
                    gutterOk ? gutterDemand : null,
                    dpOk ? dpDemand : null,
                    flashingOk ? flashingDemand : null);
        }

        /// <summary>Depth-first traverse: write run-ID text to a host fitting, then
        /// recurse into its sub-components, so every nested element of a placed
        /// instance receives the run number.</summary>
        private static void WriteRunIdRecursive(Document doc, FamilyInstance fi,
                                                string paramName, string runNumber)
        {
            // IsValidObject guards against elements deleted since they were collected.
            if (fi == null || !fi.IsValidObject) return;
            SetTextParam(fi, paramName, runNumber);

            ICollection<ElementId> subIds = null;
            // Instances that cannot report sub-components are treated as leaves rather than
            // aborting the traversal.
            try { subIds = fi.GetSubComponentIds(); }
            catch { subIds = null; }
            if (subIds == null || subIds.Count == 0) return;

            foreach (var subId in subIds)
            {
                // Sub-components that are not family instances are skipped, along with anything
                // nested beneath them.
                var subFi = doc.GetElement(subId) as FamilyInstance;
                if (subFi != null)
                    WriteRunIdRecursive(doc, subFi, paramName, runNumber);
            }
        }

        // ---------- Stock data (gutter + downpipe) ----------

        /// <summary>Writes stock demand for gutters (edge-level allocation), downpipe
        /// pieces and flashing segments. Downpipe pieces are bin-packed into 3 m stock
        /// units via First-Fit Decreasing; each piece's demand is its share of the
        /// length used in its stock unit, so every packed unit sums to 1.0.</summary>
        private static void WriteStockData(Document doc, GutterRun run,
            List<FamilyInstance> gutterInstances, List<FamilyInstance> downpipeInstances,
            string gutterDemandParam, string downpipeDemandParam, string flashingDemandParam)
        {
            // Downpipe pieces are collected even when downpipe demand is disabled;
            // WriteDemandForPieces then discards them because of the null name.
            var downpipePieces = CollectDownpipePieces(doc, run, downpipeInstances);

            WriteGutterDemandByEdges(doc, run, gutterInstances, gutterDemandParam);
            WriteDemandForPieces(doc, downpipePieces, DownpipePieceStockLengthMeters, downpipeDemandParam);
            WriteFlashingDemandBySegments(doc, run, gutterInstances, flashingDemandParam);
        }

        private static void WriteFlashingDemandBySegments(
            Document doc,
            GutterRun run,
            List<FamilyInstance> gutterInstances,
            string demandParam)
        {
            // Returns when flashing demand is disabled or the run has no flashing segments.
            if (string.IsNullOrWhiteSpace(demandParam) || run?.FlashingSegments == null)
                return;

            // Refresh expected demand before writing.
            FlashingStockDemandAllocator.ApplyExpectedDemandToFlashingSegments(run);

            // Ids are compared as int because segment RevitElementId is an int; only segments
            // whose element was found as a valid family instance are considered.
            var placedIds = new HashSet<int>(
                (gutterInstances ?? new List<FamilyInstance>()).Select(fi => (int)fi.Id.Value));
            var demandById = new Dictionary<long, double>();

            foreach (FlashingSegment fs in run.FlashingSegments)
            {
                // Segments without a positive id, or whose element is not in the placed set, are
                // skipped.
                if (fs == null || fs.RevitElementId <= 0 || !placedIds.Contains(fs.RevitElementId))
                    continue;

                // Negative demand is clamped to zero, and demand at or below PieceTol is skipped,
                // so an element whose segments have no demand is never written and keeps its old
                // value.
                double demand = Math.Max(0.0, fs.ExpectedStockDemand);
                if (demand <= PieceTol)
                    continue;

                long id = fs.RevitElementId;
                // Several segments can point at one element, and their demands add up, for example
                // 0.4 + 0.35 giving 0.75.
                if (demandById.TryGetValue(id, out double current))
                    demandById[id] = current + demand;
                else
                    demandById[id] = demand;
            }

            foreach (var kv in demandById)
            {
                FamilyInstance fi = doc.GetElement(new ElementId(kv.Key)) as FamilyInstance;
                if (fi == null)
                    continue;
                // Grouped instances are not written; the skip is recorded in the static warning
                // properties instead.
                if (fi.GroupId != null && fi.GroupId != ElementId.InvalidElementId)
                {
                    HasGroupBlockedUtilizationWrite = true;
                    GroupBlockedUtilizationElementCount++;
                    continue;
                }
                // SetNumberParam leaves values that already match within PieceTol.
                SetNumberParam(fi, demandParam, kv.Value);
            }
        }

        /// <summary>V18 edge-level gutter allocation: each gutter piece receives
        /// expected demand from the edge it belongs to.
        /// Demand is aggregated by placed gutter piece ElementId.</summary>
        private static void WriteGutterDemandByEdges(Document doc, GutterRun run,
            List<FamilyInstance> gutterInstances, string demandParam)
        {
            // Returns when gutter demand is disabled or the run is null.
            if (string.IsNullOrWhiteSpace(demandParam) || run == null)
                return;

            // With no placed gutter segments there is nothing to write, even if demand values
            // exist.
            var placedPieces = CollectGutterPieces(run, gutterInstances);
            if (placedPieces.Count == 0)
                return;

            // Takes this run's edges, ordered by OrderInRun, and passes them to the refresh before
            // any segment's ExpectedStockDemand is read below.
            var edges = GutterDataStore.GetEdges()
                .Where(e => e != null && !string.IsNullOrWhiteSpace(e.Id) &&
                            string.Equals(e.ParentRunId, run.Id, StringComparison.Ordinal))
                .OrderBy(e => e.OrderInRun)
                .ToList();
            GutterRunMetrics.RefreshEdgeCutMetricsFromComponents(
                new List<GutterRun> { run }, edges);

            var placedIds = new HashSet<int>(
                (gutterInstances ?? new List<FamilyInstance>()).Select(fi => (int)fi.Id.Value));

            var demandById = new Dictionary<long, double>();
            // Becomes true once at least one placed segment contributes a demand above PieceTol;
            // that decides whether the packing fallback runs.
            var hasAnyEdgeDemand = false;
            foreach (var seg in run.Segments ?? new List<GutterSegment>())
            {
                if (seg == null || seg.RevitElementId <= 0 || !placedIds.Contains(seg.RevitElementId))
                    continue;

                double demand = Math.Max(0.0, seg.ExpectedStockDemand);
                if (demand <= PieceTol)
                    continue;

                long id = seg.RevitElementId;
                if (demandById.TryGetValue(id, out double current))
                    demandById[id] = current + demand;
                else
                    demandById[id] = demand;
                hasAnyEdgeDemand = true;
            }

            // Safety fallback for legacy/partially migrated runs where edge demand isn't available yet.
            if (!hasAnyEdgeDemand)
            {
                // Fallback: the segment lengths are packed into 4 m bins exactly as downpipe
                // pieces are packed into 3 m bins.
                WriteDemandForPieces(doc, placedPieces, GutterStockLengthMeters, demandParam);
                return;
            }

            foreach (var kv in demandById)
            {
                FamilyInstance fi = doc.GetElement(new ElementId(kv.Key)) as FamilyInstance;
                if (fi == null)
                    continue;
                if (fi.GroupId != null && fi.GroupId != ElementId.InvalidElementId)
                {
                    HasGroupBlockedUtilizationWrite = true;
                    GroupBlockedUtilizationElementCount++;
                    continue;
                }
                SetNumberParam(fi, demandParam, kv.Value);
            }
        }

        /// <summary>
        /// First-fit decreasing: the chunks are sorted longest first, and each goes into the first
        /// bin whose remaining space fits it within PieceTol, otherwise into a new bin. Example
        /// with 3 m stock and pieces 2.2, 1.5, 0.7: 2.2 opens bin 0 leaving 0.8, 1.5 opens bin 1,
        /// and 0.7 fits bin 0, giving [2.2, 0.7] and [1.5]. Only the bins are returned; the
        /// leftover capacity is discarded.
        /// </summary>
        private static List<List<LinearPiece>> PackIntoBins(List<LinearPiece> pieces, double stockLengthMeters)
        {
            var bins = new List<List<LinearPiece>>();
            var remaining = new List<double>();
            // First-Fit Decreasing on stock-split pieces: overlong inputs are represented
            // as multiple stock-sized pieces before bin-packing.
            var expanded = ExpandToStockSizedPieces(pieces, stockLengthMeters)
                .OrderByDescending(p => p.LengthMeters);
            foreach (var piece in expanded)
            {
                double pLen = Math.Max(0.0, piece.LengthMeters);
                // Zero-length or negative chunks occupy no bin.
                if (pLen <= PieceTol) continue;

                int best = -1;
                for (int i = 0; i < remaining.Count; i++)
                {
                    // The tolerance lets a chunk that exactly fills the remaining space still fit
                    // despite floating-point error, for example 1.5 + 1.5 in a 3.0 bin.
                    if (remaining[i] + PieceTol >= pLen) { best = i; break; }
                }
                if (best < 0)
                {
                    bins.Add(new List<LinearPiece> { piece });
                    // Because chunks never exceed the stock length, a new bin's remaining space
                    // starts at zero or more.
                    remaining.Add(stockLengthMeters - pLen);
                }
                else
                {
                    bins[best].Add(piece);
                    remaining[best] -= pLen;
                }
            }
            return bins;
        }

        /// <summary>Split each logical piece into stock-sized chunks. Example:
        /// 4.503 gutter -> 4.0 + 0.503, 3.999 downpipe -> 3.0 + 0.999.
        /// Chunks keep the same ElementId and stock length.</summary>
        private static IEnumerable<LinearPiece> ExpandToStockSizedPieces(
            List<LinearPiece> pieces, double stockLengthMeters)
        {
            // Yields nothing for a null list or a non-positive stock length.
            if (pieces == null)
                yield break;
            if (stockLengthMeters <= PieceTol)
                yield break;

            foreach (var piece in pieces)
            {
                if (piece == null)
                    continue;

                // Cuts full stock lengths until the remainder is within PieceTol, for example 6.5
                // m in 3 m stock giving 3.0, 3.0 and 0.5. Each chunk keeps the source ElementId,
                // so the shares add back up per element.
                double remaining = Math.Max(0.0, piece.LengthMeters);
                while (remaining > PieceTol)
                {
                    double cut = Math.Min(stockLengthMeters, remaining);
                    yield return new LinearPiece
                    {
                        ElementId = piece.ElementId,
                        LengthMeters = cut,
                        StockLengthMeters = piece.StockLengthMeters
                    };
                    remaining -= cut;
                }
            }
        }

        /// <summary>
        /// Builds gutter pieces from run segments whose element id is in the placed set; the
        /// segment length is stored in internal feet and converted to meters here.
        /// </summary>
        private static List<LinearPiece> CollectGutterPieces(GutterRun run,
            List<FamilyInstance> gutterInstances)
        {
            var pieces = new List<LinearPiece>();
            if (run?.Segments == null) return pieces;

            // Match by RevitElementId to keep V8 mapping-by-id where available.
            var placedById = new HashSet<int>(gutterInstances.Select(fi => (int)fi.Id.Value));
            foreach (var seg in run.Segments)
            {
                if (seg == null || seg.RevitElementId <= 0) continue;
                if (!placedById.Contains(seg.RevitElementId)) continue;

                // A negative converted length is clamped, and lengths at or below PieceTol produce
                // no piece.
                double lenM = Math.Max(0.0,
                    UnitUtils.ConvertFromInternalUnits(seg.LengthFeet, UnitTypeId.Meters));
                if (lenM <= PieceTol) continue;
                pieces.Add(new LinearPiece
                {
                    ElementId = new ElementId(seg.RevitElementId),
                    LengthMeters = lenM,
                    StockLengthMeters = GutterStockLengthMeters
                });
            }
            return pieces;
        }

        /// <summary>Expected downpipe stock demand per piece element, using the same
        /// bin packing as the parameter writer.</summary>
        public static Dictionary<long, double> ComputeDownpipeExpectedDemandByElement(Document doc, GutterRun run)
        {
            // Repeats WriteDemandForPieces' packing and share arithmetic without the group check,
            // so grouped pieces still get an expected value. Keys are ElementId values, and the
            // values across all keys sum to the number of bins.
            var result = new Dictionary<long, double>();
            if (doc == null || run == null)
                return result;

            var downpipeInstances = CollectDownpipeInstances(doc, run);
            var pieces = CollectDownpipePieces(doc, run, downpipeInstances);
            if (pieces.Count == 0)
                return result;

            // With the 2.2/1.5/0.7 example, the bin sums are 2.9 and 1.5, giving 2.2/2.9≈0.759,
            // 0.7/2.9≈0.241 and 1.0.
            var bins = PackIntoBins(pieces, DownpipePieceStockLengthMeters);
            foreach (var bin in bins)
            {
                double usedInBin = bin.Sum(p => Math.Max(0.0, p.LengthMeters));
                if (usedInBin <= PieceTol) continue;
                foreach (var piece in bin)
                {
                    double share = Math.Max(0.0, piece.LengthMeters) / usedInBin;
                    long key = piece.ElementId.Value;
                    if (result.TryGetValue(key, out double current))
                        result[key] = current + share;
                    else
                        result[key] = share;
                }
            }

            return result;
        }

        /// <summary>True when the total written downpipe demand on target pieces
        /// differs from the summed expected demand for this downpipe instance.</summary>
        public static bool TryGetDownpipeDemandMismatch(Document doc, GutterRun run, int downpipeInstanceId,
            out double actualSum, out double expectedSum)
        {
            // The out values are zeroed before any early return, so callers always see defined
            // sums.
            actualSum = 0.0;
            expectedSum = 0.0;
            // Reports no mismatch when inputs are missing, output is off or the parameter name is
            // blank; the parameter's kind is not validated here.
            if (doc == null || run == null || downpipeInstanceId <= 0) return false;
            if (!GarvetiaConfig.WriteSchedulingData) return false;
            string dpDemand = GarvetiaConfig.SchedulingDownpipeStockDemandParam;
            if (string.IsNullOrWhiteSpace(dpDemand)) return false;

            var fi = doc.GetElement(new ElementId(downpipeInstanceId)) as FamilyInstance;
            if (fi == null || !fi.IsValidObject) return false;

            // Expected values are computed for the whole run, then only this instance's direct
            // sub-components are summed.
            var expectedByElement = ComputeDownpipeExpectedDemandByElement(doc, run);
            var dpRoot = run.DownpipeCrossSection;
            ICollection<ElementId> subIds;
            try { subIds = fi.GetSubComponentIds(); }
            catch { return false; }
            if (subIds == null || subIds.Count == 0) return false;

            bool any = false;
            foreach (var subId in subIds)
            {
                var subFi = doc.GetElement(subId) as FamilyInstance;
                if (subFi == null || !subFi.IsValidObject) continue;
                // Uses the same type filter as CollectDownpipePieces, but a matching piece without
                // a readable Cut Length still counts here, contributing an expected 0.
                if (!IsTargetDownpipePieceTypeId(GetTypeId(subFi), dpRoot)) continue;
                any = true;
                long eid = subFi.Id.Value;
                double exp = expectedByElement.TryGetValue(eid, out var ev) ? ev : 0.0;
                expectedSum += exp;
                var act = subFi.LookupParameter(dpDemand);
                // The actual value is added only when the parameter holds a double with a value;
                // otherwise that piece contributes 0 to actualSum.
                if (act != null && act.StorageType == StorageType.Double && act.HasValue)
                    actualSum += act.AsDouble();
            }

            if (!any) return false;
            // Absolute tolerance: actual 0.98 against expected 1.0 differs by 0.02 and is reported
            // as a mismatch.
            return Math.Abs(actualSum - expectedSum) > 0.01;
        }

        /// <summary>
        /// One stretch of material in meters, tied to the element that will receive its demand
        /// share, together with the stock length it is cut from.
        /// </summary>
        private sealed class LinearPiece
        {
            public ElementId ElementId;
            public double LengthMeters;
            public double StockLengthMeters;
            public string SourceEdgeId;
        }

        private static void WriteDemandForPieces(
            Document doc,
            List<LinearPiece> pieces,
            double stockLengthMeters,
            string demandParam)
        {
            // Returns on a blank name, no pieces, or a non-positive stock length, writing nothing.
            if (string.IsNullOrWhiteSpace(demandParam) || pieces == null || pieces.Count == 0)
                return;
            if (stockLengthMeters <= PieceTol)
                return;

            var bins = PackIntoBins(pieces, stockLengthMeters);
            if (bins.Count == 0)
                return;

            // Per-element fraction. Bin-local denominator means each packed stock
            // unit sums to exactly 1.0.
            var fractionByElem = new Dictionary<long, double>();
            // Keeps the first resolved instance for each id, so the write loop does not have to
            // fetch elements again.
            var elementById    = new Dictionary<long, FamilyInstance>();

            foreach (var bin in bins)
            {
                // The denominator includes every chunk in the bin, even ones skipped below, so
                // when a chunk is skipped the written shares of that bin sum to less than 1.
                double usedInBin = bin.Sum(p => Math.Max(0.0, p.LengthMeters));
                if (usedInBin <= PieceTol) continue;
                foreach (var piece in bin)
                {
                    // Chunks whose element no longer resolves to a family instance are dropped.
                    if (!(doc.GetElement(piece.ElementId) is FamilyInstance ri))
                        continue;
                    if (ri.GroupId != null && ri.GroupId != ElementId.InvalidElementId)
                    {
                        HasGroupBlockedUtilizationWrite = true;
                        GroupBlockedUtilizationElementCount++;
                        continue;
                    }

                    // Gutter fallback example at 4 m: segments A of 4.503 m and B of 2.0 m expand
                    // to 4.0, 2.0 and 0.503, packed as [4.0] and [2.0, 0.503]; A gets 1.0 +
                    // 0.503/2.503 ≈ 1.201 and B gets ≈ 0.799.
                    double share = Math.Max(0.0, piece.LengthMeters) / usedInBin;
                    long eid = ri.Id.Value;
                    if (fractionByElem.TryGetValue(eid, out var current))
                        fractionByElem[eid] = current + share;
                    else
                        fractionByElem[eid] = share;
                    if (!elementById.ContainsKey(eid))
                        elementById[eid] = ri;
                }
            }

            // Only elements that received at least one share are written; elements with no share
            // keep their old values.
            foreach (var kv in fractionByElem)
            {
                if (elementById.TryGetValue(kv.Key, out var fi))
                    SetNumberParam(fi, demandParam, kv.Value);
            }
        }

        /// <summary>
        /// Scans only the direct sub-components of each downpipe instance, keeping those whose Type
        /// ID passes the cross-section filter and whose Cut Length is readable and above PieceTol.
        /// </summary>
        private static List<LinearPiece> CollectDownpipePieces(Document doc,
            GutterRun run, List<FamilyInstance> downpipeInstances)
        {
            var pieces = new List<LinearPiece>();
            // Null run or cross-section is passed on as null, which the type filter treats like an
            // unrecognised cross-section, accepting any prefixed ID.
            var dpRoot = run?.DownpipeCrossSection;
            foreach (var fi in downpipeInstances)
            {
                ICollection<ElementId> subIds = null;
                try { subIds = fi.GetSubComponentIds(); }
                catch { subIds = null; }
                if (subIds == null || subIds.Count == 0) continue;

                foreach (var subId in subIds)
                {
                    var subFi = doc.GetElement(subId) as FamilyInstance;
                    if (subFi == null || !subFi.IsValidObject) continue;
                    if (!IsTargetDownpipePieceTypeId(GetTypeId(subFi), dpRoot)) continue;
                    if (!TryGetPieceLengthMeters(subFi, out double lenM)) continue;
                    if (lenM <= PieceTol) continue;
                    pieces.Add(new LinearPiece
                    {
                        ElementId = subFi.Id,
                        LengthMeters = lenM,
                        StockLengthMeters = DownpipePieceStockLengthMeters
                    });
                }
            }
            return pieces;
        }

        /// <summary>
        /// Gathers instances for connectors, segments and flashing segments by their
        /// RevitElementId. An id listed twice is added twice; the id sets built later remove the
        /// repeats.
        /// </summary>
        private static List<FamilyInstance> CollectGutterInstances(Document doc, GutterRun run)
        {
            var list = new List<FamilyInstance>();
            if (run == null) return list;
            // Local helper that skips non-positive ids and ids that do not resolve to a valid
            // family instance.
            void AddById(int id)
            {
                if (id <= 0) return;
                if (doc.GetElement(new ElementId(id)) is FamilyInstance fi && fi.IsValidObject)
                    list.Add(fi);
            }

            if (run.Connectors != null)
                foreach (var c in run.Connectors) AddById(((IGutterComponent)c).RevitElementId);
            if (run.Segments != null)
                foreach (var s in run.Segments) AddById(((IGutterComponent)s).RevitElementId);
            if (run.FlashingSegments != null)
                foreach (var f in run.FlashingSegments) AddById(((IGutterComponent)f).RevitElementId);
            return list;
        }

        private static List<FamilyInstance> CollectDownpipeInstances(Document doc, GutterRun run)
        {
            var list = new List<FamilyInstance>();
            if (run == null) return list;
            // Downpipes belong to the run when their ParentRunId equals run.Id in an ordinal
            // string comparison.
            var downpipes = GutterDataStore.GetDownpipes()
                .Where(d => d != null && d.ParentRunId == run.Id)
                .ToList();
            foreach (var dp in downpipes)
            {
                if (dp.RevitFamilyInstanceId <= 0) continue;
                if (doc.GetElement(new ElementId(dp.RevitFamilyInstanceId)) is FamilyInstance fi && fi.IsValidObject)
                    list.Add(fi);
            }
            return list;
        }

        /// <summary>
        /// The display number is the run's 1-based position in GutterDataStore.GetRuns, so the
        /// third run becomes "03"; it changes if the stored order changes.
        /// </summary>
        private static string ResolveRunDisplayNumber(GutterRun run)
        {
            if (run == null || string.IsNullOrEmpty(run.Id)) return null;
            var runs = GutterDataStore.GetRuns();
            for (int i = 0; i < runs.Count; i++)
            {
                if (runs[i] != null && string.Equals(runs[i].Id, run.Id, StringComparison.Ordinal))
                    return FormatTwoDigits(i + 1);
            }
            return null;
        }

        private static string FormatTwoDigits(int n)
        {
            // The "00" format pads to at least two digits, so 120 stays "120"; values below 1 are
            // clamped to "01".
            if (n < 1) n = 1;
            return n.ToString("00", System.Globalization.CultureInfo.InvariantCulture);
        }

        // ---------- Helpers ----------

        private static bool IsValid(Document doc, string paramName, SchedulingParameterService.SchedulingParamKind kind)
        {
            // A blank name is rejected before validation is called; any exception from validation
            // counts as invalid.
            if (string.IsNullOrWhiteSpace(paramName)) return false;
            try { return SchedulingParameterService.Validate(doc, paramName, kind).IsValid; }
            catch { return false; }
        }

        private static void SetTextParam(FamilyInstance fi, string paramName, string value)
        {
            // Writes only to writable string parameters and skips values that are already equal,
            // to avoid needless changes. A null value is written as an empty string, and
            // exceptions are swallowed, so a failed write leaves the old value unnoticed.
            if (fi == null || string.IsNullOrWhiteSpace(paramName)) return;
            try
            {
                var p = fi.LookupParameter(paramName);
                if (p == null || p.IsReadOnly || p.StorageType != StorageType.String) return;
                if (string.Equals(p.AsString(), value, StringComparison.Ordinal)) return;
                p.Set(value ?? string.Empty);
            }
            catch { /* lenient */ }
        }

        private static void SetNumberParam(FamilyInstance fi, string paramName, double value)
        {
            if (fi == null || string.IsNullOrWhiteSpace(paramName)) return;
            try
            {
                var p = fi.LookupParameter(paramName);
                if (p == null || p.IsReadOnly || p.StorageType != StorageType.Double) return;
                // A parameter that has no value is always written; an existing value is
                // overwritten only when it differs by more than PieceTol.
                if (p.HasValue && Math.Abs(p.AsDouble() - value) <= PieceTol) return;
                p.Set(value);
            }
            catch { /* lenient */ }
        }

        /// <summary>Reads the "Type ID" text param off a placed FamilyInstance's type.
        /// Returns null when the param is missing, empty or not text.</summary>
        private static string GetTypeId(FamilyInstance fi)
        {
            // Type ID is read from the family type (Symbol), not from the instance.
            if (fi?.Symbol == null) return null;
            var p = fi.Symbol.LookupParameter("Type ID");
            if (p == null || !p.HasValue || p.StorageType != StorageType.String) return null;
            return p.AsString();
        }

        /// <summary>Reads "Cut Length" (double, internal feet) off a downpipe
        /// piece and converts to meters.</summary>
        private static bool TryGetPieceLengthMeters(FamilyInstance fi, out double lengthMeters)
        {
            lengthMeters = 0.0;
            if (fi == null) return false;
            // Cut Length is an instance parameter in internal units (feet); a missing, empty or
            // non-double parameter returns false and a length of 0.
            var p = fi.LookupParameter("Cut Length");
            if (p != null && p.HasValue && p.StorageType == StorageType.Double)
            {
                double ft = p.AsDouble();
                lengthMeters = Math.Max(0.0, UnitUtils.ConvertFromInternalUnits(ft, UnitTypeId.Meters));
                return true;
            }
            return false;
        }

        private static bool IsTargetDownpipePieceTypeId(string typeId, string downpipeCrossSection)
        {
            // Trims before comparing. With N70, only V1/S1 pass; with N85, only V2/S2 pass; with
            // any other or empty cross-section, every ID with the prefix passes. So "D.3.S.V2" is
            // rejected for N70 but accepted when no cross-section is set.
            if (string.IsNullOrWhiteSpace(typeId)) return false;
            var normalized = typeId.Trim();
            if (!normalized.StartsWith(DownpipePieceTypePrefix, StringComparison.OrdinalIgnoreCase))
                return false;
            var dp = (downpipeCrossSection ?? string.Empty).Trim();
            if (string.Equals(dp, "N70", StringComparison.OrdinalIgnoreCase))
                return DownpipePieceTypeIdsN70.Contains(normalized);
            if (string.Equals(dp, "N85", StringComparison.OrdinalIgnoreCase))
                return DownpipePieceTypeIdsN85.Contains(normalized);
            return true;
        }
    }
}
