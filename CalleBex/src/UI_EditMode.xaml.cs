/*
 * Code-behind for a WPF edit-mode window that hosts several sub-panels and forwards their events
 * to its own handlers. Each panel-host method compares the event source by reference with accessor
 * properties that read controls from the panel, then calls the matching click, change or selection
 * handler. Work that needs Revit is not done here: it is queued by writing RequestedAction (and
 * for components an element id) onto the shared EditModeEventHandler and calling
 * ExternalEvent.Raise, after which Revit calls the handler when it is free. The many fields hold
 * the per-window state those handlers share: telemetry counters, layout sizes, timers, caches and
 * the current runs, edges and points.
 */
using Autodesk.Revit.UI;
using CalleBex.Localization;
using DrateNex;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;

namespace CalleBex
{
    public partial class UI_EditMode : Window
        , IActionButtonsPanelHost
        , IComponentsListPanelHost
        , IEdgesListPanelHost
        , IFlashingPanelHost
        , IOptionsPanelHost
        , IPointsListPanelHost
        , IRunsListPanelHost
        , IDownpipePanelHost
        , IGutterRunPanelHost
        , IDebugPanelHost
    {
        /// <summary>
        /// Typed as object because FrameworkElement.ToolTip accepts any content, so whatever the
        /// build/repair button had can be stored as is.
        /// </summary>
        private object _buildRepairRunDefaultToolTip;
        /// <summary>
        /// Bounds for a user-entered custom branch angle, 50 to 89.
        /// </summary>
        private const int BranchCustomAngleMin = 50;
        private const int BranchCustomAngleMax = 89;
        /// <summary>
        /// Lowest custom gooseneck height accepted, in millimetres.
        /// </summary>
        private const double MinGooseneckCustomHeightMm = 250;
        /// <summary>
        /// Sentinel option values for the flashing choices: one stands for no restriction and the
        /// other for a value the user types into the custom text box.
        /// </summary>
        private const string FlashOptAll = "__ALL__";
        private const string FlashOptCustom = "__CUSTOM__";

        /// <summary>
        /// Delays hiding the UI during picking by PickingHideDelayMs (220 ms).
        /// </summary>
        private DispatcherTimer _pickingHideDelayTimer;
        private const int PickingHideDelayMs = 220;
        /// <summary>
        /// Telemetry state: the stopwatch times an action, the Pre fields snapshot run counts taken
        /// before it starts, and the Accum fields gather results and error texts until a scheduled
        /// flush.
        /// </summary>
        private Stopwatch _telemetryStopwatch;
        private bool _telemetryTimerRunning;
        private bool _telemetryPreStateCaptured;
        private int _telemetryPreTotal;
        private int _telemetryPreToBeGenerated;
        private int _telemetryPreToBeRepaired;
        private int _telemetryPreUnchanged;
        private int _telemetryPreMissingLibrary;
        private bool _telemetryFlushScheduled;
        private int _telemetryAccumGenerated;
        private int _telemetryAccumFailed;
        private readonly List<string> _telemetryAccumErrors;
        private EditModeAction _telemetryPendingAction;

        /// <summary>
        /// Badge glyph, brush and tooltip per run, valid only while the stored signature matches; a
        /// different signature means the cache has to be rebuilt.
        /// </summary>
        private string _runBadgeCacheSignature;
        private Dictionary<string, (string Glyph, Brush Brush, string Tooltip)> _runBadgeCache;
        private string[] _lastBadgeSignatureSegments;
        private string _runInfoNeedSummaryDetailsText = "";

        /// <summary>
        /// Length of one stock downpipe piece in metres.
        /// </summary>
        private const double DownpipePieceStockLengthMeters = 3.0;
        private const double FlashingStockPieceLengthMeters = 2.5;
        private const double FlashingOverlapMeters = 0.1;
        /// <summary>
        /// Stock length minus overlap: 2.5 − 0.1 gives 2.4 m of new coverage per flashing piece
        /// when neighbouring pieces overlap by 0.1 m.
        /// </summary>
        private const double FlashingEffectiveCoverageMeters = FlashingStockPieceLengthMeters - FlashingOverlapMeters; // 2.4
        private const double FlashingCornerOverhangMeters = 0.1;
        /// <summary>
        /// Multiply metres by this to get millimetres, for example 2.4 m becomes 2400 mm.
        /// </summary>
        private const double MetersToMillimeters = 1000.0;
        /// <summary>
        /// Two downpipe tolerances: 1e-6 for near-zero floating-point comparisons and 0.005 m (5
        /// mm) for deciding that a segment counts as full.
        /// </summary>
        private const double DownpipePieceTol = 1e-6;
        private const double DownpipeFullSegmentToleranceMeters = 0.005;
        /// <summary>
        /// Prefix text used for downpipe piece type names.
        /// </summary>
        private const string DownpipePieceTypePrefix = "D.3.S.";

        /// <summary>
        /// Win32 PostMessage puts a message in a window's queue and returns without waiting;
        /// SetLastError lets Marshal.GetLastWin32Error read the cause when it returns false.
        /// </summary>
        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool PostMessage(IntPtr hWnd, uint msg, IntPtr wParam, IntPtr lParam);
        /// <summary>
        /// Message ids and virtual-key code used to post a synthetic Escape key down and up.
        /// </summary>
        private const uint WM_KEYDOWN = 0x0100;
        private const uint WM_KEYUP = 0x0101;
        private const int VK_ESCAPE = 0x1B; // Virtual-key code for the Escape key.

        /// <summary>
        /// Win32 ids for hit testing, mouse activation and non-client clicks; answering
        /// WM_NCHITTEST with one of the HT codes makes Windows treat that point as the matching
        /// resize edge or corner.
        /// </summary>
        private const int WM_NCHITTEST = 0x0084;
        private const int WM_MOUSEACTIVATE = 0x0021;
        private const int WM_NCLBUTTONDOWN = 0x00A1;
        private const int HTLEFT = 10, HTRIGHT = 11, HTTOP = 12, HTTOPLEFT = 13, HTTOPRIGHT = 14, HTBOTTOM = 15, HTBOTTOMLEFT = 16, HTBOTTOMRIGHT = 17;
        /// <summary>
        /// Width of the band along the window edges that is treated as a resize border.
        /// </summary>
        private const double ResizeBorderThickness = 14;
        /// <summary>
        /// Lower limits and default sizes for the resizable columns and panels of the layout.
        /// </summary>
        private const double EditModeMainColumnMinWidth = 200.0;
        private const double EditModeWorkPanelMinHeight = 100.0;
        private const double EditModeDefaultWorkPanelHeight = 240.0;
        private const double EditModeDefaultDebugPanelWidth = 340.0;
        private const double EditModeDefaultVisualizationPanelWidth = 290.0;
        private const double EditModeAdvancedLeftColumnMinWidth = 220.0;
        private const double EditModeRunInfoMinHeight = 80.0;

        /// <summary>
        /// Win32 handle wrapper of this window, the place where a message hook can be attached.
        /// </summary>
        private HwndSource _windowHwndSource;

        /// <summary>
        /// Paired with _handler: the handler reads its Requested fields only when Revit runs it, so
        /// each request fills those fields first and then calls Raise.
        /// </summary>
        private readonly ExternalEvent _externalEvent;
        private readonly EditModeEventHandler _handler;
        private readonly UIApplication _uiApp;
        private bool _sliderInitialized = false;
        /// <summary>
        /// Set during programmatic refreshes so change events raised by that code can be told apart
        /// from user edits.
        /// </summary>
        private bool _isRefreshing = false;
        private bool _isLoadingOptionFlags;
        private bool _isRefreshingDownpipePanel;
        private bool _multiAddEdgesActive;
        private int _lastSelectedComponentRevitElementId;
        private string _componentListRunId;
        /// <summary>
        /// Records that a cancelling Escape has already been posted, so it is not posted twice for
        /// the same pick.
        /// </summary>
        private bool _pickCancelPosted = false;

        /// <summary>
        /// Separate timers for the repair and generate highlights, for info-message expiry, for the
        /// pulse effect, and (further down) for delayed saving of the layout.
        /// </summary>
        private DispatcherTimer _repairFlashTimer;
        private DispatcherTimer _generateFlashTimer;
        private DispatcherTimer _infoMessageTimer;
        private DispatcherTimer _pulseTimer;
        private bool _busyOverlayActive;
        private GenerationProgress _activeExternalProgress;
        private DispatcherTimer _layoutPersistTimer;
        private bool _pendingOffsetBuildabilityRefresh;
        private bool _pendingAutoRepairBuild;
        private DateTime _lastWindowActivatedUtc;
        private UI_InfographicWindow _infographicWindow;
        /// <summary>
        /// Ids of items touched by the most recent repair or generate; being sets, the same id is
        /// stored once.
        /// </summary>
        private readonly HashSet<string> _recentlyRepairedCids;
        private readonly HashSet<string> _recentlyGeneratedCids;
        private bool _closedByExitFlow;
        private bool _layoutLoaded;

        /// <summary>
        /// Layout memory: extra heights added when panels expand, and the last column and panel
        /// sizes, so they can be restored or persisted.
        /// </summary>
        private bool _suppressPanelAutoResize = false;
        private double _debugExpandedExtraHeight = 0;
        private double _visualizationExpandedExtraHeight = 0;
        private double _workPanelExpandedExtraHeight = 0;
        private double _collapsedMinWindowHeight;
        private double _lastMainColumnWidth;
        private double _lastWorkPanelHeight;
        private double _lastDebugPanelWidth;
        private double _lastVisualizationPanelWidth;
        private double _lastRunInfoHeight;
        private double _lastAdvancedColumnWidth;

        private ComponentListItem _activeDownpipeItem;
        private List<int> _cachedAlignDownpipeIds;
        private long _traceUiEventSeq;
        private string _traceSelectionContext;
        private bool _enableDebugSnapshots = false;
        private bool _enableTraceLog = false;
        /// <summary>
        /// Starts from the feature flag, so the default follows FeatureFlags while the field can
        /// still change for this window.
        /// </summary>
        private bool _enableTelemetry = FeatureFlags.TelemetryEnabled;
        private bool _enableLocalTelemetryLogging = false;
        private bool _regeneratePerElement = FeatureFlags.RegeneratePerElement;
        private bool _useAlternativeSlopeProfile = false;
        private bool _showDownpipeProjectionDebug = false;
        private int _lastProjectionDebugRevitId = 0;
        private bool _showDownpipeAutoWallProjectionDebug = false;
        private int _lastAutoWallProjectionDebugRevitId = 0;

        /// <summary>
        /// Initialised to empty lists, so code that reads them before the first refresh finds no
        /// items instead of null.
        /// </summary>
        private List<GutterRun> _currentRuns = new List<GutterRun>();
        private List<GutterEdge> _currentEdges = new List<GutterEdge>();
        private readonly FlashingFilter _flashingFilter;
        private bool _isRefreshingFlashingPanel;
        /// <summary>
        /// Geometry drift kind for each edge, keyed by edge id.
        /// </summary>
        private Dictionary<string, GutterEdgeChangeTracker.EdgeChangeKind> _edgeGeometryDriftById;

        private List<DrainPoint> _currentPoints = new List<DrainPoint>();

        // ================================================================
        // Action buttons panel
        // ================================================================

        private Button btnGenerateRunForRoof => actionButtonsPanel?.BtnGenerateRunForRoof;
        /// <summary>
        /// Each accessor reads the control through actionButtonsPanel on every call; while the
        /// panel is null every one of them yields null.
        /// </summary>
        private Button btnAddMultipleEdges => actionButtonsPanel?.BtnAddMultipleEdges;
        private Button btnAddDrainPoint => actionButtonsPanel?.BtnAddDrainPoint;
        private Button btnSelectEdge => actionButtonsPanel?.BtnSelectEdge;
        private Button btnMoveDrainPoint => actionButtonsPanel?.BtnMoveDrainPoint;
        private Button btnSnapDrainPoint => actionButtonsPanel?.BtnSnapDrainPoint;
        private Button btnAttachDownpipe => actionButtonsPanel?.BtnAttachDownpipe;
        private Button btnAlignToVerticalSurface => actionButtonsPanel?.BtnAlignToVerticalSurface;
        private Button btnAlignEndHorizontally => actionButtonsPanel?.BtnAlignEndHorizontally;
        private Button btnSelectAllDownpipesForRun => actionButtonsPanel?.BtnSelectAllDownpipesForRun;
        private Button btnAlignToFirstWallByAngle => actionButtonsPanel?.BtnAlignToFirstWallByAngle;
        private Button btnAlignEndHorizontallyByAngle => actionButtonsPanel?.BtnAlignEndHorizontallyByAngle;
        private Button btnDeleteRunPalette => actionButtonsPanel?.BtnDeleteRunPalette;
        private Button btnDeleteEdgePalette => actionButtonsPanel?.BtnDeleteEdgePalette;
        private Button btnDeleteDrainPointPalette => actionButtonsPanel?.BtnDeleteDrainPointPalette;
        private Button btnBuildRepairRun => actionButtonsPanel?.BtnBuildRepairRun;

        /// <summary>
        /// Matching is by reference and the first match wins; with a null panel all accessors are
        /// null, so only a null source would match, and it would go to the first branch.
        /// </summary>
        void IActionButtonsPanelHost.OnActionButtonClick(Button source, RoutedEventArgs e)
        {
            if (source == btnGenerateRunForRoof) { BtnGenerateRunForRoof_Click(source, e); return; }
            if (source == btnAddMultipleEdges) { BtnAddMultipleEdges_Click(source, e); return; }
            if (source == btnAddDrainPoint) { BtnAddDrainPoint_Click(source, e); return; }
            if (source == btnSelectEdge) { BtnSelectEdge_Click(source, e); return; }
            if (source == btnMoveDrainPoint) { BtnMoveDrainPoint_Click(source, e); return; }
            if (source == btnSnapDrainPoint) { BtnSnapDrainPoint_Click(source, e); return; }
            if (source == btnAttachDownpipe) { BtnAttachDownpipe_Click(source, e); return; }
            if (source == btnAlignToVerticalSurface) { BtnAlignToVerticalSurface_Click(source, e); return; }
            if (source == btnAlignEndHorizontally) { BtnAlignEndHorizontally_Click(source, e); return; }
            if (source == btnSelectAllDownpipesForRun) { BtnSelectAllDownpipesForRun_Click(source, e); return; }
            if (source == btnAlignToFirstWallByAngle) { BtnAlignToFirstWallByAngle_Click(source, e); return; }
            if (source == btnAlignEndHorizontallyByAngle) { BtnAlignEndHorizontallyByAngle_Click(source, e); return; }
            // The palette delete buttons reuse the same row-delete handlers as the runs, edges and
            // points lists.
            if (source == btnDeleteRunPalette) { BtnDeleteRunRow_Click(source, e); return; }
            if (source == btnDeleteEdgePalette) { BtnDeleteEdgeRow_Click(source, e); return; }
            if (source == btnDeleteDrainPointPalette) { BtnDeleteDrainPointRow_Click(source, e); return; }
            if (source == btnBuildRepairRun) { BtnBuildRepairRun_Click(source, e); }
        }

        // ================================================================
        // Components list panel
        // ================================================================

        private ListBox lstComponents => componentsListPanel?.LstComponents;

        /// <summary>
        /// Forwards unchanged; all selection logic sits in LstComponents_SelectionChanged.
        /// </summary>
        void IComponentsListPanelHost.OnComponentsSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            LstComponents_SelectionChanged(sender, e);
        }

        void IComponentsListPanelHost.OnSelectComponentInstanceClick(Button source, RoutedEventArgs e)
        {
            BtnSelectComponentInstance_Click(source, e);
        }

        void IComponentsListPanelHost.OnSnapToRevitClick(Button source, RoutedEventArgs e)
        {
            BtnSnapToRevit_Click(source, e);
        }

        // ================================================================
        // Edges list panel
        // ================================================================

        private ListBox lstEdges => edgesListPanel?.LstEdges;

        void IEdgesListPanelHost.OnEdgesSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            LstEdges_SelectionChanged(sender, e);
        }

        /// <summary>
        /// The delete button in an edge row and the palette delete button both end up in
        /// BtnDeleteEdgeRow_Click.
        /// </summary>
        void IEdgesListPanelHost.OnEdgeDeleteButtonClick(Button source, RoutedEventArgs e)
        {
            BtnDeleteEdgeRow_Click(source, e);
        }

        // ================================================================
        // Flashing panel
        // ================================================================

        private CheckBox chkGenerateFlashing => flashingPanel.chkGenerateFlashing;
        /// <summary>
        /// Unlike the other panels, these accessors dereference flashingPanel without a null check,
        /// so reading any of them while flashingPanel is null throws NullReferenceException.
        /// </summary>
        private Slider sliderFlashingHorizontalOffset => flashingPanel.sliderFlashingHorizontalOffset;
        private Slider sliderFlashingVerticalOffset => flashingPanel.sliderFlashingVerticalOffset;
        private TextBox txtFlashingHorizontalOffset => flashingPanel.txtFlashingHorizontalOffset;
        private TextBox txtFlashingVerticalOffset => flashingPanel.txtFlashingVerticalOffset;
        private Button btnResetFlashingFilters => flashingPanel.btnResetFlashingFilters;
        private ComboBox cmbFlashMaterialThickness => flashingPanel.cmbFlashMaterialThickness;
        private ComboBox cmbFlashType => flashingPanel.cmbFlashType;
        private ComboBox cmbFlashTopAngle => flashingPanel.cmbFlashTopAngle;
        private TextBlock lblFlashCustomTopAngle => flashingPanel.lblFlashCustomTopAngle;
        private TextBox txtFlashCustomTopAngle => flashingPanel.txtFlashCustomTopAngle;
        private ComboBox cmbFlashHeight => flashingPanel.cmbFlashHeight;
        private TextBlock lblFlashCustomValue => flashingPanel.lblFlashCustomValue;
        private TextBox txtFlashCustomValue => flashingPanel.txtFlashCustomValue;
        private ComboBox cmbFlashMaterial => flashingPanel.cmbFlashMaterial;
        private ComboBox cmbFlashProduct => flashingPanel.cmbFlashProduct;
        private ContentControl cntFlashSelectedProductSummary => flashingPanel.cntFlashSelectedProductSummary;

        /// <summary>
        /// Gives the flashing panel the window-wide _isRefreshing flag.
        /// </summary>
        bool IFlashingPanelHost.IsRefreshingFlashingPanel => _isRefreshing;

        void IFlashingPanelHost.OnFlashingCheckChanged(CheckBox source, RoutedEventArgs e)
        {
            if (source == chkGenerateFlashing)
                ChkGenerateFlashing_Changed(source, e);
        }

        void IFlashingPanelHost.OnFlashingComboSelectionChanged(ComboBox source, SelectionChangedEventArgs e)
        {
            // The four filter combos share FlashingFilter_Changed; the material and product combos
            // each have their own handler.
            if (source == cmbFlashMaterialThickness) { FlashingFilter_Changed(source, e); return; }
            if (source == cmbFlashType) { FlashingFilter_Changed(source, e); return; }
            if (source == cmbFlashTopAngle) { FlashingFilter_Changed(source, e); return; }
            if (source == cmbFlashHeight) { FlashingFilter_Changed(source, e); return; }
            if (source == cmbFlashMaterial) { CmbFlashMaterial_SelectionChanged(source, e); return; }
            if (source == cmbFlashProduct) { CmbFlashProduct_SelectionChanged(source, e); }
        }

        /// <summary>
        /// Offsets and custom values are taken when a box loses focus or, through the key-down
        /// dispatcher below, on a key press, rather than on every typed character.
        /// </summary>
        void IFlashingPanelHost.OnFlashingTextLostFocus(TextBox source, RoutedEventArgs e)
        {
            if (source == txtFlashingHorizontalOffset) { TxtFlashingHorizontalOffset_LostFocus(source, e); return; }
            if (source == txtFlashingVerticalOffset) { TxtFlashingVerticalOffset_LostFocus(source, e); return; }
            if (source == txtFlashCustomTopAngle) { TxtFlashCustomTopAngle_LostFocus(source, e); return; }
            if (source == txtFlashCustomValue) { TxtFlashCustomValue_LostFocus(source, e); }
        }

        void IFlashingPanelHost.OnFlashingTextKeyDown(TextBox source, KeyEventArgs e)
        {
            if (source == txtFlashingHorizontalOffset) { TxtFlashingHorizontalOffset_KeyDown(source, e); return; }
            if (source == txtFlashingVerticalOffset) { TxtFlashingVerticalOffset_KeyDown(source, e); return; }
            if (source == txtFlashCustomTopAngle) { TxtFlashCustomTopAngle_KeyDown(source, e); return; }
            if (source == txtFlashCustomValue) { TxtFlashCustomValue_KeyDown(source, e); }
        }

        void IFlashingPanelHost.OnFlashingTextPreviewInput(TextBox source, TextCompositionEventArgs e)
        {
        }

        void IFlashingPanelHost.OnFlashingSliderValueChanged(Slider source, RoutedPropertyChangedEventArgs<double> e)
        {
            if (source == sliderFlashingHorizontalOffset) { SliderFlashingHorizontalOffset_ValueChanged(source, e); return; }
            if (source == sliderFlashingVerticalOffset) { SliderFlashingVerticalOffset_ValueChanged(source, e); }
        }

        /// <summary>
        /// Forwarded for any source without a check, unlike the other flashing dispatchers.
        /// </summary>
        void IFlashingPanelHost.OnFlashingSliderAdjustCompleted(object source, MouseButtonEventArgs e)
        {
            SliderOffsetOrDrain_PreviewMouseLeftButtonUp(source, e);
        }

        void IFlashingPanelHost.OnFlashingButtonClick(Button source, RoutedEventArgs e)
        {
            if (source == btnResetFlashingFilters)
                BtnResetFlashingFilters_Click(source, e);
        }

        // ================================================================
        // Options panel
        // ================================================================

        private CheckBox chkSyncSelection => optionsPanel?.ChkSyncSelection;
        private CheckBox chkSyncRoofGeometry => optionsPanel?.ChkSyncRoofGeometry;
        private CheckBox chkAutoRepairRun => optionsPanel?.ChkAutoRepairRun;
        private CheckBox chkAutoAlignDownpipes => optionsPanel?.ChkAutoAlignDownpipes;
        private CheckBox chkAutoZoomToRun => optionsPanel?.ChkAutoZoomToRun;
        private CheckBox chkShowGeometry => optionsPanel?.ChkShowGeometry;
        private CheckBox chkShowHighPoints => optionsPanel?.ChkShowHighPoints;
        private CheckBox chkShowOffsetCurve => optionsPanel?.ChkShowOffsetCurve;
        private CheckBox chkShowLabels => optionsPanel?.ChkShowLabels;
        private ToggleButton tglVisualizationPanel => optionsPanel?.TglVisualizationPanel;
        /// <summary>
        /// The as cast yields null when the panel's icon is not a FrameworkElement, and the
        /// null-conditional yields null when the panel is missing.
        /// </summary>
        private FrameworkElement iconVisualizationAcceleratedWarning => optionsPanel?.IconVisualizationAcceleratedWarning as FrameworkElement;
        private FrameworkElement iconVisualizationRealisticWarning => optionsPanel?.IconVisualizationRealisticWarning as FrameworkElement;

        /// <summary>
        /// Same first-match reference dispatch as the action buttons; a source that matches none of
        /// the checkboxes is ignored.
        /// </summary>
        void IOptionsPanelHost.OnOptionCheckChanged(CheckBox source, RoutedEventArgs e)
        {
            if (source == chkSyncSelection) { ChkSyncSelection_Changed(source, e); return; }
            if (source == chkSyncRoofGeometry) { ChkSyncRoofGeometry_Changed(source, e); return; }
            if (source == chkAutoRepairRun) { ChkAutoRepairRun_Changed(source, e); return; }
            if (source == chkAutoAlignDownpipes) { ChkAutoAlignDownpipes_Changed(source, e); return; }
            if (source == chkAutoZoomToRun) { ChkAutoZoomToRun_Changed(source, e); return; }
            if (source == chkShowGeometry) { ChkShowGeometry_Changed(source, e); return; }
            if (source == chkShowHighPoints) { ChkShowHighPoints_Changed(source, e); return; }
            if (source == chkShowOffsetCurve) { ChkShowOffsetCurve_Changed(source, e); return; }
            if (source == chkShowLabels) { ChkShowLabels_Changed(source, e); }
        }

        void IOptionsPanelHost.OnOptionToggleChanged(ToggleButton source, RoutedEventArgs e)
        {
            if (source == tglVisualizationPanel)
                TglVisualizationPanel_Changed(source, e);
        }

        // ================================================================
        // Points list panel
        // ================================================================

        private ListBox lstDrainPoints => pointsListPanel?.LstDrainPoints;

        void IPointsListPanelHost.OnPointsSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            LstDrainPoints_SelectionChanged(sender, e);
        }

        void IPointsListPanelHost.OnPointDeleteButtonClick(Button source, RoutedEventArgs e)
        {
            BtnDeleteDrainPointRow_Click(source, e);
        }

        // ================================================================
        // Runs list panel
        // ================================================================

        private ListBox lstRuns => runsListPanel?.LstRuns;

        void IRunsListPanelHost.OnRunsSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            LstRuns_SelectionChanged(sender, e);
        }

        /// <summary>
        /// The repair button in a run row goes to the geometry-drift repair handler, not to the
        /// build/repair action.
        /// </summary>
        void IRunsListPanelHost.OnRunRepairButtonClick(Button source, RoutedEventArgs e)
        {
            BtnRepairRunGeometryDrift_Click(source, e);
        }

        /// <summary>
        /// The delete button in a run row and the palette delete button both end up in
        /// BtnDeleteRunRow_Click.
        /// </summary>
        void IRunsListPanelHost.OnRunDeleteButtonClick(Button source, RoutedEventArgs e)
        {
            BtnDeleteRunRow_Click(source, e);
        }

        // ================================================================
        // Action queuing
        // ================================================================

        private void BtnGenerateFamilies_Click(object sender, RoutedEventArgs e)
        {
            // Nothing is queued without a selected run, since the handler works on that run.
            if (string.IsNullOrEmpty(EditModeManager.SelectedRunId))
                return;

            // RequestedAction is a single field: a second request before Revit runs the handler
            // overwrites the first.
            _handler.RequestedAction = EditModeAction.GenerateRevitFamilies;
            _externalEvent.Raise();
        }

        private void BtnBuildRepairRun_Click(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrEmpty(EditModeManager.SelectedRunId))
                return;

            // Find returns null when the selected id is not in _currentRuns; the block check is
            // then skipped and the action is still queued.
            GutterRun run = _currentRuns.Find(r => r.Id == EditModeManager.SelectedRunId);
            if (run != null && run.IsBuildBlocked)
            {
                // Shows the run's own block reason, or the generic not-buildable text when that
                // reason is null or blank, and queues nothing.
                ShowInfoMessage(string.IsNullOrWhiteSpace(run.BuildBlockReason)
                    ? Strings.Get("Info_RunNotBuildable")
                    : run.BuildBlockReason);
                return;
            }

            _handler.RequestedAction = EditModeAction.BuildRepairRun;
            _externalEvent.Raise();
        }

        private void BtnCopyRunId_Click(object sender, RoutedEventArgs e)
        {
            // An empty box or the dash placeholder means there is no run id to copy.
            string runId = txtRunId?.Text;
            if (string.IsNullOrWhiteSpace(runId) || runId == "—")
                return;

            // Clipboard.SetText can throw, for example when another process holds the clipboard;
            // every failure is reported as a message instead of being raised.
            try
            {
                Clipboard.SetText(runId);
                ShowInfoMessage(Strings.Get("Info_RunIdCopied"));
            }
            catch
            {
                ShowInfoMessage(Strings.Get("Info_FailedCopyRunId"));
            }
        }

        private void BtnSelectComponentInstance_Click(object sender, RoutedEventArgs e)
        {
            // Needs a Button whose Tag holds a ComponentListItem; anything else is ignored.
            if (!(sender is Button button) || !(button.Tag is ComponentListItem item))
                return;
            // Ids of zero or below are taken to mean there is no Revit element to zoom to.
            if (item.RevitElementId <= 0)
                return;

            // The element id is stored before the action and the Raise, so both are in place when
            // Revit calls the handler.
            _handler.RequestedComponentRevitElementId = item.RevitElementId;
            _handler.RequestedAction = EditModeAction.ZoomToComponentInstance;
            _externalEvent.Raise();
        }
    }
}
