/*
 * Fills the component details panel of the edit window and handles its display, debug and option
 * controls. A selection change in the component list drives RefreshComponentInfoPanel, which shows
 * labels from the static formatters, moves the renderer's component pointer and asks for downpipe
 * projection debug data. When Revit selection sync is on, the selection is instead sent to Revit
 * through the shared handler. Work that needs the Revit document is queued by setting fields and
 * RequestedAction on _handler before calling _externalEvent.Raise(). The _sliderInitialized,
 * _layoutLoaded and _isRefreshing flags keep handlers from acting while the window loads or
 * rebuilds its lists.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using DrateNex;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace CalleBex
{
    public partial class UI_EditMode : Window, IActionButtonsPanelHost, IComponentsListPanelHost, IEdgesListPanelHost,
        IFlashingPanelHost, IOptionsPanelHost, IPointsListPanelHost, IRunsListPanelHost, IDownpipePanelHost, IGutterRunPanelHost, IDebugPanelHost
	    {
        /// <summary>
        /// Builds the status text and colour for a component row by looking up its ComponentId in
        /// the tracker's change map. Whenever the component has a Revit element and an id,
        /// changesByCid is dereferenced, so callers must pass a dictionary even if it is empty.
        /// </summary>
        private static void BuildComponentStatus(IGutterComponent c, Dictionary<string, ComponentInstanceTracker.InstanceChange> changesByCid, out string label, out Brush brush)
        {
            // A null component or a non-positive Revit id means nothing has been placed, so there
            // is nothing to compare and the row shows a grey dash.
            if (c == null || c.RevitElementId <= 0)
            {
                label = "–";
                brush = Brushes.Gray;
                return;
            }

            // Components with no entry in the change map, including those with a null id, fall
            // through to the Ok branch.
            if (c.ComponentId != null && changesByCid.TryGetValue(c.ComponentId, out var chg))
            {
                if (chg.Kind == ComponentInstanceTracker.ChangeKind.InstanceMissing)
                {
                    label = Localization.Strings.Get("Status_Missing");
                    brush = Brushes.Crimson;
                }
                else if (chg.Kind == ComponentInstanceTracker.ChangeKind.TypeMismatch)
                {
                    label = Localization.Strings.Get("Status_TypeDiff");
                    brush = Brushes.Crimson;
                }
                else
                {
                    // Any change kind other than missing or type mismatch is shown as drift,
                    // converted from feet to millimetres. For example, 0.01 ft × 304.8 gives 3.048
                    // mm.
                    double mm = chg.OffsetFeet * 304.8;
                    label = Localization.Strings.GetFormat("Status_Drift_Format", mm);
                    brush = Brushes.DarkOrange;
                }
            }
            else
            {
                // No recorded change means the placed instance still matches the model.
                label = Localization.Strings.Get("Status_Ok");
                brush = Brushes.SeaGreen;
            }
        }

        /// <summary>
        /// Downpipe version of the status builder. dp is dereferenced without a null check, and
        /// there is no type-mismatch case.
        /// </summary>
        private static void BuildDownpipeStatus(Downpipe dp, Dictionary<string, ComponentInstanceTracker.InstanceChange> changesByCid, out string label, out Brush brush)
        {
            if (dp.RevitFamilyInstanceId <= 0)
            {
                label = "—";
                brush = Brushes.Gray;
                return;
            }

            // Downpipes are matched through the same change map, keyed by their own ComponentId.
            if (dp.ComponentId != null && changesByCid.TryGetValue(dp.ComponentId, out var chg))
            {
                if (chg.Kind == ComponentInstanceTracker.ChangeKind.InstanceMissing)
                {
                    label = Localization.Strings.Get("Status_Missing");
                    brush = Brushes.Crimson;
                }
                else
                {
                    // Every change kind except InstanceMissing, TypeMismatch included, is reported
                    // as drift in millimetres (OffsetFeet × 304.8).
                    double mm = chg.OffsetFeet * 304.8;
                    label = Localization.Strings.GetFormat("Status_Drift_Format", mm);
                    brush = Brushes.DarkOrange;
                }
            }
            else
            {
                label = Localization.Strings.Get("Status_Ok");
                brush = Brushes.SeaGreen;
            }
        }

        /// <summary>
        /// Combines the horizontal reach and the vertical length, each passed through
        /// FormatLengthMeters, into one localized properties string.
        /// </summary>
        private static string FormatDownpipeProperties(Downpipe dp)
        {
            return Localization.Strings.GetFormat(
                "Downpipe_Properties_Format",
                FormatLengthMeters(dp.HorizontalReachFeet),
                FormatLengthMeters(dp.VerticalLengthFeet));
        }

        /// <summary>
        /// Maps each known component type to its localized display name.
        /// </summary>
        private static string FormatComponentType(GutterComponentType t)
        {
            switch (t)
            {
                case GutterComponentType.Segment: return Localization.Strings.Get("CompType_GutterSegment");
                case GutterComponentType.FlashingSegment: return Localization.Strings.Get("CompType_Flashing");
                case GutterComponentType.DrainConnector: return Localization.Strings.Get("CompType_Outlet");
                case GutterComponentType.HighPointConnector: return Localization.Strings.Get("CompType_JointStrap");
                case GutterComponentType.GutterAngleConnector: return Localization.Strings.Get("CompType_CornerOuter");
                case GutterComponentType.GutterNegativeAngleConnector: return Localization.Strings.Get("CompType_CornerInner");
                case GutterComponentType.GutterEndConnector: return Localization.Strings.Get("CompType_EndCap");
                // An enum value with no case here shows its raw enum name instead of a localized
                // string.
                default: return t.ToString();
            }
        }

        /// <summary>
        /// Instance overload: angle connectors whose angle counts as custom get a separate label,
        /// and everything else uses the enum mapping. A null component yields an empty string.
        /// </summary>
        private static string FormatComponentType(IGutterComponent c)
        {
            if (c == null)
            {
                return string.Empty;
            }

            bool outer = c.ComponentType == GutterComponentType.GutterAngleConnector;
            bool inner = c.ComponentType == GutterComponentType.GutterNegativeAngleConnector;
            if (outer || inner)
            {
                // The angle is read from whichever concrete connector class the instance is. If it
                // is neither class, 90.0 is used as the angle passed to IsCustomAngle.
                double angle = (c as GutterAngleConnector)?.AngleDegrees
                    ?? (c as GutterNegativeAngleConnector)?.AngleDegrees
                    ?? 90.0;

                if (FamilyInstanceGenerator.IsCustomAngle(angle))
                {
                    return Localization.Strings.Get(outer ? "CompType_CustomCornerOuter" : "CompType_CustomCornerInner");
                }
            }

            // Non-corner components, and corners whose angle is not custom, take the plain type
            // name.
            return FormatComponentType(c.ComponentType);
        }

        /// <summary>
        /// Picks the one property that best describes each concrete component type. Because the
        /// switch matches on type patterns, a null component falls to default and yields an empty
        /// string.
        /// </summary>
        private static string BuildComponentPropertyLabel(IGutterComponent c)
        {
            switch (c)
            {
                case GutterSegment g:
                    return Localization.Strings.GetFormat("CompProp_Length_Format", FormatLengthMeters(g.LengthFeet));
                case FlashingSegment f:
                    return Localization.Strings.GetFormat("CompProp_Length_Format", FormatLengthMeters(f.LengthFeet));
                case GutterAngleConnector a:
                    // Angles use one decimal place with the invariant culture, so the decimal
                    // separator is always a dot whatever the UI culture is.
                    return Localization.Strings.GetFormat("CompProp_Angle_Format", a.AngleDegrees.ToString("F1", CultureInfo.InvariantCulture));
                case GutterNegativeAngleConnector na:
                    return Localization.Strings.GetFormat("CompProp_Angle_Format", na.AngleDegrees.ToString("F1", CultureInfo.InvariantCulture));
                case GutterEndConnector e:
                    return Localization.Strings.GetFormat("CompProp_End_Format",
                        e.EndKind == GutterRunEndKind.RunStart
                            ? Localization.Strings.Get("CompProp_End_RunStart")
                            : Localization.Strings.Get("CompProp_End_RunEnd"));
                case DrainConnector d:
                    // The raw coordinate doubles are passed to GetFormat unformatted, so their
                    // rounding depends on the localized format string.
                    return Localization.Strings.GetFormat("CompProp_Coords_Format", d.X, d.Y, d.Z);
                case HighPointConnector h:
                    // The run parameter gets three decimal places, invariant culture.
                    return Localization.Strings.GetFormat("CompProp_Param_Format", h.RunParameter.ToString("F3", CultureInfo.InvariantCulture));
                default:
                    return string.Empty;
            }
        }

        /// <summary>
        /// Refreshes the details panel from the list's current selection. Downpipes and gutter
        /// components take separate branches because a downpipe item carries a Downpipe object
        /// rather than an IGutterComponent.
        /// </summary>
        private void RefreshComponentInfoPanel()
        {
            if (!(lstComponents.SelectedItem is ComponentListItem item))
            {
                ClearComponentInfoPanel();
                return;
            }

            // Downpipe branch: the labels are built here, not taken from the list item, and the
            // projection debug requests are issued for this downpipe's Revit id.
            if (item.IsDownpipe && item.Downpipe != null)
            {
                var dp = item.Downpipe;
                txtCmpOrder.Text = item.OrderLabel;
                txtCmpType.Text = Localization.Strings.Get("CompType_Downpipe");
                txtCmpId.Text = dp.ComponentId ?? "—";
                txtCmpSourceKey.Text = dp.SourceKey ?? "—";
                txtCmpProps.Text = FormatDownpipeProperties(dp);
                txtRevitId.Text = dp.RevitFamilyInstanceId > 0 ? dp.RevitFamilyInstanceId.ToString(CultureInfo.InvariantCulture) : "—";
                // The pointer goes to the actual Revit position when the item has one, otherwise
                // to the downpipe's top point from the layout data.
                DcRenderCoreServices.SetComponentPointer(item.ActualRevitXYZ ?? new XYZ(dp.TopX, dp.TopY, dp.TopZ));
                RequestDownpipeProjectionDebug(dp.RevitFamilyInstanceId);
                RequestDownpipeAutoWallProjectionDebug(dp.RevitFamilyInstanceId);
                // The return keeps the component branch below from resetting the debug projections
                // to -1.
                return;
            }

            // An item that is neither a usable downpipe nor a component is shown as an empty
            // panel.
            if (item.Component == null)
            {
                ClearComponentInfoPanel();
                return;
            }

            IGutterComponent c = item.Component;
            txtCmpOrder.Text = item.OrderLabel;
            txtCmpType.Text = item.TypeLabel;
            txtCmpId.Text = c.ComponentId ?? "—";
            txtCmpSourceKey.Text = c.SourceKey ?? "—";
            txtCmpProps.Text = item.PropertyLabel;
            txtRevitId.Text = item.RevitElementId > 0 ? item.RevitElementId.ToString() : "—";

            // The Revit position is preferred. GetComponentCenter may return null for unknown
            // component types, and then the pointer is cleared rather than left at the previous
            // selection.
            XYZ center = item.ActualRevitXYZ ?? GetComponentCenter(c);
            if (center != null)
            {
                DcRenderCoreServices.SetComponentPointer(center);
            }
            else
            {
                DcRenderCoreServices.ClearComponentPointer();
            }
            // Passing -1 cancels any downpipe projection debug that is still active, because a
            // gutter component is now selected.
            RequestDownpipeProjectionDebug(-1);
            RequestDownpipeAutoWallProjectionDebug(-1);
        }

        /// <summary>
        /// Resets every field to a dash and clears the pointer and both downpipe debug projections.
        /// </summary>
        private void ClearComponentInfoPanel()
        {
            txtCmpOrder.Text = "—";
            txtCmpType.Text = "—";
            txtCmpId.Text = "—";
            txtCmpSourceKey.Text = "—";
            txtCmpProps.Text = "—";
            txtRevitId.Text = "—";

            DcRenderCoreServices.ClearComponentPointer();
            RequestDownpipeProjectionDebug(-1);
            RequestDownpipeAutoWallProjectionDebug(-1);
        }

        /// <summary>
        /// Returns the point where the selection pointer goes, in model coordinates, or null for
        /// component types it does not handle.
        /// </summary>
        private static XYZ GetComponentCenter(IGutterComponent c)
        {
            if (c is GutterConnectorBase cb)
            {
                // Connectors are points, and their elevation offset is added to Z.
                return new XYZ(cb.X, cb.Y, cb.Z + cb.ElevationOffsetFeet);
            }

            if (c is GutterSegment seg)
            {
                double midX = (seg.StartX + seg.EndX) * 0.5;
                double midY = (seg.StartY + seg.EndY) * 0.5;
                double zAxis = (seg.StartZ + seg.EndZ) * 0.5;

                // The Z drop along the segment is slope percent × length in feet, divided by the
                // MetersToMillimeters constant.
                double changeInZ = seg.SlopePercent * seg.LengthFeet / MetersToMillimeters;

                // Half of that drop is subtracted from the average end Z, and the start elevation
                // offset is then added.
                double midZ = zAxis - changeInZ * 0.5 + seg.StartElevationOffsetFeet;

                return new XYZ(midX, midY, midZ);
            }

            if (c is FlashingSegment f)
            {
                double midX = (f.StartX + f.EndX) * 0.5;
                double midY = (f.StartY + f.EndY) * 0.5;
                double zAxis = (f.StartZ + f.EndZ) * 0.5;
                double changeInZ = f.EndZ - f.StartZ;
                // This reduces to StartZ. For example, StartZ 10 and EndZ 12 give zAxis 11 and
                // changeInZ 2, so midZ is 11 − 1 = 10.
                double midZ = zAxis - changeInZ * 0.5;
                return new XYZ(midX, midY, midZ);
            }

            return null;
        }

        /// <summary>
        /// Handles selection changes in the component list. It either forwards the selection to
        /// Revit or refreshes the details panel locally. Every exit is traced.
        /// </summary>
        private void LstComponents_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            var selected = lstComponents.SelectedItem as ComponentListItem;
            // Builds the selected component id for the trace line only. A missing selection or a
            // null id prints "(null)".
            var selectedCid = selected != null ? (selected.IsDownpipe ? selected.Downpipe?.ComponentId : selected.Component?.ComponentId) ?? "(null)" : "(null)";
            int selectedRevitId = selected?.RevitElementId ?? -1;
            TraceLogUi(
                "UI_EditMode.LstComponents_SelectionChanged",
                $"ENTER source={GetEventElementLabel(e?.Source)}; added={e?.AddedItems?.Count ?? 0}; removed={e?.RemovedItems?.Count ?? 0}; selectedCid={selectedCid}; selectedRevitId={selectedRevitId}; isRefreshing={_isRefreshing}; context={_traceSelectionContext}; sync={EditModeManager.SyncSelectionWithRevit}; lastSynced={_lastSelectedComponentRevitElementId}");
            // Lists rebuilt in code set _isRefreshing. Returning here keeps those rebuilds from
            // syncing to Revit or touching the active downpipe.
            if (_isRefreshing)
            {
                TraceLogUi("UI_EditMode.LstComponents_SelectionChanged", "RETURN suppressed-by-refresh");
                return;
            }

            // A cleared selection leaves _activeDownpipeItem unchanged, so the projection debug
            // toggles still target the last downpipe that was picked.
            if (selected != null && selected.IsDownpipe)
            {
                _activeDownpipeItem = selected;
            }
            else if (selected != null)
            {
                _activeDownpipeItem = null;
            }

            // Collects the distinct positive Revit ids of every selected downpipe, not just the
            // primary selection, for later alignment commands.
            _cachedAlignDownpipeIds = lstComponents.SelectedItems.OfType<ComponentListItem>()
                .Where(i => i.IsDownpipe && (i.Downpipe?.RevitFamilyInstanceId ?? 0) > 0)
                .Select(i => i.Downpipe.RevitFamilyInstanceId)
                .Distinct()
                .ToList();

            int elemId = selected?.RevitElementId ?? -1;
            // The comparison with _lastSelectedComponentRevitElementId stops the same element from
            // being sent to Revit again, for example when Revit's selection comes back into this
            // list.
            if (EditModeManager.SyncSelectionWithRevit && elemId > 0 &&
                elemId != _lastSelectedComponentRevitElementId)
            {
                _lastSelectedComponentRevitElementId = elemId;
                _handler.RequestedComponentRevitElementId = elemId;
                _handler.RequestedAction = EditModeAction.SelectComponentInstance;
                TraceLogUi(
                    "UI_EditMode.LstComponents_SelectionChanged",
                    $"RAISE external-event action=SelectComponentInstance; revitId={elemId}");
                // The handler fields must be set before Raise, because the handler reads them when
                // Revit runs the event. The info panel is not refreshed on this path.
                _externalEvent.Raise();
                UpdateButtonStates();
                TraceLogUi("UI_EditMode.LstComponents_SelectionChanged", "RETURN external-event-raised");
                return;
            }

            // Used when sync is off, the selection has no Revit element, or the element was
            // already synced.
            RefreshComponentInfoPanel();
            UpdateButtonStates();
            TraceLogUi("UI_EditMode.LstComponents_SelectionChanged", "END local-refresh");
        }

        /// <summary>
        /// Toggles all geometry. High points are drawn only while both this flag and ShowHighPoints
        /// are on. No config value is written here.
        /// </summary>
        private void ChkShowGeometry_Changed(object sender, RoutedEventArgs e)
        {
            if (!_sliderInitialized)
            {
                return;
            }

            bool v = chkShowGeometry.IsChecked == true;
            EditModeManager.ShowGeometry = v;
            // Example: geometry off with high points on gives ShowHighPoints = false in the
            // renderer, and it comes back on when geometry is re-enabled.
            DcRenderCoreServices.ShowHighPoints = v && EditModeManager.ShowHighPoints;
            EditModeManager.RefreshRendererData(refreshModels: true);
            EditModeManager.RequestActiveViewRefresh();
        }

        /// <summary>
        /// The label and renderer value update on every change, including during setup. The config
        /// is written only after _sliderInitialized, so loading saved values does not rewrite them.
        /// </summary>
        private void SliderSlopeProfileThickness_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (txtSlopeProfileThickness != null)
                txtSlopeProfileThickness.Text = e.NewValue.ToString("F1") + " px";

            // 同步更新渲染器字段
            DcRenderCoreServices.SlopeProfileThickness = e.NewValue;

            // 保存到配置文件
            if (_sliderInitialized && GarvetiaConfig.Params != null)
            {
                if (GarvetiaConfig.Params.SlopeProfileThickness == null)
                {
                    GarvetiaConfig.Params.SlopeProfileThickness = new Param { Name = "SlopeProfileThickness" };
                }
                // Four decimals with the invariant culture keeps the stored text parseable in any
                // locale, for example "2.5000".
                GarvetiaConfig.Params.SlopeProfileThickness.Value = e.NewValue.ToString("F4", CultureInfo.InvariantCulture);
            }

            EditModeManager.RequestActiveViewRefresh();
        }

        /// <summary>
        /// Writes the offset-normals toggle to the manager and the config, then rebuilds renderer
        /// data, because the normals are part of the model geometry.
        /// </summary>
        private void ChkShowOffsetNormals_Changed(object sender, RoutedEventArgs e)
        {
            if (!_sliderInitialized)
            {
                return;
            }

            bool v = chkShowOffsetNormals.IsChecked == true;
            EditModeManager.ShowOffsetNormals = v;

            if (GarvetiaConfig.Params != null)
            {
                if (GarvetiaConfig.Params.ShowOffsetNormals == null)
                {
                    GarvetiaConfig.Params.ShowOffsetNormals = new Param { Name = "ShowOffsetNormals" };
                }
                // Stored as bool.ToString(), that is "True" or "False". The high-points handler
                // stores lower case.
                GarvetiaConfig.Params.ShowOffsetNormals.Value = v.ToString();
            }

            EditModeManager.RefreshRendererData(refreshModels: true);
            EditModeManager.RequestActiveViewRefresh();
        }

        private void ChkShowSlopeProfile_Changed(object sender, RoutedEventArgs e)
        {
            if (!_sliderInitialized)
            {
                return;
            }

            bool v = chkShowSlopeProfile.IsChecked == true;
            EditModeManager.ShowSlopeProfile = v;

            if (GarvetiaConfig.Params != null)
            {
                if (GarvetiaConfig.Params.ShowSlopeProfile == null)
                {
                    GarvetiaConfig.Params.ShowSlopeProfile = new Param { Name = "ShowSlopeProfile" };
                }
                GarvetiaConfig.Params.ShowSlopeProfile.Value = v.ToString();
            }

            EditModeManager.RefreshRendererData(refreshModels: true);
            EditModeManager.RequestActiveViewRefresh();
        }

        /// <summary>
        /// Besides writing the flag to the config, this toggle also raises a SaveSettings action,
        /// so the setting is saved through the Revit handler.
        /// </summary>
        private void ChkShowFlashingChain_Changed(object sender, RoutedEventArgs e)
        {
            if (!_sliderInitialized)
            {
                return;
            }

            bool v = chkShowFlashingChain.IsChecked == true;
            EditModeManager.ShowFlashingChain = v;

            if (GarvetiaConfig.Params != null)
            {
                if (GarvetiaConfig.Params.ShowFlashingChain == null)
                {
                    GarvetiaConfig.Params.ShowFlashingChain = new Param { Name = "ShowFlashingChain" };
                }
                GarvetiaConfig.Params.ShowFlashingChain.Value = v.ToString();
            }

            _handler.RequestedAction = EditModeAction.SaveSettings;
            _externalEvent.Raise();

            EditModeManager.RefreshRendererData(refreshModels: true);
            EditModeManager.RequestActiveViewRefresh();
        }

        /// <summary>
        /// Uses different guards than the display toggles: it is ignored until the layout has
        /// loaded and while lists are being refreshed.
        /// </summary>
        private void ChkUseAlternativeSlopeProfile_Changed(object sender, RoutedEventArgs e)
        {
            if (!_layoutLoaded || _isRefreshing)
            {
                return;
            }

            UseAlternativeSlopeProfile = chkUseAlternativeSlopeProfile.IsChecked == true;
            RefreshBuildabilityUiAfterOffsetChange();
            RefreshRunInfoPanel();
            // With auto repair enabled, changing the slope profile immediately queues a rebuild of
            // the run.
            if (EditModeManager.AutoRepairRunOnDrift)
            {
                _handler.RequestedAction = EditModeAction.BuildRepairRun;
                _externalEvent.Raise();
            }
        }

        /// <summary>
        /// Targets the last downpipe selected in the list. Without one, -1 is passed, which clears
        /// the debug projection.
        /// </summary>
        private void ChkShowDownpipeProjectionDebug_Changed(object sender, RoutedEventArgs e)
        {
            if (!_layoutLoaded || _isRefreshing)
            {
                return;
            }

            ShowDownpipeProjectionDebug = chkShowDownpipeProjectionDebug.IsChecked == true;
            int id = _activeDownpipeItem?.Downpipe?.RevitFamilyInstanceId ?? -1;
            RequestDownpipeProjectionDebug(id);
        }

        private void ChkShowDownpipeAutoWallProjectionDebug_Changed(object sender, RoutedEventArgs e)
        {
            if (!_layoutLoaded || _isRefreshing)
            {
                return;
            }

            ShowDownpipeAutoWallProjectionDebug = chkShowDownpipeAutoWallProjectionDebug.IsChecked == true;
            int id = _activeDownpipeItem?.Downpipe?.RevitFamilyInstanceId ?? -1;
            RequestDownpipeAutoWallProjectionDebug(id);
        }

        /// <summary>
        /// Issues a projection request only when the target actually changes. The target is -1
        /// whenever the config flag is off or the id is non-positive, and -1 means clear.
        /// </summary>
        private void RequestDownpipeProjectionDebug(int downpipeRevitId)
        {
            int next = (GarvetiaConfig.ShowDownpipeProjectionDebug && downpipeRevitId > 0)
                ? downpipeRevitId
                : -1;
            // Example: selecting downpipe 42 twice raises once. Switching the flag off then turns
            // next into -1, which differs from 42, so a clear request is raised.
            if (next == _lastProjectionDebugRevitId)
            {
                return;
            }

            _lastProjectionDebugRevitId = next;
            _handler.RequestedDownpipeProjectionRevitElementId = next;
            _handler.RequestedAction = EditModeAction.ComputeDownpipeAutoProjectionToFloor;
            _externalEvent.Raise();
        }

        /// <summary>
        /// Same change-only request logic as the floor projection, with its own config flag and its
        /// own last-id field, so the two debug overlays are tracked separately.
        /// </summary>
        private void RequestDownpipeAutoWallProjectionDebug(int downpipeRevitId)
        {
            int next = (GarvetiaConfig.ShowDownpipeAutoWallProjectionDebug && downpipeRevitId > 0)
                ? downpipeRevitId
                : -1;
            if (next == _lastAutoWallProjectionDebugRevitId)
            {
                return;
            }

            _lastAutoWallProjectionDebugRevitId = next;
            _handler.RequestedDownpipeAutoWallProjectionRevitElementId = next;
            _handler.RequestedAction = EditModeAction.ComputeDownpipeAutoWallProjection;
            _externalEvent.Raise();
        }

        private void ChkShowDebugInfo_Changed(object sender, RoutedEventArgs e)
        {
            AdjustWindowToVisiblePanels();
        }

        /// <summary>
        /// Ignored while panel changes made in code suppress auto-resize. Otherwise it collapses or
        /// expands the debug column, resizes the window and queues a save of the layout.
        /// </summary>
        private void TglDebugPanel_Changed(object sender, RoutedEventArgs e)
        {
            if (_suppressPanelAutoResize)
            {
                return;
            }

            bool expanded = tglDebugPanel?.IsChecked == true;
            ApplyDebugPanelCollapseState(expanded);
            AdjustWindowWidthForDebugPanel(expanded);
            AdjustWindowToVisiblePanels();
            QueuePersistEditModeLayout();
        }

        /// <summary>
        /// The visualization panel only hides its body; its width is handled by
        /// AdjustWindowWidthForVisualizationPanel.
        /// </summary>
        private void TglVisualizationPanel_Changed(object sender, RoutedEventArgs e)
        {
            if (_suppressPanelAutoResize)
            {
                return;
            }

            bool expanded = tglVisualizationPanel?.IsChecked == true;
            ApplyVisualizationPanelCollapseState(expanded);
            AdjustWindowWidthForVisualizationPanel(expanded);
            AdjustWindowToVisiblePanels();
            QueuePersistEditModeLayout();
        }

        /// <summary>
        /// Expanding restores the remembered width as a star weight, never below the minimum.
        /// Collapsing sets the column to zero width.
        /// </summary>
        private void ApplyDebugPanelCollapseState(bool expanded)
        {
            if (colDebugPanel != null)
            {
                colDebugPanel.Width = expanded
                    ? new GridLength(Math.Max(EditModeAdvancedLeftColumnMinWidth, _lastDebugPanelWidth), GridUnitType.Star)
                    : new GridLength(0);
            }

            if (pnlDebugBody != null)
            {
                pnlDebugBody.Visibility = expanded ? Visibility.Visible : Visibility.Collapsed;
            }

            // WPF updates ActualWidth only on the next layout pass, so right after the width is
            // set to 0 it still holds the width before collapsing. That is the value remembered
            // here.
            if (!expanded && colDebugPanel != null && colDebugPanel.ActualWidth > 0)
            {
                _lastDebugPanelWidth = Math.Max(EditModeAdvancedLeftColumnMinWidth, colDebugPanel.ActualWidth);
            }
        }

        private void ApplyVisualizationPanelCollapseState(bool expanded)
        {
            if (pnlVisualizationBody != null)
            {
                pnlVisualizationBody.Visibility = expanded ? Visibility.Visible : Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Stores the user's high-points choice, but the renderer shows high points only while
        /// geometry display is also on.
        /// </summary>
        private void ChkShowHighPoints_Changed(object sender, RoutedEventArgs e)
        {
            if (!_sliderInitialized)
            {
                return;
            }

            var v = chkShowHighPoints.IsChecked == true;
            EditModeManager.ShowHighPoints = v;
            DcRenderCoreServices.ShowHighPoints = EditModeManager.ShowGeometry && v;

            if (GarvetiaConfig.Params != null)
            {
                if (GarvetiaConfig.Params.ShowHighPoints == null)
                {
                    GarvetiaConfig.Params.ShowHighPoints = new Param { Name = "ShowHighPoints" };
                }

                // Stored in lower case, "true" or "false".
                GarvetiaConfig.Params.ShowHighPoints.Value = v.ToString().ToLowerInvariant();
            }

            EditModeManager.RefreshRendererData(refreshModels: true);
            EditModeManager.RequestActiveViewRefresh();
        }
        
        /// <summary>
        /// Run labels are a renderer-only setting here: nothing is written to the config and no
        /// renderer data is rebuilt.
        /// </summary>
        private void ChkShowLabels_Changed(object sender, RoutedEventArgs e)
        {
            if (!_sliderInitialized)
            {
                return;
            }

            DcRenderCoreServices.ShowRunLabels = chkShowLabels.IsChecked == true;
            EditModeManager.RequestActiveViewRefresh();
        }

        /// <summary>
        /// Line width takes effect through the renderer field alone; only a view refresh is
        /// requested.
        /// </summary>
        private void SliderLineWidth_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (txtLineWidth != null)
                txtLineWidth.Text = e.NewValue.ToString("F1") + " px";

            // 同步更新渲染器字段（无需重建几何，直接生效）
            DcRenderCoreServices.LineHalfWidth = e.NewValue;

            // 保存到配置文件
            if (_sliderInitialized && GarvetiaConfig.Params != null)
            {
                if (GarvetiaConfig.Params.LineThickness == null)
                {
                    GarvetiaConfig.Params.LineThickness = new Param { Name = "LineThickness" };
                }
                GarvetiaConfig.Params.LineThickness.Value = e.NewValue.ToString("F4", CultureInfo.InvariantCulture);
            }

            EditModeManager.RequestActiveViewRefresh();
        }

        private void SliderCrossSize_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // The label shows a rounded whole pixel, while the renderer and the config keep the
            // unrounded value.
            if (txtCrossSize != null)
                txtCrossSize.Text = ((int)Math.Round(e.NewValue)).ToString() + " px";

            DcRenderCoreServices.CrossSize = e.NewValue;

            if (_sliderInitialized && GarvetiaConfig.Params != null)
            {
                if (GarvetiaConfig.Params.CrossSize == null)
                {
                    GarvetiaConfig.Params.CrossSize = new Param { Name = "CrossSize" };
                }
                GarvetiaConfig.Params.CrossSize.Value = e.NewValue.ToString("F4", CultureInfo.InvariantCulture);
            }

            EditModeManager.RequestActiveViewRefresh();
        }

        /// <summary>
        /// Same pattern as the cross size: rounded label, exact value in the renderer and the
        /// config.
        /// </summary>
        private void SliderPointerSize_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (txtPointerSize != null)
                txtPointerSize.Text = ((int)Math.Round(e.NewValue)).ToString() + " px";

            DcRenderCoreServices.PointerSize = e.NewValue;

            if (_sliderInitialized && GarvetiaConfig.Params != null)
            {
                if (GarvetiaConfig.Params.PointerSize == null)
                {
                    GarvetiaConfig.Params.PointerSize = new Param { Name = "PointerSize" };
                }
                GarvetiaConfig.Params.PointerSize.Value = e.NewValue.ToString("F4", CultureInfo.InvariantCulture);
            }

            EditModeManager.RequestActiveViewRefresh();
        }

        /// <summary>
        /// Same pattern for the run label size.
        /// </summary>
        private void SliderRunLabelSize_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (txtRunLabelSize != null)
                txtRunLabelSize.Text = ((int)Math.Round(e.NewValue)).ToString() + " px";

            DcRenderCoreServices.RunLabelSize = e.NewValue;

            if (_sliderInitialized && GarvetiaConfig.Params != null)
            {
                if (GarvetiaConfig.Params.RunLabelSize == null)
                {
                    GarvetiaConfig.Params.RunLabelSize = new Param { Name = "RunLabelSize" };
                }
                GarvetiaConfig.Params.RunLabelSize.Value = e.NewValue.ToString("F4", CultureInfo.InvariantCulture);
            }

            EditModeManager.RequestActiveViewRefresh();
        }

        /// <summary>
        /// Converts the drain spacing to feet for the handler and, once the window is ready, stores
        /// it on the selected run and refreshes the dependent lists.
        /// </summary>
        private void SliderDrainSpacing_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // The slider value is rounded to whole metres before it is shown or stored.
            int spacingMeters = (int)Math.Round(e.NewValue);
            if (txtDrainSpacing != null)
                txtDrainSpacing.Text = spacingMeters.ToString(CultureInfo.InvariantCulture);

            // Metres to feet: for example, 3 m / 0.3048 ≈ 9.843 ft.
            double spacingFeet = spacingMeters / 0.3048;

            // The handler's spacing for newly generated runs is updated even during refreshes and
            // setup.
            if (_handler != null)
            {
                _handler.GenerateRunDrainSpacingFeet = spacingFeet;
            }

            // During setup or a list refresh, only the pending-rebuild flag is set; the run is not
            // touched.
            if (_isRefreshing || !_sliderInitialized)
            {
                _pendingAutoRepairBuild = true;
                return;
            }

            if (!string.IsNullOrEmpty(EditModeManager.SelectedRunId))
            {
                // If the selected id is not in _currentRuns, no run is changed, but a rebuild is
                // still flagged below.
                var run = _currentRuns.Find(r => r.Id == EditModeManager.SelectedRunId);
                if (run != null)
                {
                    run.DrainSpacingFeet = spacingFeet;
                    GutterDataStore.SetRuns(_currentRuns);
                    _handler.RequestedAction = EditModeAction.SaveSettings;
                    _externalEvent.Raise();
                    // Setting _isRefreshing during the list refreshes keeps the selection handlers
                    // from reacting to changes made in code. It is cleared again before the run
                    // panel is refreshed.
                    _isRefreshing = true;
                    RefreshDrainPointList();
                    RefreshRunBadges(_currentRuns);
                    if (lstRuns != null)
                    {
                        lstRuns.Items.Refresh();// 刷新 UI 上的设置文字
                    }
                    _isRefreshing = false;
                    RefreshRunInfoPanel();
                }
            }
            // Every path through this handler leaves an automatic repair build flagged as pending.
            _pendingAutoRepairBuild = true;
        }
        
        /// <summary>
        /// Typed spacing values are committed when the text box loses focus.
        /// </summary>
        private void TxtDrainSpacing_LostFocus(object sender, System.Windows.RoutedEventArgs e)
        {
            CommitDrainSpacingMeters();
        }

        private void TxtDrainSpacing_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (e.Key == System.Windows.Input.Key.Return)
            {
                CommitDrainSpacingMeters();
                // Marking the event handled stops the Return key from routing any further once the
                // value is committed.
                e.Handled = true;
            }
        }
    }
}
