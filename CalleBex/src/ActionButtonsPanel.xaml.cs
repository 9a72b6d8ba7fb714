using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;

namespace CalleBex
{
    /// <summary>
    /// Panel containing the creation/action buttons. The panel itself hosts only
    /// the button UI — each window supplies its own click handler via the Host
    /// property and wires feature availability with SetContentEnabled.
    /// </summary>
    public partial class ActionButtonsPanel : UserControl
    {
        /// <summary>
        /// Per-tooltip DispatcherTimers that poll whether the mouse is still over the
        /// placement target. Stored so ToolTip_Opened can stop the previous timer
        /// before installing a new one (preventing timer leaks when a tooltip is
        /// re-opened before its previous lifetime ends) and ToolTip_Closed can stop
        /// the timer if the tooltip is closed via another path (e.g. MouseLeave).
        /// </summary>
        private readonly Dictionary<ToolTip, DispatcherTimer> _tooltipCloseTimers =
            new Dictionary<ToolTip, DispatcherTimer>();

        public ActionButtonsPanel()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Host window that handles button clicks. If null, falls back to
        /// Window.GetWindow(this) at event-dispatch time.
        /// </summary>
        public IActionButtonsPanelHost Host { get; set; }

        /// <summary>
        /// Looked up on each event, so a Host set later or a window attached later still takes
        /// effect. With neither, the click is ignored.
        /// </summary>
        private IActionButtonsPanelHost EffectiveHost =>
            Host ?? (Window.GetWindow(this) as IActionButtonsPanelHost);

        private void Btn_Click(object sender, RoutedEventArgs e)
        {
            // The clicked button is passed on so the host can match it against the Btn…
            // properties.
            EffectiveHost?.OnActionButtonClick(sender as Button, e);
        }

        private void Btn_MouseLeave(object sender, MouseEventArgs e)
        {
            // WPF tooltips on these buttons sometimes stick on open after
            // mode changes or external state updates. Force-close on hover-leave.
            if (sender is Button btn && btn.ToolTip is ToolTip tip)
                tip.IsOpen = false;
        }

        private void ToolTip_Opened(object sender, RoutedEventArgs e)
        {
            // WPF tooltips on these buttons sometimes stick open permanently after
            // mode changes or external state updates. Poll mouse position briefly
            // and force-close if the cursor is no longer over the button.
            var tip = sender as ToolTip;
            if (tip == null) return;

            // Stop any previously-installed timer for this tooltip — otherwise
            // repeated re-opens would stack up dispatcher timers with nothing
            // ever holding a reference to stop them.
            ToolTip_Closed(sender, e);

            // At 25 ms this is about 40 checks a second, and it runs until ToolTip_Closed stops
            // it.
            var timer = new DispatcherTimer { Interval = System.TimeSpan.FromMilliseconds(25) };
            timer.Tick += (_, __) =>
            {
                var pt = tip.PlacementTarget;
                // Setting IsOpen to false raises Closed, whose handler stops and removes this
                // timer.
                if (pt == null || !IsPointerOverPlacementTarget(pt))
                    tip.IsOpen = false;
            };

            // Keyed by ToolTip instance. Each button declares its own ToolTip, so there is at most
            // one timer per button.
            _tooltipCloseTimers[tip] = timer;
            timer.Start();
        }

        private void ToolTip_Closed(object sender, RoutedEventArgs e)
        {
            var tip = sender as ToolTip;
            if (tip == null) return;
            if (_tooltipCloseTimers.TryGetValue(tip, out var timer))
            {
                timer.Stop();
                _tooltipCloseTimers.Remove(tip);
            }
        }

        /// <summary>
        /// The bounds are inclusive. For a 120×24 button, (120, 24) counts as over and (-1, 5) does
        /// not.
        /// </summary>
        private static bool IsPointerOverPlacementTarget(UIElement placementTarget)
        {
            // For WPF elements, rely on the real mouse position.
            // Some Revit-hosted controls do not update IsMouseOver dependably.
            if (placementTarget is FrameworkElement element)
            {
                var p = Mouse.GetPosition(element);
                return p.X >= 0 && p.Y >= 0 && p.X <= element.ActualWidth && p.Y <= element.ActualHeight;
            }

            // Elements that are not FrameworkElements have no ActualWidth, so only IsMouseOver is
            // available.
            return placementTarget.IsMouseOver;
        }

        /// <summary>
        /// Toggles whether the panel's content (buttons) is enabled. Used by the
        /// host window to gate creation features until the required families are
        /// loaded into the project.
        /// </summary>
        public void SetContentEnabled(bool enabled)
        {
            // Child buttons inherit IsEnabled from this panel, so one flag gates them all.
            rootActionButtons.IsEnabled = enabled;
        }

        public Button BtnGenerateRunForRoof => btnGenerateRunForRoof;
        public Button BtnAddMultipleEdges => btnAddMultipleEdges;
        public Button BtnAddDrainPoint => btnAddDrainPoint;
        public Button BtnSelectEdge => btnSelectEdge;
        public Button BtnMoveDrainPoint => btnMoveDrainPoint;
        public Button BtnSnapDrainPoint => btnSnapDrainPoint;
        public Button BtnAttachDownpipe => btnAttachDownpipe;
        public Button BtnAlignToVerticalSurface => btnAlignToVerticalSurface;
        public Button BtnAlignEndHorizontally => btnAlignEndHorizontally;
        public Button BtnSelectAllDownpipesForRun => btnSelectAllDownpipesForRun;
        public Button BtnAlignToFirstWallByAngle => btnAlignToFirstWallByAngle;
        public Button BtnAlignEndHorizontallyByAngle => btnAlignEndHorizontallyByAngle;
        public Button BtnDeleteRunPalette => btnDeleteRunPalette;
        public Button BtnDeleteEdgePalette => btnDeleteEdgePalette;
        public Button BtnDeleteDrainPointPalette => btnDeleteDrainPointPalette;
        public Button BtnBuildRepairRun => btnBuildRepairRun;
    }
}
