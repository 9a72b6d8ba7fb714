/*
 * Options panel that passes its checkbox and toggle events to a host and gives that host its named
 * controls. Each handler looks up the host again through EffectiveHost, so an event that finds no
 * host is dropped.
 */
using System.Windows;
using System.Windows.Controls;

namespace CalleBex
{
    public partial class OptionsPanel : UserControl
    {
        public OptionsPanel()
        {
            this.InitializeComponent();
        }

        /// <summary>Optional explicit host; falls back to owning window when it implements <see cref="IOptionsPanelHost"/>.</summary>
        public IOptionsPanelHost Host { get; set; }

        /// <summary>
        /// This is resolved on every event rather than cached. A Host assigned after construction,
        /// or a window that implements IOptionsPanelHost once the panel is attached, is picked up
        /// by the next event. Host always takes precedence over the window.
        /// </summary>
        private IOptionsPanelHost EffectiveHost => this.Host ?? Window.GetWindow(this) as IOptionsPanelHost;

        private void Chk_Changed(object sender, RoutedEventArgs e)
        {
            EffectiveHost?.OnOptionCheckChanged(sender as CheckBox, e);
        }

        private void Toggle_Changed(object sender, RoutedEventArgs e)
        {
            EffectiveHost?.OnOptionToggleChanged(sender as System.Windows.Controls.Primitives.ToggleButton, e);
        }

        /// <summary>Enables or disables the options checkboxes/visualization toggle.</summary>
        public void SetContentEnabled(bool enabled)
        {
            // In WPF, IsEnabled on the root container flows down to its children, so this one
            // assignment turns every option control beneath it on or off.
            this.rootOptions.IsEnabled = enabled;
        }

        public CheckBox ChkSyncSelection => this.chkSyncSelection;
        public CheckBox ChkSyncRoofGeometry => this.chkSyncRoofGeometry;
        public CheckBox ChkAutoRepairRun => this.chkAutoRepairRun;
        public CheckBox ChkAutoAlignDownpipes => this.chkAutoAlignDownpipes;
        public CheckBox ChkAutoZoomToRun => this.chkAutoZoomToRun;
        public CheckBox ChkShowGeometry => this.chkShowGeometry;
        public CheckBox ChkShowHighPoints => this.chkShowHighPoints;
        public CheckBox ChkShowOffsetCurve => this.chkShowOffsetCurve;
        public CheckBox ChkShowLabels => this.chkShowLabels;
        public System.Windows.Controls.Primitives.ToggleButton TglVisualizationPanel => this.tglVisualizationPanel;
        public UIElement IconVisualizationAcceleratedWarning => this.iconVisualizationAcceleratedWarning;
        public UIElement IconVisualizationRealisticWarning => this.iconVisualizationRealisticWarning;
    }
}
