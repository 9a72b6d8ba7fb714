namespace CalleBex {
    
    
    /// <summary>
    /// UI_EditMode
    /// </summary>
    public partial class UI_EditMode : System.Windows.Window, IActionButtonsPanelHost, IComponentsListPanelHost, IEdgesListPanelHost, IFlashingPanelHost, IOptionsPanelHost, IPointsListPanelHost, IRunsListPanelHost, IDownpipePanelHost, IGutterRunPanelHost, IDebugPanelHost, System.Windows.Markup.IComponentConnector {
        
        
        #line default
        #line hidden
        
        
        #line 303 "..\..\UI_EditMode.xaml"
        internal System.Windows.Controls.Grid rootGrid;
        
        #line default
        #line hidden
        
        
        #line 344 "..\..\UI_EditMode.xaml"
        internal System.Windows.Controls.TextBlock txtSchedulingWarning;
        
        #line default
        #line hidden
        
        
        #line 347 "..\..\UI_EditMode.xaml"
        internal System.Windows.Controls.Border pnlMissingLibraryWarning;
        
        #line default
        #line hidden
        
        
        #line 352 "..\..\UI_EditMode.xaml"
        internal System.Windows.Controls.Border pnlInfoMessage;
        
        #line default
        #line hidden
        
        
        #line 364 "..\..\UI_EditMode.xaml"
        internal System.Windows.Controls.TextBlock txtInfoMessage;
        
        #line default
        #line hidden
        
        
        #line 367 "..\..\UI_EditMode.xaml"
        internal System.Windows.Controls.Border pnlPickingBanner;
        
        #line default
        #line hidden
        
        
        #line 380 "..\..\UI_EditMode.xaml"
        internal System.Windows.Controls.TextBlock txtPickingBanner;
        
        #line default
        #line hidden
        
        
        #line 383 "..\..\UI_EditMode.xaml"
        internal System.Windows.Controls.Border pnlRealisticWarning;
        
        #line default
        #line hidden
        
        
        #line 392 "..\..\UI_EditMode.xaml"
        internal System.Windows.Controls.TextBlock txtRealisticWarning;
        
        #line default
        #line hidden
        
        
        #line 398 "..\..\UI_EditMode.xaml"
        internal System.Windows.Controls.Grid gridMainArea;
        
        #line default
        #line hidden
        
        
        #line 400 "..\..\UI_EditMode.xaml"
        internal System.Windows.Controls.Grid gridMainColumns;
        
        #line default
        #line hidden
        
        
        #line 403 "..\..\UI_EditMode.xaml"
        internal System.Windows.Controls.ColumnDefinition colActionsPanel;
        
        #line default
        #line hidden
        
        
        #line 408 "..\..\UI_EditMode.xaml"
        internal System.Windows.Controls.ColumnDefinition colVisualizationPanel;
        
        #line default
        #line hidden
        
        
        #line 411 "..\..\UI_EditMode.xaml"
        internal System.Windows.Controls.ColumnDefinition colMainPanel;
        
        #line default
        #line hidden
        
        
        #line 417 "..\..\UI_EditMode.xaml"
        internal System.Windows.Controls.ColumnDefinition colDebugPanel;
        
        #line default
        #line hidden
        
        
        #line 423 "..\..\UI_EditMode.xaml"
        internal System.Windows.Controls.RowDefinition rowMainTop;
        
        #line default
        #line hidden
        
        
        #line 425 "..\..\UI_EditMode.xaml"
        internal System.Windows.Controls.RowDefinition rowWorkPanelBody;
        
        #line default
        #line hidden
        
        
        #line 429 "..\..\UI_EditMode.xaml"
        internal System.Windows.Controls.Grid gridLeftTopPane;
        
        #line default
        #line hidden
        
        
        #line 430 "..\..\UI_EditMode.xaml"
        internal ActionButtonsPanel actionButtonsPanel;
        
        #line default
        #line hidden
        
        
        #line 435 "..\..\UI_EditMode.xaml"
        internal OptionsPanel optionsPanel;
        
        #line default
        #line hidden
        
        
        #line 451 "..\..\UI_EditMode.xaml"
        internal System.Windows.Controls.Button btnInfographicHint;
        
        #line default
        #line hidden
        
        
        #line 457 "..\..\UI_EditMode.xaml"
        internal System.Windows.Controls.Image imgInfographicHintTooltip;
        
        #line default
        #line hidden
        
        
        #line 460 "..\..\UI_EditMode.xaml"
        internal System.Windows.Controls.Border pnlVisualizationBody;
        
        #line default
        #line hidden
        
        
        #line 509 "..\..\UI_EditMode.xaml"
        internal System.Windows.Controls.Slider sliderLineWidth;
        
        #line default
        #line hidden
        
        
        #line 518 "..\..\UI_EditMode.xaml"
        internal System.Windows.Controls.TextBlock txtLineWidth;
        
        #line default
        #line hidden
        
        
        #line 525 "..\..\UI_EditMode.xaml"
        internal System.Windows.Controls.Slider sliderCrossSize;
        
        #line default
        #line hidden
        
        
        #line 534 "..\..\UI_EditMode.xaml"
        internal System.Windows.Controls.TextBlock txtCrossSize;
        
        #line default
        #line hidden
        
        
        #line 541 "..\..\UI_EditMode.xaml"
        internal System.Windows.Controls.Slider sliderComponentPointerSize;
        
        #line default
        #line hidden
        
        
        #line 550 "..\..\UI_EditMode.xaml"
        internal System.Windows.Controls.TextBlock txtPointerSize;
        
        #line default
        #line hidden
        
        
        #line 557 "..\..\UI_EditMode.xaml"
        internal System.Windows.Controls.Slider sliderRunLabelSize;
        
        #line default
        #line hidden
        
        
        #line 566 "..\..\UI_EditMode.xaml"
        internal System.Windows.Controls.TextBlock txtRunLabelSize;
        
        #line default
        #line hidden
        
        
        #line 573 "..\..\UI_EditMode.xaml"
        internal System.Windows.Controls.Slider sliderOffsetCurveThickness;
        
        #line default
        #line hidden
        
        
        #line 582 "..\..\UI_EditMode.xaml"
        internal System.Windows.Controls.TextBlock txtOffsetCurveThickness;
        
        #line default
        #line hidden
        
        
        #line 589 "..\..\UI_EditMode.xaml"
        internal System.Windows.Controls.Slider sliderSlopeProfileThickness;
        
        #line default
        #line hidden
        
        
        #line 598 "..\..\UI_EditMode.xaml"
        internal System.Windows.Controls.TextBlock txtSlopeProfileThickness;
        
        #line default
        #line hidden
        
        
        #line 606 "..\..\UI_EditMode.xaml"
        internal System.Windows.Controls.CheckBox chkShowSlopeProfile;
        
        #line default
        #line hidden
        
        
        #line 614 "..\..\UI_EditMode.xaml"
        internal System.Windows.Controls.RowDefinition rowRunInfo;
        
        #line default
        #line hidden
        
        
        #line 619 "..\..\UI_EditMode.xaml"
        internal System.Windows.Controls.Primitives.ToggleButton tglDebugPanel;
        
        #line default
        #line hidden
        
        
        #line 624 "..\..\UI_EditMode.xaml"
        internal RunsListPanel runsListPanel;
        
        #line default
        #line hidden
        
        
        #line 626 "..\..\UI_EditMode.xaml"
        internal System.Windows.Controls.GridSplitter splitterRunInfo;
        
        #line default
        #line hidden
        
        
        #line 632 "..\..\UI_EditMode.xaml"
        internal System.Windows.Controls.GroupBox grpRunInfo;
        
        #line default
        #line hidden
        
        
        #line 640 "..\..\UI_EditMode.xaml"
        internal System.Windows.Controls.TextBlock txtRunInfoBadgeGlyph;
        
        #line default
        #line hidden
        
        
        #line 642 "..\..\UI_EditMode.xaml"
        internal System.Windows.Controls.TextBlock txtRunInfoRunLabel;
        
        #line default
        #line hidden
        
        
        #line 645 "..\..\UI_EditMode.xaml"
        internal System.Windows.Controls.TextBlock txtRunInfoMaterialPrefix;
        
        #line default
        #line hidden
        
        
        #line 647 "..\..\UI_EditMode.xaml"
        internal System.Windows.Controls.Image imgRunInfoMaterial;
        
        #line default
        #line hidden
        
        
        #line 649 "..\..\UI_EditMode.xaml"
        internal System.Windows.Controls.TextBlock txtRunInfoMaterialName;
        
        #line default
        #line hidden
        
        
        #line 655 "..\..\UI_EditMode.xaml"
        internal System.Windows.Controls.TextBlock txtRunInfoFlashingOn;
        
        #line default
        #line hidden
        
        
        #line 657 "..\..\UI_EditMode.xaml"
        internal System.Windows.Controls.TextBlock txtRunInfoFlashingMaterialSep;
        
        #line default
        #line hidden
        
        
        #line 659 "..\..\UI_EditMode.xaml"
        internal System.Windows.Controls.Image imgRunInfoFlashingMaterial;
        
        #line default
        #line hidden
        
        
        #line 661 "..\..\UI_EditMode.xaml"
        internal System.Windows.Controls.TextBlock txtRunInfoFlashingMaterialName;
        
        #line default
        #line hidden
        
        
        #line 698 "..\..\UI_EditMode.xaml"
        internal System.Windows.Controls.TextBlock txtRunInfoBadgeTooltip;
        
        #line default
        #line hidden
        
        
        #line 700 "..\..\UI_EditMode.xaml"
        internal System.Windows.Controls.TextBlock txtRunInfoEdgeCount;
        
        #line default
        #line hidden
        
        
        #line 702 "..\..\UI_EditMode.xaml"
        internal System.Windows.Controls.TextBlock txtRunInfoDrainpointCount;
        
        #line default
        #line hidden
        
        
        #line 704 "..\..\UI_EditMode.xaml"
        internal System.Windows.Controls.TextBlock txtRunInfoTotalLength;
        
        #line default
        #line hidden
        
        
        #line 710 "..\..\UI_EditMode.xaml"
        internal System.Windows.Controls.TextBlock txtRunInfoGutterNeed;
        
        #line default
        #line hidden
        
        
        #line 717 "..\..\UI_EditMode.xaml"
        internal System.Windows.Controls.TextBlock txtRunInfoGutterNeedDetails;
        
        #line default
        #line hidden
        
        
        #line 724 "..\..\UI_EditMode.xaml"
        internal System.Windows.Controls.TextBlock txtRunInfoDownpipeNeed;
        
        #line default
        #line hidden
        
        
        #line 731 "..\..\UI_EditMode.xaml"
        internal System.Windows.Controls.TextBlock txtRunInfoDownpipeNeedDetails;
        
        #line default
        #line hidden
        
        
        #line 738 "..\..\UI_EditMode.xaml"
        internal System.Windows.Controls.TextBlock txtRunInfoFlashingNeed;
        
        #line default
        #line hidden
        
        
        #line 745 "..\..\UI_EditMode.xaml"
        internal System.Windows.Controls.TextBlock txtRunInfoFlashingNeedDetails;
        
        #line default
        #line hidden
        
        
        #line 757 "..\..\UI_EditMode.xaml"
        internal System.Windows.Controls.Border pnlDebugBody;
        
        #line default
        #line hidden
        
        
        #line 758 "..\..\UI_EditMode.xaml"
        internal System.Windows.Controls.ScrollViewer scrollDebugPanel;
        
        #line default
        #line hidden
        
        
        #line 760 "..\..\UI_EditMode.xaml"
        internal DebugPanel debugPanel;
        
        #line default
        #line hidden
        
        
        #line 780 "..\..\UI_EditMode.xaml"
        internal System.Windows.Controls.Primitives.ToggleButton tglWorkPanel;
        
        #line default
        #line hidden
        
        
        #line 785 "..\..\UI_EditMode.xaml"
        internal System.Windows.Controls.Border pnlWorkPanelBody;
        
        #line default
        #line hidden
        
        
        #line 787 "..\..\UI_EditMode.xaml"
        internal System.Windows.Controls.ColumnDefinition colAdvancedLeft;
        
        #line default
        #line hidden
        
        
        #line 791 "..\..\UI_EditMode.xaml"
        internal GutterRunPanel runPanel;
        
        #line default
        #line hidden
        
        
        #line 795 "..\..\UI_EditMode.xaml"
        internal System.Windows.Controls.Border pnlNoRunSelectedOverlay;
        
        #line default
        #line hidden
        
        
        #line 804 "..\..\UI_EditMode.xaml"
        internal FlashingPanel flashingPanel;
        
        #line default
        #line hidden
        
        
        #line 811 "..\..\UI_EditMode.xaml"
        internal DownpipePanel downpipePanel;
        
        #line default
        #line hidden
        
        
        #line 823 "..\..\UI_EditMode.xaml"
        internal EdgesListPanel edgesListPanel;
        
        #line default
        #line hidden
        
        
        #line 828 "..\..\UI_EditMode.xaml"
        internal PointsListPanel pointsListPanel;
        
        #line default
        #line hidden
        
        
        #line 836 "..\..\UI_EditMode.xaml"
        internal ComponentsListPanel componentsListPanel;
        
        #line default
        #line hidden
        
        
        #line 844 "..\..\UI_EditMode.xaml"
        internal System.Windows.Controls.Grid busyOverlay;
        
        #line default
        #line hidden
        
        
        #line 865 "..\..\UI_EditMode.xaml"
        internal System.Windows.Controls.TextBlock txtBusyProgress;
        
        #line default
        #line hidden
        
        
        #line 872 "..\..\UI_EditMode.xaml"
        internal System.Windows.Controls.Button btnBusyCancel;
        
        #line default
        #line hidden
        
        
        #line 889 "..\..\UI_EditMode.xaml"
        internal System.Windows.Controls.Border borderPickingFrame;
        
        #line default
        #line hidden
        
        private bool _contentLoaded;

        /// <summary>
        /// InitializeComponent
        /// </summary>
        [System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [System.CodeDom.Compiler.GeneratedCodeAttribute("PresentationBuildTasks", "10.0.14.0")]
        public void InitializeComponent() {
            if (_contentLoaded) {
                return;
            }
            _contentLoaded = true;
            System.Uri resourceLocater = new System.Uri("/Garvetia;component/ui_windows/ui_editmode.xaml", System.UriKind.Relative);
            
            #line 1 "..\..\UI_EditMode.xaml"
            System.Windows.Application.LoadComponent(this, resourceLocater);
            
            #line default
            #line hidden
        }
        
        [System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [System.CodeDom.Compiler.GeneratedCodeAttribute("PresentationBuildTasks", "10.0.14.0")]
        internal System.Delegate _CreateDelegate(System.Type delegateType, string handler) {
            return System.Delegate.CreateDelegate(delegateType, this, handler);
        }
        
        [System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [System.CodeDom.Compiler.GeneratedCodeAttribute("PresentationBuildTasks", "10.0.14.0")]
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Never)]
        void System.Windows.Markup.IComponentConnector.Connect(int connectionId, object target) {
            switch (connectionId)
            {
            case 1:
            ((UI_EditMode)(target)).PreviewKeyDown += new System.Windows.Input.KeyEventHandler(this.Window_PreviewKeyDown);
            
            #line default
            #line hidden
            return;
            case 2:
            this.rootGrid = ((System.Windows.Controls.Grid)(target));
            return;
            case 3:
            
            #line 311 "..\..\UI_EditMode.xaml"
            ((System.Windows.Controls.Grid)(target)).MouseLeftButtonDown += new System.Windows.Input.MouseButtonEventHandler(this.Header_MouseLeftButtonDown);
            
            #line default
            #line hidden
            return;
            case 4:
            this.txtSchedulingWarning = ((System.Windows.Controls.TextBlock)(target));
            return;
            case 5:
            
            #line 337 "..\..\UI_EditMode.xaml"
            ((System.Windows.Controls.Button)(target)).Click += new System.Windows.RoutedEventHandler(this.BtnClose_Click);
            
            #line default
            #line hidden
            return;
            case 6:
            this.pnlMissingLibraryWarning = ((System.Windows.Controls.Border)(target));
            return;
            case 7:
            this.pnlInfoMessage = ((System.Windows.Controls.Border)(target));
            return;
            case 8:
            this.txtInfoMessage = ((System.Windows.Controls.TextBlock)(target));
            return;
            case 9:
            this.pnlPickingBanner = ((System.Windows.Controls.Border)(target));
            return;
            case 10:
            this.txtPickingBanner = ((System.Windows.Controls.TextBlock)(target));
            return;
            case 11:
            this.pnlRealisticWarning = ((System.Windows.Controls.Border)(target));
            return;
            case 12:
            this.txtRealisticWarning = ((System.Windows.Controls.TextBlock)(target));
            return;
            case 13:
            this.gridMainArea = ((System.Windows.Controls.Grid)(target));
            return;
            case 14:
            this.gridMainColumns = ((System.Windows.Controls.Grid)(target));
            return;
            case 15:
            this.colActionsPanel = ((System.Windows.Controls.ColumnDefinition)(target));
            return;
            case 16:
            this.colVisualizationPanel = ((System.Windows.Controls.ColumnDefinition)(target));
            return;
            case 17:
            this.colMainPanel = ((System.Windows.Controls.ColumnDefinition)(target));
            return;
            case 18:
            this.colDebugPanel = ((System.Windows.Controls.ColumnDefinition)(target));
            return;
            case 19:
            this.rowMainTop = ((System.Windows.Controls.RowDefinition)(target));
            return;
            case 20:
            this.rowWorkPanelBody = ((System.Windows.Controls.RowDefinition)(target));
            return;
            case 21:
            this.gridLeftTopPane = ((System.Windows.Controls.Grid)(target));
            return;
            case 22:
            this.actionButtonsPanel = ((ActionButtonsPanel)(target));
            return;
            case 23:
            this.optionsPanel = ((OptionsPanel)(target));
            return;
            case 24:
            this.btnInfographicHint = ((System.Windows.Controls.Button)(target));
            
            #line 451 "..\..\UI_EditMode.xaml"
            this.btnInfographicHint.Click += new System.Windows.RoutedEventHandler(this.BtnInfographicHint_Click);
            
            #line default
            #line hidden
            return;
            case 25:
            this.imgInfographicHintTooltip = ((System.Windows.Controls.Image)(target));
            return;
            case 26:
            this.pnlVisualizationBody = ((System.Windows.Controls.Border)(target));
            return;
            case 27:
            this.sliderLineWidth = ((System.Windows.Controls.Slider)(target));
            
            #line 509 "..\..\UI_EditMode.xaml"
            this.sliderLineWidth.ValueChanged += new System.Windows.RoutedPropertyChangedEventHandler<double>(this.SliderLineWidth_ValueChanged);
            
            #line default
            #line hidden
            return;
            case 28:
            this.txtLineWidth = ((System.Windows.Controls.TextBlock)(target));
            return;
            case 29:
            this.sliderCrossSize = ((System.Windows.Controls.Slider)(target));
            
            #line 525 "..\..\UI_EditMode.xaml"
            this.sliderCrossSize.ValueChanged += new System.Windows.RoutedPropertyChangedEventHandler<double>(this.SliderCrossSize_ValueChanged);
            
            #line default
            #line hidden
            return;
            case 30:
            this.txtCrossSize = ((System.Windows.Controls.TextBlock)(target));
            return;
            case 31:
            this.sliderComponentPointerSize = ((System.Windows.Controls.Slider)(target));
            
            #line 541 "..\..\UI_EditMode.xaml"
            this.sliderComponentPointerSize.ValueChanged += new System.Windows.RoutedPropertyChangedEventHandler<double>(this.SliderPointerSize_ValueChanged);
            
            #line default
            #line hidden
            return;
            case 32:
            this.txtPointerSize = ((System.Windows.Controls.TextBlock)(target));
            return;
            case 33:
            this.sliderRunLabelSize = ((System.Windows.Controls.Slider)(target));
            
            #line 557 "..\..\UI_EditMode.xaml"
            this.sliderRunLabelSize.ValueChanged += new System.Windows.RoutedPropertyChangedEventHandler<double>(this.SliderRunLabelSize_ValueChanged);
            
            #line default
            #line hidden
            return;
            case 34:
            this.txtRunLabelSize = ((System.Windows.Controls.TextBlock)(target));
            return;
            case 35:
            this.sliderOffsetCurveThickness = ((System.Windows.Controls.Slider)(target));
            
            #line 573 "..\..\UI_EditMode.xaml"
            this.sliderOffsetCurveThickness.ValueChanged += new System.Windows.RoutedPropertyChangedEventHandler<double>(this.SliderOffsetCurveThickness_ValueChanged);
            
            #line default
            #line hidden
            return;
            case 36:
            this.txtOffsetCurveThickness = ((System.Windows.Controls.TextBlock)(target));
            return;
            case 37:
            this.sliderSlopeProfileThickness = ((System.Windows.Controls.Slider)(target));
            
            #line 589 "..\..\UI_EditMode.xaml"
            this.sliderSlopeProfileThickness.ValueChanged += new System.Windows.RoutedPropertyChangedEventHandler<double>(this.SliderSlopeProfileThickness_ValueChanged);
            
            #line default
            #line hidden
            return;
            case 38:
            this.txtSlopeProfileThickness = ((System.Windows.Controls.TextBlock)(target));
            return;
            case 39:
            this.chkShowSlopeProfile = ((System.Windows.Controls.CheckBox)(target));
            
            #line 606 "..\..\UI_EditMode.xaml"
            this.chkShowSlopeProfile.Checked += new System.Windows.RoutedEventHandler(this.ChkShowSlopeProfile_Changed);
            
            #line 606 "..\..\UI_EditMode.xaml"
            this.chkShowSlopeProfile.Unchecked += new System.Windows.RoutedEventHandler(this.ChkShowSlopeProfile_Changed);
            
            #line default
            #line hidden
            return;
            case 40:
            this.rowRunInfo = ((System.Windows.Controls.RowDefinition)(target));
            return;
            case 41:
            this.tglDebugPanel = ((System.Windows.Controls.Primitives.ToggleButton)(target));
            
            #line 619 "..\..\UI_EditMode.xaml"
            this.tglDebugPanel.Checked += new System.Windows.RoutedEventHandler(this.TglDebugPanel_Changed);
            
            #line 619 "..\..\UI_EditMode.xaml"
            this.tglDebugPanel.Unchecked += new System.Windows.RoutedEventHandler(this.TglDebugPanel_Changed);
            
            #line default
            #line hidden
            return;
            case 42:
            this.runsListPanel = ((RunsListPanel)(target));
            return;
            case 43:
            this.splitterRunInfo = ((System.Windows.Controls.GridSplitter)(target));
            
            #line 626 "..\..\UI_EditMode.xaml"
            this.splitterRunInfo.DragStarted += new System.Windows.Controls.Primitives.DragStartedEventHandler(this.SplitterRunInfo_DragStarted);
            
            #line default
            #line hidden
            
            #line 628 "..\..\UI_EditMode.xaml"
            this.splitterRunInfo.DragCompleted += new System.Windows.Controls.Primitives.DragCompletedEventHandler(this.SplitterRunInfo_DragCompleted);
            
            #line default
            #line hidden
            return;
            case 44:
            this.grpRunInfo = ((System.Windows.Controls.GroupBox)(target));
            return;
            case 45:
            this.txtRunInfoBadgeGlyph = ((System.Windows.Controls.TextBlock)(target));
            return;
            case 46:
            this.txtRunInfoRunLabel = ((System.Windows.Controls.TextBlock)(target));
            return;
            case 47:
            this.txtRunInfoMaterialPrefix = ((System.Windows.Controls.TextBlock)(target));
            return;
            case 48:
            this.imgRunInfoMaterial = ((System.Windows.Controls.Image)(target));
            return;
            case 49:
            this.txtRunInfoMaterialName = ((System.Windows.Controls.TextBlock)(target));
            return;
            case 50:
            this.txtRunInfoFlashingOn = ((System.Windows.Controls.TextBlock)(target));
            return;
            case 51:
            this.txtRunInfoFlashingMaterialSep = ((System.Windows.Controls.TextBlock)(target));
            return;
            case 52:
            this.imgRunInfoFlashingMaterial = ((System.Windows.Controls.Image)(target));
            return;
            case 53:
            this.txtRunInfoFlashingMaterialName = ((System.Windows.Controls.TextBlock)(target));
            return;
            case 54:
            this.txtRunInfoBadgeTooltip = ((System.Windows.Controls.TextBlock)(target));
            return;
            case 55:
            this.txtRunInfoEdgeCount = ((System.Windows.Controls.TextBlock)(target));
            return;
            case 56:
            this.txtRunInfoDrainpointCount = ((System.Windows.Controls.TextBlock)(target));
            return;
            case 57:
            this.txtRunInfoTotalLength = ((System.Windows.Controls.TextBlock)(target));
            
            #line 704 "..\..\UI_EditMode.xaml"
            this.txtRunInfoTotalLength.MouseLeftButtonUp += new System.Windows.Input.MouseButtonEventHandler(this.RunInfoNeedSummary_MouseLeftButtonUp);
            
            #line default
            #line hidden
            return;
            case 58:
            this.txtRunInfoGutterNeed = ((System.Windows.Controls.TextBlock)(target));
            
            #line 710 "..\..\UI_EditMode.xaml"
            this.txtRunInfoGutterNeed.MouseLeftButtonUp += new System.Windows.Input.MouseButtonEventHandler(this.RunInfoNeedSummary_MouseLeftButtonUp);
            
            #line default
            #line hidden
            return;
            case 59:
            this.txtRunInfoGutterNeedDetails = ((System.Windows.Controls.TextBlock)(target));
            
            #line 717 "..\..\UI_EditMode.xaml"
            this.txtRunInfoGutterNeedDetails.MouseLeftButtonUp += new System.Windows.Input.MouseButtonEventHandler(this.RunInfoNeedSummary_MouseLeftButtonUp);
            
            #line default
            #line hidden
            return;
            case 60:
            this.txtRunInfoDownpipeNeed = ((System.Windows.Controls.TextBlock)(target));
            
            #line 724 "..\..\UI_EditMode.xaml"
            this.txtRunInfoDownpipeNeed.MouseLeftButtonUp += new System.Windows.Input.MouseButtonEventHandler(this.RunInfoNeedSummary_MouseLeftButtonUp);
            
            #line default
            #line hidden
            return;
            case 61:
            this.txtRunInfoDownpipeNeedDetails = ((System.Windows.Controls.TextBlock)(target));
            
            #line 731 "..\..\UI_EditMode.xaml"
            this.txtRunInfoDownpipeNeedDetails.MouseLeftButtonUp += new System.Windows.Input.MouseButtonEventHandler(this.RunInfoNeedSummary_MouseLeftButtonUp);
            
            #line default
            #line hidden
            return;
            case 62:
            this.txtRunInfoFlashingNeed = ((System.Windows.Controls.TextBlock)(target));
            
            #line 738 "..\..\UI_EditMode.xaml"
            this.txtRunInfoFlashingNeed.MouseLeftButtonUp += new System.Windows.Input.MouseButtonEventHandler(this.RunInfoNeedSummary_MouseLeftButtonUp);
            
            #line default
            #line hidden
            return;
            case 63:
            this.txtRunInfoFlashingNeedDetails = ((System.Windows.Controls.TextBlock)(target));
            
            #line 745 "..\..\UI_EditMode.xaml"
            this.txtRunInfoFlashingNeedDetails.MouseLeftButtonUp += new System.Windows.Input.MouseButtonEventHandler(this.RunInfoNeedSummary_MouseLeftButtonUp);
            
            #line default
            #line hidden
            return;
            case 64:
            this.pnlDebugBody = ((System.Windows.Controls.Border)(target));
            return;
            case 65:
            this.scrollDebugPanel = ((System.Windows.Controls.ScrollViewer)(target));
            
            #line 758 "..\..\UI_EditMode.xaml"
            this.scrollDebugPanel.PreviewMouseWheel += new System.Windows.Input.MouseWheelEventHandler(this.ScrollDebugPanel_PreviewMouseWheel);
            
            #line default
            #line hidden
            return;
            case 66:
            this.debugPanel = ((DebugPanel)(target));
            return;
            case 67:
            this.tglWorkPanel = ((System.Windows.Controls.Primitives.ToggleButton)(target));
            
            #line 780 "..\..\UI_EditMode.xaml"
            this.tglWorkPanel.Checked += new System.Windows.RoutedEventHandler(this.TglWorkPanel_Changed);
            
            #line 780 "..\..\UI_EditMode.xaml"
            this.tglWorkPanel.Unchecked += new System.Windows.RoutedEventHandler(this.TglWorkPanel_Changed);
            
            #line default
            #line hidden
            return;
            case 68:
            this.pnlWorkPanelBody = ((System.Windows.Controls.Border)(target));
            return;
            case 69:
            this.colAdvancedLeft = ((System.Windows.Controls.ColumnDefinition)(target));
            return;
            case 70:
            this.runPanel = ((GutterRunPanel)(target));
            return;
            case 71:
            this.pnlNoRunSelectedOverlay = ((System.Windows.Controls.Border)(target));
            return;
            case 72:
            this.flashingPanel = ((FlashingPanel)(target));
            return;
            case 73:
            this.downpipePanel = ((DownpipePanel)(target));
            return;
            case 74:
            
            #line 817 "..\..\UI_EditMode.xaml"
            ((System.Windows.Controls.GridSplitter)(target)).DragStarted += new System.Windows.Controls.Primitives.DragStartedEventHandler(this.SplitterAdvanced_DragStarted);
            
            #line default
            #line hidden
            
            #line 819 "..\..\UI_EditMode.xaml"
            ((System.Windows.Controls.GridSplitter)(target)).DragCompleted += new System.Windows.Controls.Primitives.DragCompletedEventHandler(this.SplitterAdvanced_DragCompleted);
            
            #line default
            #line hidden
            return;
            case 75:
            this.edgesListPanel = ((EdgesListPanel)(target));
            return;
            case 76:
            this.pointsListPanel = ((PointsListPanel)(target));
            return;
            case 77:
            this.componentsListPanel = ((ComponentsListPanel)(target));
            return;
            case 78:
            this.busyOverlay = ((System.Windows.Controls.Grid)(target));
            return;
            case 79:
            this.txtBusyProgress = ((System.Windows.Controls.TextBlock)(target));
            return;
            case 80:
            this.btnBusyCancel = ((System.Windows.Controls.Button)(target));
            
            #line 872 "..\..\UI_EditMode.xaml"
            this.btnBusyCancel.Click += new System.Windows.RoutedEventHandler(this.BtnBusyCancel_Click);
            
            #line default
            #line hidden
            return;
            case 81:
            this.borderPickingFrame = ((System.Windows.Controls.Border)(target));
            return;
            }
            this._contentLoaded = true;
        }
    }
}
