/*
 * Computes and shows material take-off for the selected gutter run in the edit-mode window.
 * Flashing pieces are built from the run's segments, classed as full or cut stock, and packed onto
 * stock lengths for labels and tooltips. Downpipe pieces are read from lengths already stored on
 * the run and summarised against a 3.0 m stock length. RefreshRunFlashingPieceMetrics must run
 * before the flashing label and tooltip, because they read the list and counts it writes onto the
 * run. The control handlers write one run setting, persist every run through GutterDataStore, and
 * refresh dependent views while _isRefreshing silences re-entrant events; they then raise the
 * external event for either a repair build or a settings save.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using CalleBex.Localization;

using Autodesk.Revit.DB;

namespace CalleBex
{
    public partial class UI_EditMode
    {
        /// <summary>
        /// Rebuilds the run's flashing piece list from scratch. Each usable segment, taken in
        /// OrderInRun order, needs coverage equal to its own length plus 0.1 m for each end that
        /// joins another segment, and that coverage is split into stock pieces. For an open run of
        /// three segments, the first and last gain 0.1 m and the middle one gains 0.2 m. In a
        /// closed run all three gain 0.2 m, and a single open segment gains nothing.
        /// </summary>
        private void RefreshRunFlashingPieceMetrics(GutterRun run)
        {
            // Resetting before the guards means a run with flashing disabled ends with an empty
            // list and zero counts rather than stale values.
            ResetRunFlashingPieceMetrics(run);
            if (run == null || !run.GenerateFlashing)
                return;

            // Null segments and non-positive lengths are dropped. Sorting by OrderInRun makes i
            // the segment's position, and that position decides hasStart and hasEnd below.
            var segments = (run.FlashingSegments ?? new List<FlashingSegment>())
                .Where(s => s != null && s.LengthFeet > 1e-9)
                .OrderBy(s => s.OrderInRun)
                .ToList();
            if (segments.Count == 0)
                return;

            for (int i = 0; i < segments.Count; i++)
            {
                var seg = segments[i];
                // LengthFeet is in Revit internal units (feet) and is converted to meters.
                // Segments at or below DownpipePieceTol are skipped but keep their index, so a
                // neighbour of a skipped segment still receives overlap on that side.
                double segmentLengthMeters = Math.Max(0.0, UnitUtils.ConvertFromInternalUnits(seg.LengthFeet, UnitTypeId.Meters));
                if (segmentLengthMeters <= DownpipePieceTol)
                    continue;

                // Closed runs are continuous around the perimeter, including final-to-first segment.
                bool hasStart = run.IsClosed || i > 0;
                bool hasEnd = run.IsClosed || i < (segments.Count - 1);
                // Each 0.1 term is the overlap allowance at one joint; for example, a 4.0 m middle
                // segment of an open run needs 4.2 m of coverage.
                double requiredCoverageMeters = segmentLengthMeters + (hasStart ? 0.1 : 0.0) + (hasEnd ? 0.1 : 0.0);
                AppendFlashingPiecesFromCoverageLength(run.FlashingPieceLengthsMeters, requiredCoverageMeters);
            }

            // Classification runs once over the whole run's list after every segment has appended
            // its pieces. The stock count is full plus cut, i.e. one per listed piece above
            // tolerance, not a packed bar count.
            CountFullAndCutPieces(
                run.FlashingPieceLengthsMeters,
                FlashingStockPieceLengthMeters,
                out int flashingFullPieces,
                out int flashingCutPieces);
            run.FlashingFullPiecesCount = flashingFullPieces;
            run.FlashingCutPiecesCount = flashingCutPieces;
            run.FlashingStockPiecesCount = flashingFullPieces + flashingCutPieces;
        }

        /// <summary>
        /// Guarantees a non-null, empty list so the appender can add to it directly; an existing
        /// list is cleared in place rather than replaced.
        /// </summary>
        private static void ResetRunFlashingPieceMetrics(GutterRun run)
        {
            if (run == null)
                return;
            if (run.FlashingPieceLengthsMeters == null)
                run.FlashingPieceLengthsMeters = new List<double>();
            else
                run.FlashingPieceLengthsMeters.Clear();

            run.FlashingFullPiecesCount = 0;
            run.FlashingCutPiecesCount = 0;
            run.FlashingStockPiecesCount = 0;
        }

        /// <summary>
        /// Splits one required coverage into stock pieces: every piece except the last is a whole
        /// stock length, and the last one carries the residual. Worked example with a stock length
        /// of 2.5 and an effective coverage of 2.4, for a required 5.0: the budget goes 2.5, 4.9,
        /// 7.3 and stops at stockCount 3. The exposed coverage is 5.0 + 0.2 = 5.2, so the list
        /// gains 2.5, 2.5 and then 5.2 − 5.0 = 0.2.
        /// </summary>
        private static void AppendFlashingPiecesFromCoverageLength(List<double> pieces, double requiredCoverageMeters)
        {
            if (pieces == null || requiredCoverageMeters <= DownpipePieceTol)
                return;

            // Greedy stock cuts: first stock piece 2.500 m, then 2.400 m (2.500 - 0.1 overlap),
            // add stock pieces while required coverage still exceeds this budget.
            int stockCount = 1;
            double budget = FlashingStockPieceLengthMeters;
            // The tolerance keeps a coverage that exceeds the budget only by float noise at the
            // current stock count.
            while (budget + DownpipePieceTol < requiredCoverageMeters)
            {
                stockCount++;
                budget = FlashingStockPieceLengthMeters + ((stockCount - 1) * FlashingEffectiveCoverageMeters);
            }

            // Overlap policy for this pipeline: cut pieces are exposed as full coverage
            // (includes start/end overlap contribution), and stock count grows by overlap model.
            double exposedCoverage = requiredCoverageMeters + ((stockCount - 1) * 0.1);
            for (int i = 0; i < stockCount - 1; i++)
            {
                pieces.Add(FlashingStockPieceLengthMeters);
            }

            // Final stock piece gets the residual coverage so total used stock matches total required coverage.
            double lastPiece = exposedCoverage - ((stockCount - 1) * FlashingStockPieceLengthMeters);
            // A residual below tolerance becomes a whole stock piece instead of a sliver, and a
            // residual above the stock length is capped at it.
            if (lastPiece < DownpipePieceTol)
                lastPiece = FlashingStockPieceLengthMeters;
            if (lastPiece > FlashingStockPieceLengthMeters)
                lastPiece = FlashingStockPieceLengthMeters;
            pieces.Add(lastPiece);
        }

        /// <summary>
        /// A piece within DownpipeFullSegmentToleranceMeters of the stock length counts as full;
        /// any other piece above DownpipePieceTol counts as cut; pieces at or below that tolerance
        /// are ignored. The outs are zeroed first, so a null list yields zero counts. With stock
        /// 3.0, pieces 3.0, 1.2 and 0.0 give one full and one cut.
        /// </summary>
        private static void CountFullAndCutPieces(
            List<double> pieceLengthsMeters,
            double stockPieceLengthMeters,
            out int fullCount,
            out int cutCount)
        {
            fullCount = 0;
            cutCount = 0;
            if (pieceLengthsMeters == null)
                return;

            foreach (double pieceMeters in pieceLengthsMeters)
            {
                if (pieceMeters <= DownpipePieceTol)
                    continue;

                if (Math.Abs(pieceMeters - stockPieceLengthMeters) <= DownpipeFullSegmentToleranceMeters)
                    fullCount++;
                else
                    cutCount++;
            }
        }

        /// <summary>
        /// Stored downpipe lengths are shown only once IsDownpipeMetricsReady is set; otherwise a
        /// localized build-required text is returned. The total sums every stored value, including
        /// any at or below tolerance that the counts skip.
        /// </summary>
        private string BuildRunDownpipeSummaryLabel(GutterRun run)
        {
            if (run == null)
                return "—";
            if (!run.IsDownpipeMetricsReady)
                return Localization.Strings.Get("EditMode_RunInfo_DownpipeSummary_BuildRequired_Short");

            double total = (run.DownpipePieceLengthsMeters ?? new List<double>()).Sum();
            CountFullAndCutDownpipePieces(run.DownpipePieceLengthsMeters, out int countFull, out int countCut);
            // Stock segments use the same 3.0 m length that classifies pieces as full or cut.
            int stockSegments = ComputeStockSegmentsForCutPieces(run.DownpipePieceLengthsMeters, 3.0);

            return Localization.Strings.GetFormat(
                "EditMode_RunInfo_DownpipeSummary_Label_Format",
                countFull.ToString(CultureInfo.InvariantCulture),
                countCut.ToString(CultureInfo.InvariantCulture),
                stockSegments.ToString(CultureInfo.InvariantCulture),
                total.ToString("F3", CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// Downpipe pieces are always classified against a fixed 3.0 m stock length.
        /// </summary>
        private static void CountFullAndCutDownpipePieces(List<double> pieceLengthsMeters, out int fullCount, out int cutCount)
        {
            CountFullAndCutPieces(pieceLengthsMeters, 3.0, out fullCount, out cutCount);
        }

        /// <summary>
        /// The tooltip has a header with counts, the list of pieces above tolerance, and one line
        /// per 3.0 m bar from PackPiecesIntoStockSegments showing which pieces share it. Unlike the
        /// label, its counts and total come from the filtered list. Its stock figure is the stored
        /// run.DownpipePieceStockSegmentsCount rather than a value computed here.
        /// </summary>
        private string BuildRunDownpipeSummaryTooltip(GutterRun run)
        {
            if (run == null)
                return string.Empty;
            if (!run.IsDownpipeMetricsReady)
                return Localization.Strings.Get("EditMode_RunInfo_DownpipeSummary_BuildRequired_Tooltip");

            var downpipeCutPieces = (run.DownpipePieceLengthsMeters ?? new List<double>())
                .Where(v => v > DownpipePieceTol)
                .ToList();

            string pieceList = downpipeCutPieces.Count == 0
                ? Localization.Strings.Get("EditMode_RunInfo_SegmentSummary_NoCutPieces")
                : string.Join(", ", downpipeCutPieces.Select(v => v.ToString("F3", CultureInfo.InvariantCulture) + " m"));
            double total = downpipeCutPieces.Sum();

            var sb = new System.Text.StringBuilder();
            sb.AppendLine(Localization.Strings.Get("EditMode_RunInfo_DownpipePieces_Title"));
            CountFullAndCutDownpipePieces(downpipeCutPieces, out int tooltipFullCount, out int tooltipCutCount);
            sb.AppendLine(Localization.Strings.GetFormat(
                "EditMode_RunInfo_DownpipeSummary_Tooltip_Header_Format",
                tooltipFullCount.ToString(CultureInfo.InvariantCulture),
                tooltipCutCount.ToString(CultureInfo.InvariantCulture),
                run.DownpipePieceStockSegmentsCount.ToString(CultureInfo.InvariantCulture),
                total.ToString("F3", CultureInfo.InvariantCulture)));
            sb.AppendLine(Localization.Strings.GetFormat(
                "EditMode_RunInfo_DownpipeSummary_Tooltip_List_Format",
                pieceList));

            var stockSegments = PackPiecesIntoStockSegments(downpipeCutPieces, 3.0);
            if (stockSegments.Count == 0)
            {
                sb.Append(Localization.Strings.Get("EditMode_RunInfo_SegmentSummary_Tooltip_NoStockDetail"));
                // TrimEnd drops the newline left by the last AppendLine, so the tooltip does not
                // end with a blank line.
                return sb.ToString().TrimEnd();
            }

            // Bars are numbered from 1. Each line joins the bar's pieces with " + " and shows
            // their sum, e.g. "2.000 + 1.000" with a sum of 3.000.
            for (int i = 0; i < stockSegments.Count; i++)
            {
                var stockPieces = stockSegments[i];
                double sum = stockPieces.Sum();
                string parts = string.Join(" + ", stockPieces.Select(v => v.ToString("F3", CultureInfo.InvariantCulture)));
                sb.AppendLine(Localization.Strings.GetFormat(
                    "EditMode_RunInfo_SegmentSummary_Tooltip_StockLine_Format",
                    (i + 1).ToString(CultureInfo.InvariantCulture),
                    parts,
                    sum.ToString("F3", CultureInfo.InvariantCulture)));
            }

            return sb.ToString().TrimEnd();
        }

        /// <summary>
        /// Full and cut counts are those stored by RefreshRunFlashingPieceMetrics, so the label
        /// reflects the run as of that method's last call.
        /// </summary>
        private string BuildRunFlashingSummaryLabel(GutterRun run)
        {
            if (run == null)
                return "—";
            if (!run.GenerateFlashing)
                return Localization.Strings.Get("EditMode_RunInfo_FlashingSummary_Disabled");

            double total = (run.FlashingPieceLengthsMeters ?? new List<double>()).Sum();
            int stockSegments = ComputeStockSegmentsForCutPieces(
                run.FlashingPieceLengthsMeters,
                FlashingStockPieceLengthMeters);

            return Localization.Strings.GetFormat(
                "EditMode_RunInfo_FlashingSummary_Label_Format",
                run.FlashingFullPiecesCount.ToString(CultureInfo.InvariantCulture),
                run.FlashingCutPiecesCount.ToString(CultureInfo.InvariantCulture),
                stockSegments.ToString(CultureInfo.InvariantCulture),
                total.ToString("F3", CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// Same layout as the downpipe tooltip, but against the flashing stock length. The format
        /// also receives that stock length and the two 0.1 m overlap values used when deriving
        /// pieces.
        /// </summary>
        private string BuildRunFlashingSummaryTooltip(GutterRun run)
        {
            if (run == null)
                return string.Empty;
            if (!run.GenerateFlashing)
                return Localization.Strings.Get("EditMode_RunInfo_FlashingSummary_Disabled");

            var cutFlashingPieces = (run.FlashingPieceLengthsMeters ?? new List<double>())
                .Where(v => v > DownpipePieceTol)
                .ToList();

            string pieceList = cutFlashingPieces.Count == 0
                ? Localization.Strings.Get("EditMode_RunInfo_SegmentSummary_NoCutPieces")
                : string.Join(", ", cutFlashingPieces.Select(v => v.ToString("F3", CultureInfo.InvariantCulture) + " m"));
            double total = cutFlashingPieces.Sum();
            // The stock count here is computed from the filtered list, while the full and cut
            // counts are the values stored on the run.
            int packedStockSegments = ComputeStockSegmentsForPieces(
                cutFlashingPieces,
                FlashingStockPieceLengthMeters);

            var sb = new System.Text.StringBuilder();
            sb.AppendLine(Localization.Strings.Get("EditMode_RunInfo_FlashingPieces_Title"));
            sb.AppendLine(Localization.Strings.GetFormat(
                "EditMode_RunInfo_FlashingSummary_Tooltip_Format",
                run.FlashingFullPiecesCount.ToString(CultureInfo.InvariantCulture),
                run.FlashingCutPiecesCount.ToString(CultureInfo.InvariantCulture),
                packedStockSegments.ToString(CultureInfo.InvariantCulture),
                total.ToString("F3", CultureInfo.InvariantCulture),
                pieceList,
                FlashingStockPieceLengthMeters.ToString("F3", CultureInfo.InvariantCulture),
                0.1.ToString("F3", CultureInfo.InvariantCulture),
                0.1.ToString("F3", CultureInfo.InvariantCulture)));

            var stockSegments = PackPiecesIntoStockSegments(cutFlashingPieces, FlashingStockPieceLengthMeters);
            if (stockSegments.Count == 0)
            {
                sb.Append(Localization.Strings.Get("EditMode_RunInfo_SegmentSummary_Tooltip_NoStockDetail"));
                return sb.ToString().TrimEnd();
            }

            for (int i = 0; i < stockSegments.Count; i++)
            {
                var stockPieces = stockSegments[i];
                double sum = stockPieces.Sum();
                string parts = string.Join(" + ", stockPieces.Select(v => v.ToString("F3", CultureInfo.InvariantCulture)));
                sb.AppendLine(Localization.Strings.GetFormat(
                    "EditMode_RunInfo_SegmentSummary_Tooltip_StockLine_Format",
                    (i + 1).ToString(CultureInfo.InvariantCulture),
                    parts,
                    sum.ToString("F3", CultureInfo.InvariantCulture)));
            }

            return sb.ToString().TrimEnd();
        }

        /// <summary>
        /// Wraps the general packer with a 4.0 m stock length.
        /// </summary>
        private static List<List<double>> PackCutPiecesIntoStockSegments(List<double> cutPieceLengthsMeters)
        {
            return PackPiecesIntoStockSegments(cutPieceLengthsMeters, 4.0);
        }

        /// <summary>
        /// First-fit decreasing packing: pieces above tolerance are sorted longest first, and each
        /// goes into the first open bar with room for it, otherwise it opens a new bar. segments[i]
        /// and remaining[i] describe the same bar, so both lists grow together. With stock 3.0,
        /// pieces 0.8, 2.0, 1.0, 1.5 pack as [2.0, 1.0] and [1.5, 0.8]. A stock length at or below
        /// tolerance returns an empty list.
        /// </summary>
        private static List<List<double>> PackPiecesIntoStockSegments(
            List<double> pieceLengthsMeters,
            double stockLengthMeters)
        {
            if (stockLengthMeters <= DownpipePieceTol)
                return new List<List<double>>();

            var segments = new List<List<double>>();
            var remaining = new List<double>();

            var sorted = (pieceLengthsMeters ?? new List<double>())
                .Where(v => v > DownpipePieceTol)
                .OrderByDescending(v => v)
                .ToList();

            foreach (double piece in sorted)
            {
                // A piece longer than the stock is recorded as one full bar's worth, so the packed
                // total can be less than the input total.
                double p = Math.Min(piece, stockLengthMeters);
                bool placed = false;
                for (int i = 0; i < remaining.Count; i++)
                {
                    // The tolerance lets a piece fill a bar exactly despite float error, so a
                    // remaining length can end slightly below zero.
                    if (remaining[i] + DownpipePieceTol >= p)
                    {
                        remaining[i] -= p;
                        segments[i].Add(p);
                        placed = true;
                        break;
                    }
                }

                if (!placed)
                {
                    remaining.Add(stockLengthMeters - p);
                    segments.Add(new List<double> { p });
                }
            }

            return segments;
        }

        /// <summary>
        /// For selector indices 0 to 9, the localized string "EditMode_Material_&lt;idx&gt;" is
        /// tried; a blank result or the key itself counts as missing. Otherwise the name of the
        /// first library option whose mark matches (ignoring case) is used, then the mark itself,
        /// then an empty string.
        /// </summary>
        private static string MaterialDisplayNameForMark(string mark)
        {
            int idx = RunMaterialLibrary.MaterialSelectorIndex(mark);
            if (idx >= 0 && idx <= 9)
            {
                string key = "EditMode_Material_" + idx.ToString(CultureInfo.InvariantCulture);
                string localized = Localization.Strings.Get(key);
                if (!string.IsNullOrWhiteSpace(localized) && !string.Equals(localized, key, StringComparison.Ordinal))
                {
                    // Strip MK + marka duplication from keys like "MK01 - G100".
                    int sep = localized.IndexOf(" - ", StringComparison.Ordinal);
                    // With no separator, or nothing after it, the whole localized string is
                    // returned.
                    if (sep < 0 || sep + 3 >= localized.Length)
                        return localized;
                    return localized.Substring(sep + 3);
                }
            }

            var fallback = RunMaterialLibrary.Options.FirstOrDefault(o =>
                string.Equals(o.Mark, mark, StringComparison.OrdinalIgnoreCase))?.Name;
            return fallback ?? mark ?? string.Empty;
        }

        /// <summary>
        /// Picks the icon by selector index, falling back to index 0 when out of range, so index 7
        /// maps to GMA07.png. Any exception while building the bitmap returns null, so callers must
        /// accept a missing icon.
        /// </summary>
        private static System.Windows.Media.ImageSource MaterialIconForMark(string mark)
        {
            int idx = RunMaterialLibrary.MaterialSelectorIndex(mark);
            if (idx < 0 || idx > 9)
                idx = 0;
            string iconName = $"GMA{idx:00}.png";
            string uri = $"pack://application:,,,/Garvetia;component/Resources/MaterialIcons/{iconName}";
            try
            {
                return new System.Windows.Media.Imaging.BitmapImage(new Uri(uri, UriKind.Absolute));
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Selects the first item whose Content string equals the value, ignoring case; if none
        /// matches, the first item is selected and an empty combo is left alone. foreach casts each
        /// item to ComboBoxItem, so combos holding other item types throw InvalidCastException.
        /// </summary>
        private static void SetComboByContent(ComboBox combo, string value)
        {
            foreach (ComboBoxItem item in combo.Items)
            {
                if (string.Equals(item.Content as string, value, StringComparison.OrdinalIgnoreCase))
                {
                    combo.SelectedItem = item;
                    return;
                }
            }
            if (combo.Items.Count > 0)
                combo.SelectedIndex = 0;
        }

        /// <summary>
        /// Same lookup by Tag instead of Content; FilterMaterialCombo uses it with material marks
        /// stored in the Tag.
        /// </summary>
        private static void SetComboByTag(ComboBox combo, string value)
        {
            foreach (ComboBoxItem item in combo.Items)
            {
                if (string.Equals(item.Tag as string, value, StringComparison.OrdinalIgnoreCase))
                {
                    combo.SelectedItem = item;
                    return;
                }
            }
            if (combo.Items.Count > 0)
                combo.SelectedIndex = 0;
        }

        /// <summary>
        /// Stores the chosen cross-section text, enforces the matching downpipe, and refilters
        /// allowed materials before persisting and notifying Revit.
        /// </summary>
        private void CmbGutterCrossSection_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Ignores changes made while the window is populating its own controls, and changes
            // with no selected run.
            if (_isRefreshing) return;
            if (string.IsNullOrEmpty(EditModeManager.SelectedRunId)) return;
            var run = _currentRuns.Find(r => r.Id == EditModeManager.SelectedRunId);
            if (run == null) return;

            string selected = (cmbGutterCrossSection.SelectedItem as ComboBoxItem)?.Content as string;
            if (string.IsNullOrEmpty(selected))
                return;

            run.GutterCrossSection = selected;
            // Downpipe enforcement comes before the summary label and before SetRuns, so both see
            // the adjusted downpipe.
            EnforceRunDownpipeByGutter(run);
            UpdateRunListSummaryLabel(run);
            // The previous flag is restored rather than forced to false. During this block,
            // selection changes caused by the combo filter and list rebuild are ignored by every
            // handler that checks the flag.
            bool refreshing = _isRefreshing;
            _isRefreshing = true;
            // FilterMaterialCombo may replace run.MaterialMark with a fallback, so it runs before
            // SetRuns for the fallback to be persisted.
            FilterMaterialCombo(run);
            GutterDataStore.SetRuns(_currentRuns);
            RefreshComponentList();
            _isRefreshing = refreshing;
            RefreshRunBadges(_currentRuns);
            (lstRuns)?.Items.Refresh();
            UpdateFlashingSelectedProductInfo(run);
            RefreshRunInfoPanel();
            UpdateButtonStates();
            // RequestedAction is set before Raise so the handler reads the intended action when
            // Revit runs it in API context. With AutoRepairRunOnDrift on, the run is rebuilt;
            // otherwise only settings are saved.
            if (EditModeManager.AutoRepairRunOnDrift) _handler.RequestedAction = EditModeAction.BuildRepairRun;
            else _handler.RequestedAction = EditModeAction.SaveSettings;
            _externalEvent.Raise();
        }

        /// <summary>
        /// Toggling equal end distances also re-clamps BracketEndDistanceMm through
        /// ClampBracketEndDistanceMm, and refreshes the edge list as well as the component list.
        /// </summary>
        private void ChkSetEqualEndDistanceForBrackets_Changed(object sender, RoutedEventArgs e)
        {
            if (_isRefreshing) return;
            if (string.IsNullOrEmpty(EditModeManager.SelectedRunId)) return;
            var run = _currentRuns.Find(r => r.Id == EditModeManager.SelectedRunId);
            if (run == null) return;

            run.SetEqualEndDistanceForBrackets = chkSetEqualEndDistanceForBrackets.IsChecked == true;
            run.BracketEndDistanceMm = ClampBracketEndDistanceMm(run.BracketEndDistanceMm);
            GutterDataStore.SetRuns(_currentRuns);

            bool refreshing = _isRefreshing;
            _isRefreshing = true;
            RefreshEdgeListForRun();
            RefreshComponentList();
            _isRefreshing = refreshing;
            RefreshRunBadges(_currentRuns);
            (lstRuns)?.Items.Refresh();
            RefreshRunInfoPanel();
            UpdateButtonStates();
            if (EditModeManager.AutoRepairRunOnDrift) _handler.RequestedAction = EditModeAction.BuildRepairRun;
            else _handler.RequestedAction = EditModeAction.SaveSettings;
            _externalEvent.Raise();
        }

        /// <summary>
        /// The material combo is enabled only while material is applied, keeping mark selection
        /// tied to the checkbox.
        /// </summary>
        private void ChkApplyMaterial_Changed(object sender, RoutedEventArgs e)
        {
            if (_isRefreshing) return;
            if (string.IsNullOrEmpty(EditModeManager.SelectedRunId)) return;
            var run = _currentRuns.Find(r => r.Id == EditModeManager.SelectedRunId);
            if (run == null) return;

            bool apply = chkApplyMaterial.IsChecked == true;
            run.ApplyMaterial = apply;
            cmbRunMaterial.IsEnabled = apply;
            GutterDataStore.SetRuns(_currentRuns);

            bool refreshing = _isRefreshing;
            _isRefreshing = true;
            RefreshEdgeListForRun();
            RefreshComponentList();
            _isRefreshing = refreshing;
            RefreshRunBadges(_currentRuns);
            (lstRuns)?.Items.Refresh();
            RefreshRunInfoPanel();
            UpdateButtonStates();
            if (EditModeManager.AutoRepairRunOnDrift) _handler.RequestedAction = EditModeAction.BuildRepairRun;
            else _handler.RequestedAction = EditModeAction.SaveSettings;
            _externalEvent.Raise();
        }

        /// <summary>
        /// Bracket visibility affects edges and the info panel, so both refresh along with the
        /// component list.
        /// </summary>
        private void ChkShowBrackets_Changed(object sender, RoutedEventArgs e)
        {
            if (_isRefreshing) return;
            if (string.IsNullOrEmpty(EditModeManager.SelectedRunId)) return;
            var run = _currentRuns.Find(r => r.Id == EditModeManager.SelectedRunId);
            if (run == null) return;

            run.ShowBrackets = chkShowBrackets.IsChecked == true;
            GutterDataStore.SetRuns(_currentRuns);
            bool refreshing = _isRefreshing;
            _isRefreshing = true;
            RefreshEdgeListForRun();
            RefreshComponentList();
            _isRefreshing = refreshing;
            RefreshRunBadges(_currentRuns);
            (lstRuns)?.Items.Refresh();
            RefreshRunInfoPanel();
            UpdateButtonStates();
            if (EditModeManager.AutoRepairRunOnDrift) _handler.RequestedAction = EditModeAction.BuildRepairRun;
            else _handler.RequestedAction = EditModeAction.SaveSettings;
            _externalEvent.Raise();
        }

        /// <summary>
        /// Support rods, spacers and ladder support refresh only the component list, badges, run
        /// list and buttons, not the edge list or info panel.
        /// </summary>
        private void ChkShowSupportRods_Changed(object sender, RoutedEventArgs e)
        {
            if (_isRefreshing) return;
            if (string.IsNullOrEmpty(EditModeManager.SelectedRunId)) return;
            var run = _currentRuns.Find(r => r.Id == EditModeManager.SelectedRunId);
            if (run == null) return;

            run.ShowSupportRods = chkShowSupportRods.IsChecked == true;
            GutterDataStore.SetRuns(_currentRuns);
            bool refreshing = _isRefreshing;
            _isRefreshing = true;
            RefreshComponentList();
            _isRefreshing = refreshing;
            RefreshRunBadges(_currentRuns);
            (lstRuns)?.Items.Refresh();
            UpdateButtonStates();
            if (EditModeManager.AutoRepairRunOnDrift) _handler.RequestedAction = EditModeAction.BuildRepairRun;
            else _handler.RequestedAction = EditModeAction.SaveSettings;
            _externalEvent.Raise();
        }

        /// <summary>
        /// Same persist, refresh and notify sequence as the other component-only toggles.
        /// </summary>
        private void ChkShowGutterBracketSpacer_Changed(object sender, RoutedEventArgs e)
        {
            if (_isRefreshing) return;
            if (string.IsNullOrEmpty(EditModeManager.SelectedRunId)) return;
            var run = _currentRuns.Find(r => r.Id == EditModeManager.SelectedRunId);
            if (run == null) return;

            run.ShowGutterBracketSpacer = chkShowGutterBracketSpacer.IsChecked == true;
            GutterDataStore.SetRuns(_currentRuns);
            bool refreshing = _isRefreshing;
            _isRefreshing = true;
            RefreshComponentList();
            _isRefreshing = refreshing;
            RefreshRunBadges(_currentRuns);
            (lstRuns)?.Items.Refresh();
            UpdateButtonStates();
            if (EditModeManager.AutoRepairRunOnDrift) _handler.RequestedAction = EditModeAction.BuildRepairRun;
            else _handler.RequestedAction = EditModeAction.SaveSettings;
            _externalEvent.Raise();
        }

        /// <summary>
        /// Same persist, refresh and notify sequence as the other component-only toggles.
        /// </summary>
        private void ChkShowDownpipeBracketSpacer_Changed(object sender, RoutedEventArgs e)
        {
            if (_isRefreshing) return;
            if (string.IsNullOrEmpty(EditModeManager.SelectedRunId)) return;
            var run = _currentRuns.Find(r => r.Id == EditModeManager.SelectedRunId);
            if (run == null) return;

            run.ShowDownpipeBracketSpacer = chkShowDownpipeBracketSpacer.IsChecked == true;
            GutterDataStore.SetRuns(_currentRuns);
            bool refreshing = _isRefreshing;
            _isRefreshing = true;
            RefreshComponentList();
            _isRefreshing = refreshing;
            RefreshRunBadges(_currentRuns);
            (lstRuns)?.Items.Refresh();
            UpdateButtonStates();
            if (EditModeManager.AutoRepairRunOnDrift) _handler.RequestedAction = EditModeAction.BuildRepairRun;
            else _handler.RequestedAction = EditModeAction.SaveSettings;
            _externalEvent.Raise();
        }

        /// <summary>
        /// Same persist, refresh and notify sequence as the other component-only toggles.
        /// </summary>
        private void ChkShowLadderSupport_Changed(object sender, RoutedEventArgs e)
        {
            if (_isRefreshing) return;
            if (string.IsNullOrEmpty(EditModeManager.SelectedRunId)) return;
            var run = _currentRuns.Find(r => r.Id == EditModeManager.SelectedRunId);
            if (run == null) return;

            run.ShowLadderSupport = chkShowLadderSupport.IsChecked == true;
            GutterDataStore.SetRuns(_currentRuns);
            bool refreshing = _isRefreshing;
            _isRefreshing = true;
            RefreshComponentList();
            _isRefreshing = refreshing;
            RefreshRunBadges(_currentRuns);
            (lstRuns)?.Items.Refresh();
            UpdateButtonStates();
            if (EditModeManager.AutoRepairRunOnDrift) _handler.RequestedAction = EditModeAction.BuildRepairRun;
            else _handler.RequestedAction = EditModeAction.SaveSettings;
            _externalEvent.Raise();
        }

        /// <summary>
        /// Hides materials not allowed for the cross-section, using "T100" when none is set. Items
        /// are collapsed rather than removed, so tag lookups still find every mark. If the
        /// normalized current mark is not allowed, the run takes the first allowed mark and the
        /// combo selects it. An allowed mark is left as stored, and the selection is not touched.
        /// </summary>
        private void FilterMaterialCombo(GutterRun run)
        {
            if (run == null) return;
            string crossSection = run.GutterCrossSection ?? "T100";
            var allowedIndices = RunMaterialLibrary.CrossSectionAllowedSelectorIndices(crossSection);

            foreach (ComboBoxItem item in cmbRunMaterial.Items)
            {
                int idx = RunMaterialLibrary.MaterialSelectorIndex(item.Tag as string);
                bool allowed = allowedIndices.Contains(idx);
                item.Visibility = allowed ? Visibility.Visible : Visibility.Collapsed;
            }

            var currentMark = RunMaterialLibrary.NormalizeMaterialMarkOrDefault(run.MaterialMark);
            int currentIdx = RunMaterialLibrary.MaterialSelectorIndex(currentMark);
            bool currentAllowed = allowedIndices.Contains(currentIdx);
            if (!currentAllowed)
            {
                string fallback = RunMaterialLibrary.FirstAllowedMarkForCrossSection(crossSection);
                run.MaterialMark = fallback;
                SetComboByTag(cmbRunMaterial, fallback);
            }
        }
    }
}
