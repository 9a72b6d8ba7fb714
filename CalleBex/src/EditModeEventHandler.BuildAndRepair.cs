/*
 * Runs the edit-mode actions that need write access to the Revit document: repairing requested
 * components of the selected run, building or repairing that whole run, generating runs from a
 * picked roof, and aligning one downpipe to a picked face. The run actions first rebuild runs from
 * the edges in GutterDataStore and recompute metrics and components in memory. They then write to
 * Revit inside a TransactionGroup while EditModeManager's document-change handling is suppressed,
 * and persist DataStorage in a last inner transaction. Assimilate then turns the group into one
 * undo entry, after which the renderer and view are refreshed and results go to the
 * OnRepairCompleted, OnGenerateCompleted or OnInfoMessage callbacks or to a dialog. Shared state
 * is EditModeManager.SelectedRunId plus the request fields set on this handler before the event is
 * raised.
 */
using System.Diagnostics;
using Autodesk.Revit.DB;
using Autodesk.Revit.Exceptions;
using OperationCanceledException = Autodesk.Revit.Exceptions.OperationCanceledException;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using CalleBex.Localization;
using DrateNex;

namespace CalleBex;

/// <summary>
/// External event handler for Edit Mode operations that need full Revit API access.
/// </summary>
public partial class EditModeEventHandler : IExternalEventHandler
{
    #region RepairComponentsInSelectedRun — repair requested components


    /// <summary>
    /// Repairs only the component ids named in RequestedRepairComponentIds on the selected run,
    /// then re-aligns that run's downpipes and persists the data, all as a single undo step.
    /// </summary>
    private void RepairComponentsInSelectedRun(UIDocument uidoc, Document doc)
    {
        // The request is read and cleared before any early return, so one request is consumed by
        // one event run.
        List<string> requestedIds = RequestedRepairComponentIds;
        RequestedRepairComponentIds = [];
        // A null or empty request, or no selected run, means there is nothing to repair and the
        // document is not touched.
        if (requestedIds == null || requestedIds.Count == 0)
            return;
        if (string.IsNullOrEmpty(EditModeManager.SelectedRunId))
            return;

        List<GutterEdge> all = GutterDataStore.GetEdges();
        List<GutterRun> runs = GutterDataStore.GetRuns();
        List<DrainPoint> drainPoints = GutterDataStore.GetDrainPoints();
        // With zero edges the stored runs are kept unchanged. Metrics and components are still
        // recomputed on them.
        if (all.Count > 0)
        {
            runs = GutterRunBuilder.RebuildRuns(all, runs, EditModeManager.SelectedRunId);
            GutterDataStore.SetEdges(all);
            GutterDataStore.SetRuns(runs);
        }
        GutterRunMetrics.Recompute(runs, all, drainPoints);
        GutterComponentBuilder.Recompute(runs, all, drainPoints);

        // The run is looked up again in the rebuilt list. If rebuilding left no run with the
        // selected id, the action ends before any transaction.
        GutterRun? run = runs.FirstOrDefault(r => r.Id == EditModeManager.SelectedRunId);
        if (run == null)
            return;

        using (EditModeDebugSnapshot.Begin(doc, "RepairComponents"))
        {
            ComponentInstanceRepair.RepairResult result;
            GenerationProgress? progress = BeginProgress();
            try
            {
                // Suppression covers the whole group, so the writes made here are not handled as
                // user edits while the group is open.
                using (EditModeManager.SuppressDocumentChanged())
                using (TransactionGroup tg = new(doc, "Garvetia - Repair Components"))
                {
                    tg.Start();

                    result = ComponentInstanceRepair.RepairByComponentIds(doc, run, requestedIds, progress);

                    // Alignment comes after repair, so it works on the instances as repair left
                    // them.
                    AutoAlignDownpipesForRun(uidoc, doc, run, progress);

                    // Persisting last, inside the same group, keeps the stored data in the same
                    // undo step as the model changes.
                    using (Transaction tx = new(doc, "Garvetia - Persist DataStorage"))
                    {
                        tx.Start();
                        GutterDataStore.PersistToDataStorage();
                        TxTrace.CommitTraced(tx);
                    }

                    // The phase label is set before Assimilate because closing the group is where
                    // the regeneration wait happens.
                    progress?.BeginPhase("Generation_Phase_Regenerating", 0);
                    tg.Assimilate();
                }
            }
            finally { EndProgress(progress); }

            // The refresh happens after the group is closed and progress has ended, so the
            // renderer reads committed state.
            EditModeManager.RefreshRendererData(force: true);
            uidoc.RefreshActiveView();

            // A subscribed callback takes over reporting completely, and the dialog below is
            // skipped.
            if (OnRepairCompleted != null)
            {
                OnRepairCompleted(result, requestedIds);
                return;
            }

            // A fully successful repair shows nothing. The summary appears only when something
            // failed or errors were collected.
            if (result.Failed > 0 || result.Errors.Count > 0)
            {
                string msg = Strings.GetFormat("Dialog_RepairSummary_Format", result.Moved, result.Regenerated, result.Failed);
                // Only the first five errors are listed, each on its own indented line.
                if (result.Errors.Count > 0)
                    msg += Strings.GetFormat("Dialog_RepairSummary_Errors_Format", string.Join("\n  ", result.Errors.Take(5)));
                TaskDialog.Show(
                    Strings.Get("Dialog_Title_RepairComponents"),
                    msg);
            }
        }
    }

    #endregion
    #region BuildRepairRunForSelectedRun — delete removed / create new / update changed (single trusted action)


    /// <summary>
    /// Builds or repairs the selected run in one action. It deletes elements whose data is gone,
    /// generates missing gutter components, repairs drifted ones, generates downpipes, applies
    /// cross-section types, aligns downpipes, writes scheduling data and persists everything under
    /// one TransactionGroup.
    /// </summary>
    private void BuildRepairRunForSelectedRun(UIDocument uidoc, Document doc)
    {
        if (string.IsNullOrEmpty(EditModeManager.SelectedRunId))
            return;
        // Warnings are reset so each build reports only its own scheduling warnings.
        SchedulingParameterWriter.ResetRuntimeWarnings();

        // The stopwatch exists only when trace logging is on. Otherwise Phase logs nothing and
        // just keeps buildLastMs at 0.
        Stopwatch? buildSw = GarvetiaConfig.EnableTraceLog ? Stopwatch.StartNew() : null;
        long buildLastMs = 0;
        // Logs the time since start and since the previous phase. Example: phases ending at 120 ms
        // and then 450 ms log t+450ms Δ330ms for the second one.
        void Phase(string name)
        {
            if (buildSw != null) TraceLog.Info($"[BUILD/Phase] {name} t+{buildSw.ElapsedMilliseconds}ms Δ{buildSw.ElapsedMilliseconds - buildLastMs}ms");
            buildLastMs = buildSw?.ElapsedMilliseconds ?? 0;
        }

        // 1. Recompute runs from the current edge graph
        List<GutterEdge> all = GutterDataStore.GetEdges();
        // The same rebuild-and-recompute sequence as in the repair action, so the run used below
        // matches the current edge graph.
        List<GutterRun> runs = GutterDataStore.GetRuns();
        List<DrainPoint> drainPoints = GutterDataStore.GetDrainPoints();
        if (all.Count > 0)
        {
            runs = GutterRunBuilder.RebuildRuns(all, runs, EditModeManager.SelectedRunId);
            GutterDataStore.SetEdges(all);
            GutterDataStore.SetRuns(runs);
        }
        GutterRunMetrics.Recompute(runs, all, drainPoints);
        GutterComponentBuilder.Recompute(runs, all, drainPoints);

        GutterRun? run = runs.FirstOrDefault(r => r.Id == EditModeManager.SelectedRunId);
        if (run == null)
            return;

        // 2. Detect kinds BEFORE doing any writes — used for the friendly "source deleted" message
        List<GutterEdgeChangeTracker.EdgeChange>? earlyChanges = null;
        // Change detection happens before any write. If it throws, the result is treated as
        // unknown and the build goes on.
        try { earlyChanges = GutterEdgeChangeTracker.DetectChanges(doc, all.Where(e => e.ParentRunId == run.Id)); } catch { earlyChanges = null; }
        if (earlyChanges != null)
        {
            // If the only problems are deleted source roofs or edges, with no geometry changes,
            // the user gets an info message and nothing is written. Example: two EdgeMissing and
            // no GeometryChanged stop here. One EdgeMissing plus one GeometryChanged continues. An
            // empty change list also continues.
            bool hadDeletedEdges = earlyChanges.Any(ch => ch.Kind == GutterEdgeChangeTracker.EdgeChangeKind.RoofMissing
                || ch.Kind == GutterEdgeChangeTracker.EdgeChangeKind.EdgeMissing);
            bool hasUsefulWork = earlyChanges.Any(ch => ch.Kind == GutterEdgeChangeTracker.EdgeChangeKind.GeometryChanged);
            if (hadDeletedEdges && !hasUsefulWork)
            {
                OnInfoMessage?.Invoke(Strings.Get("Info_SourceGeometryDeleted"));
                return;
            }
        }

        // Block the whole action when the run cannot be built
        if (run.IsBuildBlocked)
        {
            // A blank block reason falls back to the generic localized message.
            string reason = string.IsNullOrWhiteSpace(run.BuildBlockReason)
                ? Strings.Get("Info_RunCannotBeBuilt")
                : run.BuildBlockReason;
            TaskDialog.Show(Strings.Get("Dialog_Title_BuildRepairRun"), reason);
            return;
        }

        using (EditModeDebugSnapshot.Begin(doc, "BuildRepairRun"))
        {
            // 3. Sync downpipes for this run
            DownpipeGenerator.SyncDownpipesForRun(run);

            // 4. Detect changes on existing gutter and downpipe components
            List<ComponentInstanceTracker.TrackedItem> gutterTracked = ComponentInstanceTracker.BuildItemsFromRuns([run]);
            // Only downpipes whose ParentRunId matches this run are tracked.
            List<ComponentInstanceTracker.TrackedItem> downpipeTracked = ComponentInstanceTracker.BuildItemsFromDownpipes(
                GutterDataStore.GetDownpipes().Where(d => d.ParentRunId == run.Id).ToList());
            // Gutter and downpipe items are checked against the document in one pass.
            List<ComponentInstanceTracker.InstanceChange> changes = ComponentInstanceTracker.DetectChanges(doc,
                gutterTracked.Concat(downpipeTracked));

            // Only position drift on items that have a component id is repaired. Other change
            // kinds found here are counted in the log but not repaired by this step.
            List<string> driftedIds = changes
                .Where(c => c.Kind == ComponentInstanceTracker.ChangeKind.PositionDrift && c.Item?.ComponentId != null)
                .Select(c => c.Item!.ComponentId!)
                .ToList();

            Phase($"DetectChanges[drifted={driftedIds.Count};changes={changes.Count}]");

            // These accumulators live outside the group so the report after it can use them.
            // driftResult starts empty, so the report checks work even when no drift repair runs.
            List<string> errors = [];
            List<string> createdIds = [];
            ComponentInstanceRepair.RepairResult driftResult = new();

            GenerationProgress? progress = BeginProgress();
            try
            {
                using (EditModeManager.SuppressDocumentChanged())
                using (TransactionGroup tg = new(doc, "Garvetia - Build / Repair Run"))
                {
                    tg.Start();

                    List<DrainPoint> allDrainPoints = GutterDataStore.GetDrainPoints();
                    // Orphans are worked out from the rebuilt runs and all drain points, and
                    // deleted in their own transaction before anything is generated.
                    List<int> orphanIdsFromRebuild = GutterDataStore.ExtractOrphanedRevitIds(runs, allDrainPoints);

                    // 5a. Delete Revit elements whose data was removed
                    if (orphanIdsFromRebuild.Count > 0)
                    {
                        using Transaction txDel = new(doc, "Garvetia - Delete Orphans");
                        txDel.Start();
                        DeleteRevitElementsByIntId(doc, orphanIdsFromRebuild);
                        TxTrace.CommitTraced(txDel);
                    }

                    // Unless regeneration per element is on, the generation steps below share one batch transaction.
                    bool regeneratePerElement = GarvetiaConfig.RegeneratePerElement;
                    Transaction? runLevelTx = null;
                    if (!regeneratePerElement)
                    {
                        runLevelTx = new Transaction(doc, "Garvetia - Build / Repair Run (batch)");
                        runLevelTx.Start();
                    }
                    try
                    {
                        // 5b. Generate new gutter components
                        FamilyInstanceGenerator.GenerationResult genResult = FamilyInstanceGenerator.GenerateForRun(doc, run, progress);
                        createdIds.AddRange(genResult.CreatedComponentIds);
                        errors.AddRange(genResult.Errors);
                        Phase($"GenerateGutter[created={genResult.CreatedComponentIds.Count}]");

                        // 5c. Repair drifted components
                        if (driftedIds.Count > 0 && progress?.IsCancellationRequested != true)
                        {
                            driftResult = ComponentInstanceRepair.RepairByComponentIds(doc, run, driftedIds, progress);
                            errors.AddRange(driftResult.Errors);
                            Phase($"RepairDrift[count={driftedIds.Count}]");
                        }

                        // 5d. Downpipes
                        if (progress?.IsCancellationRequested != true)
                        {
                            DownpipeGenerator.GenerationResult dpResult = DownpipeGenerator.GenerateForRun(doc, run, progress);
                            createdIds.AddRange(dpResult.CreatedComponentIds);
                            errors.AddRange(dpResult.Errors);
                            Phase($"GenerateDownpipes[created={dpResult.CreatedComponentIds.Count}]");
                        }
                    }
                    finally
                    {
                        // The batch commit sits in finally, so the shared transaction is committed
                        // and disposed even if a generation step throws. The regenerating label is
                        // shown while it commits.
                        if (runLevelTx != null)
                        {
                            using (runLevelTx)
                            {
                                progress?.BeginPhase("Generation_Phase_Regenerating", 0);
                                TxTrace.CommitTraced(runLevelTx);
                            }
                            Phase("BatchRegenerate");
                        }
                    }

                    // 5e. Apply cross-section profile types
                    if (progress?.IsCancellationRequested != true)
                    {
                        using Transaction txCs = new(doc, "Garvetia - Apply Cross-Section Types");
                        txCs.Start();
                        // Cross-section types are applied to every component of the run, not just
                        // to new ones.
                        ComponentInstanceRepair.RepairResult crossResult = ComponentInstanceRepair.ApplyCrossSectionToAllComponents(doc, run);
                        // Type changes are also counted as moves, so they trigger the repair
                        // report. Example: crossResult.TypeChanged = 3 with no drift repair gives
                        // Moved = 3, and OnRepairCompleted fires with an empty driftedIds list.
                        if (crossResult.TypeChanged > 0)
                        {
                            driftResult.TypeChanged += crossResult.TypeChanged;
                            driftResult.Moved += crossResult.TypeChanged;
                        }
                        errors.AddRange(crossResult.Errors);
                        // The label is set before the commit because regeneration happens during
                        // the commit.
                        progress?.BeginPhase("Generation_Phase_Regenerating", 0);
                        TxTrace.CommitTraced(txCs);
                        Phase("ApplyCrossSection");
                    }

                    // 5f. Auto-align downpipes to nearby vertical surfaces
                    if (progress?.IsCancellationRequested != true)
                    {
                        // Alignment runs after cross-section types are applied, so it works on the
                        // final component types.
                        AutoAlignDownpipesForRun(uidoc, doc, run, progress);
                        Phase("AutoAlignDownpipes");
                    }

                    // 5g. Scheduling data
                    if (progress?.IsCancellationRequested != true && GarvetiaConfig.WriteSchedulingData)
                    {
                        // Scheduling parameters are written only when enabled in the config and
                        // not cancelled.
                        using (Transaction tx = new(doc, "Garvetia - Write Scheduling Data"))
                        {
                            tx.Start();
                            SchedulingParameterWriter.WriteForRun(doc, run);
                            TxTrace.CommitTraced(tx);
                        }
                        Phase("WriteSchedulingData");
                    }

                    // 6. Persist to DataStorage
                    using (Transaction txPersist = new(doc, "Garvetia - Persist DataStorage"))
                    {
                        // Persisting is not gated on cancellation, so the data store is saved even
                        // after a cancelled build.
                        txPersist.Start();
                        GutterDataStore.PersistToDataStorage();
                        TxTrace.CommitTraced(txPersist);
                    }
                    Phase("Persist");

                    // All inner transactions are merged into one undo entry.
                    tg.Assimilate();
                }
            }
            finally { EndProgress(progress); }

            // 7. Refresh + report
            EditModeManager.RefreshRendererData(force: true);
            // Refresh and reporting happen after progress has ended and the group is closed.
            uidoc.RefreshActiveView();

            // The generate report fires only when something was created or errors were collected.
            if (createdIds.Count > 0 || errors.Count > 0)
            {
                OnGenerateCompleted?.Invoke(createdIds, errors);
            }
            // The repair report fires when drift repair or cross-section changes moved or
            // regenerated anything.
            if (driftResult.Moved > 0 || driftResult.Regenerated > 0)
            {
                OnRepairCompleted?.Invoke(driftResult, driftedIds);
            }
        }
    }


    #endregion
    #region GenerateRunForRoof


    /// <summary>
    /// Pick a roof → edges and drain points are created from the roof's slope edges.
    /// </summary>
    private void GenerateRunForRoof(UIDocument uidoc, Document doc)
    {
        // Warnings are reset so this action reports only its own scheduling warnings.
        SchedulingParameterWriter.ResetRuntimeWarnings();
        Reference? roofRef;
        try
        {
            // The filter limits picking to roofs. Pressing Escape raises the Revit
            // OperationCanceledException, which ends the action quietly.
            roofRef = uidoc.Selection.PickObject(ObjectType.Element, new RoofOnlySelectionFilter(), Strings.Get("Prompt_GenerateRunForRoof"));
        }
        catch (OperationCanceledException) { return; }

        if (roofRef == null)
            return;

        Element? roofElem = doc.GetElement(roofRef);
        if (roofElem == null)
            return;

        List<GutterEdge> edges = GutterDataStore.GetEdges();
        List<GutterRun> runs = GutterDataStore.GetRuns();
        List<DrainPoint> drainPoints = GutterDataStore.GetDrainPoints();

        // The generator gets the existing edges and runs together with the configured drain
        // spacing in feet.
        RoofRunGenerator.GenerateResult result = RoofRunGenerator.Generate(
            roofElem, doc, edges, runs, GenerateRunDrainSpacingFeet);

        // When no new edges come back, the generator's message (or a default) is shown and no data
        // is changed.
        if (result.NewEdges.Count == 0)
        {
            EditModeManager.EditWindow?.ShowInfoMessage(result.Message ?? Strings.Get("Info_NoSlopeEdgesFound"));
            return;
        }

        // New edges are appended to the existing ones, and runs are rebuilt over the full set
        // without a selected-run id.
        edges.AddRange(result.NewEdges);
        List<GutterRun> rebuilt = GutterRunBuilder.RebuildRuns(edges, runs);

        GutterDataStore.SetEdges(edges);
        GutterDataStore.SetRuns(rebuilt);

        drainPoints.AddRange(result.NewDrainPoints);
        GutterDataStore.SetDrainPoints(drainPoints);

        GutterRunMetrics.Recompute(rebuilt, edges, drainPoints);
        GutterComponentBuilder.Recompute(rebuilt, edges, drainPoints);

        // Orphans are computed after the rebuild, so elements tied to runs that no longer exist
        // can be deleted.
        List<int> orphanIds = GutterDataStore.ExtractOrphanedRevitIds(rebuilt, drainPoints);

        // Select the newly created run (longest new one)
        HashSet<string> newEdgeIds = new(result.NewEdges.Select(e => e.Id));
        // A run counts as new if it holds at least one of the new edges. This can include an
        // existing run that absorbed new edges.
        List<GutterRun> newlyCreatedRuns = rebuilt.Where(r => edges.Any(e => e.ParentRunId == r.Id &&
            newEdgeIds.Contains(e.Id))).ToList();

        // Starting at -1 lets a zero-length run still be chosen. On equal lengths the first run
        // found is kept. The longest new run becomes the selection.
        GutterRun? biggestNewRun = null;
        double biggestLength = -1;
        foreach (GutterRun r in newlyCreatedRuns)
        {
            if (r.TotalLengthFeet > biggestLength)
            {
                biggestLength = r.TotalLengthFeet;
                biggestNewRun = r;
            }
        }
        if (biggestNewRun != null)
            EditModeManager.SelectedRunId = biggestNewRun.Id;

        // A progress display is created only when auto-repair is on, because only then are
        // components generated.
        GenerationProgress? progress = EditModeManager.AutoRepairRunOnDrift ? BeginProgress() : null;
        List<string> createdIds = [];
        List<string> errors = [];

        try
        {
            using (EditModeDebugSnapshot.Begin(doc, "GenerateRunForRoof"))
            using (EditModeManager.SuppressDocumentChanged())
            using (TransactionGroup tg = new(doc, "Garvetia - Generate Run For Roof"))
            {
                tg.Start();

                if (orphanIds.Count > 0)
                {
                    using Transaction txDel = new(doc, "Garvetia - Delete Orphans");
                    txDel.Start();
                    DeleteRevitElementsByIntId(doc, orphanIds);
                    TxTrace.CommitTraced(txDel);
                }

                // With auto-repair off, only orphan deletion and the persisted data change. No
                // components are generated.
                if (EditModeManager.AutoRepairRunOnDrift)
                {
                    bool regeneratePerElement = GarvetiaConfig.RegeneratePerElement;

                    foreach (GutterRun run in newlyCreatedRuns)
                    {
                        if (progress != null && progress.IsCancellationRequested)
                            break;

                        // Each new run gets its own batch transaction when per-element
                        // regeneration is off, so each run is regenerated once.
                        Transaction? runLevelTx = null;
                        if (!regeneratePerElement)
                        {
                            runLevelTx = new Transaction(doc, "Garvetia - Generate Run For Roof (batch)");
                            runLevelTx.Start();
                        }
                        try
                        {
                            FamilyInstanceGenerator.GenerationResult genResult = FamilyInstanceGenerator.GenerateForRun(doc, run, progress);
                            createdIds.AddRange(genResult.CreatedComponentIds);
                            errors.AddRange(genResult.Errors);

                            DownpipeGenerator.GenerationResult dpResult = DownpipeGenerator.GenerateForRun(doc, run, progress);
                            createdIds.AddRange(dpResult.CreatedComponentIds);
                            errors.AddRange(dpResult.Errors);
                        }
                        finally
                        {
                            // The commit in finally closes the run's batch even if generation
                            // throws.
                            if (runLevelTx != null)
                            {
                                using (runLevelTx)
                                {
                                    progress?.BeginPhase("Generation_Phase_Regenerating", 0);
                                    TxTrace.CommitTraced(runLevelTx);
                                }
                            }
                        }

                        // Cross-section types are applied only if not cancelled. Alignment and
                        // scheduling below are not gated on cancellation in this loop.
                        if (progress == null || !progress.IsCancellationRequested)
                        {
                            using Transaction txCs = new(doc, "Garvetia - Apply Cross-Section Types");
                            txCs.Start();
                            ComponentInstanceRepair.ApplyCrossSectionToAllComponents(doc, run);
                            progress?.BeginPhase("Generation_Phase_Regenerating", 0);
                            TxTrace.CommitTraced(txCs);
                        }

                        AutoAlignDownpipesForRun(uidoc, doc, run, progress);

                        if (GarvetiaConfig.WriteSchedulingData)
                        {
                            using (Transaction tx = new(doc, "Garvetia - Write Scheduling Data"))
                            {
                                tx.Start();
                                SchedulingParameterWriter.WriteForRun(doc, run);
                                TxTrace.CommitTraced(tx);
                            }
                        }
                    }
                }

                // Data is persisted after all runs, inside the same group.
                using (Transaction txPersist = new(doc, "Garvetia - Persist DataStorage"))
                {
                    txPersist.Start();
                    GutterDataStore.PersistToDataStorage();
                    TxTrace.CommitTraced(txPersist);
                }

                progress?.BeginPhase("Generation_Phase_Regenerating", 0);
                tg.Assimilate();
            }
        }
        finally { EndProgress(progress); }

        // Unlike the build action, this callback fires even when both lists are empty.
        OnGenerateCompleted?.Invoke(createdIds, errors);

        int skipped = result.SkippedEdges;
        // The summary counts new edges and drain points, plus skipped edges when there are any.
        string summary = Strings.GetFormat("Info_GenerateSummary_Format", result.NewEdges.Count, result.NewDrainPoints.Count);
        if (skipped > 0) summary += Strings.GetFormat("Info_GenerateSummary_Skipped_Format", skipped);
        EditModeManager.EditWindow?.ShowInfoMessage(summary);

        EditModeManager.RefreshRendererData(force: true);
        uidoc.RefreshActiveView();
    }
    #endregion
    #region GetName


    /// <summary>
    /// The name Revit reports for this external event handler.
    /// </summary>
    public string GetName() => "GarvetiaEditModeEventHandler";
    #endregion
    #region AlignDownpipeToPickedVerticalSurface — manual face pick


    /// <summary>
    /// Moves a downpipe's outlet, in plan, to a face the user picks. Position comes from an offset
    /// along the face normal. Angle, bracket angle, length and gooseneck length are set through
    /// instance parameters.
    /// </summary>
    private void AlignDownpipeToPickedVerticalSurface(UIDocument uidoc, Document doc)
    {
        int revitId = RequestedAlignDownpipeRevitElementId;
        // A non-positive id means no request. The request field is not cleared here.
        if (revitId <= 0)
            return;

        // Only family instances are handled, and only those with a point location, since the
        // offset is measured from that point.
        if (doc.GetElement(new ElementId((long)revitId)) is not FamilyInstance downpipeInstance)
            return;

        XYZ? dpPoint = (downpipeInstance.Location as LocationPoint)?.Point;
        if (dpPoint == null)
            return;

        Reference faceRef;
        try
        {
            // Picks a face through WallFaceSelectionFilter. Escape cancels the action without
            // changes.
            faceRef = uidoc.Selection.PickObject(
                ObjectType.Face,
                new WallFaceSelectionFilter(),
                Strings.Get("Prompt_PickVerticalSurfaceFace"));
        }
        catch (OperationCanceledException) { return; }

        if (faceRef == null)
            return;

        Stopwatch sw = Stopwatch.StartNew();

        Element? picked = doc.GetElement(faceRef.ElementId);
        if (picked == null)
            return;
        // Only planar faces give the single normal used below.
        if (picked.GetGeometryObjectFromReference(faceRef) is not PlanarFace pf)
            return;

        XYZ pickPoint = faceRef.GlobalPoint;
        XYZ normal = pf.FaceNormal;
        // A missing pick point or a near-zero normal cannot define a direction, so the action
        // stops.
        if (pickPoint == null || normal == null || normal.GetLength() < 1e-9)
            return;

        // Example: a pick at (10, 0), normal (1, 0, 0) and offset 0.25 give a target of (10.25,
        // 0).
        normal = normal.Normalize();
        double offset = GetDownpipeAutoWallProjectionOffsetFeet(downpipeInstance);
        XYZ targetPoint = pickPoint + (normal * offset);

        // Z is dropped, so only horizontal displacement counts.
        XYZ delta = new(
            targetPoint.X - dpPoint.X,
            targetPoint.Y - dpPoint.Y,
            0.0);
        // The plan distance becomes both Length and Gooseneck_Length. Example: downpipe at (10.25,
        // -3) and target (10.25, 0) give delta (0, 3) and plan 3. A zero distance leaves the
        // instance untouched.
        double plan = delta.GetLength();
        if (plan < 1e-9)
            return;

        XYZ currentFacing = downpipeInstance.FacingOrientation;
        // Angles come from Atan2 in radians. Example: facing (1, 0) gives 0, delta (0, 3) gives
        // π/2, so angleDelta is -π/2.
        double currentAngle = Math.Atan2(currentFacing.Y, currentFacing.X);
        double targetAngle = Math.Atan2(delta.Y, delta.X);
        double angleDelta = currentAngle - targetAngle;
        double bracketAngle = ComputeDownpipeBracketAngleRadians(downpipeInstance, angleDelta, normal);

        using (Transaction tx = new(doc, "Garvetia - Align Downpipe to Picked Vertical Surface"))
        {
            tx.Start();
            // Parameters are set by name through SetParamSafe inside one transaction.
            SetParamSafe(downpipeInstance, "Angle", angleDelta);
            SetParamSafe(downpipeInstance, "Brackets_Angle", bracketAngle);
            SetParamSafe(downpipeInstance, "Length", plan);
            SetParamSafe(downpipeInstance, "Gooseneck_Length", plan);
            TxTrace.CommitTraced(tx);

            // Timing stops after the commit. The override flag marks this action's duration as
            // set, and exactly one downpipe is reported as modified.
            sw.Stop();
            LastCompletedActionDurationMs = sw.ElapsedMilliseconds;
            _lastCompletedActionDurationOverridden = true;
            LastAlignModifiedDownpipeCount = 1;
        }

        try
        {
            // Selecting the downpipe is a convenience, so any failure here is ignored.
            uidoc.Selection.SetElementIds(new List<ElementId> { downpipeInstance.Id });
        }
        catch
        {
            /* selection optional */
        }

        // The Revit id is mapped back to its stored Downpipe, so edit mode selects the matching
        // component.
        Downpipe? meta = GutterDataStore.GetDownpipes().Find(d => d != null && d.RevitFamilyInstanceId == revitId);
        if (meta != null)
            EditModeManager.SelectedComponentId = meta.ComponentId;
    }
    #endregion
}
