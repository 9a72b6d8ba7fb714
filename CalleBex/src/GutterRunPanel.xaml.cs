/*
 * Code-behind for a WPF panel of gutter-run inputs. Most control events are passed straight to an
 * IGutterRunPanelHost. The panel itself handles three things: showing or hiding the run-material
 * combo, enabling the bracket end-distance box, and filtering signed-integer typing. A host reads
 * and writes values through string tags. These are matched against a fixed list of named input
 * controls, so callers never touch the controls directly.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace CalleBex
{
    public partial class GutterRunPanel : UserControl
    {
        public GutterRunPanel()
        {
            InitializeComponent();
            // The dependent states are otherwise refreshed only in Chk_Changed, so they are
            // applied once here for whatever checkbox values exist at load.
            Loaded += (s, e) =>
            {
                UpdateRunMaterialPlaceholder();
                UpdateBracketEndDistanceInputState();
            };
        }

        public IGutterRunPanelHost Host { get; set; }

        /// <summary>
        /// An explicit Host wins over the containing window. If neither is an IGutterRunPanelHost,
        /// every forwarding handler silently does nothing.
        /// </summary>
        private IGutterRunPanelHost EffectiveHost =>
            Host ?? Window.GetWindow(this) as IGutterRunPanelHost;

        private void Cmb_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            EffectiveHost?.OnGutterComboSelectionChanged(sender as ComboBox, e);
        }

        private void Chk_Changed(object sender, RoutedEventArgs e)
        {
            if (sender == chkApplyMaterial) UpdateRunMaterialPlaceholder();
            if (sender == chkShowBrackets || sender == chkSetEqualEndDistanceForBrackets)
                UpdateBracketEndDistanceInputState();
            // Local state is updated before forwarding, so the host already sees the new enabled
            // and visibility state.
            EffectiveHost?.OnGutterCheckChanged(sender as CheckBox, e);
        }

        private void UpdateBracketEndDistanceInputState()
        {
            // Named fields can still be null if a Checked event fires while the XAML is loading.
            if (txtBracketEndDistance == null) return;

            // A null (indeterminate) IsChecked counts as unchecked, so both boxes must be
            // explicitly ticked.
            bool enabled = chkShowBrackets?.IsChecked == true &&
                           chkSetEqualEndDistanceForBrackets?.IsChecked == true;
            txtBracketEndDistance.IsEnabled = enabled;
        }

        private void UpdateRunMaterialPlaceholder()
        {
            bool enabled = chkApplyMaterial?.IsChecked == true;
            if (cmbRunMaterial != null)
            {
                cmbRunMaterial.IsEnabled = enabled;
                // Exactly one of the combo and the placeholder text is visible at any time.
                cmbRunMaterial.Visibility = enabled ? Visibility.Visible : Visibility.Collapsed;
            }
            if (txtRunMaterialPlaceholder != null)
            {
                txtRunMaterialPlaceholder.Visibility = enabled ? Visibility.Collapsed : Visibility.Visible;
            }
        }

        private void Txt_LostFocus(object sender, RoutedEventArgs e)
        {
            EffectiveHost?.OnGutterTextLostFocus(sender as TextBox, e);
        }

        private void Txt_KeyDown(object sender, KeyEventArgs e)
        {
            EffectiveHost?.OnGutterTextKeyDown(sender as TextBox, e);
        }

        private void Txt_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            EffectiveHost?.OnGutterTextPreviewInput(sender as TextBox, e);
        }

        private void TxtSigned_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            // Marking the event handled drops the keystroke whenever the resulting text would not
            // be a signed integer.
            e.Handled = !IsValidSignedIntegerInput(sender as TextBox, e.Text);
        }

        internal static bool IsValidSignedIntegerInput(TextBox box, string text)
        {
            if (string.IsNullOrEmpty(text)) return false;
            string current = box?.Text ?? string.Empty;
            // With no box, input is treated as appended to empty text.
            int caret = box?.CaretIndex ?? current.Length;
            int sel = box?.SelectionLength ?? 0;
            // The selected characters are removed starting at the caret, and Min clamps the length
            // to what remains after it.
            string kept = sel > 0 ? current.Remove(caret, System.Math.Min(sel, current.Length - caret)) : current;
            // For example, with "-12", caret 1 and no selection, typing "5" gives "-512", which
            // passes; typing "-" at caret 2 gives "-1-2", which fails.
            string candidate = kept.Substring(0, caret) + text + kept.Substring(caret);
            // The pattern also accepts "" and a lone "-", so partial entries can be typed.
            return System.Text.RegularExpressions.Regex.IsMatch(candidate, @"^-?\d*$");
        }

        private void Slider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            EffectiveHost?.OnGutterSliderValueChanged(sender as Slider, e);
        }

        private void Slider_AdjustCompleted(object sender, MouseButtonEventArgs e)
        {
            EffectiveHost?.OnGutterSliderAdjustCompleted(sender, e);
        }

        /// <summary>
        /// The order matters because FindByTag returns the first match, so an earlier control wins
        /// if two share a tag.
        /// </summary>
        private IEnumerable<FrameworkElement> InputControls()
        {
            yield return cmbGutterCrossSection;
            yield return cmbDownpipeCrossSection;
            yield return txtMinSlopePercent;
            yield return sliderDrainSpacing;
            yield return txtDrainSpacing;
            yield return sliderHorizontalOffset;
            yield return txtHorizontalOffset;
            yield return sliderVerticalOffset;
            yield return txtVerticalOffset;
            yield return sliderStartExtension;
            yield return txtStartExtension;
            yield return sliderEndExtension;
            yield return txtEndExtension;
            yield return chkApplyMaterial;
            yield return chkShowBrackets;
            yield return chkSetEqualEndDistanceForBrackets;
            yield return txtBracketEndDistance;
            yield return chkShowSupportRods;
            yield return chkShowGutterBracketSpacer;
            yield return chkShowDownpipeBracketSpacer;
            yield return chkShowLadderSupport;
            yield return cmbRunMaterial;
        }

        private T FindByTag<T>(string tag) where T : FrameworkElement
        {
            foreach (var c in InputControls())
            {
                // A null control or a non-string Tag never matches, and the comparison is ordinal
                // and case-sensitive.
                if (c is T t && string.Equals(t.Tag as string, tag, System.StringComparison.Ordinal))
                    return t;
            }
            return null;
        }

        public TextBox FindTextBox(string tag) => FindByTag<TextBox>(tag);
        public ComboBox FindComboBox(string tag) => FindByTag<ComboBox>(tag);
        public Slider FindSlider(string tag) => FindByTag<Slider>(tag);
        public CheckBox FindCheckBox(string tag) => FindByTag<CheckBox>(tag);

        public void SetFieldText(string tag, string text)
        {
            var box = FindTextBox(tag);
            // A null text is written as empty, and unknown tags are ignored.
            if (box != null) box.Text = text ?? string.Empty;
        }

        /// <summary>
        /// A missing box and an empty or whitespace-only field both return "".
        /// </summary>
        public string GetFieldText(string tag) => FindTextBox(tag)?.Text?.Trim() ?? string.Empty;

        public void SetChecked(string tag, bool value)
        {
            var cb = FindCheckBox(tag);
            if (cb != null) cb.IsChecked = value;
        }

        /// <summary>
        /// An indeterminate checkbox or an unknown tag both read as false.
        /// </summary>
        public bool GetChecked(string tag) => FindCheckBox(tag)?.IsChecked == true;

        public void SetSelectorByContent(string tag, string content)
        {
            var combo = FindComboBox(tag);
            if (combo == null) return;
            foreach (var item in combo.Items)
            {
                if (item is ComboBoxItem cbi &&
                    string.Equals(cbi.Content as string, content, System.StringComparison.Ordinal))
                {
                    combo.SelectedItem = cbi;
                    return;
                }
            }
            // Unmatched content falls back to the first item rather than clearing the selection,
            // unlike SetSelectorByItemTag.
            if (combo.Items.Count > 0) combo.SelectedIndex = 0;
        }

        public string GetSelectorContent(string tag, string fallback)
            => (FindComboBox(tag)?.SelectedItem as ComboBoxItem)?.Content as string ?? fallback;

        public void SetSelectorByItemTag(string tag, string itemTag)
        {
            var combo = FindComboBox(tag);
            if (combo == null) return;
            foreach (var item in combo.Items)
            {
                if (item is ComboBoxItem cbi &&
                    string.Equals(cbi.Tag as string, itemTag, System.StringComparison.Ordinal))
                {
                    combo.SelectedItem = cbi;
                    return;
                }
            }
            // An unmatched item tag leaves the combo with no selection.
            combo.SelectedIndex = -1;
        }

        public string GetSelectorItemTag(string tag)
            => (FindComboBox(tag)?.SelectedItem as ComboBoxItem)?.Tag as string;

        /// <summary>
        /// Disabling the grid disables every child control inside it at once.
        /// </summary>
        public void SetContentEnabled(bool enabled) => gridRunParams.IsEnabled = enabled;
    }
}
