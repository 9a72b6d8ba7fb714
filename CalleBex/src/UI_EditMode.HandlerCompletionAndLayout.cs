/*
 * Reacts when the Revit external-event handler finishes an edit-mode action, keeps the window's
 * lists in step with EditModeManager selection state, and sizes the window around its collapsible
 * panels. A finished action may report build telemetry, refresh lists or only the selection UI,
 * and can queue the next edge pick while rapid Add Edges is active. Selection sync either reuses
 * the current component list or rebuilds the run, edge, drain point and component lists in that
 * order. Layout code shares remembered sizes (_lastWorkPanelHeight, _collapsedMinWindowHeight,
 * splitter and column widths) and the _suppressPanelAutoResize and _layoutLoaded guards, which
 * keep resize handlers from acting while panels are toggled programmatically or before the saved
 * layout is loaded.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using Autodesk.Revit.UI.Events;
using Microsoft.Win32;
using DrateNex;
using CalleBex.Localization;

namespace CalleBex
{
    /// <summary>
    /// UI window for Edit Mode — granular per-edge workflow.
    /// </summary>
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
        /// Chooses the infographic by UI culture: a culture named "nb-NO" (compared
        /// case-insensitively) loads InfographicNoUri, while any other culture, or none, loads
        /// InfographicEnUri. Any exception from creating the bitmap is swallowed, so the tooltip
        /// keeps its previous image.
        /// </summary>
        private void UpdateInfographicHintTooltipImage()
        {
            try
            {
                var culture = LocalizationManager.Instance?.CurrentCulture?.Name;
                bool isNorwegian = string.Equals(culture, "nb-NO", StringComparison.OrdinalIgnoreCase);

                if (imgInfographicHintTooltip != null)
                {
                    imgInfographicHintTooltip.Source = new BitmapImage(
                        isNorwegian ? InfographicNoUri : InfographicEnUri);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// The steps run in this order: telemetry for actions that changed at least one downpipe,
        /// then the cancel flag is reset, then settings, diagnostic and selection-only actions exit
        /// early, then the edge list is fully refreshed, and finally the rapid Add Edges loop may
        /// continue.
        /// </summary>
        private void OnHandlerActionCompleted()
        {
            var completedAction = _handler?.LastCompletedAction ?? EditModeAction.None;
            if (completedAction == EditModeAction.AlignDownpipeToPickedVerticalSurface
                || completedAction == EditModeAction.AlignToFirstWallByAngle
                || completedAction == EditModeAction.AlignEndHorizontallyByAngle
                || completedAction == EditModeAction.AlignEndHorizontally)
            {
                // A count of zero, meaning no downpipe was changed by the align, sends no
                // telemetry.
                if (_handler.LastAlignModifiedDownpipeCount > 0)
                {
                    ReportBuildTelemetry(
                        _handler.LastAlignModifiedDownpipeCount,
                        0,
                        null,
                        _handler.LastCompletedActionDurationMs,
                        completedAction);
                }
            }
            // SetDownpipeParam uses its own modified count, and the same zero rule applies.
            if (completedAction == EditModeAction.SetDownpipeParam
                && (_handler.LastSetDownpipeParamModifiedCount > 0))
            {
                ReportBuildTelemetry(
                    _handler.LastSetDownpipeParamModifiedCount,
                    0,
                    null,
                    _handler.LastCompletedActionDurationMs,
                    completedAction);
            }
            // Allow cancel to post again for the next new pick.
            _pickCancelPosted = false;

            if (completedAction == EditModeAction.SaveSettings)
            {
                // Settings already applied in handler; avoid heavy list/UI refresh and any further coupling.
                return;
            }

            // Diagnostic only: do not run computations here.
            if (completedAction == EditModeAction.ComputeDownpipeAutoProjectionToFloor
                || completedAction == EditModeAction.ComputeDownpipeAutoWallProjection)
            {
                return;
            }

            // Selection-only: do not rebuild lists; only refresh info panel and re-select.
            if (completedAction == EditModeAction.SelectComponentInstance ||
                completedAction == EditModeAction.ZoomToComponentInstance)
            {
                // This may run off the UI thread. Invoke blocks until the lightweight refresh is
                // done, so the handler does not continue ahead of the UI.
                if (!base.Dispatcher.CheckAccess())
                    base.Dispatcher.Invoke(() => RefreshSelectionUiLightweight());
                else
                    RefreshSelectionUiLightweight();
                return;
            }

            // The timing covers only RefreshEdgeList, and both log lines share one tag so START
            // and END can be paired.
            var finalRefreshSw = System.Diagnostics.Stopwatch.StartNew();
            TraceLog.LogMessage("UI_EditMode.OnHandlerActionCompleted.Perf", $"START action={completedAction}");
            RefreshEdgeList();
            finalRefreshSw.Stop();
            TraceLog.LogMessage("UI_EditMode.OnHandlerActionCompleted.Perf", $"END action={completedAction}; RefreshEdgeListMs={finalRefreshSw.ElapsedMilliseconds}");

            // All actions below this point have already refreshed the edge list; only the Add
            // Edges loop needs anything more.
            if (!_multiAddEdgesActive)
                return;

            // Rapid Add Edges loop: next pick only after a pick completed (not after Add Edges).
            if (completedAction != EditModeAction.PickEdge)
                return;
            // A cancelled pick ends the loop by clearing the flag, so no further pick is raised.
            if (_handler.LastPickEdgeCancelled)
            {
                // Never post another pick after user cancel — avoids duplicate flooding and locks.
                _multiAddEdgesActive = false;
                return;
            }

            // The next pick is queued, not raised inline, so this completion callback returns
            // first. The flag is checked again inside because it can be cleared before the queued
            // call runs.
            base.Dispatcher.BeginInvoke(new Action(() =>
            {
                if (!_multiAddEdgesActive)
                    return;
                // The handler reads RequestedAction when the external event runs, so it must be
                // set before Raise.
                _handler.RequestedAction = EditModeAction.PickEdge;
                _externalEvent.Raise();
            }));
        }

        /// <summary>Refreshes info + buttons + renderer data without touching component/edge list items. Keeps list controls out of the paint path.</summary>
        private void RefreshSelectionUiLightweight()
        {
            RefreshComponentInfoPanel();
            UpdateButtonStates();
            // Renderer data is rebuilt before RefreshActiveView, so the repaint draws the new
            // selection.
            EditModeManager.RefreshRendererData(requestRedraw: true);
            _uiApp?.ActiveUIDocument?.RefreshActiveView();
        }

        /// <summary>Returns the ComponentId of the currently selected component, or null.</summary>
        public string GetSelectedComponentId()
        {
            var item = lstComponents?.SelectedItem as ComponentListItem;
            // Downpipe items carry their ID on Downpipe and other items on Component. The result
            // is null when nothing is selected or the selection is not a ComponentListItem.
            return item != null ? (item.IsDownpipe ? item.Downpipe?.ComponentId : item.Component?.ComponentId) : null;
        }

        /// <summary>Update list selections to match EditModeManager state (after external Revit selection). Call from any thread.</summary>
        public void ApplyExternalSelection()
        {
            // Invoke is synchronous, so callers on other threads see the lists updated once this
            // returns.
            if (!base.Dispatcher.CheckAccess())
            {
                base.Dispatcher.Invoke(() => ApplyExternalSelection());
                return;
            }
            // Fast path: only component selection changed and component-list belongs to the same run.
            string fastCid = EditModeManager.SelectedComponentId;
            // The fast path needs a pending component ID, a selected run, a component list built
            // for that same run (_componentListRunId), and a List-typed source. Otherwise
            // everything is rebuilt below.
            if (!string.IsNullOrEmpty(fastCid) &&
                !string.IsNullOrEmpty(EditModeManager.SelectedRunId) &&
                EditModeManager.SelectedRunId == _componentListRunId &&
                lstComponents.ItemsSource is List<ComponentListItem> compItemsFast)
            {
                var fastItem = compItemsFast.Find(ci => (ci.IsDownpipe ? ci.Downpipe?.ComponentId : ci.Component?.ComponentId) == fastCid);
                if (fastItem != null)
                {
                    // Clearing the pending ID consumes the request, so the same external selection
                    // is applied only once.
                    EditModeManager.SelectedComponentId = null;
                    _lastSelectedComponentRevitElementId = fastItem.RevitElementId;
                    // _isRefreshing is true only while run and edge items are assigned, and is
                    // false again before the component item is set.
                    _isRefreshing = true;
                    // Keep selection targets (run/edge/component) but do not rebuild/rebind anything.
                    if (!string.IsNullOrEmpty(EditModeManager.SelectedRunId))
                    {
                        var fastRun = _currentRuns.Find(r => r.Id == EditModeManager.SelectedRunId);
                        if (fastRun != null && !object.ReferenceEquals(lstRuns.SelectedItem, fastRun))
                            lstRuns.SelectedItem = fastRun;
                    }
                    if (!string.IsNullOrEmpty(EditModeManager.SelectedEdgeId) && lstEdges.ItemsSource is IEnumerable<GutterEdge> edgesFast)
                    {
                        var fastEdge = edgesFast.FirstOrDefault(eg => eg.Id == EditModeManager.SelectedEdgeId);
                        if (fastEdge != null && !object.ReferenceEquals(lstEdges.SelectedItem, fastEdge))
                            lstEdges.SelectedItem = fastEdge;
                    }
                    _isRefreshing = false;

                    // Tags the selection change for tracing while lstComponents.SelectedItem is
                    // assigned, then resets the tag to "none".
                    _traceSelectionContext = "ApplyExternalSelection:fastpath-set-selected";
                    if (!object.ReferenceEquals(lstComponents.SelectedItem, fastItem))
                    {
                        lstComponents.SelectedItem = fastItem;
                        lstComponents.ScrollIntoView(fastItem);
                    }
                    _traceSelectionContext = "none";

                    // The panels refresh after all three selections are set, so they read a
                    // consistent run, edge and component.
                    UpdateButtonStates();
                    RefreshRunInfoPanel();
                    RefreshEdgeInfoPanel();
                    RefreshInfoPanel();
                    RefreshComponentInfoPanel();

                    // The highlight line runs from the selected edge's start point to its end
                    // point, and is set only while ShowGeometry is on.
                    var selEdgeFast = lstEdges.SelectedItem as GutterEdge;
                    if (selEdgeFast != null && EditModeManager.ShowGeometry)
                    {
                        var startFast = new XYZ(selEdgeFast.StartX, selEdgeFast.StartY, selEdgeFast.StartZ);
                        var endFast = new XYZ(selEdgeFast.EndX, selEdgeFast.EndY, selEdgeFast.EndZ);
                        DcRenderCoreServices.SetHighlightLine(Line.CreateBound(startFast, endFast));
                    }

                    EditModeManager.RefreshRendererData(requestRedraw: true);
                    _uiApp?.ActiveUIDocument?.RefreshActiveView();
                    TraceLog.LogMessage("UI_EditMode.ApplyExternalSelection", "fastpath selection-only (no rebuild)");
                    return;
                }
            }
            // Slow path. The run is selected first so RefreshEdgeListForRun lists that run's
            // edges, and the edge is selected before RefreshComponentList so the wanted component
            // is among the rebuilt items.
            _isRefreshing = true;
            // Set run and edge selection first so component list is filtered by them and the right item is in the list.
            if (!string.IsNullOrEmpty(EditModeManager.SelectedRunId))
            {
                var runItem = _currentRuns.Find(r => r.Id == EditModeManager.SelectedRunId);
                if (runItem != null && !object.ReferenceEquals(lstRuns.SelectedItem, runItem))
                    lstRuns.SelectedItem = runItem;
            }
            RefreshEdgeListForRun();
            if (!string.IsNullOrEmpty(EditModeManager.SelectedEdgeId) && lstEdges.ItemsSource is IEnumerable<GutterEdge> edgeItems)
            {
                var edgeItem = edgeItems.FirstOrDefault(e => e.Id == EditModeManager.SelectedEdgeId);
                if (edgeItem != null && !object.ReferenceEquals(lstEdges.SelectedItem, edgeItem))
                    lstEdges.SelectedItem = edgeItem;
            }
            RefreshDrainPointList();
            RefreshComponentList();
            // The pending ID is read after the component list is rebuilt, so the lookup searches
            // the fresh items.
            string syncCid = EditModeManager.SelectedComponentId;
            bool componentSelected = false;
            if (!string.IsNullOrEmpty(syncCid))
            {
                // The ID is cleared even when no item matches, so an ID not present in the list is
                // dropped rather than retried.
                EditModeManager.SelectedComponentId = null;
                if (lstComponents.ItemsSource is List<ComponentListItem> compItems)
                {
                    var item = compItems.Find(ci => (ci.IsDownpipe ? ci.Downpipe?.ComponentId : ci.Component?.ComponentId) == syncCid);
                    if (item != null)
                    {
                        _lastSelectedComponentRevitElementId = item.RevitElementId;
                        // _isRefreshing is cleared before the component assignment. If nothing
                        // matched, it is cleared after this block instead, so it never stays true.
                        _isRefreshing = false;
                        _traceSelectionContext = "ApplyExternalSelection:set-lstComponents-selected";
                        lstComponents.SelectedItem = item;
                        lstComponents.ScrollIntoView(item);
                        _traceSelectionContext = "none";
                        componentSelected = true;
                    }
                }
            }
            if (!componentSelected)
                _isRefreshing = false;
            UpdateButtonStates();
            RefreshRunInfoPanel();
            RefreshEdgeInfoPanel();
            RefreshInfoPanel();
            RefreshComponentInfoPanel();

            var selEdge = lstEdges.SelectedItem as GutterEdge;
            if (selEdge != null && EditModeManager.ShowGeometry)
            {
                var start = new XYZ(selEdge.StartX, selEdge.StartY, selEdge.StartZ);
                var end = new XYZ(selEdge.EndX, selEdge.EndY, selEdge.EndZ);
                DcRenderCoreServices.SetHighlightLine(Line.CreateBound(start, end));
            }
            EditModeManager.RefreshRendererData(requestRedraw: true);
            _uiApp?.ActiveUIDocument?.RefreshActiveView();
        }
        /// <summary>
        /// Ignored while CaptureMinimumWindowHeight flips toggles under _suppressPanelAutoResize.
        /// Otherwise it collapses or expands the row, resizes the window, syncs the downpipe panel
        /// at Background priority after layout (expand only), then clamps MinHeight and queues a
        /// layout save.
        /// </summary>
        private void TglWorkPanel_Changed(object sender, RoutedEventArgs e)
        {
            if (_suppressPanelAutoResize)
                return;

            var expanded = tglWorkPanel?.IsChecked == true;
            ApplyWorkPanelCollapseState(expanded);
            AdjustWindowHeightForWorkPanel(expanded);
            if (expanded)
            {
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    TrySyncDownpipePanelFromCurrentRevitSelection();
                }), System.Windows.Threading.DispatcherPriority.Background);
            }
            AdjustWindowToVisiblePanels();
            UpdateWindowMinHeight();
            QueuePersistEditModeLayout();
        }

        private void ApplyWorkPanelCollapseState(bool expanded)
        {
            // The height is saved before the row is set to zero, because afterwards ActualHeight
            // no longer shows the open size. Example: an open height of 180 with a minimum of 200
            // is saved as 200.
            if (!expanded && rowWorkPanelBody != null && rowWorkPanelBody.ActualHeight > 0.0)
                _lastWorkPanelHeight = Math.Max(EditModeWorkPanelMinHeight, rowWorkPanelBody.ActualHeight);

            // When expanded, a star height lets the body take the space the window gives it.
            if (rowWorkPanelBody != null)
                rowWorkPanelBody.Height = expanded
                    ? new GridLength(1.0, GridUnitType.Star)
                    : new GridLength(0.0);
            if (pnlWorkPanelBody != null)
                pnlWorkPanelBody.Visibility = expanded ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// On expand, the height is the collapsed base plus the remembered panel height. Example: a
        /// base of 400 and a remembered 250 (minimum 200) give Height = max(MinHeight, 650). On
        /// collapse, the window is measured with SizeToContent and that height is used.
        /// </summary>
        private void AdjustWindowHeightForWorkPanel(bool expanded)
        {
            if (!_layoutLoaded)
                return;

            if (WindowState != WindowState.Normal)
                return;

            if (expanded)
            {
                var workPanelHeight = Math.Max(EditModeWorkPanelMinHeight, _lastWorkPanelHeight);
                var baseHeight = _collapsedMinWindowHeight > 0.0 ? _collapsedMinWindowHeight : MinHeight;
                Height = Math.Max(MinHeight, baseHeight + workPanelHeight);
            }
            else
            {
                // The visible debug body is hidden during measurement so it does not add to the
                // collapsed content height, and is shown again afterwards.
                var debugPanelVisible = pnlDebugBody != null && pnlDebugBody.Visibility == Visibility.Visible;
                if (debugPanelVisible)
                    pnlDebugBody.Visibility = Visibility.Collapsed;

                var previousSizeToContent = SizeToContent;
                var previousMinHeight = MinHeight;
                // MinHeight is zeroed so the measured ActualHeight is not clamped up to the old
                // minimum.
                MinHeight = 0.0;

                SizeToContent = SizeToContent.Height;
                UpdateLayout();
                var contentHeight = ActualHeight;
                SizeToContent = previousSizeToContent;

                if (debugPanelVisible)
                {
                    pnlDebugBody.Visibility = Visibility.Visible;
                    UpdateLayout();
                }

                // A zero measurement restores the old MinHeight and falls back to the last known
                // collapsed height.
                if (contentHeight > 0.0)
                {
                    _collapsedMinWindowHeight = contentHeight;
                    MinHeight = contentHeight;
                    Height = contentHeight;
                }
                else
                {
                    MinHeight = previousMinHeight;
                    var fallbackHeight = _collapsedMinWindowHeight > 0.0 ? _collapsedMinWindowHeight : MinHeight;
                    Height = fallbackHeight;
                }
            }

            _workPanelExpandedExtraHeight = 0.0;
        }

        /// <summary>
        /// Runs only once the window is loaded. The UpdateLayout is deferred to Background priority
        /// so it runs after pending panel changes.
        /// </summary>
        private void AdjustWindowToVisiblePanels()
        {
            if (!IsLoaded)
                return;

            Dispatcher.BeginInvoke(new Action(() =>
            {
                // UpdateLayout() forces the layout engine to recalculate content height.
                UpdateLayout();
            }), System.Windows.Threading.DispatcherPriority.Background);
        }

        /// <summary>
        /// Records sizes only for panels that are open, and only in a normal window state outside
        /// programmatic resizing; closed panels keep their last values. Each value is floored: the
        /// visualization width uses EditModeDefaultWorkPanelHeight and the debug width uses
        /// EditModeAdvancedLeftColumnMinWidth.
        /// </summary>
        private void UI_EditMode_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            if (!_layoutLoaded)
                return;
            if (_suppressPanelAutoResize)
                return;
            if (WindowState != WindowState.Normal)
                return;

            if (colMainPanel != null)
                _lastMainColumnWidth = Math.Max(EditModeMainColumnMinWidth, colMainPanel.ActualWidth);
            if (rowWorkPanelBody != null && tglWorkPanel?.IsChecked == true)
                _lastWorkPanelHeight = Math.Max(EditModeWorkPanelMinHeight, rowWorkPanelBody.ActualHeight);
            if (pnlVisualizationBody != null && tglVisualizationPanel?.IsChecked == true)
                _lastVisualizationPanelWidth = Math.Max(EditModeDefaultWorkPanelHeight, pnlVisualizationBody.ActualWidth);
            if (colDebugPanel != null && tglDebugPanel?.IsChecked == true)
                _lastDebugPanelWidth = Math.Max(EditModeAdvancedLeftColumnMinWidth, colDebugPanel.ActualWidth);
            UpdateWindowMinHeight();
            QueuePersistEditModeLayout();
        }

        /// <summary>
        /// Converts the top row from Auto or Star to a fixed pixel height. The height comes from
        /// gridLeftTopPane when that has height, otherwise from the row itself. A row already in
        /// pixels, or a zero measurement, is left unchanged.
        /// </summary>
        private void FixMainTopRowHeight()
        {
            if (!(base.FindName("rowMainTop") is System.Windows.Controls.RowDefinition rowMainTop))
                return;

            if (rowMainTop.Height.GridUnitType == GridUnitType.Pixel)
                return;

            var gridLeftTopPane = base.FindName("gridLeftTopPane") as FrameworkElement;
            base.UpdateLayout();
            double pixelHeight = (gridLeftTopPane != null && gridLeftTopPane.ActualHeight > 0.0) ? gridLeftTopPane.ActualHeight : rowMainTop.ActualHeight;
            if (pixelHeight <= 0.0)
                return;

            rowMainTop.Height = new GridLength(pixelHeight, GridUnitType.Pixel);
            UpdateWindowMinHeight();
        }

        /// <summary>
        /// MinHeight is the collapsed height, plus EditModeWorkPanelMinHeight when the work panel
        /// is open. Example: 400 + 200 gives 600, and a window 550 high grows to 600. A zero
        /// collapsed height means nothing has been measured yet, so MinHeight is left as is.
        /// </summary>
        private void UpdateWindowMinHeight()
        {
            if (_collapsedMinWindowHeight <= 0.0)
                return;

            var requiredHeight = _collapsedMinWindowHeight;
            if (tglWorkPanel?.IsChecked == true)
                requiredHeight += EditModeWorkPanelMinHeight;

            MinHeight = requiredHeight;
            if (Height < MinHeight)
                Height = MinHeight;
        }

        /// <summary>
        /// Measures the window height with the work, visualization and debug panels all collapsed
        /// and stores it as _collapsedMinWindowHeight. The finally block restores the toggles,
        /// SizeToContent, width and height even when measuring throws.
        /// </summary>
        private void CaptureMinimumWindowHeight()
        {
            if (!IsLoaded)
                return;

            var workPanelVisible = tglWorkPanel?.IsChecked == true;
            var visualizationVisible = tglVisualizationPanel?.IsChecked == true;
            var debugVisible = tglDebugPanel?.IsChecked == true;

            var previousSizeToContent = SizeToContent;
            var previousWidth = Width;
            var previousHeight = Height;

            // The suppress flag stops the toggle and SizeChanged handlers from resizing or saving
            // while the toggles are flipped below.
            _suppressPanelAutoResize = true;
            try
            {
                tglWorkPanel.IsChecked = false;
                ApplyWorkPanelCollapseState(expanded: false);
                tglVisualizationPanel.IsChecked = false;
                ApplyVisualizationPanelCollapseState(expanded: false);
                tglDebugPanel.IsChecked = false;
                ApplyDebugPanelCollapseState(expanded: false);
                SizeToContent = SizeToContent.Height;
                UpdateLayout();

                var contentHeight = ActualHeight;
                if (contentHeight > 0.0)
                {
                    _collapsedMinWindowHeight = contentHeight;
                    MinHeight = contentHeight;
                }
            }
            finally
            {
                SizeToContent = previousSizeToContent;
                tglWorkPanel.IsChecked = workPanelVisible;
                ApplyWorkPanelCollapseState(workPanelVisible);
                tglVisualizationPanel.IsChecked = visualizationVisible;
                ApplyVisualizationPanelCollapseState(visualizationVisible);
                tglDebugPanel.IsChecked = debugVisible;
                ApplyDebugPanelCollapseState(tglDebugPanel.IsChecked.GetValueOrDefault());
                Width = previousWidth;
                // The restored height is raised to at least the new MinHeight measured above.
                Height = Math.Max(MinHeight, previousHeight);
                UpdateLayout();
                _suppressPanelAutoResize = false;
            }

            if (Height < MinHeight)
                Height = MinHeight;

            UpdateWindowMinHeight();
        }

        /// <summary>
        /// Widens the window by the remembered debug width plus 6 on expand, and narrows it on
        /// collapse. _debugExpandedExtraHeight holds the amount added; while it is nonzero, a
        /// second expand adds nothing. Example: width 900 with remembered 300 gives 1206, and
        /// collapsing returns to 900.
        /// </summary>
        private void AdjustWindowWidthForDebugPanel(bool expanded)
        {
            if (!_layoutLoaded)
                return;

            if (WindowState != WindowState.Normal)
                return;

            // Deferred so the panel's visibility change lays out first. Suppression and window
            // state are checked again because either may change before the queued work runs.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                if (_suppressPanelAutoResize)
                    return;

                if (WindowState != WindowState.Normal)
                    return;

                UpdateLayout();

                var extraWidth = Math.Max(EditModeAdvancedLeftColumnMinWidth, _lastDebugPanelWidth) + 6.0;

                if (expanded)
                {
                    if (_debugExpandedExtraHeight > 0.0)
                        return;

                    _debugExpandedExtraHeight = extraWidth;
                    Width = Math.Max(MinWidth, Width + extraWidth);
                }
                else
                {
                    // Only the amount recorded on expand is subtracted, so collapsing without a
                    // recorded expand leaves the width alone.
                    if (_debugExpandedExtraHeight > 0.0)
                        Width = Math.Max(MinWidth, Width - _debugExpandedExtraHeight);

                    _debugExpandedExtraHeight = 0.0;
                }
            }), System.Windows.Threading.DispatcherPriority.Background);
        }

        /// <summary>
        /// Same widen and narrow scheme as the debug panel, tracked in
        /// _visualizationExpandedExtraHeight, with the remembered width floored at
        /// EditModeDefaultWorkPanelHeight.
        /// </summary>
        private void AdjustWindowWidthForVisualizationPanel(bool expanded)
        {
            if (!_layoutLoaded)
                return;

            if (WindowState != WindowState.Normal)
                return;

            Dispatcher.BeginInvoke(new Action(() =>
            {
                if (_suppressPanelAutoResize)
                    return;

                if (WindowState != WindowState.Normal)
                    return;

                UpdateLayout();

                var extraWidth = Math.Max(EditModeDefaultWorkPanelHeight, _lastVisualizationPanelWidth) + 6.0;

                if (expanded)
                {
                    if (_visualizationExpandedExtraHeight > 0.0)
                        return;

                    _visualizationExpandedExtraHeight = extraWidth;
                    Width = Math.Max(MinWidth, Width + extraWidth);
                }
                else
                {
                    if (_visualizationExpandedExtraHeight > 0.0)
                        Width = Math.Max(MinWidth, Width - _visualizationExpandedExtraHeight);

                    _visualizationExpandedExtraHeight = 0.0;
                }
            }), System.Windows.Threading.DispatcherPriority.Background);
        }

        /// <summary>
        /// Changes the window width by the gap between the main column's current width and its
        /// remembered width. Example: a current 500 and a desired 560 add 60 to Width. Gaps under 2
        /// are ignored, and a column not yet measured (width 0) is skipped.
        /// </summary>
        private void ApplySavedMainColumnWidth()
        {
            if (!_layoutLoaded || colMainPanel == null)
                return;

            var currentMainWidth = colMainPanel.ActualWidth;
            if (currentMainWidth <= 0.0)
                return;

            var desiredMainWidth = Math.Max(EditModeMainColumnMinWidth, _lastMainColumnWidth);
            var widthDelta = desiredMainWidth - currentMainWidth;
            if (Math.Abs(widthDelta) < 2.0)
                return;

            Width = Math.Max(MinWidth, Width + widthDelta);
        }

        /// <summary>
        /// A saved height of zero or less means none was recorded, so the row keeps its XAML
        /// height.
        /// </summary>
        private void ApplySavedRunInfoHeight()
        {
            if (!_layoutLoaded || rowRunInfo == null)
                return;

            if (_lastRunInfoHeight <= 0.0)
                return;

            var desired = Math.Max(EditModeRunInfoMinHeight, _lastRunInfoHeight);
            rowRunInfo.Height = new GridLength(desired, GridUnitType.Pixel);
        }

        private void ApplySavedAdvancedColumnWidth()
        {
            if (!_layoutLoaded || colAdvancedLeft == null)
                return;

            // A saved width of zero or less means none was recorded, so the column keeps its XAML
            // width.
            if (_lastAdvancedColumnWidth <= 0.0)
                return;

            var desired = Math.Max(EditModeAdvancedLeftColumnMinWidth, _lastAdvancedColumnWidth);
            colAdvancedLeft.Width = new GridLength(desired, GridUnitType.Pixel);
        }

        private void SplitterRunInfo_DragCompleted(object sender, System.Windows.Controls.Primitives.DragCompletedEventArgs e)
        {
            if (_suppressPanelAutoResize)
                return;

            // The row height is read at Background priority after UpdateLayout, once the
            // splitter's final size has been applied.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                if (rowRunInfo == null)
                    return;

                UpdateLayout();
                if (rowRunInfo.ActualHeight > 0.0)
                    _lastRunInfoHeight = Math.Max(EditModeRunInfoMinHeight, rowRunInfo.ActualHeight);
            }), System.Windows.Threading.DispatcherPriority.Background);
        }

        private void SplitterRunInfo_DragStarted(object sender, System.Windows.Controls.Primitives.DragStartedEventArgs e)
        {
            if (rowRunInfo == null)
                return;

            // An Auto row is fixed to its current pixel height before dragging, so the splitter
            // adjusts a concrete value that can be remembered.
            if (rowRunInfo.Height.GridUnitType == GridUnitType.Auto)
            {
                var current = Math.Max(EditModeRunInfoMinHeight, rowRunInfo.ActualHeight);
                rowRunInfo.Height = new GridLength(current, GridUnitType.Pixel);
                _lastRunInfoHeight = current;
            }
        }

        private void SplitterAdvanced_DragCompleted(object sender, System.Windows.Controls.Primitives.DragCompletedEventArgs e)
        {
            if (_suppressPanelAutoResize)
                return;

            // Same deferred read as the run-info splitter, for the advanced column width.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                if (colAdvancedLeft == null)
                    return;

                UpdateLayout();
                if (colAdvancedLeft.ActualWidth > 0.0)
                    _lastAdvancedColumnWidth = Math.Max(EditModeAdvancedLeftColumnMinWidth, colAdvancedLeft.ActualWidth);
            }), System.Windows.Threading.DispatcherPriority.Background);
        }

        private void ScrollDebugPanel_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            if (e.Handled)
                return;

            if (scrollDebugPanel == null)
                return;

            // Scrolls by the raw wheel delta. A positive (upward) delta lowers the offset, so the
            // panel scrolls up. Marking the event handled stops outer scroll viewers from
            // scrolling as well.
            scrollDebugPanel.ScrollToVerticalOffset(scrollDebugPanel.VerticalOffset - e.Delta);
            e.Handled = true;
        }

        private void SplitterAdvanced_DragStarted(object sender, System.Windows.Controls.Primitives.DragStartedEventArgs e)
        {
            if (colAdvancedLeft == null)
                return;

            // Auto or Star widths are fixed to pixels before dragging, so the resulting width can
            // be saved and restored.
            if (colAdvancedLeft.Width.GridUnitType != GridUnitType.Pixel)
            {
                var current = Math.Max(EditModeAdvancedLeftColumnMinWidth, colAdvancedLeft.ActualWidth);
                colAdvancedLeft.Width = new GridLength(current, GridUnitType.Pixel);
                _lastAdvancedColumnWidth = current;
            }
        }
    }
}
