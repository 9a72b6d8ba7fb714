/*
 * Moves gutter features inside a Revit API context: a run's high point to a picked point, a drain
 * point to a target XYZ, or a high point to a target XYZ. Each handler reads and clears its
 * one-shot request fields, then rebuilds runs and metrics from GutterDataStore. It projects a
 * point onto the run's segments and writes the result back, either as a HighPointOverrides entry
 * or as a new drain point position. It then deletes orphaned Revit elements and persists the store
 * in a transaction, refreshes the renderer, and starts auto repair or a targeted component repair.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace CalleBex;

/// <summary>
/// External event handler for edit mode operations that require a Revit API context.
/// </summary>
public partial class EditModeEventHandler : IExternalEventHandler
{
    /// <summary>
    /// Lets the user pick a new spot for the selected run's high point named by the pending window
    /// key, and stores the nearest run parameter as an override.
    /// </summary>
    private void MoveHighPoint(UIDocument uidoc, Document doc)
    {
        // The request is cleared before any check, so an early return cannot leave it pending to
        // fire again.
        string windowKey = RequestedMoveHighPointWindowKey;
        RequestedMoveHighPointWindowKey = null;

        if (string.IsNullOrEmpty(windowKey)) return;
        if (string.IsNullOrEmpty(EditModeManager.SelectedRunId)) return;

        var allEdges = GutterDataStore.GetEdges();
        var allRuns = GutterDataStore.GetRuns();
        var drainPoints = GutterDataStore.GetDrainPoints();

        // Runs are rebuilt only when edges exist; with no edges the stored runs are used as they
        // are. Metrics are recomputed either way before HighPoints are read.
        if (allEdges.Count > 0)
        {
            allRuns = GutterRunBuilder.RebuildRuns(allEdges, allRuns, EditModeManager.SelectedRunId);
            GutterDataStore.SetEdges(allEdges);
            GutterDataStore.SetRuns(allRuns);
        }
        GutterRunMetrics.Recompute(allRuns, allEdges, drainPoints);

        var run = allRuns.FirstOrDefault(r => r.Id == EditModeManager.SelectedRunId);
        if (run == null) return;

        var hp = run.HighPoints?.FirstOrDefault(h => h.WindowKey == windowKey);
        if (hp == null) return;

        var runEdges = allEdges.Where(e => e.ParentRunId == run.Id).OrderBy(e => e.OrderInRun).ToList();
        var orientedEdges = GutterRunMetrics.OrientChain(runEdges);
        // A zero-length run or an empty chain leaves nothing to map a parameter onto, so the move
        // ends without changes.
        if (run.TotalLengthFeet <= 1e-9 || orientedEdges.Count == 0) return;

        var offsetChain = GutterRunOffsetBuilder.Compute(run, orientedEdges, run.IsClosed);

        // The edge holding the current high point sets the pick plane. It falls back to the first
        // edge when the lookup fails or returns an index outside orientedEdges, which keeps the
        // indexing below in bounds.
        int curEdgeIdx = 0;
        if (!offsetChain.TryFindEdgeAt(hp.RunParameter, out curEdgeIdx, out _))
            curEdgeIdx = 0;
        if (curEdgeIdx < 0 || curEdgeIdx >= orientedEdges.Count) curEdgeIdx = 0;

        GutterRunMetrics.GetInPoint(orientedEdges[curEdgeIdx], out double curSx, out double curSy, out double curSz);
        GutterRunMetrics.GetOutPoint(orientedEdges[curEdgeIdx], out double curEx, out double curEy, out double curEz);
        XYZ pickStart = new XYZ(curSx, curSy, curSz);
        XYZ pickEnd = new XYZ(curEx, curEy, curEz);

        XYZ hit = PickPointOnEdgePlane(doc, uidoc, pickStart, pickEnd,
            Localization.Strings.Get("Prompt_SelectNewHighPointPosition"));
        // A null hit ends the move with nothing written or persisted.
        if (hit == null) return;

        // bestT starts at the current parameter, so it is kept if every offset segment is
        // degenerate.
        double bestT = hp.RunParameter;
        double bestDist = double.MaxValue;

        // Projects the hit onto each offset segment and keeps the closest. For a segment
        // (0,0,0)-(10,0,0), hit (4,3,0) gives localT 0.4, proj (4,0,0) and dist 3. Hit (-2,1,0)
        // gives -0.2, clamped to 0, so the distance is about 2.24 to the start.
        for (int i = 0; i < orientedEdges.Count; i++)
        {
            XYZ segStart = offsetChain.EdgeInOffsets[i];
            var segVecXyz = offsetChain.EdgeOutOffsets[i] - segStart;
            var segLen = segVecXyz.GetLength();
            // Skipping near-zero segments avoids dividing by segLen and normalizing a zero vector.
            if (segLen < 1e-9) continue;

            var segDir = segVecXyz.Normalize();
            var vecFromStart = hit - segStart;
            double localT = vecFromStart.DotProduct(segDir) / segLen;
            localT = Math.Max(0.0, Math.Min(1.0, localT));

            var proj = segStart + segDir.Multiply(localT * segLen);
            double dist = hit.DistanceTo(proj);
            if (dist < bestDist)
            {
                bestDist = dist;
                // The edge-local fraction is turned into a run parameter by the offset chain, so
                // the stored value is run-wide.
                bestT = offsetChain.EdgeParamToRunParam(i, localT);
            }
        }

        // Keys are read as "lo:hi", or "wrap:lo:hi" for wrap windows, and parsed with the
        // invariant culture so the decimal separator does not depend on locale. With too few parts
        // or a parse error, lo and hi stay at the current parameter.
        bool isWrap = windowKey.StartsWith("wrap:");
        double lo = hp.RunParameter;
        double hi = hp.RunParameter;
        try
        {
            var parts = windowKey.Split(':');
            if (isWrap && parts.Length >= 3)
            {
                lo = double.Parse(parts[1], System.Globalization.CultureInfo.InvariantCulture);
                hi = double.Parse(parts[2], System.Globalization.CultureInfo.InvariantCulture);
            }
            else if (!isWrap && parts.Length >= 2)
            {
                lo = double.Parse(parts[0], System.Globalization.CultureInfo.InvariantCulture);
                hi = double.Parse(parts[1], System.Globalization.CultureInfo.InvariantCulture);
            }
        }
        catch { }

        // Only non-wrap windows clamp. With key "2.5:8", a bestT of 9.1 becomes 8. When lo and hi
        // both remain at the current parameter, bestT is forced back to it.
        if (!isWrap)
        {
            bestT = Math.Max(lo, Math.Min(hi, bestT));
        }

        // previousRuns is rebuilt and recomputed from the stored runs before the override is
        // written, and serves as the before state for ComponentLinkReconciler.
        var previousRuns = GutterDataStore.GetRuns();
        if (allEdges.Count > 0)
        {
            previousRuns = GutterRunBuilder.RebuildRuns(allEdges, previousRuns, EditModeManager.SelectedRunId);
        }
        GutterRunMetrics.Recompute(previousRuns, allEdges, drainPoints);
        GutterComponentBuilder.Recompute(previousRuns, allEdges, drainPoints);

        // The dictionary is created on first use. Keying by window key means a repeat move
        // replaces the earlier override.
        if (run.HighPointOverrides == null)
            run.HighPointOverrides = new Dictionary<string, double>();
        run.HighPointOverrides[windowKey] = bestT;

        GutterDataStore.SetRuns(allRuns);
        GutterRunMetrics.Recompute(allRuns, allEdges, drainPoints);
        GutterComponentBuilder.Recompute(allRuns, allEdges, drainPoints);

        var highPointLinks = GutterDataStore.GetComponentLinks();

        // Reconciliation compares before and after runs against the stored links. The links list
        // is then written back and applied to allRuns.
        var recon = ComponentLinkReconciler.Reconcile(previousRuns, allRuns, highPointLinks);
        GutterDataStore.SetComponentLinks(highPointLinks);
        GutterDataStore.ApplyComponentLinks(allRuns);

        var orphanIdsHP = GutterDataStore.ExtractOrphanedRevitIds(allRuns, drainPoints);
        // Stale ids from reconciliation and orphans are merged, and Distinct deletes each element
        // id only once.
        var allOrphanedIds = recon.StaleRevitElementIds.Concat(orphanIdsHP).Distinct().ToList();

        // No Revit instances moved; we just persist edge state and re-link.
        using var tx = new Transaction(doc, "Garvetia - Move HighPoint");
        tx.Start();
        if (allOrphanedIds.Count > 0)
        {
            DeleteRevitElementsByIntId(doc, allOrphanedIds);
        }
        GutterDataStore.PersistToDataStorage();
        TxTrace.CommitTraced(tx);

        // Refresh and auto repair run after the commit, so they see the persisted state.
        EditModeManager.RefreshRendererData(force: true);
        uidoc.RefreshActiveView();
        TriggerAutoRepairIfEnabled();
    }

    /// <summary>
    /// Moves a drain point to the closest position on an edge of its own run near the requested
    /// XYZ. It may re-parent the point to another edge of that run and then repairs the affected
    /// component.
    /// </summary>
    private void SnapDrainPointToRevitPosition(UIDocument uidoc, Document doc)
    {
        // All three request fields are read and reset together before validation.
        string dpId = RequestedSnapDrainPointId;
        XYZ targetPoint = RequestedSnapTargetXYZ;
        bool dpIsDownpipe = RequestedSnapTargetIsDownpipe;
        RequestedSnapDrainPointId = null;
        RequestedSnapTargetXYZ = null;
        RequestedSnapTargetIsDownpipe = false;

        if (string.IsNullOrEmpty(dpId) || targetPoint == null) return;

        var drainPoints = GutterDataStore.GetDrainPoints();
        var dp = drainPoints.FirstOrDefault(p => p.Id == dpId);
        if (dp == null) return;

        var allEdges = GutterDataStore.GetEdges();
        var allRuns = GutterDataStore.GetRuns();

        // The scope is every edge of the parent edge's run. If that edge has no run id, only the
        // edge itself is used. An unknown parent edge gives an empty list and an early return.
        var parentEdge = allEdges.FirstOrDefault(e => e.Id == dp.ParentEdgeId);
        var scopedRunId = parentEdge?.ParentRunId;
        var runEdges = !string.IsNullOrEmpty(scopedRunId)
            ? allEdges.FindAll(e => e.ParentRunId == scopedRunId)
            : (parentEdge != null ? new List<GutterEdge> { parentEdge } : new List<GutterEdge>());

        if (runEdges.Count == 0) return;

        GutterEdge bestEdge = null;
        double bestT = 0.0;
        XYZ bestProjectedPoint = null;
        double bestDist = double.MaxValue;

        foreach (var edge in runEdges)
        {
            var ep1 = new XYZ(edge.StartX, edge.StartY, edge.StartZ);
            var ep2 = new XYZ(edge.EndX, edge.EndY, edge.EndZ);
            var vec = ep2 - ep1;
            double len = vec.GetLength();
            if (len < 1e-9) continue;

            // t is the fraction along the raw edge, not an offset segment, clamped to 0..1 and
            // then passed through DrainPoint.ClampParameterToEndpointClearance. On a 20 ft edge
            // along X, target (5,2,0) gives t 0.25, proj (5,0,0) and distance 2.
            double t = (targetPoint - ep1).DotProduct(vec.Normalize()) / len;
            t = Math.Max(0.0, Math.Min(1.0, t));
            t = DrainPoint.ClampParameterToEndpointClearance(t, len);
            // The projection uses the adjusted t, so the distance compared is to the point the
            // drain point will actually take.
            XYZ proj = ep1 + (vec * t);
            double d = targetPoint.DistanceTo(proj);
            if (d < bestDist)
            {
                bestDist = d; bestEdge = edge; bestT = t; bestProjectedPoint = proj;
            }
        }

        if (bestEdge == null || bestProjectedPoint == null) return;

        using var debugSnapshot = EditModeDebugSnapshot.Begin(doc, "SnapDrainPointToRevit");
        
        // DB reads/math only; no Revit element mutation.
        if (allEdges.Count > 0)
        {
            // This rebuild happens before dp moves, so allRuns holds the before state used by
            // Reconcile further down.
            allRuns = GutterRunBuilder.RebuildRuns(allEdges, allRuns, scopedRunId);
            GutterDataStore.SetEdges(allEdges);
            GutterDataStore.SetRuns(allRuns);
        }
        GutterRunMetrics.Recompute(allRuns, allEdges, drainPoints);
        
        GutterComponentBuilder.Recompute(allRuns, allEdges, drainPoints);

        // dp is an element of drainPoints, so these writes reach the list stored by
        // SetDrainPoints.
        dp.X = bestProjectedPoint.X;
        dp.Y = bestProjectedPoint.Y;
        dp.Z = bestProjectedPoint.Z;
        dp.EdgeParameter = bestT;
        dp.ParentEdgeId = bestEdge.Id;

        GutterDataStore.SetDrainPoints(drainPoints);
        
        // A second rebuild from the stored runs yields the after state. Recompute also receives
        // dp.Id here.
        var allRunsForDrainPoint = GutterDataStore.GetRuns();
        
        if (allEdges.Count > 0)
        {
            allRunsForDrainPoint = GutterRunBuilder.RebuildRuns(allEdges, allRunsForDrainPoint, scopedRunId);
            GutterDataStore.SetEdges(allEdges);
            GutterDataStore.SetRuns(allRunsForDrainPoint);
        }
        GutterRunMetrics.Recompute(allRunsForDrainPoint, allEdges, drainPoints, dp.Id);
        GutterComponentBuilder.Recompute(allRunsForDrainPoint, allEdges, drainPoints);
        // The list is stored again after the recomputes, which receive it.
        GutterDataStore.SetDrainPoints(drainPoints);

        var run = allRunsForDrainPoint.FirstOrDefault(r => r.Id == scopedRunId);
        if (run != null)
        {
            // Downpipes are synced only when the scoped run is found among the rebuilt runs.
            DownpipeGenerator.SyncDownpipesForRun(run);
        }


        var preTxLinks = GutterDataStore.GetComponentLinks();
        var recon = ComponentLinkReconciler.Reconcile(allRuns, allRunsForDrainPoint, preTxLinks);
        GutterDataStore.SetComponentLinks(preTxLinks);
        GutterDataStore.ApplyComponentLinks(allRunsForDrainPoint);

        var displacedConnectorIds = new List<string>();
        var repairResult = new ComponentInstanceRepair.RepairResult();
        using (EditModeManager.SuppressDocumentChanged())
        {
            // Both transactions are merged by Assimilate into one undo entry, while
            // document-changed handling is suppressed for the whole group.
            using var tg = new TransactionGroup(doc, "Garvetia - Snap DrainPoint to Revit");
            tg.Start();

            var orphanIdsAfterSnapDP = GutterDataStore.ExtractOrphanedRevitIds(allRunsForDrainPoint, drainPoints);
            var allOrphanedIdsAfterSnap = recon.StaleRevitElementIds
                .Concat(orphanIdsAfterSnapDP)
                .Distinct()
                .ToList();

            // The delete transaction is opened only when there are ids to remove.
            if (allOrphanedIdsAfterSnap.Count > 0)
            {
                using var txOrphansAfterSnap = new Transaction(doc, "Garvetia - Delete Orphans");
                txOrphansAfterSnap.Start();
                DeleteRevitElementsByIntId(doc, allOrphanedIdsAfterSnap);
                TxTrace.CommitTraced(txOrphansAfterSnap);
            }

            using (var txDsUpdate = new Transaction(doc, "Garvetia - Persist DataStorage"))
            {
                txDsUpdate.Start();
                GutterDataStore.PersistToDataStorage();
                TxTrace.CommitTraced(txDsUpdate);
            }

            tg.Assimilate();
        }

        if (run != null)
        {
            // With auto repair on, the whole run is handed to TriggerAutoRepairIfEnabled.
            // Otherwise only the component tied to this drain point is repaired: the downpipe if
            // the target was a downpipe, else the DrainConnector sourced from it.
            bool userOptedOut = !EditModeManager.AutoRepairRunOnDrift;

            if (!userOptedOut)
            {
                TriggerAutoRepairIfEnabled(new[] { run.Id });
            }
            else
            {
                string targetConnectorId = null;
                if (dpIsDownpipe)
                {
                    var updatedDownpipes = GutterDataStore.GetDownpipes();
                    var downpipe = updatedDownpipes.FirstOrDefault(d => d?.ParentRunId == run.Id && d.ParentDrainPointId == dp.Id);
                    if (downpipe != null) targetConnectorId = downpipe.ComponentId;
                }
                else
                {
                    targetConnectorId = run.Connectors?.OfType<DrainConnector>()
                        .FirstOrDefault(dc => dc.SourceDrainPointId == dp.Id)?.ComponentId;
                }

                if (!string.IsNullOrEmpty(targetConnectorId))
                {
                    displacedConnectorIds.Add(targetConnectorId);
                    repairResult = ComponentInstanceRepair.RepairByComponentIds(doc, run, displacedConnectorIds);
                }
            }
        }
        // Selection follows the drain point to its edge, which may differ from the original
        // parent.
        EditModeManager.SelectedEdgeId = bestEdge.Id;
        EditModeManager.RefreshRendererData(force: true);
        uidoc.RefreshActiveView();

        // In the auto repair path repairResult stays empty, so the event is raised only after a
        // targeted repair that moved or regenerated something.
        if (repairResult.Moved > 0 || repairResult.Regenerated > 0)
        {
            OnRepairCompleted?.Invoke(repairResult, displacedConnectorIds);
        }
    }

    /// <summary>
    /// Snaps the run's HighPoint whose dictionary key matches RequestedSnapHighPointWindowKey
    /// to the location of the displaced Revit elbow.
    /// </summary>
    private void SnapHighPointToRevitPosition(UIDocument uidoc, Document doc)
    {
        string windowKey = RequestedSnapHighPointWindowKey;
        XYZ targetPoint = RequestedSnapHighPointTargetXYZ;
        RequestedSnapHighPointWindowKey = null;
        RequestedSnapHighPointTargetXYZ = null;

        if (string.IsNullOrEmpty(windowKey) || targetPoint == null) return;
        if (string.IsNullOrEmpty(EditModeManager.SelectedRunId)) return;

        // The rebuild, projection onto offset segments and window clamping match MoveHighPoint,
        // but with a supplied target instead of a pick and without link reconciliation.
        var allEdges = GutterDataStore.GetEdges();
        var allRuns = GutterDataStore.GetRuns();
        var drainPoints = GutterDataStore.GetDrainPoints();

        if (allEdges.Count > 0)
        {
            allRuns = GutterRunBuilder.RebuildRuns(allEdges, allRuns, EditModeManager.SelectedRunId);
            GutterDataStore.SetEdges(allEdges);
            GutterDataStore.SetRuns(allRuns);
        }
        GutterRunMetrics.Recompute(allRuns, allEdges, drainPoints);

        var run = allRuns.FirstOrDefault(r => r.Id == EditModeManager.SelectedRunId);
        if (run == null) return;

        var hp = run.HighPoints?.FirstOrDefault(h => h.WindowKey == windowKey);
        if (hp == null) return;

        var runEdges = allEdges.Where(e => e.ParentRunId == run.Id).OrderBy(e => e.OrderInRun).ToList();
        var orientedEdges = GutterRunMetrics.OrientChain(runEdges);
        if (run.TotalLengthFeet <= 1e-9 || orientedEdges.Count == 0) return;

        var offsetChain = GutterRunOffsetBuilder.Compute(run, orientedEdges, run.IsClosed);

        // bestT starts at the current parameter, so it is kept if every offset segment is
        // degenerate.
        double bestT = hp.RunParameter;
        double bestDist = double.MaxValue;

        for (int i = 0; i < orientedEdges.Count; i++)
        {
            XYZ segStart = offsetChain.EdgeInOffsets[i];
            var segVecXyz = offsetChain.EdgeOutOffsets[i] - segStart;
            var segLen = segVecXyz.GetLength();
            if (segLen < 1e-9) continue;

            var segDir = segVecXyz.Normalize();
            var vecFromStart = targetPoint - segStart;
            double localT = vecFromStart.DotProduct(segDir) / segLen;
            localT = Math.Max(0.0, Math.Min(1.0, localT));

            var proj = segStart + segDir.Multiply(localT * segLen);
            double dist = targetPoint.DistanceTo(proj);
            if (dist < bestDist)
            {
                bestDist = dist;
                bestT = offsetChain.EdgeParamToRunParam(i, localT);
            }
        }

        // Same key format as MoveHighPoint: wrap keys skip clamping, and on parse failure lo and
        // hi stay at the current parameter.
        bool isWrap = windowKey.StartsWith("wrap:");
        double lo = hp.RunParameter;
        double hi = hp.RunParameter;
        try
        {
            var parts = windowKey.Split(':');
            if (isWrap && parts.Length >= 3)
            {
                lo = double.Parse(parts[1], System.Globalization.CultureInfo.InvariantCulture);
                hi = double.Parse(parts[2], System.Globalization.CultureInfo.InvariantCulture);
            }
            else if (!isWrap && parts.Length >= 2)
            {
                lo = double.Parse(parts[0], System.Globalization.CultureInfo.InvariantCulture);
                hi = double.Parse(parts[1], System.Globalization.CultureInfo.InvariantCulture);
            }
        }
        catch { }

        if (!isWrap)
        {
            bestT = Math.Max(lo, Math.Min(hi, bestT));
        }

        if (run.HighPointOverrides == null)
            run.HighPointOverrides = new Dictionary<string, double>();
        run.HighPointOverrides[windowKey] = bestT;

        // The override is stored and recomputed before the transaction group, so orphan extraction
        // sees the new layout.
        GutterDataStore.SetRuns(allRuns);
        GutterRunMetrics.Recompute(allRuns, allEdges, drainPoints);
        GutterComponentBuilder.Recompute(allRuns, allEdges, drainPoints);

        var repairResult = new ComponentInstanceRepair.RepairResult();
        var displacedForHP = new List<string>();

        using (EditModeDebugSnapshot.Begin(doc, "SnapHighPointToRevit"))
        {
        using (EditModeManager.SuppressDocumentChanged())
        {
            using var tg = new TransactionGroup(doc, "Garvetia - Snap HighPoint to Revit");
            tg.Start();

            // Persist the override even when no Revit elbow moved
            var dpsForOrphan = GutterDataStore.GetDrainPoints();
            // Drain points are re-read from the store for the orphan scan.
            var orphanIdsHPSnap = GutterDataStore.ExtractOrphanedRevitIds(allRuns, dpsForOrphan);
            if (orphanIdsHPSnap.Count > 0)
            {
                using var txOrphans = new Transaction(doc, "Garvetia - Delete Orphans");
                txOrphans.Start();
                DeleteRevitElementsByIntId(doc, orphanIdsHPSnap);
                TxTrace.CommitTraced(txOrphans);
            }

            using (var txDsUpdate = new Transaction(doc, "Garvetia - Persist DataStorage"))
            {
                txDsUpdate.Start();
                GutterDataStore.PersistToDataStorage();
                TxTrace.CommitTraced(txDsUpdate);
            }

            tg.Assimilate();
        }
        }

        if (EditModeManager.AutoRepairRunOnDrift)
        {
            TriggerAutoRepairIfEnabled(new[] { run.Id });
        }
        else
        {
            // Picks the high-point connector nearest the new parameter. It is repaired only when
            // it already sits within 1e-4 of bestT after the recompute, so a distant connector is
            // left alone.
            var elbow = run.Connectors
                ?.OfType<GutterConnectorBase>()
                .Where(c => c is HighPointConnector || c.IsHighPoint)
                .OrderBy(c => Math.Abs(c.RunParameter - bestT))
                .FirstOrDefault();

            if (elbow != null && Math.Abs(elbow.RunParameter - bestT) < 1e-4)
            {
                displacedForHP.Add(elbow.ComponentId);
                repairResult = ComponentInstanceRepair.RepairByComponentIds(doc, run, displacedForHP);
            }
        }

        EditModeManager.RefreshRendererData(force: true);
        uidoc.RefreshActiveView();

        // The event fires only after a targeted repair that moved or regenerated something.
        if (repairResult.Moved > 0 || repairResult.Regenerated > 0)
        {
            OnRepairCompleted?.Invoke(repairResult, displacedForHP);
        }
    }
}
