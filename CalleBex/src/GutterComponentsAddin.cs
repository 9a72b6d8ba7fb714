/*
 * Defines the shared vocabulary of the gutter add-in. It holds enumerations for edit-mode actions,
 * family roles, component kinds, edge rejection reasons and run ends, a set of phase-name string
 * constants, and a component contract. It also holds small host interfaces through which WPF
 * panels pass their events to whichever window hosts them. Each host interface bundles one panel's
 * handlers, and several add a flag the panel can read back. None of these types hold state or
 * logic of their own.
 */
using Autodesk.Revit.DB;

namespace CalleBex
{
    /// <summary>
    /// Members take implicit integer values from 0 in declaration order, so None is 0 and is
    /// default(EditModeAction). Inserting a member anywhere but the end renumbers every later one.
    /// </summary>
    public enum EditModeAction
    {
        None,
        PickEdge,
        SelectEdge,
        DeleteEdge,
        DeleteRun,
        PickDrainPoint,
        SelectDrainPoint,
        DeleteDrainPoint,
        MoveDrainPoint,
        MoveHighPoint,
        ToggleVisibility,
        SaveSettings,
        GenerateRevitFamilies,
        SelectComponentInstance,
        ZoomToComponentInstance,
        GenerateDownpipes,
        RepairComponent,
        BuildRepairRun,
        GenerateRunForRoof,
        SnapDrainPointToRevitPosition,
        SnapHighPointToRevitPosition,
        AttachDownpipeToRun,
        SelectAllDownpipesForRun,
        AlignDownpipeToPickedVerticalSurface,
        AlignToFirstWallByAngle,
        AlignEndHorizontallyByAngle,
        AlignEndHorizontally,
        SetDownpipeParam,
        ApplyRunGeometryDrift,
        ComputeDownpipeAutoProjectionToFloor,
        ComputeDownpipeAutoWallProjection
    }

    /// <summary>
    /// Roles are numbered 0 to 7 in declaration order, so only adding new roles at the end keeps
    /// existing numbers stable.
    /// </summary>
    public enum FamilyRole
    {
        GutterStraight,
        GutterEndcap,
        GutterDrainOutlet,
        GutterHighPoint,
        GutterCornerFixed,
        GutterCornerCustom,
        Downpipe,
        Flashing
    }

    /// <summary>
    /// Plain and negative angle connectors are distinct members, so a switch that names only one of
    /// them sends the other to its default branch.
    /// </summary>
    public enum GutterComponentType
    {
        Segment,
        DrainConnector,
        HighPointConnector,
        GutterAngleConnector,
        GutterNegativeAngleConnector,
        GutterEndConnector,
        FlashingSegment
    }

    /// <summary>
    /// None is 0, so a defaulted value reads as an edge with no rejection reason; the other three
    /// members each name one reason.
    /// </summary>
    public enum GutterEdgeInvalidReason
    {
        None,
        InvalidCategory,
        SlopingEdge,
        VerticalEdge
    }

    public enum GutterRunEndKind
    {
        RunStart,
        RunEnd
    }

    /// <summary>
    /// These are const strings rather than an enum, so each value is copied into calling code at
    /// compile time. A changed value takes effect only where that code is rebuilt.
    /// </summary>
    public static class GenerationPhase
    {
        public const string GutterComponents = "Generation_Phase_GutterComponents";
        public const string Downpipes = "Generation_Phase_Downpipes";
        public const string RepairComponents = "Generation_Phase_RepairComponents";
        public const string ConfiguringDownpipes = "Generation_Phase_ConfiguringDownpipes";
        public const string RevitGraphicsRegenerating = "Generation_Phase_Regenerating";
    }

    /// <summary>
    /// Contract for a gutter component: identity, source, type and parent run are read-only, while
    /// the Revit element id and the position in the run can be reassigned through the interface.
    /// </summary>
    public interface IGutterComponent
    {
        string ComponentId { get; }
        string SourceKey { get; }
        GutterComponentType ComponentType { get; }
        string ParentRunId { get; }
        int RevitElementId { get; set; }
        int OrderInRun { get; set; }
    }

    // Minimal host interfaces for the panel-aware handler methods, so that
    // different panel hosts can share the same handler code.
    public interface IEdgesListPanelHost
    {
        /// <summary>
        /// Button handlers receive the clicked Button itself rather than an object sender, so the
        /// host can read that button's properties without casting.
        /// </summary>
        void OnEdgesSelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e);
        void OnEdgeDeleteButtonClick(System.Windows.Controls.Button source, System.Windows.RoutedEventArgs e);
    }

    public interface IPointsListPanelHost
    {
        void OnPointsSelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e);
        void OnPointDeleteButtonClick(System.Windows.Controls.Button source, System.Windows.RoutedEventArgs e);
    }

    public interface IRunsListPanelHost
    {
        void OnRunsSelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e);
        void OnRunRepairButtonClick(System.Windows.Controls.Button source, System.Windows.RoutedEventArgs e);
        void OnRunDeleteButtonClick(System.Windows.Controls.Button source, System.Windows.RoutedEventArgs e);
    }

    public interface IComponentsListPanelHost
    {
        void OnComponentsSelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e);
        void OnSelectComponentInstanceClick(System.Windows.Controls.Button source, System.Windows.RoutedEventArgs e);
        void OnSnapToRevitClick(System.Windows.Controls.Button source, System.Windows.RoutedEventArgs e);
    }

    public interface IActionButtonsPanelHost
    {
        void OnActionButtonClick(System.Windows.Controls.Button source, System.Windows.RoutedEventArgs e);
    }

    public interface IGutterRunPanelHost
    {
        /// <summary>
        /// Get-only, so a panel can read the host's refresh state but only the host changes it.
        /// </summary>
        bool IsRefreshingGutterPanel { get; }
        void OnGutterComboSelectionChanged(System.Windows.Controls.ComboBox source, System.Windows.Controls.SelectionChangedEventArgs e);
        void OnGutterCheckChanged(System.Windows.Controls.CheckBox source, System.Windows.RoutedEventArgs e);
        void OnGutterTextLostFocus(System.Windows.Controls.TextBox source, System.Windows.RoutedEventArgs e);
        void OnGutterTextKeyDown(System.Windows.Controls.TextBox source, System.Windows.Input.KeyEventArgs e);
        void OnGutterTextPreviewInput(System.Windows.Controls.TextBox source, System.Windows.Input.TextCompositionEventArgs e);
        /// <summary>
        /// Slider changes reach the host by two routes: per value change here, and through the next
        /// handler, which gets mouse-button arguments instead of the new value.
        /// </summary>
        void OnGutterSliderValueChanged(System.Windows.Controls.Slider source, System.Windows.RoutedPropertyChangedEventArgs<double> e);
        void OnGutterSliderAdjustCompleted(object source, System.Windows.Input.MouseButtonEventArgs e);
    }

    public interface IDownpipePanelHost
    {
        /// <summary>
        /// Unlike the other hosts, these handlers get only the source control and no event
        /// arguments, so the host reads the new value from the control itself.
        /// </summary>
        void OnDownpipeTextCommitted(System.Windows.Controls.TextBox source);
        void OnDownpipeSelectionChanged(System.Windows.Controls.ComboBox source);
        bool IsRefreshingDownpipePanel { get; }
    }

    public interface IFlashingPanelHost
    {
        bool IsRefreshingFlashingPanel { get; }
        void OnFlashingCheckChanged(System.Windows.Controls.CheckBox source, System.Windows.RoutedEventArgs e);
        void OnFlashingComboSelectionChanged(System.Windows.Controls.ComboBox source, System.Windows.Controls.SelectionChangedEventArgs e);
        void OnFlashingTextLostFocus(System.Windows.Controls.TextBox source, System.Windows.RoutedEventArgs e);
        void OnFlashingTextKeyDown(System.Windows.Controls.TextBox source, System.Windows.Input.KeyEventArgs e);
        void OnFlashingTextPreviewInput(System.Windows.Controls.TextBox source, System.Windows.Input.TextCompositionEventArgs e);
        void OnFlashingSliderValueChanged(System.Windows.Controls.Slider source, System.Windows.RoutedPropertyChangedEventArgs<double> e);
        void OnFlashingSliderAdjustCompleted(object source, System.Windows.Input.MouseButtonEventArgs e);
        void OnFlashingButtonClick(System.Windows.Controls.Button source, System.Windows.RoutedEventArgs e);
    }

    public interface IOptionsPanelHost
    {
        void OnOptionCheckChanged(System.Windows.Controls.CheckBox source, System.Windows.RoutedEventArgs e);
        /// <summary>
        /// CheckBox derives from ToggleButton, so this handler accepts any toggle control, while
        /// the one above accepts only CheckBoxes.
        /// </summary>
        void OnOptionToggleChanged(System.Windows.Controls.Primitives.ToggleButton source, System.Windows.RoutedEventArgs e);
    }

    public interface IDebugPanelHost
    {
        void OnDebugCheckChanged(System.Windows.Controls.CheckBox source, System.Windows.RoutedEventArgs e);
        void OnDebugSliderValueChanged(System.Windows.Controls.Slider source, System.Windows.RoutedPropertyChangedEventArgs<double> e);
        void OnDebugSliderAdjustCompleted(object source, System.Windows.Input.MouseButtonEventArgs e);
        void OnDebugButtonClick(System.Windows.Controls.Button source, System.Windows.RoutedEventArgs e);
    }
}
