/*
 * Handles selection in the drain point list and the run list, rebuilds the drain point list for
 * the selected run, and builds the strings used as run badge signatures. Each selection handler
 * writes the chosen ids into EditModeManager. It then refreshes the dependent lists, the info
 * panels, the renderer data and the active Revit view. RefreshDrainPointList merges the run's
 * drain points and high points from _currentPoints, _currentEdges, _currentRuns and the
 * GutterDataStore downpipes, sorts them along the run and numbers them in order. The _isRefreshing
 * flag stops the handlers from reacting to selection changes that the code itself causes while
 * rebuilding lists.
 */
using Autodesk.Revit.UI;
using Autodesk.Revit.DB;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace CalleBex
{
    public partial class UI_EditMode : Window, IActionButtonsPanelHost, IComponentsListPanelHost, IEdgesListPanelHost,
        IFlashingPanelHost, IOptionsPanelHost, IPointsListPanelHost, IRunsListPanelHost,
        IDownpipePanelHost, IGutterRunPanelHost, IDebugPanelHost
    {

        private void LstDrainPoints_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Selection changes raised while lists are being rebuilt are ignored, so a
            // programmatic ItemsSource reset cannot overwrite the ids stored in EditModeManager.
            if (_isRefreshing) return;

            var selectedItem = lstDrainPoints.SelectedItem as DrainPointListItem;

            // A high point and a drain point are never selected together: choosing one clears the
            // other's id.
            if (selectedItem != null && selectedItem.IsHighPoint)
            {
                EditModeManager.SelectedDrainPointId = null;
                EditModeManager.SelectedHighPointWindowKey = selectedItem.HighPoint.WindowKey;
                }
            else
            {
                EditModeManager.SelectedHighPointWindowKey = null;

                // Rows normally wrap a DrainPoint in a DrainPointListItem, but a bare DrainPoint
                // item is accepted as well.
                var selectedDP = selectedItem?.DrainPoint ?? lstDrainPoints.SelectedItem as DrainPoint;
                if (selectedDP != null)
                {
                    EditModeManager.SelectedDrainPointId = selectedDP.Id;
                    // Selecting a drain point also selects the edge it sits on.
                    SelectParentEdge(selectedDP.ParentEdgeId);
                }
                else
                {
                    EditModeManager.SelectedDrainPointId = null;
                }
            }

            // Update dynamic UI components when DrainPoint selection changes
            RefreshInfoPanel();

            // Renderer data is rebuilt before the active view is redrawn, so the redraw shows the
            // new selection.
            EditModeManager.RefreshRendererData(forceImmediate: true);
            _uiApp?.ActiveUIDocument?.RefreshActiveView();
            UpdateButtonStates();

            // Pulse when any drain point or high point is selected
            if (!string.IsNullOrEmpty(EditModeManager.SelectedDrainPointId) || 
                !string.IsNullOrEmpty(EditModeManager.SelectedHighPointWindowKey))
            {
                // The pulse runs whenever either id is set after the changes above, and stops when
                // both are empty.
                StartPulse();
            }
            else
            {
                StopPulse();
            }
        }

        /// <summary>
        /// Fills rows only when a run is selected; with no run the list is set to an empty list.
        /// Afterwards it restores the stored selection and clears any stored id that no longer has
        /// a row.
        /// </summary>
        private void RefreshDrainPointList()
        {
            var sw = Stopwatch.StartNew();
        var flatList = new List<DrainPointListItem>();
            if (!string.IsNullOrEmpty(EditModeManager.SelectedRunId))
            {
            var selectedRun = _currentRuns.Find(r => r.Id == EditModeManager.SelectedRunId);
                // Only downpipes belonging to the selected run are used for the labels below.
                var downpipes = GutterDataStore.GetDownpipes().Where(d => d != null && d.ParentRunId == EditModeManager.SelectedRunId).ToList();
                if (selectedRun != null)
                {
                // Piece metrics are refreshed first, because the labels below read
                // IsDownpipeMetricsReady and PieceLengthsMeters.
                RefreshRunDownpipePieceMetrics(selectedRun, downpipes);
                }

                // Spacing falls back in order: the run's own spacing if above 1e-9, then the
                // handler's generate spacing, then the config default. For example, run spacing 0
                // with handler spacing 30 gives 30.
                double runSpacingFeet = selectedRun != null && selectedRun.DrainSpacingFeet > 1e-9
                    ? selectedRun.DrainSpacingFeet
                    : (_handler != null && _handler.GenerateRunDrainSpacingFeet > 1e-9
                        ? _handler.GenerateRunDrainSpacingFeet
                        : GarvetiaConfig.DefaultDrainSpacingFeet);

                var runEdges = _currentEdges.FindAll(e => e.ParentRunId == EditModeManager.SelectedRunId);
            var runEdgeIds = new HashSet<string>(runEdges.Select(e => e.Id));
                // Points are tied to the run only through their parent edge. Points without a
                // parent edge are left out.
                var runPoints = _currentPoints.FindAll(p => !string.IsNullOrEmpty(p.ParentEdgeId) && runEdgeIds.Contains(p.ParentEdgeId));

                // Grouping keeps the first downpipe per drain point, so duplicates on one point do
                // not make ToDictionary throw.
                var downpipeByDropPointId = downpipes
                    .Where(d => d != null && !string.IsNullOrEmpty(d.ParentDrainPointId))
                    .GroupBy(d => d.ParentDrainPointId)
                    .ToDictionary(g => g.Key, g => g.First());

                // Gather all points and high points to sort by RunParameter
                var allItems = new List<(double RunParam, DrainPointListItem Item)>();

                foreach (var p in runPoints)
                {
                    downpipeByDropPointId.TryGetValue(p.Id, out var downpipe);
                    // The overflow test is strictly greater than. With a 30 ft spacing, a 32 ft
                    // catchment turns orange, while exactly 30 ft stays blue.
                    bool isOversized = p.CatchmentLengthTotalFeet > runSpacingFeet;
                var displayItem = new DrainPointListItem
                    {
                        DrainPoint = p,
                        DisplayLabel = p.DisplayLabel ?? p.Id,
                        CatchmentTotalLabel = CalleBex.Localization.Strings.GetFormat("DrainList_Catchment_Label_Format", FormatLengthMeters(p.CatchmentLengthTotalFeet)),
                        CatchmentTotalBrush = isOversized ? Brushes.DarkOrange : Brushes.DodgerBlue,
                        CatchmentTotalTooltip = isOversized
                            ? CalleBex.Localization.Strings.Get("DrainList_Catchment_Tooltip_Exceeds")
                            : CalleBex.Localization.Strings.Get("DrainList_Catchment_Tooltip_Ok"),
                        DownpipeSegmentsLabel = BuildDrainPointDownpipeSegmentsLabel(downpipe, selectedRun),
                        DownpipeSegmentsTooltip = BuildDrainPointDownpipeSegmentsTooltip(downpipe, selectedRun)
                    };
                    // RunParameter is the sort key that puts drain points and high points in order
                    // along the run.
                    allItems.Add((p.RunParameter, displayItem));
                }

                // Add High Points if run exists
                var aRun = _currentRuns.Find(r => r.Id == EditModeManager.SelectedRunId);
                if (aRun?.HighPoints != null)
                {
                    foreach (var hp in aRun.HighPoints)
                    {
                        // High point rows carry no catchment or downpipe text, and their
                        // placeholder label is replaced by a numbered one below.
                        allItems.Add((hp.RunParameter, new DrainPointListItem { 
                            HighPoint = hp, 
                            DisplayLabel = CalleBex.Localization.Strings.Get("CompType_HighPoint"), 
                            CatchmentTotalLabel = string.Empty,
                            CatchmentTotalBrush = Brushes.Black,
                            DownpipeSegmentsLabel = string.Empty,
                            DownpipeSegmentsTooltip = string.Empty
                        }));
                    }
                }

                // Sort them by RunParameter
                allItems.Sort((a, b) => a.RunParam.CompareTo(b.RunParam));

                // Drain points and high points are numbered separately in run order. For example,
                // the sequence drain, high, drain becomes drain 1, high 1, drain 2.
                int counterDP = 1;
                int counterHP = 1;
                for (int i = 0; i < allItems.Count; i++)
                {
                    var item = allItems[i].Item;
                    if (item.IsHighPoint)
                    {
                        item.DisplayLabel = CalleBex.Localization.Strings.GetFormat("DrainList_HighPoint_Format", counterHP++);
                    }
                    else
                    {
                        // The numbered label is written back onto the DrainPoint itself, so the
                        // model's DisplayLabel follows the current list order.
                        item.DrainPoint.DisplayLabel = CalleBex.Localization.Strings.GetFormat("DrainList_DrainPoint_Format", counterDP++);
                        item.DisplayLabel = item.DrainPoint.DisplayLabel;
                        if (selectedRun != null
                            && selectedRun.IsDownpipeMetricsReady
                            && item.DrainPoint != null
                            && downpipeByDropPointId.TryGetValue(item.DrainPoint.Id, out var dp))
                        {
                            if (dp?.PieceLengthsMeters != null)
                            {
                                // Pieces at or below DownpipePieceTol are dropped before summing.
                                // The total is shown with three decimals in invariant culture.
                                var totalRunLength = dp.PieceLengthsMeters.Where(v => v > DownpipePieceTol).Sum();
                                item.DisplayLabel = CalleBex.Localization.Strings.GetFormat("DrainList_DrainPoint_WithPiping_Format", item.DisplayLabel, totalRunLength.ToString("F3", System.Globalization.CultureInfo.InvariantCulture));
                            }
                        }
                    }
                    flatList.Add(item);
                }
            }

            lstDrainPoints.ItemsSource = null;
            lstDrainPoints.ItemsSource = flatList;

            // Setting SelectedItem raises SelectionChanged again. The handler ignores this only
            // when the caller has set _isRefreshing, as LstRuns_SelectionChanged does.
            if (!string.IsNullOrEmpty(EditModeManager.SelectedDrainPointId))
            {
                var toSelect = flatList.Find(p => p.DrainPoint?.Id == EditModeManager.SelectedDrainPointId);
                if (toSelect != null)
                {
                    lstDrainPoints.SelectedItem = toSelect;
                }
                else
                {
                    // The stored drain point no longer appears in the list, so its id is cleared
                    // instead of being left dangling.
                    EditModeManager.SelectedDrainPointId = null;
                }
            }
            else if (!string.IsNullOrEmpty(EditModeManager.SelectedHighPointWindowKey))
            {
                var toSelect = flatList.Find(p => p.HighPoint?.WindowKey == EditModeManager.SelectedHighPointWindowKey);
                if (toSelect != null)
                {
                    lstDrainPoints.SelectedItem = toSelect;
                }
                else
                {
                    EditModeManager.SelectedHighPointWindowKey = null;
                }
            }

            // Logs the elapsed time and row count for performance tracing.
            DrateNex.TraceLog.LogMessage("UI_EditMode.RefreshDrainPointList.Perf", $"totalMs={sw.ElapsedMilliseconds}; rowCount={flatList.Count}");
        }

        /// <summary>
        /// Returns an empty string when the point has no downpipe, and a build-required message
        /// when the run's metrics are not ready. Otherwise it shows the full and cut piece counts.
        /// </summary>
        private string BuildDrainPointDownpipeSegmentsLabel(Downpipe downpipe, GutterRun run)
        {
            if (downpipe == null)
                return string.Empty;

            if (run == null || !run.IsDownpipeMetricsReady)
                return CalleBex.Localization.Strings.Get("DrainList_DownpipeSegments_BuildRequired");

            // Raw piece lengths are passed here, while the tooltip filters them against
            // DownpipePieceTol before counting.
            CountFullAndCutDownpipePieces(downpipe.PieceLengthsMeters, out var fullCount, out var cutCount);
            return CalleBex.Localization.Strings.GetFormat("DrainList_DownpipeSegments_Format", fullCount.ToString(System.Globalization.CultureInfo.InvariantCulture), cutCount.ToString(System.Globalization.CultureInfo.InvariantCulture));
        }

        private string BuildDrainPointDownpipeSegmentsTooltip(Downpipe downpipe, GutterRun run)
        {
            if (downpipe == null)
                return string.Empty;

            // Without ready metrics the tooltip shows the build-required text instead of piece
            // details.
            if (run == null || !run.IsDownpipeMetricsReady)
                return CalleBex.Localization.Strings.Get("EditMode_RunInfo_DownpipeSummary_BuildRequired_Tooltip");

            // A null list of piece lengths is treated as empty. Pieces at or below the tolerance
            // are removed.
            var pieceLengths = downpipe.PieceLengthsMeters == null
                ? new List<double>()
                : downpipe.PieceLengthsMeters.Where(v => v > DownpipePieceTol).ToList();

            // When no pieces remain after filtering, a fixed message is returned instead of
            // counts.
            if (pieceLengths.Count == 0)
                return CalleBex.Localization.Strings.Get("EditMode_RunInfo_SegmentSummary_NoCutPieces");

            CountFullAndCutDownpipePieces(pieceLengths, out var fullCount, out var cutCount);
            // The details read like "1.000 m, 0.450 m", always with three decimals in invariant
            // culture.
            var details = string.Join(", ", pieceLengths.Select(v => v.ToString("F3", System.Globalization.CultureInfo.InvariantCulture) + " m"));
            return CalleBex.Localization.Strings.GetFormat("DrainList_DownpipeSegments_Tooltip_Format", fullCount.ToString(System.Globalization.CultureInfo.InvariantCulture), cutCount.ToString(System.Globalization.CultureInfo.InvariantCulture), details);
        }

        /// <summary>
        /// Formats using the active document's length units. If there is no document or formatting
        /// throws, it falls back to meters at 0.3048 per foot; for example, 10 ft becomes "3.048
        /// m".
        /// </summary>
        private string FormatLength(double feet)
        {
            try
            {
                var doc = _uiApp?.ActiveUIDocument?.Document;
                if (doc != null)
                {
                    return UnitFormatUtils.Format(doc.GetUnits(), SpecTypeId.Length, feet, false);
                }
            }
            catch { }
            
            // Fallback for Metric if doc not available
            return (feet * 0.3048).ToString("F3", System.Globalization.CultureInfo.InvariantCulture) + " m";
        }

        /// <summary>
        /// Changing the run clears the selected edge and drain point, then rebuilds the lists that
        /// depend on the run.
        /// </summary>
        private void LstRuns_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_isRefreshing) return;

            var selectedRun = lstRuns.SelectedItem as GutterRun;
            if (selectedRun != null)
            {
                EditModeManager.SelectedRunId = selectedRun.Id;
            }
            else
            {
                EditModeManager.SelectedRunId = null;
            }
            EditModeManager.SelectedEdgeId = null;
            EditModeManager.SelectedDrainPointId = null;

            // The flag is held for all three rebuilds, so their ItemsSource and SelectedItem
            // changes do not re-enter the selection handlers.
            _isRefreshing = true;
            RefreshEdgeListForRun();
            RefreshDrainPointList();
            RefreshComponentList();
            _isRefreshing = false;

            // Clear the highlighted line before rendering the selected run
            DrateNex.DcRenderCoreServices.ClearHighlightLine();
            // The renderer and view are refreshed before the info panels and button states are
            // updated.
            EditModeManager.RefreshRendererData(forceImmediate: true);
            _uiApp?.ActiveUIDocument?.RefreshActiveView();

            RefreshRunInfoPanel();
            RefreshEdgeInfoPanel();
            RefreshInfoPanel();

            UpdateButtonStates();

            // Auto-Zoom
            if (EditModeManager.AutoZoomToSelectedRun && !string.IsNullOrEmpty(EditModeManager.SelectedRunId))
            {
                // Zooming happens only when the option is on and a run is actually selected.
                EditModeManager.ZoomToRunSourceGeometry(EditModeManager.SelectedRunId);
            }
        }

        /// <summary>
        /// The run comes from the button's Tag. The repair is queued on the handler and run through
        /// the external event, because Revit model changes must happen in an API context.
        /// </summary>
        private void BtnRepairRunGeometryDrift_Click(object sender, RoutedEventArgs e)
        {
            if (!(sender is Button btn) || !(btn.Tag is GutterRun run) || string.IsNullOrEmpty(run.Id))
                return;

            // Runs that cannot be repaired only show an info message, and nothing is queued.
            if (!run.CanRepairGeometryDrift)
            {
                ShowInfoMessage(CalleBex.Localization.Strings.Get("Info_RunCannotBeRepairedAuto"));
                return;
            }

            EditModeManager.SelectedRunId = run.Id;
            // Both the run id and the action are set before Raise, because the handler reads them
            // when the event executes.
            _handler.RequestedApplyRunGeometryDriftRunId = run.Id;
            _handler.RequestedAction = EditModeAction.ApplyRunGeometryDrift;
            _externalEvent.Raise();
        }

        /// <summary>
        /// Measures drift in plan only and ignores Z. Either point being null means no drift. For
        /// example, dx 0.002 and dy 0.003 give about 0.0036, which is above 0.003, so it counts as
        /// drift.
        /// </summary>
        private static bool HasPlanDrift(XYZ expected, XYZ actual)
        {
            if (expected == null || actual == null)
                return false;

            var dx = actual.X - expected.X;
            var dy = actual.Y - expected.Y;
            return Math.Sqrt(dx * dx + dy * dy) > 0.003;
        }

        /// <summary>
        /// Produces five segments: document revision, stored runs JSON, downpipe signature, link
        /// signature, and per-run badge state. A null run contributes an empty entry, which keeps
        /// the separator positions stable.
        /// </summary>
        private static string[] BuildRunBadgeSignatureSegments(List<GutterRun> runs)
        {
            // A missing config parameter or value yields an empty segment rather than null.
            var jsonRef = GarvetiaConfig.Params?.GutterRunsJson?.Value ?? string.Empty;
            var storeSig = BuildDownpipeStableSignature();
            var linkSig = BuildComponentLinksStableSignature();
            var runSigs = string.Join(";", runs.Select(r =>
                r != null
                    ? string.Join(",",
                        r.Id,
                        r.HasGeometryDrift,
                        r.HasDeletedSourceGeometry,
                        r.CanRepairGeometryDrift,
                        r.GeometryDriftTooltip,
                        r.IsBuildBlocked,
                        r.BuildBlockReason,
                        r.DrainPointCount,
                        r.HasCatchmentOverflow)
                    : string.Empty));

            return new string[]
            {
                EditModeManager.DocumentRevision.ToString(System.Globalization.CultureInfo.InvariantCulture),
                jsonRef,
                storeSig,
                linkSig,
                runSigs
            };
        }

        /// <summary>
        /// Each downpipe is written with six decimals in invariant culture, and the lines are
        /// sorted ordinally. The same set of downpipes therefore gives the same string whatever
        /// order the store returns.
        /// </summary>
        private static string BuildDownpipeStableSignature()
        {
            var downpipes = GutterDataStore.GetDownpipes();
            if (downpipes == null || downpipes.Count == 0)
                return string.Empty;
            // Null ids become empty fields, so a downpipe missing an id still produces a line with
            // the same number of commas.
            return string.Join(";", downpipes
                .Where(d => d != null)
                .Select(d => string.Join(",",
                    d.ComponentId ?? string.Empty,
                    d.ParentDrainPointId ?? string.Empty,
                    d.ParentRunId ?? string.Empty,
                    d.DrainConnectorComponentId ?? string.Empty,
                    d.TopX.ToString("F6", System.Globalization.CultureInfo.InvariantCulture),
                    d.TopY.ToString("F6", System.Globalization.CultureInfo.InvariantCulture),
                    d.TopZ.ToString("F6", System.Globalization.CultureInfo.InvariantCulture),
                    d.WallDirX.ToString("F6", System.Globalization.CultureInfo.InvariantCulture),
                    d.WallDirY.ToString("F6", System.Globalization.CultureInfo.InvariantCulture),
                    d.HorizontalReachFeet.ToString("F6", System.Globalization.CultureInfo.InvariantCulture),
                    d.VerticalLengthFeet.ToString("F6", System.Globalization.CultureInfo.InvariantCulture)))
                .OrderBy(s => s, StringComparer.Ordinal));
        }

        /// <summary>
        /// Links are written as key=value pairs, ordered ordinally by key so the result does not
        /// depend on dictionary order.
        /// </summary>
        private static string BuildComponentLinksStableSignature()
        {
            var links = GutterDataStore.GetComponentLinks();
            if (links == null || links.Count == 0)
                return string.Empty;
            return string.Join(";", links
                .OrderBy(kv => kv.Key, StringComparer.Ordinal)
                .Select(kv => kv.Key + "=" + kv.Value.ToString(System.Globalization.CultureInfo.InvariantCulture)));
        }

        // Single-string form of the badge signature segments.
        private static string BuildRunBadgeSignature(List<GutterRun> runs)
        {
            return string.Join("|", BuildRunBadgeSignatureSegments(runs));
        }

        /// <summary>
        /// Compact diff between the current and previous segment arrays — used only for
        /// TraceLog diagnostics. Reports which segments changed plus the first
        /// diverging character offset within each differing segment.
        /// </summary>
        private string DescribeBadgeSignatureDiff(string[] current)
        {
            // With no previous segments stored there is nothing to compare, so it reports a first
            // run.
            if (_lastBadgeSignatureSegments == null)
                return "firstRun";
            if (current == null)
                return "current=null";

            var changes = new List<string>();
            // Only indices present in both arrays are compared, so extra trailing segments are not
            // reported.
            int max = Math.Min(current.Length, _lastBadgeSignatureSegments.Length);
            for (int i = 0; i < max; i++)
            {
                var cur = current[i] ?? string.Empty;
                var prev = _lastBadgeSignatureSegments[i] ?? string.Empty;
                if (cur == prev) continue;

                // Named segments use _badgeSignatureSegmentNames; any index beyond that list is
                // labelled "seg" plus the index.
                string label = i < _badgeSignatureSegmentNames.Length ? _badgeSignatureSegmentNames[i] : ("seg" + i);
                // Finds the first differing character. For example, prev "abc" and cur "abx" give
                // offset 2, and up to 40 characters from there are shown for each side.
                int firstDiff = 0;
                int limit = Math.Min(cur.Length, prev.Length);
                while (firstDiff < limit && cur[firstDiff] == prev[firstDiff]) firstDiff++;
                string curWindow = firstDiff < cur.Length ? cur.Substring(firstDiff, Math.Min(40, cur.Length - firstDiff)) : string.Empty;
                string prevWindow = firstDiff < prev.Length ? prev.Substring(firstDiff, Math.Min(40, prev.Length - firstDiff)) : string.Empty;
                changes.Add($"{label}[lenNow={cur.Length};lenPrev={prev.Length};@{firstDiff};now='{curWindow}';prev='{prevWindow}']");
            }
            // If no overlapping segment differs, a marker string is returned instead of an empty
            // diff.
            return changes.Count == 0 ? "noSegmentDiff(hash-collision?)" : string.Join(" ", changes);
        }

        /// <summary>
        /// Recomputes each run's overflow flag with the same spacing fallback and the same
        /// strictly-greater rule as the drain point list. Null point or edge lists are treated as
        /// empty.
        /// </summary>
        private void RecomputeCatchmentOverflowFlags(List<GutterRun> runs)
        {
            if (runs == null) return;
            var points = _currentPoints ?? new List<DrainPoint>();
            var edges = _currentEdges ?? new List<GutterEdge>();
            foreach (var r in runs)
            {
                // Null runs are skipped, so they keep no flag.
                if (r == null) continue;
                // Zero or negative spacing on a run falls back to the handler's generate spacing,
                // then to the config default, as in the drain point list.
                double runSpacingFeet = r.DrainSpacingFeet > 1e-9
                    ? r.DrainSpacingFeet
                    : (_handler != null && _handler.GenerateRunDrainSpacingFeet > 1e-9
                        ? _handler.GenerateRunDrainSpacingFeet
                        : GarvetiaConfig.DefaultDrainSpacingFeet);
                // The run's points are found through its edges, exactly as in
                // RefreshDrainPointList.
                var runEdgeIds = new HashSet<string>(edges.Where(e => e.ParentRunId == r.Id).Select(e => e.Id));
                // The flag is assigned on every pass, so a run whose points no longer exceed the
                // spacing has a stale true cleared to false.
                r.HasCatchmentOverflow = points.Any(p =>
                    !string.IsNullOrEmpty(p.ParentEdgeId)
                    && runEdgeIds.Contains(p.ParentEdgeId)
                    && p.CatchmentLengthTotalFeet > runSpacingFeet);
            }
        }
    }
}
