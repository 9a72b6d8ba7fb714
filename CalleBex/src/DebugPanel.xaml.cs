/*
 * A debug panel that forwards its check box, slider and button events to a host and exposes its
 * display controls through read-only properties so the host can fill them in. The host is the Host
 * property if it is set, otherwise the containing window if that window implements
 * IDebugPanelHost. If there is neither, events are dropped.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace CalleBex
{
    public partial class DebugPanel : UserControl
    {
        public DebugPanel()
        {
            // This must run first, because the named control fields stay null until the XAML tree
            // is built.
            InitializeComponent();

            // Collapsed, unlike Hidden, also frees the layout space, so the remaining controls
            // close the gap.
            Visibility telemetryDebugVisibility = Telemetry.TelemetryService.ShowTelemetryDebugCheckBoxes
                ? Visibility.Visible
                : Visibility.Collapsed;
            chkEnableTelemetry.Visibility = telemetryDebugVisibility;
            chkEnableLocalTelemetryLogging.Visibility = telemetryDebugVisibility;
        }

        // The host the panel forwards its events to. Falls back to the containing window
        // when that window implements IDebugPanelHost.
        public IDebugPanelHost Host { get; set; }

        /// <summary>
        /// This is resolved on every event rather than cached, so a Host assigned after
        /// construction takes effect. Window.GetWindow yields null while the panel is not in a
        /// window.
        /// </summary>
        private IDebugPanelHost EffectiveHost
            => Host ?? Window.GetWindow(this) as IDebugPanelHost;

        /// <summary>
        /// If a handler is wired to a control of another type, the as-cast passes null to the host.
        /// </summary>
        private void Chk_Changed(object sender, RoutedEventArgs e)
            => EffectiveHost?.OnDebugCheckChanged(sender as CheckBox, e);

        private void Slider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
            => EffectiveHost?.OnDebugSliderValueChanged(sender as Slider, e);

        /// <summary>
        /// The sender is passed uncast, unlike in the other handlers.
        /// </summary>
        private void Slider_AdjustCompleted(object sender, MouseButtonEventArgs e)
            => EffectiveHost?.OnDebugSliderAdjustCompleted(sender, e);

        private void Btn_Click(object sender, RoutedEventArgs e)
            => EffectiveHost?.OnDebugButtonClick(sender as Button, e);

        // Named accessors for controls the host needs.
        public TextBlock TxtDeveloperPanelVersion => txtDeveloperPanelVersion;
        /// <summary>
        /// Each property returns the control itself, so the host's changes appear directly in the
        /// panel.
        /// </summary>
        public TextBlock TxtCmpOrder => txtCmpOrder;
        public TextBlock TxtCmpType => txtCmpType;
        public TextBlock TxtCmpProps => txtCmpProps;
        public TextBlock TxtEdgeLength => txtEdgeLength;
        public TextBlock TxtEdgeDrainCount => txtEdgeDrainCount;
        public TextBlock TxtDpParentEdge => txtDpParentEdge;
        public TextBlock TxtDpParam => txtDpParam;
        public TextBlock TxtDpDownpipe => txtDpDownpipe;
        public TextBlock TxtDpDownpipeDims => txtDpDownpipeDims;
        public TextBlock TxtDpCatchmentLength => txtDpCatchmentLength;
        public CheckBox ChkUseAlternativeSlopeProfile => chkUseAlternativeSlopeProfile;
        public CheckBox ChkEnableDebugSnapshots => chkEnableDebugSnapshots;
        public CheckBox ChkEnableTraceLog => chkEnableTraceLog;
        public CheckBox ChkShowDownpipeProjectionDebug => chkShowDownpipeProjectionDebug;
        public CheckBox ChkShowDownpipeAutoWallProjectionDebug => chkShowDownpipeAutoWallProjectionDebug;
        public CheckBox ChkShowOffsetNormals => chkShowOffsetNormals;
        public CheckBox ChkShowFlashingChain => chkShowFlashingChain;
        public TextBlock TxtRunId => txtRunId;
        public Button BtnCopyRunId => btnCopyRunId;
        public TextBlock TxtCmpId => txtCmpId;
        public TextBlock TxtCmpSourceKey => txtCmpSourceKey;
        public TextBlock TxtRevitId => txtRevitId;
        public TextBlock TxtEdgeId => txtEdgeId;
        public TextBlock TxtEdgeStart => txtEdgeStart;
        public TextBlock TxtEdgeEnd => txtEdgeEnd;
        public TextBlock TxtStableRep => txtStableRep;
        public TextBlock TxtDpId => txtDpId;
        public TextBlock TxtDpXyz => txtDpXyz;
    }
}
