using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using DrateNex;
using CalleBex.Localization;
using Document = Autodesk.Revit.DB.Document;
using UserControl = System.Windows.Controls.UserControl;

namespace CalleBex
{
    //sloučeno z panelů: Actions, ComponentEditor, ComponentsList, EdgesList, EdgeSnapping, Flashing,
    //Options, PointsList, RunsList, Downpipe, GutterRun, Debug
    public partial class UI_EditMode : Window, IActionButtonsPanelHost, IComponentsListPanelHost, IEdgesListPanelHost,
        IFlashingPanelHost, IOptionsPanelHost, IPointsListPanelHost, IRunsListPanelHost, IDownpipePanelHost,
        IGutterRunPanelHost, IDebugPanelHost
    {
    /// <summary>
    /// Interní položka pro seznam načtených relevantních komponent.
    /// </summary>
    private sealed class ComponentListItem
    {
        /// <summary>
        /// This is null on downpipe rows, where Downpipe is set instead. Readers must use ?. as
        /// RepairComponentId does.
        /// </summary>
        public IGutterComponent Component { get; set; } = null!;
        public string OrderLabel { get; set; }
        public string TypeLabel { get; set; }
        public string PropertyLabel { get; set; }
        public bool OrderNeedsRebuild { get; set; }
        /// <summary>
        /// Crimson marks an order that needs a rebuild; otherwise the order is shown in black.
        /// </summary>
        public Brush OrderBrush => OrderNeedsRebuild ? Brushes.Crimson : Brushes.Black;
        public bool HasRevitInstance { get; set; }
        /// <summary>
        /// ID instance ve schráně pro zvýraznění (<c>Toggle_Highlight_ByID</c>); 0 = nemá instanci v DB.
        /// Pro odpady (<see cref="IsDownpipe"/>) se plní z <see cref="Downpipe.Map.Instance_ID"/>.
        /// </summary>
        public int RevitElementId { get; set; }
        public string StatusLabel { get; set; }
        public Brush StatusBrush { get; set; }
        public bool IsRepairable { get; set; } // Označuje, zda komponentu lze opravit
        /// <summary>Download položka drawer_pipe / pipe v rámci vybraného svodu (<see cref="Component"/> je null).</summary>
        public Downpipe Downpipe { get; set; }
        public bool IsDownpipe { get; set; }

        /// <summary>Identifikátor pro <see cref="EditModeManager.ReplaceComponent"/> / <see cref="EditModeManager.ReplaceDownpipe"/>.</summary>
        public string RepairComponentId =>
            IsDownpipe ? Downpipe?.ComponentId : Component?.ComponentId;
        public bool NeedsGeneration { get; set; } = false;
        public Brush TypeLabelBrush
        {
            get
            {
                // The first matching case wins, so a corner type mismatch shows crimson even when
                // the component also needs generation, is repairable or exists.
                if (CornerTypeMismatch)  return Brushes.Crimson;    // Typ neodpovídá
                else if (NeedsGeneration) return Brushes.DimGray;        // Neexistuje
                else if (IsRepairable)   return Brushes.DarkOrange; // Poškozená ale dá se opravit
                else if (HasRevitInstance) return Brushes.SeaGreen;      // Existuje
                return Brushes.Black;
            }
        }
        public bool CornerTypeMismatch { get; set; }

        // Zobrazování a kontroly řezu
        public string CrossSectionLabel { get; set; }
        public Brush CrossSectionBrush { get; set; }
        /// <summary>
        /// IsNullOrEmpty lets a whitespace-only label still show this badge, unlike the flashing
        /// and material badges, which use IsNullOrWhiteSpace.
        /// </summary>
        public Visibility CrossSectionVisibility => string.IsNullOrEmpty(CrossSectionLabel) ? Visibility.Collapsed : Visibility.Visible;

        /// <summary>Chybí odpovídající komponent v JSON knihovně; šedý odznak vpravo od názvu typu (náhrada A4).</summary>
        public bool MissingLibraryComponent { get; set; }

        public string MissingLibraryBadgeTooltip =>
            Strings.Get("CompList_MissingLibraryTooltip");

        public Visibility MissingLibraryBadgeVisibility =>
            MissingLibraryComponent ? Visibility.Visible : Visibility.Collapsed;

        // Zobrazování a kontroly navařování atd
        public string FlashingNeedLabel { get; set; }
        public Brush FlashingNeedBrush { get; set; } = Brushes.SeaGreen;
        public bool FlashingAngleMismatch { get; set; } = false; // True, pokud stávající FlashingNeed se neshoduje s novým generátorem navařování
        public Visibility FlashingNeedVisibility => string.IsNullOrWhiteSpace(FlashingNeedLabel) ? Visibility.Collapsed : Visibility.Visible;

        public string GutterDemandLabel { get; set; }
        public string GutterDemandTooltip { get; set; }
        public bool GutterDemandMismatch { get; set; } = false;
        public Brush GutterDemandBrush { get; set; } = Brushes.Crimson;
        /// <summary>
        /// The demand badges follow the mismatch flag alone; a label set without the flag stays
        /// hidden.
        /// </summary>
        public Visibility GutterDemandVisibility => GutterDemandMismatch ? Visibility.Visible : Visibility.Collapsed;

        public string FlashingDemandLabel { get; set; }
        public string FlashingDemandTooltip { get; set; }
        public bool FlashingDemandMismatch { get; set; } = false;
        public Brush FlashingDemandBrush { get; set; } = Brushes.Crimson;
        public Visibility FlashingDemandVisibility => FlashingDemandMismatch ? Visibility.Visible : Visibility.Collapsed;

        // Zobrazování požadavků na fixaci trubky
        public string DownpipeDemandLabel { get; set; }
        public string DownpipeDemandTooltip { get; set; }
        public bool DownpipeDemandMismatch { get; set; } = false;
        public Brush DownpipeDemandBrush { get; set; } = Brushes.Crimson;
        public Visibility DownpipeDemandVisibility => DownpipeDemandMismatch ? Visibility.Visible : Visibility.Collapsed;

        /// <summary><c>Material</c> u typu peří (real+debug); <c>Material_1</c> u hladké trubky — jen text.</summary>
        public string MaterialStatusLabel { get; set; }
        public string MaterialStatusTooltip { get; set; }
        public Brush MaterialStatusBrush { get; set; } = Brushes.Gray;
        public bool MaterialMismatch { get; set; } = false;
        public bool BracketsMismatch { get; set; }
        public string BracketsMismatchDetails { get; set; }
        public bool DownpipeBracketSpacerMismatch { get; set; }
        public bool GutterBracketSpacerMismatch { get; set; }
        public bool SupportRodsMismatch { get; set; }
        public bool IsMissingInstance { get; set; }
        public bool IsDrifted { get; set; }
        public bool HasTypeMismatch { get; set; }
        public Visibility MaterialStatusVisibility =>
            string.IsNullOrWhiteSpace(MaterialStatusLabel) ? Visibility.Collapsed : Visibility.Visible;

        /// <summary><c>Downpipe_Material</c> / <c>GutterRun_Material</c> (plugin type), zobrazeno v Comp_Type☆☆ stejně jako <see cref="MaterialStatusLabel"/>.</summary>
        public string MaterialSelectorLabel { get; set; }
        public string MaterialSelectorTooltip { get; set; }
        public Brush MaterialSelectorBrush { get; set; } = Brushes.Gray;
        public Visibility MaterialSelectorVisibility =>
            string.IsNullOrWhiteSpace(MaterialSelectorLabel) ? Visibility.Collapsed : Visibility.Visible;

        /// <summary>Stručný popis z indikátorů u komponenty — tooltip nad odznakem v seznamu a pod nadpisem (panel Komponenta).</summary>
        public string ComponentBadgeSummary
        {
            get
            {
                List<string> lines = new List<string>();
                // This is read on every call, so the comparison below uses the current language's
                // "OK" text.
                string ok = Strings.Get("Status_Ok");
                if (IsMissingInstance)
                {
                    lines.Add(Strings.Get("CompList_ComponentBadgeSummary_MissingInstance"));
                }

                if (NeedsGeneration)
                {
                    lines.Add(Strings.Get("CompList_ComponentBadgeSummary_ToBeGenerated"));
                }

                if (IsDrifted)
                {
                    lines.Add(Strings.GetFormat("CompList_ComponentBadgeSummary_Drifted_Format", StatusLabel));
                }

                // A type mismatch and a corner type mismatch share one summary line. If both are
                // set, the line still appears only once.
                if (HasTypeMismatch || CornerTypeMismatch)
                {
                    lines.Add(Strings.Get("CompList_ComponentBadgeSummary_TypeDiff"));
                }

                if (MissingLibraryComponent)
                {
                    lines.Add(Strings.Get("CompList_ComponentBadgeSummary_MissingLibrary"));
                }

                // The brush is the only flag for a cross-section difference here. Brush has no ==
                // overload, so this is a reference check against the shared Brushes.Crimson, and a
                // newly created crimson brush is not counted.
                if (!string.IsNullOrWhiteSpace(CrossSectionLabel) && CrossSectionBrush == Brushes.Crimson)
                {
                    lines.Add(Strings.GetFormat("CompList_ComponentBadgeSummary_CrossSectionDiff_Format", CrossSectionLabel));
                }

                if (FlashingAngleMismatch)
                {
                    lines.Add(Strings.Get("CompList_ComponentBadgeSummary_AngleDiff"));
                }

                if (MaterialMismatch)
                {
                    lines.Add(Strings.Get("CompList_ComponentBadgeSummary_MaterialDiff"));
                }

                if (BracketsMismatch)
                {
                    lines.Add(Strings.Get("CompList_ComponentBadgeSummary_BracketsDiff"));
                }

                if (!string.IsNullOrWhiteSpace(BracketsMismatchDetails))
                {
                    lines.Add(BracketsMismatchDetails);
                }

                if (DownpipeBracketSpacerMismatch)
                {
                    lines.Add(Strings.Get("CompList_ComponentBadgeSummary_BracketSpacerDiff"));
                }

                if (GutterBracketSpacerMismatch)
                {
                    lines.Add(Strings.Get("CompList_ComponentBadgeSummary_GutterBracketSpacerDiff"));
                }

                if (SupportRodsMismatch)
                {
                    lines.Add(Strings.Get("CompList_ComponentBadgeSummary_SupportRodsDiff"));
                }

                if (GutterDemandMismatch)
                {
                    lines.Add(GutterDemandTooltip);
                }

                if (FlashingDemandMismatch)
                {
                    lines.Add(FlashingDemandTooltip);
                }

                if (DownpipeDemandMismatch)
                {
                    lines.Add(DownpipeDemandTooltip);
                }

                // The generic status line is only a fallback when no specific indicator was added.
                // An "OK" status in any letter case adds nothing.
                if (lines.Count == 0
                    && !string.IsNullOrWhiteSpace(StatusLabel)
                    && !string.Equals(StatusLabel, ok, StringComparison.OrdinalIgnoreCase))
                {
                    lines.Add(Strings.GetFormat("CompList_ComponentBadgeSummary_Status_Format", StatusLabel));
                }

                // This drops blank entries, such as demand tooltips that were never set, and exact
                // duplicates, while keeping first-seen order. The comparison is ordinal, so texts
                // that differ only in case both stay.
                List<string> distinct = lines.Where(s => !string.IsNullOrWhiteSpace(s))
                    .Distinct(StringComparer.Ordinal)
                    .ToList();
                // With no lines left, the "no difference" text is returned rather than an empty
                // tooltip.
                return distinct.Count == 0
                    ? Strings.Get("CompList_ComponentBadgeSummary_NoDiff")
                    : string.Join(Environment.NewLine, distinct);
            }
        }

        // Vlající ikony oprav / generování
        public bool RepairFlash { get; set; }
        public Visibility RepairFlashVisibility => RepairFlash ? Visibility.Visible : Visibility.Collapsed;

        public bool GenerateFlash { get; set; }
        public Visibility GenerateFlashVisibility => GenerateFlash ? Visibility.Visible : Visibility.Collapsed;
        public bool CanSnapToRevit { get; set; }
        public XYZ? ActualRevitXYZ { get; set; } = null;
        public string SnapSourceDrainPointId { get; set; }
        public string SnapHighPointWindowKey { get; set; }
        public Visibility SnapVisibility => CanSnapToRevit ? Visibility.Visible : Visibility.Collapsed;

        public FontStyle OrderFontStyle { get; set; } = FontStyles.Normal;
        public FontStyle TypeFontStyle { get; set; } = FontStyles.Normal;
    }

    /// <summary>
    /// Interní položka pro seznam bodů stoku.
    /// </summary>
    private sealed class DrainPointListItem
    {
        public DrainPoint DrainPoint { get; set; } = null!;
        public HighPoint HighPoint { get; set; } = null!;
        public string DisplayLabel { get; set; }
        /// <summary>
        /// A row holds either a high point or a drain point, and HighPoint being non-null decides
        /// which marker and colour are shown.
        /// </summary>
        public bool IsHighPoint => HighPoint != null;
        public string MarkerGlyph => IsHighPoint ? "▲" : "▼";
        public Brush MarkerBrush => IsHighPoint ? Brushes.Gray : Brushes.Black;
        public string CatchmentTotalLabel { get; set; }
        public Brush CatchmentTotalBrush { get; set; } = Brushes.Black;
        public string CatchmentTotalTooltip { get; set; }
        /// <summary>Tooltip u zatrhávátka segmentu odpadu — seznam downpipe, které jím projdou (před Apply, modrý výklad).</summary>
        public string DownpipeSegmentsLabel { get; set; }
        public string DownpipeSegmentsTooltip { get; set; }
    }

    /// <summary>
    /// Fáze odznáčku u úseku v seznamu žlabových úseků (barva <see cref="RunInfoBadge"/>). Vyšší priorita vítězí při víceřádcovém shrnutí. Pořadí je další v JSON <c>Localization</c>.
    /// </summary>
    private enum RunBadgeState
    {
        /// <summary>
        /// Members take the values 0 to 5 in declaration order, so inserting or reordering one
        /// changes every value after it.
        /// </summary>
        Ok,
        BuildBlocked,
        NeedsRebuild,
        MissingLibraryComponents,
        NoDrainPoints,
        CatchmentOverflow
    }

        private void Window_Closed(object sender, EventArgs e)
        {
            // LocalizationManager.Instance outlives this window. Without unsubscribing, it keeps a
            // reference to the closed window and keeps calling OnLanguageChanged on it.
            LocalizationManager.Instance.PropertyChanged -= OnLanguageChanged;
        }

        /// <summary>
        /// Načtení panelu: omezí minimální šířku okna na „levý sloupec parametrů + prostor“ a pak uloží <see cref="MinWidth"/>,
        /// aby šlo okno zmenšit dolů, ale nešlo záměrně se snažit o šířku, kde fixní výška hlavičky vytlačuje seznam u úzkého okna.
        /// </summary>
        private void WindowBase_Loaded(object sender, RoutedEventArgs e)
        {

            WindowHelper.CenterWindowOnActiveScreen(this);
            // The floor is the actions column width (258 if the column is missing) plus the main
            // column minimum plus 120 of margin. For example, with a main minimum of 300 the
            // window cannot go below 678. Math.Max means a larger MinWidth already set on the
            // window is kept.
            MinWidth = Math.Max(MinWidth, (colActionsPanel?.Width.Value ?? 258.0) + EditModeMainColumnMinWidth + 120);

            // This is set before the restore steps below run.
            _layoutLoaded = true;
            CaptureMinimumWindowHeight();
            FixMainTopRowHeight();
            ApplySavedMainColumnWidth();
            ApplySavedRunInfoHeight();
            ApplySavedAdvancedColumnWidth();
            AdjustWindowToVisiblePanels();
            // Background priority runs the selection sync only after the Loaded handler returns
            // and the pending layout and render work is done, so it reads panels that have already
            // been sized.
            Dispatcher.BeginInvoke(new Action(() => TrySyncDownpipePanelFromCurrentRevitSelection()), System.Windows.Threading.DispatcherPriority.Background);
            EditModeManager.RefreshViewGraphicStyleViewWarnings();
        }

        /// <summary>
        /// Runs the on-load layout work, then rebuilds the overlay and redraws the view once the
        /// window is up, so the drawing matches the restored settings.
        /// </summary>
        private void ScheduleEditModeRenderSync(object sender, RoutedEventArgs e)
        {
            WindowBase_Loaded(sender, e);
            Dispatcher.BeginInvoke(new Action(() =>
            {
                EditModeManager.RefreshRendererData(force: true);
                EditModeManager.RequestActiveViewRefresh();
            }), System.Windows.Threading.DispatcherPriority.Background);
        }

        private void PointsListPanel_GotFocus()
        {
            // The Revit selection may change while focus is elsewhere, so it is re-read each time
            // this list gains focus.
            TrySyncDownpipePanelFromCurrentRevitSelection();
        }

        private void RunsListPanel_GotFocus()
        {
            // The same re-sync as for the points list, for the same reason.
            TrySyncDownpipePanelFromCurrentRevitSelection();
        }
    }
}
