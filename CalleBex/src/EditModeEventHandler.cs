/*
 * Runs one requested edit-mode action inside Revit's external-event callback. A caller fills
 * RequestedAction and any Requested* inputs, then raises the event. Execute resets the per-action
 * results, checks the active document, flags interactive picking, dispatches to the action method
 * and records the duration. After a normal return it clears the request and notifies
 * OnActionCompleted. The edge and run edits share one sequence: edit the lists from
 * GutterDataStore, rebuild runs, recompute metrics and components, then delete Revit elements no
 * longer referenced and persist in a single transaction. Finally they update the EditModeManager
 * selection and redraw.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using DrateNex;

namespace CalleBex
{
    public partial class EditModeEventHandler : IExternalEventHandler
    {
        private const double MatchEpsilon = 0.010;
        /// <summary>
        /// Static, so shared by every handler instance. It is incremented atomically only when
        /// trace logging is on, and tags the START, SKIP, DROP, FAIL and END lines of a single
        /// Execute call with the same seq value.
        /// </summary>
        private static long _traceExecuteSeq;
        private const double DownpipeProjectionFallbackRayLengthFeet = 32.808;
        private const double DownpipeProjectionRayStartZOffsetFeet = 1.6404199475065617;
        private const double DownpipeAutoWallProjectionMaxPlanDistanceFeet = 6.561679790026246;
        private const double DownpipeAutoWallProjectionBaseOffsetN70Mm = 39.0;
        private const double DownpipeAutoWallProjectionBaseOffsetN85Mm = 34.0;
        private const double DownpipeAutoWallProjectionBracketSpacerOffsetMm = 26.4;
        private const double DownpipeAutoWallProjectionRadiusN70Mm = 30.0;
        private const double DownpipeAutoWallProjectionRadiusN85Mm = 42.5;

        /// <summary>
        /// Input to Execute. It is reset to None only after a branch returns normally, so a skipped
        /// or failed action leaves its request in place.
        /// </summary>
        public EditModeAction RequestedAction { get; set; } = EditModeAction.None;
        /// <summary>
        /// Set at the very start of Execute, before any guard, so it names the action even when
        /// that action was skipped, dropped or threw.
        /// </summary>
        public EditModeAction LastCompletedAction { get; private set; } = EditModeAction.None;
        /// <summary>
        /// Reset to false only when a PickEdge action starts. Other actions leave the previous
        /// value untouched.
        /// </summary>
        public bool LastPickEdgeCancelled { get; private set; } = false;
        /// <summary>
        /// Invoked after a normal run and after a document-switch drop. It is not invoked when
        /// there is no active document or when the action throws.
        /// </summary>
        public Action? OnActionCompleted { get; set; }
        /// <summary>
        /// Execute never clears these request inputs; they keep their values until a caller
        /// overwrites them.
        /// </summary>
        public string? RequestedMoveHighPointWindowKey { get; set; }
        public string? RequestedSnapDrainPointId { get; set; }
        public XYZ? RequestedSnapTargetXYZ { get; set; }
        public bool RequestedSnapTargetIsDownpipe { get; set; }
        public string? RequestedSnapHighPointWindowKey { get; set; }
        public XYZ? RequestedSnapHighPointTargetXYZ { get; set; }
        public string? RequestedDownpipeParamName { get; set; }
        public string? RequestedDownpipeParamValue { get; set; }
        public string? RequestedApplyRunGeometryDriftRunId { get; set; }
        public Action<ComponentInstanceRepair.RepairResult, List<string>>? OnRepairCompleted { get; set; }
        public Action<List<string>, List<string>>? OnGenerateCompleted { get; set; }
        public Action<string>? OnInfoMessage { get; set; }

        /// <summary>
        /// Number of downpipes modified by the last alignment. Reset at the start of every action.
        /// </summary>
        public int LastAlignModifiedDownpipeCount { get; private set; } = 0;

        // Number of downpipes modified by the last downpipe parameter update.
        // Reset at the start of every action.
        public int LastSetDownpipeParamModifiedCount { get; private set; } = 0;

        /// <summary>
        /// Filled in Execute's finally from the stopwatch unless a branch has set
        /// _lastCompletedActionDurationOverridden, in which case the branch's own value is kept.
        /// </summary>
        public long LastCompletedActionDurationMs { get; private set; } = 0;
        private bool _lastCompletedActionDurationOverridden;

        // ── Progress overlay state ────────────────────────────────────────
        public GenerationProgress? CurrentProgress { get; set; }
        public Action<GenerationProgress>? OnProgressChanged { get; set; }
        public Action? OnProgressEnded { get; set; }
        /// <summary>
        /// Runs on Revit's API thread, where transactions and selection prompts are allowed. When a
        /// branch throws, the exception is logged and rethrown after finally runs, so the closing
        /// reset of RequestedAction and the OnActionCompleted call are skipped.
        /// </summary>
        public void Execute(UIApplication app)
        {
            var totalStopwatch = System.Diagnostics.Stopwatch.StartNew();
            // Snapshot of the request; the trace lines and the dispatch below all use this local
            // value.
            var action = RequestedAction;
            LastCompletedAction = action;
            // Result counters are zeroed first so values read after completion describe only this
            // action.
            LastAlignModifiedDownpipeCount = 0;
            LastSetDownpipeParamModifiedCount = 0;
            LastCompletedActionDurationMs = 0;
            _lastCompletedActionDurationOverridden = false;
            // A PickEdge that ends by Esc or by a document-switch drop sets this back to true.
            if (action == EditModeAction.PickEdge) LastPickEdgeCancelled = false;
            bool trace = GarvetiaConfig.EnableTraceLog;
            long executeSeq = 0;
            if (trace)
            {
                // Interlocked.Increment keeps sequence numbers unique even if two handlers trace
                // at once.
                executeSeq = System.Threading.Interlocked.Increment(ref _traceExecuteSeq);
                TraceLog.LogMessage("EditModeEventHandler.Execute", $"seq={executeSeq}; START action={action}; reqCompRevitId={RequestedComponentRevitElementId}; reqSnapDrainPointId={RequestedSnapDrainPointId}; reqRunId={RequestedApplyRunGeometryDriftRunId}");
            }

            UIDocument uidoc = app?.ActiveUIDocument;
            Document doc = uidoc?.Document;
            // Without an active document the method returns quietly. It neither notifies
            // OnActionCompleted nor clears RequestedAction.
            if (doc == null)
            {
                if (trace) TraceLog.LogMessage("EditModeEventHandler.Execute", $"seq={executeSeq}; SKIP action={action}; reason=no-active-document");
                return;
            }

            // Document-switch guard: drop the stale event if the active doc
            // doesn't match the doc that was active when the queue started it.
            if (!GarvetiaConfig.IsOwnedBy(doc))
            {
                // A dropped PickEdge is reported as cancelled, so callers treat it like Esc.
                if (action == EditModeAction.PickEdge) LastPickEdgeCancelled = true;
                if (trace) TraceLog.LogMessage("EditModeEventHandler.Execute", $"seq={executeSeq}; DROP action={action}; reason=document-switch; document={doc.Title}");
                EditModeManager.HandleDocumentSwitch(doc);
                // Unlike the no-document path, listeners are still told the action ended, although
                // RequestedAction is not reset.
                OnActionCompleted?.Invoke();
                return;
            }

            // Mark pick window active for the pick-mouse action branches.
            bool pickActive = action == EditModeAction.PickEdge
                || action == EditModeAction.SelectEdge
                || action == EditModeAction.PickDrainPoint
                || action == EditModeAction.SelectDrainPoint
                || action == EditModeAction.MoveDrainPoint
                || action == EditModeAction.MoveHighPoint
                || action == EditModeAction.GenerateRunForRoof
                || action == EditModeAction.AttachDownpipeToRun
                || action == EditModeAction.AlignDownpipeToPickedVerticalSurface
                || action == EditModeAction.AlignEndHorizontally;
            bool completed = false;
            // Set only for the interactive branches listed above. The finally block clears it even
            // when the pick throws.
            if (pickActive) EditModeManager.IsPickActive = true;
            try
            {
                // An action with no case, including None, falls through and still counts as
                // completed.
                switch (action)
                {
                    case EditModeAction.PickEdge:
                        PickNewEdge(uidoc, doc);
                        break;
                    case EditModeAction.SelectEdge:
                        SelectEdge(uidoc, doc);
                        break;
                    case EditModeAction.DeleteEdge:
                        DeleteSelectedEdge(uidoc, doc);
                        break;
                    case EditModeAction.DeleteRun:
                        DeleteSelectedRun(uidoc, doc);
                        break;
                    case EditModeAction.PickDrainPoint:
                        PickDrainPointOnEdge(uidoc, doc);
                        break;
                    case EditModeAction.SelectDrainPoint:
                        SelectDrainPoint(uidoc, doc);
                        break;
                    case EditModeAction.DeleteDrainPoint:
                        DeleteSelectedDrainPoint(uidoc, doc);
                        break;
                    case EditModeAction.MoveDrainPoint:
                        MoveDrainPoint(uidoc, doc);
                        break;
                    // ── Move high point ─────────────────────────────────────────
                    case EditModeAction.MoveHighPoint:
                        MoveHighPoint(uidoc, doc);
                        break;
                    case EditModeAction.ToggleVisibility:
                        // Only flips a display flag and redraws; no transaction or stored data is
                        // touched.
                        EditModeManager.ShowGeometry = !EditModeManager.ShowGeometry;
                        EditModeManager.RefreshRendererData();
                        uidoc.RefreshActiveView();
                        break;
                    case EditModeAction.SaveSettings:
                        SaveSettingsToDataStorage(doc);
                        break;
                    case EditModeAction.GenerateRevitFamilies:
                        GenerateFamiliesForSelectedRun(uidoc, doc);
                        break;
                    case EditModeAction.SelectComponentInstance:
                        SelectComponentInstanceInRevit(uidoc, doc);
                        break;
                    case EditModeAction.ZoomToComponentInstance:
                        ZoomToComponentInstanceInRevit(uidoc, doc);
                        break;
                    case EditModeAction.GenerateDownpipes:
                        GenerateDownpipesForSelectedRun(uidoc, doc);
                        break;
                    case EditModeAction.RepairComponent:
                        RepairComponentsInSelectedRun(uidoc, doc);
                        break;
                    case EditModeAction.BuildRepairRun:
                        BuildRepairRunForSelectedRun(uidoc, doc);
                        break;
                    case EditModeAction.GenerateRunForRoof:
                        GenerateRunForRoof(uidoc, doc);
                        break;
                    case EditModeAction.SnapDrainPointToRevitPosition:
                        SnapDrainPointToRevitPosition(uidoc, doc);
                        break;
                    case EditModeAction.SnapHighPointToRevitPosition:
                        SnapHighPointToRevitPosition(uidoc, doc);
                        break;
                    case EditModeAction.AttachDownpipeToRun:
                        AttachDownpipeToRun(uidoc, doc);
                        break;
                    case EditModeAction.SelectAllDownpipesForRun:
                        SelectAllDownpipesForRun(uidoc, doc);
                        break;
                    case EditModeAction.AlignDownpipeToPickedVerticalSurface:
                        AlignDownpipeToPickedVerticalSurface(uidoc, doc);
                        break;
                    case EditModeAction.AlignToFirstWallByAngle:
                        AlignToFirstWallByAngle(uidoc, doc);
                        break;
                    case EditModeAction.AlignEndHorizontallyByAngle:
                        AlignEndHorizontallyByAngle(uidoc, doc);
                        break;
                    case EditModeAction.AlignEndHorizontally:
                        AlignEndHorizontally(uidoc, doc);
                        break;
                    case EditModeAction.SetDownpipeParam:
                        SetDownpipeParam(uidoc, doc);
                        break;
                    case EditModeAction.ApplyRunGeometryDrift:
                        ApplyRunGeometryDrift(uidoc, doc);
                        break;
                    case EditModeAction.ComputeDownpipeAutoProjectionToFloor:
                        ComputeDownpipeAutoProjectionToFloor(uidoc, doc);
                        break;
                    case EditModeAction.ComputeDownpipeAutoWallProjection:
                        ComputeDownpipeAutoWallProjection(uidoc, doc);
                        break;
                }
                // Reached only when the branch returned or was cancelled inside its own handler;
                // this flag feeds only the END trace line.
                completed = true;
            }
            catch (Exception ex)
            {
                if (trace)
                {
                    TraceLog.LogMessage("EditModeEventHandler.Execute", $"seq={executeSeq}; FAIL action={action}; document={doc.Title}; exception={ex.GetType().Name}; message={ex.Message}");
                }
                ErrorLog.ReportError("EDIT-007", $"EditModeEventHandler.Execute({action})", ex);
                // The bare throw preserves the original stack trace. The exception is logged here
                // before propagating to Revit.
                throw;
            }
            finally
            {
                totalStopwatch.Stop();
                // The override lets an action report a narrower duration than the whole Execute
                // call.
                if (!_lastCompletedActionDurationOverridden)
                {
                    LastCompletedActionDurationMs = totalStopwatch.ElapsedMilliseconds;
                }
                if (pickActive) EditModeManager.IsPickActive = false;

                if (trace)
                {
                    TraceLog.LogMessage("EditModeEventHandler.Execute", $"seq={executeSeq}; END action={action}; document={doc.Title}; completed={completed}");
                }
            }
            // With RequestedAction back to None, raising the event again without a new request
            // matches no case and does nothing.
            RequestedAction = EditModeAction.None;
            OnActionCompleted?.Invoke();
        }
        // ── Helpers ───────────────────────────────────────────────────────────

        private static ElementId CreateEdgeWorkPlane(
            Document doc, UIDocument uidoc, XYZ eA, XYZ eB)
        {
            // Builds a plane that contains the edge and the horizontal direction across it. For an
            // edge along X, across is X×Z = (0,-1,0) and normal is across×along = (0,0,1), a
            // horizontal plane. For a sloped edge along (1,0,1)/√2 the normal becomes
            // (-0.707,0,0.707), tilted with the edge.
            XYZ edgeDir = eB - eA;
            // A zero-length edge yields InvalidElementId, which RemoveEdgeWorkPlane treats as
            // nothing to remove.
            if (edgeDir.IsZeroLength()) return ElementId.InvalidElementId;
            XYZ along  = edgeDir.Normalize();
            XYZ refUp  = XYZ.BasisZ;
            XYZ across = along.CrossProduct(refUp);
            // A vertical edge has no horizontal cross direction, so BasisX is used. For along = Z
            // the normal becomes (0,-1,0), a vertical plane.
            if (across.IsZeroLength()) across = XYZ.BasisX;
            across = across.Normalize();
            XYZ normal = across.CrossProduct(along).Normalize();

            // Committed in its own transaction because the active view's sketch plane must exist
            // before PickPoint can snap to it.
            using (var t = new Transaction(doc, "Garvetia - Temp WorkPlane"))
            {
                t.Start();
                var plane = Plane.CreateByNormalAndOrigin(normal, eA);
                var sp    = SketchPlane.Create(doc, plane);
                uidoc.ActiveView.SketchPlane = sp;
                uidoc.ActiveView.ShowActiveWorkPlane();
                TxTrace.CommitTraced(t);
                return sp.Id;
            }
        }

        private static void RemoveEdgeWorkPlane(
            Document doc, UIDocument uidoc, ElementId sketchPlaneId)
        {
            // Missing ids are ignored, and the catch swallows any failure so cleanup never
            // replaces the pick result or the original exception.
            if (sketchPlaneId == null ||
                sketchPlaneId == ElementId.InvalidElementId) return;
            try
            {
                using (var t = new Transaction(doc, "Garvetia - Remove Temp WorkPlane"))
                {
                    t.Start();
                    uidoc.ActiveView.HideActiveWorkPlane();
                    doc.Delete(sketchPlaneId);
                    TxTrace.CommitTraced(t);
                }
            }
            catch { }
        }

        private static XYZ PickPointOnEdgePlane(
            Document doc, UIDocument uidoc,
            XYZ eA, XYZ eB, string prompt)
        {
            // The group wraps the create and remove transactions. Rolling it back undoes both,
            // leaving no sketch plane and no view change in the document.
            using var group = new TransactionGroup(doc, "Garvetia - Temp WorkPlane Session");
            group.Start();
            ElementId spId = ElementId.InvalidElementId;
            try
            {
                spId = CreateEdgeWorkPlane(doc, uidoc, eA, eB);
                XYZ picked = uidoc.Selection.PickPoint(prompt);
                RemoveEdgeWorkPlane(doc, uidoc, spId);
                // Roll back the whole group: the SketchPlane creation and the deletion
                // unwind together.
                group.RollBack();
                return picked;
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException)
            {
                RemoveEdgeWorkPlane(doc, uidoc, spId);
                group.RollBack();
                // Esc returns null rather than throwing, so callers must check for null.
                return null;
            }
            catch
            {
                RemoveEdgeWorkPlane(doc, uidoc, spId);
                // The group is rolled back only if it is still open, then the error is rethrown to
                // the caller.
                if (group.GetStatus() == TransactionStatus.Started) group.RollBack();
                throw;
            }
        }

        // ── Pick new edge ─────────────────────────────────────────────────────

        private void PickNewEdge(UIDocument uidoc, Document doc)
        {
            // Shown before the try so the finally below always hides it, whatever path the pick
            // takes.
            EditModeManager.EditWindow?.ShowPickingBanner();
            try
            {
                var existingRuns = GutterDataStore.GetRuns();
                var filter = new PickNewEdgeHoverFilter(doc, uidoc, existingRuns);
                Reference pickedRef = uidoc.Selection.PickObject(
                    ObjectType.Edge,
                    filter,
                    Localization.Strings.Get("Prompt_SelectExistingEdge"));

                // Each of these early returns stores nothing. The finally block still hides the
                // banner and clears the hover highlight.
                if (pickedRef == null) return;

                Element pickedElem = doc.GetElement(pickedRef);
                var edge = pickedElem?.GetGeometryObjectFromReference(pickedRef) as Autodesk.Revit.DB.Edge;
                if (edge == null) return;

                var curve = edge.AsCurve();
                if (curve == null) return;

                XYZ p1 = curve.GetEndPoint(0);
                XYZ p2 = curve.GetEndPoint(1);
                // Endpoints closer than 0.000001 internal units (feet) mark a degenerate edge,
                // which is ignored without a message.
                if (p1.DistanceTo(p2) < 0.000001) return;

                // A rejected pick shows the validator's message and changes nothing.
                GutterEdgeInvalidReason reason = GutterEdgeValidator.ValidatePick(pickedElem, p1, p2);
                if (reason != GutterEdgeInvalidReason.None)
                {
                    EditModeManager.EditWindow?.ShowInfoMessage(GutterEdgeValidator.GetMessage(reason));
                    return;
                }

                var edges = GutterDataStore.GetEdges();
                // An edge whose endpoints match an already stored edge is refused with a message
                // instead of being added twice.
                if (edges.Any(e =>
                    EdgeEndpointsMatch(e, p1, p2)))
                {
                    EditModeManager.EditWindow?.ShowInfoMessage(Localization.Strings.Get("Dialog_EdgeAlreadyAdded"));
                    return;
                }

                var newEdge = new GutterEdge(
                    p1.X, p1.Y, p1.Z,
                    p2.X, p2.Y, p2.Z,
                    pickedRef, doc, (int)pickedElem.Id.Value);

                // Store roof-side normal — inward-pointing, computed once at pick time.
                // This is used during rendering to orient the gutter profile toward roof center.
                double nx, ny;
                if (RoofEdgeNormalCalculator.TryComputeInwardNormal(pickedElem, p1, p2, out nx, out ny))
                {
                    newEdge.RoofSideNormalX = nx;
                    newEdge.RoofSideNormalY = ny;
                }
                else
                {
                    // Fallback: global bbox center for non-roof constraints (walls, slabs)
                    var bb = pickedElem.get_BoundingBox(null);
                    // Fallback normal points in plan from the edge midpoint toward the element's
                    // bounding-box centre. Example: centre (10,10) and midpoint (10,0) give dx=0,
                    // dy=10, len=10, so the normal is (0,1). A zero distance leaves the normal
                    // unset.
                    if (bb != null)
                    {
                        double bx = (bb.Min.X + bb.Max.X) / 2.0;
                        double by = (bb.Min.Y + bb.Max.Y) / 2.0;
                        double ex = (p1.X + p2.X) / 2.0;
                        double ey = (p1.Y + p2.Y) / 2.0;
                        double dx = bx - ex, dy = by - ey;
                        double len = Math.Sqrt(dx * dx + dy * dy);
                        if (len > 1e-9) { newEdge.RoofSideNormalX = dx / len; newEdge.RoofSideNormalY = dy / len; }
                    }
                }

                try
                {
                    using (EditModeDebugSnapshot.Begin(doc, "AddEdge"))
                    {
                        // The new edge joins the list before RebuildRuns, so the rebuilt runs
                        // include it; the old runs and selected run id are passed in as well.
                        edges.Add(newEdge);
                        var newRuns = GutterRunBuilder.RebuildRuns(
                            edges, GutterDataStore.GetRuns(),
                            EditModeManager.SelectedRunId);

                        GutterDataStore.SetEdges(edges);
                        GutterDataStore.SetRuns(newRuns);

                        var dps = GutterDataStore.GetDrainPoints();
                        GutterRunMetrics.Recompute(newRuns, edges, dps);
                        GutterComponentBuilder.Recompute(newRuns, edges, dps);
                        // Orphaned ids are taken after both Recompute calls. They are deleted in
                        // the same transaction that persists the data, so the edit is one undo
                        // step.
                        List<int> orphanedIds = GutterDataStore.ExtractOrphanedRevitIds(newRuns, dps);

                        using (var t = new Transaction(doc, "Garvetia - Add Edge"))
                        {
                            t.Start();
                            if (orphanedIds.Count > 0)
                                DeleteRevitElementsByIntId(doc, orphanedIds);
                            GutterDataStore.PersistToDataStorage();
                            TxTrace.CommitTraced(t);
                        }

                        // Re-read by Id after the rebuild, falling back to newEdge. The selected
                        // run follows the edge only when it has a ParentRunId.
                        var storedEdge = edges.FirstOrDefault(e => e.Id == newEdge.Id) ?? newEdge;
                        EditModeManager.SelectedEdgeId = storedEdge.Id;
                        if (!string.IsNullOrEmpty(storedEdge.ParentRunId))
                            EditModeManager.SelectedRunId = storedEdge.ParentRunId;

                        EditModeManager.RefreshRendererData();
                        uidoc.RefreshActiveView();
                    }
                }
                catch (Exception ex)
                {
                    ErrorLog.ReportError("EDIT-007", "EditModeEventHandler.PickEdge", ex);
                    // Shows the full exception text in a dialog before rethrowing. Execute then
                    // reports the same error again.
                    TaskDialog.Show("DEBUG", ex.ToString());
                    throw;
                }
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException)
            {
                // Esc counts as a cancel, not a failure, so Execute still completes normally and
                // notifies listeners.
                LastPickEdgeCancelled = true;
                return;
            }
            finally
            {
                (EditModeManager.EditWindow as System.Windows.Window)?.Activate();  // raise window before banner hides
                EditModeManager.EditWindow?.HidePickingBanner();
                DcRenderCoreServices.ClearHoverHighlight();
                // Activated a second time after the banner is hidden and the hover highlight
                // cleared.
                EditModeManager.EditWindow?.Activate();
            }
        }

        // ── Select edge ───────────────────────────────────────────────────────

        private void SelectEdge(UIDocument uidoc, Document doc)
        {
            EditModeManager.EditWindow?.ShowPickingBanner();

            var editedEdges = GutterDataStore.GetEdges();
            // The filter is built from the stored edges and remembers the stored edge it matched
            // during hover.
            var filter = new GutterEdgeHoverFilter(doc, editedEdges, uidoc);

            try
            {
                Reference pickedRef = uidoc.Selection.PickObject(
                    ObjectType.Edge, filter,
                    Localization.Strings.Get("Prompt_SelectEdgeClosestStored"));

                if (pickedRef == null) return;   // ESC — finally hides banner

                // Prefers the hover filter's match. The fallback compares the picked Revit edge's
                // curve endpoints with the stored edges.
                GutterEdge foundEdge = filter.LastMatchedEdge;

                if (foundEdge == null)
                {
                    var pickedElem = doc.GetElement(pickedRef);
                    var geomObj = pickedElem?.GetGeometryObjectFromReference(pickedRef);
                    var revitEdge = geomObj as Autodesk.Revit.DB.Edge;
                    Autodesk.Revit.DB.Curve curve = revitEdge?.AsCurve();

                    if (curve != null)
                    {
                        XYZ pA = curve.GetEndPoint(0);
                        XYZ pB = curve.GetEndPoint(1);
                        foundEdge = editedEdges.FirstOrDefault(e =>
                            EdgeEndpointsMatch(e, pA, pB));
                    }
                }

                if (foundEdge == null)
                {
                    TaskDialog.Show(Localization.Strings.Get("Common_DialogTitle"),
                        Localization.Strings.Get("Dialog_EdgeNotFoundInStored"));
                    return;
                }

                EditModeManager.SelectedEdgeId = foundEdge.Id;
                // The run selection copies the edge's ParentRunId, which may be null or empty.
                EditModeManager.SelectedRunId  = foundEdge.ParentRunId;
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException)
            {
                // Cancel clears the edge highlight and edge selection but keeps the current run
                // selection.
                DcRenderCoreServices.ClearHighlightLine();
                EditModeManager.SelectedEdgeId = null;
                return;
            }
            finally
            {
                EditModeManager.EditWindow?.HidePickingBanner();
                DcRenderCoreServices.ClearHoverHighlight();
                // The finally block redraws on every path, including the not-found dialog and
                // cancel.
                EditModeManager.RefreshRendererData(pickAfter: false);
                uidoc.RefreshActiveView();
            }
        }

        // ── Delete edge ───────────────────────────────────────────────────────

        private void DeleteSelectedEdge(UIDocument uidoc, Document doc)
        {
            // With no selected edge, or one no longer stored, the method does nothing.
            if (string.IsNullOrEmpty(EditModeManager.SelectedEdgeId)) return;

            var edges = GutterDataStore.GetEdges();
            var toRemove = edges.FirstOrDefault(e =>
                e.Id == EditModeManager.SelectedEdgeId);
            if (toRemove == null) return;

            using (EditModeDebugSnapshot.Begin(doc, "DeleteEdge"))
            {
                edges.Remove(toRemove);

                var allDps = GutterDataStore.GetDrainPoints();
                // Drain points on the removed edge are dropped before runs are rebuilt, so no
                // point refers to a missing edge.
                allDps.RemoveAll(p => p.ParentEdgeId == toRemove.Id);
                GutterDataStore.SetDrainPoints(allDps);

                var newRuns = GutterRunBuilder.RebuildRuns(
                    edges, GutterDataStore.GetRuns(),
                    EditModeManager.SelectedRunId);
                GutterDataStore.SetEdges(edges);
                GutterDataStore.SetRuns(newRuns);

                GutterRunMetrics.Recompute(newRuns, edges, allDps);
                GutterComponentBuilder.Recompute(newRuns, edges, allDps);
                // allDps is stored again after the Recompute calls have run over it.
                GutterDataStore.SetDrainPoints(allDps);
                List<int> orphaned = GutterDataStore.ExtractOrphanedRevitIds(newRuns, allDps);
                List<GutterRun> finalRuns;

                using (var t = new Transaction(doc, "Garvetia - Delete Edge"))
                {
                    t.Start();
                    if (orphaned.Count > 0)
                        DeleteRevitElementsByIntId(doc, orphaned);
                    GutterDataStore.PersistToDataStorage();
                    TxTrace.CommitTraced(t);
                }

                DcRenderCoreServices.ClearHighlightLine();
                EditModeManager.SelectedEdgeId      = null;
                EditModeManager.SelectedDrainPointId = null;

                // Runs are re-read from the store after persisting. A selected run that no longer
                // exists is deselected.
                finalRuns = GutterDataStore.GetRuns();
                if (!string.IsNullOrEmpty(EditModeManager.SelectedRunId))
                {
                    bool runStillExists = finalRuns.Any(r => r.Id == EditModeManager.SelectedRunId);
                    if (!runStillExists) EditModeManager.SelectedRunId = null;
                }

                EditModeManager.RefreshRendererData();
                uidoc.RefreshActiveView();
                // Auto-repair is requested for every remaining run id, not only the run that held
                // the deleted edge.
                TriggerAutoRepairIfEnabled(finalRuns.Select(r => r.Id));
            }
        }

        // ── Delete run ────────────────────────────────────────────────────────

        private void DeleteSelectedRun(UIDocument uidoc, Document doc)
        {
            if (string.IsNullOrEmpty(EditModeManager.SelectedRunId)) return;

            var runs = GutterDataStore.GetRuns();
            var edges = GutterDataStore.GetEdges();
            var dps = GutterDataStore.GetDrainPoints();

            var run = runs.FirstOrDefault(r => r.Id == EditModeManager.SelectedRunId);
            if (run == null) return;

            using (EditModeDebugSnapshot.Begin(doc, "DeleteRun"))
            {
                // Edge ids are collected before the edges are removed, because drain points are
                // matched by parent edge id and that link is lost once the edges are gone.
                var runEdgeIds = edges.Where(e => e.ParentRunId == run.Id).Select(e => e.Id).ToList();
                edges.RemoveAll(e => e.ParentRunId == run.Id);
                dps.RemoveAll(p => runEdgeIds.Contains(p.ParentEdgeId));
                // No RebuildRuns here; the remaining runs are kept as they are and only
                // recomputed. Unlike edge deletion, no auto-repair is requested.
                runs.Remove(run);

                GutterDataStore.SetEdges(edges);
                GutterDataStore.SetDrainPoints(dps);
                GutterDataStore.SetRuns(runs);

                GutterRunMetrics.Recompute(runs, edges, dps);
                GutterComponentBuilder.Recompute(runs, edges, dps);
                List<int> orphaned = GutterDataStore.ExtractOrphanedRevitIds(runs, dps);

                using (var t = new Transaction(doc, "Garvetia - Delete Run"))
                {
                    t.Start();
                    if (orphaned.Count > 0)
                        DeleteRevitElementsByIntId(doc, orphaned);
                    GutterDataStore.PersistToDataStorage();
                    TxTrace.CommitTraced(t);
                }

                DcRenderCoreServices.ClearHighlightLine();
                // The run, edge and drain-point selection are all cleared, since each may have
                // belonged to the deleted run.
                EditModeManager.SelectedRunId       = null;
                EditModeManager.SelectedEdgeId      = null;
                EditModeManager.SelectedDrainPointId = null;
                EditModeManager.RefreshRendererData();
                uidoc.RefreshActiveView();
            }
        }
    }
}
