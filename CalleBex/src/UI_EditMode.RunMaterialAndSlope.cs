/*
 * Code-behind for the selected gutter run's editing controls in a Revit modeless window: run
 * material, flashing toggle, downpipe cross-section, bracket end distance, minimum slope, and the
 * run and flashing offset and extension sliders and text boxes. Each handler finds the selected
 * run in _currentRuns by EditModeManager.SelectedRunId, changes that run, and stores the whole
 * list through GutterDataStore.SetRuns. It then refreshes the affected lists and panels and sets
 * _handler.RequestedAction before calling _externalEvent.Raise, so the save or rebuild runs later
 * on Revit's side. The shared _isRefreshing flag stops handlers from reacting to control changes
 * made by the code itself. Slider drags only mark work as pending and finish it on mouse-up.
 */
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using TextBox = System.Windows.Controls.TextBox;
using WpfUserControl = System.Windows.Controls.UserControl;
using WinDataFormats = System.Windows.DataFormats;
using WinDataObject = System.Windows.DataObject;
using WinDragDrop = System.Windows.DragDrop;
using WinDragDropEffects = System.Windows.DragDropEffects;
using WinDragEventArgs = System.Windows.DragEventArgs;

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
        /// <summary>
        /// Reads the material mark from the chosen item's Tag, not its Content, and normalizes it
        /// through RunMaterialLibrary before storing it. Nothing happens when no run is selected,
        /// the selected id matches no run in _currentRuns, or the Tag is blank.
        /// </summary>
        private void CmbRunMaterial_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_isRefreshing) return;
            if (string.IsNullOrEmpty(EditModeManager.SelectedRunId)) return;
            var run = _currentRuns.Find(r => r.Id == EditModeManager.SelectedRunId);
            if (run == null) return;
            string selected = (cmbRunMaterial.SelectedItem as ComboBoxItem)?.Tag as string;
            if (string.IsNullOrWhiteSpace(selected)) return;
            run.MaterialMark = RunMaterialLibrary.NormalizeMaterialMarkOrDefault(selected);
            GutterDataStore.SetRuns(_currentRuns);
            // Sets _isRefreshing only while the component list is rebuilt, so selection events
            // raised by that rebuild are ignored. The previous value is then restored, not forced
            // to false, so a caller that was already refreshing stays guarded.
            bool old = _isRefreshing; _isRefreshing = true;
            RefreshComponentList();
            _isRefreshing = old;
            RefreshRunBadges(_currentRuns);
            lstRuns?.Items.Refresh();
            RefreshRunInfoPanel();
            UpdateButtonStates();
            // With AutoRepairRunOnDrift on, the change triggers a rebuild and repair of the run;
            // otherwise only the settings are saved. Raise queues the request, and the handler
            // runs it later in Revit's API context.
            _handler.RequestedAction = EditModeManager.AutoRepairRunOnDrift
                ? EditModeAction.BuildRepairRun
                : EditModeAction.SaveSettings;
            _externalEvent.Raise();
        }

        /// <summary>
        /// Uses the same store, refresh and raise sequence as the material handler. An
        /// indeterminate (null) IsChecked counts as unchecked, so GenerateFlashing becomes false.
        /// </summary>
        private void ChkGenerateFlashing_Changed(object sender, RoutedEventArgs e)
        {
            if (_isRefreshing) return;
            if (string.IsNullOrEmpty(EditModeManager.SelectedRunId)) return;
            var run = _currentRuns.Find(r => r.Id == EditModeManager.SelectedRunId);
            if (run == null) return;
            bool selected = chkGenerateFlashing.IsChecked == true;
            run.GenerateFlashing = selected;
            GutterDataStore.SetRuns(_currentRuns);
            bool old = _isRefreshing; _isRefreshing = true;
            RefreshComponentList();
            _isRefreshing = old;
            RefreshRunBadges(_currentRuns);
            lstRuns?.Items.Refresh();
            RefreshRunInfoPanel();
            UpdateButtonStates();
            _handler.RequestedAction = EditModeManager.AutoRepairRunOnDrift
                ? EditModeAction.BuildRepairRun
                : EditModeAction.SaveSettings;
            _externalEvent.Raise();
        }

        /// <summary>
        /// This combo box is read by its Content text, unlike the material combo box, which uses
        /// Tag.
        /// </summary>
        private void CmbDownpipeCrossSection_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_isRefreshing) return;
            if (string.IsNullOrEmpty(EditModeManager.SelectedRunId)) return;
            var run = _currentRuns.Find(r => r.Id == EditModeManager.SelectedRunId);
            if (run == null) return;
            string selected = (cmbDownpipeCrossSection.SelectedItem as ComboBoxItem)?.Content as string;
            if (string.IsNullOrEmpty(selected)) return;
            // A run whose GutterCrossSection is null counts as T100. For a T100 gutter, choosing
            // N85 is turned into N70 before it is stored, so N85 never reaches a T100 run through
            // this path.
            if (string.Equals(run.GutterCrossSection ?? "T100", "T100", StringComparison.OrdinalIgnoreCase)
                && string.Equals(selected, "N85", StringComparison.OrdinalIgnoreCase))
                selected = "N70";
            run.DownpipeCrossSection = selected;
            UpdateRunListSummaryLabel(run);
            // Runs after the summary label is updated, so it also disables the N85 item for a T100
            // gutter and forces N70 again. Example: a T100 run with N85 chosen is stored and shown
            // as N70.
            EnforceRunDownpipeByGutter(run);
            GutterDataStore.SetRuns(_currentRuns);
            bool old = _isRefreshing; _isRefreshing = true;
            RefreshComponentList();
            _isRefreshing = old;
            RefreshRunBadges(_currentRuns);
            lstRuns?.Items.Refresh();
            RefreshRunInfoPanel();
            UpdateButtonStates();
            _handler.RequestedAction = EditModeManager.AutoRepairRunOnDrift
                ? EditModeAction.BuildRepairRun
                : EditModeAction.SaveSettings;
            _externalEvent.Raise();
        }

        /// <summary>
        /// Brings the downpipe combo box and the run in line with the gutter type. N85 is enabled
        /// only for a gutter that is not T100. A T100 gutter, including a null section, always ends
        /// with N70 on both the run and the combo box through SetComboByContent, whatever downpipe
        /// was set before.
        /// </summary>
        private void EnforceRunDownpipeByGutter(GutterRun run)
        {
            if (cmbDownpipeCrossSection == null) return;
            bool isT100Gutter = string.Equals(run?.GutterCrossSection ?? "T100", "T100", StringComparison.OrdinalIgnoreCase);
            foreach (var obj in cmbDownpipeCrossSection.Items)
            {
                if (!(obj is ComboBoxItem item)) continue;
                string name = item.Content as string ?? "";
                if (string.Equals(name, "N85", StringComparison.OrdinalIgnoreCase))
                    item.IsEnabled = !isT100Gutter;
            }
            if (isT100Gutter)
            {
                run.DownpipeCrossSection = "N70";
                SetComboByContent(cmbDownpipeCrossSection, "N70");
            }
        }

        private void TxtMinSlopePercent_LostFocus(object sender, RoutedEventArgs e)
        {
            CommitMinSlopePercent();
        }

        private void TxtMinSlopePercent_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                CommitMinSlopePercent();
                e.Handled = true;
            }
        }

        /// <summary>
        /// Refuses any typed text that has a character other than a digit, so a minus sign or a
        /// decimal separator can't be typed into the slope box.
        /// </summary>
        private void TxtMinSlopePercent_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            e.Handled = !e.Text.All(char.IsDigit);
        }

        /// <summary>
        /// Keeps the bracket end distance between HTLEFT and 600 mm. Example: 750 becomes 600, and
        /// a value below HTLEFT becomes HTLEFT.
        /// </summary>
        private static int ClampBracketEndDistanceMm(int value)
        {
            if (value < HTLEFT) return HTLEFT;
            if (value > 600) return 600;
            return value;
        }

        private void TxtBracketEndDistance_LostFocus(object sender, RoutedEventArgs e)
        {
            CommitBracketEndDistance();
        }

        private void TxtBracketEndDistance_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                CommitBracketEndDistance();
                e.Handled = true;
            }
        }

        /// <summary>
        /// Called from both LostFocus and Enter, so the same value may be committed twice. The
        /// early return on an unchanged value keeps the second call from saving or rebuilding
        /// again.
        /// </summary>
        private void CommitBracketEndDistance()
        {
            if (_isRefreshing) return;
            if (string.IsNullOrEmpty(EditModeManager.SelectedRunId)) return;
            var run = _currentRuns.Find(r => r.Id == EditModeManager.SelectedRunId);
            if (run == null) return;
            string text = txtBracketEndDistance?.Text?.Trim();
            // Tries invariant-culture parsing first and then the current culture. Text that
            // neither accepts, such as empty text or letters, falls back to the run's stored
            // distance, or to 300 when that is zero or negative, before clamping.
            if (!int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out int mm)
                && !int.TryParse(text, NumberStyles.Integer, CultureInfo.CurrentCulture, out mm))
            {
                mm = run.BracketEndDistanceMm > 0 ? run.BracketEndDistanceMm : 300;
            }
            int clamped = ClampBracketEndDistanceMm(mm);
            // Writes the clamped value back, so the box always shows what will be stored, even
            // when nothing changed. Example: typing 750 shows 600.
            txtBracketEndDistance.Text = clamped.ToString(CultureInfo.InvariantCulture);
            if (run.BracketEndDistanceMm == clamped) return;
            run.BracketEndDistanceMm = clamped;
            GutterDataStore.SetRuns(_currentRuns);
            bool saved = _isRefreshing;
            _isRefreshing = true;
            RefreshComponentList();
            _isRefreshing = saved;
            RefreshRunBadges(_currentRuns);
            lstRuns?.Items.Refresh();
            RefreshRunInfoPanel();
            UpdateButtonStates();
            _handler.RequestedAction = EditModeManager.AutoRepairRunOnDrift
                ? EditModeAction.BuildRepairRun
                : EditModeAction.SaveSettings;
            _externalEvent.Raise();
        }

        /// <summary>
        /// Empty text is ignored and the box keeps what was typed. Text that doesn't parse under
        /// invariant culture is replaced by the run's current value, limited to the range 0 to
        /// EditModeWorkPanelMinHeight, and nothing is saved.
        /// </summary>
        private void CommitMinSlopePercent()
        {
            if (_isRefreshing) return;
            if (string.IsNullOrEmpty(EditModeManager.SelectedRunId)) return;
            var run = _currentRuns.Find(r => r.Id == EditModeManager.SelectedRunId);
            if (run == null) return;
            string text = txtMinSlopePercent?.Text?.Trim();
            if (string.IsNullOrEmpty(text)) return;
            if (!double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out double pct))
            {
                txtMinSlopePercent.Text = Math.Max(0, Math.Min(EditModeWorkPanelMinHeight, run.MinSlopePercent))
                    .ToString("0", CultureInfo.InvariantCulture);
                return;
            }
            pct = Math.Max(0, Math.Min(EditModeWorkPanelMinHeight, pct));
            // Math.Round uses round-half-to-even by default, so 0.5 would become 0. The next line
            // lifts exactly 0.5 to 1. Other halves follow the default, so 2.5 becomes 2 and 3.5
            // becomes 4.
            int wholePct = (int)Math.Round(pct);
            if (Math.Abs(pct - 0.5) < 1e-9) wholePct = 1;
            double finalPct = Math.Max(0, Math.Min(EditModeWorkPanelMinHeight, wholePct));
            txtMinSlopePercent.Text = finalPct.ToString("0", CultureInfo.InvariantCulture);
            // The stored slope is a whole percent. Example: typing 2.4 shows 2 and returns here
            // without a save if the run already has 2.
            if (Math.Abs(finalPct - run.MinSlopePercent) < 1e-9) return;
            run.MinSlopePercent = finalPct;
            GutterDataStore.SetRuns(_currentRuns);
            // Metrics and components are recomputed directly, and RefreshComponentList and
            // RefreshRunBadges are not called here as they are in the other commit methods.
            RefreshBuildabilityUiAfterOffsetChange();
            RefreshRunInfoPanel();
            _handler.RequestedAction = EditModeManager.AutoRepairRunOnDrift
                ? EditModeAction.BuildRepairRun
                : EditModeAction.SaveSettings;
            _externalEvent.Raise();
        }

        /// <summary>
        /// Each offset box commits on losing focus or on Enter. The letter picks the run value to
        /// change: H horizontal offset, V vertical offset, S start extension, E end extension.
        /// Enter is marked handled so the key goes no further.
        /// </summary>
        private void TxtHorizontalOffset_LostFocus(object sender, RoutedEventArgs e) { CommitOffsetField(txtHorizontalOffset, "H"); }
        private void TxtHorizontalOffset_KeyDown(object sender, KeyEventArgs e) { if (e.Key == Key.Enter) { CommitOffsetField(txtHorizontalOffset, "H"); e.Handled = true; } }
        private void TxtVerticalOffset_LostFocus(object sender, RoutedEventArgs e) { CommitOffsetField(txtVerticalOffset, "V"); }
        private void TxtVerticalOffset_KeyDown(object sender, KeyEventArgs e) { if (e.Key == Key.Enter) { CommitOffsetField(txtVerticalOffset, "V"); e.Handled = true; } }
        private void TxtStartExtension_LostFocus(object sender, RoutedEventArgs e) { CommitOffsetField(txtStartExtension, "S"); }
        private void TxtStartExtension_KeyDown(object sender, KeyEventArgs e) { if (e.Key == Key.Enter) { CommitOffsetField(txtStartExtension, "S"); e.Handled = true; } }
        private void TxtEndExtension_LostFocus(object sender, RoutedEventArgs e) { CommitOffsetField(txtEndExtension, "E"); }
        private void TxtEndExtension_KeyDown(object sender, KeyEventArgs e) { if (e.Key == Key.Enter) { CommitOffsetField(txtEndExtension, "E"); e.Handled = true; } }

        /// <summary>
        /// Flashing boxes accept only H and V. CommitFlashingOffsetField treats any other letter as
        /// vertical.
        /// </summary>
        private void TxtFlashingHorizontalOffset_LostFocus(object sender, RoutedEventArgs e) { CommitFlashingOffsetField(txtFlashingHorizontalOffset, "H"); }
        private void TxtFlashingHorizontalOffset_KeyDown(object sender, KeyEventArgs e) { if (e.Key == Key.Enter) { CommitFlashingOffsetField(txtFlashingHorizontalOffset, "H"); e.Handled = true; } }
        private void TxtFlashingVerticalOffset_LostFocus(object sender, RoutedEventArgs e) { CommitFlashingOffsetField(txtFlashingVerticalOffset, "V"); }
        private void TxtFlashingVerticalOffset_KeyDown(object sender, KeyEventArgs e) { if (e.Key == Key.Enter) { CommitFlashingOffsetField(txtFlashingVerticalOffset, "V"); e.Handled = true; } }

        /// <summary>
        /// Skipped while code is moving the slider (_isRefreshing) or before _sliderInitialized is
        /// set. The value is rounded to whole millimetres and mirrored into the text box before the
        /// run is updated.
        /// </summary>
        private void SliderHorizontalOffset_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (_isRefreshing || !_sliderInitialized) return;
            double newMm = Math.Round(e.NewValue);
            if (txtHorizontalOffset != null) txtHorizontalOffset.Text = ((int)newMm).ToString(CultureInfo.InvariantCulture);
            ApplyOffsetSlider("H", newMm);
            MarkPendingOffsetBuildabilityRefresh(sender as Slider);
        }

        private void SliderVerticalOffset_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (_isRefreshing || !_sliderInitialized) return;
            double newMm = Math.Round(e.NewValue);
            if (txtVerticalOffset != null) txtVerticalOffset.Text = ((int)newMm).ToString(CultureInfo.InvariantCulture);
            ApplyOffsetSlider("V", newMm);
            MarkPendingOffsetBuildabilityRefresh(sender as Slider);
        }

        private void SliderStartExtension_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (_isRefreshing || !_sliderInitialized) return;
            double newMm = Math.Round(e.NewValue);
            if (txtStartExtension != null) txtStartExtension.Text = ((int)newMm).ToString(CultureInfo.InvariantCulture);
            ApplyOffsetSlider("S", newMm);
            MarkPendingOffsetBuildabilityRefresh(sender as Slider);
        }

        private void SliderEndExtension_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (_isRefreshing || !_sliderInitialized) return;
            double newMm = Math.Round(e.NewValue);
            if (txtEndExtension != null) txtEndExtension.Text = ((int)newMm).ToString(CultureInfo.InvariantCulture);
            ApplyOffsetSlider("E", newMm);
            MarkPendingOffsetBuildabilityRefresh(sender as Slider);
        }

        private void SliderFlashingHorizontalOffset_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (_isRefreshing || !_sliderInitialized) return;
            double newMm = Math.Round(e.NewValue);
            if (txtFlashingHorizontalOffset != null) txtFlashingHorizontalOffset.Text = ((int)newMm).ToString(CultureInfo.InvariantCulture);
            ApplyFlashingOffsetSlider("H", newMm);
            MarkPendingOffsetBuildabilityRefresh(sender as Slider);
        }

        private void SliderFlashingVerticalOffset_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (_isRefreshing || !_sliderInitialized) return;
            double newMm = Math.Round(e.NewValue);
            if (txtFlashingVerticalOffset != null) txtFlashingVerticalOffset.Text = ((int)newMm).ToString(CultureInfo.InvariantCulture);
            ApplyFlashingOffsetSlider("V", newMm);
            MarkPendingOffsetBuildabilityRefresh(sender as Slider);
        }

        /// <summary>
        /// Stores the flashing offset in feet. Unlike ApplyOffsetSlider, it saves settings and
        /// recomputes buildability on every value change. The repair build itself is left pending
        /// for mouse-up through _pendingAutoRepairBuild.
        /// </summary>
        private void ApplyFlashingOffsetSlider(string field, double mm)
        {
            if (string.IsNullOrEmpty(EditModeManager.SelectedRunId)) return;
            var run = _currentRuns.Find(r => r.Id == EditModeManager.SelectedRunId);
            if (run == null) return;
            // Converts at 304.8 mm per foot. Example: 150 mm becomes about 0.4921 ft.
            double feet = mm / 304.8;
            if (field == "H") run.FlashingHorizontalOffsetFeet = feet;
            else run.FlashingVerticalOffsetFeet = feet;
            GutterDataStore.SetRuns(_currentRuns);
            _handler.RequestedAction = EditModeAction.SaveSettings;
            _externalEvent.Raise();
            RefreshBuildabilityUiAfterOffsetChange();
            EditModeManager.RefreshRendererData(true);
            EditModeManager.RequestActiveViewRefresh();
            RefreshRunInfoPanel();
            _pendingAutoRepairBuild = true;
        }

        /// <summary>
        /// Works like CommitOffsetField but for the two flashing offsets and their sliders. Text
        /// that doesn't parse is replaced by the stored value, converted back to whole millimetres,
        /// and nothing is saved.
        /// </summary>
        private void CommitFlashingOffsetField(TextBox txt, string field)
        {
            if (_isRefreshing) return;
            if (string.IsNullOrEmpty(EditModeManager.SelectedRunId)) return;
            var run = _currentRuns.Find(r => r.Id == EditModeManager.SelectedRunId);
            if (run == null) return;
            string text = txt?.Text?.Trim();
            if (string.IsNullOrEmpty(text)) return;
            double current = field == "H" ? run.FlashingHorizontalOffsetFeet : run.FlashingVerticalOffsetFeet;
            if (!double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out double mm))
            {
                txt.Text = ((int)Math.Round(current * 304.8)).ToString(CultureInfo.InvariantCulture);
                return;
            }
            double minMm = -500.0;
            double maxMm = 500.0;
            // Clamps to -500 to 500 mm, then rounds. Example: 612.4 becomes 500 and -37.6 becomes
            // -38 (about -0.1247 ft).
            mm = Math.Round(Math.Max(minMm, Math.Min(maxMm, mm)));
            double feet = mm / 304.8;
            // A value equal to the stored one returns before the text is rewritten, so input such
            // as "12.0" is left as typed.
            if (Math.Abs(feet - current) < 1e-12) return;
            if (field == "H") run.FlashingHorizontalOffsetFeet = feet;
            else run.FlashingVerticalOffsetFeet = feet;
            // With _isRefreshing set, the slider's ValueChanged handler returns at once, so moving
            // the slider here doesn't apply the offset a second time or mark a pending build.
            _isRefreshing = true;
            txt.Text = ((int)mm).ToString(CultureInfo.InvariantCulture);
            (field == "H" ? sliderFlashingHorizontalOffset : sliderFlashingVerticalOffset).Value = mm;
            _isRefreshing = false;
            GutterDataStore.SetRuns(_currentRuns);
            _handler.RequestedAction = EditModeManager.AutoRepairRunOnDrift
                ? EditModeAction.BuildRepairRun
                : EditModeAction.SaveSettings;
            _externalEvent.Raise();
            EditModeManager.RefreshRendererData(true);
            EditModeManager.RequestActiveViewRefresh();
            RefreshBuildabilityUiAfterOffsetChange();
        }

        /// <summary>
        /// While the mouse holds the slider, only a flag is set, and the costly buildability
        /// recompute waits for the left-button-up handler. Keyboard changes and senders that aren't
        /// a Slider flush at once.
        /// </summary>
        private void MarkPendingOffsetBuildabilityRefresh(Slider slider)
        {
            _pendingOffsetBuildabilityRefresh = true;
            if (slider == null || !slider.IsMouseCaptureWithin)
                FlushPendingOffsetBuildabilityRefresh();
        }

        /// <summary>
        /// Clears the flag before recomputing, so repeated flushes run the recompute only once per
        /// pending change.
        /// </summary>
        private void FlushPendingOffsetBuildabilityRefresh()
        {
            if (!_pendingOffsetBuildabilityRefresh) return;
            _pendingOffsetBuildabilityRefresh = false;
            RefreshBuildabilityUiAfterOffsetChange();
        }

        /// <summary>
        /// Ends a drag. Any pending buildability refresh runs first, then a single BuildRepairRun
        /// is raised if a slider changed something and AutoRepairRunOnDrift is on. With that option
        /// off, _pendingAutoRepairBuild stays set.
        /// </summary>
        private void SliderOffsetOrDrain_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            FlushPendingOffsetBuildabilityRefresh();
            if (_pendingAutoRepairBuild && EditModeManager.AutoRepairRunOnDrift)
            {
                _pendingAutoRepairBuild = false;
                _handler.RequestedAction = EditModeAction.BuildRepairRun;
                _externalEvent.Raise();
            }
        }

        /// <summary>
        /// Any letter other than H, V or S sets the end extension. Nothing is sent to Revit here:
        /// only the preview renderer and the info panel update during the drag, and the build waits
        /// for mouse-up.
        /// </summary>
        private void ApplyOffsetSlider(string field, double mm)
        {
            if (string.IsNullOrEmpty(EditModeManager.SelectedRunId)) return;
            var run = _currentRuns.Find(r => r.Id == EditModeManager.SelectedRunId);
            if (run == null) return;
            double feet = mm / 304.8;
            if (field == "H") run.HorizontalOffsetFeet = feet;
            else if (field == "V") run.VerticalOffsetFeet = feet;
            else if (field == "S") run.StartExtensionFeet = feet;
            else run.EndExtensionFeet = feet;
            GutterDataStore.SetRuns(_currentRuns);
            EditModeManager.RefreshRendererData(true);
            EditModeManager.RequestActiveViewRefresh();
            RefreshRunInfoPanel();
            _pendingAutoRepairBuild = true;
        }

        private void CommitOffsetField(TextBox txt, string field)
        {
            if (_isRefreshing) return;
            if (string.IsNullOrEmpty(EditModeManager.SelectedRunId)) return;
            var run = _currentRuns.Find(r => r.Id == EditModeManager.SelectedRunId);
            if (run == null) return;
            string text = txt?.Text?.Trim();
            if (string.IsNullOrEmpty(text)) return;
            // Reads the stored value for the chosen field, with the same H/V/S/other mapping used
            // when writing, so the no-change test and the fallback text compare like with like.
            double current = field == "H" ? run.HorizontalOffsetFeet : (field == "V" ? run.VerticalOffsetFeet : (field == "S" ? run.StartExtensionFeet : run.EndExtensionFeet));
            if (!double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out double mm))
            {
                txt.Text = ((int)Math.Round(current * 304.8)).ToString(CultureInfo.InvariantCulture);
                return;
            }
            double minMm = -500.0;
            double maxMm = 500.0;
            mm = Math.Round(Math.Max(minMm, Math.Min(maxMm, mm)));
            double feet = mm / 304.8;
            if (Math.Abs(feet - current) < 1e-12) return;
            if (field == "H") run.HorizontalOffsetFeet = feet;
            else if (field == "V") run.VerticalOffsetFeet = feet;
            else if (field == "S") run.StartExtensionFeet = feet;
            else run.EndExtensionFeet = feet;
            _isRefreshing = true;
            txt.Text = ((int)mm).ToString(CultureInfo.InvariantCulture);
            (field == "H" ? sliderHorizontalOffset : (field == "V" ? sliderVerticalOffset : (field == "S" ? sliderStartExtension : sliderEndExtension))).Value = mm;
            _isRefreshing = false;
            GutterDataStore.SetRuns(_currentRuns);
            _handler.RequestedAction = EditModeManager.AutoRepairRunOnDrift
                ? EditModeAction.BuildRepairRun
                : EditModeAction.SaveSettings;
            _externalEvent.Raise();
            EditModeManager.RefreshRendererData(true);
            EditModeManager.RequestActiveViewRefresh();
            RefreshBuildabilityUiAfterOffsetChange();
        }

        /// <summary>
        /// Does nothing until both runs and edges exist. Missing drain points become an empty list
        /// that is stored back into _currentPoints. The order matters: edge cut metrics are read
        /// from the components built in the step before.
        /// </summary>
        private void RefreshBuildabilityUiAfterOffsetChange()
        {
            if (_currentRuns == null) return;
            if (_currentEdges == null) return;
            var pts = _currentPoints ?? new List<DrainPoint>();
            GutterRunMetrics.Recompute(_currentRuns, _currentEdges, pts, null);
            GutterComponentBuilder.Recompute(_currentRuns, _currentEdges, pts);
            GutterRunMetrics.RefreshEdgeCutMetricsFromComponents(_currentRuns, _currentEdges);
            _currentPoints = pts;
            RefreshRunBadges(_currentRuns);

            if (lstRuns != null)
            {
                // If the list box is bound to a different list object, it is rebound to
                // _currentRuns. The selected run is then found again by Id, because the run
                // objects may differ, with _isRefreshing set so the selection change is ignored.
                // If it is already bound to _currentRuns, a plain Items.Refresh is enough.
                if (!ReferenceEquals(lstRuns.ItemsSource, _currentRuns))
                {
                    string selectedId = EditModeManager.SelectedRunId;
                    bool old = _isRefreshing;
                    _isRefreshing = true;
                    lstRuns.ItemsSource = null;
                    lstRuns.ItemsSource = _currentRuns;
                    if (!string.IsNullOrEmpty(selectedId))
                    {
                        var selectedRun = _currentRuns.Find(r => r.Id == selectedId);
                        if (selectedRun != null) lstRuns.SelectedItem = selectedRun;
                    }
                    _isRefreshing = old;
                }
                else
                    lstRuns.Items.Refresh();
            }

            bool refreshedOld = _isRefreshing;
            _isRefreshing = true;
            RefreshEdgeListForRun();
            RefreshComponentList();
            _isRefreshing = refreshedOld;
            RefreshRunInfoPanel();
            UpdateButtonStates();
        }

        /// <summary>
        /// These properties pass through to controls owned by debugPanel. Each one returns null
        /// while debugPanel is null, so callers have to handle null.
        /// </summary>
        private TextBlock txtDeveloperPanelVersion => debugPanel?.TxtDeveloperPanelVersion;
        private TextBlock txtCmpOrder => debugPanel?.TxtCmpOrder;
        private TextBlock txtCmpType => debugPanel?.TxtCmpType;
        private TextBlock txtCmpProps => debugPanel?.TxtCmpProps;
        private TextBlock txtEdgeLength => debugPanel?.TxtEdgeLength;
        private TextBlock txtEdgeDrainCount => debugPanel?.TxtEdgeDrainCount;
        private TextBlock txtDpParentEdge => debugPanel?.TxtDpParentEdge;
        private TextBlock txtDpParam => debugPanel?.TxtDpParam;
        private TextBlock txtDpDownpipe => debugPanel?.TxtDpDownpipe;
        private TextBlock txtDpDownpipeDims => debugPanel?.TxtDpDownpipeDims;
        private TextBlock txtDpCatchmentLength => debugPanel?.TxtDpCatchmentLength;
        private CheckBox chkUseAlternativeSlopeProfile => debugPanel?.ChkUseAlternativeSlopeProfile;
        private CheckBox chkEnableDebugSnapshots => debugPanel?.ChkEnableDebugSnapshots;
        private CheckBox chkEnableTraceLog => debugPanel?.ChkEnableTraceLog;
        private CheckBox chkShowDownpipeProjectionDebug => debugPanel?.ChkShowDownpipeProjectionDebug;
        private CheckBox chkShowDownpipeAutoWallProjectionDebug => debugPanel?.ChkShowDownpipeAutoWallProjectionDebug;
        private CheckBox chkShowOffsetNormals => debugPanel?.ChkShowOffsetNormals;
        private CheckBox chkShowFlashingChain => debugPanel?.ChkShowFlashingChain;
        private TextBlock txtRunId => debugPanel?.TxtRunId;
        private System.Windows.Controls.Button btnCopyRunId => debugPanel?.BtnCopyRunId;
        private TextBlock txtCmpId => debugPanel?.TxtCmpId;
        private TextBlock txtCmpSourceKey => debugPanel?.TxtCmpSourceKey;
        private TextBlock txtRevitId => debugPanel?.TxtRevitId;
        private TextBlock txtEdgeId => debugPanel?.TxtEdgeId;
        private TextBlock txtEdgeStart => debugPanel?.TxtEdgeStart;
        private TextBlock txtEdgeEnd => debugPanel?.TxtEdgeEnd;
        private TextBlock txtStableRep => debugPanel?.TxtStableRep;
        private TextBlock txtDpId => debugPanel?.TxtDpId;
        private TextBlock txtDpXyz => debugPanel?.TxtDpXyz;
    }
}
