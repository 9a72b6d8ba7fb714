/*
 * Brings placed Revit family instances back in line with the gutter run records that describe
 * them. ApplyCrossSectionToAllComponents walks every connector, segment and flashing of one run,
 * plus the run's downpipes, and rewrites type, material and run-level parameters in place without
 * moving anything. RepairByComponentIds handles a chosen set of ids: it wraps each one in a
 * transaction scope and routes it to RepairOneGutterComponent or RepairOneDownpipe. Those workers
 * move, re-curve or rotate the instance, or regenerate it when its element is gone or its
 * placement cannot be confirmed. Segment rewrites can be checked in one pass after a single
 * regenerate, so the worker and the verify loop share a pending list and the RepairResult
 * counters.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using DrateNex;

namespace CalleBex
{
    /// <summary>
    /// "Sync geometry" — bring already-placed FamilyInstances in line with run data. Components are resolved by their
    /// stored Revit element id; for each live instance the tool applies type, material, placement, orientation,
    /// cutbacks, slope, bracket / support rod parameters and the roof angle parameter (flashings). Instances that are
    /// missing or cannot be put back in place are regenerated from the run.
    /// </summary>
    public static class ComponentInstanceRepair
    {
        /// <summary>
        /// Counters filled in by every repair path and returned to the caller; the deferred verify
        /// in RepairByComponentIds can move a segment from Moved into Regenerated or Failed after
        /// the fact.
        /// </summary>
        public class RepairResult
        {
            /// <summary>
            /// Incremented after a successful move or curve rewrite, and decremented again by the
            /// deferred verify for each segment that fails its placement check.
            /// </summary>
            public int Moved { get; set; }
            /// <summary>
            /// When an element is missing, this grows by the generator's Created count for the
            /// whole run, so one component id can add more than one.
            /// </summary>
            public int Regenerated { get; set; }
            public int Failed { get; set; }
            /// <summary>
            /// In ApplyCrossSectionToAllComponents this counts instances where anything changed
            /// (type, material, parameter or roof angle); in RepairOneGutterComponent it counts
            /// only successful symbol swaps.
            /// </summary>
            public int TypeChanged { get; set; }
            /// <summary>
            /// Entries read "componentId: message"; generator errors are appended as the generator
            /// reports them.
            /// </summary>
            public List<string> Errors { get; set; } = new List<string>();
        }

        /// <summary>
        /// One segment whose curve was rewritten but not yet regenerated. Instance and Element hold
        /// the same Revit element, and Segment and Component the same run record, so the verify
        /// loop can check placement and regenerate without casting.
        /// </summary>
        private class PendingSegmentCheck
        {
            public FamilyInstance Instance { get; set; }
            public GutterSegment Segment { get; set; }
            public IGutterComponent Component { get; set; }
            public Element Element { get; set; }
        }

        /// <summary>
        /// Applies the component types, the run material and the run-level parameters to every placed component in
        /// <paramref name="run"/> (connectors, segments, flashings) and to the run's downpipes, using
        /// <see cref="GutterRun.DownpipeCrossSection"/> for the downpipe type.
        /// </summary>
        public static RepairResult ApplyCrossSectionToAllComponents(
            Document doc,
            GutterRun run)
        {
            // A null document or run returns an empty result with all counters at zero.
            var res = new RepairResult();
            if (doc == null || run == null) return res;

            // A blank downpipe cross section falls back to "N70"; RepairOneDownpipe uses the same
            // fallback when it regenerates a downpipe.
            string cs = string.IsNullOrWhiteSpace(run.DownpipeCrossSection)
                ? "N70"
                : run.DownpipeCrossSection;

            // Null when ApplyMaterial is off or the run's mark does not resolve; non-flashing
            // components then keep their current material.
            Material material = run.ApplyMaterial ? RunMaterialLibrary.ResolveMaterial(doc, run.MaterialMark) : null;

            // Connectors, then segments, then flashings; the order only decides the order of
            // writes and of error entries.
            var allComponents = new List<IGutterComponent>();
            if (run.Connectors != null) allComponents.AddRange(run.Connectors);
            if (run.Segments != null) allComponents.AddRange(run.Segments.Cast<IGutterComponent>());
            if (run.FlashingSegments != null) allComponents.AddRange(run.FlashingSegments.Cast<IGutterComponent>());

            foreach (var gc in allComponents)
            {
                // Components never placed (id 0 or below), elements that are gone and elements
                // that are not FamilyInstances are skipped without touching any counter. This
                // method never regenerates.
                if (gc == null || gc.RevitElementId <= 0) continue;

                if (!(doc.GetElement(new ElementId(gc.RevitElementId)) is FamilyInstance fi)) continue;
                if (!fi.IsValidObject) continue;
                // Each component has its own try, so one exception counts as Failed and the loop
                // goes on. No transaction is opened here, so the caller must hold one, and writes
                // made before an exception stay in it.
                try
                {
                    // The symbol is swapped only when the resolver returns one whose id differs
                    // from the current symbol.
                    var symbol = FamilyInstanceGenerator.GetSymbolForComponent(doc, run, gc);
                    bool changed = false;
                    if (symbol != null && fi.Symbol?.Id != symbol.Id)
                    {
                        fi.Symbol = symbol;
                        changed = true;
                    }

                    bool isFlashing = gc.ComponentType == GutterComponentType.FlashingSegment;
                    // Entered when the run material resolved, or for a flashing when ApplyMaterial
                    // is on, so a flashing can still get its own colour material even if the run's
                    // mark does not resolve.
                    if (material != null || run.ApplyMaterial && isFlashing)
                    {
                        // For flashings the mark comes from FlashingMaterialMark if set, otherwise
                        // from the catalog colour mark for FlashingFilterColorName, otherwise
                        // null.
                        string flashingMark = !isFlashing
                            ? null
                            : run.FlashingMaterialMark ?? (string.IsNullOrWhiteSpace(run.FlashingFilterColorName)
                                ? null
                                : FlashingCatalog.ColorMarkFor(run.FlashingFilterColorName));

                        // A flashing with a named filter colour that the catalog cannot map is
                        // left with its current material rather than falling back to the run
                        // material.
                        bool missingFlashingColor = isFlashing &&
                                                    !string.IsNullOrWhiteSpace(run.FlashingFilterColorName) &&
                                                    flashingMark == null;
                        if (!missingFlashingColor)
                        {
                            // Example: a flashing with FlashingMaterialMark "X" uses X's material
                            // and selector index; if X does not resolve, it gets the run material
                            // but still X's selector index.
                            string mark = !isFlashing ? run.MaterialMark : flashingMark ?? run.MaterialMark;
                            Material componentMaterial = !isFlashing
                                ? material
                                : RunMaterialLibrary.ResolveMaterial(doc, flashingMark) ?? material;

                            // Nothing is written unless the status check reports a mismatch; once
                            // it does, changed becomes true whatever ApplyMaterialToInstance
                            // returns.
                            if (componentMaterial != null &&
                                RunMaterialLibrary.GetInstanceMaterialStatus(fi, componentMaterial.Id, mark, true)
                                    .AnyMismatch)
                            {
                                changed = RunMaterialLibrary.ApplyMaterialToInstance(fi, componentMaterial.Id) | changed;
                                RunMaterialLibrary.ApplySelectorToInstance(fi,
                                    RunMaterialLibrary.MaterialSelectorIndex(mark));
                                changed = true;
                            }
                        }
                    }

                    // Each apply call sits left of "|| changed" so it always runs; putting changed
                    // first would short-circuit and skip the write once anything earlier had
                    // changed.
                    changed = FamilyInstanceGenerator.ApplyRunBracketsParameter(fi, run) || changed;
                    changed = FamilyInstanceGenerator.ApplyRunSupportRodsParameter(fi, run) || changed;
                    changed = FamilyInstanceGenerator.ApplyRunGutterBracketSpacerParameter(fi, run) || changed;
                    // Bracket end distances and the support rod roof angle are per-segment and
                    // apply only to GutterSegment records.
                    if (gc is GutterSegment sBrack)
                        changed = FamilyInstanceGenerator.ApplySegmentBracketEndDistanceParameters(fi, run, sBrack)
                            || changed;

                    if (gc is GutterSegment gsRod)
                        changed = FamilyInstanceGenerator.ApplySegmentSupportRodRoofAngleParameter(fi, run, gsRod)
                            || changed;

                    // Flashing instance parameters are written on every pass and do not feed the
                    // changed flag.
                    if (gc.ComponentType == GutterComponentType.FlashingSegment && fi != null)
                        FamilyInstanceGenerator.ApplyFlashingInstanceParams(doc, run, fi);

                    // The roof angle is computed from the flashing record and written to
                    // "Angle_Roof" only if a value comes back and the parameter is a writable
                    // double.
                    if (gc.ComponentType == GutterComponentType.FlashingSegment)
                    {
                        var fl = gc as FlashingSegment;
                        if (fl != null &&
                            FlashingRoofAngleCalculator.TryComputeRoofAngleRadians(doc, fl, out double fRad))
                        {
                            var pAr = fi.LookupParameter("Angle_Roof");
                            if (pAr != null && !pAr.IsReadOnly && pAr.StorageType == StorageType.Double)
                            {
                                double before = pAr.HasValue ? pAr.AsDouble() : 0.0;
                                // Writes only when the difference exceeds 0.1 degree; for example,
                                // stored 30.00° against computed 30.05° leaves the parameter
                                // untouched. A parameter without a value counts as 0.
                                if (Math.Abs(before - fRad) > 0.1 * (Math.PI / 180.0))
                                {
                                    // A failed Set is ignored and leaves changed as it was.
                                    try
                                    {
                                        pAr.Set(fRad);
                                        changed = true;
                                    }
                                    catch
                                    {
                                    }
                                }
                            }
                        }
                    }

                    if (changed) res.TypeChanged++;
                }
                catch (Exception ex)
                {
                    // The exception message goes to Errors and the log under EDIT-001, keyed by
                    // component id.
                    res.Failed++;
                    res.Errors.Add(gc.ComponentId + ": " + ex.Message);
                    ErrorLog.ReportError("EDIT-001", "RepairComponent(" + gc.ComponentId + ")", ex);
                }
            }

            // Downpipes come from the data store, not the run, matched by ParentRunId; the list is
            // snapshotted and null entries are skipped.
            foreach (var d in GutterDataStore.GetDownpipes().Where(d => d?.ParentRunId == run.Id).ToList())
            {
                if (d == null || d.RevitFamilyInstanceId <= 0) continue;

                if (!(doc.GetElement(new ElementId(d.RevitFamilyInstanceId)) is FamilyInstance fi)) continue;
                if (!fi.IsValidObject) continue;
                try
                {
                    // Every downpipe of the run gets the symbol for the one cross section cs, with
                    // no per-downpipe choice.
                    var symbol = DownpipeGenerator.GetSymbolForDownpipe(doc, cs);
                    bool changed = false;
                    if (symbol != null && fi.Symbol?.Id != symbol.Id)
                    {
                        fi.Symbol = symbol;
                        changed = true;
                    }

                    // Downpipes use only the run material and mark; the flashing colour logic
                    // above does not apply.
                    if (material != null &&
                        RunMaterialLibrary.GetInstanceMaterialStatus(fi, material.Id, run.MaterialMark, true)
                            .AnyMismatch)
                    {
                        changed = RunMaterialLibrary.ApplyMaterialToInstance(fi, material.Id) | changed;
                        RunMaterialLibrary.ApplySelectorToInstance(fi,
                            RunMaterialLibrary.MaterialSelectorIndex(run.MaterialMark));
                        changed = true;
                    }

                    // Downpipes take the downpipe bracket spacer parameter instead of the gutter
                    // spacer and support rod parameters.
                    changed = FamilyInstanceGenerator.ApplyRunBracketsParameter(fi, run) || changed;
                    changed = FamilyInstanceGenerator.ApplyRunDownpipeBracketSpacerParameter(fi, run) || changed;
                    if (changed) res.TypeChanged++;
                }
                catch (Exception ex)
                {
                    // Logged under EDIT-002 so downpipe failures can be told apart from gutter
                    // component failures.
                    res.Failed++;
                    res.Errors.Add(d.ComponentId + ": " + ex.Message);
                    ErrorLog.ReportError("EDIT-002", "RepairDownpipe(" + d.ComponentId + ")", ex);
                }
            }

            return res;
        }

        /// <summary>
        /// Sync geometry for a SUBSET of placed components by stable component ID — used by "Repair this component" so a
        /// single instance that drifted can be back-aligned without forcing a full-document sweep.
        /// 
        /// Strategy: unless per-element regeneration is configured or the caller already holds a transaction, opens ONE
        /// outer Transaction for the entire batch and uses <see cref="SubTransaction"/> per component, so per-element
        /// failures roll back individually while the document is committed once. Inside a caller's transaction the
        /// work runs directly; otherwise each component gets its own transaction (see <c>WithTransaction</c>).
        /// </summary>
        public static RepairResult RepairByComponentIds(
            Document doc,
            GutterRun run,
            IEnumerable<string> componentIds,
            GenerationProgress progress = null,
            bool skipTypeSetting = false)
        {
            // A null doc or id list returns an empty result. A null run is allowed: the lookup
            // then stays empty and every id is searched among the downpipes.
            var res = new RepairResult();
            if (doc == null || componentIds == null) return res;

            TxTrace.ResetRegenCounter();
            // IsModifiable true means the caller already has a transaction open; then neither a
            // batch nor a per-component transaction is started here.
            bool hasOuterTransaction = doc.IsModifiable;
            // Unless RegeneratePerElement is set, segment rewrites do not regenerate one by one: ONE regenerate runs after
            // the loop over all components, followed by a batch verification that regenerates segments found off their
            // expected placement.
            bool useBatchTransaction = !GarvetiaConfig.RegeneratePerElement && !hasOuterTransaction;
            // Deferral depends only on the config flag, so inside a caller's transaction segments
            // are deferred too and the single regenerate runs inside that transaction.
            bool deferRegen = !GarvetiaConfig.RegeneratePerElement;
            List<PendingSegmentCheck> pendingSegmentChecks = deferRegen ? new List<PendingSegmentCheck>() : null;

            // The batch transaction stays open across the loop and the verify pass and is
            // committed once in the finally block.
            Transaction batchTx = null;
            if (useBatchTransaction)
            {
                batchTx = new Transaction(doc, "Garvetia - Repair Components (batch)");
                batchTx.Start();
            }

            // Maps component id to run record. Ids shared across lists resolve to the last one
            // written: flashings override segments, which override connectors.
            Dictionary<string, IGutterComponent> lookup = new Dictionary<string, IGutterComponent>();
            if (run != null)
            {
                if (run.Connectors != null)
                {
                    foreach (var gc in run.Connectors)
                    {
                        if (gc?.ComponentId != null) lookup[gc.ComponentId] = gc;
                    }
                }

                if (run.Segments != null)
                {
                    foreach (var s in run.Segments)
                    {
                        if (s?.ComponentId != null) lookup[s.ComponentId] = s;
                    }
                }

                if (run.FlashingSegments != null)
                {
                    foreach (var f in run.FlashingSegments)
                    {
                        if (f?.ComponentId != null) lookup[f.ComponentId] = f;
                    }
                }
            }

            // All stored downpipes, not only this run's, so an id not found in the run can match a
            // downpipe of any run.
            var allDownpipes = GutterDataStore.GetDownpipes();

            // Materialised once so the count for the progress phase and the loop read the same
            // items.
            var idList = componentIds as List<string> ?? componentIds.ToList();
            // Phase budget equals the number of ComponentIds enqueued — one Tick per loop iteration below. Without exact
            // counts the lane's overall bar would complete in chunks (CSA + connectors + downpipes, etc.) and confuse the
            // user.
            progress?.BeginPhase("Generation_Phase_RepairComponents", idList.Count);
            try
            {
                foreach (string cid in idList)
                {
                    // Cancellation stops the loop, but the finally block still commits the batch,
                    // so components repaired before the cancel are kept.
                    if (progress != null && progress.IsCancellationRequested) break;
                    // Advance runs before the empty-id check so every id ticks exactly once,
                    // matching the phase budget.
                    progress?.Advance();
                    if (string.IsNullOrEmpty(cid)) continue;

                    var phaseSw = System.Diagnostics.Stopwatch.StartNew();
                    string kind;

                    if (lookup.TryGetValue(cid, out var gc))
                    {
                        // Copied into a local so the lambda captures this iteration's component.
                        var gcFinal = gc;
                        kind = gc?.ComponentType.ToString() ?? "gutter";
                        // Only an exception makes WithTransaction return false; a worker that
                        // counts its own failure returns normally and its scope is committed.
                        if (!WithTransaction("Garvetia - Repair Component",
                                () => RepairOneGutterComponent(doc, run, gcFinal, res, deferRegen,
                                    pendingSegmentChecks, skipTypeSetting),
                                out var repairError))
                        {
                            res.Failed++;
                            res.Errors.Add(cid + ": " + repairError.Message);
                            ErrorLog.ReportError("EDIT-001", "RepairByComponentIds.Gutter(" + cid + ")", repairError);
                        }
                    }
                    else
                    {
                        kind = "downpipe";
                        // An id found neither in the run nor among stored downpipes adds nothing
                        // to the result; only the perf trace records it.
                        var dp = allDownpipes.FirstOrDefault(d => d?.ComponentId == cid);
                        if (dp != null)
                        {
                            var dpFinal = dp;
                            if (!WithTransaction("Garvetia - Repair Component",
                                    () => RepairOneDownpipe(doc, run, dpFinal, res),
                                    out var repairError))
                            {
                                res.Failed++;
                                res.Errors.Add(cid + ": " + repairError.Message);
                                ErrorLog.ReportError("EDIT-002", "RepairByComponentIds.Downpipe(" + cid + ")", repairError);
                            }
                        }
                    }

                    phaseSw.Stop();
                    TraceLog.LogMessage("RepairByComponentIds.Component.Perf",
                        $"cid={cid}; kind={kind}; compMs={phaseSw.ElapsedMilliseconds}");
                }

                // Batch verification pass: ONE regenerate, then ONE geometry comparison over the deferred segments.
                // Segments that ended up off their expected placement are no longer counted as moved and are regenerated.
                if (deferRegen && pendingSegmentChecks != null && pendingSegmentChecks.Count > 0)
                {
                    TraceLog.LogMessage("RepairByComponentIds.Deferred",
                        $"pendingSegments={pendingSegmentChecks.Count}; single regenerate + verify start");
                    // One regenerate applies all pending curve and parameter writes before any
                    // endpoints are read back.
                    TxTrace.RegenerateTraced(doc, "RepairDeferred-batch-verify");
                    int verifyFailed = 0;
                    foreach (var p in pendingSegmentChecks)
                    {
                        // Segments that pass keep the Moved count they got in
                        // RepairOneGutterComponent.
                        if (IsSegmentPlacementExpected(p.Instance, p.Segment)) continue;

                        // Takes back the provisional Moved from the worker; the segment is then
                        // counted as Regenerated or Failed instead.
                        res.Moved--;
                        verifyFailed++;
                        // Each failing segment triggers RegenerateGutterComponent, which generates
                        // the whole run, so several failures mean several full-run generations.
                        if (!WithTransaction("Garvetia - Repair Component",
                                () =>
                                {
                                    // A false return counts as Failed without throwing, so the
                                    // scope around it still commits the deletion and any partial
                                    // generation.
                                    if (!RegenerateGutterComponent(doc, run, p.Component, p.Element, res))
                                    {
                                        res.Failed++;
                                        return;
                                    }

                                    res.Regenerated++;
                                },
                                out var regenError))
                        {
                            res.Failed++;
                            res.Errors.Add((p.Component?.ComponentId ?? "<null>") + ": " + regenError.Message);
                            ErrorLog.ReportError("EDIT-003",
                                "RepairByComponentIds.Deferred(" + p.Component?.ComponentId + ")", regenError);
                        }
                    }

                    TraceLog.LogMessage("RepairByComponentIds.Deferred",
                        $"pendingSegments={pendingSegmentChecks.Count}; verifyFailed/rePlaced={verifyFailed}");
                }
            }
            finally
            {
                // Only the batch created here is committed; a caller's transaction is left for the
                // caller to close.
                if (batchTx != null)
                {
                    using (batchTx)
                    {
                        // Commit may run the pending regen — surface it in the lane so a long regen shows which stage
                        // the console is on instead of a frozen bar.
                        progress?.BeginPhase("Generation_Phase_Regenerating", 0);
                        TxTrace.CommitTraced(batchTx);
                    }
                }
            }

            return res;

            // Runs one action in the scope that matches the mode: directly inside the caller's
            // transaction, as a SubTransaction inside the batch, or in its own Transaction. It
            // reports failure through the out exception instead of throwing.
            bool WithTransaction(string transactionName, Action action, out Exception error)
            {
                error = null;
                // Inside a caller's transaction nothing is rolled back, so writes made before an
                // exception remain in that transaction.
                if (hasOuterTransaction)
                {
                    try
                    {
                        action();
                        return true;
                    }
                    catch (Exception ex)
                    {
                        error = ex;
                        return false;
                    }
                }

                // In batch mode a failure rolls back only this component's SubTransaction, while
                // the batch stays open for the next one.
                if (useBatchTransaction)
                {
                    using (var subTx = new SubTransaction(doc))
                    {
                        try
                        {
                            subTx.Start();
                            action();
                            subTx.Commit();
                            return true;
                        }
                        catch (Exception ex)
                        {
                            // Rolls back only if the scope is still started, and ignores rollback
                            // errors so the original exception is the one reported.
                            try
                            {
                                if (subTx.GetStatus() == TransactionStatus.Started)
                                    subTx.RollBack();
                            }
                            catch
                            {
                            }

                            error = ex;
                            return false;
                        }
                    }
                }

                // Per-element mode gives each component its own committed transaction, so earlier
                // components stay committed when a later one fails.
                using (var tx = new Transaction(doc, transactionName))
                {
                    try
                    {
                        tx.Start();
                        action();
                        TxTrace.CommitTraced(tx);
                        return true;
                    }
                    catch (Exception ex)
                    {
                        try
                        {
                            if (tx.GetStatus() == TransactionStatus.Started)
                                tx.RollBack();
                        }
                        catch
                        {
                        }

                        error = ex;
                        return false;
                    }
                }
            }
        }

        /// <summary>
        /// Single-component repair worker. With <paramref name="deferRegen"/> and a
        /// <paramref name="pendingSegmentChecks"/> list, a rewritten segment only records its expected placement and
        /// counts as Moved; the caller verifies all recorded segments after one regenerate. Otherwise the segment is
        /// regenerated and verified inline.
        ///
        /// Each phase emits a <c>RepairOne.Perf</c> trace with the component id and elapsed ms.
        /// </summary>
        private static void RepairOneGutterComponent(
            Document doc,
            GutterRun run,
            IGutterComponent gc,
            RepairResult res,
            bool deferRegen = false,
            List<PendingSegmentCheck> pendingSegmentChecks = null,
            bool skipTypeSetting = false)
        {
            // An id of 0 or below, a deleted element or an invalid object all count as missing.
            var el = gc.RevitElementId > 0 ? doc.GetElement(new ElementId(gc.RevitElementId)) : null;
            if (el == null || !el.IsValidObject)
            {
                // Clears the stale id and regenerates the whole run, not only this component;
                // created and failed counts are added from the generator's result.
                gc.RevitElementId = -1;
                var regenResult = FamilyInstanceGenerator.GenerateForRun(doc, run, null);
                if (regenResult.Created > 0) res.Regenerated += regenResult.Created;
                if (regenResult.Failed > 0)
                {
                    res.Failed += regenResult.Failed;
                    res.Errors.AddRange(regenResult.Errors);
                }

                return;
            }

            // When <paramref name="skipTypeSetting" /> is on, the caller has already handled the types; standalone
            // callers keep the default false and re-assert the type from the run record.
            if (!skipTypeSetting && el is FamilyInstance typedFi)
            {
                // The symbol is re-asserted from the run record; this block covers every
                // FamilyInstance, so flashings may be set again further down.
                var symbol = FamilyInstanceGenerator.GetSymbolForComponent(doc, run, gc);
                if (symbol != null && typedFi.Symbol?.Id != symbol.Id)
                {
                    // A failed swap is ignored and not counted; TypeChanged grows only when the
                    // assignment succeeds.
                    try
                    {
                        typedFi.Symbol = symbol;
                        res.TypeChanged++;
                    }
                    catch
                    {
                    }
                }
            }

            // Run-level parameters are applied to every component type first, before any placement
            // change.
            var swParams = System.Diagnostics.Stopwatch.StartNew();
            FamilyInstanceGenerator.ApplyRunBracketsParameter(el as FamilyInstance, run);
            FamilyInstanceGenerator.ApplyRunSupportRodsParameter(el as FamilyInstance, run);
            FamilyInstanceGenerator.ApplyRunGutterBracketSpacerParameter(el as FamilyInstance, run);
            if (gc is GutterSegment sSeg)
                FamilyInstanceGenerator.ApplySegmentBracketEndDistanceParameters(el as FamilyInstance, run, sSeg);
            if (gc is GutterSegment gSegRod)
                FamilyInstanceGenerator.ApplySegmentSupportRodRoofAngleParameter(el as FamilyInstance, run, gSegRod);

            if (gc is FlashingSegment && el is FamilyInstance flFi)
                FamilyInstanceGenerator.ApplyFlashingInstanceParams(doc, run, flFi);
            swParams.Stop();
            TraceLog.LogMessage("RepairOne.Perf",
                $"cid={gc.ComponentId}; step=ApplyParams; ms={swParams.ElapsedMilliseconds}");

            // Segments are placed by rewriting their location curve rather than by moving them.
            if (gc is GutterSegment seg)
            {
                var fi = el as FamilyInstance;
                var swRewrite = System.Diagnostics.Stopwatch.StartNew();

                // A false result means the instance has no location curve, its endpoints coincide,
                // no level was found, or setting the curve threw.
                bool rewriteOk = RewriteSegmentToWorld(fi, seg);
                swRewrite.Stop();
                TraceLog.LogMessage("RepairOne.Perf",
                    $"cid={gc.ComponentId}; step=RewriteSegmentToWorld; ms={swRewrite.ElapsedMilliseconds}");

                // Deferred path: no regenerate here. The segment stays in the pending list; the post-batch verify
                // regenerates segments that are off their expected placement after the single regenerate.
                if (rewriteOk && deferRegen && pendingSegmentChecks != null)
                {
                    // The same parameter set is applied again after the curve rewrite; on this
                    // path that happens before any regenerate.
                    FamilyInstanceGenerator.ApplyRunBracketsParameter(fi, run);
                    FamilyInstanceGenerator.ApplyRunSupportRodsParameter(fi, run);
                    FamilyInstanceGenerator.ApplyRunGutterBracketSpacerParameter(fi, run);
                    FamilyInstanceGenerator.ApplySegmentBracketEndDistanceParameters(fi, run, seg);
                    FamilyInstanceGenerator.ApplySegmentSupportRodRoofAngleParameter(fi, run, seg);
                    if (gc is FlashingSegment)
                        FamilyInstanceGenerator.ApplyFlashingInstanceParams(doc, run, fi);

                    // Recorded for the verify pass in RepairByComponentIds, which regenerates the
                    // document once and checks all entries.
                    pendingSegmentChecks.Add(new PendingSegmentCheck
                    {
                        Instance = fi,
                        Segment = seg,
                        Component = gc,
                        Element = el
                    });
                    // Counted as moved provisionally; the verify pass decrements it if the
                    // placement check fails.
                    res.Moved++;
                    return;
                }

                // Per-element path (RegeneratePerElement mode)
                if (rewriteOk)
                {
                    // Regenerate + verify instead of trusting rewriteOk as geometry-correct.
                    TxTrace.RegenerateTraced(doc, "RepairSegment-inline");
                    // Placement is read back only after a regenerate, so a true rewriteOk alone
                    // does not count as a successful move.
                    rewriteOk = IsSegmentPlacementExpected(fi, seg);
                    if (rewriteOk)
                    {
                        // Parameters are re-applied only after the placement check passes.
                        FamilyInstanceGenerator.ApplyRunBracketsParameter(fi, run);
                        FamilyInstanceGenerator.ApplyRunSupportRodsParameter(fi, run);
                        FamilyInstanceGenerator.ApplyRunGutterBracketSpacerParameter(fi, run);
                        FamilyInstanceGenerator.ApplySegmentBracketEndDistanceParameters(fi, run, seg);
                        FamilyInstanceGenerator.ApplySegmentSupportRodRoofAngleParameter(fi, run, seg);
                        if (gc is FlashingSegment)
                            FamilyInstanceGenerator.ApplyFlashingInstanceParams(doc, run, fi);
                    }
                }

                if (rewriteOk)
                {
                    res.Moved++;
                    return;
                }

                // Reached when the rewrite or the check failed; the element is deleted and the
                // whole run generated again.
                if (RegenerateGutterComponent(doc, run, gc, el, res))
                {
                    res.Regenerated++;
                    return;
                }

                res.Failed++;
                return;
            }

            // Reached only for records that are not GutterSegment.
            if (gc is FlashingSegment flash)
            {
                var fi = el as FamilyInstance;
                // The symbol is set again when type setting is on; a failure here is ignored and
                // not counted in TypeChanged.
                if (!skipTypeSetting && fi != null && fi.IsValidObject)
                {
                    try
                    {
                        var symbol = FamilyInstanceGenerator.GetSymbolForComponent(doc, run, gc);
                        if (symbol != null && fi.Symbol?.Id != symbol.Id)
                            fi.Symbol = symbol;
                    }
                    catch
                    {
                    }
                }

                // Success re-applies the run-level and flashing parameters but not the
                // segment-only bracket and rod parameters.
                if (RewriteFlashingToWorld(fi, flash, run))
                {
                    FamilyInstanceGenerator.ApplyRunBracketsParameter(fi, run);
                    FamilyInstanceGenerator.ApplyRunSupportRodsParameter(fi, run);
                    FamilyInstanceGenerator.ApplyRunGutterBracketSpacerParameter(fi, run);
                    FamilyInstanceGenerator.ApplyFlashingInstanceParams(doc, run, fi);
                    res.Moved++;
                    return;
                }

                res.Failed++;
                return;
            }

            // Connectors and any other component: move to the expected point.
            var expected = GetExpected(gc);
            // Connectors and any other type are translated to their expected point; a type
            // GetExpected does not know yields null and lands in Failed.
            if (MoveToExpected(el, expected))
            {
                res.Moved++;
                // Orientation is fixed after the move because the rotation axis passes through the
                // recorded connector position.
                var fi = el as FamilyInstance;
                RepairConnectorOrientation(fi, gc, run);
                FamilyInstanceGenerator.ApplyRunBracketsParameter(fi, run);
                FamilyInstanceGenerator.ApplyRunSupportRodsParameter(fi, run);
                FamilyInstanceGenerator.ApplyRunGutterBracketSpacerParameter(fi, run);
                if (gc is FlashingSegment)
                    FamilyInstanceGenerator.ApplyFlashingInstanceParams(doc, run, fi);
            }
            else
            {
                res.Failed++;
            }
        }

        /// <summary>
        /// Deletes the existing instance of <paramref name="gc"/>, drops its component link and regenerates the whole
        /// run. Returns true when the component got a new element and the run generated without failures.
        /// </summary>
        private static bool RegenerateGutterComponent(
            Document doc,
            GutterRun run,
            IGutterComponent gc,
            Element existingEl,
            RepairResult res)
        {
            // Any null argument returns false without changes; the caller then counts the
            // component as Failed.
            if (doc == null || run == null || gc == null) return false;

            TraceLog.LogMessage("RegenerateGutterComponent",
                "componentId=" + (gc.ComponentId ?? "<null>") + "; delete+GenerateForRun (full run)");
            try
            {
                // A failed delete is ignored and generation still runs.
                if (existingEl != null && existingEl.IsValidObject)
                {
                    try
                    {
                        doc.Delete(existingEl.Id);
                    }
                    catch
                    {
                    }
                }

                // Drops this component's id from the stored component links and writes the map
                // back before generation starts.
                var links = GutterDataStore.GetComponentLinks();
                if (!string.IsNullOrEmpty(gc.ComponentId)) links.Remove(gc.ComponentId);
                GutterDataStore.SetComponentLinks(links);

                gc.RevitElementId = -1;
                // Generates the whole run; any failure in the run returns false, even one
                // unrelated to this component.
                var regenResult = FamilyInstanceGenerator.GenerateForRun(doc, run, null);
                if (regenResult.Failed > 0)
                {
                    res.Errors.AddRange(regenResult.Errors);
                    return false;
                }

                // Success also requires that generation assigned this record a positive element
                // id.
                return gc.RevitElementId > 0;
            }
            catch (Exception ex)
            {
                res.Errors.Add((gc.ComponentId ?? "<null>") + ": " + ex.Message);
                ErrorLog.ReportError("EDIT-003", "RepairOneGutterComponent(" + gc.ComponentId + ")", ex);
                return false;
            }
        }

        /// <summary>
        /// True when the placed segment's endpoints match the run record in plan (either direction) and its mean height
        /// matches the start height, within 0.003 ft.
        /// </summary>
        private static bool IsSegmentPlacementExpected(FamilyInstance fi, GutterSegment s)
        {
            if (fi == null || s == null) return false;

            // A null endpoint pair from the tracker counts as misplaced.
            var pts = ComponentInstanceTracker.GetInstanceEndpoints(fi);
            if (pts == null) return false;

            var (actualStart, actualEnd) = pts.Value;
            // Expected height is StartZ plus the start elevation offset; EndZ is not part of the
            // check.
            double startZ = s.StartZ + s.StartElevationOffsetFeet;

            var expectedStart = new XYZ(s.StartX, s.StartY, startZ);
            // Both expected points share startZ, so only their XY matters for the endpoint
            // distances.
            var expectedEnd = new XYZ(s.EndX, s.EndY, startZ);

            double dStartToStart = XyDistance(actualStart, expectedStart);
            double dStartToEnd = XyDistance(actualStart, expectedEnd);
            double dEndToStart = XyDistance(actualEnd, expectedStart);
            double dEndToEnd = XyDistance(actualEnd, expectedEnd);

            // Endpoints may match in either order. Example: actual (0,0)-(10,0) against expected
            // (10,0)-(0,0.002) gives 10 for the normal order and 0.002 for the flipped order, so
            // the best is 0.002.
            double normalAlignment = Math.Max(dStartToStart, dEndToEnd);
            double flippedAlignment = Math.Max(dStartToEnd, dEndToStart);
            double best = Math.Min(normalAlignment, flippedAlignment);

            // The height test uses the mean of the two actual endpoint heights against the
            // expected start height.
            double avgZ = (actualStart.Z + actualEnd.Z) * 0.5;
            double zErr = Math.Abs(avgZ - startZ);

            // Both the worse plan distance of the better order and the height error must be within
            // 0.003 ft.
            return Math.Max(best, zErr) <= 0.003;
        }

        /// <summary>
        /// Plan distance only; Z is ignored.
        /// </summary>
        private static double XyDistance(XYZ p, XYZ q)
        {
            double dx = p.X - q.X;
            double dy = p.Y - q.Y;
            return Math.Sqrt(dx * dx + dy * dy);
        }

        private static void RepairOneDownpipe(Document doc, GutterRun run, Downpipe dp, RepairResult res)
        {
            // When the element is missing, only this one downpipe is generated, with the run's
            // downpipe cross section.
            var el = dp.RevitFamilyInstanceId > 0 ? doc.GetElement(new ElementId(dp.RevitFamilyInstanceId)) : null;
            if (el == null || !el.IsValidObject)
            {
                dp.RevitFamilyInstanceId = -1;
                var regenResult = DownpipeGenerator.GenerateForDownpipes(
                    doc, new List<Downpipe> { dp },
                    null, string.IsNullOrWhiteSpace(run?.DownpipeCrossSection) ? "N70" : run.DownpipeCrossSection,
                    null);
                if (regenResult.Created > 0) res.Regenerated += regenResult.Created;
                if (regenResult.Failed > 0)
                {
                    res.Failed += regenResult.Failed;
                    res.Errors.AddRange(regenResult.Errors);
                }

                return;
            }

            // Expected insert position from the downpipe record, as a three-item tuple in world
            // coordinates.
            var p = dp.ExpectedInsertPosition;
            var expected = new XYZ(p.Item1, p.Item2, p.Item3);
            // Bracket and spacer parameters are applied before the move, so they are written even
            // if the move then fails.
            FamilyInstanceGenerator.ApplyRunBracketsParameter(el as FamilyInstance, run);
            FamilyInstanceGenerator.ApplyRunDownpipeBracketSpacerParameter(el as FamilyInstance, run);
            // Rotation runs only after a successful move; its own failures are ignored and do not
            // change the counters.
            if (MoveToExpected(el, expected))
            {
                RepairDownpipeOrientation(el as FamilyInstance, dp);
                res.Moved++;
                return;
            }

            res.Failed++;
        }

        /// <summary>
        /// Rotates a downpipe FamilyInstance about the vertical axis through its expected insert position so that its
        /// BasisX heading matches the recorded wall direction. No-op when no wall direction is recorded or the heading
        /// is already aligned.
        /// </summary>
        private static void RepairDownpipeOrientation(FamilyInstance fi, Downpipe dp)
        {
            // A wall direction shorter than about 3e-5 counts as unrecorded and leaves the
            // rotation alone.
            if (fi == null || dp == null) return;
            double wdX = dp.WallDirX;
            double wdY = dp.WallDirY;
            if (wdX * wdX + wdY * wdY < 1e-9) return;

            // Target heading is the wall direction turned a quarter turn counter-clockwise: wall
            // direction (1,0) gives atan2(1, -0) = π/2, so BasisX should point along +Y.
            double expectedAngle = Math.Atan2(wdX, -wdY);
            try
            {
                var t = fi.GetTotalTransform();
                var bx = t.BasisX;
                // Current heading is the plan angle of the instance's BasisX.
                double currentAngle = Math.Atan2(bx.Y, bx.X);
                double delta = NormalizeAngle(expectedAngle - currentAngle);

                // Differences up to 0.0001 rad are left as they are.
                if (Math.Abs(delta) > 0.0001)
                {
                    var p = dp.ExpectedInsertPosition;
                    var axisCenter = new XYZ(p.Item1, p.Item2, p.Item3);
                    var axis = Line.CreateBound(axisCenter, axisCenter + XYZ.BasisZ);
                    // The vertical axis passes through the expected insert position, which the
                    // instance was just moved to, so only its heading changes.
                    ElementTransformUtils.RotateElement(fi.Document, fi.Id, axis, delta);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Fixes rotation of an existing Connector FamilyInstance.
        /// Rotates around the Connector's position in the XY plane so only heading is corrected —
        /// vertical position is unchanged. No-op when:
        ///   - input is not a connector (segments / flashings skip this)
        ///   - no tangent can be computed
        ///   - Connector is already within 0.01 rad of the target heading
        /// </summary>
        private static void RepairConnectorOrientation(FamilyInstance fi, IGutterComponent gc, GutterRun run)
        {
            // Only connector records are rotated; segments, flashings and other types return here.
            if (fi == null || gc == null || run == null) return;
            if (!(gc is GutterConnectorBase cgc)) return;

            try
            {
                // The heading is derived from the run geometry (see
                // ComponentInstanceTracker.ComputeConnectorTangentPublic), so re-running repair converges to the same
                // orientation.
                var tangent = ComponentInstanceTracker.ComputeConnectorTangentPublic(cgc, run);
                // A null or zero tangent leaves the heading unchanged, but the custom-angle step
                // below still runs.
                if (tangent != null && !tangent.IsZeroLength())
                {
                    double targetHeading = Math.Atan2(tangent.Y, tangent.X);
                    var t = fi.GetTotalTransform();
                    var bx = t.BasisX;
                    double currentHeading = Math.Atan2(bx.Y, bx.X);
                    double delta = NormalizeAngle(targetHeading - currentHeading);

                    // Differences up to 0.01 rad are left as they are.
                    if (Math.Abs(delta) > 0.01)
                    {
                        // The centre's Z does not affect a rotation about a vertical axis, so the
                        // elevation offset is not needed here.
                        var center = new XYZ(cgc.X, cgc.Y, cgc.Z);
                        var axis = Line.CreateBound(center, center + XYZ.BasisZ);
                        ElementTransformUtils.RotateElement(fi.Document, fi.Id, axis, delta);
                    }
                }
            }
            catch
            {
            }

            // Also re-sync the custom-angle input parameter for angle connectors whose angle is a custom one, so the
            // family renders the bend recorded in the run instead of its default angle.
            if (gc.ComponentType != GutterComponentType.GutterAngleConnector &&
                gc.ComponentType != GutterComponentType.GutterNegativeAngleConnector)
                return;

            // Falls back to 90° when the record is neither of the two angle connector classes.
            double customAngle = (gc as GutterAngleConnector)?.AngleDegrees
                                 ?? (gc as GutterNegativeAngleConnector)?.AngleDegrees
                                 ?? 90.0;
            if (!FamilyInstanceGenerator.IsCustomAngle(customAngle))
                return;

            // Degrees to radians for the parameter; for example 135° is written as about 2.356.
            double radians = customAngle * Math.PI / 180.0;
            try
            {
                var pAngle = fi.LookupParameter("Angle_Input");
                if (pAngle != null && !pAngle.IsReadOnly)
                    pAngle.Set(radians);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Wraps into [-π, π] so rotations take the short way: 3π/2 becomes -π/2.
        /// </summary>
        private static double NormalizeAngle(double a)
        {
            while (a > Math.PI) a -= 2.0 * Math.PI;
            while (a < -Math.PI) a += 2.0 * Math.PI;
            return a;
        }

        /// <summary>
        /// Connectors give their point plus elevation offset, segments their midpoint plus the mean
        /// offset, flashings their midpoint with no offset, and any other type null.
        /// </summary>
        private static XYZ GetExpected(IGutterComponent c)
        {
            if (c is GutterConnectorBase cgc)
                return new XYZ(cgc.X, cgc.Y, cgc.Z + cgc.ElevationOffsetFeet);

            if (c is GutterSegment seg)
            {
                return new XYZ(
                    (seg.StartX + seg.EndX) * 0.5,
                    (seg.StartY + seg.EndY) * 0.5,
                    (seg.StartZ + seg.EndZ) * 0.5 + (seg.StartElevationOffsetFeet + seg.EndElevationOffsetFeet) * 0.5);
            }

            if (c is FlashingSegment f)
            {
                return new XYZ(
                    (f.StartX + f.EndX) * 0.5,
                    (f.StartY + f.EndY) * 0.5,
                    (f.StartZ + f.EndZ) * 0.5);
            }

            return null;
        }

        /// <summary>
        /// Translates the element by target minus current origin. Example: origin (1,2,3) and
        /// target (4,2,3) move it by (3,0,0). An already aligned element returns true without a
        /// move.
        /// </summary>
        private static bool MoveToExpected(Element el, XYZ target)
        {
            if (el == null || target == null) return false;

            var current = ComponentInstanceTracker.GetInstanceOrigin(el);
            if (current == null) return false;

            var delta = target - current;
            if (delta.IsZeroLength()) return true;

            try
            {
                ElementTransformUtils.MoveElement(el.Document, el.Id, delta);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Sets Location.Curve of an existing FamilyInstance to the World-coordinates position from the run record,
        /// leaving its Symbol / Type unchanged, then sets the elevation and roof angle.
        /// Returns true on success.
        /// </summary>
        private static bool RewriteFlashingToWorld(FamilyInstance fi, FlashingSegment f, GutterRun run)
        {
            // Only curve-based instances can be re-placed this way; point-based ones return false.
            if (fi == null || f == null) return false;
            if (!(fi.Location is LocationCurve lc)) return false;

            // A zero-length record cannot define a curve and returns false.
            var sW = new XYZ(f.StartX, f.StartY, f.StartZ);
            var eW = new XYZ(f.EndX, f.EndY, f.EndZ);
            if (sW.DistanceTo(eW) < 1e-9) return false;

            // Uses the instance's own level if it has a valid one, otherwise the level nearest the
            // record's mid height. With levels at 0 and 10 and midZ 7, the level at 10 is chosen.
            double midZ = (sW.Z + eW.Z) * 0.5;
            Level level = null;
            if (fi.LevelId != null && fi.LevelId != ElementId.InvalidElementId && fi.LevelId.Value > 0)
                level = fi.Document.GetElement(fi.LevelId) as Level;
            if (level == null)
                level = new FilteredElementCollector(fi.Document).OfClass(typeof(Level)).Cast<Level>()
                    .OrderBy(l => Math.Abs(l.Elevation - midZ)).FirstOrDefault();
            if (level == null) return false;

            try
            {
                // The curve is drawn flat at the level's elevation; height is carried by the
                // elevation parameter below.
                var line = Line.CreateBound(
                    new XYZ(sW.X, sW.Y, level.Elevation),
                    new XYZ(eW.X, eW.Y, level.Elevation));
                lc.Curve = line;

                // Host-level-relative elevation of the flashing start.
                var pOff = fi.get_Parameter(BuiltInParameter.INSTANCE_ELEVATION_PARAM);
                if (pOff != null && !pOff.IsReadOnly)
                {
                    try
                    {
                        // Offset of the flashing start above the chosen level, without any
                        // elevation offset; a failed Set is ignored.
                        pOff.Set(sW.Z - level.Elevation);
                    }
                    catch
                    {
                    }
                }

                // The roof angle is applied after the curve change, and the method still returns
                // true if an individual parameter write was skipped or failed.
                FlashingRoofAngleCalculator.ApplyRoofAngle(fi.Document, f, fi);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Sets Location.Curve of an existing FamilyInstance to the World-coordinates position from the run record,
        /// then sets the elevation, the start / end cutbacks and the slope parameter.
        /// </summary>
        private static bool RewriteSegmentToWorld(FamilyInstance fi, GutterSegment s)
        {
            // Same curve placement as RewriteFlashingToWorld, with segment offsets, cutbacks and
            // slope written afterwards.
            if (fi == null || s == null) return false;
            if (!(fi.Location is LocationCurve lc)) return false;

            var sW = new XYZ(s.StartX, s.StartY, s.StartZ);
            var eW = new XYZ(s.EndX, s.EndY, s.EndZ);
            if (sW.DistanceTo(eW) < 1e-9) return false;

            // Level choice matches the flashing version: the instance's own level, else the level
            // nearest the mid height.
            double midZ = (sW.Z + eW.Z) * 0.5;
            Level level = null;
            if (fi.LevelId != null && fi.LevelId != ElementId.InvalidElementId && fi.LevelId.Value > 0)
                level = fi.Document.GetElement(fi.LevelId) as Level;
            if (level == null)
                level = new FilteredElementCollector(fi.Document).OfClass(typeof(Level)).Cast<Level>()
                    .OrderBy(l => Math.Abs(l.Elevation - midZ)).FirstOrDefault();
            if (level == null) return false;

            try
            {
                // Flat line at the level's elevation; any difference between StartZ and EndZ is
                // not drawn into the curve.
                var line = Line.CreateBound(
                    new XYZ(sW.X, sW.Y, level.Elevation),
                    new XYZ(eW.X, eW.Y, level.Elevation));
                lc.Curve = line;

                // Host-level-relative elevation of the segment start, including the start elevation offset.
                var pOff = fi.get_Parameter(BuiltInParameter.INSTANCE_ELEVATION_PARAM);
                if (pOff != null && !pOff.IsReadOnly)
                {
                    try
                    {
                        // Example: StartZ 12.5, level 10 and start offset 0.25 give an elevation
                        // of 2.75.
                        pOff.Set(sW.Z - level.Elevation + s.StartElevationOffsetFeet);
                    }
                    catch
                    {
                    }
                }

                var pCutStart = fi.LookupParameter("Start cutback");
                if (pCutStart != null && !pCutStart.IsReadOnly)
                {
                    try
                    {
                        // Cutbacks are clamped to a small positive minimum, so a recorded 0 is
                        // written as that minimum.
                        pCutStart.Set(Math.Max(s.StartCutbackFeet, 0.0032808398950131233));
                    }
                    catch
                    {
                    }
                }

                var pCutEnd = fi.LookupParameter("End cutback");
                if (pCutEnd != null && !pCutEnd.IsReadOnly)
                {
                    try
                    {
                        pCutEnd.Set(Math.Max(s.EndCutbackFeet, 0.0032808398950131233));
                    }
                    catch
                    {
                    }
                }

                var pSlope = fi.LookupParameter("Slope percentage");
                if (pSlope != null && !pSlope.IsReadOnly)
                {
                    try
                    {
                        // The stored percentage is divided by ten before writing; a SlopePercent
                        // of 3 is written as 0.3.
                        pSlope.Set(s.SlopePercent / 10.0);
                    }
                    catch
                    {
                    }
                }

                // Individual parameter failures are ignored; only the curve assignment decides the
                // result.
                return true;
            }
            catch
            {
                return false;
            }
        }
    }
}
