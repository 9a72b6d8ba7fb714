/*
 * Routes input events from the panel's checkboxes, combo boxes, text boxes, sliders and buttons to
 * an IFlashingPanelHost, which does the work. The host is the Host property when it is set,
 * otherwise the containing window if that window implements the interface. With neither, events
 * are dropped silently. Signed-number text input is the exception: it is filtered here through
 * GutterRunPanel's validator.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using CalleBex;

namespace CalleBex
{
    public partial class FlashingPanel : UserControl
    {
        public FlashingPanel()
        {
            InitializeComponent();
        }

        public IFlashingPanelHost Host { get; set; }

        /// <summary>
        /// Resolved on each event rather than cached, so a host assigned later, or a window
        /// attached after construction, is still found.
        /// </summary>
        private IFlashingPanelHost EffectiveHost => Host ?? Window.GetWindow(this) as IFlashingPanelHost;

        private void Chk_Changed(object sender, RoutedEventArgs e)
        {
            EffectiveHost?.OnFlashingCheckChanged(sender as CheckBox, e);
        }

        private void Cmb_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            EffectiveHost?.OnFlashingComboSelectionChanged(sender as ComboBox, e);
        }

        private void Txt_LostFocus(object sender, RoutedEventArgs e)
        {
            EffectiveHost?.OnFlashingTextLostFocus(sender as TextBox, e);
        }

        private void Txt_KeyDown(object sender, KeyEventArgs e)
        {
            EffectiveHost?.OnFlashingTextKeyDown(sender as TextBox, e);
        }

        private void Txt_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            EffectiveHost?.OnFlashingTextPreviewInput(sender as TextBox, e);
        }

        private void Slider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            EffectiveHost?.OnFlashingSliderValueChanged(sender as Slider, e);
        }

        private void Slider_AdjustCompleted(object sender, MouseButtonEventArgs e)
        {
            // Unlike the other handlers, this one passes the sender without a cast.
            EffectiveHost?.OnFlashingSliderAdjustCompleted(sender, e);
        }

        private void Btn_Click(object sender, RoutedEventArgs e)
        {
            EffectiveHost?.OnFlashingButtonClick(sender as Button, e);
        }

        private void TxtSigned_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            // Setting Handled to true rejects the typed text, so only input the validator accepts
            // reaches the box.
            e.Handled = !GutterRunPanel.IsValidSignedIntegerInput(sender as TextBox, e.Text);
        }

        public void SetContentEnabled(bool enabled)
        {
            // WPF's IsEnabled carries down to child controls, so this enables or disables every
            // control inside the grid at once.
            gridFlashingParams.IsEnabled = enabled;
        }
    }
}
