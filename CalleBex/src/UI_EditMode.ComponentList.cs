/*
 * Builds the rows of the edit-mode component list for the run selected in EditModeManager, then
 * rebinds lstComponents, recolours the build/repair button and logs timings. For that run it
 * collects connectors, gutter segments and flashing segments. It asks ComponentInstanceTracker
 * which Revit instances are missing, drifted or of the wrong type, and compares each placed family
 * instance's type name, material, material selector and stock-demand parameter against the run's
 * settings. Each visible component becomes one ComponentListItem. A drain connector that feeds a
 * downpipe of the run is followed at once by its own downpipe row, which gets the same checks.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace CalleBex
{
    public partial class UI_EditMode : System.Windows.Window, IActionButtonsPanelHost, IComponentsListPanelHost, IEdgesListPanelHost, IFlashingPanelHost, IOptionsPanelHost, IPointsListPanelHost, IRunsListPanelHost, IDownpipePanelHost, IGutterRunPanelHost, IDebugPanelHost
    {
        /// <summary>
        /// Rebuilds the whole list from scratch on every call, with no incremental update. The
        /// result is a fresh List&lt;ComponentListItem&gt; bound to lstComponents. When no run is
        /// selected, or the selected id matches no run in _currentRuns, the list becomes empty and
        /// the button turns green.
        /// </summary>
        private void RefreshComponentList()
        {
            // One stopwatch covers the whole refresh. Each long below adds up the elapsed
            // milliseconds of one phase, and all of them are reported together in the perf trace
            // at the end.
            Stopwatch sw = Stopwatch.StartNew();
            long detectChangesMs = 0;
            long mismatchChecksMs = 0;
            long rowLoopMs = 0;
            long missingLibMs = 0;
            long crossSecMs = 0;
            long swRows = 0;
            long itemsSourceMs = 0;

            // Rows are appended in display order: gutter rows, then flashing rows, with each
            // downpipe row placed directly after its drain connector.
            List<ComponentListItem> items = new List<ComponentListItem>();

            // With no selected run id, everything down to the list rebinding is skipped and the
            // empty list is bound.
            if (!string.IsNullOrEmpty(EditModeManager.SelectedRunId))
            {
                // Looks the run up by Id in _currentRuns. A stale id yields null and falls through
                // to the empty list in the same way.
                GutterRun selectedRun = _currentRuns.Find(r => r.Id == EditModeManager.SelectedRunId);
                if (selectedRun != null)
                {
                    // Gathers every component kind of the run into one list. Each null collection
                    // is skipped, so a run with no flashing segments simply contributes none.
                    List<IGutterComponent> allComps = new List<IGutterComponent>();
                    if (selectedRun.Connectors != null)
                        allComps.AddRange(selectedRun.Connectors);
                    if (selectedRun.Segments != null)
                        allComps.AddRange(selectedRun.Segments.Cast<IGutterComponent>());
                    if (selectedRun.FlashingSegments != null)
                        allComps.AddRange(selectedRun.FlashingSegments.Cast<IGutterComponent>());

                    // Maps ComponentId to the change detected for it, covering both run components
                    // and downpipes. A component that is absent here counts as having no change.
                    Dictionary<string, ComponentInstanceTracker.InstanceChange> changeLookup =
                        new Dictionary<string, ComponentInstanceTracker.InstanceChange>();
                    // Maps ComponentId to the expected tracked item. Rows use it later to compare
                    // the expected position with the actual one before offering snap-to-Revit.
                    Dictionary<string, ComponentInstanceTracker.TrackedItem> expectedLookup =
                        new Dictionary<string, ComponentInstanceTracker.TrackedItem>();
                    // Stays null when there is no active document. All per-row Revit checks below
                    // then test for, or receive, a null document.
                    Document doc0 = null;

                    // Any exception during change detection is swallowed. The lookups keep
                    // whatever they had collected before the failure, so the rows are still built
                    // and show fewer change flags.
                    try
                    {
                        doc0 = _uiApp?.ActiveUIDocument?.Document;
                        if (doc0 != null)
                        {
                            // Expected items are built from the selected run alone, wrapped in a
                            // one-element array. This keeps detection limited to that run.
                            List<ComponentInstanceTracker.TrackedItem> runExpected =
                                ComponentInstanceTracker.BuildItemsFromRuns(new GutterRun[] { selectedRun });
                            foreach (ComponentInstanceTracker.TrackedItem item in runExpected)
                            {
                                // A null item or a null ComponentId is skipped. When two items
                                // share an id, the later one replaces the earlier.
                                if (item != null && item.ComponentId != null) expectedLookup[item.ComponentId] = item;
                            }
                            // Marks the start of the run-component DetectChanges call so its time
                            // can be added to detectChangesMs.
                            long sw1 = sw.ElapsedMilliseconds;
                            // Only changes whose Item carries a ComponentId can be matched to
                            // rows, so all others are dropped.
                            foreach (ComponentInstanceTracker.InstanceChange c in
                                ComponentInstanceTracker.DetectChanges(doc0, runExpected))
                            {
                                if (c != null && c.Item != null && c.Item.ComponentId != null)
                                    changeLookup[c.Item.ComponentId] = c;
                            }
                            detectChangesMs += sw.ElapsedMilliseconds - sw1;

                            // Downpipes are tracked separately, and only those whose ParentRunId
                            // equals the selected run are included. Their changes go into the same
                            // lookups, keyed by the downpipe's ComponentId.
                            List<ComponentInstanceTracker.TrackedItem> dpExpected =
                                ComponentInstanceTracker.BuildItemsFromDownpipes(
                                    GutterDataStore.GetDownpipes().Where(d => d?.ParentRunId == selectedRun.Id).ToList());
                            // Downpipe ids share the dictionary with component ids. If the two
                            // ever collide, the downpipe entry replaces the component entry.
                            foreach (ComponentInstanceTracker.TrackedItem item in dpExpected)
                            {
                                if (item != null && item.ComponentId != null) expectedLookup[item.ComponentId] = item;
                            }
                            // Second timing span. Its time is added to the same detectChangesMs
                            // total as the first DetectChanges call.
                            long sw2 = sw.ElapsedMilliseconds;
                            foreach (ComponentInstanceTracker.InstanceChange c in
                                ComponentInstanceTracker.DetectChanges(doc0, dpExpected))
                            {
                                if (c != null && c.Item != null && c.Item.ComponentId != null)
                                    changeLookup[c.Item.ComponentId] = c;
                            }
                            detectChangesMs += sw.ElapsedMilliseconds - sw2;
                        }
                    }
                    catch { }

                    // Queries the store again, outside the try, so that downpipe rows can be
                    // produced even when change detection failed or no document is open.
                    List<Downpipe> runDownpipes = GutterDataStore.GetDownpipes()
                        .Where(d => d?.ParentRunId == selectedRun.Id)
                        .ToList();
                    // Keyed by the drain connector each downpipe hangs from. If two downpipes name
                    // the same connector, only the last one gets a row. A downpipe with an empty
                    // DrainConnectorComponentId never appears in the list.
                    Dictionary<string, Downpipe> drainComponentIds = new Dictionary<string, Downpipe>();
                    foreach (Downpipe dp in runDownpipes)
                    {
                        if (!string.IsNullOrEmpty(dp.DrainConnectorComponentId))
                            drainComponentIds[dp.DrainConnectorComponentId] = dp;
                    }

                    // Finds the highest OrderInRun among the non-flashing components. The flashing
                    // rows are numbered on from it.
                    int maxGutterOrder = 0;
                    foreach (IGutterComponent orderComp in allComps)
                    {
                        if (orderComp.ComponentType != GutterComponentType.FlashingSegment &&
                            orderComp.OrderInRun > maxGutterOrder)
                        {
                            maxGutterOrder = orderComp.OrderInRun;
                        }
                    }
                    // Worked example: gutter orders 1 to 5 make this 6, so the visible flashing
                    // rows read "F #6", "F #7" and so on. A run with no gutter components starts
                    // at "F #1".
                    int flashingOrderStartsAt = maxGutterOrder + 1;

                    // Start of the row-building phase. The value is also read after the outer if,
                    // where it is still 0 when no run was found.
                    swRows = sw.ElapsedMilliseconds;
                    // Sorts gutter components before flashing segments, keeping the order of each
                    // group by OrderInRun. Downpipe rows are inserted inside this loop rather than
                    // sorted.
                    foreach (IGutterComponent comp in allComps
                        .OrderBy(c => c.ComponentType == GutterComponentType.FlashingSegment ? 1 : 0)
                        .ThenBy(c => c.OrderInRun))
                    {
                        bool isFlashingRow = comp.ComponentType == GutterComponentType.FlashingSegment;
                        // True for every non-flashing row. For a flashing row it is true only when
                        // the run asks for flashing. It gates both generation and the
                        // missing-library check.
                        bool isFlashingNeeded = !isFlashingRow || selectedRun.GenerateFlashing;
                        // Marks a flashing row whose run has flashing turned off. An existing
                        // instance of such a row then has to be deleted.
                        bool isFlashingNotRequired = isFlashingRow && !selectedRun.GenerateFlashing;
                        ComponentInstanceTracker.InstanceChange change = null;
                        // change stays null unless an entry is found, and the three flags below
                        // are each false without one.
                        bool hasChange = comp != null && comp.ComponentId != null &&
                            changeLookup.TryGetValue(comp.ComponentId, out change);
                        bool isMissingInstance = hasChange &&
                            change.Kind == ComponentInstanceTracker.ChangeKind.InstanceMissing;
                        bool isDrifted = hasChange &&
                            change.Kind == ComponentInstanceTracker.ChangeKind.PositionDrift;
                        bool isTypeMismatch = hasChange &&
                            change.Kind == ComponentInstanceTracker.ChangeKind.TypeMismatch;
                        // A row needs generating when it is needed and has no element id yet, or
                        // when its recorded instance is missing from the document. Flashing that
                        // is not required never needs generating.
                        bool needsGeneration = isFlashingNeeded && (comp.RevitElementId <= 0 || isMissingInstance);
                        // A positive element id is trusted only when tracking did not report the
                        // instance missing. Every later Revit read depends on this flag.
                        bool hasRevitInstance = comp.RevitElementId > 0 && !isMissingInstance;

                        // The five Revit checks below run only for rows with a live instance,
                        // thanks to short-circuiting, and their combined time goes into
                        // mismatchChecksMs.
                        long mismatchSw = sw.ElapsedMilliseconds;
                        string bracketsMismatchDetails = null;
                        // bracketsMismatchDetails is filled by the out parameter and later shown
                        // on the row. It stays null when the row has no instance.
                        bool bracketsMismatch = hasRevitInstance &&
                            TryGetBracketsMismatchDetails(doc0, selectedRun, comp.RevitElementId, out bracketsMismatchDetails);
                        bool supportRodsMismatch = hasRevitInstance &&
                            IsSupportRodsMismatch(doc0, selectedRun, comp.RevitElementId);
                        bool gutterBracketSpacerMismatch = hasRevitInstance &&
                            IsGutterBracketSpacerMismatch(doc0, selectedRun, comp.RevitElementId);
                        // The flashing angle and flashing type checks are done only on flashing
                        // rows of runs that generate flashing, and only when an instance exists.
                        bool flashingAngleMismatch = isFlashingRow && selectedRun.GenerateFlashing &&
                            hasRevitInstance && IsFlashingAngleMismatch(doc0, selectedRun, comp);
                        bool flashingTypeMismatch = isFlashingRow && selectedRun.GenerateFlashing &&
                            hasRevitInstance && IsFlashingTypeMismatch(doc0, selectedRun, comp);
                        mismatchChecksMs += sw.ElapsedMilliseconds - mismatchSw;
                        // A row is repairable when it has an existing instance that can be
                        // corrected or removed. A row that only needs generating is tracked
                        // separately in needsGeneration. An unwanted flashing instance also
                        // counts, so that repair can delete it.
                        bool isRepairable =
                            isMissingInstance || isDrifted || flashingTypeMismatch ||
                            isTypeMismatch ||
                            (isFlashingNotRequired && hasRevitInstance) ||
                            bracketsMismatch || supportRodsMismatch || gutterBracketSpacerMismatch ||
                            flashingAngleMismatch;
                        // Hides a flashing row whose run does not generate flashing and that has
                        // no instance, because there is nothing to build or delete. Rows hidden
                        // here also do not advance the flashing numbering.
                        if (!isFlashingRow || selectedRun.GenerateFlashing || hasRevitInstance)
                        {
                            string statusLabel;
                            Brush statusBrush;
                            // The status checks are ordered by priority: flashing not required,
                            // then to be generated, then type difference, then drift, then the
                            // finer checks under "Ok".
                            if (isFlashingNotRequired)
                            {
                                // An unwanted flashing row with an instance asks for deletion in
                                // orange. Without an instance it shows a grey "not requested".
                                statusLabel = hasRevitInstance ?
                                    Localization.Strings.Get("Status_DeleteRequired") :
                                    Localization.Strings.Get("Status_NotRequested");
                                statusBrush = hasRevitInstance ? Brushes.DarkOrange : Brushes.Gray;
                            }
                            else if (comp.RevitElementId <= 0 || isMissingInstance)
                            {
                                // This also covers a missing instance. The row is shown as waiting
                                // for generation instead of as an error.
                                statusLabel = Localization.Strings.Get("Status_ToBeGenerated");
                                statusBrush = Brushes.Gray;
                            }
                            else if (isTypeMismatch)
                            {
                                statusLabel = Localization.Strings.Get("Status_TypeDiff");
                                statusBrush = Brushes.Crimson;
                            }
                            else if (isDrifted)
                            {
                                // Revit reports the offset in feet, and 304.8 converts feet to
                                // millimetres. For example, 0.05 ft shows as 15.24 mm in the drift
                                // format string.
                                double driftMm = change.OffsetFeet * 304.8;
                                statusLabel = Localization.Strings.GetFormat("Status_Drift_Format", driftMm);
                                statusBrush = Brushes.DarkOrange;
                            }
                            else
                            {
                                // Starts from "Ok", and each mismatch that follows overwrites the
                                // label. When several apply, the last wins: flashing type or angle
                                // beats the gutter bracket spacer, which beats the support rods,
                                // which beat the brackets.
                                statusLabel = Localization.Strings.Get("Status_Ok");
                                statusBrush = Brushes.SeaGreen;
                                if (bracketsMismatch)
                                {
                                    statusLabel = Localization.Strings.Get("Status_BracketsDiff");
                                    statusBrush = Brushes.DarkOrange;
                                }
                                if (supportRodsMismatch)
                                {
                                    statusLabel = Localization.Strings.Get("Status_SupportRodsDiff");
                                    statusBrush = Brushes.DarkOrange;
                                }
                                if (gutterBracketSpacerMismatch)
                                {
                                    statusLabel = Localization.Strings.Get("Status_GutterBracketSpacerDiff");
                                    statusBrush = Brushes.DarkOrange;
                                }
                                // The flashing type and flashing angle checks exclude each other
                                // here. A type difference hides an angle difference in the status,
                                // although the angle still appears in FlashingNeedLabel.
                                if (flashingTypeMismatch)
                                {
                                    statusLabel = Localization.Strings.Get("Status_TypeDiff");
                                    statusBrush = Brushes.DarkOrange;
                                }
                                else if (flashingAngleMismatch)
                                {
                                    statusLabel = Localization.Strings.Get("Status_AngleDiff");
                                    statusBrush = Brushes.DarkOrange;
                                }
                            }

                            // These flags come from the window's recently-repaired and
                            // recently-generated sets, and they let the row highlight components
                            // touched by the last action.
                            bool repairFlash = comp != null && comp.ComponentId != null &&
                                _recentlyRepairedCids.Contains(comp.ComponentId);
                            bool generateFlash = comp != null && comp.ComponentId != null &&
                                _recentlyGeneratedCids.Contains(comp.ComponentId);

                            long libSw = sw.ElapsedMilliseconds;
                            // Skipped for flashing that is not required, so a library that is
                            // missing only for unwanted flashing does not flag the row.
                            bool missingLibrary = isFlashingNeeded &&
                                IsMissingLibraryForComponent(doc0, selectedRun, comp);
                            missingLibMs += sw.ElapsedMilliseconds - libSw;

                            // Defaults used when the row has no live instance or no document. The
                            // cross-section brush is green with an empty label, so the row is not
                            // counted as a cross-section violation.
                            string csLabel = string.Empty;
                            Brush csBrush = Brushes.SeaGreen;
                            string matLabel = string.Empty;
                            Brush matBrush = Brushes.Gray;
                            string matTooltip = null;
                            bool matMismatch = false;
                            string matSelLabel = string.Empty;
                            Brush matSelBrush = Brushes.Gray;
                            string matSelTooltip = null;
                            long csMatSw = sw.ElapsedMilliseconds;
                            // This block reads the placed family instance once and derives both
                            // the cross-section badge and the material badges from it.
                            if (hasRevitInstance && doc0 != null)
                            {
                                try
                                {
                                    // The cast yields null if the element is not a FamilyInstance.
                                    // The block is then skipped and the defaults stay in place.
                                    Autodesk.Revit.DB.FamilyInstance fi =
                                        doc0.GetElement(new Autodesk.Revit.DB.ElementId(comp.RevitElementId))
                                            as Autodesk.Revit.DB.FamilyInstance;
                                    if (fi != null && fi.Symbol != null)
                                    {
                                        // The label starts as the full type name. For gutter
                                        // components it is trimmed further below.
                                        csLabel = fi.Symbol.Name;
                                        string expectedCrossSection;
                                        if (comp.ComponentType == GutterComponentType.FlashingSegment)
                                        {
                                            // For flashing, the expected name is the resolved
                                            // flashing symbol name. If that cannot be resolved,
                                            // the library's fallback type name is used, and
                                            // failing that an empty string, which matches only an
                                            // empty type name.
                                            string flashingTypeId = FamilyInstanceGenerator.ResolveFlashingTypeId(selectedRun);
                                            expectedCrossSection =
                                                FamilySymbolLibrary.ResolveFlashing(doc0, flashingTypeId)?.Name
                                                ?? FamilyLibrary.Flashing(flashingTypeId)?.FallbackTypeName ?? "";
                                        }
                                        else
                                        {
                                            // Keeps the part before the first underscore. For
                                            // example, "T100_Round" becomes "T100". A leading
                                            // underscore at index 0 leaves the name unchanged.
                                            int us = csLabel.IndexOf('_');
                                            if (us > 0) csLabel = csLabel.Substring(0, us);
                                            // A blank GutterCrossSection on the run falls back to
                                            // "T100" as the expected value.
                                            expectedCrossSection = string.IsNullOrWhiteSpace(selectedRun.GutterCrossSection)
                                                ? "T100"
                                                : selectedRun.GutterCrossSection;
                                        }
                                        // The comparison ignores case. A crimson brush with a
                                        // non-empty label is later counted as a violation.
                                        csBrush = string.Equals(csLabel, expectedCrossSection, StringComparison.OrdinalIgnoreCase)
                                            ? Brushes.SeaGreen
                                            : Brushes.Crimson;

                                        // With material application off, the badge only says so,
                                        // and the row never counts as a material mismatch.
                                        if (!selectedRun.ApplyMaterial)
                                        {
                                            matLabel = Localization.Strings.Get("MatStatus_Off");
                                            matBrush = Brushes.Gray;
                                            matTooltip = Localization.Strings.Get("MatTip_Off");
                                        }
                                        else
                                        {
                                            // Only flashing rows use a colour mark. An explicit
                                            // FlashingMaterialMark wins, and otherwise the filter
                                            // colour name is mapped through FlashingCatalog.
                                            string rowColorMark = isFlashingRow ? selectedRun.FlashingMaterialMark : null;
                                            if (isFlashingRow && rowColorMark == null &&
                                                !string.IsNullOrWhiteSpace(selectedRun.FlashingFilterColorName))
                                                rowColorMark = FlashingCatalog.ColorMarkFor(selectedRun.FlashingFilterColorName);
                                            // True when a flashing row has a filter colour name
                                            // but no mark could be found for it. Such a row is
                                            // then checked in material-selector mode.
                                            bool rowUsesColorMark = isFlashingRow &&
                                                !string.IsNullOrWhiteSpace(selectedRun.FlashingFilterColorName) &&
                                                rowColorMark == null;
                                            // Selector mode applies when the row's mark, or the
                                            // run's MaterialMark for gutter rows, has selector
                                            // index 0, or when no colour mark could be found as
                                            // above.
                                            bool rowIsSelectorMode = rowUsesColorMark ||
                                                (isFlashingRow
                                                    ? RunMaterialLibrary.MaterialSelectorIndex(rowColorMark ?? selectedRun.MaterialMark)
                                                    : RunMaterialLibrary.MaterialSelectorIndex(selectedRun.MaterialMark)) == 0;

                                            // In selector mode, only the instance's integer
                                            // "Material selector" parameter is checked, against an
                                            // expected value of 0.
                                            if (rowIsSelectorMode)
                                            {
                                                if (doc0 != null)
                                                {
                                                    // A missing parameter, or one that is not an
                                                    // integer, counts as having no selector. It leaves
                                                    // the labels empty and raises no mismatch.
                                                    Autodesk.Revit.DB.Parameter selParam = fi.LookupParameter("Material selector");
                                                    int actualStage = (selParam != null && selParam.StorageType == Autodesk.Revit.DB.StorageType.Integer)
                                                        ? selParam.AsInteger() : 0;
                                                    var mss = new
                                                    {
                                                        HasSelectorParam = selParam != null && selParam.StorageType == Autodesk.Revit.DB.StorageType.Integer,
                                                        ActualSelectorIndex = actualStage
                                                    };
                                                    // In this branch the expected selector index is
                                                    // always 0. For example, an actual value of 2 shows
                                                    // "2" in crimson with "(expected 0)" in the tooltip.
                                                    int expectedStage = 0;
                                                    if (mss.HasSelectorParam)
                                                    {
                                                        matSelLabel = mss.ActualSelectorIndex.ToString(CultureInfo.InvariantCulture);
                                                        bool selMatches = mss.ActualSelectorIndex == expectedStage;
                                                        matSelBrush = selMatches ? Brushes.SeaGreen : Brushes.Crimson;
                                                        matSelTooltip = selMatches
                                                            ? $"Material selector: {mss.ActualSelectorIndex} ✓"
                                                            : $"Material selector: {mss.ActualSelectorIndex} (expected {expectedStage})";
                                                        if (!selMatches) matMismatch = true;
                                                    }
                                                    // In selector mode the material label is filled only
                                                    // on a mismatch. A matching instance leaves it
                                                    // empty, and its tooltip is the selector tooltip.
                                                    if (matMismatch)
                                                    {
                                                        matLabel = Localization.Strings.Get("Status_MatDiff");
                                                        matBrush = Brushes.Crimson;
                                                        matTooltip = matSelTooltip;
                                                    }
                                                }
                                            }
                                            else
                                            {
                                                // Resolved from the run's MaterialMark even for
                                                // flashing rows. If that material cannot be
                                                // resolved, the row shows "Missing" before any
                                                // colour mark is tried.
                                                Autodesk.Revit.DB.Material expectedMaterial =
                                                    RunMaterialLibrary.ResolveMaterial(doc0, selectedRun.MaterialMark);
                                                if (expectedMaterial == null)
                                                {
                                                    matLabel = Localization.Strings.Get("MatStatus_Missing");
                                                    matBrush = Brushes.Crimson;
                                                    matTooltip = Localization.Strings.Get("MatTip_Missing");
                                                    matMismatch = true;
                                                }
                                                else
                                                {
                                                    // For flashing, the colour-mark material is tried
                                                    // first and falls back to the run material when it
                                                    // does not resolve. Gutter rows always use the run
                                                    // material.
                                                    string rowMark = isFlashingRow ? (rowColorMark ?? selectedRun.MaterialMark) : selectedRun.MaterialMark;
                                                    Autodesk.Revit.DB.Material rowExpected =
                                                        (isFlashingRow && !string.IsNullOrWhiteSpace(rowColorMark))
                                                            ? (RunMaterialLibrary.ResolveMaterial(doc0, rowColorMark) ?? expectedMaterial)
                                                            : expectedMaterial;
                                                    // Compares the instance against the expected
                                                    // material id and mark. The returned status carries
                                                    // both the material result and the selector result.
                                                    RunMaterialLibrary.InstanceMaterialStatus ms =
                                                        RunMaterialLibrary.GetInstanceMaterialStatus(fi, rowExpected.Id, rowMark);
                                                    // An instance with no material parameter is shown in
                                                    // grey as not applicable, but it is still flagged as
                                                    // a material mismatch.
                                                    if (!ms.HasMaterialParam)
                                                    {
                                                        matLabel = Localization.Strings.Get("MatStatus_NotApplicable");
                                                        matBrush = Brushes.Gray;
                                                        matTooltip = Localization.Strings.Get("MatTip_NotApplicable");
                                                        matMismatch = true;
                                                    }
                                                    else if (ms.MaterialMatches)
                                                    {
                                                        matLabel = Localization.Strings.Get("MatStatus_Ok");
                                                        matBrush = Brushes.SeaGreen;
                                                        matTooltip = Localization.Strings.Get("MatTip_Ok");
                                                    }
                                                    else
                                                    {
                                                        matLabel = Localization.Strings.Get("MatStatus_Mismatch");
                                                        matBrush = Brushes.Crimson;
                                                        matTooltip = Localization.Strings.Get("MatTip_Mismatch");
                                                        matMismatch = true;
                                                    }
                                                    // This selector check is separate from the material
                                                    // result. A wrong selector index sets the mismatch
                                                    // flag even when the material matches.
                                                    if (ms.HasSelectorParam)
                                                    {
                                                        matSelLabel = ms.ActualSelectorIndex.ToString(CultureInfo.InvariantCulture);
                                                        bool selMatches = ms.SelectorMatches;
                                                        matSelBrush = selMatches ? Brushes.SeaGreen : Brushes.Crimson;
                                                        matSelTooltip = selMatches
                                                            ? $"Material selector: {ms.ActualSelectorIndex} ✓"
                                                            : $"Material selector: {ms.ActualSelectorIndex} (expected {ms.ExpectedSelectorIndex})";
                                                        if (!selMatches) matMismatch = true;
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }
                                catch
                                {
                                    // On any Revit exception only the cross-section label is
                                    // cleared. The material fields keep whatever was set before
                                    // the throw, and the empty label keeps the row out of the
                                    // crimson cross-section violation.
                                    csLabel = string.Empty;
                                }
                            }
                            // crossSecMs covers the cross-section and material reads for component
                            // rows only. The same work for downpipes is counted just in the
                            // overall row loop time.
                            crossSecMs += sw.ElapsedMilliseconds - csMatSw;

                            // Gutter rows show their own OrderInRun. Visible flashing rows are
                            // numbered one after another from flashingOrderStartsAt, which
                            // advances only here.
                            string orderLabel;
                            if (isFlashingRow)
                            {
                                orderLabel = "F #" + flashingOrderStartsAt.ToString(CultureInfo.InvariantCulture);
                                flashingOrderStartsAt++;
                            }
                            else
                            {
                                orderLabel = "#" + comp.OrderInRun.ToString(CultureInfo.InvariantCulture);
                            }

                            // The stock-demand badge stays null unless a mismatch is found. Its
                            // brush is crimson whenever a badge is shown.
                            string gutterDemandLabel = null;
                            Brush gutterDemandBrush = Brushes.Crimson;
                            string gutterDemandTooltip = null;
                            bool gutterDemandMismatch = false;
                            // Checked only for gutter rows with a live instance and an open
                            // document.
                            if (!isFlashingRow && hasRevitInstance && doc0 != null)
                            {
                                GutterSegment seg = comp as GutterSegment;
                                // Applies only to GutterSegment instances, and only when
                                // scheduling data is written and a parameter name is configured.
                                // Connectors never get a demand badge.
                                if (seg != null && GarvetiaConfig.WriteSchedulingData &&
                                    !string.IsNullOrWhiteSpace(GarvetiaConfig.SchedulingGutterStockDemandParam))
                                {
                                    try
                                    {
                                        Element fiEl = doc0.GetElement(new ElementId(comp.RevitElementId));
                                        Parameter p = fiEl?.LookupParameter(GarvetiaConfig.SchedulingGutterStockDemandParam);
                                        // A missing parameter, or one that is not a double, is
                                        // simply skipped, with no badge and no mismatch.
                                        if (p != null && p.StorageType == StorageType.Double)
                                        {
                                            double actual = p.AsDouble();
                                            // A negative expected demand is clamped to 0 before
                                            // comparing.
                                            double expected = Math.Max(0.0, seg.ExpectedStockDemand);
                                            // Values count as different only when they differ by
                                            // more than 0.01. For example, actual 2.5 against
                                            // expected 2.515 differs by 0.015 and is flagged. The
                                            // tooltip then shows "2.5" and "2.515" through the
                                            // "0.###" format.
                                            gutterDemandMismatch = Math.Abs(actual - expected) > 0.01;
                                            if (gutterDemandMismatch)
                                            {
                                                gutterDemandLabel = Localization.Strings.Get("CompList_DemandDiffBadge_Label");
                                                gutterDemandTooltip = Localization.Strings.GetFormat(
                                                    "CompList_ComponentBadgeSummary_GutterDemandDiff_Format",
                                                    actual.ToString("0.###", CultureInfo.InvariantCulture),
                                                    expected.ToString("0.###", CultureInfo.InvariantCulture));
                                            }
                                        }
                                    }
                                    catch
                                    {
                                        // Any exception while reading the parameter clears the
                                        // badge, so a failed read never shows as a mismatch.
                                        gutterDemandLabel = null;
                                        gutterDemandMismatch = false;
                                    }
                                }
                            }

                            // This mirrors the gutter demand check for FlashingSegment rows, using
                            // the flashing stock-demand parameter name and its own tooltip format.
                            string flashingDemandLabel = null;
                            Brush flashingDemandBrush = Brushes.Crimson;
                            string flashingDemandTooltip = null;
                            bool flashingDemandMismatch = false;
                            if (isFlashingRow && hasRevitInstance && doc0 != null)
                            {
                                FlashingSegment fs = comp as FlashingSegment;
                                if (fs != null && GarvetiaConfig.WriteSchedulingData &&
                                    !string.IsNullOrWhiteSpace(GarvetiaConfig.SchedulingFlashingStockDemandParam))
                                {
                                    try
                                    {
                                        Element fiEl = doc0.GetElement(new ElementId(comp.RevitElementId));
                                        Parameter p = fiEl?.LookupParameter(GarvetiaConfig.SchedulingFlashingStockDemandParam);
                                        if (p != null && p.StorageType == StorageType.Double)
                                        {
                                            double actual = p.AsDouble();
                                            double expected = Math.Max(0.0, fs.ExpectedStockDemand);
                                            // Uses the same 0.01 tolerance as the gutter check,
                                            // and the expected value is again clamped to at least
                                            // 0.
                                            flashingDemandMismatch = Math.Abs(actual - expected) > 0.01;
                                            if (flashingDemandMismatch)
                                            {
                                                flashingDemandLabel = Localization.Strings.Get("CompList_DemandDiffBadge_Label");
                                                flashingDemandTooltip = Localization.Strings.GetFormat(
                                                    "CompList_ComponentBadgeSummary_FlashingDemandDiff_Format",
                                                    actual.ToString("0.###", CultureInfo.InvariantCulture),
                                                    expected.ToString("0.###", CultureInfo.InvariantCulture));
                                            }
                                        }
                                    }
                                    catch
                                    {
                                        // A read failure resets the flashing badge in the same way
                                        // as the gutter one.
                                        flashingDemandLabel = null;
                                        flashingDemandMismatch = false;
                                    }
                                }
                            }

                            // OrderNeedsRebuild merges generation, repair, material and both
                            // demand mismatches into one flag for the order badge. RevitElementId
                            // is reported as 0 whenever the instance is not live.
                            items.Add(new ComponentListItem
                            {
                                Component = comp,
                                OrderLabel = orderLabel,
                                OrderNeedsRebuild =
                                    needsGeneration || isRepairable || matMismatch || gutterDemandMismatch || flashingDemandMismatch,
                                TypeLabel = FormatComponentType(comp),
                                PropertyLabel = BuildComponentPropertyLabel(comp),
                                CornerTypeMismatch = isTypeMismatch,
                                OrderFontStyle = isFlashingRow ? FontStyles.Italic : FontStyles.Normal,
                                TypeFontStyle = isFlashingRow ? FontStyles.Italic : FontStyles.Normal,
                                RevitElementId = hasRevitInstance ? comp.RevitElementId : 0,
                                HasRevitInstance = hasRevitInstance,
                                StatusLabel = statusLabel,
                                StatusBrush = statusBrush,
                                IsRepairable = isRepairable,
                                NeedsGeneration = needsGeneration,
                                RepairFlash = repairFlash,
                                GenerateFlash = generateFlash,
                                MissingLibraryComponent = missingLibrary,
                                FlashingNeedLabel = isFlashingRow
                                    ? (selectedRun.GenerateFlashing
                                        ? (flashingAngleMismatch
                                            ? Localization.Strings.Get("Flashing_AngleDiff")
                                            : Localization.Strings.Get("Flashing_Required"))
                                        : Localization.Strings.Get("Flashing_Delete"))
                                    : null,
                                FlashingNeedBrush = isFlashingRow
                                    ? (selectedRun.GenerateFlashing
                                        ? (flashingAngleMismatch ? Brushes.Crimson : Brushes.SeaGreen)
                                        : Brushes.Crimson)
                                    : Brushes.SeaGreen,
                                FlashingAngleMismatch = flashingAngleMismatch,
                                CrossSectionLabel = csLabel,
                                CrossSectionBrush = csBrush,
                                MaterialStatusLabel = matLabel,
                                MaterialStatusBrush = matBrush,
                                MaterialStatusTooltip = matTooltip,
                                MaterialMismatch = matMismatch,
                                BracketsMismatch = bracketsMismatch,
                                BracketsMismatchDetails = bracketsMismatchDetails,
                                GutterBracketSpacerMismatch = gutterBracketSpacerMismatch,
                                SupportRodsMismatch = supportRodsMismatch,
                                GutterDemandLabel = gutterDemandLabel,
                                GutterDemandBrush = gutterDemandBrush,
                                GutterDemandTooltip = gutterDemandTooltip,
                                GutterDemandMismatch = gutterDemandMismatch,
                                FlashingDemandLabel = flashingDemandLabel,
                                FlashingDemandBrush = flashingDemandBrush,
                                FlashingDemandTooltip = flashingDemandTooltip,
                                FlashingDemandMismatch = flashingDemandMismatch,
                                IsMissingInstance = isMissingInstance,
                                IsDrifted = isDrifted,
                                HasTypeMismatch = isTypeMismatch || flashingTypeMismatch,
                                CanSnapToRevit = isDrifted && change != null && change.ActualPosition != null &&
                                    expectedLookup.TryGetValue(comp.ComponentId, out ComponentInstanceTracker.TrackedItem expectedChange) &&
                                    HasPlanDrift(expectedChange.ExpectedPosition, change.ActualPosition) &&
                                    (comp is DrainConnector || comp is HighPointConnector),
                                ActualRevitXYZ = isDrifted ? (change != null ? change.ActualPosition : null) : null,
                                SnapSourceDrainPointId = isDrifted && comp is DrainConnector ? ((DrainConnector)comp).SourceDrainPointId : null,
                                SnapHighPointWindowKey = isDrifted && comp is HighPointConnector ? ResolveHighPointWindowKey(selectedRun, comp) : null,
                                MaterialSelectorLabel = matSelLabel,
                                MaterialSelectorBrush = matSelBrush,
                                MaterialSelectorTooltip = matSelTooltip
                            });

                            // Right after a drain connector row, adds the row for the downpipe
                            // linked to it, if one exists. This keeps each downpipe directly under
                            // the connector that feeds it.
                            DrainConnector dc = comp as DrainConnector;
                            // Matches by the connector's ComponentId against the drain-connector
                            // keys built before the loop.
                            if (dc != null && drainComponentIds.TryGetValue(dc.ComponentId, out Downpipe linkedDp))
                            {

                                // The downpipe's change comes from the same lookup, filled by its
                                // own DetectChanges pass. Downpipes are never flagged with a type
                                // mismatch.
                                ComponentInstanceTracker.InstanceChange dpChange = null;
                                bool hasDpChange = linkedDp.ComponentId != null &&
                                    changeLookup.TryGetValue(linkedDp.ComponentId, out dpChange);
                                bool dpMissing = hasDpChange && dpChange.Kind == ComponentInstanceTracker.ChangeKind.InstanceMissing;
                                bool dpDrifted = hasDpChange && dpChange.Kind == ComponentInstanceTracker.ChangeKind.PositionDrift;

                                // This follows the component rule but uses RevitFamilyInstanceId.
                                // A non-positive id or a missing instance means the downpipe will
                                // be generated.
                                bool dpNeedsGeneration = (linkedDp.RevitFamilyInstanceId <= 0) || dpMissing;
                                bool dpHasInstance = linkedDp.RevitFamilyInstanceId > 0 && !dpMissing;

                                string dpBracketsDetails = null;
                                // Only the bracket and downpipe bracket-spacer checks apply to
                                // downpipes, and each one runs only for a live instance.
                                bool dpBracketsMismatch = dpHasInstance &&
                                    TryGetBracketsMismatchDetails(doc0, selectedRun, linkedDp.RevitFamilyInstanceId, out dpBracketsDetails);
                                bool dpBracketSpacerMismatch = dpHasInstance &&
                                    IsDownpipeBracketSpacerMismatch(doc0, selectedRun, linkedDp.RevitFamilyInstanceId);
                                // The repairable downpipe cases are: missing, drifted, bracket
                                // mismatch and spacer mismatch.
                                bool dpRepairable = dpMissing || dpDrifted ||
                                    dpBracketsMismatch || dpBracketSpacerMismatch;

                                string dpStatusLabel;
                                Brush dpStatusBrush;
                                // The priority order is to be generated, then drift in
                                // millimetres, then "Ok". Under "Ok", a spacer mismatch overwrites
                                // a bracket mismatch.
                                if (linkedDp.RevitFamilyInstanceId <= 0 || dpMissing)
                                {
                                    dpStatusLabel = Localization.Strings.Get("Status_ToBeGenerated");
                                    dpStatusBrush = Brushes.Gray;
                                }
                                else if (dpDrifted)
                                {
                                    double driftMm = dpChange.OffsetFeet * 304.8;
                                    dpStatusLabel = Localization.Strings.GetFormat("Status_Drift_Format", driftMm);
                                    dpStatusBrush = Brushes.DarkOrange;
                                }
                                else
                                {
                                    dpStatusLabel = Localization.Strings.Get("Status_Ok");
                                    dpStatusBrush = Brushes.SeaGreen;
                                    // When both apply, the bracket label is replaced by the spacer
                                    // label, since the spacer assignment comes second.
                                    if (dpBracketsMismatch)
                                    {
                                        dpStatusLabel = Localization.Strings.Get("Status_BracketsDiff");
                                        dpStatusBrush = Brushes.DarkOrange;
                                    }
                                    if (dpBracketSpacerMismatch)
                                    {
                                        dpStatusLabel = Localization.Strings.Get("Status_BracketSpacerDiff");
                                        dpStatusBrush = Brushes.DarkOrange;
                                    }
                                }
                                bool dpRepairFlash = linkedDp.ComponentId != null &&
                                    _recentlyRepairedCids.Contains(linkedDp.ComponentId);
                                bool dpGenerateFlash = linkedDp.ComponentId != null &&
                                    _recentlyGeneratedCids.Contains(linkedDp.ComponentId);

                                // Checked per run rather than per instance, so every downpipe row
                                // of the run gets the same missing-library flag.
                                bool dpMissingLibrary = IsMissingLibraryForDownpipe(doc0, selectedRun);

                                string dpCsLabel = string.Empty;
                                Brush dpCsBrush = Brushes.SeaGreen;
                                string dpMatLabel = string.Empty;
                                Brush dpMatBrush = Brushes.Gray;
                                string dpMatTooltip = null;
                                bool dpMatMismatch = false;
                                string dpMatSelLabel = string.Empty;
                                Brush dpMatSelBrush = Brushes.Gray;
                                string dpMatSelTooltip = null;
                                // Downpipe defaults match those of component rows: a green
                                // cross-section badge with an empty label and a grey, empty
                                // material badge.
                                if (dpHasInstance && doc0 != null)
                                {
                                    try
                                    {
                                        Autodesk.Revit.DB.FamilyInstance fi =
                                            doc0.GetElement(new Autodesk.Revit.DB.ElementId(linkedDp.RevitFamilyInstanceId))
                                                as Autodesk.Revit.DB.FamilyInstance;
                                        if (fi != null && fi.Symbol != null)
                                        {
                                            dpCsLabel = fi.Symbol.Name;
                                            // The type name is trimmed at the first underscore,
                                            // just as for gutter components.
                                            int us = dpCsLabel.IndexOf('_');
                                            if (us > 0) dpCsLabel = dpCsLabel.Substring(0, us);
                                            // A blank DownpipeCrossSection on the run means "N70"
                                            // is expected. The comparison ignores case.
                                            string dpExpected = string.IsNullOrWhiteSpace(selectedRun.DownpipeCrossSection)
                                                ? "N70" : selectedRun.DownpipeCrossSection;
                                            dpCsBrush = string.Equals(dpCsLabel, dpExpected, StringComparison.OrdinalIgnoreCase)
                                                ? Brushes.SeaGreen : Brushes.Crimson;

                                            // The material logic matches the gutter rows, except
                                            // that no colour marks are used and selector mode is a
                                            // separate branch below.
                                            if (!selectedRun.ApplyMaterial)
                                            {
                                                dpMatLabel = Localization.Strings.Get("MatStatus_Off");
                                                dpMatBrush = Brushes.Gray;
                                                dpMatTooltip = Localization.Strings.Get("MatTip_Off");
                                            }
                                            else if (RunMaterialLibrary.MaterialSelectorIndex(selectedRun.MaterialMark) == 0)
                                            {
                                                // In selector mode the status is requested with
                                                // InvalidElementId, and only the selector part is
                                                // used. The material label stays empty even when the
                                                // selector does not match.
                                                RunMaterialLibrary.InstanceMaterialStatus ms =
                                                    RunMaterialLibrary.GetInstanceMaterialStatus(
                                                        fi, ElementId.InvalidElementId, selectedRun.MaterialMark);
                                                if (ms.HasSelectorParam)
                                                {
                                                    dpMatSelLabel = ms.ActualSelectorIndex.ToString(CultureInfo.InvariantCulture);
                                                    bool selMatches = ms.SelectorMatches;
                                                    dpMatSelBrush = selMatches ? Brushes.SeaGreen : Brushes.Crimson;
                                                    dpMatSelTooltip = selMatches
                                                        ? $"Material selector: {ms.ActualSelectorIndex} ✓"
                                                        : $"Material selector: {ms.ActualSelectorIndex} (expected {ms.ExpectedSelectorIndex})";
                                                    if (!selMatches) dpMatMismatch = true;
                                                }
                                            }
                                            else
                                            {
                                                // Outside selector mode, an unresolvable run
                                                // material marks the downpipe as missing material
                                                // and as a mismatch.
                                                Autodesk.Revit.DB.Material expectedMaterial =
                                                    RunMaterialLibrary.ResolveMaterial(doc0, selectedRun.MaterialMark);
                                                if (expectedMaterial == null)
                                                {
                                                    dpMatLabel = Localization.Strings.Get("MatStatus_Missing");
                                                    dpMatBrush = Brushes.Crimson;
                                                    dpMatTooltip = Localization.Strings.Get("MatTip_Missing");
                                                    dpMatMismatch = true;
                                                }
                                                else
                                                {
                                                    RunMaterialLibrary.InstanceMaterialStatus ms =
                                                        RunMaterialLibrary.GetInstanceMaterialStatus(
                                                            fi, expectedMaterial.Id, selectedRun.MaterialMark);
                                                    if (!ms.HasMaterialParam)
                                                    {
                                                        dpMatLabel = Localization.Strings.Get("MatStatus_NotApplicable");
                                                        dpMatBrush = Brushes.Gray;
                                                        dpMatTooltip = Localization.Strings.Get("MatTip_NotApplicable");
                                                        dpMatMismatch = true;
                                                    }
                                                    else if (ms.MaterialMatches)
                                                    {
                                                        dpMatLabel = Localization.Strings.Get("MatStatus_Ok");
                                                        dpMatBrush = Brushes.SeaGreen;
                                                        dpMatTooltip = Localization.Strings.Get("MatTip_Ok");
                                                    }
                                                    else
                                                    {
                                                        dpMatLabel = Localization.Strings.Get("MatStatus_Mismatch");
                                                        dpMatBrush = Brushes.Crimson;
                                                        dpMatTooltip = Localization.Strings.Get("MatTip_Mismatch");
                                                        dpMatMismatch = true;
                                                    }
                                                    if (ms.HasSelectorParam)
                                                    {
                                                        dpMatSelLabel = ms.ActualSelectorIndex.ToString(CultureInfo.InvariantCulture);
                                                        bool selMatches = ms.SelectorMatches;
                                                        dpMatSelBrush = selMatches ? Brushes.SeaGreen : Brushes.Crimson;
                                                        dpMatSelTooltip = selMatches
                                                            ? $"Material selector: {ms.ActualSelectorIndex} ✓"
                                                            : $"Material selector: {ms.ActualSelectorIndex} (expected {ms.ExpectedSelectorIndex})";
                                                        if (!selMatches) dpMatMismatch = true;
                                                    }
                                                }
                                            }
                                        }
                                    }
                                    catch
                                    {
                                        dpCsLabel = string.Empty;
                                    }
                                }

                                string dpDemandLabel = null;
                                Brush dpDemandBrush = Brushes.Crimson;
                                string dpDemandTooltip = null;
                                bool dpDemandMismatch = false;
                                // The downpipe demand check runs only with scheduling enabled and
                                // a downpipe demand parameter configured. The comparison itself is
                                // done by SchedulingParameterWriter.
                                if (dpHasInstance && doc0 != null &&
                                    GarvetiaConfig.WriteSchedulingData &&
                                    !string.IsNullOrWhiteSpace(GarvetiaConfig.SchedulingDownpipeStockDemandParam))
                                {
                                    try
                                    {
                                        // A true return is treated as a mismatch, and the actual
                                        // and expected values it reports go into the tooltip with
                                        // the "0.###" format.
                                        if (SchedulingParameterWriter.TryGetDownpipeDemandMismatch(
                                            doc0, selectedRun, linkedDp.RevitFamilyInstanceId,
                                            out double actual, out double expected))
                                        {
                                            dpDemandMismatch = true;
                                            dpDemandLabel = Localization.Strings.Get("CompList_DemandDiffBadge_Label");
                                            dpDemandTooltip = Localization.Strings.GetFormat(
                                                "CompList_ComponentBadgeSummary_DownpipeDemandDiff_Format",
                                                actual.ToString("0.###", CultureInfo.InvariantCulture),
                                                expected.ToString("0.###", CultureInfo.InvariantCulture));
                                        }
                                    }
                                    catch
                                    {
                                        // A failure inside the writer call clears the downpipe
                                        // badge rather than reporting a difference.
                                        dpDemandLabel = null;
                                        dpDemandMismatch = false;
                                    }
                                }

                                // The downpipe row carries Downpipe in place of Component, with
                                // IsDownpipe set, and an indented marker glyph in place of an
                                // order number. Its snap target is the parent drain point, and
                                // snapping needs only a drift and a plan offset.
                                items.Add(new ComponentListItem
                                {
                                    Downpipe = linkedDp,
                                    IsDownpipe = true,
                                    OrderLabel = "   " + DownpipeListMarkerGlyph,
                                    TypeLabel = Localization.Strings.Get("CompType_Downpipe"),
                                    PropertyLabel = FormatDownpipeProperties(linkedDp),
                                    RevitElementId = dpHasInstance ? linkedDp.RevitFamilyInstanceId : 0,
                                    HasRevitInstance = dpHasInstance,
                                    StatusLabel = dpStatusLabel,
                                    StatusBrush = dpStatusBrush,
                                    IsRepairable = dpRepairable,
                                    NeedsGeneration = dpNeedsGeneration,
                                    RepairFlash = dpRepairFlash,
                                    GenerateFlash = dpGenerateFlash,
                                    MissingLibraryComponent = dpMissingLibrary,
                                    CrossSectionLabel = dpCsLabel,
                                    CrossSectionBrush = dpCsBrush,
                                    MaterialStatusLabel = dpMatLabel,
                                    MaterialStatusBrush = dpMatBrush,
                                    MaterialStatusTooltip = dpMatTooltip,
                                    MaterialMismatch = dpMatMismatch,
                                    BracketsMismatch = dpBracketsMismatch,
                                    BracketsMismatchDetails = dpBracketsDetails,
                                    DownpipeBracketSpacerMismatch = dpBracketSpacerMismatch,
                                    IsMissingInstance = dpMissing,
                                    IsDrifted = dpDrifted,
                                    HasTypeMismatch = false,
                                    CanSnapToRevit = dpDrifted && dpChange.ActualPosition != null &&
                                        expectedLookup.TryGetValue(linkedDp.ComponentId, out ComponentInstanceTracker.TrackedItem dpExp) &&
                                        HasPlanDrift(dpExp.ExpectedPosition, dpChange.ActualPosition),
                                    ActualRevitXYZ = dpDrifted ? dpChange.ActualPosition : null,
                                    SnapSourceDrainPointId = dpDrifted ? linkedDp.ParentDrainPointId : null,
                                    MaterialSelectorLabel = dpMatSelLabel,
                                    MaterialSelectorBrush = dpMatSelBrush,
                                    MaterialSelectorTooltip = dpMatSelTooltip,
                                    DownpipeDemandLabel = dpDemandLabel,
                                    DownpipeDemandBrush = dpDemandBrush,
                                    DownpipeDemandTooltip = dpDemandTooltip,
                                    DownpipeDemandMismatch = dpDemandMismatch
                                });
                            }
                        }
                    }
                }
            }

            // When no run was processed, swRows is still 0, so this figure equals all the time
            // elapsed so far.
            rowLoopMs = sw.ElapsedMilliseconds - swRows;
            // Records in _traceSelectionContext that the items source is being replaced, and
            // resets it to "none" once the new list is bound.
            _traceSelectionContext = "RefreshComponentList:reset-items-source";
            long swSrc = sw.ElapsedMilliseconds;
            // Clearing ItemsSource before binding the new list makes the control discard its
            // current items and selection before the rebuilt rows appear.
            lstComponents.ItemsSource = null;
            lstComponents.ItemsSource = items;
            itemsSourceMs = sw.ElapsedMilliseconds - swSrc;
            _traceSelectionContext = "none";
            // Stores the run this list was built for, and stores an empty or null id when no run
            // is selected.
            _componentListRunId = EditModeManager.SelectedRunId;

            // Decides the button colour from the finished rows: any repair, generation, missing
            // library, crimson cross section with a label, flashing angle, material, bracket or
            // downpipe spacer issue. Demand mismatches are not among these conditions. The crimson
            // test compares by reference with the static Brushes.Crimson assigned above.
            bool hasViolations = items.Any(it => it.IsRepairable || it.NeedsGeneration ||
                it.MissingLibraryComponent ||
                (it.CrossSectionBrush == Brushes.Crimson && !string.IsNullOrEmpty(it.CrossSectionLabel)) ||
                it.FlashingAngleMismatch || it.MaterialMismatch || it.BracketsMismatch ||
                it.DownpipeBracketSpacerMismatch);
            // The button style resources are looked up with FindResource, which throws if a named
            // style cannot be found.
            if (btnBuildRepairRun != null)
            {
                btnBuildRepairRun.Style = hasViolations
                    ? (Style)FindResource("BuildRunButtonOrange")
                    : (Style)FindResource("BuildRunButtonGreen");
            }

            // The info panel is refreshed only after the new items are bound, so it sees the
            // current list.
            RefreshComponentInfoPanel();
            sw.Stop();
            // Logs every phase total together with the number of rows in one trace message, so
            // slow refreshes can be broken down by phase.
            DrateNex.TraceLog.LogMessage("UI_EditMode.RefreshComponentList.Perf",
                $"totalMs={sw.ElapsedMilliseconds}; detectChangesMs={detectChangesMs}; mismatchChecksMs={mismatchChecksMs}; rowLoopMs={rowLoopMs}; missingLibMs={missingLibMs}; crossSecMs={crossSecMs}; itemsSourceMs={itemsSourceMs}; rowCount={items.Count}");
        }
    }
}
