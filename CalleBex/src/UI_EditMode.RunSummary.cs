/*
 * Fills the run summary panel of the edit window from a GutterRun and works out how many stock
 * lengths of gutter, downpipe and flashing that run needs. RefreshRunSummaryInfo is the entry
 * point: it first recomputes the run's downpipe and flashing piece metrics, then writes labels,
 * badge, material rows and a shared detail tooltip. Downpipe metrics are read from the Revit
 * document only after AreDownpipeInstancesReadyForMetrics accepts every downpipe instance. Each
 * nested piece's Cut Length is split into 3 m stock pieces plus a remainder, and
 * ComputeStockSegmentsForPieces packs those pieces first-fit into stock lengths to get the counts.
 * The tooltip text is stored in a field so that a click can show it in a separate modal window.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Autodesk.Revit.DB;
using CalleBex.Localization;

namespace CalleBex;

public partial class UI_EditMode : Window, IActionButtonsPanelHost, IComponentsListPanelHost, IEdgesListPanelHost, IFlashingPanelHost, IOptionsPanelHost, IPointsListPanelHost, IRunsListPanelHost, IDownpipePanelHost, IGutterRunPanelHost, IDebugPanelHost
{
    /// <summary>
    /// Redraws every run-info element for the given run, or resets them to dash placeholders when
    /// run is null; call it whenever the selected run or its data changes.
    /// </summary>
    private void RefreshRunSummaryInfo(GutterRun run)
    {
        // Nothing is updated while the main label control is null, so calls made before the panel
        // exists are harmless.
        if (txtRunInfoRunLabel == null)
            return;

        // These elements are looked up by name rather than used as fields, and each one is
        // null-checked below, so the panel still works if any of them is missing.
        var imgRunInfoMaterial = FindName("imgRunInfoMaterial") as Image;
        var txtRunInfoMaterialPrefix = FindName("txtRunInfoMaterialPrefix") as TextBlock;
        var txtRunInfoMaterialName = FindName("txtRunInfoMaterialName") as TextBlock;
        var txtRunInfoFlashingOn = FindName("txtRunInfoFlashingOn") as TextBlock;
        var txtRunInfoFlashingMaterialSep = FindName("txtRunInfoFlashingMaterialSep") as TextBlock;
        var imgRunInfoFlashingMaterial = FindName("imgRunInfoFlashingMaterial") as Image;
        var txtRunInfoFlashingMaterialName = FindName("txtRunInfoFlashingMaterialName") as TextBlock;

        // With no run, every text shows "—", tooltips are cleared, the badge turns gray, and all
        // material and flashing elements are collapsed and emptied.
        if (run == null)
        {
            txtRunInfoRunLabel.Text = "—";
            txtRunInfoEdgeCount.Text = CalleBex.Localization.Strings.Get("EditMode_RunInfo_EdgeCount") + ": —";
            txtRunInfoDrainpointCount.Text = CalleBex.Localization.Strings.Get("EditMode_RunInfo_DrainpointCount") + ": —";
            txtRunInfoTotalLength.Text = CalleBex.Localization.Strings.Get("EditMode_RunInfo_TotalLength") + ": —";
            txtRunInfoTotalLength.ToolTip = string.Empty;
            txtRunInfoGutterNeed.Text = CalleBex.Localization.Strings.Get("EditMode_RunInfo_GutterNeed") + " " + CalleBex.Localization.Strings.GetFormat("EditMode_RunInfo_TotalSegmentNeed_Format", "—");
            txtRunInfoGutterNeedDetails.Text = "—";
            txtRunInfoDownpipeNeed.Text = CalleBex.Localization.Strings.Get("EditMode_RunInfo_DownpipeNeed") + " " + CalleBex.Localization.Strings.GetFormat("EditMode_RunInfo_TotalSegmentNeed_Format", "—");
            txtRunInfoDownpipeNeedDetails.Text = "—";
            txtRunInfoFlashingNeed.Text = CalleBex.Localization.Strings.Get("EditMode_RunInfo_FlashingNeed") + " " + CalleBex.Localization.Strings.GetFormat("EditMode_RunInfo_TotalSegmentNeed_Format", "—");
            txtRunInfoFlashingNeedDetails.Text = "—";
            SetRunInfoNeedSummaryTooltips(string.Empty);
            txtRunInfoBadgeGlyph.Text = "—";
            txtRunInfoBadgeGlyph.Foreground = Brushes.Gray;
            txtRunInfoBadgeGlyph.ToolTip = string.Empty;
            txtRunInfoBadgeTooltip.Text = string.Empty;
            if (imgRunInfoMaterial != null)
            {
                imgRunInfoMaterial.Source = null;
                imgRunInfoMaterial.Visibility = Visibility.Collapsed;
            }
            if (txtRunInfoMaterialName != null)
            {
                txtRunInfoMaterialName.Text = string.Empty;
                txtRunInfoMaterialName.Visibility = Visibility.Collapsed;
            }
            if (txtRunInfoMaterialPrefix != null)
                txtRunInfoMaterialPrefix.Visibility = Visibility.Collapsed;
            if (txtRunInfoFlashingOn != null)
            {
                txtRunInfoFlashingOn.Text = string.Empty;
                txtRunInfoFlashingOn.Visibility = Visibility.Collapsed;
            }
            if (txtRunInfoFlashingMaterialSep != null)
                txtRunInfoFlashingMaterialSep.Visibility = Visibility.Collapsed;
            if (imgRunInfoFlashingMaterial != null)
            {
                imgRunInfoFlashingMaterial.Source = null;
                imgRunInfoFlashingMaterial.Visibility = Visibility.Collapsed;
            }
            if (txtRunInfoFlashingMaterialName != null)
            {
                txtRunInfoFlashingMaterialName.Text = string.Empty;
                txtRunInfoFlashingMaterialName.Visibility = Visibility.Collapsed;
            }
            return;
        }

        // Label fallback order: DisplayLabel if it has non-blank text, otherwise Id, otherwise
        // "—".
        string runLabel = !string.IsNullOrWhiteSpace(run.DisplayLabel)
            ? run.DisplayLabel
            : run.Id ?? "—";

        // Produces "#" + label + " - " + gutter cross-section + " - " + downpipe cross-section,
        // using "—" for any null section.
        txtRunInfoRunLabel.Text = "#" + runLabel + " - " + (run.GutterCrossSection ?? "—") + " - " + (run.DownpipeCrossSection ?? "—");
        txtRunInfoEdgeCount.Text = CalleBex.Localization.Strings.Get("EditMode_RunInfo_EdgeCount") + ": " + run.EdgeCount.ToString(System.Globalization.CultureInfo.InvariantCulture);
        txtRunInfoDrainpointCount.Text = CalleBex.Localization.Strings.Get("EditMode_RunInfo_DrainpointCount") + ": " + run.DrainPointCount.ToString(System.Globalization.CultureInfo.InvariantCulture);
        // These refreshes must run before the values below are read: they rebuild the run's
        // downpipe and flashing piece lists and counts, which DownpipePieceStockSegmentsCount and
        // the summary and tooltip builders then use.
        RefreshRunDownpipePieceMetrics(run);
        RefreshRunFlashingPieceMetrics(run);
        string segmentSummary = CalleBex.Localization.Strings.GetFormat(
            "EditMode_RunInfo_SegmentSummary_Label_Format",
            run.SumFullSegmentsCount.ToString(System.Globalization.CultureInfo.InvariantCulture),
            run.CutPiecesCount.ToString(System.Globalization.CultureInfo.InvariantCulture),
            run.CutPiecesStockSegmentsCount.ToString(System.Globalization.CultureInfo.InvariantCulture));
        string downpipeSummary = BuildRunDownpipeSummaryLabel(run);
        string flashingSummary = BuildRunFlashingSummaryLabel(run);
        string segmentTooltip = BuildRunSegmentSummaryTooltip(run);
        string downpipeTooltip = BuildRunDownpipeSummaryTooltip(run);
        string flashingTooltip = BuildRunFlashingSummaryTooltip(run);
        // Only non-blank sections are kept and joined with a blank line between them, so a run
        // with no downpipe data shows just the gutter and flashing blocks.
        var tooltipLines = new List<string>();
        if (!string.IsNullOrWhiteSpace(segmentTooltip))
            tooltipLines.Add(segmentTooltip);
        if (!string.IsNullOrWhiteSpace(downpipeTooltip))
            tooltipLines.Add(downpipeTooltip);
        if (!string.IsNullOrWhiteSpace(flashingTooltip))
            tooltipLines.Add(flashingTooltip);
        string gutterNeedTooltip = string.Join(Environment.NewLine + Environment.NewLine, tooltipLines);

        txtRunInfoTotalLength.Text = CalleBex.Localization.Strings.Get("EditMode_RunInfo_TotalLength") + ": " + (string.IsNullOrWhiteSpace(run.TotalLengthLabel) ? "—" : run.TotalLengthLabel);
        // SetRunInfoNeedSummaryTooltips further down replaces this plain string with a built
        // ToolTip on the same element.
        txtRunInfoTotalLength.ToolTip = gutterNeedTooltip;
        // Gutter need is full segments plus the stock segments consumed by cut pieces, e.g. 5 full
        // + 2 stock for cuts = 7.
        int gutterRunNeed = run.SumFullSegmentsCount + run.CutPiecesStockSegmentsCount;
        // Flashing need is 0 when flashing is off; otherwise the flashing piece lengths are packed
        // into FlashingStockPieceLengthMeters stock lengths.
        int flashingRunNeed = run.GenerateFlashing
            ? ComputeStockSegmentsForPieces(run.FlashingPieceLengthsMeters, FlashingStockPieceLengthMeters)
            : 0;
        txtRunInfoGutterNeed.Text = CalleBex.Localization.Strings.Get("EditMode_RunInfo_GutterNeed") + " " + CalleBex.Localization.Strings.GetFormat(
            "EditMode_RunInfo_TotalSegmentNeed_Format",
            gutterRunNeed.ToString(CultureInfo.InvariantCulture));
        txtRunInfoGutterNeedDetails.Text = segmentSummary;
        txtRunInfoDownpipeNeed.Text = CalleBex.Localization.Strings.Get("EditMode_RunInfo_DownpipeNeed") + " " + CalleBex.Localization.Strings.GetFormat(
            "EditMode_RunInfo_TotalSegmentNeed_Format",
            run.DownpipePieceStockSegmentsCount.ToString(CultureInfo.InvariantCulture));
        txtRunInfoDownpipeNeedDetails.Text = downpipeSummary;
        txtRunInfoFlashingNeed.Text = CalleBex.Localization.Strings.Get("EditMode_RunInfo_FlashingNeed") + " " + CalleBex.Localization.Strings.GetFormat(
            "EditMode_RunInfo_TotalSegmentNeed_Format",
            flashingRunNeed.ToString(CultureInfo.InvariantCulture));
        txtRunInfoFlashingNeedDetails.Text = flashingSummary;
        SetRunInfoNeedSummaryTooltips(gutterNeedTooltip);

        // A blank glyph falls back to "—" and a missing brush to gray, matching the null-run
        // state.
        txtRunInfoBadgeGlyph.Text = string.IsNullOrWhiteSpace(run.BuildBadgeGlyph) ? "—" : run.BuildBadgeGlyph;
        txtRunInfoBadgeGlyph.Foreground = run.BuildBadgeBrush ?? Brushes.Gray;
        txtRunInfoBadgeGlyph.ToolTip = run.BuildBadgeTooltip ?? string.Empty;
        txtRunInfoBadgeTooltip.Text = run.BuildBadgeTooltip ?? string.Empty;

        // The material icon, name and prefix are shown only when the run applies a material;
        // otherwise they are collapsed and cleared.
        bool applyMaterial = run.ApplyMaterial;
        string runMark = RunMaterialLibrary.NormalizeMaterialMarkOrDefault(run.MaterialMark);
        if (imgRunInfoMaterial != null)
        {
            imgRunInfoMaterial.Source = applyMaterial ? MaterialIconForMark(runMark) : null;
            imgRunInfoMaterial.Visibility = applyMaterial ? Visibility.Visible : Visibility.Collapsed;
        }
        if (txtRunInfoMaterialName != null)
        {
            txtRunInfoMaterialName.Text = applyMaterial ? MaterialDisplayNameForMark(runMark) : string.Empty;
            txtRunInfoMaterialName.Visibility = applyMaterial ? Visibility.Visible : Visibility.Collapsed;
        }
        if (txtRunInfoMaterialPrefix != null)
            txtRunInfoMaterialPrefix.Visibility = applyMaterial ? Visibility.Visible : Visibility.Collapsed;

        // The flashing label, separator, icon and name all follow GenerateFlashing together.
        bool generateFlashing = run.GenerateFlashing;
        if (txtRunInfoFlashingOn != null)
        {
            txtRunInfoFlashingOn.Text = generateFlashing
                ? CalleBex.Localization.Strings.Get("EditMode_RunInfo_FlashingOn")
                : string.Empty;
            txtRunInfoFlashingOn.Visibility = generateFlashing ? Visibility.Visible : Visibility.Collapsed;
        }
        if (txtRunInfoFlashingMaterialSep != null)
            txtRunInfoFlashingMaterialSep.Visibility = generateFlashing ? Visibility.Visible : Visibility.Collapsed;

        // Fallback chain for the flashing mark: the run's own flashing mark, then the catalog mark
        // for the color of the selected flashing product, then the run's material mark.
        var flashingSelectedColor = FlashingCatalog.FindById(run.FlashingProductId)?.ColorName;
        string flashingMaterialMark = run.FlashingMaterialMark
                                       ?? FlashingCatalog.ColorMarkFor(flashingSelectedColor)
                                       ?? runMark;
        if (imgRunInfoFlashingMaterial != null)
        {
            imgRunInfoFlashingMaterial.Source = generateFlashing
                ? MaterialIconForMark(flashingMaterialMark)
                : null;
            imgRunInfoFlashingMaterial.Visibility = generateFlashing ? Visibility.Visible : Visibility.Collapsed;
        }
        if (txtRunInfoFlashingMaterialName != null)
        {
            // If the resolved mark is blank, the localized color name of the selected product is
            // shown instead of a mark-based name.
            txtRunInfoFlashingMaterialName.Text = generateFlashing
                ? (string.IsNullOrWhiteSpace(flashingMaterialMark)
                    ? LocalizeFlashingColorName(flashingSelectedColor)
                    : MaterialDisplayNameForMark(flashingMaterialMark))
                : string.Empty;
            txtRunInfoFlashingMaterialName.Visibility = generateFlashing ? Visibility.Visible : Visibility.Collapsed;
        }
    }

    /// <summary>
    /// Stores the detail text for the click handler and gives each need-summary element its own
    /// tooltip holding that text; an empty string leaves those elements with an empty tooltip.
    /// </summary>
    private void SetRunInfoNeedSummaryTooltips(string tooltipText)
    {
        _runInfoNeedSummaryDetailsText = tooltipText ?? string.Empty;

        // Setting the show duration to int.MaxValue keeps the long multi-line tooltip open for as
        // long as the pointer stays on the element.
        ToolTipService.SetShowDuration(txtRunInfoTotalLength, int.MaxValue);
        ToolTipService.SetShowDuration(txtRunInfoGutterNeed, int.MaxValue);
        ToolTipService.SetShowDuration(txtRunInfoGutterNeedDetails, int.MaxValue);
        ToolTipService.SetShowDuration(txtRunInfoDownpipeNeed, int.MaxValue);
        ToolTipService.SetShowDuration(txtRunInfoDownpipeNeedDetails, int.MaxValue);
        ToolTipService.SetShowDuration(txtRunInfoFlashingNeed, int.MaxValue);
        ToolTipService.SetShowDuration(txtRunInfoFlashingNeedDetails, int.MaxValue);

        // A new tooltip object is built for each element rather than one shared instance.
        txtRunInfoTotalLength.ToolTip = CreateRunInfoNeedSummaryTooltip(tooltipText);
        txtRunInfoGutterNeed.ToolTip = CreateRunInfoNeedSummaryTooltip(tooltipText);
        txtRunInfoGutterNeedDetails.ToolTip = CreateRunInfoNeedSummaryTooltip(tooltipText);
        txtRunInfoDownpipeNeed.ToolTip = CreateRunInfoNeedSummaryTooltip(tooltipText);
        txtRunInfoDownpipeNeedDetails.ToolTip = CreateRunInfoNeedSummaryTooltip(tooltipText);
        txtRunInfoFlashingNeed.ToolTip = CreateRunInfoNeedSummaryTooltip(tooltipText);
        txtRunInfoFlashingNeedDetails.ToolTip = CreateRunInfoNeedSummaryTooltip(tooltipText);
    }

    /// <summary>
    /// Returns an empty string for blank text; otherwise a wrapped TextBlock in a ToolTip capped at
    /// 800 by 900, headed by a localized hint and a blank line.
    /// </summary>
    private object CreateRunInfoNeedSummaryTooltip(string tooltipText)
    {
        if (string.IsNullOrWhiteSpace(tooltipText))
            return string.Empty;

        string content = CalleBex.Localization.Strings.Get("EditMode_RunInfo_OpenInSeparateWindow_Tooltip")
                          + Environment.NewLine
                          + Environment.NewLine
                          + tooltipText;

        return new ToolTip
        {
            Content = new TextBlock
            {
                Text = content,
                TextWrapping = TextWrapping.Wrap
            },
            MaxWidth = 800,
            MaxHeight = 900
        };
    }

    /// <summary>
    /// Opens the stored need-summary text in a modal window owned by this one; it does nothing
    /// while no text has been stored.
    /// </summary>
    private void RunInfoNeedSummary_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        if (string.IsNullOrWhiteSpace(_runInfoNeedSummaryDetailsText))
            return;

        var detailsWindow = new UI_RunInfoDetailsWindow(_runInfoNeedSummaryDetailsText)
        {
            Owner = this
        };

        detailsWindow.ShowDialog();
        // Marking the event handled stops the same click from reaching parent elements after the
        // dialog closes.
        e.Handled = true;
    }

    /// <summary>
    /// Builds the gutter section of the tooltip: a title, a header with counts and total metres,
    /// the list of all pieces, and one line per packed stock with its pieces and used length.
    /// </summary>
    private string BuildRunSegmentSummaryTooltip(GutterRun run)
    {
        if (run == null)
            return string.Empty;

        // Cut pieces at or below DownpipePieceTol are dropped, so near-zero leftovers neither
        // appear in the list nor add to the total.
        var cutPieces = run.CutPieceLengthsMeters == null
            ? new List<double>()
            : run.CutPieceLengthsMeters.Where(v => v > DownpipePieceTol).ToList();

        // Each full segment enters the list as a 4.0 m entry; a negative count is treated as zero.
        var fullPieces = Enumerable.Repeat(4.0, Math.Max(0, run.SumFullSegmentsCount)).Select(v => (double)v).ToList();
        var allPieces = fullPieces.Concat(cutPieces).ToList();

        // Same total as the gutter need shown in the panel: full segments plus stock segments for
        // cut pieces.
        int saPieces = run.SumFullSegmentsCount + run.CutPiecesStockSegmentsCount;
        double needMeters = allPieces.Sum();
        // Example: 2 full segments and cuts [1.25, 0.8] list as "4.000 m, 4.000 m, 1.250 m, 0.800
        // m" with need 10.050; values use invariant "F3" so the decimal point does not depend on
        // culture.
        string piecesText = allPieces.Count == 0
            ? CalleBex.Localization.Strings.Get("EditMode_RunInfo_SegmentSummary_NoCutPieces")
            : string.Join(", ", allPieces.Select(v => v.ToString("F3", CultureInfo.InvariantCulture) + " m"));

        var sb = new StringBuilder();
        sb.AppendLine(CalleBex.Localization.Strings.Get("EditMode_RunInfo_GutterPieces_Title"));
        sb.AppendLine(CalleBex.Localization.Strings.GetFormat(
            "EditMode_RunInfo_SegmentSummary_Tooltip_Header_Format",
            run.SumFullSegmentsCount.ToString(CultureInfo.InvariantCulture),
            run.CutPiecesCount.ToString(CultureInfo.InvariantCulture),
            saPieces.ToString(CultureInfo.InvariantCulture),
            needMeters.ToString("F3", CultureInfo.InvariantCulture)));
        sb.AppendLine(CalleBex.Localization.Strings.GetFormat(
            "EditMode_RunInfo_SegmentSummary_Tooltip_CutList_Format",
            piecesText));

        // The result is one list of piece lengths per stock; each stock gets a line numbered from
        // 1, e.g. "1.250 + 0.800" used 2.050.
        var packedStocks = PackCutPiecesIntoStockSegments(allPieces);
        if (packedStocks.Count == 0)
        {
            // Append is used here instead of AppendLine, so the early return has no trailing
            // newline.
            sb.Append(CalleBex.Localization.Strings.Get("EditMode_RunInfo_SegmentSummary_Tooltip_NoStockDetail"));
            return sb.ToString();
        }

        for (int i = 0; i < packedStocks.Count; i++)
        {
            var pieces = packedStocks[i];
            double usedMeters = pieces.Sum();
            string formula = string.Join(" + ", pieces.Select(v => v.ToString("F3", CultureInfo.InvariantCulture)));
            sb.AppendLine(CalleBex.Localization.Strings.GetFormat(
                "EditMode_RunInfo_SegmentSummary_Tooltip_StockLine_Format",
                (i + 1).ToString(CultureInfo.InvariantCulture),
                formula,
                usedMeters.ToString("F3", CultureInfo.InvariantCulture)));
        }

        // TrimEnd removes the newline left by the last AppendLine.
        return sb.ToString().TrimEnd();
    }

    /// <summary>
    /// Gathers the downpipes whose ParentRunId equals this run's Id from the data store and
    /// recomputes their metrics.
    /// </summary>
    private void RefreshRunDownpipePieceMetrics(GutterRun run)
    {
        if (run == null)
            return;

        var runDownpipes = GutterDataStore.GetDownpipes()
            .Where(d => d != null && d.ParentRunId == run.Id)
            .ToList();
        RefreshRunDownpipePieceMetrics(run, runDownpipes);
    }

    /// <summary>
    /// Rebuilds the downpipe piece lists and stock counts for the run and for each of its downpipes
    /// from the nested pieces of their super instances in Revit.
    /// </summary>
    private void RefreshRunDownpipePieceMetrics(GutterRun run, List<Downpipe> runDownpipes)
    {
        if (run == null)
            return;

        if (runDownpipes == null)
            runDownpipes = new List<Downpipe>();

        // Resetting first means that when the instances are not ready, the run and its downpipes
        // are left at zero counts with IsDownpipeMetricsReady false, not at values from an earlier
        // refresh.
        ResetRunDownpipePieceMetrics(run);
        foreach (var downpipe in runDownpipes)
            ResetDownpipePieceMetrics(downpipe);

        // A null document makes the readiness check fail, so doc is non-null in the loop below.
        var doc = _uiApp?.ActiveUIDocument?.Document;

        // Jangan hitung panjang dan stock jika instance super downpipe belum siap.
        if (!AreDownpipeInstancesReadyForMetrics(doc, run, runDownpipes))
            return;

        // The ready flag is set once the check passes, even if the loop below then finds no
        // pieces.
        run.IsDownpipeMetricsReady = true;

        foreach (var downpipe in runDownpipes)
        {
            if (downpipe.RevitFamilyInstanceId <= 0)
                continue;

            var superInstance = doc.GetElement(new ElementId(downpipe.RevitFamilyInstanceId)) as FamilyInstance;
            if (superInstance == null || !superInstance.IsValidObject)
                continue;

            // Pieces are filtered by the run's downpipe cross-section, not by any value stored on
            // the downpipe.
            var pieceLengths = CollectNestedDownpipePieceLengthsMeters(doc, superInstance, run.DownpipeCrossSection);
            if (pieceLengths.Count == 0)
                continue;

            downpipe.PieceLengthsMeters.AddRange(pieceLengths);
            downpipe.PieceCount = downpipe.PieceLengthsMeters.Count;
            // Each downpipe is packed into 3 m stock on its own; the run total below pools all
            // pieces, so it can be lower: two downpipes each with a single 1.5 m piece need 1
            // stock each, but 1 stock together.
            downpipe.PieceStockSegmentsCount = ComputeStockSegmentsForPieces(downpipe.PieceLengthsMeters, 3.0);

            run.DownpipePieceLengthsMeters.AddRange(pieceLengths);
        }

        run.DownpipePiecesCount = run.DownpipePieceLengthsMeters.Count;
        run.DownpipePieceStockSegmentsCount = ComputeStockSegmentsForPieces(run.DownpipePieceLengthsMeters, 3.0);
    }

    /// <summary>
    /// Returns true only when every downpipe of the run has a valid family instance in the
    /// document, no tracked change reports it missing or drifted, and its cross-section matches the
    /// run.
    /// </summary>
    private bool AreDownpipeInstancesReadyForMetrics(Document doc, GutterRun run, List<Downpipe> runDownpipes)
    {
        if (run == null || doc == null)
            return false;

        // A run with no downpipes counts as ready, which leaves its metrics at zero.
        if (runDownpipes == null || runDownpipes.Count == 0)
            return true;

        var trackerChanges = ComponentInstanceTracker.DetectChanges(
            doc,
            ComponentInstanceTracker.BuildItemsFromDownpipes(runDownpipes));
        // Builds a map from ComponentId to change kind; if one id appears more than once, the last
        // change wins.
        var changeByComponentId = new Dictionary<string, ComponentInstanceTracker.ChangeKind>();
        foreach (var change in trackerChanges)
        {
            if (change == null || change.Item?.ComponentId == null)
                continue;
            changeByComponentId[change.Item.ComponentId] = change.Kind;
        }

        foreach (var downpipe in runDownpipes)
        {
            // One downpipe with no usable instance id or element blocks metrics for the whole run.
            if (downpipe == null || downpipe.RevitFamilyInstanceId <= 0)
                return false;

            var superInstance = doc.GetElement(new ElementId(downpipe.RevitFamilyInstanceId)) as FamilyInstance;
            if (superInstance == null || !superInstance.IsValidObject)
                return false;

            // Only InstanceMissing and PositionDrift block the run; other change kinds, and
            // downpipes with no ComponentId, pass this check.
            if (!string.IsNullOrEmpty(downpipe.ComponentId)
                && changeByComponentId.TryGetValue(downpipe.ComponentId, out var changeKind)
                && (changeKind == ComponentInstanceTracker.ChangeKind.InstanceMissing
                    || changeKind == ComponentInstanceTracker.ChangeKind.PositionDrift))
                return false;

            if (IsDownpipeCrossSectionMismatch(doc, run, downpipe))
                return false;
        }

        return true;
    }

    /// <summary>
    /// Clears the run's downpipe pieces in place, or creates the list if it is null, and zeroes the
    /// counts and the ready flag.
    /// </summary>
    private static void ResetRunDownpipePieceMetrics(GutterRun run)
    {
        if (run.DownpipePieceLengthsMeters == null)
            run.DownpipePieceLengthsMeters = new List<double>();
        else
            run.DownpipePieceLengthsMeters.Clear();
        run.DownpipePiecesCount = 0;
        run.DownpipePieceStockSegmentsCount = 0;
        run.IsDownpipeMetricsReady = false;
    }

    /// <summary>
    /// Same reset for a single downpipe; a null downpipe is skipped.
    /// </summary>
    private static void ResetDownpipePieceMetrics(Downpipe dp)
    {
        if (dp == null)
            return;

        if (dp.PieceLengthsMeters == null)
            dp.PieceLengthsMeters = new List<double>();
        else
            dp.PieceLengthsMeters.Clear();
        dp.PieceCount = 0;
        dp.PieceStockSegmentsCount = 0;
    }

    /// <summary>
    /// Walks the direct sub-components of the super downpipe instance and returns stock-sized piece
    /// lengths in metres for each matching piece; it returns an empty list when there is no
    /// document, no instance or no sub-components.
    /// </summary>
    private static List<double> CollectNestedDownpipePieceLengthsMeters(Document doc, FamilyInstance superDownpipeInstance, string downpipeCrossSection)
    {
        var result = new List<double>();
        if (doc == null || superDownpipeInstance == null)
            return result;

        var subIds = superDownpipeInstance.GetSubComponentIds();
        if (subIds == null || subIds.Count == 0)
            return result;

        foreach (var id in subIds)
        {
            if (!(doc.GetElement(id) is FamilyInstance fi) || !fi.IsValidObject)
                continue;

            // A sub-component is counted only if its type's Type ID matches the downpipe piece
            // prefix and the cross-section rules.
            var typeId = GetTypeId(fi);
            if (!IsTargetDownpipePieceTypeId(typeId, downpipeCrossSection))
                continue;

            // Target:
            // - punya parameter Cut Length
            // - anak dari super downpipe
            // - Type ID diawali D.3.S.
            // Proses panjang total Cut Length -> stock 3m + sisa (jika ada).
            if (TryGetPieceLengthMeters(fi, out var cutLengthMeters) && cutLengthMeters > DownpipePieceTol)
                AppendStockPiecesFromTotalLength(result, cutLengthMeters, 3.0);
        }

        return result;
    }

    /// <summary>
    /// Splits one total length into whole stock lengths plus one remainder piece, appending them to
    /// result.
    /// </summary>
    private static void AppendStockPiecesFromTotalLength(List<double> result, double totalLengthMeters, double stockLengthMeters)
    {
        if (result == null)
            return;
        if (totalLengthMeters <= DownpipePieceTol || stockLengthMeters <= DownpipePieceTol)
            return;

        // Example with a 3.0 stock: 7.5 gives floor(2.5 + tol) = 2 stocks and remainder 1.5, so
        // [3.0, 3.0, 1.5]; adding the tolerance before Floor keeps 6.0 at 2 stocks even if the
        // division lands just under 2.
        int fullStockCount = (int)Math.Floor((totalLengthMeters / stockLengthMeters) + DownpipePieceTol);
        double remainder = totalLengthMeters - (fullStockCount * stockLengthMeters);
        // A remainder within tolerance of zero is dropped, and one within tolerance of a full
        // stock is counted as one more whole stock, so rounding noise never produces tiny or
        // almost-full leftover pieces.
        if (remainder < DownpipePieceTol)
            remainder = 0.0;
        else if (remainder > stockLengthMeters - DownpipePieceTol)
        {
            fullStockCount++;
            remainder = 0.0;
        }

        for (int i = 0; i < fullStockCount; i++)
            result.Add(stockLengthMeters);

        if (remainder > DownpipePieceTol)
            result.Add(remainder);
    }

    /// <summary>
    /// Accepts a Type ID that starts with DownpipePieceTypePrefix, ignoring case and surrounding
    /// spaces, and then, for the cross-sections "N70" and "N85", only if it is in that section's id
    /// set.
    /// </summary>
    private static bool IsTargetDownpipePieceTypeId(string typeId, string downpipeCrossSection)
    {
        if (string.IsNullOrWhiteSpace(typeId))
            return false;

        var normalized = typeId.Trim();
        if (!normalized.StartsWith(DownpipePieceTypePrefix, StringComparison.OrdinalIgnoreCase))
            return false;

        // Null is treated as an empty cross-section, which falls through to accepting every
        // prefixed id.
        var crossSection = (downpipeCrossSection ?? string.Empty).Trim();
        if (string.Equals(crossSection, "N70", StringComparison.OrdinalIgnoreCase))
            return DownpipePieceTypeIdsN70.Contains(normalized);
        if (string.Equals(crossSection, "N85", StringComparison.OrdinalIgnoreCase))
            return DownpipePieceTypeIdsN85.Contains(normalized);

        // Fallback untuk data lama/tanpa mapping cross-section:
        // terima semua Type ID dengan prefix downpipe.
        return true;
    }

    /// <summary>
    /// Reads the "Type ID" parameter from the instance's family type, not from the instance; it
    /// returns null when the parameter is absent, has no value or is not a string.
    /// </summary>
    private static string GetTypeId(FamilyInstance fi)
    {
        if (fi?.Symbol == null)
            return null;

        var p = fi.Symbol.LookupParameter("Type ID");
        if (p == null || !p.HasValue || p.StorageType != StorageType.String)
            return null;
        return p.AsString();
    }

    /// <summary>
    /// Reads the instance parameter "Cut Length" and converts it from Revit internal units (feet)
    /// to metres; it returns false if the parameter is absent, has no value or is not a double.
    /// </summary>
    private static bool TryGetPieceLengthMeters(FamilyInstance fi, out double lengthMeters)
    {
        lengthMeters = 0;
        if (fi == null)
            return false;

        var pCut = fi.LookupParameter("Cut Length");
        if (pCut != null && pCut.HasValue && pCut.StorageType == StorageType.Double)
        {
            double internalCut = pCut.AsDouble();
            // Negative values are clamped to 0 but still return true; callers filter out lengths
            // at or below DownpipePieceTol.
            lengthMeters = Math.Max(0.0, UnitUtils.ConvertFromInternalUnits(internalCut, UnitTypeId.Meters));
            return true;
        }

        return false;
    }

    /// <summary>
    /// Counts the stock lengths needed by first-fit decreasing packing: pieces sorted longest
    /// first, each placed in the first stock with enough free length, otherwise in a new stock.
    /// </summary>
    private static int ComputeStockSegmentsForPieces(List<double> pieceLengthsMeters, double stockLengthMeters)
    {
        if (pieceLengthsMeters == null || pieceLengthsMeters.Count == 0 || stockLengthMeters <= DownpipePieceTol)
            return 0;

        // Pieces at or below tolerance are ignored, so a list of only near-zero pieces needs 0
        // stocks.
        var pieces = pieceLengthsMeters
            .Where(v => v > DownpipePieceTol)
            .OrderByDescending(v => v)
            .ToList();

        // One entry per opened stock, holding its free length.
        List<double> stockRemainingFree = new List<double>();
        foreach (var piece in pieces)
        {
            // Potongan yang lebih panjang dari stock di-clamp supaya sisa stock tidak negatif.
            double toPack = Math.Min(piece, stockLengthMeters);

            bool placed = false;
            for (int i = 0; i < stockRemainingFree.Count; i++)
            {
                // The tolerance lets a piece fill a stock whose free length is marginally short.
                // Example, stock 3: [2.5, 2.0, 1.0, 0.5] opens stocks for 2.5 (free 0.5) and 2.0
                // (free 1.0), puts 1.0 in the second and 0.5 in the first, giving 2.
                if (stockRemainingFree[i] + DownpipePieceTol >= toPack)
                {
                    stockRemainingFree[i] -= toPack;
                    placed = true;
                    break;
                }
            }

            // Because of the clamp above, a piece longer than the stock opens exactly one stock
            // with zero free length.
            if (!placed)
                stockRemainingFree.Add(stockLengthMeters - toPack);
        }

        return stockRemainingFree.Count;
    }

    /// <summary>
    /// Like ComputeStockSegmentsForPieces, but only for true cut pieces from the stock count.
    /// </summary>
    private static int ComputeStockSegmentsForCutPieces(List<double> pieceLengthsMeters, double stockLengthMeters)
    {
        if (pieceLengthsMeters == null || pieceLengthsMeters.Count == 0 || stockLengthMeters <= DownpipePieceTol)
            return 0;

        // Piece yang mendekati panjang stock (FULL) diabaikan di pool kebutuhan stock cut.
        var filteredPieces = pieceLengthsMeters
            .Where(v => v > DownpipePieceTol && v < stockLengthMeters - DownpipeFullSegmentToleranceMeters)
            .ToList();

        return ComputeStockSegmentsForPieces(filteredPieces, stockLengthMeters);
    }
}
