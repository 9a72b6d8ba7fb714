/*
 * Handles edit-mode commands that tie gutter runs to Revit elements: attaching a picked downpipe
 * instance to the selected run, deleting a drain point, selecting or zooming to component
 * instances, and generating family instances and downpipes for a run. Each command reads the
 * edges, runs, drain points, downpipes and component links from GutterDataStore, changes those
 * lists, and reruns GutterRunMetrics and GutterComponentBuilder over them. It then writes the
 * lists back and persists them to DataStorage inside a Revit transaction, after which renderer
 * data and the active view are refreshed. Attaching and deleting also enqueue an auto-repair for
 * the affected run unless its edges changed outside Edit Mode. Generation passes publish a
 * GenerationProgress through BeginProgress and EndProgress and wrap all their transactions in one
 * TransactionGroup.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using DrateNex;
using CalleBex.Localization;
using OperationCanceledException = Autodesk.Revit.Exceptions.OperationCanceledException;

namespace CalleBex
{
    public partial class EditModeEventHandler : IExternalEventHandler
    {
        /// <summary>
        /// Attaches an existing downpipe FamilyInstance to the selected run. It projects the
        /// instance's location point onto the nearest of the run's edges, creates a DrainPoint
        /// there, and builds a Downpipe model linked to the instance, then persists and selects the
        /// result. It returns without change when no run is selected, the run has no edges, the
        /// pick is cancelled or not a FamilyInstance, or the instance belongs to another run.
        /// </summary>
        private void AttachDownpipeToRun(UIDocument uidoc, Document doc)
        {
            string renderRunId = EditModeManager.SelectedRunId;
            if (string.IsNullOrEmpty(renderRunId))
            {
                TaskDialog.Show(Strings.Get("Common_DialogTitle"), Strings.Get("Dialog_SelectRunFirst"));
                return;
            }

            // The picked downpipe is projected onto the nearest edge of the selected run,
            // and a new DrainPoint is created on that edge.
            var edges = GutterDataStore.GetEdges();
            var runs = GutterDataStore.GetRuns();
            var drains = GutterDataStore.GetDrainPoints();
            var downpipes = GutterDataStore.GetDownpipes();

            // Downpipe FamilyInstances already tracked, and the downpipe type ids the library places.
            var trackedDownpipeFamilyInstanceIds = new HashSet<int>();
            // Entries with a non-positive instance id are not linked to a Revit instance and are
            // skipped here.
            foreach (var dp in downpipes)
            {
                if (dp != null && dp.RevitFamilyInstanceId > 0)
                    trackedDownpipeFamilyInstanceIds.Add(dp.RevitFamilyInstanceId);
            }
            // Holds the type ids of the library's downpipe cross sections, compared ordinally;
            // empty ids are dropped. Both sets go to the pick filter.
            var trackedDownpipeTypeIds = new HashSet<string>(System.StringComparer.Ordinal);
            foreach (var cs in FamilyLibrary.DownpipeCrossSections)
            {
                var tid = FamilyLibrary.DownpipeTypeId(cs);
                if (!string.IsNullOrEmpty(tid)) trackedDownpipeTypeIds.Add(tid);
            }

            // Edges that belong to the currently selected run
            var runEdges = edges.FindAll(e => e.ParentRunId == renderRunId);
            if (runEdges.Count == 0)
            {
                TaskDialog.Show(Strings.Get("Common_DialogTitle"), Strings.Get("Dialog_RunNoEdges"));
                return;
            }

            FamilyInstance targetInstance;
            try
            {
                // Which elements the pick accepts is decided inside UntrackedFamilyInstanceFilter
                // from the two sets.
                var filter = new UntrackedFamilyInstanceFilter(trackedDownpipeFamilyInstanceIds, trackedDownpipeTypeIds);
                // PickObject throws OperationCanceledException when the user cancels, which is
                // caught below.
                Reference pickRef = uidoc.Selection.PickObject(
                    ObjectType.Element, filter, Strings.Get("Prompt_AttachDownpipe"));
                if (pickRef == null) return;

                Element el = doc.GetElement(pickRef);
                targetInstance = el as FamilyInstance;
                if (targetInstance == null) return;
            }
            catch (OperationCanceledException)
            {
                return; // user pressed Esc
            }

            // ElementId.Value is a long; the cast to int matches how instance ids are stored in
            // the Downpipe model and in the component links.
            int targetInstanceId = (int)targetInstance.Id.Value;

            // Find the Downpipe that owns this FamilyInstance id (directly or through its component link).
            // If it belongs to a different run, refuse and show a toast; otherwise continue with the pick.
            var componentLinks = GutterDataStore.GetComponentLinks();
            Downpipe otherOwner = null;
            foreach (var dp in downpipes)
            {
                if (dp == null) continue;
                int dpInstId = dp.RevitFamilyInstanceId;
                // A Downpipe with no instance id can still own the instance through
                // componentLinks, keyed by its ComponentId. The first match in list order wins.
                if (dpInstId <= 0 && !string.IsNullOrEmpty(dp.ComponentId)
                    && componentLinks.TryGetValue(dp.ComponentId, out int linked))
                    dpInstId = linked;
                if (dpInstId == targetInstanceId)
                {
                    otherOwner = dp;
                    break;
                }
            }
            // Only an owner with a different, non-empty ParentRunId blocks the attach. An owner
            // with no run or with the same run lets the pick continue, and a new Downpipe is still
            // added.
            if (otherOwner != null
                && !string.IsNullOrEmpty(otherOwner.ParentRunId)
                && !string.Equals(otherOwner.ParentRunId, renderRunId, StringComparison.Ordinal))
            {
                OnInfoMessage?.Invoke(Strings.Get("Info_DownpipePartOfOtherRun"));
                return;
            }

            // Only point-based instances have a single location to project, so any other location
            // type is refused with a dialog.
            if (!(targetInstance.Location is LocationPoint loc))
            {
                TaskDialog.Show(Strings.Get("Common_DialogTitle"), Strings.Get("Dialog_DownpipeNoValidLocation"));
                return;
            }

            XYZ pt = loc.Point;

            // Nearest point on the run's edges, kept clear of the edge ends.
            GutterEdge nearestEdge = null;
            double nearestParam = 0.0;
            XYZ nearestPoint = null;
            double nearestDistance = double.MaxValue;
            // For each edge, param is the fraction of the edge length at the foot of the
            // perpendicular from the pick. It is clamped to 0..1 and then passed through the
            // endpoint-clearance clamp. Example: start (0,0,0), end (10,0,0), pick at (4,3,0); the
            // dot product 4 divided by length 10 gives 0.4, so the projection is (4,0,0) at
            // distance 3, if the clearance clamp leaves 0.4 unchanged.
            foreach (var edge in runEdges)
            {
                var start = new XYZ(edge.StartX, edge.StartY, edge.StartZ);
                var along = new XYZ(edge.EndX, edge.EndY, edge.EndZ) - start;
                double length = along.GetLength();
                // Zero-length edges would divide by zero and are skipped. If every edge is
                // skipped, nearestEdge stays null and the failure dialog below is shown.
                if (length < 1e-9) continue;

                double param = (pt - start).DotProduct(along.Normalize()) / length;
                param = Math.Max(0.0, Math.Min(1.0, param));
                param = DrainPoint.ClampParameterToEndpointClearance(param, length);
                XYZ projected = start + along * param;
                double distance = pt.DistanceTo(projected);
                // Strict less-than keeps the earlier edge in runEdges order when two edges are
                // equally close.
                if (distance < nearestDistance)
                {
                    nearestDistance = distance;
                    nearestEdge = edge;
                    nearestParam = param;
                    nearestPoint = projected;
                }
            }

            if (nearestEdge == null || nearestPoint == null)
            {
                TaskDialog.Show(Strings.Get("Common_DialogTitle"), Strings.Get("Dialog_FailedProjectElement"));
                return;
            }

            // The drain point takes the projected coordinates and the chosen edge's parameter, and
            // it inherits that edge's roof element id.
            var projectedDrain = new DrainPoint(nearestPoint.X, nearestPoint.Y, nearestPoint.Z, nearestEdge.Id, nearestParam);
            projectedDrain.RoofElementId = nearestEdge.RoofElementId;
            drains.Add(projectedDrain);
            // The drain list is stored before the recomputes and again after them, so the stored
            // list also holds whatever the recomputes set on it.
            GutterDataStore.SetDrainPoints(drains);
            var run = runs.FirstOrDefault(r => r.Id == renderRunId);
            // projectedDrain.Id is passed to the metrics recompute as an extra argument; the
            // component rebuild then runs over all runs.
            GutterRunMetrics.Recompute(runs, edges, drains, projectedDrain.Id);
            GutterComponentBuilder.Recompute(runs, edges, drains);
            GutterDataStore.SetDrainPoints(drains);

            // drFirst stays null when the run or its connectors are missing, or when no
            // DrainConnector refers to the new drain point.
            DrainConnector drFirst = null;
            if (run?.Connectors != null)
            {
                drFirst = run.Connectors.OfType<DrainConnector>()
                    .FirstOrDefault(dc => dc.SourceDrainPointId == projectedDrain.Id);
            }

            var dp1 = Downpipe.Create(run, projectedDrain, drFirst);
            // Links the new model to the picked instance, so later ownership checks by instance id
            // find it.
            dp1.RevitFamilyInstanceId = targetInstanceId;

            // Lift the picked downpipe's current measured dimensions into the Downpipe model.
            try
            {
                // H feeds VerticalLengthFeet and X feeds HorizontalReachFeet, but only when each
                // exists as a double parameter. Any exception leaves the values set by
                // Downpipe.Create.
                Parameter Hp = targetInstance.LookupParameter("H");
                if (Hp != null && Hp.StorageType == StorageType.Double) dp1.VerticalLengthFeet = Hp.AsDouble();
                Parameter Xp = targetInstance.LookupParameter("X");
                if (Xp != null && Xp.StorageType == StorageType.Double) dp1.HorizontalReachFeet = Xp.AsDouble();
            }
            catch { }

            // The wall direction is written only when an edge normal can be computed for the drain
            // point; otherwise the values from Downpipe.Create remain.
            if (DownpipeGenerator.ComputeEdgeNormal(edges.ToDictionary(e => e.Id), projectedDrain,
                    out double nx, out double ny))
            {
                dp1.WallDirX = nx;
                dp1.WallDirY = ny;
            }

            // The component link is keyed by the new ComponentId, so the instance counts as owned
            // on the next attach.
            downpipes.Add(dp1);
            GutterDataStore.SetDownpipes(downpipes);
            componentLinks[dp1.ComponentId] = targetInstanceId;
            GutterDataStore.SetComponentLinks(componentLinks);

            // The data changed above reaches the document only through PersistToDataStorage inside
            // this transaction, under the debug snapshot scope.
            using (EditModeDebugSnapshot.Begin(doc, "AttachDownpipeToRun"))
            using (Transaction t1 = new Transaction(doc, "Garvetia - Attach Downpipe to Run"))
            {
                t1.Start();
                GutterDataStore.PersistToDataStorage();
                TxTrace.CommitTraced(t1);
            }

            // Select the edge the new drain point sits on, and the drain point itself.
            EditModeManager.SelectedEdgeId = nearestEdge.Id;
            EditModeManager.SelectedDrainPointId = projectedDrain.Id;
            EditModeManager.RefreshRendererData(updateVisuals: true);
            uidoc.RefreshActiveView();
            // Called without run ids, so the repair targets the selected run.
            TriggerAutoRepairIfEnabled();
        }

        /// <summary>
        /// Removes the selected drain point and recomputes metrics and components. It deletes Revit
        /// elements left without an owner and persists the data, all in one transaction. It returns
        /// silently when nothing is selected or the id no longer matches a drain point.
        /// </summary>
        private void DeleteSelectedDrainPoint(UIDocument uidoc, Document doc)
        {
            if (string.IsNullOrEmpty(EditModeManager.SelectedDrainPointId)) return;

            var drains = GutterDataStore.GetDrainPoints();
            var toRemove = drains.FirstOrDefault(p => p.Id == EditModeManager.SelectedDrainPointId);
            if (toRemove == null) return;

            using (EditModeDebugSnapshot.Begin(doc, "DeleteDrainPoint"))
            {
                drains.Remove(toRemove);
                GutterDataStore.SetDrainPoints(drains);

                var edges = GutterDataStore.GetEdges();
                var runs = GutterDataStore.GetRuns();
                GutterRunMetrics.Recompute(runs, edges, drains);
                GutterComponentBuilder.Recompute(runs, edges, drains);

                // The orphaned ids are taken after the recomputes, from the updated runs and
                // drains. They are deleted in the same transaction that persists the data.
                var orphanedIds = GutterDataStore.ExtractOrphanedRevitIds(runs, drains);
                using (Transaction t = new Transaction(doc, "Garvetia - Delete Drain Point"))
                {
                    t.Start();
                    if (orphanedIds.Count > 0) DeleteRevitElementsByIntId(doc, orphanedIds);
                    GutterDataStore.PersistToDataStorage();
                    TxTrace.CommitTraced(t);
                }

                // The selection is cleared before the renderer refresh so it no longer refers to
                // the removed drain point.
                EditModeManager.SelectedDrainPointId = null;
                EditModeManager.RefreshRendererData(updateVisuals: true);
                uidoc.RefreshActiveView();
                TriggerAutoRepairIfEnabled();
            }
        }

        // Auto-repair: enqueue a repair for the given runs, or for the selected run when none are given.
        // Runs whose edges changed outside Edit Mode (see below) are left out.
        private static void TriggerAutoRepairIfEnabled(System.Collections.Generic.IEnumerable<string> runIds = null)
        {
            // With the setting off nothing is enqueued, not even explicitly given run ids.
            if (!EditModeManager.AutoRepairRunOnDrift) return;

            var externalDriftRunIds = new HashSet<string>(StringComparer.Ordinal);
            var doc = Globals.App?.ActiveUIDocument?.Document;
            if (doc != null)
            {
                var edges = GutterDataStore.GetEdges();
                if (edges != null && edges.Count > 0)
                {
                    List<GutterEdgeChangeTracker.EdgeChange> changes = null;
                    // Any exception from change detection counts as no changes, so in that case no
                    // run is excluded as drifted.
                    try { changes = GutterEdgeChangeTracker.DetectChanges(doc, edges); } catch { changes = null; }
                    if (changes != null)
                    {
                        // Per parent run: number of missing edges and number of edges whose geometry changed.
                        // A run with missing edges but no geometry change counts as externally drifted.
                        var driftCountByParentRun = changes
                            .Where(c => c != null && (c.Kind == GutterEdgeChangeTracker.EdgeChangeKind.RoofMissing || c.Kind == GutterEdgeChangeTracker.EdgeChangeKind.EdgeMissing) &&
                                        c.StoredEdge != null && !string.IsNullOrEmpty(c.StoredEdge.ParentRunId))
                            .GroupBy(c => c.StoredEdge.ParentRunId, StringComparer.Ordinal)
                            .ToDictionary(g => g.Key, g => g.Count(), StringComparer.Ordinal);
                        var movedResizedCountByParentRun = changes
                            .Where(c => c != null &&
                                        c.Kind == GutterEdgeChangeTracker.EdgeChangeKind.GeometryChanged &&
                                        c.StoredEdge != null && !string.IsNullOrEmpty(c.StoredEdge.ParentRunId))
                            .GroupBy(c => c.StoredEdge.ParentRunId, StringComparer.Ordinal)
                            .ToDictionary(g => g.Key, g => g.Count(), StringComparer.Ordinal);

                        // Example: run A with two EdgeMissing changes and no GeometryChanged is
                        // excluded; run B with one RoofMissing and one GeometryChanged stays
                        // eligible. Runs with only geometry changes never enter this loop and are
                        // never excluded.
                        foreach (var kv in driftCountByParentRun)
                        {
                            movedResizedCountByParentRun.TryGetValue(kv.Key, out int moveResizeCount);
                            if (moveResizeCount <= 0)
                                externalDriftRunIds.Add(kv.Key);
                        }
                    }
                }
            }

            var runsToRepair = new HashSet<string>(StringComparer.Ordinal);
            // Explicit ids are filtered for empty and drifted ones. The selected run is used only
            // when no list is passed at all, so an empty list enqueues nothing.
            if (runIds != null)
            {
                foreach (var runId in runIds)
                {
                    if (string.IsNullOrEmpty(runId)) continue;
                    if (externalDriftRunIds.Contains(runId)) continue;
                    runsToRepair.Add(runId);
                }
            }
            else if (!string.IsNullOrEmpty(EditModeManager.SelectedRunId)
                     && !externalDriftRunIds.Contains(EditModeManager.SelectedRunId))
            {
                runsToRepair.Add(EditModeManager.SelectedRunId);
            }

            // Nothing is raised when every candidate was filtered out.
            if (runsToRepair.Count > 0) EditModeManager.RaiseAutoRepairRuns(runsToRepair);
        }

        /// <summary>
        /// Deletes each id separately: missing elements are skipped, and a failure on one id does
        /// not stop the rest. It must run inside an open transaction, as it does in
        /// DeleteSelectedDrainPoint.
        /// </summary>
        private static void DeleteRevitElementsByIntId(Document doc, List<int> intIds)
        {
            foreach (int intId in intIds)
            {
                try
                {
                    var el = doc.GetElement(new ElementId(intId));
                    if (el != null) doc.Delete(el.Id);
                }
                catch { }
            }
        }

        // Match edge endpoints regardless of which end was clicked first
        private static bool EdgeEndpointsMatch(GutterEdge e, XYZ pA, XYZ pB)
        {
            // Either orientation matches: start near pA and end near pB, or the reverse, each
            // within MatchEpsilon.
            var sp = new XYZ(e.StartX, e.StartY, e.StartZ);
            var ep = new XYZ(e.EndX, e.EndY, e.EndZ);

                if (sp.DistanceTo(pA) < MatchEpsilon && ep.DistanceTo(pB) < MatchEpsilon) return true;
                if (sp.DistanceTo(pB) < MatchEpsilon && ep.DistanceTo(pA) < MatchEpsilon) return true;
                return false;
        }

        // Writes the current data to DataStorage in a small transaction of its own so settings
        // land in the document. No-op if GarvetiaConfig has no DataStorage reference yet.
        private void SaveSettingsToDataStorage(Document doc)
        {
            try
            {
                // Without a document or a DataStorage target nothing is written. Exceptions from
                // the transaction are swallowed below.
                if (doc == null || GarvetiaConfig.DataStorageToWrite == null) return;
                using (Transaction t = new Transaction(doc, "Garvetia - Save Settings"))
                {
                    t.Start();
                    GutterDataStore.PersistToDataStorage();
                    TxTrace.CommitTraced(t);
                }
            }
            catch
            {
                // Non-fatal: the in-memory values still work for the active session.
            }
        }

        // Create and publish a new progress tracker for a generation pass (UI thread reads it via the modal).
        private GenerationProgress BeginProgress()
        {
            // Subscribing before publishing makes every Changed event of this tracker reach
            // OnProgressChanged listeners.
            var progress = new GenerationProgress();
            progress.Changed += RaiseProgressChanged;
            CurrentProgress = progress;
            return progress;
        }

        // Close the generation's progress phase (completed or cancelled) so the modal hides.
        private void EndProgress(GenerationProgress progress)
        {
            // Unsubscribing stops a finished tracker from forwarding further events.
            if (progress != null) progress.Changed -= RaiseProgressChanged;
            // CurrentProgress is cleared only if this tracker is still the published one, so a
            // newer tracker is kept. OnProgressEnded fires in every case.
            if (ReferenceEquals(CurrentProgress, progress)) CurrentProgress = null;
            OnProgressEnded?.Invoke();
        }

        private void RaiseProgressChanged(GenerationProgress p) => OnProgressChanged?.Invoke(p);

        // Generates the gutter family instances for the run selected in the inspector.
        private void GenerateFamiliesForSelectedRun(UIDocument uidoc, Document doc)
        {
            if (string.IsNullOrEmpty(EditModeManager.SelectedRunId)) return;

            var edges = GutterDataStore.GetEdges();
            var runs = GutterDataStore.GetRuns();
            var drains = GutterDataStore.GetDrainPoints();

            // Rebuild the selected run from the current edges so generation works on current data.
            if (edges.Count > 0)
            {
                // RebuildRuns receives the selected run id, and the edges are stored again
                // together with the rebuilt runs.
                runs = GutterRunBuilder.RebuildRuns(edges, runs, EditModeManager.SelectedRunId);
                GutterDataStore.SetEdges(edges);
                GutterDataStore.SetRuns(runs);
            }

            // Metrics and components are recomputed even when there are no edges and no rebuild
            // happened.
            GutterRunMetrics.Recompute(runs, edges, drains);
            GutterComponentBuilder.Recompute(runs, edges, drains);

            var selectedRun = runs.FirstOrDefault(r => r.Id == EditModeManager.SelectedRunId);
            // Returning here, before BeginProgress, means no progress is published for a missing
            // run.
            if (selectedRun == null) return;

            FamilyInstanceGenerator.GenerationResult result;
            // BeginProgress sits before the try, so the finally block always closes this tracker,
            // even if generation throws.
            GenerationProgress progress = BeginProgress();
            try
            {
                // Document-changed handling is suppressed for the whole group, including
                // assimilation. The group gathers the generator's transactions and the persist
                // transaction, and Assimilate merges them into one undo entry.
                using (EditModeManager.SuppressDocumentChanged())
                using (var tg = new TransactionGroup(doc, "Garvetia - Generate Family Instances"))
                {
                    tg.Start();

                    result = FamilyInstanceGenerator.GenerateForRun(doc, selectedRun, progress);

                    // Persist the generated data in one DataStorage write.
                    using (Transaction tPersist = new Transaction(doc, "Garvetia - Persist DataStorage"))
                    {
                        tPersist.Start();
                        GutterDataStore.PersistToDataStorage();
                        TxTrace.CommitTraced(tPersist);
                    }
                    // The regeneration phase is announced before Assimilate.
                    progress?.BeginPhase("Generation_Phase_Regenerating", 0);
                    tg.Assimilate();
                }
            }
            finally { EndProgress(progress); }
            // These lines and the completion event run only when nothing threw. After an exception
            // the group is disposed without Assimilate, which rolls its transactions back.
            EditModeManager.RefreshRendererData(updateVisuals: true);
            uidoc.RefreshActiveView();
            OnGenerateCompleted?.Invoke(result.CreatedComponentIds, result.Errors);
        }

        // Select every FamilyInstance tracked as a downpipe under the run shown in the inspector.
        private void SelectAllDownpipesForRun(UIDocument uidoc, Document doc)
        {
            string runId = EditModeManager.SelectedRunId;
            if (string.IsNullOrEmpty(runId)) return;
            var downpipes = GutterDataStore.GetDownpipes();

            var ids = new List<ElementId>();
            // seen keeps each instance id once when several Downpipe entries share it.
            var seen = new HashSet<long>();
            foreach (var dp in downpipes)
            {
                if (dp == null || dp.ParentRunId != runId) continue;
                // Unlinked downpipes are skipped here, and below so are ids whose element is gone
                // or is not a valid FamilyInstance.
                if (dp.RevitFamilyInstanceId <= 0) continue;
                long eidLong = dp.RevitFamilyInstanceId;
                if (!seen.Add(eidLong)) continue;
                var eid = new ElementId(eidLong);
                var fi = doc.GetElement(eid) as FamilyInstance;
                if (fi == null || !fi.IsValidObject) continue;
                ids.Add(eid);
            }

            // With nothing to select, the current Revit selection is left as it is.
            if (ids.Count == 0) return;

            // Selection errors are ignored.
            try { uidoc.Selection.SetElementIds(ids); } catch { }
        }

        // Row click in the inspector: highlight the matching Revit instance so the row's component is obvious in 3D.
        private void SelectComponentInstanceInRevit(UIDocument uidoc, Document doc)
        {
            // The request is read and reset to -1 at once, so each request is used a single time,
            // even when the id turns out to be invalid.
            int intId = RequestedComponentRevitElementId;
            RequestedComponentRevitElementId = -1;
            if (intId <= 0) return;

            var eid = new ElementId(intId);
            var el = doc.GetElement(eid);
            if (el == null || !el.IsValidObject) return;

            // The id is recorded before the selection changes, so it already holds this value when
            // the new selection takes effect.
            EditModeManager.SelfInitiatedSelectionRevitId = intId;
            try { uidoc.Selection.SetElementIds(new List<ElementId> { eid }); } catch { }
        }

        // Double-click on a component row: pan+zoom the viewport so the instance fills it.
        private void ZoomToComponentInstanceInRevit(UIDocument uidoc, Document doc)
        {
            // This is the same one-shot request as for selection: it is reset before validation,
            // so an invalid id is also consumed.
            int intId = RequestedComponentRevitElementId;
            RequestedComponentRevitElementId = -1;
            if (intId <= 0) return;

            var eid = new ElementId(intId);
            var el = doc.GetElement(eid);
            if (el == null || !el.IsValidObject) return;

            // ShowElements pans + zooms the active view to fit the element; failures are ignored.
            try
            {
                EditModeManager.SelfInitiatedSelectionRevitId = intId;
                uidoc.ShowElements(new List<ElementId> { eid });
            }
            catch { }
        }

        // Sizes each downpipe of the run against the wall it faces and the floor below it.
        internal static void AutoAlignDownpipesForRun(
            UIDocument uidoc,
            Document doc,
            GutterRun run,
            GenerationProgress progress)
        {
            // Nothing is aligned when auto-align is off or any input is missing.
            if (!EditModeManager.AutoAlignDownpipes) return;
            if (run == null || doc == null || uidoc == null) return;

            string runId = run.Id;
            if (string.IsNullOrEmpty(runId)) return;

            // Downpipe FamilyInstance ids for this run.
            var runFamilyIntIds = GutterDataStore.GetDownpipes()
                .Where(dp => dp != null && dp.ParentRunId == runId && dp.RevitFamilyInstanceId > 0)
                .Select(dp => dp.RevitFamilyInstanceId)
                .Distinct()
                .ToList();
            if (runFamilyIntIds.Count == 0) return;

            // The wall and floor projections need a 3D view; without one nothing is aligned.
            View3D raycastView = GetRaycastView3D(doc, uidoc);
            if (raycastView == null) return;

            // Parameters are written in one batch unless per-element regeneration is on and no
            // transaction is open; then each downpipe gets a transaction of its own.
            bool regeneratePerElement = GarvetiaConfig.RegeneratePerElement;
            bool modifiableDoc = doc.IsModifiable;
            bool batched = !regeneratePerElement | modifiableDoc;

            Transaction batch = null;
            // Worked cases: if the document is already modifiable, no transaction is opened here
            // and writes go into the caller's open transaction. If it is not modifiable and
            // per-element regeneration is off, this one batch transaction is opened. If it is not
            // modifiable and per-element regeneration is on, each downpipe gets its own
            // transaction below.
            if (batched && !modifiableDoc)
            {
                batch = new Transaction(doc, "Garvetia - Auto Align Downpipes (batch)");
                batch.Start();
            }
            try
            {
                foreach (int intId in runFamilyIntIds)
                {
                    // On cancellation the method returns early, and the finally block still
                    // commits the batch with the parameters written so far.
                    if (progress?.IsCancellationRequested == true) return;

                    var fi = doc.GetElement(new ElementId(intId)) as FamilyInstance;
                    if (fi == null) continue;

                    // The wall projection yields the reach and bracket angle. The floor projection
                    // receives that reach, or NaN when no wall was found. Values at or below 1e-9
                    // count as no hit.
                    bool hasWall = TryComputeDownpipeAutoWallProjection(doc, raycastView, fi,
                                       out _, out _, out _, out double wallLength, out double bracketsAngle)
                                   && wallLength > 1e-9;
                    double wallReach = hasWall ? wallLength : double.NaN;
                    bool hasFloor = TryComputeDownpipeAutoProjectionToFloor(doc, raycastView, fi,
                                        out _, out _, out double floorHeight, wallReach)
                                    && floorHeight > 1e-9;
                    // A downpipe with neither a wall nor a floor hit keeps its current parameters.
                    if (!hasWall && !hasFloor) continue;

                    if (batched)
                    {
                        if (hasWall)
                        {
                            // The same wall length goes to both Length and Gooseneck_Length. The
                            // floor height passes through ClampDownpipeHeightFeet before it is
                            // written to Height.
                            SetParamSafe(fi, "Length", wallLength);
                            SetParamSafe(fi, "Gooseneck_Length", wallLength);
                            SetParamSafe(fi, "Brackets_Angle", bracketsAngle);
                        }
                        if (hasFloor)
                        {
                            SetParamSafe(fi, "Height", ClampDownpipeHeightFeet(floorHeight));
                        }
                    }
                    else
                    {
                        // In this per-element path each downpipe's parameters are committed on
                        // their own.
                        using (Transaction t = new Transaction(doc, "Garvetia - Auto Align Downpipe"))
                        {
                            t.Start();
                            if (hasWall)
                            {
                                SetParamSafe(fi, "Length", wallLength);
                                SetParamSafe(fi, "Gooseneck_Length", wallLength);
                                SetParamSafe(fi, "Brackets_Angle", bracketsAngle);
                            }
                            if (hasFloor)
                            {
                                SetParamSafe(fi, "Height", ClampDownpipeHeightFeet(floorHeight));
                            }
                            TxTrace.CommitTraced(t);
                        }
                    }
                }
            }
            finally
            {
                if (batch != null)
                {
                    // The regeneration phase is announced first, then the batch is committed and
                    // disposed.
                    using (batch)
                    {
                        progress?.BeginPhase("Generation_Phase_Regenerating", 0);
                        TxTrace.CommitTraced(batch);
                    }
                }
            }
        }

        // Generate Downpipes: create the selected run's downpipes, then align them to wall and floor.
        private void GenerateDownpipesForSelectedRun(UIDocument uidoc, Document doc)
        {
            // Follows the same steps as GenerateFamiliesForSelectedRun, with auto-alignment
            // between generation and persisting.
            if (string.IsNullOrEmpty(EditModeManager.SelectedRunId)) return;

            var edges = GutterDataStore.GetEdges();
            var runs = GutterDataStore.GetRuns();
            var drains = GutterDataStore.GetDrainPoints();

            // Rebuild the selected run from the current edges so generation works on current data.
            if (edges.Count > 0)
            {
                runs = GutterRunBuilder.RebuildRuns(edges, runs, EditModeManager.SelectedRunId);
                GutterDataStore.SetEdges(edges);
                GutterDataStore.SetRuns(runs);
            }

            GutterRunMetrics.Recompute(runs, edges, drains);
            GutterComponentBuilder.Recompute(runs, edges, drains);

            var selectedRun = runs.FirstOrDefault(r => r.Id == EditModeManager.SelectedRunId);
            if (selectedRun == null) return;

            DownpipeGenerator.GenerationResult result;
            GenerationProgress progress = BeginProgress();
            try
            {
                using (EditModeManager.SuppressDocumentChanged())
                using (var tg = new TransactionGroup(doc, "Garvetia - Generate Downpipes"))
                {
                    tg.Start();

                    result = DownpipeGenerator.GenerateForRun(doc, selectedRun, progress);

                    // Alignment runs inside the same group after generation, so its parameter
                    // writes join the single undo entry before the Downpipe model is persisted.
                    AutoAlignDownpipesForRun(uidoc, doc, selectedRun, progress);

                    // Persist the Downpipe model in one DataStorage write.
                    using (Transaction tPersist = new Transaction(doc, "Garvetia - Persist DataStorage"))
                    {
                        tPersist.Start();
                        GutterDataStore.PersistToDataStorage();
                        TxTrace.CommitTraced(tPersist);
                    }
                    progress?.BeginPhase("Generation_Phase_Regenerating", 0);
                    tg.Assimilate();
                }
            }
            finally { EndProgress(progress); }
            EditModeManager.RefreshRendererData(updateVisuals: true);
            uidoc.RefreshActiveView();
            // Reached only when nothing threw; reports the created component ids and any
            // generation errors.
            OnGenerateCompleted?.Invoke(result.CreatedComponentIds, result.Errors);
        }
    }
}
