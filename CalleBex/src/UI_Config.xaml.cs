/*
 * Drives a modal Revit settings window that edits stored defaults for gutter runs, downpipes and
 * flashing, two geometry constraints and scheduling parameter names, and shows a family-library
 * diagnostic tab. RunExternal loads the stored Params and builds the window. The constructor and
 * its Loaded handlers copy those values into the three embedded panels, the flashing filter and
 * plain properties. On OK, RunExternal copies the public properties back into Params and saves
 * them in a transaction when a document is open. The panels call back through IFlashingPanelHost,
 * IGutterRunPanelHost and IDownpipePanelHost, and the host methods pick a commit, clamp or
 * visibility routine by control identity or by the control's Tag string. Refresh and suppress
 * flags are raised while code repopulates controls, so the selection events this raises do not
 * feed back into the state being built.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Linq;
using System.Text.RegularExpressions;
using DrateNex;
using static CalleBex.WindowHelper;

namespace CalleBex
{
    public partial class UI_Config : System.Windows.Window, IFlashingPanelHost, IGutterRunPanelHost, IDownpipePanelHost
    {
        // --- Gutter run panel field tags ---
        private const string GrTagGutterSection = "GutterSection";
        /// <summary>
        /// The tag constants name fields inside runPanel. They are passed to FindComboBox,
        /// FindSlider, GetFieldText and the other lookups, and compared ordinally with each
        /// control's Tag in the host callbacks, so a change here must match the panel's Tag strings
        /// exactly.
        /// </summary>
        private const string GrTagDownpipeSection = "DownpipeSection";
        private const string GrTagMinSlope = "MinSlope";
        private const string GrTagDrainSpacing = "DrainSpacing";
        private const string GrTagHorizontalOffset = "HorizontalOffset";
        private const string GrTagVerticalOffset = "VerticalOffset";
        private const string GrTagStartExtension = "StartExtension";
        private const string GrTagEndExtension = "EndExtension";
        private const string GrTagApplyMaterial = "ApplyMaterial";
        private const string GrTagShowBrackets = "ShowBrackets";
        private const string GrTagSetEqualEndDistanceForBrackets = "SetEqualEndDistanceForBrackets";
        private const string GrTagBracketEndDistance = "BracketEndDistance";
        private const string GrTagShowSupportRods = "ShowSupportRods";
        private const string GrTagShowLadderSupport = "ShowLadderSupport";
        private const string GrTagMaterial = "Material";
        /// <summary>
        /// Raised by InitializeGutterPanelFromConfig while it sets the run panel, and exposed
        /// through IGutterRunPanelHost. OnGutterComboSelectionChanged returns early while it is
        /// true, so the downpipe rule and material filtering run once after all selectors are set
        /// rather than after each one.
        /// </summary>
        private bool _isRefreshingGutterPanel;
        /// <summary>
        /// Bounds for the minimum slope in whole mm per metre, applied by ClampGutterMinSlopeMmPerM
        /// to typed and stored values alike.
        /// </summary>
        private const int MinSlopeMinMmPerM = 0;
        private const int MinSlopeMaxMmPerM = 100;

        // --- Downpipe panel field tags ---
        private const int BranchCustomAngleMin = 50;
        /// <summary>
        /// Together with BranchCustomAngleMin these bound a branch custom angle in whole degrees.
        /// NormalizeBranchCustomAngleText forces any typed value into 50 to 89, so 45 becomes 50
        /// and 90 becomes 89.
        /// </summary>
        private const int BranchCustomAngleMax = 89;
        /// <summary>
        /// Floor for the gooseneck custom height text; ClampMinimumMillimeterText raises anything
        /// smaller to 250 and applies no upper limit.
        /// </summary>
        private const double MinGooseneckCustomHeightMm = 250d;
        /// <summary>
        /// True while the Loaded handler sets the downpipe selectors, and reported to the downpipe
        /// panel through IDownpipePanelHost.
        /// </summary>
        private bool _isRefreshingDownpipePanel;
        /// <summary>
        /// Downpipe tags are looked up in downpipePanel and compared ordinally, so the spaces and
        /// underscores in them are significant.
        /// </summary>
        private const string DpTagGooseneckLength = "Gooseneck_Length";
        private const string DpTagHeight = "Height";
        private const string DpTagAngle = "Angle";
        private const string DpTagTopSegmentHeight = "Height_Top segment";
        private const string DpTagGooseneckCustomHeight = "Gooseneck_Custom_Height";
        private const string DpTagConnector2Height = "Connector_2_Height";
        private const string DpTagConnector2Angle = "Connector_2_Angle";
        private const string DpTagConnector1Height = "Connector_1_Height";
        private const string DpTagConnector1Angle = "Connector_1_Angle";
        private const string DpTagBranch1AngleSelector = "Angle selector_Branch_1";
        private const string DpTagBranch1CustomAngle = "Angle_Custom_Branch1";
        private const string DpTagBranch2AngleSelector = "Angle selector_Branch_2";
        private const string DpTagBranch2CustomAngle = "Angle_Custom_Branch2";
        private const string DpTagBottomConnectorAngle = "Connector_Bottom_Angle";
        private const string DpTagElbowSelector = "Angle selector_Elbow";
        private const string DpTagTopSelector = "Connector_Top_Selector";
        private const string DpTagConnector2Selector = "Connector_2_Selector";
        private const string DpTagConnector1Selector = "Connector_1_Selector";
        private const string DpTagBottomSelector = "Connector_Bottom_Selector";
        private const string DpTagAdapterProfileSelector = "Profile selector_Adapter";

        /// <summary>
        /// The last count handed to SetComponentLibraryTabHeaderMissing. It is kept so
        /// RefreshTabHeaders can rebuild the localized header after a language switch without
        /// validating the library again.
        /// </summary>
        private int _componentLibraryMissingCount;
        /// <summary>
        /// Set while the constructor assigns ItemsSource and SelectedItem of the language combo, so
        /// the initial selection does not call SetLanguage or switch the ribbon.
        /// </summary>
        private bool _suppressLanguageChange;
        /// <summary>
        /// Counts left clicks on the unlock image. ImgDeveloperUnlock_MouseLeftButtonDown reveals
        /// the developer group at the thirtieth click and then sets the unlocked flag; after that,
        /// further clicks do nothing.
        /// </summary>
        private int _developerUnlockClickCount;
        private bool _developerOptionsUnlocked;
        /// <summary>
        /// Floor in metres for both drain point clearance and high point absorption.
        /// ClampConstraintMetersText raises lower or unparseable input to this value.
        /// </summary>
        private const double MinimumGeometryConstraintMeters = 0.5;
        /// <summary>
        /// Set while PopulateSchedulingCombos swaps the combos' ItemsSource and selection. This
        /// stops SchedulingParam_SelectionChanged from overwriting the stored names with the
        /// transient empty selection that the swap produces.
        /// </summary>
        private bool _suppressSchedulingSelection;

        // --- Flashing filter state ---
        private bool _isRefreshingFlashingPanel;
        /// <summary>
        /// Custom flashing height in mm, or null when none is known. It is seeded from the stored
        /// text in the constructor, from the previous bucket height when the Height combo switches
        /// to Custom, or by CommitFlashCustomHeight. It survives a switch back to a bucket, so
        /// choosing Custom again restores it.
        /// </summary>
        private double? _customFlashingHeightMm;
        /// <summary>
        /// Product id chosen in the product combo, or last selected there by
        /// RebuildFlashingProductCombo. ResolveEffectiveFlashingProduct prefers it over the
        /// filter's own default product.
        /// </summary>
        private string _selectedFlashingProductId;
        /// <summary>
        /// Sentinel tags of the "All" row and the "Custom" row in the flashing combos.
        /// ParseFlashTagDouble maps both to null, and the type and color handlers map "All" to null
        /// themselves.
        /// </summary>
        private const string FlashOptAll = "__ALL__";
        private const string FlashOptCustom = "__CUSTOM__";

        // --- XAML control wrappers ---
        // Flashing controls live in flashingPanel.
        private System.Windows.Controls.CheckBox chkGenerateFlashing { get => flashingPanel.chkGenerateFlashing; }
        /// <summary>
        /// These wrappers, like the checkbox one, are read-only properties that fetch the named
        /// control from flashingPanel on each access, so the handlers here can use the control
        /// names directly.
        /// </summary>
        private System.Windows.Controls.Slider sliderFlashingHorizontalOffset { get => flashingPanel.sliderFlashingHorizontalOffset; }
        private System.Windows.Controls.Slider sliderFlashingVerticalOffset { get => flashingPanel.sliderFlashingVerticalOffset; }
        private System.Windows.Controls.TextBox txtFlashingHorizontalOffset { get => flashingPanel.txtFlashingHorizontalOffset; }
        private System.Windows.Controls.TextBox txtFlashingVerticalOffset { get => flashingPanel.txtFlashingVerticalOffset; }
        private System.Windows.Controls.ComboBox cmbFlashMaterialThickness { get => flashingPanel.cmbFlashMaterialThickness; }
        private System.Windows.Controls.ComboBox cmbFlashType { get => flashingPanel.cmbFlashType; }
        private System.Windows.Controls.ComboBox cmbFlashTopAngle { get => flashingPanel.cmbFlashTopAngle; }
        private System.Windows.Controls.ComboBox cmbFlashHeight { get => flashingPanel.cmbFlashHeight; }
        private System.Windows.Controls.ComboBox cmbFlashMaterial { get => flashingPanel.cmbFlashMaterial; }
        private System.Windows.Controls.ComboBox cmbFlashProduct { get => flashingPanel.cmbFlashProduct; }
        private System.Windows.Controls.ContentControl cntFlashSelectedProductSummary { get => flashingPanel.cntFlashSelectedProductSummary; }
        private System.Windows.Controls.TextBox txtFlashCustomHeight { get => flashingPanel.txtFlashCustomValue; }

        // --- IFlashingPanelHost ---
        bool IFlashingPanelHost.IsRefreshingFlashingPanel => _isRefreshingFlashingPanel;

        /// <summary>
        /// Only the Generate Flashing checkbox affects this window. Toggling it swaps the
        /// selected-product summary between the product label and the "-" placeholder.
        /// </summary>
        void IFlashingPanelHost.OnFlashingCheckChanged(System.Windows.Controls.CheckBox source, System.Windows.RoutedEventArgs e)
        {
            if (source == chkGenerateFlashing)
            {
                UpdateFlashingSelectedProductInfo();
            }
        }

        /// <summary>
        /// Routes by control identity. The four filter combos share FlashingFilter_Changed, which
        /// tells them apart again by sender, while the color and product combos have their own
        /// handlers. A combo not listed here is ignored.
        /// </summary>
        void IFlashingPanelHost.OnFlashingComboSelectionChanged(System.Windows.Controls.ComboBox source, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            if (source == flashingPanel.cmbFlashMaterialThickness) { FlashingFilter_Changed(source, e); return; }
            if (source == flashingPanel.cmbFlashType) { FlashingFilter_Changed(source, e); return; }
            if (source == flashingPanel.cmbFlashTopAngle) { FlashingFilter_Changed(source, e); return; }
            if (source == flashingPanel.cmbFlashHeight) { FlashingFilter_Changed(source, e); return; }
            if (source == flashingPanel.cmbFlashMaterial) { CmbFlashMaterial_SelectionChanged(source, e); return; }
            if (source == flashingPanel.cmbFlashProduct) { CmbFlashProduct_SelectionChanged(source, e); return; }
        }

        /// <summary>
        /// Routes lost focus of the two offset boxes and the custom height box to their commit
        /// handlers; any other text box is ignored.
        /// </summary>
        void IFlashingPanelHost.OnFlashingTextLostFocus(System.Windows.Controls.TextBox source, System.Windows.RoutedEventArgs e)
        {
            if (source == flashingPanel.txtFlashingHorizontalOffset) { TxtFlashingHorizontalOffset_LostFocus(source, e); return; }
            if (source == flashingPanel.txtFlashingVerticalOffset) { TxtFlashingVerticalOffset_LostFocus(source, e); return; }
            if (source == flashingPanel.txtFlashCustomValue) { TxtFlashCustomHeight_LostFocus(source, e); return; }
        }

        /// <summary>
        /// Forwards every key press; each target handler acts only on Enter.
        /// </summary>
        void IFlashingPanelHost.OnFlashingTextKeyDown(System.Windows.Controls.TextBox source, System.Windows.Input.KeyEventArgs e)
        {
            if (source == flashingPanel.txtFlashingHorizontalOffset) { TxtFlashingHorizontalOffset_KeyDown(source, e); return; }
            if (source == flashingPanel.txtFlashingVerticalOffset) { TxtFlashingVerticalOffset_KeyDown(source, e); return; }
            if (source == flashingPanel.txtFlashCustomValue) { TxtFlashCustomHeight_KeyDown(source, e); return; }
        }

        /// <summary>
        /// The source is not checked, so every text box routed here gets the same signed-decimal
        /// filter.
        /// </summary>
        void IFlashingPanelHost.OnFlashingTextPreviewInput(System.Windows.Controls.TextBox source, System.Windows.Input.TextCompositionEventArgs e)
        {
            // Both flashing offset fields are signed; the custom-height field also
            // accepts signed decimals (its commit clamps to [HeightMin, HeightMax]).
            NumericSignedDecimalOnly(source, e);
        }

        /// <summary>
        /// Each slider handler writes the rounded value into its text box and into the matching
        /// DefaultFlashing...Offset property.
        /// </summary>
        void IFlashingPanelHost.OnFlashingSliderValueChanged(System.Windows.Controls.Slider source, System.Windows.RoutedPropertyChangedEventArgs<double> e)
        {
            if (source == flashingPanel.sliderFlashingHorizontalOffset) { SliderFlashingHorizontalOffset_ValueChanged(source, e); return; }
            if (source == flashingPanel.sliderFlashingVerticalOffset) { SliderFlashingVerticalOffset_ValueChanged(source, e); return; }
        }

        void IFlashingPanelHost.OnFlashingSliderAdjustCompleted(object source, System.Windows.Input.MouseButtonEventArgs e)
        {
            // No additional commit needed.
        }

        /// <summary>
        /// Every button click routed from the flashing panel resets the filters, whatever its
        /// source.
        /// </summary>
        void IFlashingPanelHost.OnFlashingButtonClick(System.Windows.Controls.Button source, System.Windows.RoutedEventArgs e)
        {
            BtnResetFlashingFilters_Click(source, e);
        }

        // --- IGutterRunPanelHost ---
        bool IGutterRunPanelHost.IsRefreshingGutterPanel => _isRefreshingGutterPanel;

        /// <summary>
        /// Only the gutter section and downpipe section combos trigger work. The downpipe rule runs
        /// first because it may change the downpipe selection; the material filter then reads the
        /// gutter section. Changes made while the refresh flag is set are skipped, since
        /// InitializeGutterPanelFromConfig runs both steps itself afterwards.
        /// </summary>
        void IGutterRunPanelHost.OnGutterComboSelectionChanged(System.Windows.Controls.ComboBox source, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            if (_isRefreshingGutterPanel) { return; }
            string tag = (source as System.Windows.FrameworkElement)?.Tag as string;
            if (string.Equals(tag, GrTagGutterSection, StringComparison.Ordinal)
                || string.Equals(tag, GrTagDownpipeSection, StringComparison.Ordinal))
            {
                EnforceGutterPanelDownpipeByGutter();
                FilterGutterPanelMaterialCombo();
            }
        }

        /// <summary>
        /// Nothing to do on a checkbox change: the ...ByDefault getters read the checked state
        /// directly when the values are saved.
        /// </summary>
        void IGutterRunPanelHost.OnGutterCheckChanged(System.Windows.Controls.CheckBox source, System.Windows.RoutedEventArgs e)
        {
        }

        /// <summary>
        /// Only the drain spacing, minimum slope and bracket end distance boxes have commit
        /// routines; the offset and extension boxes keep their text as typed.
        /// </summary>
        void IGutterRunPanelHost.OnGutterTextLostFocus(System.Windows.Controls.TextBox source, System.Windows.RoutedEventArgs e)
        {
            string tag = (source as System.Windows.FrameworkElement)?.Tag as string;
            if (string.Equals(tag, GrTagDrainSpacing, StringComparison.Ordinal))
            {
                CommitGutterDrainSpacing();
            }
            else if (string.Equals(tag, GrTagMinSlope, StringComparison.Ordinal))
            {
                CommitGutterMinSlope();
            }
            else if (string.Equals(tag, GrTagBracketEndDistance, StringComparison.Ordinal))
            {
                CommitBracketEndDistance();
            }
        }

        /// <summary>
        /// Enter commits the same three fields as lost focus and marks the key handled. Any other
        /// key, or Enter in another field, passes through.
        /// </summary>
        void IGutterRunPanelHost.OnGutterTextKeyDown(System.Windows.Controls.TextBox source, System.Windows.Input.KeyEventArgs e)
        {
            if (e.Key != System.Windows.Input.Key.Enter) { return; }
            string tag = (source as System.Windows.FrameworkElement)?.Tag as string;
            if (string.Equals(tag, GrTagDrainSpacing, StringComparison.Ordinal))
            {
                CommitGutterDrainSpacing();
                e.Handled = true;
            }
            else if (string.Equals(tag, GrTagMinSlope, StringComparison.Ordinal))
            {
                CommitGutterMinSlope();
                e.Handled = true;
            }
            else if (string.Equals(tag, GrTagBracketEndDistance, StringComparison.Ordinal))
            {
                CommitBracketEndDistance();
                e.Handled = true;
            }
        }

        /// <summary>
        /// Limits only the three integer fields. A composition is rejected when any of its
        /// characters is not a digit, so a minus sign or decimal separator cannot be typed there.
        /// Other run panel fields are not filtered here.
        /// </summary>
        void IGutterRunPanelHost.OnGutterTextPreviewInput(System.Windows.Controls.TextBox source, System.Windows.Input.TextCompositionEventArgs e)
        {
            string tag = (source as System.Windows.FrameworkElement)?.Tag as string;
            if (!string.Equals(tag, GrTagMinSlope, StringComparison.Ordinal)
                && !string.Equals(tag, GrTagDrainSpacing, StringComparison.Ordinal)
                && !string.Equals(tag, GrTagBracketEndDistance, StringComparison.Ordinal))
            {
                return;
            }

            // A null composition text is treated as empty; it has no characters to reject and so
            // is accepted.
            string proposed = e.Text ?? string.Empty;
            for (int i = 0; i < proposed.Length; i++)
            {
                if (!char.IsDigit(proposed[i]))
                {
                    e.Handled = true;
                    break;
                }
            }
        }

        /// <summary>Min slope must be a non-negative whole-mm/m integer.</summary>
        private static int ClampGutterMinSlopeMmPerM(int value)
        {
            // For example, -5 becomes 0, 120 becomes 100 and 7 stays 7.
            if (value < MinSlopeMinMmPerM)
            {
                return MinSlopeMinMmPerM;
            }

            if (value > MinSlopeMaxMmPerM)
            {
                return MinSlopeMaxMmPerM;
            }

            return value;
        }

        /// <summary>
        /// Reads the field and parses it as an integer, first with the invariant culture and then
        /// with the current one. It clamps the result and writes it back as invariant text, so
        /// "007" shows as "7" and "250" as "100". A blank entry, or one with a decimal part such as
        /// "1.5", fails both parses and becomes 1.
        /// </summary>
        private void CommitGutterMinSlope()
        {
            string text = runPanel.GetFieldText(GrTagMinSlope);
            int v;
            if (!int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out v)
                && !int.TryParse(text, NumberStyles.Integer, CultureInfo.CurrentCulture, out v))
            {
                // Fallback for an empty or non-integer entry; it lies inside the clamp range, so
                // the clamp leaves it at 1.
                v = 1;
            }

            v = ClampGutterMinSlopeMmPerM(v);
            runPanel.SetFieldText(GrTagMinSlope, v.ToString(CultureInfo.InvariantCulture));
        }

        void IGutterRunPanelHost.OnGutterSliderValueChanged(System.Windows.Controls.Slider source, System.Windows.RoutedPropertyChangedEventArgs<double> e)
        {
            // Keeps the bound text fields in sync with the slider position.
            string tag = (source as System.Windows.FrameworkElement)?.Tag as string;
            // Each slider writes its value back to the field with the same tag. Offsets and
            // extensions go through FormatOffset, and drain spacing is rounded the same way
            // inline.
            if (string.Equals(tag, GrTagHorizontalOffset, StringComparison.Ordinal))
            {
                runPanel.SetFieldText(GrTagHorizontalOffset, FormatOffset(e.NewValue));
            }
            else if (string.Equals(tag, GrTagVerticalOffset, StringComparison.Ordinal))
            {
                runPanel.SetFieldText(GrTagVerticalOffset, FormatOffset(e.NewValue));
            }
            else if (string.Equals(tag, GrTagStartExtension, StringComparison.Ordinal))
            {
                runPanel.SetFieldText(GrTagStartExtension, FormatOffset(e.NewValue));
            }
            else if (string.Equals(tag, GrTagEndExtension, StringComparison.Ordinal))
            {
                runPanel.SetFieldText(GrTagEndExtension, FormatOffset(e.NewValue));
            }
            else if (string.Equals(tag, GrTagDrainSpacing, StringComparison.Ordinal))
            {
                runPanel.SetFieldText(GrTagDrainSpacing, ((int)Math.Round(e.NewValue)).ToString(CultureInfo.InvariantCulture));
            }
        }

        void IGutterRunPanelHost.OnGutterSliderAdjustCompleted(object source, System.Windows.Input.MouseButtonEventArgs e)
        {
        }

        /// <summary>
        /// Math.Round without a mode rounds halves to even, so 2.5 gives "2", 3.5 gives "4" and
        /// -2.5 gives "-2". The text uses the invariant culture.
        /// </summary>
        private static string FormatOffset(double value)
        {
            return ((int)Math.Round(value)).ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Unlike the minimum slope and bracket distance commits, the bounds here come from the
        /// slider's own Minimum and Maximum. Text that parses in neither the invariant nor the
        /// current culture reverts to the current slider value, so the field snaps back instead of
        /// jumping to a default.
        /// </summary>
        private void CommitGutterDrainSpacing()
        {
            var slider = runPanel.FindSlider(GrTagDrainSpacing);
            if (slider == null) { return; }
            string text = runPanel.GetFieldText(GrTagDrainSpacing);
            double v;
            if (!double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out v)
                && !double.TryParse(text, NumberStyles.Float, CultureInfo.CurrentCulture, out v))
            {
                v = slider.Value;
            }
            // Clamps first and then rounds half to even. A value above Maximum becomes Maximum;
            // inside the range, 7.5 becomes 8 and 6.5 becomes 6.
            v = Math.Round(Math.Max(slider.Minimum, Math.Min(slider.Maximum, v)));
            slider.Value = v; // only fires ValueChanged when the value actually changes
            // The text is written here as well, because an unchanged slider value raises no
            // ValueChanged. Without this step, a rejected entry such as "abc" would stay in the
            // box.
            runPanel.SetFieldText(GrTagDrainSpacing, ((int)v).ToString(CultureInfo.InvariantCulture));
        }

        /// <summary>Bracket end distance: non-negative whole mm in [10; 600].</summary>
        private static int ClampBracketEndDistanceMm(int value)
        {
            // For example, 5 becomes 10, 750 becomes 600 and 250 stays 250.
            if (value < 10)
            {
                return 10;
            }

            if (value > 600)
            {
                return 600;
            }

            return value;
        }

        /// <summary>
        /// Uses the same parse order as the minimum slope commit. A blank or non-integer entry
        /// becomes 300 before clamping, and the field is rewritten as invariant whole-mm text.
        /// </summary>
        private void CommitBracketEndDistance()
        {
            string text = runPanel.GetFieldText(GrTagBracketEndDistance);
            int v;
            if (!int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out v)
                && !int.TryParse(text, NumberStyles.Integer, CultureInfo.CurrentCulture, out v))
            {
                v = 300;
            }

            v = ClampBracketEndDistanceMm(v);
            runPanel.SetFieldText(GrTagBracketEndDistance, v.ToString(CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// Ties the downpipe choice to the gutter section. While the selected gutter section reads
        /// "T100" (ignoring case), the "N85" downpipe item is disabled and "N70" is selected. For
        /// any other section "N85" is enabled again and the current downpipe choice is left as it
        /// is. Nothing happens when either combo cannot be found.
        /// </summary>
        private void EnforceGutterPanelDownpipeByGutter()
        {
            System.Windows.Controls.ComboBox gutterCombo = runPanel.FindComboBox(GrTagGutterSection);
            System.Windows.Controls.ComboBox downpipeCombo = runPanel.FindComboBox(GrTagDownpipeSection);
            if (gutterCombo == null || downpipeCombo == null)
            {
                return;
            }

            bool isT100 = string.Equals(runPanel.GetSelectorContent(GrTagGutterSection, "T100"), "T100", StringComparison.OrdinalIgnoreCase);
            foreach (object item in downpipeCombo.Items)
            {
                // Only ComboBoxItem entries whose Content is a string are compared; any other item
                // keeps its enabled state.
                if (item is System.Windows.Controls.ComboBoxItem comboItem
                    && string.Equals(comboItem.Content as string ?? "", "N85", StringComparison.OrdinalIgnoreCase))
                {
                    comboItem.IsEnabled = !isT100;
                }
            }

            // The reselect follows the disabling, so a previously selected "N85" cannot stay
            // selected with a T100 gutter.
            if (isT100)
            {
                runPanel.SetSelectorByContent(GrTagDownpipeSection, "N70");
            }
        }

        /// <summary>Shows only the materials allowed for the selected gutter section.</summary>
        private void FilterGutterPanelMaterialCombo()
        {
            // Items outside the allowed set are collapsed rather than removed, so the combo's
            // items and their tags stay intact for a later section with a wider set. Afterwards, a
            // current material outside the set is replaced with the first allowed mark for the
            // section.
            System.Windows.Controls.ComboBox materialCombo = runPanel.FindComboBox(GrTagMaterial);
            if (materialCombo == null)
            {
                return;
            }

            string gutterSectionKey = runPanel.GetSelectorContent(GrTagGutterSection, "T100");
            // The library answers with selector indices, and each combo item is mapped to its
            // index through its Tag string. The Tag of every material item must therefore be a
            // mark that MaterialSelectorIndex understands.
            IReadOnlyList<int> allowed = RunMaterialLibrary.CrossSectionAllowedSelectorIndices(gutterSectionKey);

            foreach (object item in materialCombo.Items)
            {
                if (item is not System.Windows.Controls.ComboBoxItem comboItem) { continue; }
                int sel = RunMaterialLibrary.MaterialSelectorIndex(comboItem.Tag as string);
                bool show = false;
                // An item is shown when its index appears anywhere in the allowed list; with an
                // empty list, every item collapses.
                foreach (int a in allowed) { if (a == sel) { show = true; break; } }
                comboItem.Visibility = show ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
            }

            // The current tag goes through NormalizeMaterialMarkOrDefault before it is mapped, as
            // it does when loading and saving, so an empty selection is compared as the normalized
            // default mark.
            int currentSel = RunMaterialLibrary.MaterialSelectorIndex(RunMaterialLibrary.NormalizeMaterialMarkOrDefault(runPanel.GetSelectorItemTag(GrTagMaterial)));
            bool currentAllowed = false;
            foreach (int a in allowed) { if (a == currentSel) { currentAllowed = true; break; } }
            if (!currentAllowed)
            {
                runPanel.SetSelectorByItemTag(GrTagMaterial, RunMaterialLibrary.FirstAllowedMarkForCrossSection(gutterSectionKey));
            }
        }

        /// <summary>
        /// Called from the Loaded handler. It copies the stored Params into the run panel, using
        /// literal defaults where a Param is null, then runs the two commits so stored minimum
        /// slope and bracket distance are clamped on load. The sliders are set last because most of
        /// them read the text just written. The refresh flag is released in finally, and only then
        /// do the downpipe rule and material filter run once, on the final selections.
        /// </summary>
        private void InitializeGutterPanelFromConfig(Params p)
        {
            _isRefreshingGutterPanel = true;
            try
            {
                runPanel.SetSelectorByContent(GrTagGutterSection, p.DefaultGutterSection?.Value ?? "T100");
                runPanel.SetSelectorByContent(GrTagDownpipeSection, p.DefaultDownpipeSection?.Value ?? "N70");
                runPanel.SetSelectorByItemTag(GrTagMaterial, RunMaterialLibrary.NormalizeMaterialMarkOrDefault(p.DefaultMaterial?.Value));
                // Written and then committed, so a stored "0.5" or "250" is normalized to "1" or
                // "100" before the dialog shows.
                runPanel.SetFieldText(GrTagMinSlope, p.DefaultMinSlope?.Value ?? "1");
                CommitGutterMinSlope();
                runPanel.SetFieldText(GrTagHorizontalOffset, p.DefaultHorizontalOffset?.Value ?? "0");
                runPanel.SetFieldText(GrTagVerticalOffset, p.DefaultVerticalOffset?.Value ?? "0");
                runPanel.SetFieldText(GrTagStartExtension, p.DefaultStartExtension?.Value ?? "0");
                runPanel.SetFieldText(GrTagEndExtension, p.DefaultEndExtension?.Value ?? "0");
                bool applyMaterial;
                // bool.TryParse accepts "true" and "false" in any case and ignores surrounding
                // whitespace. Null or any other text gives false, so a flag missing from storage
                // shows unchecked.
                runPanel.SetChecked(GrTagApplyMaterial, bool.TryParse(p.ApplyMaterialByDefault?.Value, out applyMaterial) && applyMaterial);
                bool showBrackets;
                runPanel.SetChecked(GrTagShowBrackets, bool.TryParse(p.DefaultShowBrackets?.Value, out showBrackets) && showBrackets);
                // This default comes from GarvetiaConfig, not from the Params values used elsewhere
                // here.
                runPanel.SetChecked(GrTagSetEqualEndDistanceForBrackets, GarvetiaConfig.DefaultSetEqualEndDistanceForBrackets);
                // The stored distance goes through the same 10 to 600 clamp; without a stored
                // value the field starts at "100".
                runPanel.SetFieldText(GrTagBracketEndDistance, p.DefaultBracketEndDistanceMm?.Value ?? "100");
                CommitBracketEndDistance();
                bool showRods;
                runPanel.SetChecked(GrTagShowSupportRods, bool.TryParse(p.DefaultShowSupportRods?.Value, out showRods) && showRods);
                bool showLadder;
                runPanel.SetChecked(GrTagShowLadderSupport, bool.TryParse(p.DefaultShowLadderSupport?.Value, out showLadder) && showLadder);

                // Each slider takes the value just written to its text field, or 0 when the text
                // parses in neither culture, clamped to the slider's range without rounding.
                InitializeGutterSliderFromText(GrTagHorizontalOffset, 0d);
                InitializeGutterSliderFromText(GrTagVerticalOffset, 0d);
                InitializeGutterSliderFromText(GrTagStartExtension, 0d);
                InitializeGutterSliderFromText(GrTagEndExtension, 0d);
                // Drain spacing has no text written before this point, so its slider is set from
                // the stored value directly. It uses 10 when nothing parses, the same value the
                // DefaultDrainSpacing getter reports when the slider is absent.
                InitializeGutterDrainSlider(p.DefaultDrainSpacing?.Value, 10d);
            }
            finally { _isRefreshingGutterPanel = false; }
            // Runs after the flag is cleared, once, for the final gutter and material selections.
            EnforceGutterPanelDownpipeByGutter();
            FilterGutterPanelMaterialCombo();
        }

        /// <summary>
        /// Parses the field text with the invariant culture and then the current one, falls back to
        /// the given value, and clamps into the slider's range. The value is not rounded, unlike in
        /// CommitGutterDrainSpacing.
        /// </summary>
        private void InitializeGutterSliderFromText(string tag, double fallback)
        {
            var slider = runPanel.FindSlider(tag);
            if (slider == null) { return; }
            string text = runPanel.GetFieldText(tag);
            double v;
            if (!double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out v)
                && !double.TryParse(text, NumberStyles.Float, CultureInfo.CurrentCulture, out v))
            {
                v = fallback;
            }
            slider.Value = Math.Max(slider.Minimum, Math.Min(slider.Maximum, v));
        }

        /// <summary>
        /// A null or empty persisted string fails both parses and yields the fallback before
        /// clamping.
        /// </summary>
        private void InitializeGutterDrainSlider(string persisted, double fallback)
        {
            var slider = runPanel.FindSlider(GrTagDrainSpacing);
            if (slider == null) { return; }
            double v;
            if (!double.TryParse(persisted, NumberStyles.Float, CultureInfo.InvariantCulture, out v)
                && !double.TryParse(persisted, NumberStyles.Float, CultureInfo.CurrentCulture, out v))
            {
                v = fallback;
            }
            slider.Value = Math.Max(slider.Minimum, Math.Min(slider.Maximum, v));
        }

        // --- IDownpipePanelHost (downpipe write-back methods) ---
        bool IDownpipePanelHost.IsRefreshingDownpipePanel => _isRefreshingDownpipePanel;

        /// <summary>
        /// Runs when a downpipe text box commits. Boxes that are disabled or not visible are
        /// skipped, so hidden connector fields keep their text untouched. The tag picks the rule:
        /// branch custom angles are forced into 50 to 89, and the height gets a 1500 mm floor. The
        /// gooseneck custom height gets a 250 mm floor, angle tags become signed values with one
        /// decimal, and every other tag is reduced to its digits.
        /// </summary>
        void IDownpipePanelHost.OnDownpipeTextCommitted(System.Windows.Controls.TextBox source)
        {
            if (source == null) { return; }
            if (!source.IsEnabled || source.Visibility != Visibility.Visible) { return; }

            string tag = (source as System.Windows.FrameworkElement)?.Tag as string;
            if (IsBranchCustomAngleTag(tag))
            {
                source.Text = NormalizeBranchCustomAngleText(source.Text);
            }
            else if (string.Equals(tag, DpTagHeight, StringComparison.Ordinal))
            {
                source.Text = ClampDownpipeHeightText(source.Text);
            }
            else if (string.Equals(tag, DpTagGooseneckCustomHeight, StringComparison.Ordinal))
            {
                source.Text = ClampGooseneckCustomHeightText(source.Text);
            }
            else if (IsDownpipeAngleTag(tag))
            {
                source.Text = NormalizeSignedOneDecimalText(source.Text);
            }
            else
            {
                source.Text = NormalizeWholeNumberText(source.Text, allowNegative: false);
            }
        }

        private static bool IsDownpipeAngleTag(string tag)
        {
            return string.Equals(tag, DpTagAngle, StringComparison.Ordinal)
                || string.Equals(tag, DpTagConnector1Angle, StringComparison.Ordinal)
                || string.Equals(tag, DpTagConnector2Angle, StringComparison.Ordinal)
                || string.Equals(tag, DpTagBottomConnectorAngle, StringComparison.Ordinal);
        }

        /// <summary>
        /// Keeps only the digits, plus a leading minus when allowNegative is set; blank text, or
        /// text without digits, becomes empty. For example, " 1 200 mm " gives "1200". "-30" gives
        /// "30" here, because the only caller passes allowNegative false.
        /// </summary>
        private static string NormalizeWholeNumberText(string text, bool allowNegative)
        {
            string value = (text ?? string.Empty).Trim();
            if (value.Length == 0) { return string.Empty; }
            bool neg = allowNegative && value.StartsWith("-", StringComparison.Ordinal);
            string digits = new string(value.Where(char.IsDigit).ToArray());
            if (digits.Length == 0) { return string.Empty; }
            return (neg ? "-" : string.Empty) + digits;
        }

        /// <summary>
        /// Strips degree signs, then parses with the current culture before the invariant one. It
        /// rounds to one decimal away from zero and prints with "0.#" in the invariant culture, so
        /// "45°" gives "45" and "7.25" gives "7.3". Text that parses in neither culture goes
        /// through the salvage path below; if that fails too, the result is empty.
        /// </summary>
        private static string NormalizeSignedOneDecimalText(string text)
        {
            string value = (text ?? string.Empty).Trim().Replace("°", string.Empty).Trim();
            if (value.Length == 0) { return string.Empty; }

            double parsed;
            if (double.TryParse(value, NumberStyles.Float, CultureInfo.CurrentCulture, out parsed)
                || double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out parsed))
            {
                return Math.Round(parsed, 1, MidpointRounding.AwayFromZero).ToString("0.#", CultureInfo.InvariantCulture);
            }

            // Salvage path: keeps digits and both separators, treats a comma as a decimal point
            // and keeps only the first point. With an English current culture, "7,25" becomes
            // "7.25" and then "7.3". The sign is restored from a leading minus.
            bool neg = value.StartsWith("-", StringComparison.Ordinal);
            string rawText = new string(value.Where(c => char.IsDigit(c) || c == '.' || c == ',').ToArray()).Replace(',', '.');
            int firstDot = rawText.IndexOf('.');
            if (firstDot >= 0)
            {
                // Later points are deleted, so "1.2.3" becomes "1.23".
                rawText = rawText.Substring(0, firstDot + 1) + rawText.Substring(firstDot + 1).Replace(".", string.Empty);
            }

            if (double.TryParse(rawText, NumberStyles.Float, CultureInfo.InvariantCulture, out parsed))
            {
                if (neg) { parsed = -Math.Abs(parsed); }
                return Math.Round(parsed, 1, MidpointRounding.AwayFromZero).ToString("0.#", CultureInfo.InvariantCulture);
            }

            return string.Empty;
        }

        /// <summary>
        /// The elbow selector controls only the gooseneck custom height fields. The connector type
        /// combos and the two branch angle selectors control the connector option panels; the
        /// branch selectors are looked up by tag on each call.
        /// </summary>
        void IDownpipePanelHost.OnDownpipeSelectionChanged(System.Windows.Controls.ComboBox source)
        {
            if (source == downpipePanel.cmbDpElbowAngleSelector)
            {
                UpdateGooseneckCustomHeightVisibility();
            }
            if (source == downpipePanel.cmbDpFitting1Type || source == downpipePanel.cmbDpFitting2Type
                || source == downpipePanel.FindComboBox(DpTagBranch1AngleSelector)
                || source == downpipePanel.FindComboBox(DpTagBranch2AngleSelector)
                || source == downpipePanel.cmbDpTopFittingType || source == downpipePanel.cmbDpBottomFittingType)
            {
                UpdateDownpipeConnectorDependentVisibility();
            }
        }
        /// <summary>
        /// True only when the selected item is a ComboBoxItem whose Tag is exactly the expected
        /// string. A null combo or an empty selection gives false, which the visibility rules read
        /// as "not type 0".
        /// </summary>
        private static bool IsComboTag(System.Windows.Controls.ComboBox combo, string expectedTag)
        {
            return string.Equals(
                (combo?.SelectedItem as ComboBoxItem)?.Tag as string,
                expectedTag,
                StringComparison.Ordinal);
        }

        private static bool IsBranchCustomAngleTag(string tag)
        {
            return string.Equals(tag, DpTagBranch1CustomAngle, StringComparison.Ordinal)
                || string.Equals(tag, DpTagBranch2CustomAngle, StringComparison.Ordinal);
        }

        /// <summary>
        /// Tries, in order: an integer parse, then a decimal parse rounded half away from zero,
        /// then a parse of the text stripped to digits, signs and separators. If all fail, the
        /// minimum is used. The result is clamped to 50 to 89: "60°" gives "60", "72.5" gives "73",
        /// "x95" gives "95" and then "89", and empty text gives "50".
        /// </summary>
        private static string NormalizeBranchCustomAngleText(string text)
        {
            string value = (text ?? string.Empty).Trim().Replace("°", string.Empty).Trim();
            int parsed;
            if (!int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out parsed)
                && !int.TryParse(value, NumberStyles.Integer, CultureInfo.CurrentCulture, out parsed))
            {
                double parsedDouble;
                if (double.TryParse(value, NumberStyles.Float, CultureInfo.CurrentCulture, out parsedDouble)
                    || double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out parsedDouble))
                {
                    parsed = (int)Math.Round(parsedDouble, MidpointRounding.AwayFromZero);
                }
                else
                {
                    string digitsOnly = new string(value.Where(c =>
                        char.IsDigit(c) || c == '-' || c == '+' || c == '.' || c == ',').ToArray());
                    if (double.TryParse(digitsOnly, NumberStyles.Float, CultureInfo.CurrentCulture, out parsedDouble)
                        || double.TryParse(digitsOnly, NumberStyles.Float, CultureInfo.InvariantCulture, out parsedDouble))
                    {
                        parsed = (int)Math.Round(parsedDouble, MidpointRounding.AwayFromZero);
                    }
                    else
                    {
                        parsed = BranchCustomAngleMin;
                    }
                }
            }

            parsed = Math.Max(BranchCustomAngleMin, Math.Min(BranchCustomAngleMax, parsed));
            return parsed.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Hidden elements are also disabled; OnDownpipeTextCommitted relies on this to leave
        /// collapsed fields alone. A null element is skipped, so controls absent from the panel are
        /// tolerated.
        /// </summary>
        private static void SetVisibilityAndEnabled(FrameworkElement element, bool visible)
        {
            if (element == null) { return; }

            element.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
            element.IsEnabled = visible;
        }

        /// <summary>
        /// The gooseneck custom height box, its label and its unit label stay visible, and are
        /// enabled only when the elbow selector's tag is "0". The unit label is found by name and
        /// skipped if it does not exist.
        /// </summary>
        private void UpdateGooseneckCustomHeightVisibility()
        {
            bool customEnabled = IsComboTag(downpipePanel.cmbDpElbowAngleSelector, "0");

            downpipePanel.txtDpGooseneckCustomHeight.Visibility = Visibility.Visible;
            downpipePanel.txtDpGooseneckCustomHeight.IsEnabled = customEnabled;

            downpipePanel.lblDpGooseneckCustomHeight.Visibility = Visibility.Visible;
            downpipePanel.lblDpGooseneckCustomHeight.IsEnabled = customEnabled;

            FrameworkElement customUnitLabel = downpipePanel.FindName("lblDpGooseneckCustomHeightUnit") as FrameworkElement;
            if (customUnitLabel != null)
            {
                customUnitLabel.Visibility = Visibility.Visible;
                customUnitLabel.IsEnabled = customEnabled;
            }
        }

        /// <summary>
        /// Downpipe height floor of 1500 mm, with no upper limit.
        /// </summary>
        private static string ClampDownpipeHeightText(string text)
        {
            return ClampMinimumMillimeterText(text, 1500.0);
        }

        private static string ClampGooseneckCustomHeightText(string text)
        {
            return ClampMinimumMillimeterText(text, MinGooseneckCustomHeightMm);
        }

        /// <summary>
        /// Strips a trailing "mm" in any case, then parses with the current culture and then the
        /// invariant one. It rounds half away from zero to whole mm and raises the result to the
        /// floor. With a 1500 floor, "2999.5 mm" gives "3000", "800" gives "1500" and "abc" gives
        /// "1500".
        /// </summary>
        private static string ClampMinimumMillimeterText(string text, double minMm)
        {
            string value = (text ?? string.Empty).Trim();
            if (value.EndsWith("mm", StringComparison.OrdinalIgnoreCase))
            {
                value = value.Substring(0, value.Length - 2).Trim();
            }

            double parsedDouble;
            if (double.TryParse(value, NumberStyles.Float, CultureInfo.CurrentCulture, out parsedDouble)
                || double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out parsedDouble))
            {
                double rounded = Math.Round(parsedDouble, MidpointRounding.AwayFromZero);
                if (rounded < minMm) { rounded = minMm; }
                return rounded.ToString("0", CultureInfo.InvariantCulture);
            }

            // Fallback when neither culture parses: all digits are joined, so with an English
            // culture "3 000" becomes "3000"; no digits at all yields the floor.
            string digits = new string(value.Where(char.IsDigit).ToArray());
            if (digits.Length == 0) { return minMm.ToString("0", CultureInfo.InvariantCulture); }

            double parsed = double.Parse(digits, CultureInfo.InvariantCulture);
            if (parsed < minMm) { parsed = minMm; }
            return parsed.ToString("0", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Recomputes which connector controls are shown from the current combo tags. A connector's
        /// option panel shows unless its type tag is "0", so an empty selection also shows it. For
        /// the bottom connector, type "2" shows only the adapter profile, "3" shows both adapter
        /// and angle, and any other non-"0" type shows only the angle. Controls are found by tag or
        /// name on each call, and any that is missing is skipped.
        /// </summary>
        private void UpdateDownpipeConnectorDependentVisibility()
        {
            System.Windows.Controls.ComboBox cmbDpBranch1AngleSelector = downpipePanel.FindComboBox(DpTagBranch1AngleSelector);
            System.Windows.Controls.ComboBox cmbDpBranch2AngleSelector = downpipePanel.FindComboBox(DpTagBranch2AngleSelector);
            System.Windows.Controls.TextBox txtDpBranch1CustomAngle = downpipePanel.FindTextBox(DpTagBranch1CustomAngle);
            System.Windows.Controls.TextBox txtDpBranch2CustomAngle = downpipePanel.FindTextBox(DpTagBranch2CustomAngle);
            System.Windows.Controls.TextBox txtDpBottomConnectorAngle = downpipePanel.FindTextBox(DpTagBottomConnectorAngle);
            FrameworkElement spDpTopConnectorOptions = downpipePanel.FindName("spDpTopConnectorOptions") as FrameworkElement;
            FrameworkElement spDpConnector2Options = downpipePanel.FindName("spDpConnector2Options") as FrameworkElement;
            FrameworkElement spDpConnector1Options = downpipePanel.FindName("spDpConnector1Options") as FrameworkElement;
            FrameworkElement spDpBottomConnectorOptions = downpipePanel.FindName("spDpBottomConnectorOptions") as FrameworkElement;
            FrameworkElement spDpBranch1AngleSettings = downpipePanel.FindName("spDpBranch1AngleSettings") as FrameworkElement;
            FrameworkElement spDpBranch2AngleSettings = downpipePanel.FindName("spDpBranch2AngleSettings") as FrameworkElement;
            FrameworkElement lblDpBranch1CustomAngleUnit = downpipePanel.FindName("lblDpBranch1CustomAngleUnit") as FrameworkElement;
            FrameworkElement lblDpBranch2CustomAngleUnit = downpipePanel.FindName("lblDpBranch2CustomAngleUnit") as FrameworkElement;
            FrameworkElement lblDpBranch1CustomAngle = downpipePanel.FindName("lblDpBranch1CustomAngle") as FrameworkElement;
            FrameworkElement lblDpBranch2CustomAngle = downpipePanel.FindName("lblDpBranch2CustomAngle") as FrameworkElement;
            FrameworkElement spDpAdapterProfileSelector = downpipePanel.FindName("spDpAdapterProfileSelector") as FrameworkElement;
            FrameworkElement lblDpBottomFittingAngle = downpipePanel.FindName("lblDpBottomFittingAngle") as FrameworkElement;

            bool topConnectorVisible = !IsComboTag(downpipePanel.cmbDpTopFittingType, "0");
            SetVisibilityAndEnabled(spDpTopConnectorOptions, topConnectorVisible);

            bool fitting2Visible = !IsComboTag(downpipePanel.cmbDpFitting2Type, "0");
            SetVisibilityAndEnabled(spDpConnector2Options, fitting2Visible);

            bool fitting1Visible = !IsComboTag(downpipePanel.cmbDpFitting1Type, "0");
            SetVisibilityAndEnabled(spDpConnector1Options, fitting1Visible);

            bool bottomVisible = !IsComboTag(downpipePanel.cmbDpBottomFittingType, "0");
            SetVisibilityAndEnabled(spDpBottomConnectorOptions, bottomVisible);

            // The branch rules chain. With fitting 1 at type "1" and the branch 1 selector at "0",
            // the settings panel and the custom angle box with its two labels all show; with the
            // selector at any other tag, only the settings panel shows.
            bool branch1AngleVisible = fitting1Visible && IsComboTag(downpipePanel.cmbDpFitting1Type, "1");
            SetVisibilityAndEnabled(spDpBranch1AngleSettings, branch1AngleVisible);

            bool branch1CustomVisible = branch1AngleVisible && IsComboTag(cmbDpBranch1AngleSelector, "0");
            SetVisibilityAndEnabled(txtDpBranch1CustomAngle, branch1CustomVisible);
            SetVisibilityAndEnabled(lblDpBranch1CustomAngleUnit, branch1CustomVisible);
            SetVisibilityAndEnabled(lblDpBranch1CustomAngle, branch1CustomVisible);

            bool branch2AngleVisible = fitting2Visible && IsComboTag(downpipePanel.cmbDpFitting2Type, "1");
            SetVisibilityAndEnabled(spDpBranch2AngleSettings, branch2AngleVisible);

            bool branch2CustomVisible = branch2AngleVisible && IsComboTag(cmbDpBranch2AngleSelector, "0");
            SetVisibilityAndEnabled(txtDpBranch2CustomAngle, branch2CustomVisible);
            SetVisibilityAndEnabled(lblDpBranch2CustomAngleUnit, branch2CustomVisible);
            SetVisibilityAndEnabled(lblDpBranch2CustomAngle, branch2CustomVisible);

            bool bottomAdapterVisible = bottomVisible && (
                IsComboTag(downpipePanel.cmbDpBottomFittingType, "2")
                || IsComboTag(downpipePanel.cmbDpBottomFittingType, "3"));

            bool bottomAngleVisible = bottomVisible && !IsComboTag(downpipePanel.cmbDpBottomFittingType, "2");

            SetVisibilityAndEnabled(spDpAdapterProfileSelector, bottomAdapterVisible);
            SetVisibilityAndEnabled(txtDpBottomConnectorAngle, bottomAngleVisible);
            SetVisibilityAndEnabled(lblDpBottomFittingAngle, bottomAngleVisible);
        }

        /// <summary>
        /// Ignored while the constructor is filling the combo. Otherwise it switches the
        /// application language to the chosen culture.
        /// </summary>
        private void CmbUiLanguage_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_suppressLanguageChange)
                return;

            var option = cmbUiLanguage.SelectedItem as Localization.LanguageOption;
            if (option != null)
            {
                Localization.LocalizationManager.Instance.SetLanguage(option.CultureName);
                // The ribbon holds one button set per language, so it switches with the UI.
                DrateNex.App.ApplyRibbonLanguage(DrateNex.App.IsNorwegianCulture(option.CultureName));
            }
        }

        /// <summary>
        /// Hidden unlock: the developer group, collapsed in the constructor, appears after 30 left
        /// clicks on the image within one window session. The count is not reset, and once
        /// unlocked, further clicks return at once.
        /// </summary>
        private void ImgDeveloperUnlock_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (_developerOptionsUnlocked)
                return;

            // The increment comes before the check, so the thirtieth click itself unlocks.
            _developerUnlockClickCount++;
            if (_developerUnlockClickCount < 30)
                return;

            _developerOptionsUnlocked = true;
            var grp = FindName("grpDeveloperOptions") as System.Windows.Controls.GroupBox;
            if (grp != null)
                grp.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// These properties pass text straight to and from the run panel fields without parsing.
        /// What gets saved is the field text after any commit normalization.
        /// </summary>
        public string DefaultHorizontalOffset
        {
            get { return runPanel.GetFieldText(GrTagHorizontalOffset); }
            set { runPanel.SetFieldText(GrTagHorizontalOffset, value); }
        }

        public string DefaultVerticalOffset
        {
            get { return runPanel.GetFieldText(GrTagVerticalOffset); }
            set { runPanel.SetFieldText(GrTagVerticalOffset, value); }
        }

        public string DefaultStartExtension
        {
            get { return runPanel.GetFieldText(GrTagStartExtension); }
            set { runPanel.SetFieldText(GrTagStartExtension, value); }
        }

        public string DefaultEndExtension
        {
            get { return runPanel.GetFieldText(GrTagEndExtension); }
            set { runPanel.SetFieldText(GrTagEndExtension, value); }
        }

        /// <summary>
        /// Read from the slider rather than the text field and rounded half to even, so the saved
        /// value follows the slider position. "10" is reported when the slider cannot be found.
        /// There is no setter: the stored value reaches the slider through
        /// InitializeGutterDrainSlider.
        /// </summary>
        public string DefaultDrainSpacing
        {
            get
            {
                var slider = runPanel.FindSlider(GrTagDrainSpacing);
                return slider == null
                    ? "10"
                    : ((int)Math.Round(slider.Value)).ToString(CultureInfo.InvariantCulture);
            }
        }

        public string DefaultMinSlope
        {
            get { return runPanel.GetFieldText(GrTagMinSlope); }
            set { runPanel.SetFieldText(GrTagMinSlope, value); }
        }

        /// <summary>
        /// Checkbox flags read live from the run panel when WriteValuesToParams runs.
        /// </summary>
        public bool ShowBracketsByDefault { get { return runPanel.GetChecked(GrTagShowBrackets); } }
        public bool SetEqualEndDistanceForBracketsByDefault { get { return runPanel.GetChecked(GrTagSetEqualEndDistanceForBrackets); } }
        public string DefaultBracketEndDistanceMm
        {
            get { return runPanel.GetFieldText(GrTagBracketEndDistance); }
            set { runPanel.SetFieldText(GrTagBracketEndDistance, value); }
        }
        public bool ShowSupportRodsByDefault { get { return runPanel.GetChecked(GrTagShowSupportRods); } }
        public bool ShowLadderSupportByDefault { get { return runPanel.GetChecked(GrTagShowLadderSupport); } }
        public bool ApplyMaterialByDefault { get { return runPanel.GetChecked(GrTagApplyMaterial); } }

        /// <summary>
        /// Null-tolerant: with no panel or checkbox the getter gives false and the setter does
        /// nothing. An indeterminate checkbox also reads as false.
        /// </summary>
        public bool GenerateFlashingByDefault
        {
            get
            {
                var panel = flashingPanel;
                return panel != null && panel.chkGenerateFlashing?.IsChecked == true;
            }
            set
            {
                var panel = flashingPanel;
                if (panel != null && panel.chkGenerateFlashing != null)
                {
                    panel.chkGenerateFlashing.IsChecked = value;
                }
            }
        }

        /// <summary>
        /// Plain text holders for the flashing panel values, kept in step with the controls by the
        /// handlers. An empty custom height means no custom value.
        /// </summary>
        public string DefaultFlashingCustomHeight { get; set; }
        public string DefaultFlashingHorizontalOffset { get; set; }
        public string DefaultFlashingVerticalOffset { get; set; }
        /// <summary>
        /// Pass-through properties to downpipe panel fields, set in the constructor and read again
        /// by WriteValuesToParams.
        /// </summary>
        public string DefaultDownpipeGooseneckLength { get { return downpipePanel.GetFieldText(DpTagGooseneckLength); } set { downpipePanel.SetFieldText(DpTagGooseneckLength, value); } }
        public string DefaultDownpipeHeight { get { return downpipePanel.GetFieldText(DpTagHeight); } set { downpipePanel.SetFieldText(DpTagHeight, value); } }
        public string DefaultDownpipeAngle { get { return downpipePanel.GetFieldText(DpTagAngle); } set { downpipePanel.SetFieldText(DpTagAngle, value); } }
        public string DefaultDownpipeTopSegmentHeight { get { return downpipePanel.GetFieldText(DpTagTopSegmentHeight); } set { downpipePanel.SetFieldText(DpTagTopSegmentHeight, value); } }
        public string DefaultDownpipeGooseneckCustomHeight { get { return downpipePanel.GetFieldText(DpTagGooseneckCustomHeight); } set { downpipePanel.SetFieldText(DpTagGooseneckCustomHeight, value); } }
        public string DefaultDownpipeConnector2Height { get { return downpipePanel.GetFieldText(DpTagConnector2Height); } set { downpipePanel.SetFieldText(DpTagConnector2Height, value); } }
        public string DefaultDownpipeConnector2Angle { get { return downpipePanel.GetFieldText(DpTagConnector2Angle); } set { downpipePanel.SetFieldText(DpTagConnector2Angle, value); } }
        public string DefaultDownpipeConnector1Height { get { return downpipePanel.GetFieldText(DpTagConnector1Height); } set { downpipePanel.SetFieldText(DpTagConnector1Height, value); } }
        public string DefaultDownpipeConnector1Angle { get { return downpipePanel.GetFieldText(DpTagConnector1Angle); } set { downpipePanel.SetFieldText(DpTagConnector1Angle, value); } }
        public string DefaultDownpipeBranch1CustomAngle { get { return downpipePanel.GetFieldText(DpTagBranch1CustomAngle); } set { downpipePanel.SetFieldText(DpTagBranch1CustomAngle, value); } }
        public string DefaultDownpipeBranch2CustomAngle { get { return downpipePanel.GetFieldText(DpTagBranch2CustomAngle); } set { downpipePanel.SetFieldText(DpTagBranch2CustomAngle, value); } }
        public string DefaultDownpipeBottomConnectorAngle { get { return downpipePanel.GetFieldText(DpTagBottomConnectorAngle); } set { downpipePanel.SetFieldText(DpTagBottomConnectorAngle, value); } }
        /// <summary>
        /// Metre values held as text, normalized by NormalizeGeometryConstraintValues to two
        /// decimals and at least 0.5.
        /// </summary>
        public string DrainPointClearance { get; set; }
        public string HighPointAbsorption { get; set; }
        /// <summary>
        /// Debug flags read from storage in the constructor and written back in
        /// WriteValuesToParams.
        /// </summary>
        public bool ShowDebugOptions { get; set; }
        public bool EnableEditModeDebugSnapshot { get; set; }
        // --- Scheduling (ComboBox + flag) ---
        public bool WriteSchedulingData { get; set; }
        /// <summary>
        /// Names of the target document parameters, empty when none is chosen. They are set by the
        /// scheduling combos, the generate buttons and PopulateSchedulingCombos.
        /// </summary>
        public string SchedulingRunIdParam { get; set; } = "";
        public string SchedulingGutterStockDemandParam { get; set; } = "";
        public string SchedulingDownpipeStockDemandParam { get; set; } = "";
        public string SchedulingFlashingStockDemandParam { get; set; } = "";

        /// <summary>In-session pre-placement constraints for the Flashing panel (no solver logic).</summary>
        private readonly FlashingFilter _flashingFilter = new FlashingFilter();

        /// <summary>
        /// Builds the window in a fixed order. Panel hosts are attached right after
        /// InitializeComponent, so the panels can call back. Stored values are then copied into
        /// properties, the flashing filter and the downpipe fields, and DataContext is set once
        /// those properties hold values. The remaining panel setup is deferred to the Loaded
        /// handler at the end.
        /// </summary>
        public UI_Config()
        {
            InitializeComponent();
            // Each panel receives its host before it is enabled.
            downpipePanel.Host = this;
            downpipePanel.SetContentEnabled(true);
            runPanel.Host = this;
            runPanel.SetContentEnabled(true);
            flashingPanel.Host = this;
            flashingPanel.SetContentEnabled(true);

            // The developer options start hidden and locked for each new window.
            _developerUnlockClickCount = 0;
            _developerOptionsUnlocked = false;
            var devGroup = FindName("grpDeveloperOptions") as System.Windows.Controls.GroupBox;
            if (devGroup != null)
                devGroup.Visibility = Visibility.Collapsed;

            // Keep the window centered on the active screen.
            this.Loaded += (s, e) =>
            {
                WindowHelper.CenterWindowOnActiveScreen(this);
            };

            this.window_Main.Title = $"{Globals.AppName} - " + $"{Localization.Strings.Get("Config_TitleBarSuffix")} ";

            // The same Params object is captured by the Loaded handler below, so both stages read
            // the object loaded by RunExternal.
            Params p = GarvetiaConfig.Params;

            // The flashing filter starts from the GarvetiaConfig defaults rather than from the
            // Params values used for the other fields.
            _flashingFilter.MaterialThicknessMm = GarvetiaConfig.DefaultFlashingFilterThicknessMm;
            _flashingFilter.FlashingType = GarvetiaConfig.DefaultFlashingFilterType;
            _flashingFilter.TopAngleDeg = GarvetiaConfig.DefaultFlashingFilterTopAngleDeg;
            _flashingFilter.HeightMm = GarvetiaConfig.DefaultFlashingFilterHeightMm;
            _flashingFilter.HeightIsCustom = GarvetiaConfig.DefaultFlashingFilterHeightIsCustom;
            _flashingFilter.ColorName = GarvetiaConfig.DefaultFlashingFilterColor;
            DefaultFlashingCustomHeight = p.DefaultFlashingCustomHeight?.Value ?? "";
            DefaultFlashingHorizontalOffset = p.DefaultFlashingHorizontalOffset?.Value ?? "0";
            DefaultFlashingVerticalOffset = p.DefaultFlashingVerticalOffset?.Value ?? "0";
            GenerateFlashingByDefault = GarvetiaConfig.DefaultGenerateFlashing;

            double flashingCustomHeight;
            // A stored custom height that parses with the invariant culture switches the filter
            // into Custom mode and drops the bucket height. An empty or unparseable text leaves
            // the filter's configured height as it is.
            if (double.TryParse(DefaultFlashingCustomHeight, NumberStyles.Float, CultureInfo.InvariantCulture, out flashingCustomHeight))
            {
                _customFlashingHeightMm = flashingCustomHeight;
                _flashingFilter.HeightIsCustom = true;
                _flashingFilter.HeightMm = null;
            }

            // Downpipe fields get literal defaults when a Param is null; they are normalized only
            // when the user commits a field.
            DefaultDownpipeGooseneckLength = p.DefaultDownpipeGooseneckLength?.Value ?? "1000";
            DefaultDownpipeHeight = p.DefaultDownpipeHeight?.Value ?? "3000";
            DefaultDownpipeAngle = p.DefaultDownpipeAngle?.Value ?? "0";
            DefaultDownpipeTopSegmentHeight = p.DefaultDownpipeTopSegmentHeight?.Value ?? "0";
            DefaultDownpipeGooseneckCustomHeight = p.DefaultDownpipeGooseneckCustomHeight?.Value ?? "300";
            DefaultDownpipeConnector2Height = p.DefaultDownpipeConnector2Height?.Value ?? "0";
            DefaultDownpipeConnector2Angle = p.DefaultDownpipeConnector2Angle?.Value ?? "0";
            DefaultDownpipeConnector1Height = p.DefaultDownpipeConnector1Height?.Value ?? "0";
            DefaultDownpipeConnector1Angle = p.DefaultDownpipeConnector1Angle?.Value ?? "0";
            DefaultDownpipeBranch1CustomAngle = p.DefaultDownpipeBranch1CustomAngle?.Value ?? "60";
            DefaultDownpipeBranch2CustomAngle = p.DefaultDownpipeBranch2CustomAngle?.Value ?? "60";
            DefaultDownpipeBottomConnectorAngle = p.DefaultDownpipeBottomConnectorAngle?.Value ?? "0";
            // Both default to 0.5, the same as the minimum.
            DrainPointClearance = p.DrainPointEndpointClearance?.Value ?? "0.5";
            HighPointAbsorption = p.HighPointAbsorption?.Value ?? "0.5";
            // Run now so the properties and boxes start in the two-decimal form. When the boxes
            // are still empty the property text is used, so "0.5" becomes "0.50".
            NormalizeGeometryConstraintValues();

            bool showDebug;
            // Unparseable or missing flags read as false.
            ShowDebugOptions = bool.TryParse(p.ShowDebugOptions?.Value, out showDebug) ? showDebug : false;
            bool editModeSnapshot;
            EnableEditModeDebugSnapshot = bool.TryParse(p.EnableEditModeDebugSnapshot?.Value, out editModeSnapshot) ? editModeSnapshot : false;

            bool writeScheduling;
            WriteSchedulingData = bool.TryParse(p.WriteSchedulingData?.Value, out writeScheduling) && writeScheduling;
            SchedulingRunIdParam = p.SchedulingRunIdParam?.Value ?? "";
            SchedulingGutterStockDemandParam = p.SchedulingGutterStockDemandParam?.Value ?? "";
            SchedulingDownpipeStockDemandParam = p.SchedulingDownpipeStockDemandParam?.Value ?? "";
            SchedulingFlashingStockDemandParam = p.SchedulingFlashingStockDemandParam?.Value ?? "";

            // Set after the properties hold their stored values.
            DataContext = this;
            // First library pass; it runs again in the Loaded handler.
            RefreshComponentLibraryTab();

            // LocalizationManager.Instance outlives the window, so the handler is removed on
            // Closed; otherwise a closed window would keep refreshing.
            Localization.LocalizationManager.Instance.PropertyChanged += OnLanguageChanged;
            this.Closed += (s, e) =>
            {
                Localization.LocalizationManager.Instance.PropertyChanged -= OnLanguageChanged;
            };
            // Uses the missing count stored by the library pass just above.
            RefreshTabHeaders();

            // Filled with the flag set, so selecting the current language does not apply it again.
            _suppressLanguageChange = true;
            cmbUiLanguage.ItemsSource = Localization.LocalizationManager.Instance.AvailableLanguages;
            cmbUiLanguage.SelectedItem = Localization.LocalizationManager.Instance.CurrentLanguage;
            _suppressLanguageChange = false;

            // Second Loaded handler, run after the centering one. It fills the run panel and sets
            // the downpipe selectors under the refresh flag, then runs both visibility updates on
            // the final selections. It also seeds the two flashing sliders, builds the flashing
            // combos, and refreshes the library tab and scheduling combos.
            this.Loaded += (s, e) =>
            {
                InitializeGutterPanelFromConfig(p);
                // The flag covers only the selector assignments.
                _isRefreshingDownpipePanel = true;
                downpipePanel.SetSelectorByTag(DpTagTopSelector, (p.DefaultDownpipeTopConnectorSelector?.Value ?? "0"));
                downpipePanel.SetSelectorByTag(DpTagConnector2Selector, (p.DefaultDownpipeConnector2Selector?.Value ?? "0"));
                downpipePanel.SetSelectorByTag(DpTagConnector1Selector, (p.DefaultDownpipeConnector1Selector?.Value ?? "0"));
                downpipePanel.SetSelectorByTag(DpTagBranch2AngleSelector, (p.DefaultDownpipeBranch2AngleSelector?.Value ?? "1"));
                downpipePanel.SetSelectorByTag(DpTagBranch1AngleSelector, (p.DefaultDownpipeBranch1AngleSelector?.Value ?? "1"));
                downpipePanel.SetSelectorByTag(DpTagBottomSelector, (p.DefaultDownpipeBottomConnectorSelector?.Value ?? "1"));
                downpipePanel.SetSelectorByTag(DpTagAdapterProfileSelector, (p.DefaultDownpipeAdapterProfileSelector?.Value ?? "1"));
                downpipePanel.SetSelectorByTag(DpTagElbowSelector, (p.DefaultDownpipeElbowAngleSelector?.Value ?? "1"));
                _isRefreshingDownpipePanel = false;
                // Run explicitly after the flag is cleared, so visibility reflects the final
                // combination of selectors.
                UpdateGooseneckCustomHeightVisibility();
                UpdateDownpipeConnectorDependentVisibility();

                // The slider takes the text box value if it parses; only an empty or unparseable
                // box falls back to the stored offset, for example 25 from a stored "25". The box
                // is then rewritten from the clamped slider value as a rounded integer.
                InitializeSliderFromText(
                    sliderFlashingHorizontalOffset,
                    txtFlashingHorizontalOffset,
                    ParseDecimalOrDefault(DefaultFlashingHorizontalOffset, 0d));
                SyncSliderTargetText(txtFlashingHorizontalOffset, sliderFlashingHorizontalOffset.Value);

                InitializeSliderFromText(
                    sliderFlashingVerticalOffset,
                    txtFlashingVerticalOffset,
                    ParseDecimalOrDefault(DefaultFlashingVerticalOffset, 0d));
                SyncSliderTargetText(txtFlashingVerticalOffset, sliderFlashingVerticalOffset.Value);
                // Builds all flashing combos from the filter state prepared in the constructor.
                RebuildFlashingUi();
                RefreshComponentLibraryTab();
                PopulateSchedulingCombos();
            };
        }

        #region Scheduling support

        /// <summary>
        /// Any exception while reaching the active document is swallowed and reported as no
        /// document; callers treat null as nothing to list or validate.
        /// </summary>
        private static Autodesk.Revit.DB.Document SchedulingDocOrNull()
        {
            try { return Globals.App?.ActiveUIDocument?.Document; }
            catch { return null; }
        }

        /// <summary>Fills the scheduling combo boxes with valid target names and pre-selects.</summary>
        private void PopulateSchedulingCombos()
        {
            // Without a document both candidate lists are empty and the combos end up blank. The
            // stored names survive, because the assignments below are skipped.
            Autodesk.Revit.DB.Document doc = SchedulingDocOrNull();
            // Keeps SchedulingParam_SelectionChanged from writing the transient selections back
            // while the combos are rebuilt.
            _suppressSchedulingSelection = true;
            try
            {
                List<string> text = doc != null
                    ? SchedulingParameterService.GetCandidateParameterNames(doc, SchedulingParameterService.SchedulingParamKind.Text)
                    : new List<string>();
                List<string> num = doc != null
                    ? SchedulingParameterService.GetCandidateParameterNames(doc, SchedulingParameterService.SchedulingParamKind.Number)
                    : new List<string>();

                // The Run ID takes text parameters; the three stock demands take number
                // parameters. With a document, each stored name is replaced by what the fill
                // returns, so a name that is no longer a candidate is cleared.
                string runId = FillSchedulingCombo(cmbRunIdParam, text, SchedulingRunIdParam);
                string gutterDemand = FillSchedulingCombo(cmbGutterStockDemandParam, num, SchedulingGutterStockDemandParam);
                string downpipeDemand = FillSchedulingCombo(cmbDownpipeStockDemandParam, num, SchedulingDownpipeStockDemandParam);
                string flashingDemand = FillSchedulingCombo(cmbFlashingStockDemandParam, num, SchedulingFlashingStockDemandParam);
                if (doc != null)
                {
                    SchedulingRunIdParam = runId;
                    SchedulingGutterStockDemandParam = gutterDemand;
                    SchedulingDownpipeStockDemandParam = downpipeDemand;
                    SchedulingFlashingStockDemandParam = flashingDemand;
                }
            }
            finally { _suppressSchedulingSelection = false; }
            // Runs after the flag is cleared, using the names as they now stand.
            UpdateSchedulingWarnings();
        }

        /// <summary>
        /// Copies the names into a fresh list used as ItemsSource. It then selects the entry
        /// matching the stored name, ignoring case, and returns the list's own spelling, so a
        /// stored "run_id" with "Run_ID" listed returns "Run_ID". A blank stored name or no match
        /// returns empty and leaves the combo without a selection; a null combo also returns empty.
        /// </summary>
        private static string FillSchedulingCombo(System.Windows.Controls.ComboBox combo, List<string> names, string selected)
        {
            if (combo == null) { return string.Empty; }
            List<string> list = new List<string>(names ?? new List<string>());
            combo.ItemsSource = list;

            string chosen = !string.IsNullOrWhiteSpace(selected)
                ? (list.FirstOrDefault(n => string.Equals(n, selected, StringComparison.OrdinalIgnoreCase)) ?? string.Empty)
                : string.Empty;
            combo.SelectedItem = string.IsNullOrWhiteSpace(chosen) ? null : chosen;
            return chosen;
        }

        /// <summary>
        /// Stores the chosen name in the property that belongs to the sending combo, or empty when
        /// nothing is selected, then refreshes the warnings.
        /// </summary>
        private void SchedulingParam_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_suppressSchedulingSelection) { return; }
            System.Windows.Controls.ComboBox combo = sender as System.Windows.Controls.ComboBox;
            if (combo == null) { return; }
            string chosen = combo.SelectedItem as string ?? string.Empty;
            if (combo == cmbRunIdParam) { SchedulingRunIdParam = chosen; }
            else if (combo == cmbGutterStockDemandParam) { SchedulingGutterStockDemandParam = chosen; }
            else if (combo == cmbDownpipeStockDemandParam) { SchedulingDownpipeStockDemandParam = chosen; }
            else if (combo == cmbFlashingStockDemandParam) { SchedulingFlashingStockDemandParam = chosen; }
            UpdateSchedulingWarnings();
        }

        /// <summary>
        /// The Run ID is checked as a text parameter and the three demands as number parameters.
        /// </summary>
        private void UpdateSchedulingWarnings()
        {
            Autodesk.Revit.DB.Document doc = SchedulingDocOrNull();
            SetSchedulingWarning(txtRunIdWarning, doc, SchedulingRunIdParam, SchedulingParameterService.SchedulingParamKind.Text);
            SetSchedulingWarning(txtGutterStockDemandWarning, doc, SchedulingGutterStockDemandParam, SchedulingParameterService.SchedulingParamKind.Number);
            SetSchedulingWarning(txtDownpipeStockDemandWarning, doc, SchedulingDownpipeStockDemandParam, SchedulingParameterService.SchedulingParamKind.Number);
            SetSchedulingWarning(txtFlashingStockDemandWarning, doc, SchedulingFlashingStockDemandParam, SchedulingParameterService.SchedulingParamKind.Number);
        }

        /// <summary>
        /// Shown only when a document is open, a name is set, and the service's Validate reports
        /// the name invalid for the expected kind. Without a document or a name, the warning is
        /// hidden.
        /// </summary>
        private static void SetSchedulingWarning(System.Windows.Controls.TextBlock warning, Autodesk.Revit.DB.Document doc, string paramName, SchedulingParameterService.SchedulingParamKind kind)
        {
            if (warning == null) { return; }
            bool mismatch = doc != null && !string.IsNullOrWhiteSpace(paramName) && !SchedulingParameterService.Validate(doc, paramName, kind).IsValid;
            warning.Visibility = mismatch ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// Each generate button supplies its default parameter name, its kind, and a setter for the
        /// property that stores its choice.
        /// </summary>
        private void BtnGenerateRunId_Click(object sender, RoutedEventArgs e)
        {
            HandleGenerateScheduling(cmbRunIdParam, "GARVETIA_Run_ID", SchedulingParameterService.SchedulingParamKind.Text, v => SchedulingRunIdParam = v);
        }
        private void BtnGenerateGutterStockDemand_Click(object sender, RoutedEventArgs e)
        {
            HandleGenerateScheduling(cmbGutterStockDemandParam, "GARVETIA_Gutter_Stock_Demand", SchedulingParameterService.SchedulingParamKind.Number, v => SchedulingGutterStockDemandParam = v);
        }
        private void BtnGenerateDownpipeStockDemand_Click(object sender, RoutedEventArgs e)
        {
            HandleGenerateScheduling(cmbDownpipeStockDemandParam, "GARVETIA_Downpipe_Stock_Demand", SchedulingParameterService.SchedulingParamKind.Number, v => SchedulingDownpipeStockDemandParam = v);
        }
        private void BtnGenerateFlashingStockDemand_Click(object sender, RoutedEventArgs e)
        {
            HandleGenerateScheduling(cmbFlashingStockDemandParam, "GARVETIA_Flashing_Stock_Demand", SchedulingParameterService.SchedulingParamKind.Number, v => SchedulingFlashingStockDemandParam = v);
        }

        /// <summary>Generate: reuse existing same-named param or create a unique fallback, then select it.</summary>
        private void HandleGenerateScheduling(System.Windows.Controls.ComboBox combo, string defaultName, SchedulingParameterService.SchedulingParamKind kind, Action<string> assignSelection)
        {
            // Needs an open document; otherwise the click does nothing.
            Autodesk.Revit.DB.Document doc = SchedulingDocOrNull();
            if (doc == null) { return; }

            string target = defaultName;
            // If the default name is already taken, the user chooses: Yes reuses it, and No
            // creates a parameter under a unique name generated from the default.
            if (SchedulingParameterService.ParameterExists(doc, defaultName))
            {
                string msg = Localization.Strings.GetFormat("Config_Scheduling_GenerateExists_Message", defaultName);
                var choice = Autodesk.Revit.UI.TaskDialog.Show(
                    Localization.Strings.Get("Config_Scheduling_GenerateExists_Title"),
                    msg,
                    Autodesk.Revit.UI.TaskDialogCommonButtons.Yes | Autodesk.Revit.UI.TaskDialogCommonButtons.No);
                if (choice == Autodesk.Revit.UI.TaskDialogResult.Yes)
                {
                    // Runs the create-and-bind step for the existing name in its own transaction
                    // before selecting it.
                    EnsureSchedulingParameter(doc, defaultName, kind); // reuse existing
                    SelectSchedulingParam(combo, defaultName, assignSelection);
                    return;
                }
                target = SchedulingParameterService.GenerateUniqueName(doc, defaultName);
            }

            // A new parameter is selected only when it was created and bound; otherwise the combos
            // stay as they were.
            if (EnsureSchedulingParameter(doc, target, kind))
            {
                SelectSchedulingParam(combo, target, assignSelection);
            }
        }

        /// <summary>
        /// Opens its own transaction named after the application. It commits when CreateAndBind
        /// reports success and rolls back when it returns false. An exception leaves the using
        /// block, and disposing a started Revit transaction that was not committed rolls it back.
        /// </summary>
        private static bool EnsureSchedulingParameter(Autodesk.Revit.DB.Document doc, string paramName, SchedulingParameterService.SchedulingParamKind kind)
        {
            bool ok = false;
            using (Autodesk.Revit.DB.Transaction t = new Autodesk.Revit.DB.Transaction(doc, Globals.AppOwnerName + " - Create scheduling parameter"))
            {
                t.Start();
                ok = SchedulingParameterService.CreateAndBind(doc, paramName, kind);
                if (ok) { t.Commit(); } else { t.RollBack(); }
            }
            return ok;
        }

        private void SelectSchedulingParam(System.Windows.Controls.ComboBox combo, string paramName, Action<string> assignSelection)
        {
            // The property is set first so the repopulation below preselects the name. With a
            // document, the name is kept only if it is now among the candidates.
            if (assignSelection != null) { assignSelection(paramName); }
            PopulateSchedulingCombos();
            if (combo != null)
            {
                // Selects the new entry by case-insensitive match; if it is not listed, the combo
                // is left empty. The suppress flag is no longer set, so this selection also goes
                // through SchedulingParam_SelectionChanged.
                combo.SelectedItem = combo.Items.OfType<string>().FirstOrDefault(n => string.Equals(n, paramName, StringComparison.OrdinalIgnoreCase));
            }
            UpdateSchedulingWarnings();
        }

        #endregion

        /// <summary>
        /// OK: normalizes the two constraint values, which may still hold text typed without
        /// leaving the box, then closes with a true result. Any exception shows an error dialog and
        /// keeps the window open, so nothing is saved.
        /// </summary>
        private void goButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                NormalizeGeometryConstraintValues();
                DialogResult = true;
                Close();
            }
            catch
            {
                Autodesk.Revit.UI.TaskDialog.Show(Globals.AppOwnerName ?? "", "Error occured when trying to save configuration.");
            }
        }

        /// <summary>
        /// Entry point of the ribbon "Configuration" button, called through
        /// DrateNex.CoreGlobals.ExecuteExternal. The dialog is modal; on OK its values go into
        /// GarvetiaConfig.Params, which is saved to the document in one transaction.
        /// </summary>
        public static void RunExternal(Autodesk.Revit.UI.ExternalCommandData commandData, ref string message, Autodesk.Revit.DB.ElementSet elements)
        {
            // Globals are set and the Params loaded before the window is built, because the
            // constructor reads GarvetiaConfig.Params and the library tab reads Globals.Docu. Docu
            // is null when there is no active document.
            Globals.App = commandData.Application;
            Globals.Docu = commandData.Application.ActiveUIDocument?.Document;
            Telemetry.TelemetryService.RegisterErrorReporter();
            GarvetiaConfig.LoadParamsForDocument(Globals.Docu);

            UI_Config dialog = new UI_Config();
            // Cancel, closing the window or an error leaves GarvetiaConfig.Params untouched.
            if (dialog.ShowDialog() != true)
                return;

            // Runs after the window has closed; the getters still read its controls and its
            // flashing filter.
            dialog.WriteValuesToParams(GarvetiaConfig.Params);
            // Without a document the values stay in this session only.
            if (Globals.Docu == null)
                return;
            // The save runs in one transaction named after the application.
            using (Autodesk.Revit.DB.Transaction t = new Autodesk.Revit.DB.Transaction(Globals.Docu, Globals.AppOwnerName + " - Save Configuration"))
            {
                t.Start();
                GarvetiaConfig.SaveParams();
                TxTrace.CommitTraced(t);
            }
        }

        /// <summary>
        /// Copies every public value of the dialog into its stored setting. Flags are stored as the
        /// lowercase text "true" or "false".
        /// </summary>
        private void WriteValuesToParams(Params p)
        {
            // Each setting gets a new Param whose Name is the setting name, replacing the previous
            // object rather than editing it.
            p.DefaultGutterSection = new Param { Name = "DefaultGutterSection", Value = SelectedGutterSection };
            p.DefaultDownpipeSection = new Param { Name = "DefaultDownpipeSection", Value = SelectedDownpipeSection };
            p.DefaultMaterial = new Param { Name = "DefaultMaterial", Value = SelectedDefaultMaterial };
            p.ApplyMaterialByDefault = new Param { Name = "ApplyMaterialByDefault", Value = ApplyMaterialByDefault ? "true" : "false" };
            p.DefaultHorizontalOffset = new Param { Name = "DefaultHorizontalOffset", Value = DefaultHorizontalOffset };
            p.DefaultVerticalOffset = new Param { Name = "DefaultVerticalOffset", Value = DefaultVerticalOffset };
            p.DefaultStartExtension = new Param { Name = "DefaultStartExtension", Value = DefaultStartExtension };
            p.DefaultEndExtension = new Param { Name = "DefaultEndExtension", Value = DefaultEndExtension };
            p.DefaultDrainSpacing = new Param { Name = "DefaultDrainSpacing", Value = DefaultDrainSpacing };
            p.DefaultMinSlope = new Param { Name = "DefaultMinSlope", Value = DefaultMinSlope };
            p.DefaultGenerateFlashing = new Param { Name = "DefaultGenerateFlashing", Value = GenerateFlashingByDefault ? "true" : "false" };
            p.DefaultShowBrackets = new Param { Name = "DefaultShowBrackets", Value = ShowBracketsByDefault ? "true" : "false" };
            p.DefaultSetEqualEndDistanceForBrackets = new Param { Name = "DefaultSetEqualEndDistanceForBrackets", Value = SetEqualEndDistanceForBracketsByDefault ? "true" : "false" };
            p.DefaultBracketEndDistanceMm = new Param { Name = "DefaultBracketEndDistanceMm", Value = DefaultBracketEndDistanceMm };
            p.DefaultShowSupportRods = new Param { Name = "DefaultShowSupportRods", Value = ShowSupportRodsByDefault ? "true" : "false" };
            p.DefaultShowLadderSupport = new Param { Name = "DefaultShowLadderSupport", Value = ShowLadderSupportByDefault ? "true" : "false" };

            // The product id and material follow ResolveEffectiveFlashingProduct. When nothing was
            // picked, the filter's default product is saved; both values are empty when no product
            // matches.
            p.DefaultFlashingProductId = new Param { Name = "DefaultFlashingProductId", Value = SelectedFlashingProductId };
            p.DefaultFlashingMaterial = new Param { Name = "DefaultFlashingMaterial", Value = SelectedFlashingMaterial };
            p.DefaultFlashingFilterThickness = new Param { Name = "DefaultFlashingFilterThickness", Value = SelectedFlashingFilterThickness };
            p.DefaultFlashingFilterType = new Param { Name = "DefaultFlashingFilterType", Value = SelectedFlashingFilterType };
            p.DefaultFlashingFilterTopAngle = new Param { Name = "DefaultFlashingFilterTopAngle", Value = SelectedFlashingFilterTopAngle };
            p.DefaultFlashingFilterHeight = new Param { Name = "DefaultFlashingFilterHeight", Value = SelectedFlashingFilterHeight };
            p.DefaultFlashingFilterColor = new Param { Name = "DefaultFlashingFilterColor", Value = SelectedFlashingFilterColor };
            p.DefaultFlashingCustomHeight = new Param { Name = "DefaultFlashingCustomHeight", Value = DefaultFlashingCustomHeight };
            p.DefaultFlashingHorizontalOffset = new Param { Name = "DefaultFlashingHorizontalOffset", Value = DefaultFlashingHorizontalOffset };
            p.DefaultFlashingVerticalOffset = new Param { Name = "DefaultFlashingVerticalOffset", Value = DefaultFlashingVerticalOffset };

            p.DefaultDownpipeGooseneckLength = new Param { Name = "DefaultDownpipeGooseneckLength", Value = DefaultDownpipeGooseneckLength };
            p.DefaultDownpipeHeight = new Param { Name = "DefaultDownpipeHeight", Value = DefaultDownpipeHeight };
            p.DefaultDownpipeAngle = new Param { Name = "DefaultDownpipeAngle", Value = DefaultDownpipeAngle };
            p.DefaultDownpipeElbowAngleSelector = new Param { Name = "DefaultDownpipeElbowAngleSelector", Value = SelectedDefaultDownpipeElbowAngleSelector };
            p.DefaultDownpipeTopSegmentHeight = new Param { Name = "DefaultDownpipeTopSegmentHeight", Value = DefaultDownpipeTopSegmentHeight };
            p.DefaultDownpipeGooseneckCustomHeight = new Param { Name = "DefaultDownpipeGooseneckCustomHeight", Value = DefaultDownpipeGooseneckCustomHeight };
            p.DefaultDownpipeTopConnectorSelector = new Param { Name = "DefaultDownpipeTopConnectorSelector", Value = SelectedDefaultDownpipeTopConnector };
            p.DefaultDownpipeConnector2Selector = new Param { Name = "DefaultDownpipeConnector2Selector", Value = SelectedDefaultDownpipeConnector2 };
            p.DefaultDownpipeConnector2Height = new Param { Name = "DefaultDownpipeConnector2Height", Value = DefaultDownpipeConnector2Height };
            p.DefaultDownpipeConnector2Angle = new Param { Name = "DefaultDownpipeConnector2Angle", Value = DefaultDownpipeConnector2Angle };
            p.DefaultDownpipeConnector1Selector = new Param { Name = "DefaultDownpipeConnector1Selector", Value = SelectedDefaultDownpipeConnector1 };
            p.DefaultDownpipeConnector1Height = new Param { Name = "DefaultDownpipeConnector1Height", Value = DefaultDownpipeConnector1Height };
            p.DefaultDownpipeConnector1Angle = new Param { Name = "DefaultDownpipeConnector1Angle", Value = DefaultDownpipeConnector1Angle };
            p.DefaultDownpipeBranch1AngleSelector = new Param { Name = "DefaultDownpipeBranch1AngleSelector", Value = SelectedDefaultDownpipeBranch1AngleSelector };
            p.DefaultDownpipeBranch1CustomAngle = new Param { Name = "DefaultDownpipeBranch1CustomAngle", Value = DefaultDownpipeBranch1CustomAngle };
            p.DefaultDownpipeBranch2AngleSelector = new Param { Name = "DefaultDownpipeBranch2AngleSelector", Value = SelectedDefaultDownpipeBranch2AngleSelector };
            p.DefaultDownpipeBranch2CustomAngle = new Param { Name = "DefaultDownpipeBranch2CustomAngle", Value = DefaultDownpipeBranch2CustomAngle };
            p.DefaultDownpipeBottomConnectorSelector = new Param { Name = "DefaultDownpipeBottomConnectorSelector", Value = SelectedDefaultDownpipeBottomConnector };
            p.DefaultDownpipeAdapterProfileSelector = new Param { Name = "DefaultDownpipeAdapterProfileSelector", Value = SelectedDefaultDownpipeAdapterProfileSelector };
            p.DefaultDownpipeBottomConnectorAngle = new Param { Name = "DefaultDownpipeBottomConnectorAngle", Value = DefaultDownpipeBottomConnectorAngle };

            p.DrainPointEndpointClearance = new Param { Name = "DrainPointEndpointClearance", Value = DrainPointClearance };
            p.HighPointAbsorption = new Param { Name = "HighPointAbsorption", Value = HighPointAbsorption };
            p.ShowDebugOptions = new Param { Name = "ShowDebugOptions", Value = ShowDebugOptions ? "true" : "false" };
            p.EnableEditModeDebugSnapshot = new Param { Name = "EnableEditModeDebugSnapshot", Value = EnableEditModeDebugSnapshot ? "true" : "false" };

            p.WriteSchedulingData = new Param { Name = "WriteSchedulingData", Value = WriteSchedulingData ? "true" : "false" };
            p.SchedulingRunIdParam = new Param { Name = "SchedulingRunIdParam", Value = SchedulingRunIdParam };
            p.SchedulingGutterStockDemandParam = new Param { Name = "SchedulingGutterStockDemandParam", Value = SchedulingGutterStockDemandParam };
            p.SchedulingDownpipeStockDemandParam = new Param { Name = "SchedulingDownpipeStockDemandParam", Value = SchedulingDownpipeStockDemandParam };
            p.SchedulingFlashingStockDemandParam = new Param { Name = "SchedulingFlashingStockDemandParam", Value = SchedulingFlashingStockDemandParam };
        }

        private void BtnExtensibleStorageSchemas_Click(object sender, RoutedEventArgs e)
        {
            // The window lists the schemas of the session, as its own refresh after a delete does.
            UI_ExtensibleStorageSchemas schemasWindow = new UI_ExtensibleStorageSchemas(Globals.Docu, null) { Owner = this };
            schemasWindow.RefreshFromSession();
            schemasWindow.ShowDialog();
        }

        /// <summary>
        /// Opens the family library check modally, owned by this window.
        /// </summary>
        private void BtnFamilyLibraryCheck_Click(object sender, RoutedEventArgs e)
        {
            new UI_FamilyLibraryCheck(Globals.Docu) { Owner = this }.ShowDialog();
        }

        /// <summary>
        /// Each selector getter returns the selected item's tag. When nothing is selected it
        /// returns the same default the Loaded handler applies: "0" for the top and the two middle
        /// connectors, and "1" for the elbow, branches, bottom connector and adapter profile.
        /// </summary>
        public string SelectedDefaultDownpipeTopConnector
        {
            get
            {
                return downpipePanel.GetSelectorTag(DpTagTopSelector) ?? "0";
            }
        }

        public string SelectedDefaultDownpipeElbowAngleSelector
        {
            get
            {
                return downpipePanel.GetSelectorTag(DpTagElbowSelector) ?? "1";
            }
        }

        public string SelectedDefaultDownpipeConnector2
        {
            get
            {
                return downpipePanel.GetSelectorTag(DpTagConnector2Selector) ?? "0";
            }
        }

        public string SelectedDefaultDownpipeConnector1
        {
            get
            {
                return downpipePanel.GetSelectorTag(DpTagConnector1Selector) ?? "0";
            }
        }

        public string SelectedDefaultDownpipeBranch1AngleSelector
        {
            get
            {
                return downpipePanel.GetSelectorTag(DpTagBranch1AngleSelector) ?? "1";
            }
        }

        public string SelectedDefaultDownpipeBranch2AngleSelector
        {
            get
            {
                return downpipePanel.GetSelectorTag(DpTagBranch2AngleSelector) ?? "1";
            }
        }

        public string SelectedDefaultDownpipeBottomConnector
        {
            get
            {
                return downpipePanel.GetSelectorTag(DpTagBottomSelector) ?? "1";
            }
        }

        public string SelectedDefaultDownpipeAdapterProfileSelector
        {
            get
            {
                return downpipePanel.GetSelectorTag(DpTagAdapterProfileSelector) ?? "1";
            }
        }

        /// <summary>
        /// Parses the box text with the invariant culture and then the current one, using the
        /// fallback only when both fail. It clamps into the slider range without rounding; a null
        /// slider or box leaves everything unchanged.
        /// </summary>
        private static void InitializeSliderFromText(Slider slider, System.Windows.Controls.TextBox textBox, double fallback)
        {
            if (slider == null || textBox == null)
                return;

            double parsed;
            if (!double.TryParse(textBox.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out parsed)
                && !double.TryParse(textBox.Text, NumberStyles.Float, CultureInfo.CurrentCulture, out parsed))
            {
                parsed = fallback;
            }

            slider.Value = Math.Max(slider.Minimum, Math.Min(slider.Maximum, parsed));
        }

        /// <summary>
        /// Rounds half to even and writes invariant text, so 12.5 shows "12" and 13.5 shows "14".
        /// </summary>
        private static void SyncSliderTargetText(System.Windows.Controls.TextBox target, double value)
        {
            if (target == null)
                return;

            target.Text = ((int)Math.Round(value)).ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// The text box and the stored property change together, so the property holds the rounded
        /// integer text that is shown.
        /// </summary>
        private void SliderFlashingHorizontalOffset_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            SyncSliderTargetText(txtFlashingHorizontalOffset, e.NewValue);
            DefaultFlashingHorizontalOffset = txtFlashingHorizontalOffset.Text;
        }

        private void SliderFlashingVerticalOffset_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            SyncSliderTargetText(txtFlashingVerticalOffset, e.NewValue);
            DefaultFlashingVerticalOffset = txtFlashingVerticalOffset.Text;
        }

        private void TxtFlashingHorizontalOffset_LostFocus(object sender, RoutedEventArgs e)
        {
            CommitFlashingOffset(horizontal: true);
        }

        private void TxtFlashingHorizontalOffset_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == System.Windows.Input.Key.Enter)
            {
                CommitFlashingOffset(horizontal: true);
                e.Handled = true;
            }
        }

        private void TxtFlashingVerticalOffset_LostFocus(object sender, RoutedEventArgs e)
        {
            CommitFlashingOffset(horizontal: false);
        }

        private void TxtFlashingVerticalOffset_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == System.Windows.Input.Key.Enter)
            {
                CommitFlashingOffset(horizontal: false);
                e.Handled = true;
            }
        }

        /// <summary>
        /// Parses the box text with the invariant culture and then the current one, treating blank
        /// or unparseable text as 0. It clamps the value into the slider's range and moves the
        /// slider; the box and the stored property then get the rounded integer. For example,
        /// "12.6" sets the slider to 12.6 and the box to "13".
        /// </summary>
        private void CommitFlashingOffset(bool horizontal)
        {
            System.Windows.Controls.TextBox target = horizontal ? txtFlashingHorizontalOffset : txtFlashingVerticalOffset;
            Slider slider = horizontal ? sliderFlashingHorizontalOffset : sliderFlashingVerticalOffset;
            double parsed = ParseDecimalOrDefault(target.Text, 0d);
            parsed = Math.Max(slider.Minimum, Math.Min(slider.Maximum, parsed));
            // Moving the slider raises ValueChanged when the value differs, which writes the same
            // text; the lines below cover the case where the value did not change.
            slider.Value = parsed;
            target.Text = ((int)Math.Round(parsed)).ToString(CultureInfo.InvariantCulture);

            if (horizontal)
            {
                DefaultFlashingHorizontalOffset = target.Text;
            }
            else
            {
                DefaultFlashingVerticalOffset = target.Text;
            }
        }

        private void cancelButton_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            this.DialogResult = false;
            this.Close();
        }

        /// <summary>
        /// Drags the window from its header with the left button, except when the press lands
        /// inside a button, so header buttons still click. Any exception from DragMove is ignored.
        /// </summary>
        private void Header_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (e.ChangedButton != System.Windows.Input.MouseButton.Left)
                return;

            if (FindAncestor<System.Windows.Controls.Primitives.ButtonBase>(e.OriginalSource as System.Windows.DependencyObject) != null)
                return;

            try { this.DragMove(); } catch { }
        }

        /// <summary>Signed decimal: digits, '.', ',', optional leading '-'.</summary>
        public void NumericSignedDecimalOnly(object sender, System.Windows.Input.TextCompositionEventArgs e)
        {
            // Checks the text as it would read after inserting the new characters at the caret.
            // The allowed form is an optional leading minus, digits, at most one '.' or ',', then
            // digits. "-12,5" and a lone "-" pass; "1.2.3" and "12-" fail.
            var tb = sender as System.Windows.Controls.TextBox;
            string current = tb?.Text ?? "";
            string proposed = current.Insert(tb?.CaretIndex ?? current.Length, e.Text);
            e.Handled = !Regex.IsMatch(proposed, @"^-?\d*[.,]?\d*$");
        }

        /// <summary>Unsigned decimal: digits, '.', ','.</summary>
        public void NumericPositiveDecimalOnly(object sender, System.Windows.Input.TextCompositionEventArgs e)
        {
            // Same check as above, without the minus sign.
            var tb = sender as System.Windows.Controls.TextBox;
            string current = tb?.Text ?? "";
            string proposed = current.Insert(tb?.CaretIndex ?? current.Length, e.Text);
            e.Handled = !Regex.IsMatch(proposed, @"^\d*[.,]?\d*$");
        }

        /// <summary>
        /// Checks only the newly typed characters, not the resulting text.
        /// </summary>
        public void NumericPositiveIntegerOnly(object sender, System.Windows.Input.TextCompositionEventArgs e)
        {
            e.Handled = !e.Text.All(char.IsDigit);
        }

        /// <summary>
        /// Tries the invariant culture first, then the current one; blank text, or text neither
        /// accepts, returns the fallback. In a comma-decimal culture "1,5" fails the invariant
        /// parse, since thousands separators are not allowed, and then parses as 1.5.
        /// </summary>
        private static double ParseDecimalOrDefault(string text, double fallback)
        {
            if (!string.IsNullOrWhiteSpace(text))
            {
                double parsed;
                if (double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out parsed))
                    return parsed;

                if (double.TryParse(text, NumberStyles.Float, CultureInfo.CurrentCulture, out parsed))
                    return parsed;
            }

            return fallback;
        }

        /// <summary>
        /// Unparseable text becomes 0.5, smaller values are raised to 0.5, and the result is
        /// printed with two decimals. So "0.3" gives "0.50", "1.234" gives "1.23" and "abc" gives
        /// "0.50".
        /// </summary>
        private static string ClampConstraintMetersText(string text)
        {
            double value = ParseDecimalOrDefault(text, 0.5);
            if (value < MinimumGeometryConstraintMeters)
            {
                value = MinimumGeometryConstraintMeters;
            }
            return value.ToString("0.00", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Takes each value from its text box when the box has text, and from the property
        /// otherwise. It clamps both and writes the results to the properties and the boxes. Called
        /// at construction, on lost focus of either box, and on OK.
        /// </summary>
        private void NormalizeGeometryConstraintValues()
        {
            string drain = !string.IsNullOrWhiteSpace(txtDrainPointClearance?.Text) ? txtDrainPointClearance.Text : DrainPointClearance;
            string high = !string.IsNullOrWhiteSpace(txtHighPointAbsorption?.Text) ? txtHighPointAbsorption.Text : HighPointAbsorption;

            string drainClamped = ClampConstraintMetersText(drain);
            string highClamped = ClampConstraintMetersText(high);

            DrainPointClearance = drainClamped;
            HighPointAbsorption = highClamped;

            if (txtDrainPointClearance != null)
            {
                txtDrainPointClearance.Text = drainClamped;
            }
            if (txtHighPointAbsorption != null)
            {
                txtHighPointAbsorption.Text = highClamped;
            }
        }

        private void TxtDrainPointClearance_LostFocus(object sender, RoutedEventArgs e)
        {
            NormalizeGeometryConstraintValues();
        }

        private void TxtHighPointAbsorption_LostFocus(object sender, RoutedEventArgs e)
        {
            NormalizeGeometryConstraintValues();
        }
        private static void SelectComboItem(System.Windows.Controls.ComboBox cmb, string value)
        {
            if (cmb == null)
                return;

            foreach (ComboBoxItem item in cmb.Items)
            {
                if (string.Equals(item.Content as string, value, StringComparison.OrdinalIgnoreCase))
                {
                    cmb.SelectedItem = item;
                    return;
                }
            }

            if (cmb.Items.Count > 0)
                cmb.SelectedIndex = 0;
        }

        private static string ComboValue(System.Windows.Controls.ComboBox cmb, string fallback)
        {
            return (cmb?.SelectedItem as ComboBoxItem)?.Content as string ?? fallback;
        }

        private static string ComboTagValue(System.Windows.Controls.ComboBox cmb, string fallback)
        {
            return (cmb?.SelectedItem as ComboBoxItem)?.Tag as string ?? fallback;
        }

        private static void SelectComboItemByTag(System.Windows.Controls.ComboBox cmb, string value)
        {
            if (cmb == null)
                return;

            foreach (ComboBoxItem item in cmb.Items)
            {
                if (string.Equals(item.Tag as string, value, StringComparison.OrdinalIgnoreCase))
                {
                    cmb.SelectedItem = item;
                    return;
                }
            }

            if (cmb.Items.Count > 0)
                cmb.SelectedIndex = 0;
        }

        /// <summary>
        /// Content text of the selected gutter section, read live; "T100" is passed as the second
        /// argument.
        /// </summary>
        public string SelectedGutterSection
        {
            get { return runPanel.GetSelectorContent(GrTagGutterSection, "T100"); }
        }

        /// <summary>
        /// The selected material tag, or "GMA.01" when it is null, is normalized the same way as on
        /// load.
        /// </summary>
        public string SelectedDefaultMaterial
        {
            get { return RunMaterialLibrary.NormalizeMaterialMarkOrDefault(runPanel.GetSelectorItemTag(GrTagMaterial) ?? "GMA.01"); }
        }

        public string SelectedDownpipeSection
        {
            get { return runPanel.GetSelectorContent(GrTagDownpipeSection, "N70"); }
        }

        /// <summary>
        /// Filter values are saved as invariant text with up to three decimals; an empty string
        /// stands for "All".
        /// </summary>
        public string SelectedFlashingFilterThickness
        {
            get
            {
                return _flashingFilter.MaterialThicknessMm.HasValue
                    ? _flashingFilter.MaterialThicknessMm.Value.ToString("0.###", CultureInfo.InvariantCulture)
                    : string.Empty;
            }
        }

        public string SelectedFlashingFilterType
        {
            get { return string.IsNullOrWhiteSpace(_flashingFilter.FlashingType) ? string.Empty : _flashingFilter.FlashingType; }
        }

        public string SelectedFlashingFilterTopAngle
        {
            get
            {
                return _flashingFilter.TopAngleDeg.HasValue
                    ? _flashingFilter.TopAngleDeg.Value.ToString("0.###", CultureInfo.InvariantCulture)
                    : string.Empty;
            }
        }

        /// <summary>
        /// Custom mode is saved as the "__CUSTOM__" sentinel, so the stored value can be a number,
        /// the sentinel or empty.
        /// </summary>
        public string SelectedFlashingFilterHeight
        {
            get
            {
                return _flashingFilter.HeightIsCustom
                    ? FlashOptCustom
                    : (_flashingFilter.HeightMm.HasValue
                        ? _flashingFilter.HeightMm.Value.ToString("0.###", CultureInfo.InvariantCulture)
                        : string.Empty);
            }
        }

        public string SelectedFlashingFilterColor
        {
            get { return string.IsNullOrWhiteSpace(_flashingFilter.ColorName) ? string.Empty : _flashingFilter.ColorName; }
        }

        public string SelectedFlashingProductId
        {
            get
            {
                FlashingProduct product = ResolveEffectiveFlashingProduct();
                return product == null ? string.Empty : product.ProductId;
            }
        }

        /// <summary>
        /// The saved material is the color mark of the effective product's color; it is empty when
        /// there is no product or no mark.
        /// </summary>
        public string SelectedFlashingMaterial
        {
            get
            {
                FlashingProduct product = ResolveEffectiveFlashingProduct();
                return product == null ? string.Empty : FlashingCatalog.ColorMarkFor(product.ColorName) ?? string.Empty;
            }
        }

        /// <summary>
        /// A product picked in the combo wins while the catalog still knows its id. Otherwise the
        /// filter's own resolution is used, which may be null.
        /// </summary>
        private FlashingProduct ResolveEffectiveFlashingProduct()
        {
            if (!string.IsNullOrWhiteSpace(_selectedFlashingProductId))
            {
                FlashingProduct selected = FlashingCatalog.FindById(_selectedFlashingProductId);
                if (selected != null)
                {
                    return selected;
                }
            }

            return _flashingFilter.ResolveProduct();
        }

        #region Flashing pre-placement filter UI

        /// <summary>
        /// Clears the filter and rebuilds the whole panel. The custom height and the picked product
        /// id are kept, and the rebuild replaces the id when it no longer matches.
        /// </summary>
        private void BtnResetFlashingFilters_Click(object sender, RoutedEventArgs e)
        {
            if (_isRefreshingFlashingPanel) { return; }
            _flashingFilter.Reset();
            RebuildFlashingUi();
        }

        /// <summary>
        /// Writes the changed combo into the matching filter field, then rebuilds the panel,
        /// because each choice narrows the options of the other combos and the product list.
        /// </summary>
        private void FlashingFilter_Changed(object sender, SelectionChangedEventArgs e)
        {
            if (_isRefreshingFlashingPanel) { return; }
            ComboBox src = sender as ComboBox;
            string tag = ReadFlashTag(src);

            // Thickness and top angle map "All" to null through ParseFlashTagDouble. Choosing a
            // listed top angle also leaves custom top-angle mode.
            if (src == flashingPanel.cmbFlashMaterialThickness) { _flashingFilter.MaterialThicknessMm = ParseFlashTagDouble(tag); }
            else if (src == flashingPanel.cmbFlashType) { _flashingFilter.FlashingType = tag == FlashOptAll ? null : tag; }
            else if (src == flashingPanel.cmbFlashTopAngle) { _flashingFilter.TopAngleIsCustom = false; _flashingFilter.TopAngleDeg = ParseFlashTagDouble(tag); }
            else if (src == flashingPanel.cmbFlashHeight)
            {
                if (tag == FlashOptCustom)
                {
                    // Entering Custom: seed the custom value from the previous bucket
                    // and drop the predefined-height filter.
                    if (!_flashingFilter.HeightIsCustom)
                    {
                        // A custom height from earlier is kept; otherwise the bucket height
                        // becomes the starting value, so with the 150 bucket selected, Custom
                        // starts at 150.
                        _customFlashingHeightMm = _customFlashingHeightMm ?? _flashingFilter.HeightMm;
                    }
                    _flashingFilter.HeightIsCustom = true;
                    _flashingFilter.HeightMm = null;
                    DefaultFlashingCustomHeight = _customFlashingHeightMm.HasValue
                        ? _customFlashingHeightMm.Value.ToString("0.###", CultureInfo.InvariantCulture)
                        : string.Empty;
                }
                else
                {
                    // Choosing a bucket or "All" clears the stored custom text but keeps
                    // _customFlashingHeightMm, so returning to Custom restores it.
                    _flashingFilter.HeightIsCustom = false;
                    _flashingFilter.HeightMm = ParseFlashTagDouble(tag);
                    DefaultFlashingCustomHeight = string.Empty;
                }
            }

            RebuildFlashingUi();
        }

        /// <summary>Color filter changed; the dependent combos and products are rebuilt.</summary>
        private void CmbFlashMaterial_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Ignored during a rebuild; "All" clears the color filter.
            if (_isRefreshingFlashingPanel) { return; }
            string tag = ReadFlashTag(flashingPanel.cmbFlashMaterial);
            _flashingFilter.ColorName = tag == FlashOptAll ? null : tag;
            RebuildFlashingUi();
        }

        /// <summary>The user picks a product card among the matches.</summary>
        private void CmbFlashProduct_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Ignores calls during a rebuild, the no-match notice row (its tag is null), and any
            // id not among the current matches. An accepted pick only updates the summary, since
            // it changes no filter.
            if (_isRefreshingFlashingPanel) { return; }
            string productId = ReadFlashTag(flashingPanel.cmbFlashProduct);
            if (string.IsNullOrWhiteSpace(productId)) { return; }

            FlashingProduct picked = _flashingFilter.Matches().FirstOrDefault(p => string.Equals(p.ProductId, productId, StringComparison.OrdinalIgnoreCase));
            if (picked == null) { return; }

            _selectedFlashingProductId = picked.ProductId;
            UpdateFlashingSelectedProductInfo();
        }

        /// <summary>Repopulates the five filter combos, the custom-height box, the product list
        /// and the selected-product info.</summary>
        private void RebuildFlashingUi()
        {
            // The previous flag value is restored instead of false, so a rebuild started inside
            // another refresh leaves the flag set for its caller. While the flag is set, the
            // flashing handlers ignore the selection changes caused by clearing and refilling the
            // combos.
            bool wasRefreshing = _isRefreshingFlashingPanel;
            _isRefreshingFlashingPanel = true;
            try
            {
                // Tags are formatted with FormatFlashTag so the selected value and the item tags
                // compare as equal strings; a thickness of 0.7 gets tag "0.7" and text "0.7 mm".
                FillFlashCombo(flashingPanel.cmbFlashMaterialThickness,
                    _flashingFilter.AvailableMaterialThicknesses().Select(v => (Tag: FormatFlashTag(v), Text: FormatFlashTag(v) + " mm")),
                    _flashingFilter.MaterialThicknessMm.HasValue ? FormatFlashTag(_flashingFilter.MaterialThicknessMm.Value) : FlashOptAll);

                FillFlashCombo(flashingPanel.cmbFlashType,
                    _flashingFilter.AvailableFlashingTypes().Select(v => (Tag: v, Text: v)),
                    string.IsNullOrWhiteSpace(_flashingFilter.FlashingType) ? FlashOptAll : _flashingFilter.FlashingType);

                FillFlashCombo(flashingPanel.cmbFlashTopAngle,
                    _flashingFilter.AvailableTopAngles().Select(v => (Tag: FormatFlashTag(v), Text: FormatFlashTag(v) + "°")),
                    _flashingFilter.TopAngleDeg.HasValue ? FormatFlashTag(_flashingFilter.TopAngleDeg.Value) : FlashOptAll);

                // The Height combo ends with a Custom row when the filter allows custom heights,
                // and that row is selected while the filter is in Custom mode.
                FillFlashCombo(flashingPanel.cmbFlashHeight,
                    _flashingFilter.AvailableHeights().Select(v => (Tag: FormatFlashTag(v), Text: FormatFlashTag(v) + " mm")),
                    _flashingFilter.HeightIsCustom
                        ? FlashOptCustom
                        : (_flashingFilter.HeightMm.HasValue ? FormatFlashTag(_flashingFilter.HeightMm.Value) : FlashOptAll),
                    includeCustom: _flashingFilter.HeightCustomAvailable());

                // The order matters: the product list depends on the filter fields, and the
                // summary depends on the product id the list selects.
                FillFlashColorCombo(flashingPanel.cmbFlashMaterial, _flashingFilter.AvailableColors(), _flashingFilter.ColorName);
                UpdateFlashCustomHeightBox();
                RebuildFlashingProductCombo();
                UpdateFlashingSelectedProductInfo();
            }
            finally { _isRefreshingFlashingPanel = wasRefreshing; }
        }

        /// <summary>N matches show N cards, 0 matches show one disabled notice.</summary>
        private void RebuildFlashingProductCombo()
        {
            // Only called from RebuildFlashingUi, so CmbFlashProduct_SelectionChanged ignores the
            // selection changes from clearing and filling this combo.
            flashingPanel.cmbFlashProduct.Items.Clear();

            IReadOnlyList<FlashingProduct> matches = _flashingFilter.Matches();
            // With no matches, a disabled notice row with a null tag is shown and the picked id is
            // cleared.
            if (matches.Count == 0)
            {
                flashingPanel.cmbFlashProduct.Items.Add(new ComboBoxItem
                {
                    Content = Localization.Strings.Get("EditMode_Flashing_NoMatch"),
                    Tag = null,
                    IsEnabled = false
                });
                flashingPanel.cmbFlashProduct.SelectedIndex = 0;
                _selectedFlashingProductId = null;
                return;
            }

            FlashingProduct defaulted = _flashingFilter.ResolveProduct();
            foreach (FlashingProduct p in matches)
            {
                // Each card shows the product and, when set, the custom height.
                flashingPanel.cmbFlashProduct.Items.Add(new ComboBoxItem
                {
                    Content = BuildFlashProductLabel(p, _customFlashingHeightMm),
                    Tag = p.ProductId
                });
            }

            // The previous product id survives when it is still among the matches, else the default.
            string wantId = _selectedFlashingProductId;
            // The previous id is kept when it is still among the matches (ignoring case);
            // otherwise the filter's default product is selected.
            if (string.IsNullOrWhiteSpace(wantId)
                || !matches.Any(p => string.Equals(p.ProductId, wantId, StringComparison.OrdinalIgnoreCase)))
            {
                wantId = defaulted?.ProductId;
            }

            if (!string.IsNullOrWhiteSpace(wantId))
            {
                SetComboByTag(flashingPanel.cmbFlashProduct, wantId);
            }
            else if (flashingPanel.cmbFlashProduct.Items.Count > 0)
            {
                flashingPanel.cmbFlashProduct.SelectedIndex = 0;
            }

            // Re-read from the combo so the field holds what SetComboByTag actually selected; when
            // the wanted id is absent, that is the first card.
            _selectedFlashingProductId = ReadFlashTag(flashingPanel.cmbFlashProduct);
        }

        /// <summary>
        /// With Generate Flashing off, or no product found, the summary shows the "-" placeholder.
        /// Otherwise it looks up the picked id in the catalog, or the product combo's tag when no
        /// id is picked, with the filter's default product as a last resort.
        /// </summary>
        private void UpdateFlashingSelectedProductInfo()
        {
            if (flashingPanel.cntFlashSelectedProductSummary == null)
            {
                return;
            }

            if (chkGenerateFlashing == null || chkGenerateFlashing.IsChecked != true)
            {
                flashingPanel.cntFlashSelectedProductSummary.Content = BuildSelectedProductInfoPlaceholder();
                return;
            }

            // The combo row carries the product id; the preselected line-item is kept as the fallback.
            string id = _selectedFlashingProductId;
            if (string.IsNullOrWhiteSpace(id))
            {
                id = ReadFlashTag(flashingPanel.cmbFlashProduct);
            }

            FlashingProduct selected = FlashingCatalog.FindById(id) ?? _flashingFilter.ResolveProduct();
            if (selected == null)
            {
                flashingPanel.cntFlashSelectedProductSummary.Content = BuildSelectedProductInfoPlaceholder();
                return;
            }

            flashingPanel.cntFlashSelectedProductSummary.Content = BuildFlashProductLabel(selected, _customFlashingHeightMm);
        }

        /// <summary>Mutes the shared selected-product info area while Generate Flashing is off.</summary>
        private static TextBlock BuildSelectedProductInfoPlaceholder()
        {
            return new TextBlock { Text = "-", FontSize = 11 };
        }

        // Visual specification of one product: type name (bold), thickness, customizable note or height name,
        // color image + localized color name, custom height, top angle, then the ProductID, separated by " - ".
        private static StackPanel BuildFlashProductLabel(FlashingProduct p, double? customHeightMm = null)
        {
            // One grey brush serves the separators and the trailing product id.
            System.Windows.Media.Brush sep = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0xAA, 0xAA, 0xAA));
            TextBlock Sep() => new TextBlock { Text = " - ", Foreground = sep, FontSize = 11.5, VerticalAlignment = VerticalAlignment.Center };

            StackPanel row = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            row.Children.Add(new TextBlock { Text = p.FlashingType, FontWeight = System.Windows.FontWeights.Bold, FontSize = 11.5, VerticalAlignment = VerticalAlignment.Center });
            row.Children.Add(Sep());
            // Numbers in the label use a decimal comma, so 0.7 shows as "0,7mm".
            string mmText = p.MaterialThicknessMm.ToString("0.###", CultureInfo.InvariantCulture).Replace('.', ',') + "mm";
            row.Children.Add(new TextBlock { Text = mmText, FontSize = 11.5, VerticalAlignment = VerticalAlignment.Center });
            // Customizable products show the customizable note instead of a height name.
            if (p.IsCustomizable)
            {
                row.Children.Add(Sep());
                row.Children.Add(new TextBlock { Text = Localization.Strings.Get("EditMode_Flashing_Product_Customizable"), FontStyle = System.Windows.FontStyles.Italic, FontSize = 11.5, VerticalAlignment = VerticalAlignment.Center });
            }
            else if (!string.IsNullOrWhiteSpace(p.HeightName))
            {
                row.Children.Add(Sep());
                row.Children.Add(new TextBlock { Text = p.HeightName, FontWeight = System.Windows.FontWeights.Bold, FontSize = 11.5, VerticalAlignment = VerticalAlignment.Center });
            }

            if (!string.IsNullOrWhiteSpace(p.ColorName))
            {
                row.Children.Add(Sep());
                string colorMark = FlashingCatalog.ColorMarkFor(p.ColorName);
                // The image name comes from the color mark with "GMA." removed and left-padded to
                // two digits, so "GMA.3" loads GMA03.png. A color without a mark loads GMA00.png.
                string colorNum = colorMark != null ? colorMark.Replace("GMA.", string.Empty).PadLeft(2, '0') : "00";
                row.Children.Add(new System.Windows.Controls.Image
                {
                    Source = new System.Windows.Media.Imaging.BitmapImage(new Uri("pack://application:,,,/Garvetia;component/Resources/MaterialIcons/GMA" + colorNum + ".png", UriKind.Absolute)),
                    Width = 14, Height = 14, Margin = new System.Windows.Thickness(0, 0, 3, 0), VerticalAlignment = VerticalAlignment.Center
                });
                row.Children.Add(new TextBlock { Text = LocalizeFlashingColorName(p.ColorName), FontSize = 11.5, VerticalAlignment = VerticalAlignment.Center });
            }

            // The custom height is shown only for customizable products, and only when it is above
            // 0.001 mm; 250.5 appears after the prefix as "250,5mm".
            if (p.IsCustomizable && customHeightMm.HasValue && customHeightMm.Value > 0.001)
            {
                row.Children.Add(Sep());
                string ch = Localization.Strings.Get("EditMode_Flashing_Product_CustomHeightPrefix") + customHeightMm.Value.ToString("0.###", CultureInfo.InvariantCulture).Replace('.', ',') + "mm";
                row.Children.Add(new TextBlock { Text = ch, FontSize = 11.5, FontStyle = System.Windows.FontStyles.Italic, VerticalAlignment = VerticalAlignment.Center });
            }

            // The top angle is shown only for products that are not customizable.
            if (!p.IsCustomizable && p.TopAngleDeg.HasValue)
            {
                row.Children.Add(Sep());
                string angle = p.TopAngleDeg.Value.ToString("0.###", CultureInfo.InvariantCulture).Replace('.', ',') + "°";
                row.Children.Add(new TextBlock { Text = angle, FontSize = 11.5, VerticalAlignment = VerticalAlignment.Center });
            }

            row.Children.Add(Sep());
            row.Children.Add(new TextBlock { Text = p.ProductId, Foreground = sep, FontStyle = System.Windows.FontStyles.Italic, FontSize = 11.5, VerticalAlignment = VerticalAlignment.Center });

            return row;
        }

        /// <summary>The custom-height field is editable only for Custom; otherwise it is greyed out and shows the selected bucket height.</summary>
        private void UpdateFlashCustomHeightBox()
        {
            // Outside Custom mode the box is greyed and read-only, and shows the bucket height, or
            // nothing for "All". In Custom mode it shows the custom height.
            bool custom = _flashingFilter.HeightIsCustom;
            flashingPanel.txtFlashCustomValue.IsEnabled = custom;
            flashingPanel.txtFlashCustomValue.Background = custom
                ? System.Windows.Media.Brushes.White
                : (System.Windows.Media.Brush)new System.Windows.Media.BrushConverter().ConvertFrom("#EEE");
            if (custom)
            {
                flashingPanel.txtFlashCustomValue.Text = _customFlashingHeightMm.HasValue ? _customFlashingHeightMm.Value.ToString("0.###", CultureInfo.InvariantCulture) : string.Empty;
            }
            else
            {
                flashingPanel.txtFlashCustomValue.Text = _flashingFilter.HeightMm.HasValue ? _flashingFilter.HeightMm.Value.ToString("0.###", CultureInfo.InvariantCulture) : string.Empty;
            }
        }

        private void TxtFlashCustomHeight_LostFocus(object sender, RoutedEventArgs e)
        {
            CommitFlashCustomHeight();
        }

        private void TxtFlashCustomHeight_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == System.Windows.Input.Key.Enter)
            {
                CommitFlashCustomHeight();
                e.Handled = true;
            }
        }

        /// <summary>Clamps a typed Custom Height to the selected height group's [HeightMin, HeightMax] (using the
        /// upper bound on empty/invalid input) and rebuilds the products.</summary>
        private void CommitFlashCustomHeight()
        {
            // Ignored during a rebuild and outside Custom mode.
            if (_isRefreshingFlashingPanel) { return; }
            if (!_flashingFilter.HeightIsCustom) { return; }

            (double min, double max)? range = _flashingFilter.CustomHeightRange();
            string text = flashingPanel.txtFlashCustomValue?.Text?.Trim();
            double typed;
            // Blank or unparseable input takes the upper bound of the range, or null when the
            // filter gives no range. A parsed value is clamped when a range exists. With a range
            // of 100 to 400, "50" gives 100, "" gives 400 and "250.5" stays 250.5.
            if (string.IsNullOrEmpty(text)
                || (!double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out typed)
                    && !double.TryParse(text, NumberStyles.Float, CultureInfo.CurrentCulture, out typed)))
            {
                _customFlashingHeightMm = range?.max;
            }
            else
            {
                if (range.HasValue)
                {
                    typed = Math.Max(range.Value.min, Math.Min(range.Value.max, typed));
                }
                _customFlashingHeightMm = typed;
            }

            // The stored text uses up to three decimals, and is empty when no height is known.
            DefaultFlashingCustomHeight = _customFlashingHeightMm.HasValue ? _customFlashingHeightMm.Value.ToString("0.###", CultureInfo.InvariantCulture) : string.Empty;
            RebuildFlashingUi();
        }

        /// <param name="includeCustom"> adds the "Custom" option as the last combo row (the Height
        /// combo); a combo with Custom always keeps its "All" row.
        /// </param>
        private void FillFlashCombo(System.Windows.Controls.ComboBox combo, IEnumerable<(string Tag, string Text)> options, string selectedTag, bool includeCustom = false)
        {
            // Clearing the items raises a selection change, which the handlers ignore while
            // RebuildFlashingUi holds the refresh flag.
            combo.Items.Clear();
            List<(string Tag, string Text)> list = options.ToList();
            // Single matching option: the "All" row is skipped and the sole value is selected.
            bool fixedSole = list.Count == 1 && !includeCustom;

            if (!fixedSole)
            {
                combo.Items.Add(new ComboBoxItem { Content = Localization.Strings.Get("EditMode_Flashing_OptionAll"), Tag = FlashOptAll });
            }

            foreach ((string Tag, string Text) o in list)
            {
                combo.Items.Add(new ComboBoxItem { Content = o.Text, Tag = o.Tag });
            }

            if (includeCustom)
            {
                combo.Items.Add(new ComboBoxItem { Content = Localization.Strings.Get("EditMode_Flashing_OptionCustom"), Tag = FlashOptCustom });
            }

            // A null selectedTag selects "All", and a tag not in the list falls back to the first
            // row. When a sole option is forced, the filter field is not updated to it.
            SetComboByTag(combo, fixedSole ? list[0].Tag : selectedTag ?? FlashOptAll);
        }

        /// <summary>Color combo with the numeric code and a small color image before each color.</summary>
        private void FillFlashColorCombo(System.Windows.Controls.ComboBox combo, IReadOnlyList<string> colorNames, string selectedColorName)
        {
            // Clearing is covered by the refresh flag in RebuildFlashingUi.
            combo.Items.Clear();
            // Order by color code; colors without a code sort as 9.
            List<string> ordered = colorNames.OrderBy(c =>
            {
                // The sort key is the number after "GMA." in the color's mark, so "GMA.03" sorts
                // as 3. A color without a mark, or with a non-numeric one, sorts as 9. OrderBy is
                // stable, so ties keep the catalog order.
                string cm = FlashingCatalog.ColorMarkFor(c);
                int codeNum;
                return (cm != null && int.TryParse(cm.Replace("GMA.", string.Empty), out codeNum)) ? codeNum : 9;
            }).ToList();
            // A single color gets no "All" row and is selected.
            bool fixedSole = ordered.Count == 1;

            if (!fixedSole)
            {
                combo.Items.Add(new ComboBoxItem { Content = Localization.Strings.Get("EditMode_Flashing_OptionAll"), Tag = FlashOptAll });
            }

            foreach (string c in ordered)
            {
                string colorMark = FlashingCatalog.ColorMarkFor(c);
                string colorNum = colorMark != null ? colorMark.Replace("GMA.", string.Empty).PadLeft(2, '0') : "00";
                // The displayed code drops leading zeros but keeps at least one digit: "GMA.03"
                // shows "3" and "GMA.00" shows "0".
                string numericCode = colorMark != null ? colorMark.Replace("GMA.", string.Empty).TrimStart('0').PadLeft(1, '0') : "0";
                // The catalog's ColorName stays the tag; only the displayed label is translated.
                string localizedColor = LocalizeFlashingColorName(c);
                StackPanel cell = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
                cell.Children.Add(new TextBlock
                {
                    // Fixed-width code column right-aligns the code so the image + name stay aligned.
                    Text = numericCode,
                    Width = 14,
                    TextAlignment = System.Windows.TextAlignment.Right,
                    Margin = new System.Windows.Thickness(0, 0, 4, 0),
                    Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0x66, 0x66, 0x66)),
                    VerticalAlignment = VerticalAlignment.Center
                });
                cell.Children.Add(new System.Windows.Controls.Image
                {
                    Source = new System.Windows.Media.Imaging.BitmapImage(new Uri("pack://application:,,,/Garvetia;component/Resources/MaterialIcons/GMA" + colorNum + ".png", UriKind.Absolute)),
                    Width = 16, Height = 16, Margin = new System.Windows.Thickness(0, 0, 6, 0)
                });
                cell.Children.Add(new TextBlock { Text = localizedColor, VerticalAlignment = VerticalAlignment.Center });
                combo.Items.Add(new ComboBoxItem { Content = cell, Tag = c });
            }

            // "All" is selected for a blank color filter; a name not in the list falls back to the
            // first row.
            SetComboByTag(combo, fixedSole ? ordered[0] : string.IsNullOrWhiteSpace(selectedColorName) ? FlashOptAll : selectedColorName);
        }

        /// <summary>
        /// Null when nothing is selected, when a non-ComboBoxItem is selected, or when the item's
        /// tag is not a string.
        /// </summary>
        private static string ReadFlashTag(ComboBox combo)
        {
            return (combo?.SelectedItem as ComboBoxItem)?.Tag as string;
        }

        /// <summary>
        /// Localized display label of a flashing color id. A color without a localization entry
        /// falls back to the canonical id with its first letter upper-cased.
        /// </summary>
        private static string LocalizeFlashingColorName(string colorName)
        {
            // A blank name is returned unchanged, with null turned into empty.
            if (string.IsNullOrWhiteSpace(colorName))
            {
                return colorName ?? string.Empty;
            }

            string key = FlashingColorLocalizationKey(colorName);
            if (string.IsNullOrWhiteSpace(key))
            {
                // Names without a key show with the first letter capitalized, so "sand" shows as
                // "Sand".
                return char.ToUpperInvariant(colorName[0]) + colorName.Substring(1);
            }

            // Localized values may carry an "Mn - " code prefix; only the color name is shown.
            string value = Localization.Strings.Get(key);
            // A lookup that returns blank text or the key itself counts as missing.
            if (string.IsNullOrWhiteSpace(value) || string.Equals(value, key, StringComparison.Ordinal))
            {
                return char.ToUpperInvariant(colorName[0]) + colorName.Substring(1);
            }

            // Keeps the text after the first " - " when something follows it; a value with no
            // separator is shown whole.
            int dashIndex = value.IndexOf(" - ", StringComparison.Ordinal);
            if (dashIndex >= 0 && dashIndex + 3 < value.Length)
            {
                return value.Substring(dashIndex + 3);
            }

            return value;
        }

        /// <summary>Canonical color id -> color localization key, by case-insensitive name. Null when the
        /// name is not one of the known ids.</summary>
        private static string FlashingColorLocalizationKey(string colorName)
        {
            // Matching trims and lowercases first, so " Light Grey " maps like "light grey".
            switch (colorName.Trim().ToLowerInvariant())
            {
                case "custom colour":    return "EditMode_Material_0";
                case "uncoated aluminium": return "EditMode_Material_1";
                case "black":            return "EditMode_Material_2";
                case "white":            return "EditMode_Material_3";
                case "light grey":       return "EditMode_Material_4";
                case "dark grey":        return "EditMode_Material_5";
                case "brown":            return "EditMode_Material_6";
                case "red":              return "EditMode_Material_7";
                case "silver metallic":  return "EditMode_Material_8";
                case "matte black":      return "EditMode_Material_9";
                default:                 return null;
            }
        }

        /// <summary>Tag round-trip for the numeric combos (up to 3 decimals, culture-invariant).</summary>
        private static string FormatFlashTag(double value)
        {
            // Up to three decimals with no trailing zeros: 0.50 gives "0.5" and 1.23456 gives
            // "1.235".
            return value.ToString("0.###", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Parses with the invariant culture, the same one FormatFlashTag writes with; blank tags
        /// and both sentinels give null.
        /// </summary>
        private static double? ParseFlashTagDouble(string tag)
        {
            if (string.IsNullOrWhiteSpace(tag) || tag == FlashOptAll || tag == FlashOptCustom)
            {
                return null;
            }

            double parsed;
            return double.TryParse(tag, NumberStyles.Float, CultureInfo.InvariantCulture, out parsed) ? (double?)parsed : null;
        }

        /// <summary>
        /// Selects the first item whose tag matches, ignoring case. With no match the first item is
        /// selected, and an empty combo is left alone.
        /// </summary>
        private static void SetComboByTag(System.Windows.Controls.ComboBox combo, string value)
        {
            if (combo == null)
            {
                return;
            }

            foreach (object item in combo.Items)
            {
                ComboBoxItem comboItem = item as ComboBoxItem;
                if (comboItem != null && string.Equals(comboItem.Tag as string, value, StringComparison.OrdinalIgnoreCase))
                {
                    combo.SelectedItem = comboItem;
                    return;
                }
            }

            if (combo.Items.Count > 0)
            {
                combo.SelectedIndex = 0;
            }
        }

        #endregion

        private void Hyperlink_RequestNavigate(object sender, System.Windows.Navigation.RequestNavigateEventArgs e)
        {
            // UseShellExecute lets the shell open the link with its default handler; the event is
            // then marked handled.
            Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri) { UseShellExecute = true });
            e.Handled = true;
        }

        /// <summary>
        /// Forwards mouse-wheel scrolling from the tree to the outer scroll viewer so the
        /// library list scrolls as a whole.
        /// </summary>
        private void TreeLibraryFamilies_PreviewMouseWheel(object sender, System.Windows.Input.MouseWheelEventArgs e)
        {
            // An event already handled elsewhere is left alone.
            if (e.Handled)
                return;

            // Marking the event handled stops the tree from scrolling itself; a copy of the event
            // is raised on the outer scroll viewer instead.
            e.Handled = true;
            var forward = new System.Windows.Input.MouseWheelEventArgs(e.MouseDevice, e.Timestamp, e.Delta)
            {
                RoutedEvent = System.Windows.UIElement.MouseWheelEvent,
                Source = sender
            };
            scrollLibrary.RaiseEvent(forward);
        }

        // Row model for the read-only Component Library diagnostic view.
        public sealed class LibraryTypeRow
        {
            /// <summary>
            /// TypeName holds the symbol name or the localized "missing" text; TypeNameDisplay
            /// prefers the spec's TypeId when it has one.
            /// </summary>
            public string TypeName { get; set; }
            public string TypeNameDisplay { get; set; }
            public string FamilyTypeDisplay { get; set; }
            public string TypeIdDisplay { get; set; }
            public System.Windows.Media.Brush RowBrush { get; set; }
            public Autodesk.Revit.DB.FamilySymbol Symbol { get; set; }

            /// <summary>
            /// IsValidObject is checked first, because reading IsActive on a deleted symbol would
            /// throw.
            /// </summary>
            public bool IsActivated =>
                Symbol != null && Symbol.IsValidObject && Symbol.IsActive;

            public string ActivatedBadgeText
            {
                get
                {
                    if (!IsActivated)
                    {
                        return Localization.Strings.Get("Config_Library_NotActivated");
                    }

                    return Localization.Strings.Get("Config_Library_Activated");
                }
            }

            /// <summary>
            /// Green when the symbol is activated, orange otherwise.
            /// </summary>
            public System.Windows.Media.Brush ActivatedBadgeBrush =>
                IsActivated ? System.Windows.Media.Brushes.ForestGreen : System.Windows.Media.Brushes.DarkOrange;
        }

        public sealed class LibraryFamilyGroupRow
        {
            public string FamilyName { get; set; }
            /// <summary>
            /// Crimson when any of the group's type rows is missing, black otherwise.
            /// </summary>
            public System.Windows.Media.Brush FamilyBrush { get; set; } = System.Windows.Media.Brushes.Black;
            public List<LibraryTypeRow> Types { get; set; } = new List<LibraryTypeRow>();
        }

        private void BtnActivateAll_Click(object sender, RoutedEventArgs e)
        {
            ExecuteSymbolActivation(activate: true);
        }

        /// <summary>Clears the library cache and re-scans the diagnostic tree; deactivates nothing.</summary>
        private void BtnDeactivateAll_Click(object sender, RoutedEventArgs e)
        {
            // Invalidates the cache so the next validation reads the document afresh.
            FamilySymbolLibrary.InvalidateCache();
            RefreshComponentLibraryTab();
        }

        /// <summary>
        /// Gathers the distinct, still-valid symbols from the rows currently bound to the tree.
        /// With activate set, inactive symbols are activated in one transaction; a symbol that
        /// throws is skipped, then the document is regenerated and the transaction committed. The
        /// cache is then invalidated and the tab rebuilt. With no document or no symbols nothing
        /// happens, not even the refresh.
        /// </summary>
        private void ExecuteSymbolActivation(bool activate)
        {
            Autodesk.Revit.DB.Document doc = Globals.Docu;
            if (doc == null)
            {
                return;
            }

            // An empty tree gives a null list, because ItemsSource is null.
            var symbols = (treeLibraryFamilies.ItemsSource as System.Collections.IEnumerable)?
                .Cast<LibraryFamilyGroupRow>()
                .SelectMany(g => g.Types)
                .Where(t => t.Symbol != null && t.Symbol.IsValidObject)
                .Select(t => t.Symbol)
                .Distinct()
                .ToList();

            if (symbols == null || symbols.Count == 0)
            {
                return;
            }

            if (activate)
            {
                using (Autodesk.Revit.DB.Transaction t = new Autodesk.Revit.DB.Transaction(doc, "Activate Library Symbols"))
                {
                    t.Start();
                    foreach (var symbol in symbols)
                    {
                        try
                        {
                            if (!symbol.IsActive)
                            {
                                symbol.Activate();
                            }
                        }
                        catch
                        {
                            // skip symbol on error
                        }
                    }

                    doc.Regenerate();
                    t.Commit();
                }
            }

            FamilySymbolLibrary.InvalidateCache();
            RefreshComponentLibraryTab();
        }

        private void BtnRefreshLibrary_Click(object sender, RoutedEventArgs e)
        {
            RefreshComponentLibraryTab();
        }

        /// <summary>
        /// Pre-warms the geometry cache of every library type, reports the result and
        /// refreshes the library view.
        /// </summary>
        private void BtnPreWarm_Click(object sender, RoutedEventArgs e)
        {
            Autodesk.Revit.DB.Document doc = Globals.Docu;
            if (doc == null)
            {
                return;
            }

            // The button is disabled and shows "…" while the synchronous pre-warm runs; finally
            // restores it with its localized label even when the call throws.
            if (sender is System.Windows.Controls.Button btn)
            {
                btn.IsEnabled = false;
                btn.Content = "…";
            }

            try
            {
                // The localized message receives the warmed, skipped and failed counts, in that
                // order.
                var result = FamilySymbolLibrary.PreWarmGeometryCache(doc);
                System.Windows.MessageBox.Show(
                    string.Format(Localization.Strings.Get("Config_Library_PreWarm_Done"), result.Warmed, result.Skipped, result.Failed),
                    Localization.Strings.Get("Config_Library_PreWarm"),
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);

                FamilySymbolLibrary.InvalidateCache();
                RefreshComponentLibraryTab();
            }
            finally
            {
                if (sender is System.Windows.Controls.Button btnDone)
                {
                    btnDone.IsEnabled = true;
                    btnDone.Content = Localization.Strings.Get("Config_Library_PreWarm");
                }
            }
        }

        /// <summary>
        /// Runs the Component Library validation and binds the result to the tree-view.
        /// </summary>
        private void RefreshComponentLibraryTab()
        {
            // Does nothing before the tree and summary controls exist. With no document it clears
            // the tree, shows a fixed English message, hides the warning and sets the header count
            // to 0.
            if (treeLibraryFamilies == null || txtLibrarySummary == null)
            {
                return;
            }

            Autodesk.Revit.DB.Document doc = Globals.Docu;
            if (doc == null)
            {
                treeLibraryFamilies.ItemsSource = null;
                txtLibrarySummary.Text = "No active Revit document.";
                if (pnlLibraryHeaderWarning != null)
                {
                    pnlLibraryHeaderWarning.Visibility = Visibility.Collapsed;
                }

                SetComponentLibraryTabHeaderMissing(0);
                return;
            }

            // If validation fails, the handler invalidates the cache (ignoring any error from
            // that) and logs the exception under code "UI-001". It also shows the exception type
            // and message in crimson, shows the warning, and marks the header as if one item were
            // missing.
            try
            {
                RefreshComponentLibraryTabCore(doc);
            }
            catch (Exception ex)
            {
                try { FamilySymbolLibrary.InvalidateCache(); } catch { }
                ErrorLog.ReportError("UI-001", "UI_Config.RefreshComponentLibraryTab", ex);

                treeLibraryFamilies.ItemsSource = null;
                txtLibrarySummary.Inlines.Clear();
                txtLibrarySummary.Inlines.Add(new System.Windows.Documents.Run("Component Library validation failed: ")
                {
                    Foreground = System.Windows.Media.Brushes.Crimson,
                    FontWeight = System.Windows.FontWeights.SemiBold
                });
                txtLibrarySummary.Inlines.Add(new System.Windows.Documents.Run(ex.GetType().Name + " — " + ex.Message)
                {
                    Foreground = System.Windows.Media.Brushes.Crimson
                });
                if (pnlLibraryHeaderWarning != null)
                {
                    pnlLibraryHeaderWarning.Visibility = Visibility.Visible;
                }

                SetComponentLibraryTabHeaderMissing(1);
            }
        }

        /// <summary>
        /// Validates the project and builds one row per spec entry. An entry counts as resolved
        /// when its status is not Missing and it has a symbol; unresolved rows take the spec's
        /// fallback family name or the unknown-family text. Rows are sorted by family and display
        /// name, grouped by family, and the groups are sorted again.
        /// </summary>
        private void RefreshComponentLibraryTabCore(Autodesk.Revit.DB.Document doc)
        {
            FamilySymbolLibrary.ValidationResult validation = FamilySymbolLibrary.ValidateProject(doc);

            // Each required spec becomes a row; missing ones render in red.
            var rows = validation.Entries
                .Select(e =>
                {
                    bool resolved = e.Status != FamilySymbolLibrary.SpecResolutionStatus.Missing && e.Symbol != null;
                    string familyDisplay = resolved ? (e.Symbol.Family?.Name ?? string.Empty) : string.Empty;
                    string typeDisplay = resolved ? (e.Symbol.Name ?? string.Empty) : Localization.Strings.Get("Config_Library_Missing");

                    return new
                    {
                        Family = string.IsNullOrWhiteSpace(familyDisplay) ? (e.Spec.FallbackFamilyName ?? Localization.Strings.Get("Config_Library_UnknownFamily")) : familyDisplay,
                        Type = new LibraryTypeRow
                        {
                            TypeName = typeDisplay,
                            // Types without an ID show the type name instead.
                            TypeNameDisplay = string.IsNullOrWhiteSpace(e.Spec.TypeId) ? (resolved ? typeDisplay : Localization.Strings.Get("Config_Library_Missing")) : e.Spec.TypeId,
                            FamilyTypeDisplay = resolved
                                ? (familyDisplay + " / " + typeDisplay)
                                : ((e.Spec.FallbackFamilyName ?? Localization.Strings.Get("Config_Library_UnknownFamily")) + " / " + Localization.Strings.Get("Config_Library_Missing")),
                            TypeIdDisplay = string.IsNullOrWhiteSpace(e.Spec.TypeId) ? Localization.Strings.Get("Config_Library_TypeIdNone") : Localization.Strings.Get("Config_Library_TypeIdPrefix") + e.Spec.TypeId,
                            RowBrush = resolved ? System.Windows.Media.Brushes.Black : System.Windows.Media.Brushes.Crimson,
                            Symbol = e.Symbol
                        }
                    };
                })
                .OrderBy(x => x.Family)
                .ThenBy(x => x.Type.TypeNameDisplay)
                .ToList()
                .GroupBy(x => x.Family)
                .Select(g => new LibraryFamilyGroupRow
                {
                    FamilyName = g.Key,
                    FamilyBrush = g.Any(x => x.Type.RowBrush == System.Windows.Media.Brushes.Crimson) ? System.Windows.Media.Brushes.Crimson : System.Windows.Media.Brushes.Black,
                    Types = g.Select(x => x.Type).ToList()
                })
                .OrderBy(g => g.FamilyName)
                .ToList();

            treeLibraryFamilies.ItemsSource = rows;

            // Summary line with the missing count highlighted.
            int resolvedCount = validation.Entries.Count(e => e.Status != FamilySymbolLibrary.SpecResolutionStatus.Missing);
            int missing = validation.Entries.Count(e => e.Status == FamilySymbolLibrary.SpecResolutionStatus.Missing);

            txtLibrarySummary.Inlines.Clear();
            // The first number passed to the summary format is rows.Count, the number of family
            // groups. The second is the count of entries whose status is not Missing.
            txtLibrarySummary.Inlines.Add(new System.Windows.Documents.Run(
                string.Format(CultureInfo.CurrentCulture, Localization.Strings.Get("Config_Library_SummaryFormat"), rows.Count, resolvedCount)));
            var missingRun = new System.Windows.Documents.Run(Localization.Strings.Get("Config_Library_MissingLabel"));
            var countRun = new System.Windows.Documents.Run(missing.ToString(CultureInfo.InvariantCulture));
            // The missing label and count are emphasized only when at least one entry is missing.
            if (missing > 0)
            {
                missingRun.Foreground = System.Windows.Media.Brushes.Crimson;
                countRun.Foreground = System.Windows.Media.Brushes.Crimson;
                missingRun.FontWeight = System.Windows.FontWeights.SemiBold;
                countRun.FontWeight = System.Windows.FontWeights.SemiBold;
            }

            txtLibrarySummary.Inlines.Add(missingRun);
            txtLibrarySummary.Inlines.Add(countRun);

            // Color Section combos: red entries for Missing specs.
            UpdateSectionComboWarningColors(validation);

            if (pnlLibraryHeaderWarning != null)
            {
                pnlLibraryHeaderWarning.Visibility = missing > 0 ? Visibility.Visible : Visibility.Collapsed;
            }

            SetComponentLibraryTabHeaderMissing(missing);
        }

        /// <summary>
        /// Collects the cross sections of missing specs, ignoring case and blank values, and colors
        /// the matching items in the gutter and downpipe section combos.
        /// </summary>
        private void UpdateSectionComboWarningColors(FamilySymbolLibrary.ValidationResult validation)
        {
            if (validation == null)
            {
                return;
            }

            // Only a Missing spec marks a section red.
            var missingCs = new HashSet<string>(
                validation.Entries
                    .Where(e => e?.Status == FamilySymbolLibrary.SpecResolutionStatus.Missing)
                    .Select(e => e.Spec?.CrossSection ?? string.Empty)
                    .Where(cs => !string.IsNullOrWhiteSpace(cs)),
                StringComparer.OrdinalIgnoreCase);

            ColorComboMissingByContent(runPanel.FindComboBox(GrTagGutterSection), missingCs);
            ColorComboMissingByContent(runPanel.FindComboBox(GrTagDownpipeSection), missingCs);
        }

        /// <summary>
        /// Items whose text content is in the set turn crimson, and the rest are set back to black,
        /// so a later refresh clears old warnings. Non-ComboBoxItem entries are skipped, and
        /// non-text content counts as empty.
        /// </summary>
        private static void ColorComboMissingByContent(System.Windows.Controls.ComboBox combo, HashSet<string> missingCs)
        {
            if (combo == null)
            {
                return;
            }

            foreach (object item in combo.Items)
            {
                if (item is not ComboBoxItem comboItem)
                {
                    continue;
                }

                string content = comboItem.Content as string ?? string.Empty;
                comboItem.Foreground = missingCs != null && missingCs.Contains(content)
                    ? System.Windows.Media.Brushes.Crimson
                    : System.Windows.Media.Brushes.Black;
            }
        }

        /// <summary>
        /// Re-applies localized text when the localization manager reports a change; a null event
        /// or empty property name also counts as a change. The flashing panel is rebuilt only once
        /// the window is loaded, because its combos are first filled in the Loaded handler.
        /// </summary>
        private void OnLanguageChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Only Item[] (the localization indexer) or no specific property => locale / string change.
            if (!string.IsNullOrEmpty(e?.PropertyName) && e.PropertyName != "Item[]")
            {
                return;
            }

            window_Main.Title = $"{Globals.AppName} - " + $"{Localization.Strings.Get("Config_TitleBarSuffix")} ";
            RefreshTabHeaders();
            RefreshComponentLibraryTab();
            if (this.IsLoaded)
            {
                RebuildFlashingUi();
            }
        }

        /// <summary>
        /// Sets the parameters tab header, and rebuilds the library header with the stored missing
        /// count.
        /// </summary>
        private void RefreshTabHeaders()
        {
            if (tabParameters != null)
            {
                tabParameters.Header = Localization.Strings.Get("Config_Tab_Parameters");
            }

            // Preserve current missing-count indicator (red "❗" when >0).
            SetComponentLibraryTabHeaderMissing(_componentLibraryMissingCount);
        }

        /// <summary>
        /// The count is stored only when the tab exists. A positive count gives a header panel with
        /// a red "❗" after the localized name; zero gives plain text.
        /// </summary>
        private void SetComponentLibraryTabHeaderMissing(int missingCount)
        {
            if (tabComponentLibrary == null)
            {
                return;
            }

            _componentLibraryMissingCount = missingCount;

            if (missingCount > 0)
            {
                var header = new System.Windows.Controls.StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
                header.Children.Add(new TextBlock { Text = Localization.Strings.Get("Config_Tab_ComponentLibrary") });
                header.Children.Add(new TextBlock
                {
                    Text = " ❗",
                    Foreground = System.Windows.Media.Brushes.Crimson,
                    FontWeight = System.Windows.FontWeights.Bold
                });
                tabComponentLibrary.Header = header;
            }
            else
            {
                tabComponentLibrary.Header = Localization.Strings.Get("Config_Tab_ComponentLibrary");
            }
        }
    }
}
