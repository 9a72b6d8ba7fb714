/*
 * Keeps the Edit Mode window's layout and option flags in the shared GarvetiaConfig.Params, fills
 * the drain-point info panel, and runs the window's close sequence. Layout changes go through
 * QueuePersistEditModeLayout, a 450 ms debounce that then asks the external event handler to run
 * SaveSettings. Closing is two-phase: OnClosing cancels any close unless _closedByExitFlow is set.
 * TriggerClose writes the layout, raises SaveSettings, and calls EditModeManager.Exit once that
 * action completes. CloseFromExit sets the flag before calling Close, so that second close goes
 * through.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using DrateNex;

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
        /// Writes the current layout and option flags into the shared parameter set as
        /// invariant-culture strings, without saving them; a save happens only when a SaveSettings
        /// action runs later.
        /// </summary>
        private void PersistEditModeLayoutToParams()
        {
            // With no loaded parameter set, nothing is recorded and the layout is simply not kept.
            if (GarvetiaConfig.Params == null)
                return;

            // Each missing Param is created with a Name equal to its property name before any
            // assignment below; without these guards the Value writes would throw
            // NullReferenceException.
            if (GarvetiaConfig.Params.EditModeWindowWidth == null)
                GarvetiaConfig.Params.EditModeWindowWidth = new Param { Name = "EditModeWindowWidth" };
            if (GarvetiaConfig.Params.EditModeWindowHeight == null)
                GarvetiaConfig.Params.EditModeWindowHeight = new Param { Name = "EditModeWindowHeight" };
            if (GarvetiaConfig.Params.EditModeWorkPanelExpanded == null)
                GarvetiaConfig.Params.EditModeWorkPanelExpanded = new Param { Name = "EditModeWorkPanelExpanded" };
            if (GarvetiaConfig.Params.EditModeDebugPanelExpanded == null)
                GarvetiaConfig.Params.EditModeDebugPanelExpanded = new Param { Name = "EditModeDebugPanelExpanded" };
            if (GarvetiaConfig.Params.EditModeVisualizationPanelExpanded == null)
                GarvetiaConfig.Params.EditModeVisualizationPanelExpanded = new Param { Name = "EditModeVisualizationPanelExpanded" };
            if (GarvetiaConfig.Params.EditModeMainColumnWidth == null)
                GarvetiaConfig.Params.EditModeMainColumnWidth = new Param { Name = "EditModeMainColumnWidth" };
            if (GarvetiaConfig.Params.EditModeWorkPanelHeight == null)
                GarvetiaConfig.Params.EditModeWorkPanelHeight = new Param { Name = "EditModeWorkPanelHeight" };
            if (GarvetiaConfig.Params.EditModeDebugPanelWidth == null)
                GarvetiaConfig.Params.EditModeDebugPanelWidth = new Param { Name = "EditModeDebugPanelWidth" };
            if (GarvetiaConfig.Params.EditModeVisualizationPanelWidth == null)
                GarvetiaConfig.Params.EditModeVisualizationPanelWidth = new Param { Name = "EditModeVisualizationPanelWidth" };
            if (GarvetiaConfig.Params.EditModeRunInfoHeight == null)
                GarvetiaConfig.Params.EditModeRunInfoHeight = new Param { Name = "EditModeRunInfoHeight" };
            if (GarvetiaConfig.Params.EditModeAdvancedColumnWidth == null)
                GarvetiaConfig.Params.EditModeAdvancedColumnWidth = new Param { Name = "EditModeAdvancedColumnWidth" };
            if (GarvetiaConfig.Params.EnableEditModeDebugSnapshot == null)
                GarvetiaConfig.Params.EnableEditModeDebugSnapshot = new Param { Name = "EnableEditModeDebugSnapshot" };
            if (GarvetiaConfig.Params.EnableTraceLog == null)
                GarvetiaConfig.Params.EnableTraceLog = new Param { Name = "EnableTraceLog" };
            if (GarvetiaConfig.Params.EnableTelemetry == null)
                GarvetiaConfig.Params.EnableTelemetry = new Param { Name = "EnableTelemetry" };
            if (GarvetiaConfig.Params.EnableLocalTelemetryLogging == null)
                GarvetiaConfig.Params.EnableLocalTelemetryLogging = new Param { Name = "EnableLocalTelemetryLogging" };
            if (GarvetiaConfig.Params.RegeneratePerElement == null)
                GarvetiaConfig.Params.RegeneratePerElement = new Param { Name = "RegeneratePerElement" };
            if (GarvetiaConfig.Params.UseAlternativeSlopeProfile == null)
                GarvetiaConfig.Params.UseAlternativeSlopeProfile = new Param { Name = "UseAlternativeSlopeProfile" };
            if (GarvetiaConfig.Params.ShowDownpipeProjectionDebug == null)
                GarvetiaConfig.Params.ShowDownpipeProjectionDebug = new Param { Name = "ShowDownpipeProjectionDebug" };
            if (GarvetiaConfig.Params.ShowDownpipeAutoWallProjectionDebug == null)
                GarvetiaConfig.Params.ShowDownpipeAutoWallProjectionDebug = new Param { Name = "ShowDownpipeAutoWallProjectionDebug" };

            // "F0" with the invariant culture rounds to whole units and keeps the text independent
            // of the user's locale, e.g. a width of 812.6 is stored as "813".
            GarvetiaConfig.Params.EditModeWindowWidth.Value = Width.ToString("F0", CultureInfo.InvariantCulture);
            GarvetiaConfig.Params.EditModeWindowHeight.Value = Height.ToString("F0", CultureInfo.InvariantCulture);
            // A null toggle or a null/indeterminate IsChecked counts as false, and
            // ToLowerInvariant stores "true"/"false" instead of "True"/"False".
            GarvetiaConfig.Params.EditModeWorkPanelExpanded.Value =
                (tglWorkPanel?.IsChecked == true).ToString().ToLowerInvariant();
            GarvetiaConfig.Params.EditModeDebugPanelExpanded.Value =
                (tglDebugPanel?.IsChecked == true).ToString().ToLowerInvariant();
            GarvetiaConfig.Params.EditModeVisualizationPanelExpanded.Value =
                (tglVisualizationPanel?.IsChecked == true).ToString().ToLowerInvariant();
            // The stored width falls back only when colMainPanel is null; a live ActualWidth of 0
            // is stored as "0".
            GarvetiaConfig.Params.EditModeMainColumnWidth.Value =
                (colMainPanel?.ActualWidth ?? _lastMainColumnWidth).ToString("F0", CultureInfo.InvariantCulture);
            // An expanded panel stores its live height, while a collapsed one stores the
            // remembered _lastWorkPanelHeight, so collapsing does not overwrite the saved size.
            // GetValueOrDefault covers a null row, e.g. expanded at 260.3 gives "260", and
            // collapsed gives the last height.
            GarvetiaConfig.Params.EditModeWorkPanelHeight.Value =
                (tglWorkPanel?.IsChecked == true ? rowWorkPanelBody?.ActualHeight : _lastWorkPanelHeight)
                .GetValueOrDefault(_lastWorkPanelHeight)
                .ToString("F0", CultureInfo.InvariantCulture);
            // Same rule as the work panel: the live column width only while the debug toggle is
            // checked, otherwise the remembered width.
            GarvetiaConfig.Params.EditModeDebugPanelWidth.Value =
                (tglDebugPanel?.IsChecked == true ? colDebugPanel?.ActualWidth : _lastDebugPanelWidth)
                .GetValueOrDefault(_lastDebugPanelWidth)
                .ToString("F0", CultureInfo.InvariantCulture);
            // Same rule for the visualization body, using its Border width rather than a column
            // definition.
            GarvetiaConfig.Params.EditModeVisualizationPanelWidth.Value =
                (tglVisualizationPanel?.IsChecked == true ? pnlVisualizationBody?.ActualWidth : _lastVisualizationPanelWidth)
                .GetValueOrDefault(_lastVisualizationPanelWidth)
                .ToString("F0", CultureInfo.InvariantCulture);
            // A null row makes the lifted comparison false, so both a missing row and a zero
            // height fall back to _lastRunInfoHeight.
            GarvetiaConfig.Params.EditModeRunInfoHeight.Value =
                (rowRunInfo?.ActualHeight > 0 ? rowRunInfo.ActualHeight : _lastRunInfoHeight)
                .ToString("F0", CultureInfo.InvariantCulture);
            // Same positive-or-fallback rule as the run info row, applied to the advanced column.
            GarvetiaConfig.Params.EditModeAdvancedColumnWidth.Value =
                (colAdvancedLeft?.ActualWidth > 0 ? colAdvancedLeft.ActualWidth : _lastAdvancedColumnWidth)
                .ToString("F0", CultureInfo.InvariantCulture);
            // The option flags come from the window's fields, not from controls, and use the same
            // lowercase boolean text as the panel states.
            GarvetiaConfig.Params.EnableEditModeDebugSnapshot.Value = _enableDebugSnapshots.ToString().ToLowerInvariant();
            GarvetiaConfig.Params.EnableTraceLog.Value = _enableTraceLog.ToString().ToLowerInvariant();
            GarvetiaConfig.Params.EnableTelemetry.Value = _enableTelemetry.ToString().ToLowerInvariant();
            GarvetiaConfig.Params.EnableLocalTelemetryLogging.Value = _enableLocalTelemetryLogging.ToString().ToLowerInvariant();
            GarvetiaConfig.Params.RegeneratePerElement.Value = _regeneratePerElement.ToString().ToLowerInvariant();
            GarvetiaConfig.Params.UseAlternativeSlopeProfile.Value = _useAlternativeSlopeProfile.ToString().ToLowerInvariant();
            GarvetiaConfig.Params.ShowDownpipeProjectionDebug.Value = _showDownpipeProjectionDebug.ToString().ToLowerInvariant();
            GarvetiaConfig.Params.ShowDownpipeAutoWallProjectionDebug.Value = _showDownpipeAutoWallProjectionDebug.ToString().ToLowerInvariant();
        }

        /// <summary>
        /// Debounces layout saves: before _layoutLoaded is set, calls are ignored, so sizing during
        /// startup is not saved. Each later call restarts a 450 ms countdown, so a burst of resize
        /// events ends in one save about 450 ms after the last one.
        /// </summary>
        private void QueuePersistEditModeLayout()
        {
            if (!_layoutLoaded)
                return;

            if (_layoutPersistTimer == null)
            {
                // The timer is created once and reused, so only one Tick handler is ever attached.
                _layoutPersistTimer = new System.Windows.Threading.DispatcherTimer
                {
                    Interval = TimeSpan.FromMilliseconds(450)
                };
                _layoutPersistTimer.Tick += (s, e) =>
                {
                    // Stopping first makes the timer fire once per burst instead of every 450 ms.
                    _layoutPersistTimer.Stop();
                    // The save itself runs in the external event handler when Revit executes it,
                    // not here on the UI tick.
                    _handler.RequestedAction = EditModeAction.SaveSettings;
                    _externalEvent.Raise();
                };
            }

            // Stop followed by Start resets the interval, which is what pushes the save back on
            // each new call.
            _layoutPersistTimer.Stop();
            _layoutPersistTimer.Start();
        }

        /// <summary>
        /// Shows the selected drain point's details. The point is looked up in order: the list's
        /// selected item if its Id matches, then _currentPoints, then GutterDataStore. If nothing
        /// is selected or found, every field shows "—".
        /// </summary>
        private void RefreshInfoPanel()
        {
            if (string.IsNullOrEmpty(EditModeManager.SelectedDrainPointId))
            {
                txtDpId.Text           = "—";
                txtDpParentEdge.Text   = "—";
                txtDpParam.Text        = "—";
                txtDpXyz.Text          = "—";
                txtDpDownpipe.Text     = "—";
                txtDpDownpipeDims.Text = "—";
                txtDpCatchmentLength.Text = "—";
                return;
            }

            // The list selection can differ from EditModeManager's selection, so it is used only
            // when its Id matches.
            DrainPoint dp = (lstDrainPoints.SelectedItem as DrainPointListItem)?.DrainPoint;
            if (dp == null || dp.Id != EditModeManager.SelectedDrainPointId)
                dp = (_currentPoints ?? new List<DrainPoint>())
                    .Find(p => p.Id == EditModeManager.SelectedDrainPointId);

            if (dp == null)
                dp = GutterDataStore.GetDrainPoints()
                    .Find(p => p.Id == EditModeManager.SelectedDrainPointId);

            if (dp == null)
            {
                txtDpId.Text           = "—";
                txtDpParentEdge.Text   = "—";
                txtDpParam.Text        = "—";
                txtDpXyz.Text          = "—";
                txtDpDownpipe.Text     = "—";
                txtDpDownpipeDims.Text = "—";
                txtDpCatchmentLength.Text = "—";
                return;
            }

            // EdgeParameter shows four decimals and coordinates show three, both in invariant
            // culture, e.g. 0.5 becomes "0.5000".
            txtDpId.Text         = dp.Id;
            txtDpParentEdge.Text = dp.ParentEdgeId ?? "—";
            txtDpParam.Text      = dp.EdgeParameter.ToString("F4",
                                       CultureInfo.InvariantCulture);
            txtDpXyz.Text        = string.Format(
                CultureInfo.InvariantCulture,
                "X: {0:F3}  Y: {1:F3}  Z: {2:F3}",
                dp.X, dp.Y, dp.Z);
            // Left, right and total catchment lengths are each passed through FormatLengthMeters
            // and shown on one line.
            txtDpCatchmentLength.Text = string.Format(
                CultureInfo.InvariantCulture,
                "← {0}   → {1}   Σ {2}",
                FormatLengthMeters(dp.CatchmentLengthLeftFeet),
                FormatLengthMeters(dp.CatchmentLengthRightFeet),
                FormatLengthMeters(dp.CatchmentLengthTotalFeet));
            // Takes the first downpipe whose ParentDrainPointId matches, skipping null entries in
            // the store.
            Downpipe dpipe = GutterDataStore.GetDownpipes()
                .Find(d => d != null && d.ParentDrainPointId == dp.Id);
            if (dpipe == null)
            {
                txtDpDownpipe.Text     = "— not configured";
                txtDpDownpipeDims.Text = "—";
            }
            else
            {
                // Only a positive RevitFamilyInstanceId counts as placed; 0 or a negative id shows
                // "(not yet placed)".
                string placedMark = dpipe.RevitFamilyInstanceId > 0 ? " (placed)" : " (not yet placed)";
                txtDpDownpipe.Text = dpipe.Id + placedMark;
                txtDpDownpipeDims.Text = string.Format(
                    CultureInfo.InvariantCulture,
                    "reach: {0}   length: {1}",
                    FormatLength(dpipe.HorizontalReachFeet),
                    FormatLength(dpipe.VerticalLengthFeet));
            }
        }

        /// <summary>
        /// Called once the exit flow has finished its cleanup actions.
        /// Marks the close as coming from the exit flow so that
        /// OnClosing does not request the exit again.
        /// </summary>
        public void CloseFromExit()
        {
            // Clears the pulse and run-label overlay state and requests a view refresh before the
            // window goes away.
            StopPulse();
            DcRenderCoreServices.ShowRunLabels = false;
            DcRenderCoreServices.SetRunLabelAnchors(null);
            EditModeManager.RequestActiveViewRefresh();
            // The flag must be set before Close(); otherwise OnClosing would cancel the close and
            // start TriggerClose again.
            _closedByExitFlow = true;
            Close();
        }

        protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
        {
            // Intercept X button (and any other close path) — just request
            // the exit via ExternalEvent instead of closing directly.
            if (!_closedByExitFlow)
            {
                e.Cancel = true;
                TriggerClose();
            }
            // base.OnClosing still runs after a cancel, so Closing subscribers see e.Cancel
            // already set.
            base.OnClosing(e);
        }

        protected override void OnClosed(EventArgs e)
        {
            // Removes the window message hook and closes the infographic window; nulling the
            // fields makes a repeated call do nothing.
            if (_windowHwndSource != null)
            {
                _windowHwndSource.RemoveHook(OnWindowMessageHook);
                _windowHwndSource = null;
            }
            if (_infographicWindow != null)
            {
                _infographicWindow.Close();
                _infographicWindow = null;
            }
            // Do NOT clear static state / runtime here.
            base.OnClosed(e);
        }

        /// <summary>
        /// The close button takes the same save-then-exit path as the title-bar X.
        /// </summary>
        private void BtnClose_Click(object sender, RoutedEventArgs e)
        {
            TriggerClose();
        }

        /// <summary>
        /// Saves layout settings, then requests the Edit Mode exit
        /// once the save action has completed.
        /// </summary>
        private void TriggerClose()
        {
            // Cancels any pending debounced save, because the save is requested right here;
            // otherwise the timer could raise SaveSettings again after the exit.
            _layoutPersistTimer?.Stop();
            // The current layout is written into Params first, so the SaveSettings action sees the
            // final values.
            PersistEditModeLayoutToParams();
            _handler.RequestedAction = EditModeAction.SaveSettings;
            // The callback is set before Raise, so it is in place when the handler finishes.
            // Dispatcher.Invoke runs Exit on this window's thread.
            _handler.OnActionCompleted = () =>
            {
                Dispatcher.Invoke(() => EditModeManager.Exit(_uiApp));
            };
            _externalEvent.Raise();
        }

        #region Badge diagnostics and parameter-signature helpers

        /// <summary>
        /// Five names, in order, for the parts of a badge signature.
        /// </summary>
        private static readonly string[] _badgeSignatureSegmentNames =
            { "revision", "runsJson", "dpSig", "linksSig", "flags" };

        #endregion

        #region Need calculation + schedule helpers

        /// <summary>
        /// These piece type id sets compare without regard to case, so "d.3.s.v1" matches. The
        /// length parameter names below must match exactly.
        /// </summary>
        private static readonly HashSet<string> DownpipePieceTypeIdsN70 =
            new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "D.3.S.V1", "D.3.S.S1" };
        private static readonly HashSet<string> DownpipePieceTypeIdsN85 =
            new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "D.3.S.V2", "D.3.S.S2" };
        private static readonly HashSet<string> DownpipeLengthParamNames =
            new HashSet<string>(StringComparer.Ordinal)
            {
                "Gooseneck_Length", "Height", "Height_Top segment",
                "Gooseneck_Custom_Height", "Connector_1_Height", "Connector_2_Height"
            };

        /// <summary>
        /// Absolute pack URIs to two infographic images stored as resources in the Garvetia
        /// assembly.
        /// </summary>
        private static readonly Uri InfographicEnUri =
            new Uri("pack://application:,,,/Garvetia;component/Resources/Infographics/infographics_tooltip1.png",
                    UriKind.Absolute);
        private static readonly Uri InfographicNoUri =
            new Uri("pack://application:,,,/Garvetia;component/Resources/Infographics/infographics_tooltip1_no.png",
                    UriKind.Absolute);

        /// <summary>
        /// A list item can snap only if it is non-null, allows snapping, has a positive
        /// RevitElementId, and is either a downpipe or wraps a DrainConnector. For example, a
        /// downpipe with RevitElementId 0 is rejected.
        /// </summary>
        private static bool IsSnapEligibleComponentListItem(ComponentListItem i)
        {
            return i != null
                && i.CanSnapToRevit
                && i.RevitElementId > 0
                && (i.IsDownpipe || i.Component is DrainConnector);
        }

        #endregion
    }
}
