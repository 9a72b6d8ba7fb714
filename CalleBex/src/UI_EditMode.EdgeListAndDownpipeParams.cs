/*
 * Keeps the edit window's run, edge and component lists and its downpipe parameter inputs in step
 * with the gutter data store. A downpipe edit from a text box or combo box is normalized, turned
 * into one or more Revit element ids (the Revit-selected downpipes of the anchor's run, else the
 * anchor alone) and handed to the external event handler as a SetDownpipeParam request.
 * RefreshEdgeList is the central rebuild: it reloads edges, runs and drain points, recomputes
 * runs, metrics, validation and components, fills per-run labels and drift state, rebinds the
 * lists and restores their selections from EditModeManager. RefreshEdgeListForRun reads the
 * _currentRuns, _currentEdges and _edgeGeometryDriftById fields that RefreshEdgeList assigns, so
 * it must run after them.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using CalleBex.Localization;
using DrateNex;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using Newtonsoft.Json;

namespace CalleBex
{
    public partial class UI_EditMode : Window,
        IActionButtonsPanelHost,
        IComponentsListPanelHost,
        IEdgesListPanelHost,
        IFlashingPanelHost,
        IOptionsPanelHost,
        IPointsListPanelHost,
        IRunsListPanelHost,
        IDownpipePanelHost,
        IGutterRunPanelHost,
        IDebugPanelHost
    {

        // ── Normalizace vstupů (délky / úhly) ────────

        private static string NormalizeWholeNumberText(string? text)
        {
            // Null and whitespace-only input both become an empty string, which callers treat as
            // "nothing to apply".
            string raw = (text ?? string.Empty).Trim();
            if (raw.Length == 0)
                return string.Empty;
            // Invariant culture is tried first, so "12.6" gives "13" even under a comma-decimal
            // culture; the current culture is the second chance, e.g. "12,6" under Czech settings.
            // Midpoints round away from zero, so "2.5" gives "3" and "-2.5" gives "-3".
            if (double.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out double d) ||
                double.TryParse(raw, NumberStyles.Float, CultureInfo.CurrentCulture, out d))
                return System.Math.Round(d, MidpointRounding.AwayFromZero).ToString("0", CultureInfo.InvariantCulture);

            // Fallback for text neither culture parses: every non-digit is dropped, so "12a5"
            // becomes "125"; any sign and decimal separator are lost here too.
            string digits = new string(raw.Where(char.IsDigit).ToArray());
            return digits.Length > 0 ? digits : string.Empty;
        }

        /// <summary>
        /// Normalizes an angle to at most one decimal place with an optional leading minus,
        /// returning an empty string when nothing numeric remains.
        /// </summary>
        private static string NormalizeSignedOneDecimalText(string? text)
        {
            // The degree sign is removed before parsing, so "45°" and "45" give the same result.
            string raw = (text ?? string.Empty).Trim().Replace("°", string.Empty).Trim();
            if (raw.Length == 0)
                return string.Empty;
            // Unlike the whole-number variant, the current culture is tried before invariant.
            // Output uses "0.#", so 12.34 gives "12.3", 5.0 gives "5" and -7.25 gives "-7.3" (away
            // from zero).
            if (double.TryParse(raw, NumberStyles.Float, CultureInfo.CurrentCulture, out double d) ||
                double.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out d))
                return System.Math.Round(d, 1, MidpointRounding.AwayFromZero).ToString("0.#", CultureInfo.InvariantCulture);

            // The sign is read from the raw text because the filter below keeps only digits, dots
            // and commas and would drop it.
            bool negative = raw.StartsWith("-", StringComparison.Ordinal);
            string numericOnly = new string(raw.Where(c => char.IsDigit(c) || c == '.' || c == ',').ToArray());
            // Commas become dots so either separator is accepted in the fallback.
            numericOnly = numericOnly.Replace(',', '.');
            // Only the first dot is kept as the decimal point; later dots are removed, so "1.2.3"
            // becomes "1.23".
            int dot = numericOnly.IndexOf('.');
            if (dot >= 0)
                numericOnly = numericOnly.Substring(0, dot + 1) + numericOnly.Substring(dot + 1).Replace(".", string.Empty);

            // Example: "-12,5x" fails both culture parses above, gives numericOnly "12.5" and
            // returns "-12.5".
            if (double.TryParse(numericOnly, NumberStyles.Float, CultureInfo.InvariantCulture, out d))
            {
                if (negative)
                    d = -System.Math.Abs(d);
                return System.Math.Round(d, 1, MidpointRounding.AwayFromZero).ToString("0.#", CultureInfo.InvariantCulture);
            }

            return string.Empty;
        }

        /// <summary>Vrátí Revit id všech svodů téhož runu, které jsou vybrané v Revitu; jinak jen id ukotveného svodu.</summary>
        private List<int> GetTargetDownpipeRevitIdsForParamApply(ComponentListItem? anchorItem)
        {
            // An empty result tells both apply methods to send no request.
            if (anchorItem == null || !anchorItem.IsDownpipe)
                return new List<int>();

            int anchorId = anchorItem.Downpipe?.RevitFamilyInstanceId ?? -1;
            // Non-positive ids mean the downpipe has no placed Revit instance, so there is nothing
            // to change.
            if (anchorId <= 0)
                return new List<int>();

            string? runId = anchorItem.Downpipe?.ParentRunId;
            // A downpipe with no run cannot be grouped with others, so only the anchor is changed.
            if (string.IsNullOrEmpty(runId))
                return new List<int> { anchorId };

            HashSet<int> revitSelectionIds = new();
            try
            {
                // Every null-conditional step lets a missing application, document or selection
                // fall through to the anchor-only result.
                var sel = _uiApp?.ActiveUIDocument?.Selection?.GetElementIds();
                if (sel != null)
                {
                    foreach (ElementId eid in sel)
                    {
                        if (eid == null)
                            continue;
                        long raw = eid.Value;
                        // Ids outside 1..int.MaxValue cannot match the int ids stored on
                        // downpipes, so they are skipped rather than truncated.
                        if (raw <= 0 || raw > int.MaxValue)
                            continue;
                        revitSelectionIds.Add((int)raw);
                    }
                }
            }
            catch
            {
                // Any failure while reading the Revit selection degrades to changing just the
                // anchor.
                return new List<int> { anchorId };
            }

            if (revitSelectionIds.Count == 0)
                return new List<int> { anchorId };

            // Keeps only downpipes of the anchor's run that are also selected in Revit, so a
            // selection spanning several runs changes only this run. The anchor is not added when
            // other run members matched, and the order follows GutterDataStore.GetDownpipes().
            var targets = GutterDataStore.GetDownpipes()
                .Where(dp => dp != null &&
                             string.Equals(dp.ParentRunId, runId, StringComparison.Ordinal) &&
                             dp.RevitFamilyInstanceId > 0 &&
                             revitSelectionIds.Contains(dp.RevitFamilyInstanceId))
                .Select(dp => dp.RevitFamilyInstanceId)
                .Distinct()
                .ToList();

            // When the selection holds no downpipe of this run, the anchor alone is the target.
            if (targets.Count == 0)
                targets.Add(anchorId);

            return targets;
        }

        // ── Nastavení parametru svodu z ComboBox (Revit mutace přes ExternalEvent, ne přímo z UI vlákna) ─────

        private void ApplyDownpipeParamFromComboBox(ComboBox combo)
        {
            // The combo's Tag carries the parameter name and each item's Tag carries the value to
            // write; without either nothing is sent.
            if (combo == null)
                return;

            string? paramName = combo.Tag as string;
            if (string.IsNullOrEmpty(paramName))
                return;

            if (combo.SelectedItem is not ComboBoxItem selected)
                return;

            string? value = selected.Tag as string;
            if (string.IsNullOrEmpty(value))
                return;

            // A list selection that is not a downpipe falls back to the last active downpipe item,
            // so the panel still applies after the list selection moves elsewhere.
            ComponentListItem? selectedItem = lstComponents.SelectedItem as ComponentListItem;
            if (selectedItem == null || !selectedItem.IsDownpipe)
                selectedItem = _activeDownpipeItem;
            if (selectedItem == null || !selectedItem.IsDownpipe)
                return;

            var targetIds = GetTargetDownpipeRevitIdsForParamApply(selectedItem);
            if (targetIds.Count == 0)
                return;
            // All request fields are filled before RequestedAction and Raise, because the handler
            // reads them later on Revit's API context rather than now.
            _handler.RequestedDownpipeParamRevitElementId = targetIds[0];
            _handler.RequestedDownpipeParamRevitElementIds = targetIds;
            _handler.RequestedDownpipeParamName = paramName;
            _handler.RequestedDownpipeParamValue = value;
            _handler.RequestedAction = EditModeAction.SetDownpipeParam;
            // Storing the component id lets RefreshEdgeList reselect this downpipe after the
            // handler's changes trigger a rebuild, since it prefers this value over the previously
            // selected id.
            EditModeManager.SelectedComponentId = selectedItem.Downpipe.ComponentId;
            _externalEvent.Raise();
        }

        /// <summary>
        /// Leaving the box commits its text through the same path as Enter.
        /// </summary>
        internal void TxtDpParam_LostFocus(object sender, RoutedEventArgs e)
        {
            ApplyDownpipeParamFromTextBox(sender as TextBox);
        }

        internal void TxtDpParam_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            // Only Enter commits; marking it handled keeps the key from reaching other handlers.
            if (e.Key == System.Windows.Input.Key.Enter)
            {
                ApplyDownpipeParamFromTextBox(sender as TextBox);
                e.Handled = true;
            }
        }

        private void ApplyDownpipeParamFromTextBox(TextBox? tb)
        {
            if (tb == null)
                return;
            // Disabled or hidden boxes are ignored, so focus changes on inactive fields send no
            // request.
            if (!tb.IsEnabled || tb.Visibility != Visibility.Visible)
                return;

            ComponentListItem? selectedItem = lstComponents.SelectedItem as ComponentListItem;
            if (selectedItem == null || !selectedItem.IsDownpipe)
                selectedItem = _activeDownpipeItem;
            if (selectedItem == null || !selectedItem.IsDownpipe)
                return;

            var targetIds = GetTargetDownpipeRevitIdsForParamApply(selectedItem);
            if (targetIds.Count == 0)
                return;

            // The box's Tag holds the parameter name; the name picks the normalization branch
            // below.
            string paramName = tb.Tag as string ?? string.Empty;
            if (string.IsNullOrEmpty(paramName))
                return;

            string raw = tb.Text?.Trim() ?? string.Empty;
            // Specific parameters are tested before the generic length and angle checks, so a name
            // matching both gets the specific clamp. Each branch writes the normalized text back
            // so the box shows exactly what is sent.
            if (IsBranchCustomAngleParam(paramName))
            {
                raw = NormalizeBranchCustomAngleText(raw);
                tb.Text = raw;
            }
            else if (string.Equals(paramName, "Height", StringComparison.Ordinal))
            {
                raw = ClampDownpipeHeightText(raw);
                tb.Text = raw;
            }
            else if (string.Equals(paramName, "Gooseneck_Custom_Height", StringComparison.Ordinal))
            {
                raw = ClampGooseneckCustomHeightText(raw);
                tb.Text = raw;
            }
            else if (IsDownpipeLengthParam(paramName))
            {
                raw = NormalizeWholeNumberText(raw);
                tb.Text = raw;
            }
            else if (IsDownpipeAngleParam(paramName))
            {
                raw = NormalizeSignedOneDecimalText(raw);
                tb.Text = raw;
            }

            // Text that normalizes to empty, e.g. "abc" for a length, leaves the Revit value
            // unchanged but the box now shows empty.
            if (string.IsNullOrEmpty(raw))
                return;
            _handler.RequestedDownpipeParamRevitElementId = targetIds[0];
            _handler.RequestedDownpipeParamRevitElementIds = targetIds;
            _handler.RequestedDownpipeParamName = paramName;
            _handler.RequestedDownpipeParamValue = raw;
            _handler.RequestedAction = EditModeAction.SetDownpipeParam;
            EditModeManager.SelectedComponentId = selectedItem.Downpipe.ComponentId;
            _externalEvent.Raise();
        }

        // ── Seznam hran / runů ──────────

        private void RefreshEdgeList()
        {
            // Body holds all the work so it can be run directly on the UI thread or marshalled
            // there by Dispatcher.Invoke below.
            void Body()
            {
                // The flag stays set through the component list rebuild and is cleared just before
                // the component selection is restored.
                _isRefreshing = true;
                var sw = Stopwatch.StartNew();
                long perfLast = 0;
                // Logs time since the previous label plus the running total; labels reached at 5
                // ms and 12 ms print "+5 ms (total 5 ms)" and "+7 ms (total 12 ms)".
                void LogPerf(string label)
                {
                    try
                    {
                        long now = sw.ElapsedMilliseconds;
                        long delta = now - perfLast;
                        perfLast = now;
                        Debug.WriteLine($"[EditModePerf] {label}: +{delta} ms (total {now} ms)");
                    }
                    catch { }
                }

                // Captured before any list is rebound, since rebinding can change the current
                // selection.
                string? prevCid = GetSelectedComponentId();

                // Načti data
                var edges = GutterDataStore.GetEdges();
                var runs = GutterDataStore.GetRuns();
                var points = GutterDataStore.GetDrainPoints();
                LogPerf("load-datastore");

                // Pokud existují edges → přebuduj runy.
                if (edges.Count > 0)
                {
                    // Stored runs are passed as preferred input to the rebuild; with no edges the
                    // stored runs are kept unchanged.
                    var rebuilt = GutterRunBuilder.RebuildRuns(
                        edges,
                        preferredStoredRuns: runs,
                        preferredEdges: null);
                    GutterDataStore.SetEdges(edges);
                    GutterDataStore.SetRuns(rebuilt);
                    runs = rebuilt;
                }
                LogPerf("RebuildRuns");

                // Přepočti metriky runů.
                GutterRunMetrics.Recompute(runs, edges, points, null);
                // Order matters here: metrics, validation, components, then edge cut metrics,
                // which are refreshed from the components just rebuilt.
                LogPerf("GutterRunMetrics.Recompute");

                GutterEdgeValidator.RevalidateAll(edges, _uiApp?.ActiveUIDocument?.Document);
                LogPerf("GutterEdgeValidator.RevalidateAll");

                // Přepočti komponenty a metriky řezů hran.
                GutterComponentBuilder.Recompute(runs, edges, points);
                GutterRunMetrics.RefreshEdgeCutMetricsFromComponents(runs, edges);
                LogPerf("GutterComponentBuilder.Recompute");

                // Each drain point is counted on its parent edge; this scans all points once per
                // edge.
                _currentPoints = points;

                // Přiřaď edges ke runům + aktualizuj EdgeCount
                foreach (var edge in edges)
                {
                    edge.DrainPointCount = points.FindAll(
                        p => p.ParentEdgeId == edge.Id).Count;
                }

                for (int k = 0; k < runs.Count; k++)
                {
                    var run = runs[k];
                    // Counts and lengths are rolled up from edges to runs after the edge counts
                    // above are set.
                    var runEdges = edges.FindAll(e => e.ParentRunId == run.Id);
                    run.EdgeCount = runEdges.Count;
                    run.DrainPointCount = runEdges.Sum(e => e.DrainPointCount);
                    // Celková délka: offsetová délka hrany, jinak nominální.
                    run.TotalLengthFeet =
                        runEdges.Sum(e => e.OffsetLengthFeet > 1e-9
                            ? e.OffsetLengthFeet
                            : e.LengthFeet);
                    // Run labels are numbered by list position from 1, so they can change when
                    // runs are rebuilt or reordered.
                    run.DisplayLabel = Strings.GetFormat("RunList_Run_Format", k + 1);
                    run.TotalLengthLabel = FormatLengthMeters(run.TotalLengthFeet);
                    // Must follow TotalLengthLabel, which the summary label reads.
                    UpdateRunListSummaryLabel(run);
                    // Catchment overflow: některý svod runu odvodňuje delší úsek, než je rozteč svodů.
                    double runSpacingFeet = run.DrainSpacingFeet > 1e-9
                        ? run.DrainSpacingFeet
                        : GarvetiaConfig.DefaultDrainSpacingFeet;
                    var runEdgeIdSet = new HashSet<string>(runEdges.Select(e => e.Id));
                    run.HasCatchmentOverflow = points.Any(p =>
                        !string.IsNullOrEmpty(p.ParentEdgeId) &&
                        runEdgeIdSet.Contains(p.ParentEdgeId) &&
                        p.CatchmentLengthTotalFeet > runSpacingFeet);
                }

                // These fields feed RefreshEdgeListForRun and must be assigned before it is called
                // below.
                _currentRuns = runs;
                _currentEdges = edges;
                _edgeGeometryDriftById = BuildEdgeGeometryDriftMap(edges);
                ApplyRunGeometryDriftUiState(runs, edges, _edgeGeometryDriftById);
                LogPerf("EdgeGeometryDrift");

                RefreshRunBadges(runs);
                LogPerf("RefreshRunBadges");

                // Nastav RunsList
                lstRuns.ItemsSource = null;
                lstRuns.ItemsSource = runs;
                LogPerf("lstRuns.ItemsSource");

                // Obnov výběr runu po rebuildu.
                if (!string.IsNullOrEmpty(EditModeManager.SelectedEdgeId))
                {
                    var selEdge = edges.Find(e => e.Id == EditModeManager.SelectedEdgeId);
                    if (selEdge != null && !string.IsNullOrEmpty(selEdge.ParentRunId))
                        EditModeManager.SelectedRunId = selEdge.ParentRunId;
                }
                if (!string.IsNullOrEmpty(EditModeManager.SelectedRunId))
                {
                    // A run that no longer exists is deselected, which makes RefreshEdgeListForRun
                    // show an empty edge list.
                    var selRun = runs.Find(r => r.Id == EditModeManager.SelectedRunId);
                    if (selRun != null)
                        lstRuns.SelectedItem = selRun;
                    else
                        EditModeManager.SelectedRunId = null;
                }
                LogPerf("RestoreRunSelection");

                // Filtruj edges podle vybraného runu a přebuduj Edges list
                RefreshEdgeListForRun();
                LogPerf("RefreshEdgeListForRun");
                // The edge selection is reapplied by id because RefreshEdgeListForRun replaced the
                // list's items.
                if (!string.IsNullOrEmpty(EditModeManager.SelectedEdgeId) &&
                    lstEdges.ItemsSource is IEnumerable<GutterEdge> edgesForRun)
                {
                    var selEdgeMatch = edgesForRun.FirstOrDefault(e => e.Id == EditModeManager.SelectedEdgeId);
                    if (selEdgeMatch != null)
                        lstEdges.SelectedItem = selEdgeMatch;
                }
                RefreshDrainPointList();
                LogPerf("RefreshDrainPointList");

                // Komponentový seznam (flashing, metry, svody…)
                RefreshComponentList();
                _isRefreshing = false;
                LogPerf("RefreshComponentList");
                // The manager's stored component id, e.g. set by a downpipe parameter apply, wins
                // over the id captured at the start.
                string? restoreCid = EditModeManager.SelectedComponentId;
                if (string.IsNullOrEmpty(restoreCid))
                    restoreCid = prevCid;
                if (!string.IsNullOrEmpty(restoreCid))
                {
                    // The stored id is consumed here; it is left null when the component is not
                    // found in the new list.
                    EditModeManager.SelectedComponentId = null;
                    if (lstComponents.ItemsSource is List<ComponentListItem> items)
                    {
                        var found = items.Find(ci => ci.RepairComponentId == restoreCid);
                        if (found != null)
                        {
                            // The trace context marks this programmatic selection change for the
                            // duration of the assignment only.
                            _traceSelectionContext = "RefreshEdgeList:restore-lstComponents-selection";
                            lstComponents.SelectedItem = found;
                            lstComponents.ScrollIntoView(found);
                            _traceSelectionContext = "none";
                            if (found.IsDownpipe)
                                _activeDownpipeItem = found;
                        }
                    }
                }
                UpdateButtonStates();
                RefreshRunInfoPanel();
                RefreshEdgeInfoPanel();
                RefreshInfoPanel();
                // Obnov highlightLine, pokud je vybraná hrana (pokud je zapnuté zvýraznění)
                if (lstEdges.SelectedItem is GutterEdge selectedEdge && EditModeManager.ShowGeometry)
                {
                    var p1 = new XYZ(selectedEdge.StartX, selectedEdge.StartY, selectedEdge.StartZ);
                    var p2 = new XYZ(selectedEdge.EndX, selectedEdge.EndY, selectedEdge.EndZ);
                    DcRenderCoreServices.SetHighlightLine(Line.CreateBound(p1, p2));
                }
                else
                {
                    DcRenderCoreServices.ClearHighlightLine();
                }
                // Obnov data rendereru a aktivní pohled.
                EditModeManager.RefreshRendererData(true);
                _uiApp?.ActiveUIDocument?.RefreshActiveView();
            }

            // Callers on other threads are marshalled synchronously to the UI dispatcher because
            // Body touches WPF controls.
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.Invoke(Body);
                return;
            }
            Body();
        }

        // ── Filtr hran podle vybraného runu ──────────────────────
        private void RefreshEdgeListForRun()
        {
            List<GutterEdge> runEdges;
            GutterRun? selRun = null;

            if (string.IsNullOrEmpty(EditModeManager.SelectedRunId))
            {
                // Žádný run není vybrán — prázdný seznam hran.
                runEdges = new List<GutterEdge>();
            }
            else
            {
                // The run object is only needed for flashing summaries; edges are found by run id
                // in _currentEdges.
                selRun = _currentRuns?.FirstOrDefault(
                    r => r != null && r.Id == EditModeManager.SelectedRunId);

                // Edges are sorted by OrderInRun so the "#n" labels below follow the run's order.
                runEdges = _currentEdges
                    .FindAll(e => e.ParentRunId == EditModeManager.SelectedRunId)
                    .OrderBy(e => e.OrderInRun)
                    .ToList();
            }

            var flashingPiecesByEdgeId = BuildFlashingPiecesByEdgeId(selRun);

            for (int i = 0; i < runEdges.Count; i++)
            {
                var edge = runEdges[i];
                // Offset length is preferred when non-zero, matching the run totals computed in
                // RefreshEdgeList.
                string lengthLabel = FormatLengthMeters(
                    edge.OffsetLengthFeet > 1e-9 ? edge.OffsetLengthFeet : edge.LengthFeet);
                edge.DisplayLabel = string.Format(
                    CultureInfo.InvariantCulture,
                    "#{0} Edge  {1}",
                    i + 1,
                    lengthLabel);
                edge.LengthLabel = string.Empty;
                edge.SegmentSummaryLabel = Strings.GetFormat(
                    "EditMode_Edge_GutterSummary_Label_Format",
                    edge.FullSegmentsCount.ToString(CultureInfo.InvariantCulture),
                    edge.CutRemainderLengthMeters.ToString("F3", CultureInfo.InvariantCulture));
                edge.SegmentSummaryTooltip = Strings.GetFormat(
                    "EditMode_Edge_SegmentSummary_Tooltip_Format",
                    edge.FullSegmentsCount.ToString(CultureInfo.InvariantCulture),
                    edge.CutRemainderLengthMeters.ToString("F3", CultureInfo.InvariantCulture));
                // Flashing labels are cleared first so edges without pieces, or runs without
                // flashing, show nothing stale.
                edge.FlashingSummaryLabel = string.Empty;
                edge.FlashingSummaryTooltip = string.Empty;
                if (selRun != null &&
                    selRun.GenerateFlashing &&
                    edge.Id != null &&
                    flashingPiecesByEdgeId.TryGetValue(edge.Id, out var pieceList) &&
                    pieceList != null && pieceList.Count > 0)
                {
                    // Full and cut counts are measured against the stock piece length; the tooltip
                    // lists every piece length in metres to three decimals.
                    CountFullAndCutPieces(
                        pieceList,
                        FlashingStockPieceLengthMeters,
                        out int fullCount,
                        out int cutCount);
                    edge.FlashingSummaryLabel = Strings.GetFormat(
                        "EditMode_Edge_FlashingSummary_Label_Format",
                        fullCount.ToString(CultureInfo.InvariantCulture),
                        cutCount.ToString(CultureInfo.InvariantCulture));

                    string tooltipLengths = string.Join(", ", pieceList.Select(v => v.ToString("F3", CultureInfo.InvariantCulture) + " m"));
                    edge.FlashingSummaryTooltip = Strings.GetFormat(
                        "EditMode_Edge_FlashingSummary_Tooltip_Format",
                        fullCount.ToString(CultureInfo.InvariantCulture),
                        cutCount.ToString(CultureInfo.InvariantCulture),
                        tooltipLengths);
                }

                // Drift state comes from the map built in RefreshEdgeList.
                ApplyEdgeGeometryDriftUiState(edge, _edgeGeometryDriftById);
            }

            // Reset nejdřív na null — jinak WPF ponechá původní vizuální výběr,
            // i když SelectedItem je null, takže info panel zůstane aktivní.
            lstEdges.ItemsSource = null;
            lstEdges.ItemsSource = runEdges;
            // RefreshInfoPanel se volá v RefreshEdgeList.
        }

        // Rozpis kusů oplechování po hranách; vnitřní konce kusů se prodlužují o přesah 0,1 m.
        private static Dictionary<string, List<double>> BuildFlashingPiecesByEdgeId(GutterRun run)
        {
            // Returns an empty map when flashing is off or absent, which leaves all edge flashing
            // labels blank.
            var result = new Dictionary<string, List<double>>();
            if (run == null || !run.GenerateFlashing || run.FlashingSegments == null)
                return result;

            // Segments without an edge or with near-zero length are dropped, then sorted so
            // neighbouring pieces are adjacent by index.
            var pieces = run.FlashingSegments
                .Where(s => s != null && !string.IsNullOrEmpty(s.ParentEdgeId) && s.LengthFeet > 1e-9)
                .OrderBy(s => s.OrderInRun)
                .ToList();
            if (pieces.Count == 0)
                return result;

            for (int i = 0; i < pieces.Count; i++)
            {
                var piece = pieces[i];
                // Lengths are converted from Revit internal feet to metres, e.g. 6.5617 ft is
                // about 2 m.
                double pieceLengthMeters = System.Math.Max(0.0, UnitUtils.ConvertFromInternalUnits(piece.LengthFeet, UnitTypeId.Meters));
                // Pieces at or below the tolerance are skipped, but the index still counts them,
                // so their neighbours keep their extensions.
                if (pieceLengthMeters <= DownpipePieceTol)
                    continue;

                // U uzavřeného runu se prodlužují oba konce; krajní konce
                // otevřeného runu se neprodlužují.
                bool expandStart = run.IsClosed || i > 0;
                bool expandEnd = run.IsClosed || i < (pieces.Count - 1);
                double dispatchLengthMeters = pieceLengthMeters +
                                              (expandStart ? 0.1 : 0.0) +
                                              (expandEnd ? 0.1 : 0.0);

                // Pieces are grouped by their parent edge in run order.
                if (!result.TryGetValue(piece.ParentEdgeId, out var list))
                {
                    list = new List<double>();
                    result[piece.ParentEdgeId] = list;
                }

                // The extended length is passed to AppendFlashingPiecesFromCoverageLength, which
                // adds the resulting entries to that edge's list.
                AppendFlashingPiecesFromCoverageLength(list, dispatchLengthMeters);
            }

            return result;
        }

        private static void UpdateRunListSummaryLabel(GutterRun run)
        {
            if (run == null)
                return;

            // Blank values show as an em dash so the row layout stays filled.
            string gutter = string.IsNullOrWhiteSpace(run.GutterCrossSection) ? "—" : run.GutterCrossSection;
            string downpipe = string.IsNullOrWhiteSpace(run.DownpipeCrossSection) ? "—" : run.DownpipeCrossSection;
            string total = string.IsNullOrWhiteSpace(run.TotalLengthLabel) ? "—" : run.TotalLengthLabel;

            run.RunListProfileLabel = Strings.GetFormat("EditMode_RunRow_ProfileOnly_Format", gutter, downpipe);
            run.RunListLengthSummaryLabel = Strings.GetFormat(
                "EditMode_RunRow_TotalLengthOnly_Format",
                Strings.Get("EditMode_RunInfo_TotalLength"),
                total);
            run.RunListSummaryLabel = Strings.GetFormat(
                "EditMode_RunRow_ProfileLength_Format",
                gutter,
                downpipe,
                Strings.Get("EditMode_RunInfo_TotalLength"),
                total);
        }

        private Dictionary<string, GutterEdgeChangeTracker.EdgeChangeKind> BuildEdgeGeometryDriftMap(
            IEnumerable<GutterEdge>? edges)
        {
            var map = new Dictionary<string, GutterEdgeChangeTracker.EdgeChangeKind>();
            // Without an active document, or with no edges, no drift is reported.
            var doc = _uiApp?.ActiveUIDocument?.Document;
            if (doc == null || edges == null)
                return map;

            try
            {
                var changes = GutterEdgeChangeTracker.DetectChanges(doc, edges);
                foreach (var c in changes)
                {
                    string? edgeId = c?.StoredEdge?.Id;
                    if (string.IsNullOrEmpty(edgeId))
                        continue;
                    // A later change for the same edge id overwrites an earlier one.
                    map[edgeId] = c!.Kind;
                }
            }
            catch
            {
                // Best-effort drift indicator in Edit Mode list.
            }

            return map;
        }

        private static void ApplyRunGeometryDriftUiState(
            IEnumerable<GutterRun> runs,
            IEnumerable<GutterEdge> edges,
            IReadOnlyDictionary<string, GutterEdgeChangeTracker.EdgeChangeKind> driftByEdgeId)
        {
            if (runs == null || edges == null)
                return;

            // Edges are grouped by run id once so each run looks up its own edges directly.
            var edgesByRun = edges
                .Where(e => e != null && !string.IsNullOrEmpty(e.ParentRunId))
                .GroupBy(e => e.ParentRunId!)
                .ToDictionary(g => g.Key, g => g.ToList());

            foreach (var run in runs)
            {
                // Every run is reset first so runs without edges or drift show the in-sync state.
                run.HasGeometryDrift = false;
                run.GeometryDriftEdgeCount = 0;
                run.CanRepairGeometryDrift = false;
                run.HasDeletedSourceGeometry = false;
                run.GeometryDriftTooltip = Strings.Get("Drift_Run_InSync");
                run.GeometryDriftRepairButtonVisibility = Visibility.Collapsed;

                if (run == null || string.IsNullOrEmpty(run.Id) ||
                    !edgesByRun.TryGetValue(run.Id, out var runEdges) ||
                    runEdges.Count == 0)
                {
                    continue;
                }

                int geometryDriftCount = 0;
                int topologyIssueCount = 0;
                int topologyGeometryIssueCount = 0;
                bool hasSourceMissing = false;
                int missingCount = 0;

                foreach (var edge in runEdges)
                {
                    if (edge == null || string.IsNullOrEmpty(edge.Id))
                        continue;

                    if (driftByEdgeId != null &&
                        driftByEdgeId.TryGetValue(edge.Id, out var changeKind))
                    {
                        // Missing edges skip the horizontal check below, since there is no edge
                        // geometry to judge.
                        if (changeKind == GutterEdgeChangeTracker.EdgeChangeKind.EdgeMissing ||
                            changeKind == GutterEdgeChangeTracker.EdgeChangeKind.RoofMissing)
                        {
                            // Obojí se počítá jako chybějící hrana; druhý druh navíc
                            // označí run jako run se smazanou zdrojovou geometrií.
                            geometryDriftCount++;
                            topologyGeometryIssueCount++;
                            missingCount++;
                            if (changeKind == GutterEdgeChangeTracker.EdgeChangeKind.RoofMissing)
                                hasSourceMissing = true;
                            continue;
                        }

                        // A changed edge counts as drift and still goes through the horizontal
                        // check, so one edge can add to both counts.
                        if (changeKind == GutterEdgeChangeTracker.EdgeChangeKind.GeometryChanged)
                        {
                            geometryDriftCount++;
                            topologyGeometryIssueCount++;
                        }
                    }

                    var topologyStatus = GutterEdgeValidator.CheckHorizontal(edge);
                    if (topologyStatus != GutterEdgeInvalidReason.None)
                        topologyIssueCount++;
                }

                // Losing every edge of a run is treated as deleted source geometry even without a
                // missing roof.
                bool allEdgesMissing = missingCount == runEdges.Count;
                if (allEdgesMissing)
                    hasSourceMissing = true;

                // Example: one changed edge and one non-horizontal edge give drift 1, topology 1,
                // GeometryDriftEdgeCount 2, repair allowed and a visible repair button.
                int repairableTopologyCount = topologyGeometryIssueCount + topologyIssueCount;
                if (geometryDriftCount > 0 || topologyIssueCount > 0)
                {
                    run.HasGeometryDrift = true;
                    run.GeometryDriftEdgeCount = geometryDriftCount + topologyIssueCount;
                    run.HasDeletedSourceGeometry = hasSourceMissing;
                    // Opravu nabídni, jen pokud je co opravit a nechybí všechny hrany runu.
                    run.CanRepairGeometryDrift = repairableTopologyCount > 0 && !allEdgesMissing;

                    // Example: all three edges missing give repairable 3 but allEdgesMissing, so
                    // repair is off, the source-deleted tooltip is shown and the button is hidden.
                    bool hasOnlyMissing = hasSourceMissing && !run.CanRepairGeometryDrift;

                    if (hasOnlyMissing)
                    {
                        run.GeometryDriftTooltip = Strings.Get("Info_SourceGeometryDeleted");
                    }
                    else
                    {
                        run.GeometryDriftTooltip = repairableTopologyCount > 0
                            ? Strings.GetFormat("Drift_Run_Repairable_Format", geometryDriftCount, topologyIssueCount)
                            : Strings.GetFormat("Drift_Run_MissingTopology_Format", geometryDriftCount);
                    }

                    run.GeometryDriftRepairButtonVisibility = hasOnlyMissing
                        ? Visibility.Collapsed
                        : Visibility.Visible;
                }
            }
        }
    }
}
