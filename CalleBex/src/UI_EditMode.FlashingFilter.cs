/*
 * Drives the flashing section of the edit-mode window and the window's own chrome. Flashing combos
 * and custom-value boxes update the shared _flashingFilter, then CommitFlashingSelection copies
 * that filter and the resolved catalog product onto the selected GutterRun. PersistFlashingChange
 * then saves all runs, refreshes the lists and raises the external event. Each handler first
 * returns when a refresh flag is set or no run is selected, so programmatic rebuilds never write
 * back. The product combo instead writes a chosen product id straight to the run. The remaining
 * members forward run-panel control events to their handlers, turn border hit tests into resize
 * codes, drag the window from its header, and cancel an active pick by posting Escape to the
 * host's main window.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using static CalleBex.WindowHelper;
namespace CalleBex
{
    public partial class UI_EditMode : Window, IActionButtonsPanelHost, IComponentsListPanelHost, IEdgesListPanelHost, IFlashingPanelHost, IOptionsPanelHost, IPointsListPanelHost, IRunsListPanelHost, IDownpipePanelHost, IGutterRunPanelHost, IDebugPanelHost
    {
        /// <summary>
        /// Rebuilds the color combo from scratch. Colors are sorted by the number in their catalog
        /// mark, an "All" entry is added only when there is more than one color, and the selection
        /// is restored by tag. Each color row shows the mark number, a swatch image and the
        /// localized name, while the item's Tag keeps the raw color key for the selection handlers.
        /// </summary>
        private void FillFlashColorCombo(ComboBox combo, IReadOnlyList<string> colorNames, string selectedColorName)
        {
            // Clearing first means repeated calls never duplicate rows. Callers are expected to
            // hold a refresh guard so that the selection change this causes does not reach
            // CmbFlashMaterial_SelectionChanged as a user edit.
            combo.Items.Clear();

            // OrderBy is stable, so colors with the same sort key keep their input order.
            List<string> orderedColors = colorNames
                .OrderBy(c =>
                {
                    string mark = FlashingCatalog.ColorMarkFor(c);
                    // The sort key is the mark with its "GMA." prefix removed, parsed as an
                    // integer. For example, "GMA.3" sorts as 3. A missing or non-numeric mark
                    // sorts as 9, so with marks 2, 12 and one unmarked color, the order is 2, then
                    // the unmarked color, then 12.
                    return mark != null && int.TryParse(mark.Replace("GMA.", string.Empty), out int n) ? n : 9;
                })
                .ToList();
            // With a single color there is nothing to filter, so the "All" sentinel is left out
            // and that color is selected directly below.
            bool hasOneColor = orderedColors.Count == 1;
            if (!hasOneColor)
            {
                combo.Items.Add(new ComboBoxItem
                {
                    Content = Localization.Strings.Get("EditMode_Flashing_OptionAll"),
                    Tag = FlashOptAll
                });
            }
            foreach (string colorName in orderedColors)
            {
                string colorMark = FlashingCatalog.ColorMarkFor(colorName);
                // The two-digit form names the swatch resource. For example, "GMA.3" becomes "03"
                // and loads GMA03.png. A color without a mark falls back to "00".
                string materialImageNumber = colorMark != null
                    ? colorMark.Replace("GMA.", string.Empty).PadLeft(2, '0')
                    : "00";
                // The shown number drops leading zeros but keeps at least one digit. "GMA.03"
                // shows "3", "GMA.0" trims to an empty string and is padded back to "0", and a
                // missing mark shows "0".
                string materialNumberText = colorMark != null
                    ? colorMark.Replace("GMA.", string.Empty).TrimStart('0').PadLeft(1, '0')
                    : "0";
                var row = new StackPanel { Orientation = Orientation.Horizontal };
                row.Children.Add(new TextBlock
                {
                    Text = materialNumberText,
                    Width = ResizeBorderThickness,
                    TextAlignment = TextAlignment.Center,
                    Margin = new Thickness(0, 0, 4, 0),
                    Foreground = new SolidColorBrush(Color.FromRgb(0x66, 0x66, 0x66)),
                    VerticalAlignment = VerticalAlignment.Center
                });
                if (materialImageNumber != null)
                {
                    // The pack URI is resolved when the image loads, so a mark with no matching
                    // resource file still produces a row, just with an empty swatch.
                    var swatch = new Image
                    {
                        Source = new BitmapImage(new Uri(
                            "pack://application:,,,/Garvetia;component/Resources/MaterialIcons/GMA" + materialImageNumber + ".png",
                            UriKind.Absolute)),
                        Width = 16,
                        Height = 16,
                        Margin = new Thickness(0, 0, 6, 0)
                    };
                    row.Children.Add(swatch);
                }
                row.Children.Add(new TextBlock
                {
                    Text = LocalizeFlashingColorName(colorName),
                    VerticalAlignment = VerticalAlignment.Center
                });
                // The Tag holds the unlocalized color key, which ReadFlashTag returns and
                // FlashingCatalog.ColorMarkFor consumes. Only the visible text is translated.
                combo.Items.Add(new ComboBoxItem { Content = row, Tag = colorName });
            }
            // A single color is always selected whatever was requested. Otherwise a blank request
            // selects "All", and any other name is matched against the item tags by SetComboByTag.
            string selectedTag = hasOneColor
                ? orderedColors[0]
                : (string.IsNullOrWhiteSpace(selectedColorName) ? FlashOptAll : selectedColorName);
            SetComboByTag(combo, selectedTag);
        }
        private static string ReadFlashTag(ComboBox combo)
        {
            // Returns null when the combo is null, has no selection, or its item's Tag is not a
            // string, so callers must handle null as well as the sentinels.
            return (combo?.SelectedItem as ComboBoxItem)?.Tag as string;
        }
        private static string FormatFlashTag(double value)
        {
            // The invariant culture and "0.###" give tags such as "1.5" or "90" in every locale,
            // matching the invariant parse in ParseFlashTagDouble. Digits beyond three decimals
            // are rounded away.
            return value.ToString("0.###", CultureInfo.InvariantCulture);
        }
        private static string FormatFlashMm(double value)
        {
            return value.ToString("0.###", CultureInfo.InvariantCulture);
        }
        private static bool NearlyEqualFlash(double a, double b)
        {
            // Uses an absolute tolerance of 1e-9, which suits millimetre and degree values of
            // ordinary size.
            return Math.Abs(a - b) < 1e-9;
        }
        private static string FormatColorLabel(string colorName)
        {
            // Null becomes an empty string and whitespace-only input is returned unchanged, so
            // Substring never runs on an empty string.
            if (string.IsNullOrWhiteSpace(colorName))
            {
                return colorName ?? string.Empty;
            }
            // Only the first character is upper-cased with the invariant culture; "light grey"
            // becomes "Light grey".
            return char.ToUpperInvariant(colorName[0]) + colorName.Substring(1);
        }
        /// <summary>
        /// Returns the localized display label for a codebase color key (lower-cased
        /// English, matching <c>FlashingProduct.ColorName</c>). Falls back to the
        /// key with its first letter capitalized if no translation is loaded.
        /// </summary>
        private static string LocalizeFlashingColorName(string colorName)
        {
            if (string.IsNullOrWhiteSpace(colorName))
            {
                return colorName ?? string.Empty;
            }
            // Keys are matched after trimming and lower-casing, so " White " and "WHITE" both map
            // to EditMode_Material_3. Unknown colors get the capitalized key as their label.
            string key = FlashingColorLocalizationKey(colorName);
            if (string.IsNullOrWhiteSpace(key))
            {
                return FormatColorLabel(colorName);
            }
            string combined = Localization.Strings.Get(key);
            // A lookup that returns the key itself, or nothing, is treated as a missing
            // translation.
            if (string.IsNullOrWhiteSpace(combined) || string.Equals(combined, key, StringComparison.Ordinal))
            {
                return FormatColorLabel(colorName);
            }
            // Translations are expected in the form "number - name". For a value such as "3 -
            // White", sep is 1 and the label becomes "White", because the number is already shown
            // in its own column of the combo row.
            int sep = combined.IndexOf(" - ", StringComparison.Ordinal);
            // With no separator, or with nothing after it, the whole translated string is used.
            if (sep < 0 || sep + 3 >= combined.Length)
            {
                return combined;
            }
            return combined.Substring(sep + 3);
        }
        /// <summary>
        /// Maps each codebase color key to its dedicated localization key. Coloured
        /// items use the <c>EditMode_Material_{n}</c> strings; "Custom
        /// colour" uses the <c>EditMode_Material_0</c> entry.
        /// </summary>
        private static string FlashingColorLocalizationKey(string colorName)
        {
            // colorName must be non-null here because Trim is called on it;
            // LocalizeFlashingColorName filters out null and blank names before calling.
            switch (colorName.Trim().ToLowerInvariant())
            {
                case "custom colour":     return "EditMode_Material_0";
                case "uncoated aluminium": return "EditMode_Material_1";
                case "black":             return "EditMode_Material_2";
                case "white":             return "EditMode_Material_3";
                case "light grey":        return "EditMode_Material_4";
                case "dark grey":         return "EditMode_Material_5";
                case "brown":             return "EditMode_Material_6";
                case "red":               return "EditMode_Material_7";
                case "silver metallic":   return "EditMode_Material_8";
                case "matte black":       return "EditMode_Material_9";
                default:                  return null;
            }
        }
        /// <summary>
        /// Parses a combo item <see cref="ComboBoxItem.Tag"/> string as a double,
        /// returning null for the "All" / "Custom" sentinels (and for any tag that
        /// fails <see cref="double.TryParse(string, NumberStyles, IFormatProvider, out double)"/>).
        /// </summary>
        private static double? ParseFlashTagDouble(string tag)
        {
            // Blank tags and both sentinels mean "no constraint", so the filter field becomes null
            // rather than a number.
            if (string.IsNullOrWhiteSpace(tag)
                || tag == FlashOptAll
                || tag == FlashOptCustom)
            {
                return null;
            }
            // Parsing uses the invariant culture to match FormatFlashTag. A tag that does not
            // parse also yields null, which clears that filter field.
            if (!double.TryParse(tag, NumberStyles.Float, CultureInfo.InvariantCulture, out double parsed))
            {
                return null;
            }
            return parsed;
        }
        /// <summary>
        /// Shared selection-changed handler for the thickness / type /
        /// top-angle / height combos. Suppressed during programmatic refreshes
        /// (driven by <see cref="RebuildFlashingUi"/>) by the
        /// <c>_isRefreshingFlashingPanel</c> guard — without it the value-changed
        /// path would call back into <see cref="PersistFlashingChange"/>, saving the
        /// runs and raising the external event each time the inspector is redrawn.
        /// </summary>
        private void FlashingFilter_Changed(object sender, SelectionChangedEventArgs e)
        {
            // _isRefreshing covers general refreshes, including the one PersistFlashingChange
            // wraps around RefreshComponentList; _isRefreshingFlashingPanel covers flashing
            // rebuilds.
            if (_isRefreshing || _isRefreshingFlashingPanel)
            {
                return;
            }
            if (string.IsNullOrEmpty(EditModeManager.SelectedRunId))
            {
                return;
            }
            // The filter only applies to the run currently selected in EditModeManager. If that id
            // no longer matches a loaded run, the change is dropped.
            GutterRun run = _currentRuns.Find(r => r.Id == EditModeManager.SelectedRunId);
            if (run == null)
            {
                return;
            }
            var combo = sender as ComboBox;
            string tag = ReadFlashTag(combo);
            // The four combos share this handler, so the sender is matched by reference to decide
            // which filter field to update. A sender that matches none of them still commits and
            // rebuilds with the filter unchanged.
            if (ReferenceEquals(combo, cmbFlashMaterialThickness))
            {
                _flashingFilter.MaterialThicknessMm = ParseFlashTagDouble(tag);
            }
            else if (ReferenceEquals(combo, cmbFlashType))
            {
                // "All" clears the type constraint; any other tag is stored as the type code
                // itself.
                _flashingFilter.FlashingType = (tag == FlashOptAll) ? null : tag;
            }
            else if (ReferenceEquals(combo, cmbFlashTopAngle))
            {
                // "Custom" sets the flag and clears the numeric angle. The angle value itself
                // comes later from CommitFlashCustomTopAngle.
                if (tag == FlashOptCustom)
                {
                    _flashingFilter.TopAngleIsCustom = true;
                    _flashingFilter.TopAngleDeg = null;
                }
                else
                {
                    _flashingFilter.TopAngleIsCustom = false;
                    _flashingFilter.TopAngleDeg = ParseFlashTagDouble(tag);
                }
            }
            else if (ReferenceEquals(combo, cmbFlashHeight))
            {
                // Choosing a custom height also turns off a custom top angle, so the two custom
                // modes are never set together by this path. The top-angle value itself is left as
                // it was.
                if (tag == FlashOptCustom)
                {
                    _flashingFilter.HeightIsCustom = true;
                    _flashingFilter.HeightMm = null;
                    _flashingFilter.TopAngleIsCustom = false;
                }
                else
                {
                    _flashingFilter.HeightIsCustom = false;
                    _flashingFilter.HeightMm = ParseFlashTagDouble(tag);
                }
            }
            // Committing before rebuilding means the rebuilt combos reflect the product just
            // resolved from the updated filter.
            CommitFlashingSelection(run);
            RebuildFlashingUi(run);
        }
        /// <summary>
        /// Handles color (material) changes. Stores the choice in the filter and in
        /// <see cref="GutterRun.FlashingMaterialMark"/>, commits the selection and
        /// refreshes the run UI.
        /// </summary>
        private void CmbFlashMaterial_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_isRefreshing || _isRefreshingFlashingPanel)
            {
                return;
            }
            if (string.IsNullOrEmpty(EditModeManager.SelectedRunId))
            {
                return;
            }
            GutterRun run = _currentRuns.Find(r => r.Id == EditModeManager.SelectedRunId);
            if (run == null)
            {
                return;
            }
            string selectedColor = ReadFlashTag(cmbFlashMaterial);
            // "All" clears both the color filter and the run's material mark. Any specific color
            // is stored by key, and its catalog mark is stored on the run.
            if (selectedColor == FlashOptAll)
            {
                _flashingFilter.ColorName = null;
                run.FlashingMaterialMark = null;
            }
            else
            {
                _flashingFilter.ColorName = selectedColor;
                run.FlashingMaterialMark = FlashingCatalog.ColorMarkFor(selectedColor);
            }
            // CommitFlashingSelection recomputes FlashingMaterialMark from the filter color, or
            // from the resolved product's color when the filter has none, so the value set just
            // above can be replaced.
            CommitFlashingSelection(run);
            RebuildFlashingUi(run);
        }
        /// <summary>
        /// Handles user-driven changes of the curated-product dropdown (combo B).
        /// Selecting a row sets <see cref="GutterRun.FlashingProductId"/>; an item
        /// without a product id is ignored. The change persists through
        /// <see cref="PersistFlashingChange"/>.
        /// </summary>
        private void CmbFlashProduct_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_isRefreshing || _isRefreshingFlashingPanel)
            {
                return;
            }
            if (string.IsNullOrEmpty(EditModeManager.SelectedRunId))
            {
                return;
            }
            GutterRun run = _currentRuns.Find(r => r.Id == EditModeManager.SelectedRunId);
            if (run == null)
            {
                return;
            }
            string productId = ReadFlashTag(cmbFlashProduct);
            // Items without a product id, such as placeholder rows, leave the run unchanged and
            // nothing is saved.
            if (string.IsNullOrWhiteSpace(productId))
            {
                return;
            }
            // Unlike CommitFlashingSelection, the product is taken directly from the combo rather
            // than resolved from the filter. Custom height is not cleared and the flashing UI is
            // not rebuilt here.
            run.FlashingProductId = productId;
            FlashingProduct picked = FlashingCatalog.FindById(productId);
            run.FlashingSelectedProductTypeCode = picked?.FlashingType;
            // The material mark follows the filter color when one is chosen; otherwise it follows
            // the picked product's color. If the id is not in the catalog, picked is null and the
            // mark comes only from the filter.
            string effectiveColor = _flashingFilter.ColorName;
            if (string.IsNullOrWhiteSpace(effectiveColor)) {
                effectiveColor = picked?.ColorName;
            }

            // The filter state is mirrored onto the run just as in CommitFlashingSelection, so
            // reloading the run restores the same dropdown state.
            run.FlashingFilterThicknessMm = _flashingFilter.MaterialThicknessMm;
            run.FlashingFilterType = _flashingFilter.FlashingType;
            run.FlashingFilterTopAngleDeg = _flashingFilter.TopAngleDeg;
            run.FlashingFilterTopAngleIsCustom = _flashingFilter.TopAngleIsCustom;
            run.FlashingFilterHeightMm = _flashingFilter.HeightMm;
            run.FlashingFilterHeightIsCustom = _flashingFilter.HeightIsCustom;
            run.FlashingFilterColorName = _flashingFilter.ColorName;
            run.FlashingMaterialMark = FlashingCatalog.ColorMarkFor(effectiveColor);
            run.FlashingFilterPersisted = true;
            UpdateFlashingSelectedProductInfo(run);
            PersistFlashingChange();
        }
        private void TxtFlashCustomValue_LostFocus(object sender, RoutedEventArgs e)
        {
            CommitFlashCustomValue();
        }
        private void TxtFlashCustomValue_KeyDown(object sender, KeyEventArgs e)
        {
            // Enter commits and is marked handled so it does not also trigger other Enter
            // handling. Other keys fall through to normal text editing.
            if (e.Key == Key.Enter)
            {
                CommitFlashCustomValue();
                e.Handled = true;
            }
        }
        private void CommitFlashCustomValue()
        {
            if (_isRefreshing || _isRefreshingFlashingPanel)
            {
                return;
            }
            if (string.IsNullOrEmpty(EditModeManager.SelectedRunId))
            {
                return;
            }
            GutterRun run = _currentRuns.Find(r => r.Id == EditModeManager.SelectedRunId);
            if (run == null)
            {
                return;
            }
            // The text box value only counts while the height filter is in Custom mode; otherwise
            // typing has no effect.
            if (!_flashingFilter.HeightIsCustom)
            {
                return;
            }
            string text = txtFlashCustomValue?.Text?.Trim();
            // Parsing uses the invariant culture, so "12,5" fails. Empty or unparsable text is
            // discarded, and UpdateFlashCustomValueBox rewrites the box from the run.
            if (string.IsNullOrEmpty(text) || !double.TryParse(text, NumberStyles.Float,
                CultureInfo.InvariantCulture, out double parsed))
            {
                UpdateFlashCustomValueBox(run);
                return;
            }
            (double Min, double Max)? range = _flashingFilter.CustomHeightRange();
            if (range.HasValue)
            {
                // When the filter reports a range, the value is clamped to it. For example, with a
                // range of 20 to 150, typing 200 stores 150 and typing 5 stores 20. Without a
                // range, the value is stored as typed.
                parsed = Math.Max(range.Value.Min, Math.Min(range.Value.Max, parsed));
            }
            // The custom height lives on the run, not in the filter. CommitFlashingSelection keeps
            // it because HeightIsCustom is true at this point.
            run.FlashingCustomHeightMm = parsed;
            CommitFlashingSelection(run);
            RebuildFlashingUi(run);
        }
        private void TxtFlashCustomTopAngle_LostFocus(object sender, RoutedEventArgs e)
        {
            CommitFlashCustomTopAngle();
        }
        private void TxtFlashCustomTopAngle_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                CommitFlashCustomTopAngle();
                e.Handled = true;
            }
        }
        private void CommitFlashCustomTopAngle()
        {
            if (_isRefreshing || _isRefreshingFlashingPanel)
            {
                return;
            }
            if (string.IsNullOrEmpty(EditModeManager.SelectedRunId))
            {
                return;
            }
            GutterRun run = _currentRuns.Find(r => r.Id == EditModeManager.SelectedRunId);
            if (run == null)
            {
                return;
            }
            // Ignored unless the top-angle filter is in Custom mode.
            if (!_flashingFilter.TopAngleIsCustom)
            {
                return;
            }
            string text = txtFlashCustomTopAngle?.Text?.Trim();
            if (string.IsNullOrEmpty(text) || !double.TryParse(text, NumberStyles.Float,
                CultureInfo.InvariantCulture, out double parsed))
            {
                // Invalid angle text is discarded and the custom value box is rewritten from the
                // run.
                UpdateFlashCustomValueBox(run);
                return;
            }
            (double Min, double Max)? range = _flashingFilter.CustomTopAngleRange();
            if (range.HasValue)
            {
                // Clamped in the same way as the custom height, but against the top-angle range.
                parsed = Math.Max(range.Value.Min, Math.Min(range.Value.Max, parsed));
            }
            // The angle is stored in the filter before committing, which copies it to the run.
            _flashingFilter.TopAngleDeg = parsed;
            CommitFlashingSelection(run);
            RebuildFlashingUi(run);
        }
        /// <summary>
        /// Persists the current dropdown state into the run. Updates both layers:
        /// <see cref="GutterRun.FlashingProductId"/> (which catalog row to use) and the
        /// individual <c>FlashingFilter*</c> columns that mirror
        /// <see cref="FlashingFilterState"/> (including the "Custom" flags for
        /// top angle and height), then saves through <see cref="PersistFlashingChange"/>.
        /// </summary>
        private void CommitFlashingSelection(GutterRun run)
        {
            // ResolveProduct picks the catalog product that matches the current filter. When none
            // matches, picked is null and the run's product id is cleared.
            FlashingProduct picked = _flashingFilter.ResolveProduct();
            run.FlashingProductId = picked?.ProductId;
            // A stored custom height only survives while the height filter is in Custom mode;
            // leaving Custom discards it.
            if (!_flashingFilter.HeightIsCustom)
            {
                run.FlashingCustomHeightMm = null;
            }
            // An explicit color filter wins for the material mark. With "All", the resolved
            // product's color is used, and with no product the mark becomes whatever ColorMarkFor
            // returns for null.
            string effectiveColor = _flashingFilter.ColorName;
            if (string.IsNullOrWhiteSpace(effectiveColor)) {
                effectiveColor = picked?.ColorName;
            }
            run.FlashingMaterialMark = FlashingCatalog.ColorMarkFor(effectiveColor);
            run.FlashingFilterThicknessMm = _flashingFilter.MaterialThicknessMm;
            run.FlashingFilterType = _flashingFilter.FlashingType;
            run.FlashingFilterTopAngleDeg = _flashingFilter.TopAngleDeg;
            run.FlashingFilterTopAngleIsCustom = _flashingFilter.TopAngleIsCustom;
            run.FlashingFilterHeightMm = _flashingFilter.HeightMm;
            run.FlashingFilterHeightIsCustom = _flashingFilter.HeightIsCustom;
            run.FlashingFilterColorName = _flashingFilter.ColorName;
            // Marks the run as carrying a saved filter state.
            run.FlashingFilterPersisted = true;
            // The product type code is refreshed only when a product id is set. If no product
            // resolved, the previous type code stays on the run.
            if (!string.IsNullOrWhiteSpace(run.FlashingProductId))
            {
                FlashingProduct productForRun = FlashingCatalog.FindById(run.FlashingProductId);
                run.FlashingSelectedProductTypeCode = productForRun?.FlashingType;
            }
            PersistFlashingChange();
        }
        private void PersistFlashingChange()
        {
            // Every loaded run is written back, not only the selected one.
            GutterDataStore.SetRuns(_currentRuns);
            // _isRefreshing is raised while the component list is rebuilt, so selection events
            // fired by that rebuild return early in the handlers above. It is then restored to its
            // previous value rather than set to false, so a refresh already in progress stays
            // guarded.
            bool prevRefreshing = _isRefreshing;
            _isRefreshing = true;
            RefreshComponentList();
            _isRefreshing = prevRefreshing;
            RefreshRunBadges(_currentRuns);
            lstRuns?.Items.Refresh();
            RefreshRunInfoPanel();
            UpdateButtonStates();
            // The external event carries a single requested action. With auto-repair on, it asks
            // for the run to be rebuilt; otherwise it only asks for settings to be saved. The
            // action must be set before Raise so the handler sees it.
            if (EditModeManager.AutoRepairRunOnDrift)
            {
                _handler.RequestedAction = EditModeAction.BuildRepairRun;
            }
            else
            {
                _handler.RequestedAction = EditModeAction.SaveSettings;
            }
            _externalEvent.Raise();
        }
        private void BtnResetFlashingFilters_Click(object sender, RoutedEventArgs e)
        {
            if (_isRefreshing || _isRefreshingFlashingPanel)
            {
                return;
            }
            if (string.IsNullOrEmpty(EditModeManager.SelectedRunId))
            {
                return;
            }
            GutterRun run = _currentRuns.Find(r => r.Id == EditModeManager.SelectedRunId);
            if (run == null)
            {
                return;
            }
            // Clears the filter and every mirrored filter column on the run. FlashingProductId and
            // the custom height are left as they were.
            _flashingFilter.Reset();
            run.FlashingFilterThicknessMm = null;
            run.FlashingFilterType = null;
            run.FlashingFilterTopAngleDeg = null;
            run.FlashingFilterTopAngleIsCustom = false;
            run.FlashingFilterHeightMm = null;
            run.FlashingFilterHeightIsCustom = false;
            run.FlashingFilterColorName = null;
            run.FlashingFilterPersisted = true;
            // The UI is rebuilt from the cleared filter before saving, so the rebuild's own combo
            // changes are handled while the refresh guard is active.
            RebuildFlashingUi(run);
            PersistFlashingChange();
        }
        /// <summary>
        /// These forwarding properties let the handlers keep using control names while the controls
        /// themselves live in runPanel; each read goes to the panel's current control.
        /// </summary>
        private ComboBox cmbGutterCrossSection => runPanel.cmbGutterCrossSection;
        private ComboBox cmbDownpipeCrossSection => runPanel.cmbDownpipeCrossSection;
        private TextBox txtMinSlopePercent => runPanel.txtMinSlopePercent;
        private Slider sliderDrainSpacing => runPanel.sliderDrainSpacing;
        private TextBox txtDrainSpacing => runPanel.txtDrainSpacing;
        private Slider sliderHorizontalOffset => runPanel.sliderHorizontalOffset;
        private TextBox txtHorizontalOffset => runPanel.txtHorizontalOffset;
        private Slider sliderVerticalOffset => runPanel.sliderVerticalOffset;
        private TextBox txtVerticalOffset => runPanel.txtVerticalOffset;
        private Slider sliderStartExtension => runPanel.sliderStartExtension;
        private TextBox txtStartExtension => runPanel.txtStartExtension;
        private Slider sliderEndExtension => runPanel.sliderEndExtension;
        private TextBox txtEndExtension => runPanel.txtEndExtension;
        private CheckBox chkApplyMaterial => runPanel.chkApplyMaterial;
        private CheckBox chkShowBrackets => runPanel.chkShowBrackets;
        private CheckBox chkSetEqualEndDistanceForBrackets => runPanel.chkSetEqualEndDistanceForBrackets;
        private TextBox txtBracketEndDistance => runPanel.txtBracketEndDistance;
        private CheckBox chkShowSupportRods => runPanel.chkShowSupportRods;
        private CheckBox chkShowGutterBracketSpacer => runPanel.chkShowGutterBracketSpacer;
        private CheckBox chkShowDownpipeBracketSpacer => runPanel.chkShowDownpipeBracketSpacer;
        private CheckBox chkShowLadderSupport => runPanel.chkShowLadderSupport;
        private ComboBox cmbRunMaterial => runPanel.cmbRunMaterial;
        /// <summary>
        /// The run panel uses this to skip its own handling while the window is refreshing.
        /// </summary>
        bool IGutterRunPanelHost.IsRefreshingGutterPanel => _isRefreshing;
        void IGutterRunPanelHost.OnGutterComboSelectionChanged(ComboBox source, SelectionChangedEventArgs e)
        {
            // Run-panel events are routed by matching the source control by reference. The first
            // match handles the event, and an unmatched source is ignored.
            if (ReferenceEquals(source, cmbGutterCrossSection)) { CmbGutterCrossSection_SelectionChanged(source, e); return; }
            if (ReferenceEquals(source, cmbDownpipeCrossSection)) { CmbDownpipeCrossSection_SelectionChanged(source, e); return; }
            if (ReferenceEquals(source, cmbRunMaterial)) { CmbRunMaterial_SelectionChanged(source, e); }
        }
        void IGutterRunPanelHost.OnGutterCheckChanged(CheckBox source, RoutedEventArgs e)
        {
            if (ReferenceEquals(source, chkApplyMaterial)) { ChkApplyMaterial_Changed(source, e); return; }
            if (ReferenceEquals(source, chkShowBrackets)) { ChkShowBrackets_Changed(source, e); return; }
            if (ReferenceEquals(source, chkSetEqualEndDistanceForBrackets)) { ChkSetEqualEndDistanceForBrackets_Changed(source, e); return; }
            if (ReferenceEquals(source, chkShowSupportRods)) { ChkShowSupportRods_Changed(source, e); return; }
            if (ReferenceEquals(source, chkShowGutterBracketSpacer)) { ChkShowGutterBracketSpacer_Changed(source, e); return; }
            if (ReferenceEquals(source, chkShowDownpipeBracketSpacer)) { ChkShowDownpipeBracketSpacer_Changed(source, e); return; }
            if (ReferenceEquals(source, chkShowLadderSupport)) { ChkShowLadderSupport_Changed(source, e); }
        }
        void IGutterRunPanelHost.OnGutterTextLostFocus(TextBox source, RoutedEventArgs e)
        {
            if (ReferenceEquals(source, txtMinSlopePercent)) { TxtMinSlopePercent_LostFocus(source, e); return; }
            if (ReferenceEquals(source, txtHorizontalOffset)) { TxtHorizontalOffset_LostFocus(source, e); return; }
            if (ReferenceEquals(source, txtVerticalOffset)) { TxtVerticalOffset_LostFocus(source, e); return; }
            if (ReferenceEquals(source, txtStartExtension)) { TxtStartExtension_LostFocus(source, e); return; }
            if (ReferenceEquals(source, txtEndExtension)) { TxtEndExtension_LostFocus(source, e); return; }
            if (ReferenceEquals(source, txtDrainSpacing)) { TxtDrainSpacing_LostFocus(source, e); return; }
            if (ReferenceEquals(source, txtBracketEndDistance)) { TxtBracketEndDistance_LostFocus(source, e); }
        }
        void IGutterRunPanelHost.OnGutterTextKeyDown(TextBox source, KeyEventArgs e)
        {
            if (ReferenceEquals(source, txtMinSlopePercent)) { TxtMinSlopePercent_KeyDown(source, e); return; }
            if (ReferenceEquals(source, txtHorizontalOffset)) { TxtHorizontalOffset_KeyDown(source, e); return; }
            if (ReferenceEquals(source, txtVerticalOffset)) { TxtVerticalOffset_KeyDown(source, e); return; }
            if (ReferenceEquals(source, txtStartExtension)) { TxtStartExtension_KeyDown(source, e); return; }
            if (ReferenceEquals(source, txtEndExtension)) { TxtEndExtension_KeyDown(source, e); return; }
            if (ReferenceEquals(source, txtDrainSpacing)) { TxtDrainSpacing_KeyDown(source, e); return; }
            if (ReferenceEquals(source, txtBracketEndDistance)) { TxtBracketEndDistance_KeyDown(source, e); }
        }
        void IGutterRunPanelHost.OnGutterTextPreviewInput(TextBox source, TextCompositionEventArgs e)
        {
            if (ReferenceEquals(source, txtMinSlopePercent)) { TxtMinSlopePercent_PreviewTextInput(source, e); return; }
            // Drain spacing and bracket end distance reuse the min-slope input filter, so all
            // three boxes accept the same characters.
            if (ReferenceEquals(source, txtDrainSpacing)) { TxtMinSlopePercent_PreviewTextInput(source, e); return; }
            if (ReferenceEquals(source, txtBracketEndDistance)) { TxtMinSlopePercent_PreviewTextInput(source, e); }
        }
        void IGutterRunPanelHost.OnGutterSliderValueChanged(Slider source, RoutedPropertyChangedEventArgs<double> e)
        {
            if (ReferenceEquals(source, sliderDrainSpacing)) { SliderDrainSpacing_ValueChanged(source, e); return; }
            if (ReferenceEquals(source, sliderHorizontalOffset)) { SliderHorizontalOffset_ValueChanged(source, e); return; }
            if (ReferenceEquals(source, sliderVerticalOffset)) { SliderVerticalOffset_ValueChanged(source, e); return; }
            if (ReferenceEquals(source, sliderStartExtension)) { SliderStartExtension_ValueChanged(source, e); return; }
            if (ReferenceEquals(source, sliderEndExtension)) { SliderEndExtension_ValueChanged(source, e); }
        }
        void IGutterRunPanelHost.OnGutterSliderAdjustCompleted(object source, MouseButtonEventArgs e)
        {
            // Slider adjustments finish through one shared mouse-up handler, whichever slider
            // raised the event.
            SliderOffsetOrDrain_PreviewMouseLeftButtonUp(source, e);
        }
        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);
            // The window handle exists only once the source is initialized, which is why the
            // message hook is attached here rather than in the constructor.
            _windowHwndSource = PresentationSource.FromVisual(this) as HwndSource;
            _windowHwndSource?.AddHook(OnWindowMessageHook);
        }
        private IntPtr OnWindowMessageHook(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            // When the pointer is on a resize border, the resize code is returned as handled so
            // the system resizes the window. Otherwise hit testing continues normally.
            if (msg == WM_NCHITTEST)
            {
                IntPtr edgeHit = GetResizeHitTest(lParam);
                if (edgeHit != IntPtr.Zero)
                {
                    handled = true;
                    return edgeHit;
                }
            }
            // Activating the window or pressing its non-client area while a pick is running
            // cancels that pick. The message itself is not marked handled, so it is still
            // processed.
            if (msg == WM_MOUSEACTIVATE || msg == WM_NCLBUTTONDOWN)
            {
                if (EditModeManager.IsPickActive)
                {
                    TryCancelActivePick();
                }
            }
            return IntPtr.Zero;
        }
        private IntPtr GetResizeHitTest(IntPtr lParam)
        {
            // A maximized window, or one whose ResizeMode forbids resizing, gets no resize border.
            if (WindowState == WindowState.Maximized)
            {
                return IntPtr.Zero;
            }
            if (ResizeMode != ResizeMode.CanResize && ResizeMode != ResizeMode.CanResizeWithGrip)
            {
                return IntPtr.Zero;
            }
            int packed = unchecked((int)lParam.ToInt64());
            // lParam packs screen X and Y into 16-bit words. The casts to short keep them signed,
            // so negative coordinates on monitors left of or above the primary one stay negative.
            double screenX = unchecked((short)(packed & 0xFFFF));
            double screenY = unchecked((short)((packed >> HTBOTTOMLEFT) & 0xFFFF));
            // Screen coordinates are converted to window coordinates before comparing against
            // ActualWidth and ActualHeight.
            Point local = PointFromScreen(new Point(screenX, screenY));
            double width = ActualWidth;
            double height = ActualHeight;
            if (width <= 0 || height <= 0)
            {
                return IntPtr.Zero;
            }
            // For example, if ResizeBorderThickness were 6 on a 400-wide window, X from 0 to 6
            // would count as left and X from 394 up would count as right.
            bool left = local.X <= ResizeBorderThickness;
            bool right = local.X >= width - ResizeBorderThickness;
            bool top = local.Y <= ResizeBorderThickness;
            bool bottom = local.Y >= height - ResizeBorderThickness;
            // Corners are tested before single edges, so a point near two edges resizes
            // diagonally.
            if (left && top) return HTTOPLEFT;
            if (right && top) return HTTOPRIGHT;
            if (left && bottom) return HTBOTTOMLEFT;
            if (right && bottom) return HTBOTTOMRIGHT;
            if (left) return HTLEFT;
            if (right) return HTRIGHT;
            if (top) return HTTOP;
            if (bottom) return HTBOTTOM;
            return IntPtr.Zero;
        }
        private void Header_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton != System.Windows.Input.MouseButton.Left)
            {
                return;
            }
            // Presses on a button, or on anything inside one, are left alone so the button still
            // gets its click instead of starting a drag.
            if (FindAncestor<ButtonBase>(e.OriginalSource as DependencyObject) != null)
            {
                return;
            }
            try
            {
                // DragMove throws InvalidOperationException when the left button is no longer
                // pressed; that failure is swallowed so a quick click does nothing.
                DragMove();
            }
            catch
            {
            }
        }
        private void OnWindowPreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            DependencyObject originalSource = e.OriginalSource as DependencyObject;
            ButtonBase clickedButton = FindAncestor<ButtonBase>(originalSource);
            bool wasPickActive = EditModeManager.IsPickActive;
            // Every mouse press in the window attempts to cancel an active pick before anything
            // else.
            bool canceled = TryCancelActivePick();
            // If no pick was running, or the cancel could not be posted, the press proceeds
            // normally.
            if (!wasPickActive || !canceled)
            {
                return;
            }
            // The press on an enabled button is swallowed and its Click is re-raised at Background
            // priority, after the posted Escape is queued. The button is checked again because it
            // may have been unloaded or disabled by then.
            if (e.ChangedButton == System.Windows.Input.MouseButton.Left && clickedButton != null && clickedButton.IsEnabled)
            {
                e.Handled = true;
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    if (!clickedButton.IsLoaded || !clickedButton.IsEnabled)
                    {
                        return;
                    }
                    clickedButton.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent, clickedButton));
                }), System.Windows.Threading.DispatcherPriority.Background);
            }
        }
        private bool TryCancelActivePick()
        {
            if (!EditModeManager.IsPickActive)
            {
                return false;
            }
            // Once Escape has been posted, later calls report success without posting again, so
            // repeated mouse messages do not send extra Escapes.
            if (_pickCancelPosted)
            {
                return true;
            }
            IntPtr revitWindow = IntPtr.Zero;
            try
            {
                // Reading the main window handle can throw; any failure is treated as having no
                // window, so the method returns false.
                revitWindow = _uiApp != null ? _uiApp.MainWindowHandle : IntPtr.Zero;
            }
            catch
            {
            }
            if (revitWindow == IntPtr.Zero)
            {
                return false;
            }
            try
            {
                // Deselection on the next Escape is suppressed first, so the posted key ends the
                // pick without also clearing the current selection.
                EditModeManager.SuppressNextEscapeDeselect();
                bool keyDownOk = PostMessage(revitWindow, WM_KEYDOWN, VK_ESCAPE, IntPtr.Zero);
                bool keyUpOk = PostMessage(revitWindow, WM_KEYUP, VK_ESCAPE, IntPtr.Zero);
                // A key down and a key up are both posted to imitate a full key press. The cancel
                // counts as posted if either one was queued.
                _pickCancelPosted = keyDownOk || keyUpOk;
                return _pickCancelPosted;
            }
            catch
            {
                return false;
            }
        }
    }
}
