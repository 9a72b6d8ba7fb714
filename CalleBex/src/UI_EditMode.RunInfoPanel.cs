/*
 * Checks placed Revit family instances against the options stored on a gutter run, handles the
 * run-row delete button and offset-slider drag ends, and fills the run settings panel. The
 * mismatch checkers read named instance parameters and compare them with the run's flags, and the
 * bracket check also recomputes the expected bracket layout through
 * FamilyInstanceGenerator.ComputeBracketLayout. RefreshRunInfoPanel uses
 * EditModeManager.SelectedRunId to pick a run from _currentRuns, then writes either configured
 * defaults or that run's values into the controls while _isRefreshing is true. The delete handler
 * sets RequestedAction on _handler before raising _externalEvent, so the handler knows what to do
 * when Revit runs it.
 */
using System;
using System.Linq;
using System.Windows;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace CalleBex
{
    public partial class UI_EditMode : Window, IActionButtonsPanelHost, IComponentsListPanelHost, IEdgesListPanelHost, IFlashingPanelHost, IOptionsPanelHost, IPointsListPanelHost, IRunsListPanelHost, IDownpipePanelHost, IGutterRunPanelHost, IDebugPanelHost
    {
        /// <summary>
        /// Returns true with a localized message when the instance's brackets differ from the run,
        /// and false when they match, when they can't be checked, or when any step throws. It
        /// checks in this order: the Brackets on/off parameter, then, only for runs with equal end
        /// distances, the start offset and spacing against a recomputed layout.
        /// </summary>
        private static bool TryGetBracketsMismatchDetails(Document doc, GutterRun run, int revitElementId, out string details)
        {
            details = null;
            // Ids of zero or below are treated as absent, and no Revit lookup is made for them.
            if (doc == null || run == null || revitElementId <= 0) return false;
            try
            {
                // Elements that are not family instances, including a missing element, count as no
                // mismatch.
                if (!(doc.GetElement(new ElementId((long)revitElementId)) is FamilyInstance fi)) return false;

                Parameter pBrackets = fi.LookupParameter("Brackets");
                // A missing parameter or one not stored as an integer means the family has no
                // bracket toggle, so nothing is reported.
                if (pBrackets == null || pBrackets.StorageType != StorageType.Integer) return false;
                int expectedBrackets = run.ShowBrackets ? 1 : 0;
                // A parameter with no value is read as 0 (off), so a run with ShowBrackets true
                // reports a mismatch against it.
                int actualBrackets = pBrackets.HasValue ? pBrackets.AsInteger() : 0;
                if (actualBrackets != expectedBrackets)
                {
                    details = Localization.Strings.GetFormat(
                        "CompList_BracketsToggleDiff_Format",
                        actualBrackets.ToString(System.Globalization.CultureInfo.InvariantCulture), expectedBrackets.ToString(System.Globalization.CultureInfo.InvariantCulture));
                    return true;
                }

                // Past this point only runs with brackets shown and equal end distance enabled are
                // checked; for any other run, a matching toggle is the whole check.
                if (!(run.ShowBrackets && run.SetEqualEndDistanceForBrackets))
                    return false;

                Parameter pStart = fi.LookupParameter("Start Bracket");
                Parameter pDist = fi.LookupParameter("Bracket Distance");
                Parameter pCount = fi.LookupParameter("Number of brackets");
                Parameter pLength = fi.LookupParameter("Length");
                Parameter pStartCutback = fi.LookupParameter("Start cutback");
                Parameter pEndCutback = fi.LookupParameter("End cutback");
                Parameter pSlope = fi.LookupParameter("Slope angle");
                // All seven parameters must exist and the six length and angle ones must be
                // doubles; if any is missing or typed differently, the layout can't be rebuilt and
                // nothing is reported.
                if (pStart == null || pDist == null || pCount == null || pLength == null ||
                    pStartCutback == null || pEndCutback == null || pSlope == null)
                    return false;
                if (pStart.StorageType != StorageType.Double || pDist.StorageType != StorageType.Double ||
                    pLength.StorageType != StorageType.Double || pStartCutback.StorageType != StorageType.Double ||
                    pEndCutback.StorageType != StorageType.Double || pSlope.StorageType != StorageType.Double)
                    return false;

                double lengthFt = pLength.AsDouble();
                double startCutFt = pStartCutback.AsDouble();
                double endCutFt = pEndCutback.AsDouble();
                // Revit stores angles in radians. A cosine near zero means a near-vertical slope,
                // and dividing by it would give an unusable length, so the check stops.
                double cosSlope = Math.Cos(pSlope.AsDouble());
                if (Math.Abs(cosSlope) < 1e-9) return false;
                // The sloped length between the cutbacks, in feet. Example: Length 10, both
                // cutbacks 0.5 and slope 0 give (10 − 0.5 − 0.5) / 1 = 9 ft; at a slope of 0.1 rad
                // the cosine is about 0.995, giving about 9.045 ft.
                double runLengthFt = (lengthFt - endCutFt - startCutFt) / cosSlope;

                // Finds the run segment built as this element so its fitting offsets feed the
                // layout; with no match both offsets fall back to 0.
                GutterSegment seg = run.Segments?.FirstOrDefault(s => s != null && s.RevitElementId == revitElementId);
                double gapCorrectionFt = seg?.EndFittingOffsetFeet ?? 0.0;

                // Gives the expected bracket count, first-bracket position and spacing in feet,
                // from the sloped length, the run's end distance in millimetres and the two
                // fitting offsets.
                FamilyInstanceGenerator.ComputeBracketLayout(
                    runLengthFt,
                    run.BracketEndDistanceMm,
                    seg?.StartFittingOffsetFeet ?? 0.0,
                    gapCorrectionFt,
                    out int expectedCount,
                    out double expectedStart,
                    out double expectedDist);

                // With one bracket or none, only the first-bracket position has meaning, so the
                // spacing parameter is ignored.
                if (expectedCount <= 1)
                {
                    double actualSingle = pStart.HasValue ? pStart.AsDouble() : 0.0;
                    // 0.1 mm expressed in feet (0.1 / 304.8). Values this close count as equal,
                    // which absorbs floating-point noise in stored parameters.
                    const double tol = 0.00032808398950131233;
                    if (Math.Abs(actualSingle - expectedStart) <= tol) return false;
                    // Values are shown in millimetres (feet × 304.8) with at most one decimal.
                    // Example: 1.5 ft is shown as "457.2".
                    details = Localization.Strings.GetFormat(
                        "CompList_BracketsSingleDiff_Format",
                        (actualSingle * 304.8).ToString("0.#", System.Globalization.CultureInfo.InvariantCulture),
                        (expectedStart * 304.8).ToString("0.#", System.Globalization.CultureInfo.InvariantCulture));
                    return true;
                }

                // A layout with several brackets but no positive spacing can't be compared, so it
                // is not reported.
                if (expectedDist <= 0.0)
                    return false;

                double actualStart = pStart.HasValue ? pStart.AsDouble() : 0.0;
                double actualDist = pDist.HasValue ? pDist.AsDouble() : 0.0;
                const double tol2 = 0.00032808398950131233;
                // Either the start or the spacing being off by more than 0.1 mm is enough; the
                // message always carries both pairs so the user sees the whole layout.
                bool startDiff = Math.Abs(actualStart - expectedStart) > tol2;
                bool distDiff = Math.Abs(actualDist - expectedDist) > tol2;
                if (!startDiff && !distDiff) return false;

                details = Localization.Strings.GetFormat(
                    "CompList_BracketsDistanceDiff_Format",
                    (actualStart * 304.8).ToString("0.#", System.Globalization.CultureInfo.InvariantCulture),
                    (expectedStart * 304.8).ToString("0.#", System.Globalization.CultureInfo.InvariantCulture),
                    (actualDist * 304.8).ToString("0.#", System.Globalization.CultureInfo.InvariantCulture),
                    (expectedDist * 304.8).ToString("0.#", System.Globalization.CultureInfo.InvariantCulture));
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// Same result as TryGetBracketsMismatchDetails, for callers that need only the flag and
        /// not the message.
        /// </summary>
        private static bool IsBracketsMismatch(Document doc, GutterRun run, int revitElementId)
        {
            return TryGetBracketsMismatchDetails(doc, run, revitElementId, out _);
        }

        /// <summary>
        /// The four checks below share one pattern: read an integer on/off parameter, treat a
        /// missing value as 0, and compare with the run's flag as 1 or 0. Missing parameters, wrong
        /// storage types, bad ids and exceptions all give false.
        /// </summary>
        private static bool IsSupportRodsMismatch(Document doc, GutterRun run, int revitElementId)
        {
            if (doc == null || run == null || revitElementId <= 0) return false;
            try
            {
                if (!(doc.GetElement(new ElementId((long)revitElementId)) is FamilyInstance fi)) return false;
                // Parameter names are matched exactly as written, so this check and the gutter
                // bracket spacer check read different parameters.
                Parameter p = fi.LookupParameter("Support rods");
                if (p == null || p.StorageType != StorageType.Integer) return false;
                int expected = run.ShowSupportRods ? 1 : 0;
                int actual = p.HasValue ? p.AsInteger() : 0;
                return actual != expected;
            }
            catch { return false; }
        }

        private static bool IsGutterBracketSpacerMismatch(Document doc, GutterRun run, int revitElementId)
        {
            if (doc == null || run == null || revitElementId <= 0) return false;
            try
            {
                if (!(doc.GetElement(new ElementId((long)revitElementId)) is FamilyInstance fi)) return false;
                // Reads "Bracket spacer" with a space, unlike the downpipe check, which reads
                // "Bracket_Spacer".
                Parameter p = fi.LookupParameter("Bracket spacer");
                if (p == null || p.StorageType != StorageType.Integer) return false;
                int expected = run.ShowGutterBracketSpacer ? 1 : 0;
                int actual = p.HasValue ? p.AsInteger() : 0;
                return actual != expected;
            }
            catch { return false; }
        }

        private static bool IsDownpipeBracketSpacerMismatch(Document doc, GutterRun run, int revitElementId)
        {
            if (doc == null || run == null || revitElementId <= 0) return false;
            try
            {
                if (!(doc.GetElement(new ElementId((long)revitElementId)) is FamilyInstance fi)) return false;
                // Reads "Bracket_Spacer" with an underscore; on a family that uses the spaced
                // name, LookupParameter returns null and the check reports nothing.
                Parameter p = fi.LookupParameter("Bracket_Spacer");
                if (p == null || p.StorageType != StorageType.Integer) return false;
                int expected = run.ShowDownpipeBracketSpacer ? 1 : 0;
                int actual = p.HasValue ? p.AsInteger() : 0;
                return actual != expected;
            }
            catch { return false; }
        }

        private static bool IsLadderSupportMismatch(Document doc, GutterRun run, int revitElementId)
        {
            if (doc == null || run == null || revitElementId <= 0) return false;
            try
            {
                if (!(doc.GetElement(new ElementId((long)revitElementId)) is FamilyInstance fi)) return false;
                Parameter p = fi.LookupParameter("Ladder support");
                if (p == null || p.StorageType != StorageType.Integer) return false;
                // Example: ShowLadderSupport true gives expected 1, and an instance whose
                // parameter has no value reads 0, so it is reported.
                int expected = run.ShowLadderSupport ? 1 : 0;
                int actual = p.HasValue ? p.AsInteger() : 0;
                return actual != expected;
            }
            catch { return false; }
        }

        /// <summary>
        /// The button's Tag carries the row's run. A tagged run with an id becomes the selection;
        /// otherwise the run already selected is deleted. With neither, nothing happens.
        /// </summary>
        private void BtnDeleteRunRow_Click(object sender, RoutedEventArgs e)
        {
            GutterRun row = (sender as System.Windows.Controls.Button)?.Tag as GutterRun;
            if (row != null && !string.IsNullOrEmpty(row.Id)) EditModeManager.SelectedRunId = row.Id;
            if (string.IsNullOrEmpty(EditModeManager.SelectedRunId)) return;
            // The action is set before the event is raised, because the handler reads
            // RequestedAction only later, when Revit runs the external event in a valid API
            // context.
            _handler.RequestedAction = EditModeAction.DeleteRun;
            _externalEvent.Raise();
        }

        /// <summary>
        /// Registers OffsetSlider_DragCompleted on all six offset and extension sliders. Sliders
        /// not present are skipped.
        /// </summary>
        private void HookOffsetSliderAdjustCompleted()
        {
            // DragCompletedEvent is a routed event raised by the slider's inner Thumb, so it is
            // attached with AddHandler on the slider and fires once, when the user releases the
            // thumb.
            if (sliderHorizontalOffset != null) sliderHorizontalOffset.AddHandler(System.Windows.Controls.Primitives.Thumb.DragCompletedEvent, new System.Windows.Controls.Primitives.DragCompletedEventHandler(OffsetSlider_DragCompleted));
            if (sliderVerticalOffset != null) sliderVerticalOffset.AddHandler(System.Windows.Controls.Primitives.Thumb.DragCompletedEvent, new System.Windows.Controls.Primitives.DragCompletedEventHandler(OffsetSlider_DragCompleted));
            if (sliderStartExtension != null) sliderStartExtension.AddHandler(System.Windows.Controls.Primitives.Thumb.DragCompletedEvent, new System.Windows.Controls.Primitives.DragCompletedEventHandler(OffsetSlider_DragCompleted));
            if (sliderEndExtension != null) sliderEndExtension.AddHandler(System.Windows.Controls.Primitives.Thumb.DragCompletedEvent, new System.Windows.Controls.Primitives.DragCompletedEventHandler(OffsetSlider_DragCompleted));
            if (sliderFlashingHorizontalOffset != null) sliderFlashingHorizontalOffset.AddHandler(System.Windows.Controls.Primitives.Thumb.DragCompletedEvent, new System.Windows.Controls.Primitives.DragCompletedEventHandler(OffsetSlider_DragCompleted));
            if (sliderFlashingVerticalOffset != null) sliderFlashingVerticalOffset.AddHandler(System.Windows.Controls.Primitives.Thumb.DragCompletedEvent, new System.Windows.Controls.Primitives.DragCompletedEventHandler(OffsetSlider_DragCompleted));
        }

        private void OffsetSlider_DragCompleted(object sender, System.Windows.Controls.Primitives.DragCompletedEventArgs e)
        {
            FlushPendingOffsetBuildabilityRefresh();
        }

        /// <summary>
        /// Fills the run settings panel from the selected run, or from configured defaults with an
        /// overlay when no run is selected. RefreshRunSummaryInfo runs first and is given null in
        /// the no-run case.
        /// </summary>
        private void RefreshRunInfoPanel()
        {
            GutterRun selectedRun = null;
            if (!string.IsNullOrEmpty(EditModeManager.SelectedRunId))
            {
                // A stale SelectedRunId that matches no run in _currentRuns leaves selectedRun
                // null, so the panel shows defaults.
                selectedRun = _currentRuns.Find(r => r.Id == EditModeManager.SelectedRunId);
            }
            RefreshRunSummaryInfo(selectedRun);
            if (selectedRun == null)
            {
                // _isRefreshing stays true while the controls are written and is cleared again
                // before each of the two returns.
                _isRefreshing = true;
                var p = GarvetiaConfig.Params;
                string defGutter = p?.DefaultGutterSection?.Value ?? "T100";
                string defDownpipe = p?.DefaultDownpipeSection?.Value ?? "N70";
                string defaultMaterialMark = p?.DefaultMaterial?.Value ?? "GMA.01";
                bool defFlashing = GarvetiaConfig.DefaultGenerateFlashing;
                // Only the text "true" in any letter case turns these options on; a missing or
                // other value leaves them off.
                bool defShowBrackets = string.Equals(p?.DefaultShowBrackets?.Value, "true", System.StringComparison.OrdinalIgnoreCase);
                bool defEqualBrackets = GarvetiaConfig.DefaultSetEqualEndDistanceForBrackets;
                int defBracketEndDistance = GarvetiaConfig.DefaultBracketEndDistanceMm;
                bool defShowSupportRods = string.Equals(p?.DefaultShowSupportRods?.Value, "true", System.StringComparison.OrdinalIgnoreCase);
                bool defShowGutterBracketSpacer = false;
                bool defShowDownpipeBracketSpacer = true;
                bool defShowLadderSupport = string.Equals(p?.DefaultShowLadderSupport?.Value, "true", System.StringComparison.OrdinalIgnoreCase);
                // Unlike the other flags, applying material is on when the setting is absent and
                // off only when a value other than "true" is given.
                bool defApplyMaterial = p?.ApplyMaterialByDefault == null || string.Equals(p.ApplyMaterialByDefault.Value, "true", System.StringComparison.OrdinalIgnoreCase);

                double defHzOffset = 0;
                // TryParse writes 0 to its output when parsing fails, so an unparsable offset
                // becomes 0.
                if (p?.DefaultHorizontalOffset?.Value != null)
                    double.TryParse(p.DefaultHorizontalOffset.Value, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out defHzOffset);

                double defVtOffset = 0;
                if (p?.DefaultVerticalOffset?.Value != null)
                    double.TryParse(p.DefaultVerticalOffset.Value, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out defVtOffset);

                double defStartExt = 0;
                if (p?.DefaultStartExtension?.Value != null)
                    double.TryParse(p.DefaultStartExtension.Value, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out defStartExt);

                double defEndExt = 0;
                if (p?.DefaultEndExtension?.Value != null)
                    double.TryParse(p.DefaultEndExtension.Value, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out defEndExt);

                double defMinSlope = 5.0;
                // A present but unparsable value sets defMinSlope to 0 instead of keeping 5; the
                // default of 5 holds only when the setting is absent.
                if (p?.DefaultMinSlope?.Value != null)
                {
                    double.TryParse(p.DefaultMinSlope.Value, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out defMinSlope);
                }

                SetComboByContent(cmbGutterCrossSection, defGutter);
                SetComboByContent(cmbDownpipeCrossSection, defDownpipe);
                // The material mark is normalized before the lookup, so the combo is selected by
                // tag even if the configured mark is written differently.
                SetComboByTag(cmbRunMaterial, RunMaterialLibrary.NormalizeMaterialMarkOrDefault(defaultMaterialMark));
                chkApplyMaterial.IsChecked = defApplyMaterial;
                chkShowBrackets.IsChecked = defShowBrackets;
                chkSetEqualEndDistanceForBrackets.IsChecked = defEqualBrackets;
                txtBracketEndDistance.Text = defBracketEndDistance.ToString(System.Globalization.CultureInfo.InvariantCulture);
                chkShowSupportRods.IsChecked = defShowSupportRods;
                chkShowGutterBracketSpacer.IsChecked = defShowGutterBracketSpacer;
                chkShowDownpipeBracketSpacer.IsChecked = defShowDownpipeBracketSpacer;
                chkShowLadderSupport.IsChecked = defShowLadderSupport;
                chkGenerateFlashing.IsChecked = defFlashing;
                cmbRunMaterial.IsEnabled = defApplyMaterial;

                defMinSlope = Math.Max(0d, Math.Min(EditModeWorkPanelMinHeight, defMinSlope));
                txtMinSlopePercent.Text = defMinSlope.ToString("0", System.Globalization.CultureInfo.InvariantCulture);

                // Sliders are limited to −500..500 mm, but the text boxes below show the full
                // rounded value. Example: a default of 620 puts the slider at 500 and shows "620".
                sliderHorizontalOffset.Value = Math.Max(-500, Math.Min(500, defHzOffset));
                sliderVerticalOffset.Value = Math.Max(-500, Math.Min(500, defVtOffset));
                sliderStartExtension.Value = Math.Max(-500, Math.Min(500, defStartExt));
                sliderEndExtension.Value = Math.Max(-500, Math.Min(500, defEndExt));

                txtHorizontalOffset.Text = ((int)Math.Round(defHzOffset)).ToString(System.Globalization.CultureInfo.InvariantCulture);
                txtVerticalOffset.Text = ((int)Math.Round(defVtOffset)).ToString(System.Globalization.CultureInfo.InvariantCulture);
                txtStartExtension.Text = ((int)Math.Round(defStartExt)).ToString(System.Globalization.CultureInfo.InvariantCulture);
                txtEndExtension.Text = ((int)Math.Round(defEndExt)).ToString(System.Globalization.CultureInfo.InvariantCulture);

                // Flashing offsets have no configured default and always start at zero.
                sliderFlashingHorizontalOffset.Value = 0;
                sliderFlashingVerticalOffset.Value = 0;
                txtFlashingHorizontalOffset.Text = "0";
                txtFlashingVerticalOffset.Text = "0";

                // With no run selected there are no run ends to extend, so the extension controls
                // are disabled.
                sliderStartExtension.IsEnabled = false;
                txtStartExtension.IsEnabled = false;
                sliderEndExtension.IsEnabled = false;
                txtEndExtension.IsEnabled = false;

                // Null tells the flashing panel that no run is selected.
                RefreshFlashingPanel(null);

                pnlNoRunSelectedOverlay.Visibility = Visibility.Visible;
                _isRefreshing = false;
                return;
            }

            // The run id is written before _isRefreshing is set and is not cleared in the no-run
            // case.
            pnlNoRunSelectedOverlay.Visibility = Visibility.Collapsed;
            txtRunId.Text = selectedRun.Id;

            _isRefreshing = true;
            SetComboByContent(cmbGutterCrossSection, selectedRun.GutterCrossSection ?? "T100");
            // Runs after the gutter combo is set and before the downpipe combo is read from the
            // run, so the downpipe combo shows the run's value as it stands after this call.
            EnforceRunDownpipeByGutter(selectedRun);
            SetComboByContent(cmbDownpipeCrossSection, selectedRun.DownpipeCrossSection ?? "N70");
            SetComboByTag(cmbRunMaterial, RunMaterialLibrary.NormalizeMaterialMarkOrDefault(selectedRun.MaterialMark));
            chkApplyMaterial.IsChecked = selectedRun.ApplyMaterial;
            chkShowBrackets.IsChecked = selectedRun.ShowBrackets;
            chkSetEqualEndDistanceForBrackets.IsChecked = selectedRun.SetEqualEndDistanceForBrackets;
            // The stored end distance is clamped before display, so the text box can differ from
            // the run's stored value.
            txtBracketEndDistance.Text = ClampBracketEndDistanceMm(selectedRun.BracketEndDistanceMm).ToString(System.Globalization.CultureInfo.InvariantCulture);
            chkShowSupportRods.IsChecked = selectedRun.ShowSupportRods;
            chkShowGutterBracketSpacer.IsChecked = selectedRun.ShowGutterBracketSpacer;
            chkShowDownpipeBracketSpacer.IsChecked = selectedRun.ShowDownpipeBracketSpacer;
            chkShowLadderSupport.IsChecked = selectedRun.ShowLadderSupport;
            cmbRunMaterial.IsEnabled = selectedRun.ApplyMaterial;
            // Filters the material list for this run after the combo's enabled state is set from
            // ApplyMaterial.
            FilterMaterialCombo(selectedRun);
            chkGenerateFlashing.IsChecked = selectedRun.GenerateFlashing;
            RefreshFlashingPanel(selectedRun);
            txtMinSlopePercent.Text = Math.Max(0d, Math.Min(EditModeWorkPanelMinHeight, selectedRun.MinSlopePercent)).ToString("0", System.Globalization.CultureInfo.InvariantCulture);

            // Runs store lengths in Revit's internal feet, and the panel shows millimetres.
            // Example: 0.5 ft × 304.8 = 152.4 mm, which shows as "152".
            double hzMm = selectedRun.HorizontalOffsetFeet * 304.8;
            double vtMm = selectedRun.VerticalOffsetFeet * 304.8;
            double startExtMm = selectedRun.StartExtensionFeet * 304.8;
            double endExtMm = selectedRun.EndExtensionFeet * 304.8;

            sliderHorizontalOffset.Value = Math.Max(-500, Math.Min(500, hzMm));
            sliderVerticalOffset.Value = Math.Max(-500, Math.Min(500, vtMm));
            sliderStartExtension.Value = Math.Max(-500, Math.Min(500, startExtMm));
            sliderEndExtension.Value = Math.Max(-500, Math.Min(500, endExtMm));

            txtHorizontalOffset.Text = ((int)Math.Round(hzMm)).ToString(System.Globalization.CultureInfo.InvariantCulture);
            txtVerticalOffset.Text = ((int)Math.Round(vtMm)).ToString(System.Globalization.CultureInfo.InvariantCulture);
            txtStartExtension.Text = ((int)Math.Round(startExtMm)).ToString(System.Globalization.CultureInfo.InvariantCulture);
            txtEndExtension.Text = ((int)Math.Round(endExtMm)).ToString(System.Globalization.CultureInfo.InvariantCulture);

            double adjHzMm = selectedRun.FlashingHorizontalOffsetFeet * 304.8;
            double adjVtMm = selectedRun.FlashingVerticalOffsetFeet * 304.8;
            sliderFlashingHorizontalOffset.Value = Math.Max(-500, Math.Min(500, adjHzMm));
            sliderFlashingVerticalOffset.Value = Math.Max(-500, Math.Min(500, adjVtMm));
            txtFlashingHorizontalOffset.Text = ((int)Math.Round(adjHzMm)).ToString(System.Globalization.CultureInfo.InvariantCulture);
            txtFlashingVerticalOffset.Text = ((int)Math.Round(adjVtMm)).ToString(System.Globalization.CultureInfo.InvariantCulture);

            // A closed run has no free ends, so start and end extensions are disabled; an open run
            // enables them.
            bool hasOpenEnds = !selectedRun.IsClosed;
            sliderStartExtension.IsEnabled = hasOpenEnds;
            txtStartExtension.IsEnabled = hasOpenEnds;
            sliderEndExtension.IsEnabled = hasOpenEnds;
            txtEndExtension.IsEnabled = hasOpenEnds;

            if (sliderDrainSpacing != null)
            {
                // A spacing of zero or near zero counts as unset and is replaced by the configured
                // default.
                double dsFeet = selectedRun.DrainSpacingFeet > 1e-9 ? selectedRun.DrainSpacingFeet : GarvetiaConfig.DefaultDrainSpacingFeet;
                double dsMeters = dsFeet * 0.3048;
                // The slider works in whole metres within its own range. Example: 20 ft × 0.3048 =
                // 6.096 m, which rounds to 6.
                sliderDrainSpacing.Value = Math.Max(sliderDrainSpacing.Minimum, Math.Min(sliderDrainSpacing.Maximum, Math.Round(dsMeters)));
                if (_handler != null)
                {
                    // The handler gets the unrounded spacing in feet, not the rounded metre value
                    // shown on the slider.
                    _handler.GenerateRunDrainSpacingFeet = dsFeet;
                }
            }

            _isRefreshing = false;
        }
    }
}
