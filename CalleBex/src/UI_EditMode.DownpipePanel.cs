/*
 * Loads the parameters of a selected downpipe family instance from the Revit document into the
 * downpipe panel's text boxes and combo boxes, and shows, hides and enables connector controls
 * according to the selectors' tags. Turns the panel's buttons into requests on the external-event
 * handler, so the Revit work runs later when that event is handled. A downpipe is found from the
 * list selection, the remembered active item or the current Revit selection, in that order. While
 * fields are loaded or cleared, _isRefreshingDownpipePanel is true, so selection-change handlers
 * update layout but do not write values back. Typed drain spacing, branch angles and heights are
 * parsed and bounded into whole-number text.
 */
using System.Net.NetworkInformation;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Diagnostics.CodeAnalysis;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Forms.VisualStyles;
using System.Windows.Threading;
using Autodesk.Revit.DB;
using Microsoft.Data.SqlClient;
using Newtonsoft.Json;
using DrateNex;
using Autodesk.Revit.DB.Plumbing;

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
        /// Parses the typed spacing with the invariant culture first, then the current culture, and
        /// falls back to the slider's value when both fail. The result is clamped to the slider's
        /// range and rounded, then written to both the slider and the text box so they agree. For
        /// example, "12,6" fails under the invariant culture because Float does not allow a comma,
        /// but under a comma-decimal culture it reads as 12.6 and becomes 13.
        /// </summary>
        private void CommitDrainSpacingMeters()
        {
            // If either control is null, nothing is parsed or changed.
            if (txtDrainSpacing == null || sliderDrainSpacing == null)
                return;

            string raw = txtDrainSpacing.Text?.Trim();
            double meters;
            if (!double.TryParse(raw, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out meters)
                && !double.TryParse(raw, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.CurrentCulture, out meters))
                meters = sliderDrainSpacing.Value;

            // Math.Round uses banker's rounding here, so 12.5 becomes 12 and 13.5 becomes 14.
            meters = Math.Round(Math.Max(sliderDrainSpacing.Minimum, Math.Min(sliderDrainSpacing.Maximum, meters)));
            sliderDrainSpacing.Value = meters;
            // The int cast loses nothing, because the value is already whole and within the
            // slider's range.
            txtDrainSpacing.Text = ((int)meters).ToString(System.Globalization.CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Events raised before _sliderInitialized is true are ignored completely, so neither the
        /// manager flag nor the stored config changes.
        /// </summary>
        private void ChkShowOffsetCurve_Changed(object sender, RoutedEventArgs e)
        {
            if (!_sliderInitialized) return;

            bool isChecked = chkShowOffsetCurve.IsChecked == true;
            EditModeManager.ShowOffsetCurve = isChecked;

            // The Param entry is created the first time it is needed, and the flag is stored as
            // the text of bool.ToString, "True" or "False".
            if (GarvetiaConfig.Params != null)
            {
                if (GarvetiaConfig.Params.ShowOffsetCurve == null)
                    GarvetiaConfig.Params.ShowOffsetCurve = new Param { Name = "ShowOffsetCurve" };
                GarvetiaConfig.Params.ShowOffsetCurve.Value = isChecked.ToString();
            }

            // Renderer data is rebuilt with a forced guideline rerender before the view refresh is
            // requested, so the redraw uses the new flag.
            EditModeManager.RefreshRendererData(forceGuidelineRerender: true);

            EditModeManager.RequestActiveViewRefresh();
        }

        /// <summary>
        /// Unlike the checkbox, the label and the render thickness update on every change, and only
        /// saving to config waits for _sliderInitialized. The label uses the current culture with
        /// one decimal, while the stored value uses the invariant culture with four, so 2.5 shows
        /// as "2.5 px" and is saved as "2.5000".
        /// </summary>
        private void SliderOffsetCurveThickness_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (txtOffsetCurveThickness != null)
                txtOffsetCurveThickness.Text = e.NewValue.ToString("F1") + " px";
            DcRenderCoreServices.OffsetCurveThickness = e.NewValue;

            if (_sliderInitialized && GarvetiaConfig.Params != null)
            {
                if (GarvetiaConfig.Params.OffsetCurveThickness == null)
                    GarvetiaConfig.Params.OffsetCurveThickness = new Param { Name = "OffsetCurveThickness" };
                GarvetiaConfig.Params.OffsetCurveThickness.Value =
                    e.NewValue.ToString("F4", System.Globalization.CultureInfo.InvariantCulture);
            }

            EditModeManager.RequestActiveViewRefresh();
        }

        private void SliderCrossThickness_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {

        }
        /// <summary>
        /// Explicit interface members let the hosted downpipe panel read the refresh flag and pass
        /// its edits back to this window.
        /// </summary>
        bool IDownpipePanelHost.IsRefreshingDownpipePanel => _isRefreshingDownpipePanel;
        void IDownpipePanelHost.OnDownpipeTextCommitted(TextBox source) => ApplyDownpipeParamFromTextBox(source);
        /// <summary>
        /// Visibility is updated even during a refresh, so the layout follows values loaded from
        /// Revit, but the parameter is written back only when no refresh is running. This path also
        /// reacts to the top fitting combo.
        /// </summary>
        void IDownpipePanelHost.OnDownpipeSelectionChanged(ComboBox source)
        {
            var branch1SelectorCombo = downpipePanel.FindComboBox("Angle selector_Branch_1");
            var branch2SelectorCombo = downpipePanel.FindComboBox("Angle selector_Branch_2");
            if (ReferenceEquals(source, downpipePanel.cmbDpElbowAngleSelector))
                UpdateGooseneckCustomHeightVisibility();

            if (ReferenceEquals(source, downpipePanel.cmbDpFitting1Type)
                || ReferenceEquals(source, downpipePanel.cmbDpFitting2Type)
                || ReferenceEquals(source, branch1SelectorCombo)
                || ReferenceEquals(source, branch2SelectorCombo)
                || ReferenceEquals(source, downpipePanel.cmbDpTopFittingType)
                || ReferenceEquals(source, downpipePanel.cmbDpBottomFittingType))
            {
                UpdateDownpipeConnectorDependentVisibility();
            }

            if (_isRefreshingDownpipePanel)
                return;
            ApplyDownpipeParamFromComboBox(source);
        }

        /// <summary>
        /// Each button handler only records the requested action, plus any target ids, on _handler
        /// and raises the external event. Nothing runs without a selected run.
        /// </summary>
        private void BtnAttachDownpipe_Click(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrEmpty(EditModeManager.SelectedRunId)) return;
            _handler.RequestedAction = EditModeAction.AttachDownpipeToRun;
            _externalEvent.Raise();
        }

        private void BtnAlignToVerticalSurface_Click(object sender, RoutedEventArgs e)
        {
            var item = lstComponents.SelectedItem as ComponentListItem;
            if (item == null || !item.IsDownpipe) return;

            // -1 is sent when the list item has no downpipe data.
            _handler.RequestedAlignDownpipeRevitElementId = item.Downpipe?.RevitFamilyInstanceId ?? -1;
            _handler.RequestedAction = EditModeAction.AlignDownpipeToPickedVerticalSurface;
            _externalEvent.Raise();
        }

        private void BtnSelectAllDownpipesForRun_Click(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrEmpty(EditModeManager.SelectedRunId)) return;
            _handler.RequestedAction = EditModeAction.SelectAllDownpipesForRun;
            _externalEvent.Raise();
        }

        private void BtnAlignEndHorizontally_Click(object sender, RoutedEventArgs e)
        {
            var item = lstComponents.SelectedItem as ComponentListItem;
            if (item == null || !item.IsDownpipe)
                return;

            _handler.RequestedAlignDownpipeRevitElementId = item.Downpipe?.RevitFamilyInstanceId ?? -1;
            _handler.RequestedAction = EditModeAction.AlignEndHorizontally;
            _externalEvent.Raise();
        }

        private void BtnAlignToFirstWallByAngle_Click(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrEmpty(EditModeManager.SelectedRunId))
                return;

            // Copies the cached ids, dropping non-positive ones and duplicates, so [5, 0, 5, 7]
            // becomes [5, 7]. A null cache gives an empty list.
            _handler.RequestedAlignDownpipeRevitElementIds = (_cachedAlignDownpipeIds ?? new List<int>())
                .Where(id => id > 0)
                .Distinct()
                .ToList();
            _handler.RequestedAction = EditModeAction.AlignToFirstWallByAngle;
            _externalEvent.Raise();
        }

        private void BtnAlignEndHorizontallyByAngle_Click(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrEmpty(EditModeManager.SelectedRunId))
                return;

            // No downpipe ids are set for this action; only the selected run is checked.
            _handler.RequestedAction = EditModeAction.AlignEndHorizontallyByAngle;
            _externalEvent.Raise();
        }

        /// <summary>
        /// Picks the downpipe in this order: the list selection, then _activeDownpipeItem, then a
        /// downpipe selected in Revit matched to a list item by ComponentId. The Revit match is
        /// tried only when ItemsSource is a List&lt;ComponentListItem&gt;. The panel is cleared
        /// when there is no downpipe, no placed instance id, no active document or no
        /// FamilyInstance with that id.
        /// </summary>
        private void RefreshDownpipeInfoPanel()
        {
            ComponentListItem item = lstComponents.SelectedItem as ComponentListItem;

            if (item == null || !item.IsDownpipe)
                item = _activeDownpipeItem;

            if ((item == null || !item.IsDownpipe) && TryGetSelectedRevitDownpipe(out Downpipe selectedDp))
            {
                if (!string.IsNullOrEmpty(selectedDp.ComponentId))
                {
                    if (lstComponents.ItemsSource is List<ComponentListItem> items)
                    {
                        var matched = items.FirstOrDefault(ci =>
                            ci != null &&
                            ci.IsDownpipe &&
                            string.Equals(ci.Downpipe?.ComponentId, selectedDp.ComponentId, StringComparison.Ordinal));
                        if (matched != null)
                        {
                            item = matched;
                            // The match is remembered, so later refreshes find it even when the
                            // list has no downpipe selected.
                            _activeDownpipeItem = matched;
                        }
                    }
                }
            }

            if (item == null || !item.IsDownpipe)
            {
                ClearDownpipeInfoPanel();
                return;
            }

            // A missing or non-positive instance id counts as not placed in the model, so there is
            // nothing to read.
            if ((item.Downpipe?.RevitFamilyInstanceId ?? 0) <= 0)
            {
                ClearDownpipeInfoPanel();
                return;
            }

            Document doc = null;
            // Any exception while reaching the active document is swallowed and treated as no
            // document.
            try { doc = _uiApp?.ActiveUIDocument?.Document; } catch { }
            if (doc == null)
            {
                ClearDownpipeInfoPanel();
                return;
            }

            try
            {
                var fi = doc.GetElement(new ElementId((long)item.Downpipe.RevitFamilyInstanceId)) as FamilyInstance;
                if (fi == null)
                {
                    ClearDownpipeInfoPanel();
                    return;
                }

                // The combo assignments below raise selection-changed events, and this flag stops
                // those events from writing the loaded values back to Revit.
                _isRefreshingDownpipePanel = true;

                downpipePanel.txtDpLength.Text = GetRevitParamText(fi, "Gooseneck_Length");
                downpipePanel.txtDpHeight.Text = GetRevitParamText(fi, "Height");
                downpipePanel.txtDpAngle.Text = GetRevitParamText(fi, "Angle");

                SetDownpipeSelectorValue(downpipePanel.cmbDpElbowAngleSelector, GetRevitParamText(fi, "Angle selector_Elbow"));
                downpipePanel.txtDpTopSegmentHeight.Text = GetRevitParamText(fi, "Height_Top segment");
                downpipePanel.txtDpGooseneckCustomHeight.Text = GetRevitParamText(fi, "Gooseneck_Custom_Height");

                SetDownpipeSelectorValue(downpipePanel.cmbDpTopFittingType, GetRevitParamText(fi, "Connector_Top_Selector"));

                SetDownpipeSelectorValue(downpipePanel.cmbDpFitting1Type, GetRevitParamText(fi, "Connector_1_Selector"));
                downpipePanel.txtDpFitting1Height.Text = GetRevitParamText(fi, "Connector_1_Height");
                downpipePanel.txtDpFitting1Angle.Text = GetRevitParamText(fi, "Connector_1_Angle");
                downpipePanel.SetFieldText("Angle_Custom_Branch1", GetRevitParamText(fi, "Angle_Custom_Branch1"));
                SetDownpipeSelectorValue(downpipePanel.FindComboBox("Angle selector_Branch_1"), GetRevitParamText(fi, "Angle selector_Branch_1"));

                SetDownpipeSelectorValue(downpipePanel.cmbDpFitting2Type, GetRevitParamText(fi, "Connector_2_Selector"));
                downpipePanel.txtDpFitting2Height.Text = GetRevitParamText(fi, "Connector_2_Height");
                downpipePanel.txtDpFitting2Angle.Text = GetRevitParamText(fi, "Connector_2_Angle");
                downpipePanel.SetFieldText("Angle_Custom_Branch2", GetRevitParamText(fi, "Angle_Custom_Branch2"));
                SetDownpipeSelectorValue(downpipePanel.FindComboBox("Angle selector_Branch_2"), GetRevitParamText(fi, "Angle selector_Branch_2"));

                SetDownpipeSelectorValue(downpipePanel.cmbDpBottomFittingType, GetRevitParamText(fi, "Connector_Bottom_Selector"));
                SetDownpipeSelectorValue(downpipePanel.FindComboBox("Profile selector_Adapter"), GetRevitParamText(fi, "Profile selector_Adapter"));
                downpipePanel.txtDpBottomFittingAngle.Text = GetRevitParamText(fi, "Connector_Bottom_Angle");

                // Visibility is recomputed only after every selector is loaded, because the rules
                // depend on combinations of selectors.
                UpdateGooseneckCustomHeightVisibility();
                UpdateDownpipeConnectorDependentVisibility();
                _isRefreshingDownpipePanel = false;
            }
            catch
            {
                // ClearDownpipeInfoPanel sets the refresh flag back to false itself, so an
                // exception partway through loading does not leave the flag stuck on true.
                ClearDownpipeInfoPanel();
            }
        }

        /// <summary>
        /// When called from another thread, the call is queued on the UI dispatcher and this call
        /// returns before the sync has happened.
        /// </summary>
        private void TrySyncDownpipePanelFromCurrentRevitSelection()
        {
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.BeginInvoke(new Action(TrySyncDownpipePanelFromCurrentRevitSelection));
                return;
            }

            if (!TryGetSelectedRevitDownpipe(out Downpipe selectedDownpipe))
                return;

            // The manager's run, component and drain point ids are set from the matched downpipe,
            // and the high-point key is cleared, before ApplyExternalSelection and the panel
            // refresh run.
            EditModeManager.SelectedRunId = selectedDownpipe.ParentRunId;
            EditModeManager.SelectedComponentId = selectedDownpipe.ComponentId;
            EditModeManager.SelectedDrainPointId = selectedDownpipe.ParentDrainPointId;
            EditModeManager.SelectedHighPointWindowKey = null;

            ApplyExternalSelection();
            RefreshDownpipeInfoPanel();
        }

        /// <summary>
        /// Returns false on an API exception, an empty selection or an empty store. Selected ids
        /// are kept only when they are positive and fit in an int, because downpipe instance ids
        /// are stored as int. The first downpipe in store order that matches any selected id and
        /// has both a ComponentId and a ParentRunId wins, so with several selected it is store
        /// order, not selection order, that decides.
        /// </summary>
        private bool TryGetSelectedRevitDownpipe(out Downpipe selectedDownpipe)
        {
            selectedDownpipe = null;

            ICollection<ElementId> selectedIds = null;
            try
            {
                selectedIds = _uiApp?.ActiveUIDocument?.Selection?.GetElementIds();
            }
            catch
            {
                return false;
            }

            if (selectedIds == null || selectedIds.Count == 0)
                return false;

            var selectedIntIds = new HashSet<int>();
            foreach (ElementId id in selectedIds)
            {
                if (id == null || id == ElementId.InvalidElementId)
                    continue;

                long value = id.Value;
                if (value <= 0 || value > int.MaxValue)
                    continue;

                selectedIntIds.Add((int)value);
            }

            if (selectedIntIds.Count == 0)
                return false;

            List<Downpipe> allDownpipes = GutterDataStore.GetDownpipes();
            if (allDownpipes == null || allDownpipes.Count == 0)
                return false;

            selectedDownpipe = allDownpipes.FirstOrDefault(dp =>
                dp != null &&
                dp.RevitFamilyInstanceId > 0 &&
                selectedIntIds.Contains(dp.RevitFamilyInstanceId) &&
                !string.IsNullOrEmpty(dp.ComponentId) &&
                !string.IsNullOrEmpty(dp.ParentRunId));

            return selectedDownpipe != null;
        }

        /// <summary>
        /// Returns an empty string when the parameter is missing or has an unhandled storage type
        /// such as ElementId. Doubles with length names are converted from Revit's internal feet to
        /// millimetres, and those with angle names from radians to degrees, with up to three
        /// decimals in the invariant culture. So 1 ft gives "304.8" and π/4 gives "45". Other
        /// doubles use Revit's display string, or G6 when that is null.
        /// </summary>
        private static string GetRevitParamText(FamilyInstance fi, string paramName)
        {
            Parameter p = fi.LookupParameter(paramName);
            if (p == null) return string.Empty;

            switch (p.StorageType)
            {
                case StorageType.Double:
                    if (IsDownpipeLengthParam(paramName))
                    {
                        double mm = UnitUtils.ConvertFromInternalUnits(p.AsDouble(), UnitTypeId.Millimeters);
                        return mm.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture);
                    }

                    if (IsDownpipeAngleParam(paramName))
                    {
                        double deg = UnitUtils.ConvertFromInternalUnits(p.AsDouble(), UnitTypeId.Degrees);
                        return deg.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture);
                    }

                    return (p.AsValueString()
                        ?? p.AsDouble().ToString("G6", System.Globalization.CultureInfo.InvariantCulture));
                case StorageType.Integer:
                    return p.AsInteger().ToString(System.Globalization.CultureInfo.InvariantCulture);
                case StorageType.String:
                    return p.AsString() ?? string.Empty;
                default:
                    return string.Empty;
            }
        }

        private static bool IsDownpipeLengthParam(string paramName)
        {
            // A null or empty name is never treated as a length.
            return !string.IsNullOrEmpty(paramName) && DownpipeLengthParamNames.Contains(paramName);
        }

        /// <summary>
        /// Matching is ordinal and case-sensitive, so "angle" is not treated as an angle and its
        /// value falls through to the display-string branch.
        /// </summary>
        private static bool IsDownpipeAngleParam(string paramName)
        {
            return string.Equals(paramName, "Angle", StringComparison.Ordinal)
                || string.Equals(paramName, "Connector_1_Angle", StringComparison.Ordinal)
                || string.Equals(paramName, "Connector_2_Angle", StringComparison.Ordinal)
                || string.Equals(paramName, "Connector_Bottom_Angle", StringComparison.Ordinal)
                || string.Equals(paramName, "Angle_Custom_Branch1", StringComparison.Ordinal)
                || string.Equals(paramName, "Angle_Custom_Branch2", StringComparison.Ordinal);
        }

        /// <summary>
        /// Resets every field under the refresh flag so the resets are not written back. The branch
        /// and adapter selectors are reset with a null tag. After this, the connector tag checks
        /// against "0" find no selection and return false, so the connector option groups end up
        /// shown.
        /// </summary>
        private void ClearDownpipeInfoPanel()
        {
            _isRefreshingDownpipePanel = true;
            downpipePanel.txtDpLength.Text = downpipePanel.txtDpHeight.Text = downpipePanel.txtDpAngle.Text = string.Empty;
            downpipePanel.cmbDpElbowAngleSelector.SelectedIndex = -1;
            downpipePanel.txtDpTopSegmentHeight.Text = downpipePanel.txtDpGooseneckCustomHeight.Text = string.Empty;
            downpipePanel.cmbDpTopFittingType.SelectedIndex = -1;
            downpipePanel.cmbDpFitting1Type.SelectedIndex = -1;
            downpipePanel.txtDpFitting1Height.Text = downpipePanel.txtDpFitting1Angle.Text = string.Empty;
            downpipePanel.SetSelectorByTag("Angle selector_Branch_1", null);
            downpipePanel.SetFieldText("Angle_Custom_Branch1", string.Empty);
            downpipePanel.cmbDpFitting2Type.SelectedIndex = -1;
            downpipePanel.txtDpFitting2Height.Text = downpipePanel.txtDpFitting2Angle.Text = string.Empty;
            downpipePanel.SetSelectorByTag("Angle selector_Branch_2", null);
            downpipePanel.SetFieldText("Angle_Custom_Branch2", string.Empty);
            downpipePanel.cmbDpBottomFittingType.SelectedIndex = -1;
            downpipePanel.SetSelectorByTag("Profile selector_Adapter", null);
            downpipePanel.txtDpBottomFittingAngle.Text = string.Empty;
            UpdateGooseneckCustomHeightVisibility();
            UpdateDownpipeConnectorDependentVisibility();
            _isRefreshingDownpipePanel = false;
        }

        /// <summary>
        /// Selects the ComboBoxItem whose string Tag equals the trimmed value exactly. If none
        /// matches, it falls back to the item tagged "0", and if there is none, it clears the
        /// selection. So "2" selects the item tagged "2", while "" or an unmatched "7" selects the
        /// "0" item. Items that are not ComboBoxItem, or have a non-string Tag, never match.
        /// </summary>
        private static void SetDownpipeSelectorValue(ComboBox combo, string rawValue)
        {
            if (combo == null) return;
            string wanted = (rawValue ?? string.Empty).Trim();

            foreach (var obj in combo.Items)
            {
                if (obj is ComboBoxItem ci && string.Equals(ci.Tag as string, wanted, StringComparison.Ordinal))
                {
                    combo.SelectedItem = ci;
                    return;
                }
            }

            foreach (var obj in combo.Items)
            {
                if (obj is ComboBoxItem ci && string.Equals(ci.Tag as string, "0", StringComparison.Ordinal))
                {
                    combo.SelectedItem = ci;
                    return;
                }
            }

            combo.SelectedIndex = -1;
        }

        /// <summary>
        /// Same flow as OnDownpipeSelectionChanged, but a change to the top fitting combo does not
        /// update the connector visibility here.
        /// </summary>
        internal void CmbDpParam_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var branch1SelectorCombo = downpipePanel.FindComboBox("Angle selector_Branch_1");
            var branch2SelectorCombo = downpipePanel.FindComboBox("Angle selector_Branch_2");
            if (ReferenceEquals(sender, downpipePanel.cmbDpElbowAngleSelector))
                UpdateGooseneckCustomHeightVisibility();

            if (ReferenceEquals(sender, downpipePanel.cmbDpFitting1Type)
                || ReferenceEquals(sender, downpipePanel.cmbDpFitting2Type)
                || ReferenceEquals(sender, branch1SelectorCombo)
                || ReferenceEquals(sender, branch2SelectorCombo)
                || ReferenceEquals(sender, downpipePanel.cmbDpBottomFittingType))
            {
                UpdateDownpipeConnectorDependentVisibility();
            }

            if (_isRefreshingDownpipePanel)
                return;

            ApplyDownpipeParamFromComboBox(sender as ComboBox);
        }

        /// <summary>
        /// The custom-height field, its label and its unit label always stay visible, and are
        /// enabled only when the elbow selector's tag is "0". The unit label is not null-checked
        /// like the other two.
        /// </summary>
        private void UpdateGooseneckCustomHeightVisibility()
        {
            if (downpipePanel.txtDpGooseneckCustomHeight == null || downpipePanel.lblDpGooseneckCustomHeight == null)
                return;

            var selectedItem = downpipePanel.cmbDpElbowAngleSelector?.SelectedItem as ComboBoxItem;
            string selectedTag = selectedItem?.Tag as string;
            bool isGooseneckCustomHeight = string.Equals(selectedTag, "0", StringComparison.Ordinal);

            downpipePanel.txtDpGooseneckCustomHeight.Visibility = Visibility.Visible;
            downpipePanel.txtDpGooseneckCustomHeight.IsEnabled = isGooseneckCustomHeight;

            downpipePanel.lblDpGooseneckCustomHeight.Visibility = Visibility.Visible;
            downpipePanel.lblDpGooseneckCustomHeight.IsEnabled = isGooseneckCustomHeight;

            downpipePanel.lblDpGooseneckCustomHeightUnit.Visibility = Visibility.Visible;
            downpipePanel.lblDpGooseneckCustomHeightUnit.IsEnabled = isGooseneckCustomHeight;
        }

        /// <summary>
        /// Returns false for a null combo, no selection or a non-string Tag.
        /// </summary>
        private static bool IsComboTag(ComboBox combo, string expectedTag)
        {
            var selectedItem = combo?.SelectedItem as ComboBoxItem;
            return string.Equals(selectedItem?.Tag as string, expectedTag, StringComparison.Ordinal);
        }

        /// <summary>
        /// Enabled state follows visibility, and hidden elements are collapsed rather than only
        /// hidden. A null element is skipped.
        /// </summary>
        private static void SetVisibilityAndEnabled(FrameworkElement element, bool visible)
        {
            if (element == null)
                return;

            element.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
            element.IsEnabled = visible;
        }

        /// <summary>
        /// Elements are looked up by name on each call, and any that are missing are skipped by
        /// SetVisibilityAndEnabled.
        /// </summary>
        private void UpdateDownpipeConnectorDependentVisibility()
        {
            var branch1SelectorCombo = downpipePanel.FindComboBox("Angle selector_Branch_1");
            var branch2SelectorCombo = downpipePanel.FindComboBox("Angle selector_Branch_2");

            var topConnectorOptions = downpipePanel.FindName("spDpTopConnectorOptions") as FrameworkElement;
            var connector2Options = downpipePanel.FindName("spDpConnector2Options") as FrameworkElement;
            var connector1Options = downpipePanel.FindName("spDpConnector1Options") as FrameworkElement;
            var bottomConnectorOptions = downpipePanel.FindName("spDpBottomConnectorOptions") as FrameworkElement;

            var branch1AngleSettings = downpipePanel.FindName("spDpBranch1AngleSettings") as FrameworkElement;
            var branch2AngleSettings = downpipePanel.FindName("spDpBranch2AngleSettings") as FrameworkElement;
            var txtBranch1CustomAngle = downpipePanel.FindTextBox("Angle_Custom_Branch1");
            var txtBranch2CustomAngle = downpipePanel.FindTextBox("Angle_Custom_Branch2");
            var lblBranch1CustomAngleUnit = downpipePanel.FindName("lblDpBranch1CustomAngleUnit") as FrameworkElement;
            var lblBranch2CustomAngleUnit = downpipePanel.FindName("lblDpBranch2CustomAngleUnit") as FrameworkElement;
            var lblBranch1CustomAngle = downpipePanel.FindName("lblDpBranch1CustomAngle") as FrameworkElement;
            var lblBranch2CustomAngle = downpipePanel.FindName("lblDpBranch2CustomAngle") as FrameworkElement;
            var adapterProfileSelectorPanel = downpipePanel.FindName("spDpAdapterProfileSelector") as FrameworkElement;
            var txtBottomFittingAngle = downpipePanel.FindTextBox("Connector_Bottom_Angle");
            var lblBottomFittingAngle = downpipePanel.FindName("lblDpBottomFittingAngle") as FrameworkElement;

            // Each connector group is shown unless its type tag is "0", which includes when
            // nothing is selected.
            bool showTopConnectorOptions = !IsComboTag(downpipePanel.cmbDpTopFittingType, "0");
            SetVisibilityAndEnabled(topConnectorOptions, showTopConnectorOptions);

            bool showConnector2 = !IsComboTag(downpipePanel.cmbDpFitting2Type, "0");
            SetVisibilityAndEnabled(connector2Options, showConnector2);

            bool showConnector1 = !IsComboTag(downpipePanel.cmbDpFitting1Type, "0");
            SetVisibilityAndEnabled(connector1Options, showConnector1);

            bool showBottom = !IsComboTag(downpipePanel.cmbDpBottomFittingType, "0");
            SetVisibilityAndEnabled(bottomConnectorOptions, showBottom);

            // Branch angle settings need fitting type "1", and the custom angle also needs the
            // branch selector at "0".
            bool showBranch1AngleSettings = showConnector1 && IsComboTag(downpipePanel.cmbDpFitting1Type, "1");
            SetVisibilityAndEnabled(branch1AngleSettings, showBranch1AngleSettings);

            bool showCustomAngle = showBranch1AngleSettings && IsComboTag(branch1SelectorCombo, "0");
            SetVisibilityAndEnabled(txtBranch1CustomAngle, showCustomAngle);
            SetVisibilityAndEnabled(lblBranch1CustomAngleUnit, showCustomAngle);
            SetVisibilityAndEnabled(lblBranch1CustomAngle, showCustomAngle);

            bool showBranch2AngleSettings = showConnector2 && IsComboTag(downpipePanel.cmbDpFitting2Type, "1");
            SetVisibilityAndEnabled(branch2AngleSettings, showBranch2AngleSettings);

            bool showBranch2CustomAngle = showBranch2AngleSettings && IsComboTag(branch2SelectorCombo, "0");
            SetVisibilityAndEnabled(txtBranch2CustomAngle, showBranch2CustomAngle);
            SetVisibilityAndEnabled(lblBranch2CustomAngleUnit, showBranch2CustomAngle);
            SetVisibilityAndEnabled(lblBranch2CustomAngle, showBranch2CustomAngle);

            // Bottom type "2" shows only the adapter profile, "3" shows both the profile and the
            // angle, and any other type except "0" shows only the angle.
            bool bottomAllowsNestedProfile = IsComboTag(downpipePanel.cmbDpBottomFittingType, "2")
                || IsComboTag(downpipePanel.cmbDpBottomFittingType, "3");
            SetVisibilityAndEnabled(adapterProfileSelectorPanel, showBottom && bottomAllowsNestedProfile);

            bool showPlainBottomOffset = showBottom && !IsComboTag(downpipePanel.cmbDpBottomFittingType, "2");
            SetVisibilityAndEnabled(txtBottomFittingAngle, showPlainBottomOffset);
            SetVisibilityAndEnabled(lblBottomFittingAngle, showPlainBottomOffset);
        }

        /// <summary>
        /// Ordinal, exact match on the two branch custom-angle parameter names only.
        /// </summary>
        private static bool IsBranchCustomAngleParam(string paramName)
        {
            return string.Equals(paramName, "Angle_Custom_Branch1", StringComparison.Ordinal)
                || string.Equals(paramName, "Angle_Custom_Branch2", StringComparison.Ordinal);
        }

        /// <summary>
        /// Strips the degree sign, then tries an integer in the invariant and then the current
        /// culture, then a double in the current and then the invariant culture, rounded away from
        /// zero. Last, it keeps only digits, signs, dots and commas and tries once more; input that
        /// still fails becomes BranchCustomAngleMin. The result is clamped between
        /// BranchCustomAngleMin and BranchCustomAngleMax. For example, "22.5°" fails as an integer,
        /// parses as 22.5 and becomes "23" before clamping.
        /// </summary>
        private static string NormalizeBranchCustomAngleText(string text)
        {
            string normalized = (text ?? string.Empty).Trim().Replace("°", string.Empty).Trim();

            int deg;
            if (!int.TryParse(normalized, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out deg) &&
                !int.TryParse(normalized, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.CurrentCulture, out deg))
            {
                double deg2;
                if (double.TryParse(normalized, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.CurrentCulture, out deg2) ||
                    double.TryParse(normalized, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out deg2))
                {
                    deg = (int)Math.Round(deg2, MidpointRounding.AwayFromZero);
                }
                else
                {
                    string digits = new string(normalized.Where(c => char.IsDigit(c) || c == '-' || c == '+' || c == '.' || c == ',').ToArray());
                    if (double.TryParse(digits, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.CurrentCulture, out deg2) ||
                        double.TryParse(digits, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out deg2))
                    {
                        deg = (int)Math.Round(deg2, MidpointRounding.AwayFromZero);
                    }
                    else
                    {
                        deg = BranchCustomAngleMin;
                    }
                }
            }

            deg = Math.Max(BranchCustomAngleMin, Math.Min(BranchCustomAngleMax, deg));
            return deg.ToString(System.Globalization.CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Heights below 1500 mm are raised to 1500.
        /// </summary>
        private static string ClampDownpipeHeightText(string text)
        {
            return ClampMinimumMillimeterText(text, 1500d);
        }

        private static string ClampGooseneckCustomHeightText(string text)
        {
            return ClampMinimumMillimeterText(text, MinGooseneckCustomHeightMm);
        }

        /// <summary>
        /// Removes a trailing "mm", parses in the invariant and then the current culture, rounds
        /// away from zero and raises the value to minMm; there is no upper bound. So "2000.4mm"
        /// gives "2000" and "-300" gives the minimum. The fallback keeps digits only, dropping
        /// signs and separators, so "abc 2.5" becomes 25 and is then raised to the minimum. Text
        /// with no digits returns the minimum.
        /// </summary>
        private static string ClampMinimumMillimeterText(string text, double minMm)
        {
            string normalized = (text ?? string.Empty).Trim();
            if (normalized.EndsWith("mm", StringComparison.OrdinalIgnoreCase))
                normalized = normalized.Substring(0, normalized.Length - 2).Trim();

            double mm;
            if (double.TryParse(normalized, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out mm) ||
                double.TryParse(normalized, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.CurrentCulture, out mm))
            {
                mm = Math.Round(mm, MidpointRounding.AwayFromZero);
                if (mm < minMm)
                    mm = minMm;
                return mm.ToString("0", System.Globalization.CultureInfo.InvariantCulture);
            }

            string digits = new string(normalized.Where(char.IsDigit).ToArray());
            if (digits.Length == 0)
                return minMm.ToString("0", System.Globalization.CultureInfo.InvariantCulture);

            double parsedDigits = double.Parse(digits, System.Globalization.CultureInfo.InvariantCulture);
            if (parsedDigits < minMm)
                parsedDigits = minMm;

            return parsedDigits.ToString("0", System.Globalization.CultureInfo.InvariantCulture);
        }

    }
}
