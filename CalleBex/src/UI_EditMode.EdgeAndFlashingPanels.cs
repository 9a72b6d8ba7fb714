/*
 * Drives the edit-mode window's edges panel and flashing panel. Edge buttons store a requested
 * action on _handler and raise _externalEvent, so the work runs later inside Revit's API context.
 * Edge list selection writes the chosen id into EditModeManager, highlights that edge as a line in
 * the 3D renderer, and refreshes the dependent list and info panels. _isRefreshing is raised
 * around programmatic list changes so selection handlers that check it return early.
 * RefreshFlashingPanel resets the shared _flashingFilter, restores it from the run's saved filter
 * fields or rebuilds it from the run's product, and then RebuildFlashingUi refills every combo,
 * the product list and the summary from that filter.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using DrateNex;
using CalleBex.Localization;

namespace CalleBex
{
    public partial class UI_EditMode
    {
        /*--------------------------------------------------------------------------
         * Grani (Edges)
         *--------------------------------------------------------------------------*/

        // ----------------------------------------------------------------
        // Edges panel: Add / Select (toggle)
        // ----------------------------------------------------------------

        private void BtnAddEdge_Click(object sender, RoutedEventArgs e)
        {
            // Clearing the flag marks this request as a single pick; BtnAddMultipleEdges_Click
            // raises the same PickEdge action with the flag set.
            _multiAddEdgesActive = false;
            _handler.RequestedAction = EditModeAction.PickEdge;
            // The handler reads RequestedAction when Revit runs the external event, so the action
            // must be assigned before Raise.
            _externalEvent.Raise();
        }

        private void BtnAddMultipleEdges_Click(object sender, RoutedEventArgs e)
        {
            _multiAddEdgesActive = true;
            _handler.RequestedAction = EditModeAction.PickEdge;
            _externalEvent.Raise();
        }

        private void BtnSelectEdge_Click(object sender, RoutedEventArgs e)
        {
            // Unlike the add buttons, this request leaves _multiAddEdgesActive as it is.
            _handler.RequestedAction = EditModeAction.SelectEdge;
            _externalEvent.Raise();
        }

        // ----------------------------------------------------------------
        // Edges panel: List interactions
        // ----------------------------------------------------------------

        private void LstEdges_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Programmatic changes to lstEdges happen while _isRefreshing is set, and returning
            // here stops them from feeding back into selection, highlight and renderer refreshes.
            if (_isRefreshing) return;
            var selected = lstEdges.SelectedItem as GutterEdge;
            if (selected != null)
            {
                EditModeManager.SelectedEdgeId = selected.Id;

                // Edges store their endpoints as separate coordinates, so the highlight line is
                // rebuilt from them each time.
                var start = new XYZ(selected.StartX, selected.StartY, selected.StartZ);
                var end = new XYZ(selected.EndX, selected.EndY, selected.EndZ);
                DcRenderCoreServices.SetHighlightLine(Line.CreateBound(start, end));

                // Refresh renderer data to update appendix
                EditModeManager.RefreshRendererData(true);
                _uiApp?.ActiveUIDocument?.RefreshActiveView();
            }
            else
            {
                // A cleared selection removes both the stored id and the 3D highlight, so neither
                // outlives the list selection.
                EditModeManager.SelectedEdgeId = null;
                DcRenderCoreServices.ClearHighlightLine();
                // Refresh renderer data to clear appendix
                EditModeManager.RefreshRendererData(true);
                _uiApp?.ActiveUIDocument?.RefreshActiveView();
            }

            // The drain-point list depends on the selected edge; the flag is raised around its
            // rebuild so selection events it triggers are ignored by handlers that check
            // _isRefreshing, this one included.
            _isRefreshing = true;
            RefreshDrainPointList();
            _isRefreshing = false;
            // These refreshes read EditModeManager.SelectedEdgeId, so they must run after it has
            // been updated above.
            RefreshEdgeInfoPanel();
            RefreshInfoPanel();
            UpdateButtonStates();
        }

        private void BtnDeleteEdgeRow_Click(object sender, RoutedEventArgs e)
        {
            // Each row's delete button carries its edge in Tag; clicking it first makes that edge
            // the selected one so the delete request targets the clicked row.
            var edge = (sender as Button)?.Tag as GutterEdge;
            if (edge != null && !string.IsNullOrEmpty(edge.Id))
            {
                // Ustaw aktywny element w oknie (jak przy kliknięciu w wiersz lub subtask)
                EditModeManager.SelectedEdgeId = edge.Id;
            }

            // Without a usable tag the request falls back to the existing selection, and with no
            // selection at all nothing is raised.
            if (string.IsNullOrEmpty(EditModeManager.SelectedEdgeId)) return;
            _handler.RequestedAction = EditModeAction.DeleteEdge;
            _externalEvent.Raise();
        }

        // ----------------------------------------------------------------
        // Edge selection helper
        // ----------------------------------------------------------------

        /// <summary>
        /// Selects a given edge and its parent run.
        /// </summary>
        private void SelectParentEdge(string edgeId)
        {
            if (string.IsNullOrEmpty(edgeId)) return;

            // The displayed list is searched first and then every stored edge, so an edge
            // belonging to a run that is not shown can still be selected.
            var edge = _currentEdges.Find(eg => eg.Id == edgeId);
            if (edge == null)
            {
                edge = GutterDataStore.GetEdges().Find(eg => eg.Id == edgeId);
                if (edge == null) return;
            }

            EditModeManager.SelectedEdgeId = edge.Id;

            // The flag covers the programmatic changes to lstRuns and lstEdges below, so their
            // SelectionChanged handlers return early; that is why this method does its own
            // highlighting and panel refresh afterwards.
            _isRefreshing = true;
            // The run is switched only when the edge names a parent run other than the current
            // one; edges without a parent run keep the current run.
            if (!string.IsNullOrEmpty(edge.ParentRunId) && edge.ParentRunId != EditModeManager.SelectedRunId)
            {
                // Switch to the run tab that owns this edge
                EditModeManager.SelectedRunId = edge.ParentRunId;
                var run = _currentRuns.Find(r => r.Id == edge.ParentRunId);
                if (run != null)
                    lstRuns.SelectedItem = run;

                // Refresh the edges list for the selected run and select the edge
                RefreshEdgeListForRun();
            }

            // The item is looked up by Id in the list's current ItemsSource, not taken from the
            // edge found above, because that object may have come from GutterDataStore rather than
            // the bound list.
            var src = lstEdges.ItemsSource as IEnumerable<GutterEdge>;
            if (src != null)
            {
                var targetEdge = src.FirstOrDefault(eg => eg.Id == edge.Id);
                if (targetEdge != null)
                    lstEdges.SelectedItem = targetEdge;
            }
            _isRefreshing = false;

            // Highlight the edge in the 3D view
            var start = new XYZ(edge.StartX, edge.StartY, edge.StartZ);
            var end = new XYZ(edge.EndX, edge.EndY, edge.EndZ);
            DcRenderCoreServices.SetHighlightLine(Line.CreateBound(start, end));

            // Update both info panels
            RefreshRunInfoPanel();
            RefreshEdgeInfoPanel();
        }

        /// <summary>
        /// Sets the drift badge, tooltip and label colour on an edge from its change kind. Every
        /// field is reset to the neutral look first, so an edge that no longer drifts loses its old
        /// badge, and an edge with no id, a null map or no entry in the map stays neutral.
        /// </summary>
        private static void ApplyEdgeGeometryDriftUiState(
            GutterEdge edge,
            IReadOnlyDictionary<string, GutterEdgeChangeTracker.EdgeChangeKind> driftByEdgeId)
        {
            if (edge == null)
            {
                return;
            }

            edge.GeometryDriftBadgeGlyph = string.Empty;
            edge.GeometryDriftBadgeBrush = Brushes.Transparent;
            edge.GeometryDriftTooltip = null;
            edge.DisplayLabelBrush = Brushes.Black;

            if (string.IsNullOrEmpty(edge.Id)
                || driftByEdgeId == null
                || !driftByEdgeId.TryGetValue(edge.Id, out var kind)) return;

            // GeometryChanged gets an orange arrow; EdgeMissing and RoofMissing share the crimson
            // cross and differ only in tooltip text. Any other kind keeps the neutral look set
            // above.
            switch (kind)
            {
                case GutterEdgeChangeTracker.EdgeChangeKind.GeometryChanged:
                    edge.GeometryDriftBadgeGlyph = "↔";
                    edge.GeometryDriftBadgeBrush = Brushes.DarkOrange;
                    edge.GeometryDriftTooltip = Strings.Get("Drift_Edge_Drifted");
                    edge.DisplayLabelBrush = Brushes.DarkOrange;
                    break;
                case GutterEdgeChangeTracker.EdgeChangeKind.EdgeMissing:
                    edge.GeometryDriftBadgeGlyph = "✖";
                    edge.GeometryDriftBadgeBrush = Brushes.Crimson;
                    edge.GeometryDriftTooltip = Strings.Get("Drift_Edge_Unresolved");
                    edge.DisplayLabelBrush = Brushes.Crimson;
                    break;
                case GutterEdgeChangeTracker.EdgeChangeKind.RoofMissing:
                    edge.GeometryDriftBadgeGlyph = "✖";
                    edge.GeometryDriftBadgeBrush = Brushes.Crimson;
                    edge.GeometryDriftTooltip = Strings.Get("Drift_Edge_RoofMissing");
                    edge.DisplayLabelBrush = Brushes.Crimson;
                    break;
            }
        }

        /// <summary>
        /// Reads the edge from GutterDataStore each time rather than from _currentEdges, so the
        /// panel shows stored values even for edges outside the displayed run.
        /// </summary>
        private void RefreshEdgeInfoPanel()
        {
            if (string.IsNullOrEmpty(EditModeManager.SelectedEdgeId))
            {
                txtEdgeId.Text = "—";
                txtEdgeLength.Text = "—";
                txtEdgeDrainCount.Text = "—";
                txtEdgeStart.Text = "—";
                txtEdgeEnd.Text = "—";
                txtStableRep.Text = "—";
                return;
            }

            var edges = GutterDataStore.GetEdges();
            var edge = edges.Find(eg => eg.Id == EditModeManager.SelectedEdgeId);
            // A selected id that no longer matches any stored edge shows the same dashes as having
            // no selection.
            if (edge == null)
            {
                txtEdgeId.Text = "—";
                txtEdgeLength.Text = "—";
                txtEdgeDrainCount.Text = "—";
                txtEdgeStart.Text = "—";
                txtEdgeEnd.Text = "—";
                txtStableRep.Text = "—";
                return;
            }

            // Count drain points for this edge
            var drainPts = GutterDataStore.GetDrainPoints();
            // The drain count covers every stored drain point whose ParentEdgeId equals this
            // edge's id.
            int drainCount = drainPts.FindAll(p => p.ParentEdgeId == edge.Id).Count;

            txtEdgeId.Text = edge.Id;
            txtEdgeLength.Text = FormatLength(edge.LengthFeet);
            txtEdgeDrainCount.Text = drainCount.ToString();
            // The invariant culture keeps a dot as the decimal separator whatever the user's
            // locale; for example a start X of 1.5 shows as "X: 1.500".
            txtEdgeStart.Text = string.Format(System.Globalization.CultureInfo.InvariantCulture, "X: {0:F3}  Y: {1:F3}  Z: {2:F3}",
                edge.StartX, edge.StartY, edge.StartZ);
            txtEdgeEnd.Text = string.Format(System.Globalization.CultureInfo.InvariantCulture, "X: {0:F3}  Y: {1:F3}  Z: {2:F3}",
                edge.EndX, edge.EndY, edge.EndZ);
            txtStableRep.Text = edge.RevitGeometryStableRepresentation;
        }

        /*--------------------------------------------------------------------------
         * Flashing panel
         *--------------------------------------------------------------------------*/

        private void RefreshFlashingPanel(GutterRun run)
        {
            // Resetting first means nothing from the previously shown run carries over into the
            // filter.
            _flashingFilter.Reset();

            // Persisted struct trzyma aktywne filtry (nawet ,,Wszystkie" -> null). Wyzwalane
            // zachowanie przy nowym zaznaczeniu - przywrócić to co użytkownik zostawił.
            // Starsze projekty mogą mieć produkt bez FlashingFilterPersisted=true - fallback: rekonstrukcja filtra z ProductId.
            bool shouldRestore = run != null
                && (run.FlashingFilterPersisted
                    || run.FlashingFilterThicknessMm.HasValue
                    || !string.IsNullOrWhiteSpace(run.FlashingFilterType)
                    || run.FlashingFilterTopAngleDeg.HasValue
                    || run.FlashingFilterTopAngleIsCustom
                    || run.FlashingFilterHeightMm.HasValue
                    || run.FlashingFilterHeightIsCustom
                    || !string.IsNullOrWhiteSpace(run.FlashingFilterColorName));

            // Restore happens when the run is marked as persisted or any single saved filter field
            // is set; a run with none of them falls through to rebuilding the filter from its
            // product.
            if (shouldRestore)
            {
                _flashingFilter.MaterialThicknessMm = run.FlashingFilterThicknessMm;
                _flashingFilter.FlashingType = run.FlashingFilterType;
                _flashingFilter.TopAngleDeg = run.FlashingFilterTopAngleDeg;
                // The saved top angle is restored as a numeric choice, never as custom text mode,
                // whatever the run had stored.
                _flashingFilter.TopAngleIsCustom = false; // restored from saved numeric selection, not custom text mode
                _flashingFilter.HeightMm = run.FlashingFilterHeightMm;
                _flashingFilter.HeightIsCustom = run.FlashingFilterHeightIsCustom;
                _flashingFilter.ColorName = run.FlashingFilterColorName;

                // Sanitize filter against runs loaded after the option list changed
                if (_flashingFilter.MaterialThicknessMm.HasValue
                    && !_flashingFilter.AvailableMaterialThicknesses().Any(v => NearlyEqualFlash(v, _flashingFilter.MaterialThicknessMm.Value)))
                    _flashingFilter.MaterialThicknessMm = null;

                if (!string.IsNullOrWhiteSpace(_flashingFilter.FlashingType)
                    && !_flashingFilter.AvailableFlashingTypes().Any(t => string.Equals(t, _flashingFilter.FlashingType, StringComparison.OrdinalIgnoreCase)))
                    _flashingFilter.FlashingType = null;

                if (_flashingFilter.TopAngleIsCustom && !_flashingFilter.TopAngleCustomAvailable())
                {
                    _flashingFilter.TopAngleIsCustom = false;
                    _flashingFilter.TopAngleDeg = null;
                }
                else if (_flashingFilter.TopAngleDeg.HasValue && !_flashingFilter.TopAngleIsCustom
                    && !_flashingFilter.AvailableTopAngles().Any(v => NearlyEqualFlash(v, _flashingFilter.TopAngleDeg.Value)))
                    _flashingFilter.TopAngleDeg = null;

                // A custom height survives only while the custom option is still available;
                // otherwise both the custom flag and the height are cleared.
                if (_flashingFilter.HeightIsCustom && !_flashingFilter.HeightCustomAvailable())
                {
                    _flashingFilter.HeightIsCustom = false;
                    _flashingFilter.HeightMm = null;
                }
                else if (_flashingFilter.HeightMm.HasValue && !_flashingFilter.HeightIsCustom
                    && !_flashingFilter.AvailableHeights().Any(v => NearlyEqualFlash(v, _flashingFilter.HeightMm.Value)))
                    _flashingFilter.HeightMm = null;

                if (!string.IsNullOrWhiteSpace(_flashingFilter.ColorName)
                    && !_flashingFilter.AvailableColors().Any(c => string.Equals(c, _flashingFilter.ColorName, StringComparison.OrdinalIgnoreCase)))
                    _flashingFilter.ColorName = null;
            }
            else if (run != null)
            {
                // Fallback dla bieżącego filtra: spróbować odtworzyć z aktualnego produktu
                var resolved = FlashingCatalog.FindById(run.FlashingProductId);
                if (resolved != null)
                {
                    _flashingFilter.MaterialThicknessMm = resolved.MaterialThicknessMm;
                    _flashingFilter.FlashingType = resolved.FlashingType;
                    _flashingFilter.ColorName = resolved.ColorName;
                    // A custom height stored on the run selects the custom height mode instead of
                    // the product's fixed height.
                    if (run.FlashingCustomHeightMm.HasValue)
                        _flashingFilter.HeightIsCustom = true;
                    else
                        _flashingFilter.HeightMm = resolved.HeightMm;
                    // The product's top angle is preferred, and the run's saved filter angle is
                    // used only when the product has none.
                    _flashingFilter.TopAngleDeg = resolved.TopAngleDeg != null
                        ? resolved.TopAngleDeg
                        : run.FlashingFilterTopAngleDeg;
                }
            }

            // The UI is rebuilt even for a null run, and that rebuild disables the panel.
            RebuildFlashingUi(run);
        }

        private void RebuildFlashingUi(GutterRun run)
        {
            // The previous flag value is saved and put back in finally, so a nested call does not
            // clear an outer caller's guard and an exception cannot leave the flag set.
            bool prev = _isRefreshingFlashingPanel;
            _isRefreshingFlashingPanel = true;
            try
            {
                // Thickness combo
                FillFlashCombo(cmbFlashMaterialThickness,
                               _flashingFilter.AvailableMaterialThicknesses().Select(v => (FormatFlashTag(v), FormatFlashMm(v) + " mm")),
                               _flashingFilter.MaterialThicknessMm is null ? FlashOptAll : FormatFlashTag(_flashingFilter.MaterialThicknessMm.Value),
                               false);

                // Flashing type — no custom option
                FillFlashCombo(cmbFlashType,
                               _flashingFilter.AvailableFlashingTypes().Select(v => (v, v)),
                               string.IsNullOrWhiteSpace(_flashingFilter.FlashingType) ? FlashOptAll : _flashingFilter.FlashingType,
                               false);

                // Top angle — no custom option
                FillFlashCombo(cmbFlashTopAngle,
                               _flashingFilter.AvailableTopAngles().Select(v => (FormatFlashTag(v), FormatFlashMm(v) + "°")),
                               _flashingFilter.TopAngleIsCustom ? FlashOptAll
                               : _flashingFilter.TopAngleDeg.HasValue ? FormatFlashTag(_flashingFilter.TopAngleDeg.Value) : FlashOptAll,
                               false);

                // Height — custom option when available
                FillFlashCombo(cmbFlashHeight,
                               _flashingFilter.AvailableHeights().Select(v => (FormatFlashTag(v), FormatFlashMm(v) + " mm")),
                               _flashingFilter.HeightIsCustom ? FlashOptCustom
                               : _flashingFilter.HeightMm.HasValue ? FormatFlashTag(_flashingFilter.HeightMm.Value) : FlashOptAll,
                               _flashingFilter.HeightCustomAvailable());

                FillFlashColorCombo(cmbFlashMaterial, _flashingFilter.AvailableColors(), _flashingFilter.ColorName);

                // The product combo is filled before the summary because the summary falls back to
                // the product combo's selected tag.
                UpdateFlashCustomValueBox(run);
                RebuildFlashingProductCombo(run);
                UpdateFlashingSelectedProductInfo(run);
                SetFlashingPanelEnabled(run != null);
            }
            finally
            {
                _isRefreshingFlashingPanel = prev;
            }
        }

        /// <summary>
        /// Lists every product matching the current filter, tagged with ProductId; when none match,
        /// a single disabled placeholder item is shown and selected.
        /// </summary>
        private void RebuildFlashingProductCombo(GutterRun run)
        {
            cmbFlashProduct.Items.Clear();
            var matches = _flashingFilter.Matches();
            if (matches.Count == 0)
            {
                cmbFlashProduct.Items.Add(new ComboBoxItem
                {
                    Content = Strings.Get("EditMode_Flashing_NoMatch"),
                    Tag = null,
                    IsEnabled = false
                });
                cmbFlashProduct.SelectedIndex = 0;
                return;
            }

            foreach (var p in matches)
                cmbFlashProduct.Items.Add(new ComboBoxItem
                {
                    Content = BuildFlashProductLabel(p, run?.FlashingCustomHeightMm),
                    Tag = p.ProductId
                });

            // Restore the run's saved selection (FlashingProductId), fallback to filter resolution
            string wantId = run?.FlashingProductId;
            // The run's saved product is kept when it is still among the matches. Otherwise the
            // first match whose type equals the saved type code is used, and only then the product
            // the filter resolves to.
            if (string.IsNullOrWhiteSpace(wantId) || !matches.Any(p => p.ProductId == wantId))
            {
                // Spróbować przywrócić produkt po zapisanym kodzie typu, nie z obecnego filtra.
                var savedTypeCode = run?.FlashingSelectedProductTypeCode;
                FlashingProduct retained = null;
                if (!string.IsNullOrWhiteSpace(savedTypeCode))
                {
                    retained = matches.FirstOrDefault(p => string.Equals(p.FlashingType, savedTypeCode, StringComparison.OrdinalIgnoreCase));
                }
                // Fallback: rozwiązać z obecnego filtra
                if (retained == null) retained = _flashingFilter.ResolveProduct();
                wantId = retained?.ProductId;
            }
            SetComboByTag(cmbFlashProduct, wantId);
        }

        /// <summary>
        /// Shows "-" when there is no run or the run does not generate flashing. Otherwise the
        /// run's saved product is used, then the combo's selection, then the filter's resolved
        /// product when the catalog has no entry.
        /// </summary>
        private void UpdateFlashingSelectedProductInfo(GutterRun run)
        {
            if (cntFlashSelectedProductSummary == null) return;

            if (run == null || !run.GenerateFlashing)
            {
                cntFlashSelectedProductSummary.Content = BuildSelectedProductInfoPlaceholder();
                return;
            }

            // Produkt zapisany w przebiegu, a gdy brak - z combo-box (tego, co widzi użytkownik)
            string productId = run.FlashingProductId;
            if (string.IsNullOrWhiteSpace(productId))
            {
                productId = ReadFlashTag(cmbFlashProduct);
            }

            // Gdy produktu nie ma w katalogu - rozwiązanie z filtra
            var product = FlashingCatalog.FindById(productId) ?? _flashingFilter.ResolveProduct();
            if (product == null)
            {
                cntFlashSelectedProductSummary.Content = BuildSelectedProductInfoPlaceholder();
                return;
            }

            cntFlashSelectedProductSummary.Content = BuildFlashProductLabel(product, run?.FlashingCustomHeightMm);
        }

        private static TextBlock BuildSelectedProductInfoPlaceholder()
        {
            return new TextBlock
            {
                // Empty placeholder is "-" (no translation)
                Text = "-",
                FontSize = 11
            };
        }

        /// <summary>
        /// Builds a one-line horizontal label: bold type, thickness, then either a customizable
        /// note or the height name, colour icon and name, custom height, top angle, and the grey
        /// italic product id, with grey separators between them.
        /// </summary>
        private static StackPanel BuildFlashProductLabel(FlashingProduct p, double? customHeightMm = null)
        {
            // One brush is shared by every separator and by the product id text.
            var sepBrush = new SolidColorBrush(System.Windows.Media.Color.FromRgb(0xAA, 0xAA, 0xAA));
            TextBlock Sep() => new TextBlock
            {
                Text = " - ",
                Foreground = sepBrush,
                FontSize = 11.5,
                VerticalAlignment = VerticalAlignment.Center
            };

            var panel = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };

            // Typ
            panel.Children.Add(new TextBlock
            {
                Text = p.FlashingType,
                FontWeight = FontWeights.Bold,
                FontSize = 11.5,
                VerticalAlignment = VerticalAlignment.Center
            });

            // Separator
            panel.Children.Add(Sep());

            // Thickness - formatting z przecinkiem dziesiętnym
            string thickTag = p.MaterialThicknessMm.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture).Replace('.', ',') + "mm";
            panel.Children.Add(new TextBlock
            {
                Text = thickTag,
                FontSize = 11.5,
                VerticalAlignment = VerticalAlignment.Center
            });

            // Height
            if (p.IsCustomizable)
            {
                panel.Children.Add(Sep());
                panel.Children.Add(new TextBlock
                {
                    Text = Strings.Get("EditMode_Flashing_Product_Customizable"),
                    FontStyle = FontStyles.Italic,
                    FontSize = 11.5,
                    VerticalAlignment = VerticalAlignment.Center
                });
            }
            else if (!string.IsNullOrWhiteSpace(p.HeightName))
            {
                panel.Children.Add(Sep());
                panel.Children.Add(new TextBlock
                {
                    Text = p.HeightName,
                    FontWeight = FontWeights.Bold,
                    FontSize = 11.5,
                    VerticalAlignment = VerticalAlignment.Center
                });
            }

            // Kolor (jeśli dostępny)
            if (!string.IsNullOrWhiteSpace(p.ColorName))
            {
                panel.Children.Add(Sep());
                var colorMark = FlashingCatalog.ColorMarkFor(p.ColorName);
                // The colour mark loses its "GMA." prefix and is padded to two digits, so a mark
                // such as "GMA.7" picks icon GMA07.png; a colour without a mark uses GMA00.
                var markSuffix = colorMark != null ? colorMark.Replace("GMA.", string.Empty).PadLeft(2, '0') : "00";
                panel.Children.Add(new Image
                {
                    Source = new System.Windows.Media.Imaging.BitmapImage(
                        new Uri($"pack://application:,,,/Garvetia;component/Resources/MaterialIcons/GMA{markSuffix}.png",
                                 UriKind.Absolute)),
                    Width = 14,
                    Height = 14,
                    Margin = new Thickness(0, 0, 3, 0),
                    VerticalAlignment = VerticalAlignment.Center
                });
                panel.Children.Add(new TextBlock
                {
                    Text = LocalizeFlashingColorName(p.ColorName),
                    FontSize = 11.5,
                    VerticalAlignment = VerticalAlignment.Center
                });
            }

            // Custom height (customizable products only)
            if (p.IsCustomizable && customHeightMm.HasValue && customHeightMm.Value > 0.001)
            {
                panel.Children.Add(Sep());
                string customHeightTag = Strings.Get("EditMode_Flashing_Product_CustomHeightPrefix")
                    + customHeightMm.Value.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture).Replace('.', ',') + "mm";
                panel.Children.Add(new TextBlock
                {
                    Text = customHeightTag,
                    FontSize = 11.5,
                    FontStyle = FontStyles.Italic,
                    VerticalAlignment = VerticalAlignment.Center
                });
            }

            // The top angle is shown only for fixed products; customizable ones skip it.
            if (!p.IsCustomizable && p.TopAngleDeg != null)
            {
                panel.Children.Add(Sep());
                string topAngleTag = p.TopAngleDeg.Value.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture).Replace('.', ',') + "°";
                panel.Children.Add(new TextBlock
                {
                    Text = topAngleTag,
                    FontSize = 11.5,
                    VerticalAlignment = VerticalAlignment.Center
                });
            }

            // Separator
            panel.Children.Add(Sep());

            // Article number (itempartnumber), italic + gray
            panel.Children.Add(new TextBlock
            {
                Text = p.ProductId,
                Foreground = sepBrush,
                FontStyle = FontStyles.Italic,
                FontSize = 11.5,
                VerticalAlignment = VerticalAlignment.Center
            });

            return panel;
        }

        /// <summary>
        /// The custom height box is enabled with a white background only in custom height mode;
        /// otherwise it is greyed with #EEE and emptied.
        /// </summary>
        private void UpdateFlashCustomValueBox(GutterRun run)
        {
            bool heightCustom = _flashingFilter.HeightIsCustom;
            txtFlashCustomValue.IsEnabled = heightCustom;
            txtFlashCustomValue.Background = heightCustom
                ? System.Windows.Media.Brushes.White
                : (System.Windows.Media.Brush)new System.Windows.Media.BrushConverter().ConvertFrom("#EEE");
            // The run's custom height is written with the invariant culture, so 120.5 shows as
            // "120.5" even though labels use a comma.
            txtFlashCustomValue.Text = heightCustom && run != null && run.FlashingCustomHeightMm.HasValue
                ? run.FlashingCustomHeightMm.Value.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture)
                : string.Empty;

            // The angle box follows the same enabled and grey rules as the height box but is
            // always left empty.
            bool topCustom = _flashingFilter.TopAngleIsCustom;
            txtFlashCustomTopAngle.IsEnabled = topCustom;
            txtFlashCustomTopAngle.Background = topCustom
                ? System.Windows.Media.Brushes.White
                : (System.Windows.Media.Brush)new System.Windows.Media.BrushConverter().ConvertFrom("#EEE");
            // Pole kąta niestandardowego nie jest wypełniane z danych przebiegu
            txtFlashCustomTopAngle.Text = string.Empty;
        }

        /// <summary>
        /// Disabling also greys both custom text boxes. Enabling leaves them as
        /// UpdateFlashCustomValueBox set them, since that runs earlier in RebuildFlashingUi.
        /// </summary>
        private void SetFlashingPanelEnabled(bool enabled)
        {
            cmbFlashMaterialThickness.IsEnabled = enabled;
            cmbFlashType.IsEnabled = enabled;
            cmbFlashTopAngle.IsEnabled = enabled;
            cmbFlashHeight.IsEnabled = enabled;
            cmbFlashMaterial.IsEnabled = enabled;
            cmbFlashProduct.IsEnabled = enabled;
            if (!enabled)
            {
                txtFlashCustomValue.IsEnabled = false;
                txtFlashCustomValue.Background = (System.Windows.Media.Brush)new System.Windows.Media.BrushConverter().ConvertFrom("#EEE");
                txtFlashCustomTopAngle.IsEnabled = false;
                txtFlashCustomTopAngle.Background = (System.Windows.Media.Brush)new System.Windows.Media.BrushConverter().ConvertFrom("#EEE");
            }
        }

        /// <summary>
        /// Refills one filter combo and selects an item by tag. The "All" item is left out only
        /// when there is exactly one option and no custom item, and in that case the single option
        /// is selected whatever selectedTag says; a null selectedTag selects "All".
        /// </summary>
        private void FillFlashCombo(System.Windows.Controls.ComboBox combo, IEnumerable<(string Tag, string Display)> options, string selectedTag, bool includeCustom)
        {
            combo.Items.Clear();
            // The options are materialized once so they can be counted and then enumerated without
            // running the source twice.
            var list = options.ToList();
            // If there's only one option available for this dropdown, don't show an "All" item
            bool singleOption = list.Count == 1 && !includeCustom;

            // "All" item na górze (only if more than one option)
            if (!singleOption)
            {
                combo.Items.Add(new ComboBoxItem { Content = Strings.Get("EditMode_Flashing_OptionAll"), Tag = FlashOptAll });
            }
            foreach (var (tag, display) in list)
                combo.Items.Add(new ComboBoxItem { Content = display, Tag = tag });

            if (includeCustom)
                combo.Items.Add(new ComboBoxItem { Content = Strings.Get("EditMode_Flashing_OptionCustom"), Tag = FlashOptCustom });

            SetComboByTag(combo, singleOption ? list[0].Tag : selectedTag ?? FlashOptAll);
        }
    }
}
