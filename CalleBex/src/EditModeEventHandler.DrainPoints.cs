/*
 * Adds, selects and moves gutter drain points during edit mode. Each operation runs as a Revit
 * pick, then snaps the result onto stored gutter edges. The add and move paths then follow the
 * same order of steps: rebuild runs, recompute metrics and components, reconcile component links,
 * and delete stale Revit elements. That work is committed as one transaction inside a debug
 * snapshot, and the renderer is refreshed afterwards. State moves through the static
 * GutterDataStore, and the current selection lives in EditModeManager's selected run, edge and
 * drain point ids, which these methods both read and update.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using RevitSelectionFilters = Autodesk.Revit.UI.Selection;

namespace CalleBex
{
    /// <summary>
    /// External event handler for edit mode operations.
    /// </summary>
    public partial class EditModeEventHandler : IExternalEventHandler
    {
        /// <summary>
        /// Chooses the edge that defines the pick plane. A selected run takes precedence, then a
        /// selected edge; failing both, the user picks an edge in the model. The pick point is
        /// snapped to the nearest candidate edge, and a new drain point is appended at that spot.
        /// Early returns inside the try still pass through the finally, so the picking banner and
        /// hover highlight are cleared on every exit.
        /// </summary>
        private void PickDrainPointOnEdge(UIDocument uidoc, Document doc)
        {
            EditModeManager.EditWindow?.ShowPickingBanner();
            try
            {
                var edges = GutterDataStore.GetEdges();
                var runs = GutterDataStore.GetRuns();
                GutterEdge targetEdge = null;
                List<GutterEdge> runEdges = null;

                // With a run selected, every edge of that run is a snap candidate, so the new
                // point may land on a different edge than the one that defines the pick plane.
                if (!string.IsNullOrEmpty(EditModeManager.SelectedRunId))
                {
                    runEdges = edges
                        .Where(e => e.ParentRunId == EditModeManager.SelectedRunId)
                        .OrderBy(e => e.OrderInRun)
                        .ToList();
                    if (runEdges.Count == 0)
                    {
                        TaskDialog.Show(Localization.Strings.Get("Common_DialogTitle"),
                            Localization.Strings.Get("Dialog_RunNoAssociatedEdges"));
                        return;
                    }
                    // Uses the selected edge if it belongs to the run; otherwise falls back to the
                    // run's first edge by OrderInRun.
                    targetEdge = runEdges.FirstOrDefault(e => e.Id == EditModeManager.SelectedEdgeId)
                        ?? runEdges.First();
                }
                else if (!string.IsNullOrEmpty(EditModeManager.SelectedEdgeId))
                {
                    // A selected edge with no run selected limits the snap candidates to that
                    // single edge.
                    targetEdge = edges.FirstOrDefault(e => e.Id == EditModeManager.SelectedEdgeId);
                    if (targetEdge == null)
                    {
                        TaskDialog.Show(Localization.Strings.Get("Common_DialogTitle"),
                            Localization.Strings.Get("Dialog_SelectedEdgeNotFound"));
                        return;
                    }
                    runEdges = new List<GutterEdge> { targetEdge };
                }

                XYZ edgeStart;
                XYZ edgeEnd;

                if (targetEdge != null)
                {
                    edgeStart = new XYZ(targetEdge.StartX, targetEdge.StartY, targetEdge.StartZ);
                    edgeEnd = new XYZ(targetEdge.EndX, targetEdge.EndY, targetEdge.EndZ);
                }
                else
                {
                    // With no selection, the user picks an edge in the model. The picked edge must
                    // then be matched back to a stored gutter edge.
                    var pickFilter = new PickNewEdgeHoverFilter(doc, uidoc, GutterDataStore.GetRuns());
                    var pickRef = uidoc.Selection.PickObject(
                        RevitSelectionFilters.ObjectType.Edge, pickFilter,
                        "1/2 – Click to select the edge on which you want to place the drain point");
                    if (pickRef == null)
                        return;
                    // A null reference, element or non-Edge geometry ends the command silently
                    // with no dialog.
                    var edge = doc.GetElement(pickRef)?.GetGeometryObjectFromReference(pickRef) as Edge;
                    if (edge == null)
                        return;
                    var curve = edge.AsCurve();
                    if (curve == null)
                        return;
                    edgeStart = curve.GetEndPoint(0);
                    edgeEnd = curve.GetEndPoint(1);

                    // Matches by endpoints through EdgeEndpointsMatch, because only the geometry
                    // of the picked Revit edge is known, not its stored Id.
                    targetEdge = edges.FirstOrDefault(e => EdgeEndpointsMatch(e, edgeStart, edgeEnd));
                    if (targetEdge == null)
                    {
                        TaskDialog.Show(Localization.Strings.Get("Common_DialogTitle"),
                            Localization.Strings.Get("Dialog_EdgeNotInStored"));
                        return;
                    }

                    // Highlights the chosen edge so it stays visible during the second pick. Every
                    // later exit path must clear this highlight again.
                    DrateNex.DcRenderCoreServices.SetHighlightLine(Line.CreateBound(edgeStart, edgeEnd));
                    uidoc.RefreshActiveView();
                    runEdges = new List<GutterEdge> { targetEdge };
                }

                // A null result means the point pick produced nothing. The highlight is cleared
                // before returning.
                var idealPickPoint = PickPointOnEdgePlane(doc, uidoc, edgeStart, edgeEnd,
                    Localization.Strings.Get("Prompt_SelectPointAlongEdge"));
                if (idealPickPoint == null)
                {
                    DrateNex.DcRenderCoreServices.ClearHighlightLine();
                    uidoc.RefreshActiveView();
                    return;
                }

                // Guarantees that at least the target edge is a snap candidate.
                if (runEdges == null || runEdges.Count == 0)
                    runEdges = new List<GutterEdge> { targetEdge };

                GutterEdge bestEdge = null;
                double bestParam = 0.0;
                XYZ bestSnap = null;
                double bestDist = double.MaxValue;

                // Projects the pick onto each candidate edge and keeps the closest snap. Ties keep
                // the earlier edge, because the comparison is strict.
                foreach (var candEdge in runEdges)
                {
                    var candStart = new XYZ(candEdge.StartX, candEdge.StartY, candEdge.StartZ);
                    var candDir = new XYZ(candEdge.EndX, candEdge.EndY, candEdge.EndZ) - candStart;
                    double candLength = candDir.GetLength();
                    // Skips zero-length edges. If every candidate is degenerate, bestEdge stays
                    // null and the method returns below.
                    if (candLength < 1e-9)
                        continue;

                    // Gives the normalized parameter along the edge. For an edge from (0,0,0) to
                    // (10,0,0) and a pick at (4,3,0), the dot product is 4 and t is 4/10 = 0.4.
                    // The snap is (4,0,0), at distance 3. The value is clamped to 0..1 and then
                    // passed to ClampParameterToEndpointClearance with the edge length.
                    double t = (idealPickPoint - candStart).DotProduct(candDir.Normalize()) / candLength;
                    t = Math.Max(0.0, Math.Min(1.0, t));
                    t = DrainPoint.ClampParameterToEndpointClearance(t, candLength);
                    var snap = candStart + candDir * t;

                    double d = idealPickPoint.DistanceTo(snap);
                    if (d < bestDist)
                    {
                        bestDist = d;
                        bestEdge = candEdge;
                        bestParam = t;
                        bestSnap = snap;
                    }
                }

                if (bestEdge == null || bestSnap == null)
                    return;

                targetEdge = bestEdge;
                // The snapped edge's run seeds the run rebuild and is the run passed to
                // auto-repair at the end.
                string seedRunId = targetEdge.ParentRunId;

                // Rebuilds runs without the new drain point. The resulting runs list is later
                // handed to Reconcile as the state before the change.
                if (edges.Count > 0)
                {
                    runs = GutterRunBuilder.RebuildRuns(edges, runs, seedRunId);
                    GutterDataStore.SetEdges(edges);
                    GutterDataStore.SetRuns(runs);
                }
                var existingDps = GutterDataStore.GetDrainPoints();
                GutterRunMetrics.Recompute(runs, edges, existingDps);
                GutterComponentBuilder.Recompute(runs, edges, existingDps);

                // Builds the new drain point from the snapped coordinates, the edge parameter and
                // the chosen edge, and takes its roof element from that edge.
                var newDp = new DrainPoint(bestSnap.X, bestSnap.Y, bestSnap.Z, targetEdge.Id, bestParam)
                {
                    RoofElementId = targetEdge.RoofElementId
                };

                // Single transaction: append DP + rebuild + metrics + link apply + persist as one undo step.
                using (EditModeDebugSnapshot.Begin(doc, "AddDrainPoint"))
                {
                    // Appends the point and stores the list before the runs are rebuilt and
                    // recomputed.
                    existingDps.Add(newDp);
                    GutterDataStore.SetDrainPoints(existingDps);

                    var newRuns = GutterDataStore.GetRuns();
                    if (edges.Count > 0)
                    {
                        newRuns = GutterRunBuilder.RebuildRuns(edges, newRuns, seedRunId);
                        GutterDataStore.SetEdges(edges);
                        GutterDataStore.SetRuns(newRuns);
                    }
                    // movedDrainPointId marks the new point for Recompute. The list is stored
                    // again afterwards because both recomputes receive this same list instance.
                    GutterRunMetrics.Recompute(newRuns, edges, existingDps, movedDrainPointId: newDp.Id);
                    GutterComponentBuilder.Recompute(newRuns, edges, existingDps);
                    GutterDataStore.SetDrainPoints(existingDps);

                    var links = GutterDataStore.GetComponentLinks();
                    // Compares the runs before and after the change against the stored component
                    // links. The links list is then stored and applied to newRuns.
                    var result = ComponentLinkReconciler.Reconcile(runs, newRuns, links);
                    GutterDataStore.SetComponentLinks(links);
                    GutterDataStore.ApplyComponentLinks(newRuns);

                    var orphanIds = GutterDataStore.ExtractOrphanedRevitIds(newRuns, existingDps);
                    // Takes the union of the Revit ids reported stale by reconciliation and the
                    // ids orphaned by the new runs and drain points, with duplicates removed.
                    var staleIds = new List<int>(result.StaleRevitElementIds.Concat(orphanIds).Distinct());

                    // Deleting stale elements and persisting the data store share one transaction,
                    // so the edit is a single undo step.
                    using (Transaction tx = new Transaction(doc, "Garvetia - Add Drain Point"))
                    {
                        tx.Start();
                        if (staleIds.Count > 0)
                            DeleteRevitElementsByIntId(doc, staleIds);
                        GutterDataStore.PersistToDataStorage();
                        TxTrace.CommitTraced(tx);
                    }
                    // Selects the edge that actually received the point, which can differ from the
                    // edge that defined the plane. Then it clears the highlight and reloads the
                    // renderer's model data.
                    EditModeManager.SelectedEdgeId = targetEdge.Id;
                    DrateNex.DcRenderCoreServices.ClearHighlightLine();
                    EditModeManager.RefreshRendererData(forceModelReload: true);
                    uidoc.RefreshActiveView();
                    TriggerAutoRepairIfEnabled(new[] { seedRunId });
                }
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException)
            {
                DrateNex.DcRenderCoreServices.ClearHighlightLine();
                uidoc.RefreshActiveView();
            }
            finally
            {
                EditModeManager.EditWindow?.HidePickingBanner();
                DrateNex.DcRenderCoreServices.ClearHoverHighlight();
            }
        }

        /// <summary>
        /// Lets the user pick a drain point through a hover filter that tracks the drain point
        /// nearest the cursor. The method then stores that point and its parent edge as the current
        /// selection. When a run is selected, only drain points on that run's edges can be chosen.
        /// </summary>
        private void SelectDrainPoint(UIDocument uidoc, Document doc)
        {
            EditModeManager.EditWindow?.ShowPickingBanner();
            var drainPoints = GutterDataStore.GetDrainPoints();

            if (!string.IsNullOrEmpty(EditModeManager.SelectedRunId))
            {
                // Collects the ids of the selected run's edges so that drain points can be
                // filtered by ParentEdgeId. Points with no parent edge are excluded.
                var runEdgeIds = new HashSet<string>(
                    GutterDataStore.GetEdges()
                        .Where(e => e.ParentRunId == EditModeManager.SelectedRunId)
                        .Select(e => e.Id));
                drainPoints = drainPoints
                    .Where(p => !string.IsNullOrEmpty(p.ParentEdgeId) && runEdgeIds.Contains(p.ParentEdgeId))
                    .ToList();
            }

            if (drainPoints.Count == 0)
            {
                // This return happens before the try block, so the banner must be hidden here by
                // hand.
                TaskDialog.Show(Localization.Strings.Get("Common_DialogTitle"),
                    Localization.Strings.Get("Dialog_NoSelectableDrainPoints"));
                EditModeManager.EditWindow?.HidePickingBanner();
                return;
            }

            var hoverFilter = new DrainPointHoverFilter(drainPoints, uidoc);
            try
            {
                // The returned reference is ignored. The match comes from the hover filter's
                // LastMatchedDrainPoint, which is read once the pick completes.
                uidoc.Selection.PickObject(
                    RevitSelectionFilters.ObjectType.PointOnElement, hoverFilter,
                    Localization.Strings.Get("Prompt_SelectNearDrainPoint"));

                var matched = hoverFilter.LastMatchedDrainPoint;
                if (matched == null)
                {
                    TaskDialog.Show(Localization.Strings.Get("Common_DialogTitle"),
                        Localization.Strings.Get("Dialog_NoDrainPointNearLocation"));
                    return;
                }

                EditModeManager.SelectedDrainPointId = matched.Id;
                // Selecting a drain point also selects its parent edge, which keeps the edge
                // selection consistent.
                EditModeManager.SelectedEdgeId = matched.ParentEdgeId;
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException)
            {
                // User cancelled - don't show error message
            }
            finally
            {
                // Clears the hover marker and refreshes the renderer without a model reload,
                // because no stored data changed.
                EditModeManager.EditWindow?.HidePickingBanner();
                DrateNex.DcRenderCoreServices.ClearHoverDrainPoint();
                EditModeManager.RefreshRendererData(forceModelReload: false);
                uidoc.RefreshActiveView();
            }
        }

        /// <summary>
        /// Moves the selected drain point along its run. The pick plane comes from the point's
        /// current edge, and the pick is snapped to the nearest edge of the run. User high-point
        /// override windows bounded by the point's old run parameter are remapped to its new
        /// position. Attached downpipes follow the point, and the same rebuild, reconcile and
        /// persist steps as adding run in one transaction.
        /// </summary>
        private void MoveDrainPoint(UIDocument uidoc, Document doc)
        {
            if (string.IsNullOrEmpty(EditModeManager.SelectedDrainPointId))
                return;

            EditModeManager.EditWindow?.ShowPickingBanner();

            try
            {
                var drainPoints = GutterDataStore.GetDrainPoints();
                var dp = drainPoints.FirstOrDefault(p => p.Id == EditModeManager.SelectedDrainPointId);
                if (dp == null)
                    return;

                // Find the drain point's current parent edge
                var edges = GutterDataStore.GetEdges();
                // The parent edge can be missing. In that case runId is null and runEdges holds a
                // single null, which the check below rejects before any use.
                var dpEdge = edges.FirstOrDefault(e => e.Id == dp.ParentEdgeId);

                // Prefer moving along the full continuous run; fall back to the current
                // edge when no runId is recorded.
                string runId = dpEdge?.ParentRunId;
                List<GutterEdge> runEdges;
                if (!string.IsNullOrEmpty(runId))
                    runEdges = edges.FindAll(e => e.ParentRunId == runId);
                else
                    runEdges = new List<GutterEdge> { dpEdge };

                if (runEdges.Count == 0 || dpEdge == null)
                {
                    TaskDialog.Show(Localization.Strings.Get("Common_DialogTitle"),
                        Localization.Strings.Get("Dialog_DrainPointParentEdgeNotFound"));
                    return;
                }

                // The current edge defines the pick plane, even though the snap may land on any
                // edge of the run.
                var edgeStart = new XYZ(dpEdge.StartX, dpEdge.StartY, dpEdge.StartZ);
                var edgeEnd = new XYZ(dpEdge.EndX, dpEdge.EndY, dpEdge.EndZ);

                // Pick on edge plane (same selection as Add Drain Point), constrained along the full run.
                var idealPickPoint = PickPointOnEdgePlane(doc, uidoc, edgeStart, edgeEnd,
                    Localization.Strings.Get("Prompt_SelectNewPositionAlongRun"));
                if (idealPickPoint == null)
                {
                    // With no pick, nothing is changed and the view is just refreshed.
                    uidoc.RefreshActiveView();
                    return;
                }

                // Single transaction: persist metrics + rebuild + reconcile + persist as one undo step.
                using (EditModeDebugSnapshot.Begin(doc, "MoveDrainPoint"))
                {
                    // Find the run edge that is closest to the picked plane point
                    GutterEdge newParentEdge = null;
                    double t = 0.0;
                    XYZ snapped = null;
                    double bestDist = double.MaxValue;
                    // Uses the same nearest-projection snap as adding. Here the candidates are the
                    // whole run, in stored order rather than OrderInRun, and ties keep the earlier
                    // edge.
                    foreach (var edge in runEdges)
                    {
                        var edgeStart2 = new XYZ(edge.StartX, edge.StartY, edge.StartZ);
                        var edgeEnd2 = new XYZ(edge.EndX, edge.EndY, edge.EndZ);
                        var direction = edgeEnd2 - edgeStart2;
                        double length = direction.GetLength();
                        if (length < 1e-9)
                            continue;

                        double candT = (idealPickPoint - edgeStart2).DotProduct(direction.Normalize()) / length;
                        candT = Math.Max(0.0, Math.Min(1.0, candT));
                        candT = DrainPoint.ClampParameterToEndpointClearance(candT, length);
                        var candSnapped = edgeStart2 + direction * candT;
                        double d = idealPickPoint.DistanceTo(candSnapped);
                        if (d < bestDist)
                        {
                            bestDist = d;
                            newParentEdge = edge;
                            t = candT;
                            snapped = candSnapped;
                        }
                    }

                    if (newParentEdge == null)
                        return;

                    // Rebuilds runs and recomputes metrics before the point moves. This gives
                    // run.HighPoints and the oriented chain for the old layout, and a runs list
                    // that is later passed to Reconcile as the state before the change.
                    var runs = GutterDataStore.GetRuns();
                    if (edges.Count > 0)
                    {
                        runs = GutterRunBuilder.RebuildRuns(edges, runs, runId);
                        GutterDataStore.SetRuns(runs);
                    }
                    GutterRunMetrics.Recompute(runs, edges, drainPoints);
                    GutterComponentBuilder.Recompute(runs, edges, drainPoints);

                    var run = runs.FirstOrDefault(r => r.Id == runId);
                    List<GutterRunMetrics.OrientedEdge> chain = null;
                    double totalLen = 0.0;
                    if (run != null)
                    {
                        var runEdgesOrdered = edges.FindAll(e => e.ParentRunId == run.Id)
                            .OrderBy(e => e.OrderInRun).ToList();
                        // Orients the run's edges in OrderInRun order into a chain. Each link
                        // carries its cumulative start length, its length and a reversed flag, and
                        // these are used to convert edge positions into a 0..1 run parameter.
                        chain = GutterRunMetrics.OrientChain(runEdgesOrdered);
                        totalLen = run.TotalLengthFeet;
                    }

                    // The drain point's run parameter before the move. Override window bounds
                    // equal to this value, within 1e-6, are moved to the new position.
                    double oldParam = dp.RunParameter;

                    Dictionary<string, double> remaining = null;
                    // The remapping only happens when the run has stored overrides, computed high
                    // points, a nonzero length and a chain.
                    if (run != null && run.HighPointOverrides != null && run.HighPointOverrides.Count > 0
                        && run.HighPoints != null && totalLen > 1e-9 && chain != null)
                    {
                        // Resolve new 0..1 run parameter from newParentEdge + t.
                        double toT01 = 0.0;
                        // Resolves toT01 from the chain link whose edge is the new parent edge.
                        // The snapped point is projected onto that link's in-to-out segment, which
                        // honors its orientation, and the result becomes (CumStartFeet + fraction
                        // × Length) / totalLen.
                        foreach (var oe in chain)
                        {
                            GutterRunMetrics.GetInPoint(oe, out var i2x, out var i2y, out var i2z);
                            GutterRunMetrics.GetOutPoint(oe, out var o2x, out var o2y, out var o2z);
                            var e0 = new XYZ(i2x, i2y, i2z);
                            var e1 = new XYZ(o2x, o2y, o2z);
                            var dir = e1 - e0;
                            double len = dir.GetLength();
                            if (len < 1e-9) continue;
                            double projDist = (snapped - e0).DotProduct(dir.Normalize()) / len;
                            projDist = Math.Max(0.0, Math.Min(1.0, projDist));
                            var onEdge = e0 + dir * projDist;
                            double distToSnap = snapped.DistanceTo(onEdge);
                            if (Math.Abs((oe.CumStartFeet + projDist * oe.Length) / totalLen - distToSnap) < 1e-9 ||
                                newParentEdge.Id == oe.Edge.Id)
                            {
                                if (oe.Edge.Id == newParentEdge.Id)
                                {
                                    toT01 = (oe.CumStartFeet + projDist * oe.Length) / totalLen;
                                    break;
                                }
                            }
                        }
                        // A zero result falls back to the snap parameter t, flipped to 1 − t when
                        // the link is reversed. For example, CumStartFeet 10, Length 5, t 0.2
                        // reversed and totalLen 20 give (10 + 0.8×5)/20 = 0.7.
                        if (toT01 <= 0.0 && chain.Count > 0)
                        {
                            foreach (var oe in chain)
                            {
                                if (oe.Edge.Id != newParentEdge.Id) continue;
                                toT01 = (oe.CumStartFeet + (oe.Reversed ? 1.0 - t : t) * oe.Length) / totalLen;
                                break;
                            }
                        }

                        // Starts from a copy of all overrides. Only re-keyed entries change, and
                        // any entry that fails to parse or match keeps its old key and value.
                        remaining = new Dictionary<string, double>(run.HighPointOverrides);
                        foreach (var hp in run.HighPoints)
                        {
                            if (!hp.IsUserOverride || string.IsNullOrEmpty(hp.WindowKey))
                                continue;
                            // A window key is "low:high", or "wrap:low:high" for a wrapping
                            // window. Both bounds are parsed with the invariant culture.
                            bool isWrap = hp.WindowKey.StartsWith("wrap:");
                            double oldLow = 0.0, oldHigh = 0.0;
                            bool parsed = true;
                            try
                            {
                                var parts = hp.WindowKey.Split(':');
                                if (isWrap && parts.Length >= 3)
                                {
                                    oldLow = double.Parse(parts[1], System.Globalization.CultureInfo.InvariantCulture);
                                    oldHigh = double.Parse(parts[2], System.Globalization.CultureInfo.InvariantCulture);
                                }
                                else if (!isWrap && parts.Length >= 2)
                                {
                                    oldLow = double.Parse(parts[0], System.Globalization.CultureInfo.InvariantCulture);
                                    oldHigh = double.Parse(parts[1], System.Globalization.CultureInfo.InvariantCulture);
                                }
                                else
                                {
                                    parsed = false;
                                }
                            }
                            catch { parsed = false; }
                            if (!parsed) continue;

                            bool lowMatch = Math.Abs(oldLow - oldParam) < 1e-6;
                            bool highMatch = Math.Abs(oldHigh - oldParam) < 1e-6;
                            if (!lowMatch && !highMatch) continue;

                            double fromT = hp.RunParameter;
                            double newLow = lowMatch ? toT01 : oldLow;
                            double newHigh = highMatch ? toT01 : oldHigh;

                            // Rescales a plain window's override proportionally. Take window
                            // 0.2:0.6 with oldParam 0.6 and toT01 0.8, and an override at 0.4.
                            // Then u = 0.2/0.4 = 0.5, the new window is 0.2:0.8, and the new
                            // position is 0.2 + 0.5×0.6 = 0.5, clamped to 0..1. Zero-width windows
                            // are skipped.
                            if (!isWrap)
                            {
                                double fromLen = oldHigh - oldLow;
                                if (Math.Abs(fromLen) < 1e-9) continue;
                                double u = (fromT - oldLow) / fromLen;
                                double toLen = newHigh - newLow;
                                double newPos = newLow + u * toLen;
                                newPos = Math.Max(0.0, Math.Min(1.0, newPos));
                                string nk = GutterRunMetrics.BuildHighPointWindowKey(newLow, newHigh, false);
                                remaining.Remove(hp.WindowKey);
                                remaining[nk] = newPos;
                            }
                            else
                            {
                                // A wrapping window is re-keyed with the same override position,
                                // without rescaling.
                                string nk = GutterRunMetrics.BuildHighPointWindowKey(newLow, newHigh, true);
                                remaining.Remove(hp.WindowKey);
                                remaining[nk] = fromT;
                            }
                        }

                        run.HighPointOverrides = remaining;
                        GutterDataStore.SetRuns(runs);
                    }

                    // Writes the snapped position, the edge parameter and the new parent edge into
                    // the drain point object held in the drainPoints list.
                    dp.X = snapped.X;
                    dp.Y = snapped.Y;
                    dp.Z = snapped.Z;
                    dp.EdgeParameter = t;
                    dp.ParentEdgeId = newParentEdge.Id;

                    GutterDataStore.SetDrainPoints(drainPoints);
                    var newRuns = GutterDataStore.GetRuns();
                    if (edges.Count > 0)
                    {
                        newRuns = GutterRunBuilder.RebuildRuns(edges, newRuns, runId);
                        GutterDataStore.SetEdges(edges);
                        GutterDataStore.SetRuns(newRuns);
                    }
                    // A second rebuild and recompute over the moved point produces newRuns, which
                    // is compared with the earlier runs during reconciliation below.
                    GutterRunMetrics.Recompute(newRuns, edges, drainPoints, movedDrainPointId: dp.Id);
                    GutterComponentBuilder.Recompute(newRuns, edges, drainPoints);
                    GutterDataStore.SetDrainPoints(drainPoints);

                    var links = GutterDataStore.GetComponentLinks();
                    var result = ComponentLinkReconciler.Reconcile(runs, newRuns, links);
                    GutterDataStore.SetComponentLinks(links);
                    GutterDataStore.ApplyComponentLinks(newRuns);

                    // Union of stale (from reconciliation) and orphaned (whose component is just
                    // gone) Revit IDs.
                    var orphanIds = GutterDataStore.ExtractOrphanedRevitIds(newRuns, drainPoints);
                    var allStaleIds = new List<int>(result.StaleRevitElementIds
                        .Concat(orphanIds)
                        .Distinct());

                    // Move every downpipe attached to this drain point along with it - the
                    // DP is the downpipe's topmost connection.
                    var downpipesForMove = GutterDataStore.GetDownpipes();
                    var dpMoveDirty = false;
                    // ToDictionary throws if two edges share an Id, so edge ids must be unique
                    // here.
                    var edgesById = edges.ToDictionary(e => e.Id);
                    // Moves the top of each downpipe attached to the point onto the new position.
                    // The wall direction is updated only when an edge normal can be computed;
                    // otherwise the old one is kept.
                    foreach (var dpipe in downpipesForMove)
                    {
                        if (dpipe == null) continue;
                        if (dpipe.ParentDrainPointId != dp.Id) continue;
                        dpipe.TopX = dp.X;
                        dpipe.TopY = dp.Y;
                        dpipe.TopZ = dp.Z;
                        if (DownpipeGenerator.ComputeEdgeNormal(edgesById, dp, out var nx, out var ny))
                        {
                            dpipe.WallDirX = nx;
                            dpipe.WallDirY = ny;
                        }
                        dpMoveDirty = true;
                    }
                    // Downpipes are stored only when at least one actually moved.
                    if (dpMoveDirty) GutterDataStore.SetDownpipes(downpipesForMove);

                    // Deletion of stale elements and persistence are committed together as one
                    // undo step.
                    using (Transaction tx = new Transaction(doc, "Garvetia - Move Drain Point"))
                    {
                        tx.Start();
                        if (allStaleIds.Count > 0)
                            DeleteRevitElementsByIntId(doc, allStaleIds);
                        GutterDataStore.PersistToDataStorage();
                        TxTrace.CommitTraced(tx);
                    }
                    EditModeManager.SelectedEdgeId = newParentEdge.Id;
                    EditModeManager.RefreshRendererData(forceModelReload: true);
                    uidoc.RefreshActiveView();
                    // Unlike adding, auto-repair is triggered here without a run id list.
                    TriggerAutoRepairIfEnabled();
                }
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException)
            {
                // User cancelled - don't show error message
            }
            finally
            {
                EditModeManager.EditWindow?.HidePickingBanner();
            }
        }
    }
}
