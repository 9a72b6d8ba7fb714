/*
 * Edit-mode window logic for gutter runs in Revit, covering drain-point and high-point snapping,
 * downpipe generation, component repair and toolbar enabling. Button handlers write request fields
 * on _handler, set RequestedAction last and raise _externalEvent, so the model changes run later
 * inside Revit's API context. Completion callbacks queue work onto the window dispatcher: they
 * report telemetry, mark the affected component ids and refresh the component list. A 1.2-second
 * timer later removes those marks. UpdateButtonStates reads EditModeManager selection, the list
 * selection and GutterDataStore to decide which buttons and panels are enabled.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using WpfButton = System.Windows.Controls.Button;   // WPF 버튼 명시
using WpfControl = System.Windows.Controls.Control;
using WpfPanel = System.Windows.Controls.Panel;
using System.Collections;
using DrateNex;

namespace CalleBex
{
    /// <summary>
    /// Garvetia 전용 Edit Mode UI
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
        #region Snap Drain Point to Revit

        private void BtnSnapToRevit_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // The per-row snap button must carry its ComponentListItem in Tag; any other sender or
            // Tag is ignored.
            if (!(sender is WpfButton btn) || !(btn.Tag is ComponentListItem item))
                return;
            SnapComponentItemToRevit(item);
        }

        private void BtnSnapDrainPoint_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // Uses the same resolver as UpdateButtonStates, so a click acts on the item that
            // enabled the button.
            var item = GetSelectedSnapEligibleDownpipeOrOutletItem();
            if (item == null) return;
            SnapComponentItemToRevit(item);
        }

        /// <summary>
        /// 스냅 버튼 활성/비활성 + Click 대상.
        ///  0) 리스트에서 직접 선택된 항목이 스냅 가능하면 그 항목 우선.
        ///  1) 그 다음 SelectedComponentId와 일치하는 항목.
        ///  2) 복수 선택이 이어지면 Revit에서 선택된 요소와 일치하는 후보.
        ///  3) 그 외의 경우 남아있는 _activeDownpipeItem 사용.
        /// </summary>
        private ComponentListItem GetSelectedSnapEligibleDownpipeOrOutletItem()
        {
            // A clicked row wins only if it is snap-eligible; otherwise resolution falls through
            // to the id, Revit-selection and active-item checks.
            if (lstComponents?.SelectedItem is ComponentListItem clicked && IsSnapEligibleComponentListItem(clicked))
                return clicked;

            // When ItemsSource is not a List<ComponentListItem>, both lookups below are skipped
            // and only _activeDownpipeItem can be returned.
            var items = lstComponents?.ItemsSource as List<ComponentListItem>;

            if (items != null)
            {
                string selectedCid = EditModeManager.SelectedComponentId;
                if (!string.IsNullOrEmpty(selectedCid))
                {
                    // Downpipe rows are matched on their downpipe's ComponentId and other rows on
                    // their component's; byCid is null when no row matches.
                    var byCid = items.Find(i =>
                        (i.IsDownpipe ? i.Downpipe?.ComponentId : i.Component?.ComponentId) == selectedCid);
                    if (IsSnapEligibleComponentListItem(byCid)) return byCid;
                }

                ICollection<ElementId> selectedIds = null;
                // Any exception while reading the Revit selection is treated as an empty selection
                // so resolution can continue.
                try
                {
                    selectedIds = _uiApp?.ActiveUIDocument?.Selection?.GetElementIds();
                }
                catch
                {
                    selectedIds = null;
                }

                if (selectedIds != null && selectedIds.Count > 0)
                {
                    // Only ids with a value from 1 to int.MaxValue are cast to int, because rows
                    // store RevitElementId as int; a value above int.MaxValue is dropped, not
                    // truncated.
                    var selectedRevitIds = new HashSet<int>(
                        selectedIds
                            .Where(id => id != null && id.Value > 0 && id.Value <= int.MaxValue)
                            .Select(id => (int)id.Value));

                    // With several elements selected in Revit, list order decides: the first
                    // eligible row whose element is selected is used.
                    var byRevit = items.Find(i =>
                        IsSnapEligibleComponentListItem(i) && selectedRevitIds.Contains(i.RevitElementId));
                    if (byRevit != null) return byRevit;
                }
            }

            return IsSnapEligibleComponentListItem(_activeDownpipeItem) ? _activeDownpipeItem : null;
        }

        private void SnapComponentItemToRevit(ComponentListItem item)
        {
            // Rows that cannot snap or have no Revit position produce no request.
            if (item == null || !item.CanSnapToRevit || item.ActualRevitXYZ == null) return;

            // A high-point key takes precedence over a drain-point id; a row with both requests
            // only the high-point snap, and a row with neither does nothing.
            if (!string.IsNullOrEmpty(item.SnapHighPointWindowKey))
            {
                // Request fields are written before RequestedAction and Raise so the handler finds
                // them filled when Revit runs the event.
                _handler.RequestedSnapHighPointWindowKey = item.SnapHighPointWindowKey;
                _handler.RequestedSnapHighPointTargetXYZ = item.ActualRevitXYZ;
                _handler.RequestedAction = EditModeAction.SnapHighPointToRevitPosition;
                _externalEvent.Raise();
            }
            else if (!string.IsNullOrEmpty(item.SnapSourceDrainPointId))
            {
                _handler.RequestedSnapDrainPointId = item.SnapSourceDrainPointId;
                _handler.RequestedSnapTargetXYZ = item.ActualRevitXYZ;
                // Tells the handler whether the target row is a downpipe or an outlet.
                _handler.RequestedSnapTargetIsDownpipe = item.IsDownpipe;
                _handler.RequestedAction = EditModeAction.SnapDrainPointToRevitPosition;
                _externalEvent.Raise();
            }
        }

        /// <summary>
        /// 컴포넌트의 RunParameter와 일치하는 HighPoint의 WindowKey를 찾는다.
        /// </summary>
        private static string ResolveHighPointWindowKey(GutterRun run, IGutterComponent c)
        {
            // Only GutterConnectorBase components carry a RunParameter, so other components yield
            // null.
            if (run?.HighPoints == null || c == null) return null;
            if (!(c is GutterConnectorBase connector)) return null;
            // Match tolerance is 1e-5: 0.250000 and 0.250004 differ by 0.000004 and match; the
            // first matching high point wins, and null is returned when none matches.
            return run.HighPoints.Find(h => Math.Abs(h.RunParameter - connector.RunParameter) < 1e-5)?.WindowKey;
        }

        #endregion

        #region 배수 방식 Components 표시

        private void BtnGenerateDownpipes_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // Without a selected run the click is ignored and no event is raised.
            if (string.IsNullOrEmpty(EditModeManager.SelectedRunId)) return;

            _handler.RequestedAction = EditModeAction.GenerateDownpipes;
            _externalEvent.Raise();
        }

        private void BtnRepairRun_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            if (string.IsNullOrEmpty(EditModeManager.SelectedRunId)) return;

            var items = lstComponents.ItemsSource as List<ComponentListItem>;
            if (items == null) return;

            // Collects the repair id of each repairable row, skipping empty ids; if none remain,
            // no repair request is sent.
            var repairIds = new List<string>();
            foreach (var item in items)
            {
                if (!item.IsRepairable) continue;
                string cid = item.RepairComponentId;
                if (!string.IsNullOrEmpty(cid)) repairIds.Add(cid);
            }

            if (repairIds.Count == 0) return;

            _handler.RequestedRepairComponentIds = repairIds;
            _handler.RequestedAction = EditModeAction.RepairComponent;
            _externalEvent.Raise();
        }
        
        private void HandleRepairCompleted(
            ComponentInstanceRepair.RepairResult result,
            System.Collections.Generic.List<string> ids)
        {
            // BeginInvoke queues the update onto the window's dispatcher thread, where the list
            // and dialogs can be touched.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                // Success count is regenerated plus moved, e.g. 2 regenerated and 3 moved report
                // 5.
                ReportBuildTelemetry(result.Regenerated + result.Moved, result.Failed, result.Errors,
                    null, _handler?.LastCompletedAction ?? EditModeAction.None);

                bool hasChanges = result.Moved > 0 || result.Regenerated > 0;

                // Ids are marked before the refresh so the rebuilt list already sees them as
                // recently repaired.
                if (hasChanges && ids != null)
                    foreach (var cid in ids) _recentlyRepairedCids.Add(cid);

                _isRefreshing = true;
                RefreshComponentList();
                _isRefreshing = false;

                // The error dialog appears only when nothing changed and shows at most the first
                // five errors; partial success shows no dialog.
                if (result.Failed > 0 && result.Errors.Count > 0 && !hasChanges)
                {
                    string msg = string.Join("\n", result.Errors.Take(5));
                    TaskDialog.Show(Localization.Strings.Get("Dialog_Title_RepairErrors"), msg);
                }

                // No flash timer is started when nothing moved or regenerated.
                if (!hasChanges) return;

                // Each flash timer runs on its own, so every batch is cleared by its own tick.
                _repairFlashTimer = new System.Windows.Threading.DispatcherTimer
                {
                    Interval = TimeSpan.FromSeconds(1.2)
                };
                // The tick stops its own timer first so it fires once, then unmarks the ids this
                // batch captured and refreshes again; null ids unmark nothing.
                _repairFlashTimer.Tick += (s, ev) =>
                {
                    ((System.Windows.Threading.DispatcherTimer)s).Stop();
                    foreach (var cid in ids ?? new System.Collections.Generic.List<string>())
                        _recentlyRepairedCids.Remove(cid);
                    _isRefreshing = true;
                    RefreshComponentList();
                    _isRefreshing = false;
                };
                _repairFlashTimer.Start();
            }));
        }

        private void HandleGenerateCompleted(
            System.Collections.Generic.List<string> createdIds,
            System.Collections.Generic.List<string> errors)
        {
            Dispatcher.BeginInvoke(new Action(() =>
            {
                // Null id or error lists count as zero in the report.
                ReportBuildTelemetry(createdIds?.Count ?? 0, errors?.Count ?? 0, errors,
                    null, _handler?.LastCompletedAction ?? EditModeAction.None);

                if (createdIds != null)
                    foreach (var cid in createdIds) _recentlyGeneratedCids.Add(cid);

                _isRefreshing = true;
                RefreshComponentList();
                _isRefreshing = false;

                // Errors are shown only when nothing was created, again limited to the first five.
                if (createdIds == null || createdIds.Count == 0)
                {
                    if (errors != null && errors.Count > 0)
                    {
                        string msg = string.Join("\n", errors.Take(5));
                        TaskDialog.Show(Localization.Strings.Get("Dialog_Title_GenerateErrors"), msg);
                    }
                }

                // The flash step below only runs when at least one component was created.
                if (createdIds == null || createdIds.Count == 0) return;

                _generateFlashTimer = new System.Windows.Threading.DispatcherTimer
                {
                    Interval = TimeSpan.FromSeconds(1.2)
                };
                _generateFlashTimer.Tick += (s, ev) =>
                {
                    ((System.Windows.Threading.DispatcherTimer)s).Stop();
                    foreach (var cid in createdIds ?? new System.Collections.Generic.List<string>())
                        _recentlyGeneratedCids.Remove(cid);
                    _isRefreshing = true;
                    RefreshComponentList();
                    _isRefreshing = false;
                };
                _generateFlashTimer.Start();
            }));
        }

        #endregion

        #region 배수 버튼 상태 업데이트
        private static string FormatLengthMeters(double feet)
        {
            // Uses 0.3048 m per foot: 10 ft gives 3.048 and prints "3.048 m", with invariant
            // culture forcing a '.' separator.
            double meters = feet * 0.3048;
            return meters.ToString("F3", System.Globalization.CultureInfo.InvariantCulture) + " m";
        }

        private static string FormatLengthMillimeters(double feet)
        {
            // Uses 304.8 mm per foot, rounded to whole millimetres: 1 ft gives 304.8 and prints
            // "305 mm".
            double millimeters = Math.Round(feet * 304.8);
            return millimeters.ToString("0", System.Globalization.CultureInfo.InvariantCulture) + " mm";
        }

        private void UpdateButtonStates()
        {
            bool hasRun = !string.IsNullOrEmpty(EditModeManager.SelectedRunId);
            bool hasDrain = !string.IsNullOrEmpty(EditModeManager.SelectedDrainPointId);
            bool hasHighPointNode = !string.IsNullOrEmpty(EditModeManager.SelectedHighPointWindowKey);
            bool hasEdge = !string.IsNullOrEmpty(EditModeManager.SelectedEdgeId);

            var selItem = lstComponents.SelectedItem as ComponentListItem;
            bool hasDownpipe  = selItem != null && selItem.IsDownpipe;
            // A RevitFamilyInstanceId above zero means the downpipe has a placed Revit instance; a
            // missing downpipe counts as 0.
            bool hasDownpipeWithInstance = hasDownpipe && (selItem.Downpipe?.RevitFamilyInstanceId ?? 0) > 0;
            // Runs the full snap resolver, which also reads the current Revit selection, on each
            // state update.
            bool hasLinkedDownpipeSelection = GetSelectedSnapEligibleDownpipeOrOutletItem() != null;
            bool hasAnyDownpipeSelection = lstComponents.SelectedItems.OfType<ComponentListItem>()
                .Any(i => i.IsDownpipe && (i.Downpipe?.RevitFamilyInstanceId ?? 0) > 0);
            // Scans every stored downpipe for one on the selected run that has a placed instance.
            bool hasDownpipeForSelectedRun = !string.IsNullOrEmpty(EditModeManager.SelectedRunId)
                && GutterDataStore.GetDownpipes().Any(d =>
                    d != null && d.ParentRunId == EditModeManager.SelectedRunId &&
                    d.RevitFamilyInstanceId > 0);

            // Copy Run ID 버튼은 GutterRunPanel로 이전되어 null일 수 있음
            if (btnCopyRunId != null) btnCopyRunId.IsEnabled = hasRun;

            // run is null when the selected id is not among _currentRuns.
            var run = _currentRuns.Find(r => r.Id == EditModeManager.SelectedRunId);

            if (btnBuildRepairRun != null)
            {
                // The designer tooltip is captured on the first call so it can be restored after
                // the no-run text has replaced it.
                if (_buildRepairRunDefaultToolTip == null)
                {
                    _buildRepairRunDefaultToolTip = btnBuildRepairRun.ToolTip;
                }
                // Enabled when a run is selected, the run is not build-blocked and its source
                // geometry is intact or its drift is repairable; a selected id with no matching
                // run also enables it.
                btnBuildRepairRun.IsEnabled = hasRun &&
                    !(run?.IsBuildBlocked == true) &&
                    (run?.HasDeletedSourceGeometry != true || run.CanRepairGeometryDrift);
                btnBuildRepairRun.ToolTip = hasRun ? _buildRepairRunDefaultToolTip : Localization.Strings.Get("EditMode_NoRunSelected_Overlay");
            }

            // 팔레트 버튼
            btnAddDrainPoint.IsEnabled         = hasRun;
            // Moving is allowed with a run, a drain point or a high point selected.
            btnMoveDrainPoint.IsEnabled        = hasRun || hasDrain || hasHighPointNode;
            // Matches the snap click exactly: enabled only when the resolver finds an item.
            if (btnSnapDrainPoint != null) btnSnapDrainPoint.IsEnabled = hasLinkedDownpipeSelection;
            btnAttachDownpipe.IsEnabled        = hasRun;
            btnSelectAllDownpipesForRun.IsEnabled = hasDownpipeForSelectedRun;
            // Alignment needs a placed downpipe instance, not just a downpipe row.
            btnAlignToVerticalSurface.IsEnabled = hasDownpipeWithInstance;
            btnAlignEndHorizontally.IsEnabled  = hasDownpipeWithInstance;
            btnAlignToFirstWallByAngle.IsEnabled     = hasRun;
            btnAlignEndHorizontallyByAngle.IsEnabled = hasRun;
            if (btnDeleteRunPalette      != null)
                btnDeleteRunPalette.IsEnabled = hasRun;
            if (btnDeleteEdgePalette     != null)
                btnDeleteEdgePalette.IsEnabled = hasEdge;
            if (btnDeleteDrainPointPalette != null)
                btnDeleteDrainPointPalette.IsEnabled = hasDrain;

            // Downpipe 속성 패널 활성/비활성
            downpipePanel.gridDownpipePanel.IsEnabled = hasDownpipe;
            // Refreshes the downpipe info panel after its enabled state is set.
            RefreshDownpipeInfoPanel();
        }
        #endregion

        #region Generate Run for Roof

        private void BtnGenerateRunForRoof_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // Raised without a run or selection check.
            _handler.RequestedAction = EditModeAction.GenerateRunForRoof;
            _externalEvent.Raise();
        }


        #endregion
    }
}
