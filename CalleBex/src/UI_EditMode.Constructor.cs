/*
 * Builds the Revit edit-mode window: it restores rendering settings, option flags and panel layout
 * from GarvetiaConfig, pushes them into the WPF controls, EditModeManager and
 * DcRenderCoreServices, and then shows the edge list. The constructor first fills the private
 * collections, then loads the XAML, then wires the child panels and an ExternalEvent so Revit work
 * runs through EditModeEventHandler and reports back through its callbacks. The debug-flag
 * properties keep a backing field, the matching GarvetiaConfig.Params entry and a queued layout
 * save in step. Window-wide routed-event hooks feed an optional trace log with sequence numbers.
 * Activation and language-change handlers refresh the panels and view warnings afterwards.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using DrateNex;
using CalleBex.Localization;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Text.Json;
using System.Runtime.InteropServices;

namespace CalleBex
{
    public partial class UI_EditMode : Window, IActionButtonsPanelHost, IComponentsListPanelHost, IEdgesListPanelHost, IFlashingPanelHost, IOptionsPanelHost, IPointsListPanelHost, IRunsListPanelHost, IDownpipePanelHost, IGutterRunPanelHost, IDebugPanelHost
    {
        /// <summary>
        /// Routes a debug-panel checkbox to its handler by comparing references with the window's
        /// own named checkboxes. The first match runs and returns. A checkbox not listed here is
        /// ignored.
        /// </summary>
        void IDebugPanelHost.OnDebugCheckChanged(CheckBox source, RoutedEventArgs e)
        {
            if (source == chkUseAlternativeSlopeProfile) { ChkUseAlternativeSlopeProfile_Changed(source, e); return; }
            if (source == chkShowDownpipeProjectionDebug) { ChkShowDownpipeProjectionDebug_Changed(source, e); return; }
            if (source == chkShowDownpipeAutoWallProjectionDebug) { ChkShowDownpipeAutoWallProjectionDebug_Changed(source, e); return; }
            if (source == chkShowOffsetNormals) { ChkShowOffsetNormals_Changed(source, e); return; }
            if (source == chkShowFlashingChain) { ChkShowFlashingChain_Changed(source, e); return; }
        }
        void IDebugPanelHost.OnDebugSliderValueChanged(Slider source, RoutedPropertyChangedEventArgs<double> e) { }
        void IDebugPanelHost.OnDebugSliderAdjustCompleted(object source, MouseButtonEventArgs e) { }
        void IDebugPanelHost.OnDebugButtonClick(Button source, RoutedEventArgs e)
        {
            // Only the copy-run-id button is dispatched; any other button from the debug panel
            // does nothing here.
            if (source == btnCopyRunId) { BtnCopyRunId_Click(source, e); }
        }
        /// <summary>
        /// These glyphs are read-only strings on the window, so bindings can reach them once
        /// DataContext is set to this window near the end of the constructor.
        /// </summary>
        public string CloseGlyph => "×";
        public string DeleteGlyph => "✖";
        public string RefreshGlyph => "↻";
        public string DashGlyph => "—";
        public string HammerGlyph => "🔨";
        public string WarningGlyph => "⚠";
        public string PanelToggleCollapsedGlyph => "▼";
        public string PanelToggleExpandedGlyph => "▲";
        public string PanelToggleCollapsedGlyphHorizontal => "▶";
        public string PanelToggleExpandedGlyphHorizontal => "◀";
        public string DownpipeListMarkerGlyph => "▼";
        public string SnapToRevitGlyph => "→";

        #region Właściwości (Properties)

        /// <summary>
        /// The setter does nothing when the value is unchanged, so assigning the same value never
        /// rewrites config or queues a save. When Params is null, only the field changes and the
        /// save is still queued. The constructor sets the backing field directly and does not go
        /// through this setter.
        /// </summary>
        public bool EnableDebugSnapshots
        {
            get => _enableDebugSnapshots;
            set
            {
                if (_enableDebugSnapshots != value)
                {
                    _enableDebugSnapshots = value;
                    if (GarvetiaConfig.Params != null)
                    {
                        // A missing entry is created with its Name set, so the flag can be written
                        // even if the loaded config never held it.
                        if (GarvetiaConfig.Params.EnableEditModeDebugSnapshot == null)
                            GarvetiaConfig.Params.EnableEditModeDebugSnapshot = new Param { Name = "EnableEditModeDebugSnapshot" };
                        GarvetiaConfig.Params.EnableEditModeDebugSnapshot.Value = value ? "true" : "false";
                    }
                    QueuePersistEditModeLayout();
                }
            }
        }

        public bool EnableTraceLog
        {
            get => _enableTraceLog;
            set
            {
                if (_enableTraceLog != value)
                {
                    _enableTraceLog = value;
                    // Unlike the other flags, this one also switches the static TraceLog at once,
                    // so logging starts or stops with the next call.
                    TraceLog.Enabled = value;
                    if (GarvetiaConfig.Params != null)
                    {
                        if (GarvetiaConfig.Params.EnableTraceLog == null)
                            GarvetiaConfig.Params.EnableTraceLog = new Param { Name = "EnableTraceLog" };
                        GarvetiaConfig.Params.EnableTraceLog.Value = value ? "true" : "false";
                    }
                    QueuePersistEditModeLayout();
                }
            }
        }

        public bool EnableTelemetry
        {
            get => _enableTelemetry;
            set
            {
                if (_enableTelemetry != value)
                {
                    _enableTelemetry = value;
                    if (GarvetiaConfig.Params != null)
                    {
                        if (GarvetiaConfig.Params.EnableTelemetry == null)
                            GarvetiaConfig.Params.EnableTelemetry = new Param { Name = "EnableTelemetry" };
                        GarvetiaConfig.Params.EnableTelemetry.Value = value ? "true" : "false";
                    }
                    QueuePersistEditModeLayout();
                }
            }
        }

        public bool EnableLocalTelemetryLogging
        {
            get => _enableLocalTelemetryLogging;
            set
            {
                if (_enableLocalTelemetryLogging != value)
                {
                    _enableLocalTelemetryLogging = value;
                    if (GarvetiaConfig.Params != null)
                    {
                        if (GarvetiaConfig.Params.EnableLocalTelemetryLogging == null)
                            GarvetiaConfig.Params.EnableLocalTelemetryLogging = new Param { Name = "EnableLocalTelemetryLogging" };
                        GarvetiaConfig.Params.EnableLocalTelemetryLogging.Value = value ? "true" : "false";
                    }
                    QueuePersistEditModeLayout();
                }
            }
        }

        public bool RegeneratePerElement
        {
            get => _regeneratePerElement;
            set
            {
                if (_regeneratePerElement != value)
                {
                    _regeneratePerElement = value;
                    if (GarvetiaConfig.Params != null)
                    {
                        if (GarvetiaConfig.Params.RegeneratePerElement == null)
                            GarvetiaConfig.Params.RegeneratePerElement = new Param { Name = "RegeneratePerElement" };
                        GarvetiaConfig.Params.RegeneratePerElement.Value = value ? "true" : "false";
                    }
                    QueuePersistEditModeLayout();
                }
            }
        }

        public bool UseAlternativeSlopeProfile
        {
            get => _useAlternativeSlopeProfile;
            set
            {
                if (_useAlternativeSlopeProfile != value)
                {
                    _useAlternativeSlopeProfile = value;
                    if (GarvetiaConfig.Params != null)
                    {
                        if (GarvetiaConfig.Params.UseAlternativeSlopeProfile == null)
                            GarvetiaConfig.Params.UseAlternativeSlopeProfile = new Param { Name = "UseAlternativeSlopeProfile" };
                        GarvetiaConfig.Params.UseAlternativeSlopeProfile.Value = value ? "true" : "false";
                    }
                    QueuePersistEditModeLayout();
                }
            }
        }

        public bool ShowDownpipeProjectionDebug
        {
            get => _showDownpipeProjectionDebug;
            set
            {
                if (_showDownpipeProjectionDebug != value)
                {
                    _showDownpipeProjectionDebug = value;
                    if (GarvetiaConfig.Params != null)
                    {
                        if (GarvetiaConfig.Params.ShowDownpipeProjectionDebug == null)
                            GarvetiaConfig.Params.ShowDownpipeProjectionDebug = new Param { Name = "ShowDownpipeProjectionDebug" };
                        GarvetiaConfig.Params.ShowDownpipeProjectionDebug.Value = value ? "true" : "false";
                    }
                    // The renderer's static flag is updated together with the config entry, so the
                    // projection overlay follows the checkbox without needing a reload.
                    DcRenderCoreServices.ShowDownpipeProjectionDebug = value;
                    QueuePersistEditModeLayout();
                }
            }
        }

        public bool ShowDownpipeAutoWallProjectionDebug
        {
            get => _showDownpipeAutoWallProjectionDebug;
            set
            {
                if (_showDownpipeAutoWallProjectionDebug != value)
                {
                    _showDownpipeAutoWallProjectionDebug = value;
                    if (GarvetiaConfig.Params != null)
                    {
                        if (GarvetiaConfig.Params.ShowDownpipeAutoWallProjectionDebug == null)
                            GarvetiaConfig.Params.ShowDownpipeAutoWallProjectionDebug = new Param { Name = "ShowDownpipeAutoWallProjectionDebug" };
                        GarvetiaConfig.Params.ShowDownpipeAutoWallProjectionDebug.Value = value ? "true" : "false";
                    }
                    // Same pattern as the projection flag: the field, the config entry and the
                    // renderer's static flag change together, and then a layout save is queued.
                    DcRenderCoreServices.ShowDownpipeAutoWallProjectionDebug = value;
                    QueuePersistEditModeLayout();
                }
            }
        }

        #endregion
        #region Konstruktor

        /// <summary>
        /// Order matters in this constructor. Collections and sentinels are set first, then the
        /// XAML is loaded, then panels and handlers are wired, then saved values are applied to
        /// controls, and only then are DataContext, window events and the first edge refresh set
        /// up.
        /// </summary>
        public UI_EditMode(UIApplication uiApp)
        {
            // These fields are set before InitializeComponent, so anything that runs while the
            // XAML loads already finds non-null collections and the -1 or MinValue sentinels.
            _telemetryAccumErrors = new List<string>();
            _runInfoNeedSummaryDetailsText = string.Empty;
            // -1 marks that no component element has been selected yet. The two projection-debug
            // ids below use the same sentinel.
            _lastSelectedComponentRevitElementId = -1;
            // MinValue means the window has never been activated. OnWindowActivated treats it as
            // an infinite gap, so the first activation is never debounced.
            _lastWindowActivatedUtc = DateTime.MinValue;
            _recentlyRepairedCids = new HashSet<string>();
            _recentlyGeneratedCids = new HashSet<string>();
            // 470 is the default main-column width. It is used as the fallback when no width is
            // saved in config.
            _lastMainColumnWidth = 470d;
            _lastWorkPanelHeight = EditModeDefaultWorkPanelHeight;
            _lastDebugPanelWidth = EditModeDefaultDebugPanelWidth;
            _lastVisualizationPanelWidth = EditModeDefaultVisualizationPanelWidth;
            _cachedAlignDownpipeIds = new List<int>();
            _traceSelectionContext = "none";
            _lastProjectionDebugRevitId = -1;
            _lastAutoWallProjectionDebugRevitId = -1;
            _currentRuns = new List<GutterRun>();
            _currentEdges = new List<GutterEdge>();
            _flashingFilter = new FlashingFilter();
            _edgeGeometryDriftById = new Dictionary<string, GutterEdgeChangeTracker.EdgeChangeKind>();
            _currentPoints = new List<DrainPoint>();
            // Stays false while saved values are pushed into the sliders below, and becomes true
            // only after all of them, including drain spacing, are set.
            _sliderInitialized = false;

            // The named controls used from here on (panels, sliders, checkboxes, toggles) exist
            // only after this call.
            InitializeComponent();

            // Wire panel-set partial classes to this parent.
            downpipePanel.Host = this;
            // Each panel calls back into this window through its host interface, so these
            // assignments must come before the user can interact with any panel.
            runPanel.Host = this;
            runsListPanel.Host = this;
            edgesListPanel.Host = this;
            pointsListPanel.Host = this;
            componentsListPanel.Host = this;
            actionButtonsPanel.Host = this;
            optionsPanel.Host = this;
            debugPanel.Host = this;
            flashingPanel.Host = this;

            // Version number in Developer Panel.
            string version = "Version 1.0.1";
            // The text is fixed here, not read from the assembly.
            txtDeveloperPanelVersion.Text = version;

            // The last argument, handledEventsToo = true, makes the tracer see selection, toggle,
            // range and text events even after an inner control has marked them handled. The
            // tracers only log and never change e.Handled.
            AddHandler(
    System.Windows.Controls.Primitives.Selector.SelectionChangedEvent,
    new SelectionChangedEventHandler(TraceUiSelectionChanged),
    true);

            AddHandler(
                System.Windows.Controls.Primitives.ToggleButton.CheckedEvent,
                new RoutedEventHandler(TraceUiToggleChanged),
                true);

            AddHandler(
                System.Windows.Controls.Primitives.ToggleButton.UncheckedEvent,
                new RoutedEventHandler(TraceUiToggleChanged),
                true);

            AddHandler(
                System.Windows.Controls.Primitives.RangeBase.ValueChangedEvent,
                new RoutedPropertyChangedEventHandler<double>(TraceUiRangeValueChanged),
                true);

            AddHandler(
                System.Windows.Controls.Primitives.TextBoxBase.TextChangedEvent,
                new TextChangedEventHandler(TraceUiTextChanged),
                true);

            // LocalizationManager is a shared instance. Unsubscribing on Closed stops it from
            // keeping a closed window alive or calling refresh methods on it.
            LocalizationManager.Instance.PropertyChanged += OnLanguageChanged;
            this.Closed += (_, __) => LocalizationManager.Instance.PropertyChanged -= OnLanguageChanged;

            // Sets the hint tooltip image once at startup. OnLanguageChanged sets it again
            // whenever the language changes.
            UpdateInfographicHintTooltipImage();


            _uiApp = uiApp;
            // The callbacks are attached before ExternalEvent.Create, so results, progress and
            // info messages from the Revit-side handler always have somewhere to go.
            _handler = new EditModeEventHandler();
            _handler.OnActionCompleted = OnHandlerActionCompleted;
            _handler.OnRepairCompleted = HandleRepairCompleted;
            _handler.OnGenerateCompleted = HandleGenerateCompleted;
            _handler.OnInfoMessage = ShowInfoMessage;
            _handler.OnProgressChanged = HandleProgressChanged;
            _handler.OnProgressEnded = HandleProgressEnded;
            // Revit API work cannot run directly from this modeless window. Raising this event
            // asks Revit to run _handler later, inside a valid API context.
            _externalEvent = ExternalEvent.Create(_handler);

            // 3 is the default when no value is saved. If a saved string cannot be parsed,
            // TryParse sets its out value to 0, so the slider and renderer get 0, not 3. The same
            // applies to the other TryParse blocks below.
            double lineThickness = 3;
            if (GarvetiaConfig.Params?.LineThickness?.Value != null)
                double.TryParse(GarvetiaConfig.Params.LineThickness.Value, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out lineThickness);
            sliderLineWidth.Value = lineThickness;
            // The slider value and the renderer's static value are set separately here, so the
            // renderer is correct even before any slider event is handled.
            DcRenderCoreServices.LineHalfWidth = lineThickness;

            double crossSize = 20;
            if (GarvetiaConfig.Params?.CrossSize?.Value != null)
                double.TryParse(GarvetiaConfig.Params.CrossSize.Value, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out crossSize);
            sliderCrossSize.Value = crossSize;
            DcRenderCoreServices.CrossSize = crossSize;

            double pointerSize = 20;
            if (GarvetiaConfig.Params?.PointerSize?.Value != null)
                double.TryParse(GarvetiaConfig.Params.PointerSize.Value, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out pointerSize);
            sliderComponentPointerSize.Value = pointerSize;
            DcRenderCoreServices.PointerSize = pointerSize;

            bool showHighPoints = false;
            if (GarvetiaConfig.Params?.ShowHighPoints?.Value != null)
                bool.TryParse(GarvetiaConfig.Params.ShowHighPoints.Value, out showHighPoints);
            EditModeManager.ShowHighPoints = showHighPoints;
            // High points are only drawn while geometry is shown as well. With ShowGeometry false
            // the renderer flag stays false, even though the manager keeps the user's choice.
            DcRenderCoreServices.ShowHighPoints = EditModeManager.ShowGeometry && showHighPoints;

            // The flag is raised while the option checkboxes are set from config, and the finally
            // block always clears it, even if an assignment throws.
            _isLoadingOptionFlags = true;
            try
            {
                // The default is true, but an unparsable saved value turns it false, because
                // bool.TryParse sets false on failure.
                bool autoRepairVal = true;
                if (GarvetiaConfig.Params?.AutoRepairOnGeometryChange?.Value != null)
                    bool.TryParse(GarvetiaConfig.Params.AutoRepairOnGeometryChange.Value, out autoRepairVal);
                EditModeManager.AutoRepairOnGeometryChange = autoRepairVal;
                chkSyncRoofGeometry.IsChecked = autoRepairVal;

                bool autoRepairRunVal = false;
                if (GarvetiaConfig.Params?.AutoRepairRunOnDrift?.Value != null)
                    bool.TryParse(GarvetiaConfig.Params.AutoRepairRunOnDrift.Value, out autoRepairRunVal);
                EditModeManager.AutoRepairRunOnDrift = autoRepairRunVal;
                chkAutoRepairRun.IsChecked = autoRepairRunVal;

                bool autoAlignDownpipesVal = false;
                if (GarvetiaConfig.Params?.AutoAlignDownpipes?.Value != null)
                    bool.TryParse(GarvetiaConfig.Params.AutoAlignDownpipes.Value, out autoAlignDownpipesVal);
                EditModeManager.AutoAlignDownpipes = autoAlignDownpipesVal;
                chkAutoAlignDownpipes.IsChecked = autoAlignDownpipesVal;

                bool syncSelectionVal = true;
                if (GarvetiaConfig.Params?.SyncSelectionWithRevit?.Value != null)
                    bool.TryParse(GarvetiaConfig.Params.SyncSelectionWithRevit.Value, out syncSelectionVal);
                EditModeManager.SyncSelectionWithRevit = syncSelectionVal;
                chkSyncSelection.IsChecked = syncSelectionVal;

                bool autoZoomVal = false;
                if (GarvetiaConfig.Params?.AutoZoomToSelectedRun?.Value != null)
                    bool.TryParse(GarvetiaConfig.Params.AutoZoomToSelectedRun.Value, out autoZoomVal);
                EditModeManager.AutoZoomToSelectedRun = autoZoomVal;
                chkAutoZoomToRun.IsChecked = autoZoomVal;
            }
            finally
            {
                _isLoadingOptionFlags = false;
            }

            // ParseParamDouble keeps the fallback when parsing fails, so a missing or bad saved
            // size leaves the size set in XAML, unlike the TryParse blocks above.
            double windowWidth = ParseParamDouble(GarvetiaConfig.Params?.EditModeWindowWidth?.Value, Width);
            double windowHeight = ParseParamDouble(GarvetiaConfig.Params?.EditModeWindowHeight?.Value, Height);
            // Each saved size is raised to its minimum. For example, with no saved main-column
            // width, the fallback 470 from the start of the constructor is used and then compared
            // with EditModeMainColumnMinWidth.
            _lastMainColumnWidth = Math.Max(EditModeMainColumnMinWidth, ParseParamDouble(GarvetiaConfig.Params?.EditModeMainColumnWidth?.Value, _lastMainColumnWidth));
            _lastWorkPanelHeight = Math.Max(EditModeWorkPanelMinHeight, ParseParamDouble(GarvetiaConfig.Params?.EditModeWorkPanelHeight?.Value, _lastWorkPanelHeight));
            _lastDebugPanelWidth = Math.Max(EditModeAdvancedLeftColumnMinWidth, ParseParamDouble(GarvetiaConfig.Params?.EditModeDebugPanelWidth?.Value, _lastDebugPanelWidth));
            _lastVisualizationPanelWidth = Math.Max(EditModeDefaultWorkPanelHeight, ParseParamDouble(GarvetiaConfig.Params?.EditModeVisualizationPanelWidth?.Value, _lastVisualizationPanelWidth));
            // The run-info height is only clamped to be non-negative. A saved "-5" becomes 0.
            _lastRunInfoHeight = Math.Max(0, ParseParamDouble(GarvetiaConfig.Params?.EditModeRunInfoHeight?.Value, _lastRunInfoHeight));
            double persistedAdvancedWidth = ParseParamDouble(GarvetiaConfig.Params?.EditModeAdvancedColumnWidth?.Value, _lastAdvancedColumnWidth);
            // A width of zero or less means no advanced column width is kept and is stored as 0.
            // Any positive width is raised to the column minimum.
            _lastAdvancedColumnWidth = persistedAdvancedWidth > 0
                ? Math.Max(EditModeAdvancedLeftColumnMinWidth, persistedAdvancedWidth)
                : 0d;
            // Saved window sizes are never allowed below the MinWidth and MinHeight set in XAML.
            Width = Math.Max(MinWidth, windowWidth);
            Height = Math.Max(MinHeight, windowHeight);

            // The fallback is the toggle's current IsChecked from XAML, so a missing entry keeps
            // the designed collapse state.
            bool persistedWorkExpanded = ParseParamBool(GarvetiaConfig.Params?.EditModeWorkPanelExpanded?.Value, tglWorkPanel.IsChecked == true);
            bool persistedDebugExpanded = ParseParamBool(GarvetiaConfig.Params?.EditModeDebugPanelExpanded?.Value, tglDebugPanel.IsChecked == true);
            bool persistedVisualizationExpanded = ParseParamBool(GarvetiaConfig.Params?.EditModeVisualizationPanelExpanded?.Value, tglVisualizationPanel.IsChecked == true);
            // While this flag is set, the Apply*CollapseState calls restore the saved state. The
            // finally block always clears it again.
            _suppressPanelAutoResize = true;
            try
            {
                tglWorkPanel.IsChecked = persistedWorkExpanded;
                ApplyWorkPanelCollapseState(persistedWorkExpanded);
                tglVisualizationPanel.IsChecked = persistedVisualizationExpanded;
                ApplyVisualizationPanelCollapseState(persistedVisualizationExpanded);
                // The debug panel opens only when it was saved expanded and debug options are
                // enabled, so a saved "true" is ignored when ShowDebugOptions is off.
                tglDebugPanel.IsChecked = persistedDebugExpanded && GarvetiaConfig.ShowDebugOptions;
                ApplyDebugPanelCollapseState(tglDebugPanel.IsChecked == true);
            }
            finally
            {
                _suppressPanelAutoResize = false;
            }

            double runLabelSize = 28;
            if (GarvetiaConfig.Params?.RunLabelSize?.Value != null)
                double.TryParse(GarvetiaConfig.Params.RunLabelSize.Value, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out runLabelSize);
            // The run label size follows the same pattern as the first sliders: a default of 28,
            // an invariant parse, then both the slider and the renderer are set.
            sliderRunLabelSize.Value = runLabelSize;
            DcRenderCoreServices.RunLabelSize = runLabelSize;

            bool showOffsetCurveVal = false;
            if (GarvetiaConfig.Params?.ShowOffsetCurve?.Value != null)
                bool.TryParse(GarvetiaConfig.Params.ShowOffsetCurve.Value, out showOffsetCurveVal);
            EditModeManager.ShowOffsetCurve = showOffsetCurveVal;
            chkShowOffsetCurve.IsChecked = showOffsetCurveVal;

            bool showOffsetNormalsVal = false;
            if (GarvetiaConfig.Params?.ShowOffsetNormals?.Value != null)
                bool.TryParse(GarvetiaConfig.Params.ShowOffsetNormals.Value, out showOffsetNormalsVal);
            EditModeManager.ShowOffsetNormals = showOffsetNormalsVal;
            chkShowOffsetNormals.IsChecked = showOffsetNormalsVal;

            bool showSlopeProfileVal = false;
            if (GarvetiaConfig.Params?.ShowSlopeProfile?.Value != null)
                bool.TryParse(GarvetiaConfig.Params.ShowSlopeProfile.Value, out showSlopeProfileVal);
            EditModeManager.ShowSlopeProfile = showSlopeProfileVal;
            chkShowSlopeProfile.IsChecked = showSlopeProfileVal;

            bool showFlashingChainVal = false;
            if (GarvetiaConfig.Params?.ShowFlashingChain?.Value != null)
                bool.TryParse(GarvetiaConfig.Params.ShowFlashingChain.Value, out showFlashingChainVal);
            EditModeManager.ShowFlashingChain = showFlashingChainVal;
            chkShowFlashingChain.IsChecked = showFlashingChainVal;

            // The offset-curve and slope-profile thicknesses both default to
            // FlashingStockPieceLengthMeters when nothing is saved.
            double offsetCurveThickness = FlashingStockPieceLengthMeters;
            if (GarvetiaConfig.Params?.OffsetCurveThickness?.Value != null)
                double.TryParse(GarvetiaConfig.Params.OffsetCurveThickness.Value, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out offsetCurveThickness);
            sliderOffsetCurveThickness.Value = offsetCurveThickness;
            DcRenderCoreServices.OffsetCurveThickness = offsetCurveThickness;

            double slopeProfileThickness = FlashingStockPieceLengthMeters;
            if (GarvetiaConfig.Params?.SlopeProfileThickness?.Value != null)
                double.TryParse(GarvetiaConfig.Params.SlopeProfileThickness.Value, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out slopeProfileThickness);
            sliderSlopeProfileThickness.Value = slopeProfileThickness;
            DcRenderCoreServices.SlopeProfileThickness = slopeProfileThickness;
            // These checkboxes reflect whatever EditModeManager already holds; ShowHighPoints was
            // set above from config.
            chkShowGeometry.IsChecked = EditModeManager.ShowGeometry;
            chkShowHighPoints.IsChecked = EditModeManager.ShowHighPoints;

            // Feet are converted to meters, rounded to a whole meter and clamped to the slider's
            // range. For example, 30 ft gives 9.144 m, which becomes 9 if 9 lies within
            // Minimum..Maximum.
            double drainSpacingMeters = GarvetiaConfig.DefaultDrainSpacingFeet * 0.3048;
            if (sliderDrainSpacing != null)
                sliderDrainSpacing.Value = Math.Max(sliderDrainSpacing.Minimum, Math.Min(sliderDrainSpacing.Maximum, Math.Round(drainSpacingMeters)));

            _sliderInitialized = true;

            // The renderer is marked ready only after all of its sizes and flags above have been
            // set.
            DcRenderCoreServices.IsRenderReady = true;

            // Assigning the backing fields directly skips the property setters, so loading does
            // not write config or queue a layout save.
            _enableDebugSnapshots = GarvetiaConfig.EnableEditModeDebugSnapshot;
            _enableTraceLog = GarvetiaConfig.EnableTraceLog;
            TraceLog.Enabled = _enableTraceLog;
            _enableTelemetry = GarvetiaConfig.EnableTelemetry;
            _enableLocalTelemetryLogging = GarvetiaConfig.EnableLocalTelemetryLogging;
            _regeneratePerElement = GarvetiaConfig.RegeneratePerElement;
            _useAlternativeSlopeProfile = GarvetiaConfig.UseAlternativeSlopeProfile;
            _showDownpipeProjectionDebug = GarvetiaConfig.ShowDownpipeProjectionDebug;
            DcRenderCoreServices.ShowDownpipeProjectionDebug = _showDownpipeProjectionDebug;
            _showDownpipeAutoWallProjectionDebug = GarvetiaConfig.ShowDownpipeAutoWallProjectionDebug;
            DcRenderCoreServices.ShowDownpipeAutoWallProjectionDebug = _showDownpipeAutoWallProjectionDebug;
            // The boxes show the restored values. Their handlers ignore these changes, since the
            // layout is not loaded yet.
            chkUseAlternativeSlopeProfile.IsChecked = _useAlternativeSlopeProfile;
            chkShowDownpipeProjectionDebug.IsChecked = _showDownpipeProjectionDebug;
            chkShowDownpipeAutoWallProjectionDebug.IsChecked = _showDownpipeAutoWallProjectionDebug;

            // With debug options off, the toggle is hidden. The block below also forces the panel
            // collapsed under the same resize suppression.
            tglDebugPanel.Visibility = GarvetiaConfig.ShowDebugOptions ? Visibility.Visible : Visibility.Collapsed;
            if (!GarvetiaConfig.ShowDebugOptions)
            {
                if (tglDebugPanel.IsChecked == true)
                {
                    _suppressPanelAutoResize = true;
                    try
                    {
                        tglDebugPanel.IsChecked = false;
                        ApplyDebugPanelCollapseState(false);
                    }
                    finally
                    {
                        _suppressPanelAutoResize = false;
                    }
                }
            }

            // DataContext is set after all values are applied, so bindings read the restored state
            // rather than the XAML defaults.
            DataContext = this;
            // A null checkbox or an indeterminate state both count as labels off.
            DcRenderCoreServices.ShowRunLabels = chkShowLabels?.IsChecked ?? false;

            // Window events are attached only at the end of the constructor, so none of them can
            // fire while it is half built. ScheduleEditModeRenderSync runs when the window has
            // loaded.
            Loaded += ScheduleEditModeRenderSync;
            SizeChanged += UI_EditMode_SizeChanged;
            Activated += OnWindowActivated;
            PreviewMouseDown += OnWindowPreviewMouseDown;
            Deactivated += OnWindowDeactivated;
            HookOffsetSliderAdjustCompleted();

            // Fills the edge list once from the current state before the window is shown. Refresh
            // and language changes call the same method later.
            RefreshEdgeList();
        }

        #endregion
        #region Trace instrumentation

        /// <summary>
        /// Each tracer checks this first, so a disabled log costs one field read per UI event.
        /// </summary>
        private bool IsTraceLoggingEnabled() => _enableTraceLog;

        private void TraceLogUi(string context, string message)
        {
            if (!IsTraceLoggingEnabled())
                return;

            // The counter is only advanced when logging is on, so logged lines carry numbers
            // without gaps, in the order they were logged.
            long seq = ++_traceUiEventSeq;
            TraceLog.LogMessage(context, $"seq={seq}; {message}");
        }

        /// <summary>
        /// Uses the element's Name when it has a non-blank one. Otherwise it uses the CLR type
        /// name, or "(null)" for a null element.
        /// </summary>
        private static string GetEventElementLabel(object element)
        {
            if (element is FrameworkElement fe && !string.IsNullOrWhiteSpace(fe.Name))
                return fe.Name;

            return element?.GetType().Name ?? "(null)";
        }

        private void TraceUiSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (!IsTraceLoggingEnabled())
                return;

            string source = GetEventElementLabel(e?.Source);
            string original = GetEventElementLabel(e?.OriginalSource);

            // Logs how many items were added and removed along with _isRefreshing and
            // _traceSelectionContext, so selection changes caused by a refresh can be told apart
            // from user clicks.
            TraceLogUi(
                "UI_EditMode.SelectionChanged",
                $"source={source}; original={original}; added={e?.AddedItems?.Count ?? 0}; removed={e?.RemovedItems?.Count ?? 0}; isRefreshing={_isRefreshing}; context={_traceSelectionContext}");
        }

        private void TraceUiToggleChanged(object sender, RoutedEventArgs e)
        {
            if (!IsTraceLoggingEnabled())
                return;

            string source = GetEventElementLabel(e?.Source);
            var checkBox = e?.Source as CheckBox;
            // Only CheckBox sources report a state. Other toggle buttons, and a checkbox in the
            // indeterminate state, log "n/a".
            string isChecked = checkBox?.IsChecked.HasValue == true
                ? checkBox.IsChecked.Value.ToString()
                : "n/a";

            TraceLogUi(
                "UI_EditMode.ToggleChanged",
                $"event={e?.RoutedEvent?.Name}; source={source}; isChecked={isChecked}");
        }

        private void TraceUiRangeValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (!IsTraceLoggingEnabled())
                return;

            string source = GetEventElementLabel(e?.Source);

            // Values are written with three decimals. A null e prints empty values rather than
            // throwing.
            TraceLogUi(
                "UI_EditMode.ValueChanged",
                $"source={source}; old={e?.OldValue:F3}; new={e?.NewValue:F3}");
        }

        private void TraceUiTextChanged(object sender, TextChangedEventArgs e)
        {
            if (!IsTraceLoggingEnabled())
                return;

            string source = GetEventElementLabel(e?.Source);

            // Only the source is logged; the text itself is not written to the trace.
            TraceLogUi(
                "UI_EditMode.TextChanged",
                $"source={source}");
        }

        #endregion

        private void OnWindowActivated(object sender, EventArgs e)
        {
            // Debounce: focus can bounce between the Revit view window and the
            // toolbox window several times in a few ms. We only want to act
            // once per real activation.
            var now = DateTime.UtcNow;
            // The gap is measured from the last handled activation, because debounced calls return
            // before the timestamp is updated. For example, with a handled activation at 0 ms,
            // activations at 50 and 100 ms are dropped and one at 130 ms is handled.
            double elapsedMs = _lastWindowActivatedUtc == DateTime.MinValue
                ? double.MaxValue
                : (now - _lastWindowActivatedUtc).TotalMilliseconds;
            if (elapsedMs < 120.0)
            {
                TraceLogUi("UI_EditMode.OnWindowActivated", $"debounced; elapsedMs={elapsedMs:F1}; pickActive={EditModeManager.IsPickActive}; pickCancelPosted={_pickCancelPosted}");
                return;
            }
            _lastWindowActivatedUtc = now;

            // Snapshot pick state before trying to cancel an active pick.
            bool pickActive = EditModeManager.IsPickActive;
            bool cancelPosted = TryCancelActivePick();
            TraceLogUi("UI_EditMode.OnWindowActivated", $"handled; pickActive={pickActive}; cancelPosted={cancelPosted}; pickCancelPosted={_pickCancelPosted}");

            // Re-evaluate view graphic style warnings once the window owns focus
            // again. Dispatched at Background priority so the activation tick
            // finishes first.
            Dispatcher.BeginInvoke(
                System.Windows.Threading.DispatcherPriority.Background,
                new Action(() => EditModeManager.RefreshViewGraphicStyleViewWarnings()));
        }

        /// <summary>
        /// Returns the fallback for null, empty or unparsable input. The parse is culture-invariant
        /// to match how the constructor reads other saved numbers.
        /// </summary>
        private static double ParseParamDouble(string value, double fallback)
        {
            return double.TryParse(value, System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out double result)
                ? result
                : fallback;
        }

        /// <summary>
        /// Returns the fallback for null or unparsable input, unlike a bare bool.TryParse, which
        /// would give false.
        /// </summary>
        private static bool ParseParamBool(string value, bool fallback)
        {
            return bool.TryParse(value, out bool result) ? result : fallback;
        }

        #region Refresh

        /// <summary>
        /// Public entry point for outside callers. For now it only rebuilds the edge list.
        /// </summary>
        public void Refresh()
        {
            RefreshEdgeList();
        }

        private void OnLanguageChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Only a null or empty property name, which by WPF convention means all properties
            // changed, or the indexer change "Item[]" counts as a language change. Any other named
            // property is ignored.
            if (!string.IsNullOrEmpty(e?.PropertyName) && e.PropertyName != "Item[]") return;
            // The change may be raised from another thread. In that case the call is re-posted to
            // this window's dispatcher and the same checks run again there.
            if (!Dispatcher.CheckAccess()) { Dispatcher.BeginInvoke(new Action(() => OnLanguageChanged(sender, e))); return; }
            // Every text-bearing panel and the hint image are rebuilt, so all labels switch to the
            // new language together.
            RefreshEdgeList();
            RefreshRunInfoPanel();
            RefreshEdgeInfoPanel();
            RefreshInfoPanel();
            UpdateInfographicHintTooltipImage();
        }
        #endregion
    }
}
