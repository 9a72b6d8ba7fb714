/*
 * Works out the build-status badge shown beside each gutter run in the edit window by comparing
 * the stored runs, fragments and downpipes with the active Revit document. RefreshRunBadges joins
 * per-run signature segments. When they match the last pass and a cache exists, it only syncs
 * downpipes and reapplies the cached glyph, brush and tooltip. Otherwise it collects instance
 * changes from ComponentInstanceTracker, runs the static Is… checks on every fragment and
 * downpipe, picks a badge through SetRunBadge, layers geometry-drift and drainage states on top,
 * and stores a fresh cache. The checks defined here return false when the document is null, and
 * those that read an element also return false when the element or parameter is absent or the call
 * throws. The header warnings are derived from the finished glyphs, so they are updated only after
 * badges are final.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using DrateNex;
using CalleBex.Localization;
using MediaColor = System.Windows.Media.Color;
using MediaColors = System.Windows.Media.Colors;

namespace CalleBex
{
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
        /// <summary>
        /// The cache built on a miss holds only the runs passed in that call. On a later hit, a run
        /// with no cached entry keeps the glyph it already had but is marked not OK.
        /// </summary>
        private void RefreshRunBadges(List<GutterRun> runs)
        {
            // A null list returns before the flag recompute, cache or header work, so the previous
            // badges and warnings stay as they were.
            if (runs == null) return;

            // Runs on every call, before the signature is built and before either branch is
            // chosen.
            RecomputeCatchmentOverflowFlags(runs);

            var badgeStopwatch = System.Diagnostics.Stopwatch.StartNew();
            // May be null when no document is active. The change scan and downpipe sync are then
            // skipped, and every check below returns false for a null document, so badges rest
            // only on stored element ids and run flags.
            Document activeDoc = _uiApp?.ActiveUIDocument?.Document;
            // Segments are joined with "|", e.g. segments a, b and c give "a|b|c". The array
            // itself is also kept so a later miss can report which segment differed.
            string[] signatureSegments = BuildRunBadgeSignatureSegments(runs);
            string badgeSignature = string.Join("|", signatureSegments);
            // Time spent building the signature is logged as signatureMs in both branches.
            long signatureDone = badgeStopwatch.ElapsedMilliseconds;

            // On the first call _runBadgeCache is null, so the full scan runs at least once.
            if (_runBadgeCache != null && badgeSignature == _runBadgeCacheSignature)
            {
                // Cache hit — the expensive topology/validation scan below is
                // skipped; only the downpipe sync runs and the cached badges are reapplied.
                if (activeDoc != null)
                {
                    foreach (GutterRun run in runs)
                    {
                        DownpipeGenerator.SyncDownpipesForRun(run);
                    }
                }

                foreach (GutterRun r in runs)
                {
                    // Runs with a null Id are left untouched on a hit.
                    if (r?.Id != null)
                    {
                        if (_runBadgeCache.TryGetValue(r.Id, out var cached))
                        {
                            r.BuildBadgeGlyph = cached.Glyph;
                            r.BuildBadgeBrush = cached.Brush;
                            r.BuildBadgeTooltip = cached.Tooltip;
                            // Uses the same ordinal "✔" test as the miss path, so both paths agree
                            // on what counts as OK.
                            r.IsBuildOkBadge = string.Equals(r.BuildBadgeGlyph, "✔", StringComparison.Ordinal);
                        }
                        else
                        {
                            r.IsBuildOkBadge = false;
                        }
                    }
                }

                // Header visibility is derived from the glyphs just reapplied, so it must run
                // after the loop above.
                UpdateMissingLibraryHeaderWarning(runs);

                // Stored on a hit as well, so the next miss diffs against the most recent segments
                // rather than those of the last miss.
                _lastBadgeSignatureSegments = signatureSegments;

                TraceLog.LogMessage(
                    "UI_EditMode.RefreshRunBadges.Perf",
                    $"cache=HIT; totalMs={badgeStopwatch.ElapsedMilliseconds}; signatureMs={signatureDone}; runCount={runs.Count}");
                return;
            }

            // Cache miss — work out which segment (if any) made the signature change,
            // for the log, before any of the expensive recompute below replaces it.
            string changedSegments = DescribeBadgeSignatureDiff(signatureSegments);
            _lastBadgeSignatureSegments = signatureSegments;

            // Compare the tracked components and downpipes against the actual Revit model.
            var revitChanges = new Dictionary<string, ComponentInstanceTracker.InstanceChange>();
            // Without a document this block is skipped and revitChanges stays empty, so no
            // tracker-based flag is raised below.
            if (activeDoc != null)
            {
                // Changes are keyed by ComponentId, and items without one are dropped. When the
                // same id appears twice the later entry wins, so a downpipe change written below
                // replaces a fragment change with that id.
                foreach (var ic in ComponentInstanceTracker.DetectChanges(
                             activeDoc, ComponentInstanceTracker.BuildItemsFromRuns(runs)))
                {
                    if (ic?.Item?.ComponentId != null)
                        revitChanges[ic.Item.ComponentId] = ic;
                }

                // Runs ahead of the GetDownpipes read below, so both the downpipe change scan and
                // the per-run downpipe loop see whatever the sync leaves in the store.
                foreach (GutterRun run in runs)
                {
                    DownpipeGenerator.SyncDownpipesForRun(run);
                }

                // Only downpipes whose ParentRunId belongs to one of the passed runs are scanned
                // for changes.
                var runIds = new HashSet<string>(runs.Select(r => r.Id));
                var dps = GutterDataStore.GetDownpipes().Where(d => d != null && runIds.Contains(d.ParentRunId)).ToList();
                foreach (var ic in ComponentInstanceTracker.DetectChanges(activeDoc, ComponentInstanceTracker.BuildItemsFromDownpipes(dps)))
                {
                    if (ic?.Item?.ComponentId != null)
                        revitChanges[ic.Item.ComponentId] = ic;
                }
            }

            // Each run gathers two flags. anyConnectorMissing leads to NeedsRebuild, and
            // anyMissingSymbol outranks it with MissingLibraryComponents.
            foreach (GutterRun run in runs)
            {
                bool anyConnectorMissing = false;
                bool anyMissingSymbol = false;
                // Every material comparison below is gated on this flag, so with ApplyMaterial off
                // no material or selector check can raise a flag.
                bool runMaterialRequiresApply = run?.ApplyMaterial == true;

                ElementId expectedMaterialId = ElementId.InvalidElementId;
                // Selector index 0 means the default material. expectedMaterialId then stays
                // InvalidElementId, which makes both material-mismatch helpers return false.
                bool useDefaultMaterial = RunMaterialLibrary.MaterialSelectorIndex(run?.MaterialMark) == 0;
                if (activeDoc != null && runMaterialRequiresApply && !useDefaultMaterial)
                {
                    Material expectedMaterial = RunMaterialLibrary.ResolveMaterial(activeDoc, run?.MaterialMark);
                    // A mark that resolves to no material in the document counts as a missing
                    // library item, not as a rebuild.
                    if (expectedMaterial == null)
                    {
                        anyMissingSymbol = true;
                    }
                    else
                    {
                        expectedMaterialId = expectedMaterial.Id;
                    }
                }

                // Connectors, straight segments and flashing segments all go through the one
                // IGutterComponent loop below.
                var runComponents = new List<IGutterComponent>();
                if (run.Connectors != null) runComponents.AddRange(run.Connectors);
                if (run.Segments != null) runComponents.AddRange(run.Segments.Cast<IGutterComponent>());
                if (run.FlashingSegments != null) runComponents.AddRange(run.FlashingSegments.Cast<IGutterComponent>());

                // Per-fragment Revit type/configuration checks.
                foreach (var c in runComponents)
                {
                    if (c != null)
                    {
                        // With flashing generation off, a flashing that still has a Revit element
                        // (id above 0) asks for a rebuild, and one without an element is accepted.
                        // Either way no further check applies to it.
                        if (c.ComponentType == GutterComponentType.FlashingSegment && !run.GenerateFlashing)
                        {
                            if (c.RevitElementId > 0)
                                anyConnectorMissing = true;
                            continue;
                        }

                        // An id of 0 or below means no Revit element is linked to the fragment, so
                        // the run needs a build.
                        if (c.RevitElementId <= 0)
                            anyConnectorMissing = true;

                        // For fragments, a missing instance, a position drift or a type mismatch
                        // from the tracker each call for a rebuild; any other change kind does
                        // not.
                        if (c.ComponentId != null && revitChanges.TryGetValue(c.ComponentId, out var ic)
                            && (ic.Kind == ComponentInstanceTracker.ChangeKind.InstanceMissing
                                || ic.Kind == ComponentInstanceTracker.ChangeKind.PositionDrift
                                || ic.Kind == ComponentInstanceTracker.ChangeKind.TypeMismatch))
                        {
                            anyConnectorMissing = true;
                        }

                        // Gutter body profile (straight/corner) diverged from the run's
                        // GutterCrossSection setting.
                        if (IsGutterCrossSectionMismatch(activeDoc, run, c))
                            anyConnectorMissing = true;

                        // Flashing body type diverged from ResolveFlashingTypeId's expected
                        // family.
                        if (IsFlashingTypeMismatch(activeDoc, run, c))
                            anyConnectorMissing = true;

                        // The bracket, support-rod and spacer checks receive only the run and the
                        // element id, and they run for every fragment kind that reaches this
                        // point.
                        if (IsBracketsMismatch(activeDoc, run, c.RevitElementId))
                            anyConnectorMissing = true;

                        if (IsSupportRodsMismatch(activeDoc, run, c.RevitElementId))
                            anyConnectorMissing = true;

                        if (IsGutterBracketSpacerMismatch(activeDoc, run, c.RevitElementId))
                            anyConnectorMissing = true;

                        // Both demand checks return false unless scheduling data is being written,
                        // and each reacts only to its own component class.
                        if (IsGutterDemandMismatch(activeDoc, c))
                            anyConnectorMissing = true;

                        if (IsFlashingDemandMismatch(activeDoc, c))
                            anyConnectorMissing = true;

                        // A flashing whose filter colour has no resolvable mark is checked
                        // through its "Material selector" parameter; everything else is
                        // compared against the material its mark resolves to.
                        bool flashingFilterColourApplies;
                        // Starts from the run-level material and mark; only a flashing fragment
                        // can change them.
                        ElementId componentExpectedMaterialId = expectedMaterialId;
                        string componentExpectedMark = run.MaterialMark;
                        if (c.ComponentType == GutterComponentType.FlashingSegment)
                        {
                            // The flashing mark comes from FlashingMaterialMark, else from the
                            // filter colour name through ColorMarkFor, else null. E.g. with
                            // FlashingMaterialMark null and a colour name set: if ColorMarkFor
                            // returns a mark, that mark drives the material comparison; if it
                            // returns null, flashingFilterColourApplies becomes true and the
                            // selector check is used instead.
                            string expectedFlashingMark = run.FlashingMaterialMark
                                ?? (string.IsNullOrWhiteSpace(run.FlashingFilterColorName)
                                    ? null
                                    : FlashingCatalog.ColorMarkFor(run.FlashingFilterColorName));
                            flashingFilterColourApplies = !string.IsNullOrWhiteSpace(run.FlashingFilterColorName)
                                && expectedFlashingMark == null;
                            if (!flashingFilterColourApplies)
                            {
                                // With no flashing mark, the run's MaterialMark is used. A mark
                                // with selector index 0, or a missing document, leaves the
                                // run-level expected id in place. A mark that does not resolve
                                // gives InvalidElementId, which turns off the material check for
                                // this flashing.
                                componentExpectedMark = expectedFlashingMark ?? run.MaterialMark;
                                if (activeDoc != null && runMaterialRequiresApply
                                    && !string.IsNullOrWhiteSpace(componentExpectedMark)
                                    && RunMaterialLibrary.MaterialSelectorIndex(componentExpectedMark) != 0)
                                {
                                    componentExpectedMaterialId = RunMaterialLibrary.ResolveMaterial(activeDoc, componentExpectedMark)?.Id
                                        ?? ElementId.InvalidElementId;
                                }
                            }
                        }
                        else
                        {
                            flashingFilterColourApplies = false;
                        }

                        // Both branches also require runMaterialRequiresApply, so a
                        // colour-filtered flashing is only checked on its selector when material
                        // is being applied.
                        if (flashingFilterColourApplies)
                        {
                            if (runMaterialRequiresApply
                                && IsFlashingCustomColourSelectorMismatch(activeDoc, c))
                                anyConnectorMissing = true;
                        }
                        else if (runMaterialRequiresApply
                            && IsComponentMaterialMismatch(activeDoc, c, componentExpectedMaterialId, componentExpectedMark))
                        {
                            anyConnectorMissing = true;
                        }

                        // Checked even for fragments with no Revit element, because it tests what
                        // the current settings resolve to rather than the placed instance.
                        // Flashing skipped by the continue above never gets here.
                        if (IsMissingLibraryForComponent(activeDoc, run, c))
                            anyMissingSymbol = true;
                    }
                }

                // Downpipes
                var downpipes = GutterDataStore.GetDownpipes().Where(d => d?.ParentRunId == run.Id);
                // Downpipes are read again from GutterDataStore for each run, after the sync, and
                // matched by ParentRunId.
                foreach (var dp in downpipes)
                {
                    if (dp != null)
                    {
                        if (dp.RevitFamilyInstanceId <= 0)
                            anyConnectorMissing = true;

                        // Unlike fragments, a tracker TypeMismatch is not counted for downpipes;
                        // only a missing instance or a position drift is.
                        if (dp.ComponentId != null && revitChanges.TryGetValue(dp.ComponentId, out var ic)
                            && (ic.Kind == ComponentInstanceTracker.ChangeKind.InstanceMissing
                                || ic.Kind == ComponentInstanceTracker.ChangeKind.PositionDrift))
                        {
                            anyConnectorMissing = true;
                        }

                        if (IsDownpipeCrossSectionMismatch(activeDoc, run, dp))
                            anyConnectorMissing = true;

                        if (IsBracketsMismatch(activeDoc, run, dp.RevitFamilyInstanceId))
                            anyConnectorMissing = true;

                        if (IsDownpipeBracketSpacerMismatch(activeDoc, run, dp.RevitFamilyInstanceId))
                            anyConnectorMissing = true;

                        // Downpipes are compared against the run-level expectedMaterialId and
                        // MaterialMark, never a flashing mark.
                        if (runMaterialRequiresApply && IsDownpipeMaterialMismatch(activeDoc, dp, expectedMaterialId, run.MaterialMark))
                            anyConnectorMissing = true;

                        if (SchedulingParameterWriter.TryGetDownpipeDemandMismatch(activeDoc, run, dp.RevitFamilyInstanceId, out _, out _))
                            anyConnectorMissing = true;

                        // Depends only on the run, yet it is evaluated for each downpipe; any
                        // non-null downpipe is enough to mark the run when the family is missing.
                        if (IsMissingLibraryForDownpipe(activeDoc, run))
                            anyMissingSymbol = true;
                    }
                }

                // A blocked build wins first, then missing library, then needs rebuild, else Ok.
                // E.g. a run with both anyMissingSymbol and anyConnectorMissing true shows
                // MissingLibraryComponents.
                if (run.IsBuildBlocked)
                    SetRunBadge(run, RunBadgeState.BuildBlocked);
                else
                    SetRunBadge(run, anyMissingSymbol ? RunBadgeState.MissingLibraryComponents : anyConnectorMissing ? RunBadgeState.NeedsRebuild : RunBadgeState.Ok);

                // Geometry drift overrides every badge set above, including the
                // NeedsRebuild/Ok state.
                bool sourceGeometryDeleted = run.HasDeletedSourceGeometry && !run.CanRepairGeometryDrift;
                // Source geometry counts as deleted only when it is flagged deleted and cannot be
                // repaired. With drift present, a repairable deletion shows the ⚠ drift badge
                // instead of ×.
                if (run.HasGeometryDrift)
                {
                    if (sourceGeometryDeleted)
                    {
                        run.BuildBadgeGlyph = "×";
                        run.BuildBadgeBrush = System.Windows.Media.Brushes.Gray;
                        run.BuildBadgeTooltip = Strings.Get("Info_SourceGeometryDeleted");
                    }
                    else
                    {
                        run.BuildBadgeGlyph = "⚠";
                        run.BuildBadgeBrush = System.Windows.Media.Brushes.Goldenrod;
                        run.BuildBadgeTooltip = string.IsNullOrWhiteSpace(run.GeometryDriftTooltip)
                            ? Strings.Get("Drift_Run_Detected")
                            : run.GeometryDriftTooltip;
                    }
                }

                // Unless source geometry is deleted, drainage states override everything above,
                // drift included. E.g. a drifted run with DrainPointCount 0 ends with
                // NoDrainPoints. Because NoDrainPoints is tested first, a run with no drain points
                // never shows CatchmentOverflow.
                if (!sourceGeometryDeleted)
                {
                    if (run.DrainPointCount <= 0)
                    {
                        SetRunBadge(run, RunBadgeState.NoDrainPoints);
                    }
                    else if (run.HasCatchmentOverflow)
                    {
                        SetRunBadge(run, RunBadgeState.CatchmentOverflow);
                    }
                }

                // A plain literal rather than a localized string: a localized value can
                // change between languages, which would silently break the comparison.
                run.IsBuildOkBadge = string.Equals(run.BuildBadgeGlyph, "✔", StringComparison.Ordinal);
            }

            // Runs once, after all runs are badged, so the ❗ scan sees final glyphs.
            UpdateMissingLibraryHeaderWarning(runs);

            // Snapshot the badge results just computed so the next pass(es) with an
            // unchanged signature can skip the recompute above entirely.
            var newCache = new Dictionary<string, (string Glyph, System.Windows.Media.Brush Brush, string Tooltip)>();
            // Runs with a null Id are not cached, matching the hit path, which skips them.
            foreach (GutterRun r in runs)
            {
                if (r?.Id != null)
                    newCache[r.Id] = (r.BuildBadgeGlyph, r.BuildBadgeBrush, r.BuildBadgeTooltip);
            }

            // The cache and its signature are replaced together at the end, so a pass that throws
            // before here leaves the previous pair in place.
            _runBadgeCache = newCache;
            _runBadgeCacheSignature = badgeSignature;

            TraceLog.LogMessage(
                "UI_EditMode.RefreshRunBadges.Perf",
                $"cache=MISS; totalMs={badgeStopwatch.ElapsedMilliseconds}; signatureMs={signatureDone}; runCount={runs.Count}; changed={changedSegments}");
        }

        private void UpdateMissingLibraryHeaderWarning(IEnumerable<GutterRun> runs)
        {
            // An absent panel returns early, which also skips the scheduling warning update.
            if (pnlMissingLibraryWarning == null) return;

            // Tied to the ❗ glyph, which only MissingLibraryComponents sets in SetRunBadge. A
            // later drift or drainage override replaces that glyph, so such a run does not raise
            // the header.
            bool hasMissingLibraryComponents = runs != null &&
                runs.Any(r => r != null && r.BuildBadgeGlyph == "❗");

            pnlMissingLibraryWarning.Visibility = hasMissingLibraryComponents
                ? Visibility.Visible
                : Visibility.Collapsed;

            // Same header area as the scheduling warning; updating both here keeps
            // them in step.
            UpdateSchedulingHeaderWarning();
        }

        // Shown whenever the current document is missing any selected scheduling
        // parameter while scheduling data is being written.
        private void UpdateSchedulingHeaderWarning()
        {
            if (txtSchedulingWarning == null) return;

            // Stays false, hiding the warning, when scheduling writes are off or no document is
            // active.
            bool missing = false;
            if (GarvetiaConfig.WriteSchedulingData)
            {
                 Document activeDoc = _uiApp?.ActiveUIDocument?.Document;
                 if (activeDoc != null)
                 {
                     // The run-id parameter must validate as text and the three stock-demand
                     // parameters as numbers; the first invalid one short-circuits the rest.
                     missing = !SchedulingParameterService.Validate(activeDoc, GarvetiaConfig.SchedulingRunIdParam, SchedulingParameterService.SchedulingParamKind.Text).IsValid
                         || !SchedulingParameterService.Validate(activeDoc, GarvetiaConfig.SchedulingGutterStockDemandParam, SchedulingParameterService.SchedulingParamKind.Number).IsValid
                         || !SchedulingParameterService.Validate(activeDoc, GarvetiaConfig.SchedulingDownpipeStockDemandParam, SchedulingParameterService.SchedulingParamKind.Number).IsValid
                         || !SchedulingParameterService.Validate(activeDoc, GarvetiaConfig.SchedulingFlashingStockDemandParam, SchedulingParameterService.SchedulingParamKind.Number).IsValid;
                 }
            }

            txtSchedulingWarning.Visibility = missing ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// Sets glyph, brush and tooltip together. The glyph strings are what IsBuildOkBadge and
        /// the missing-library header test against, so changing a glyph here changes those tests
        /// too.
        /// </summary>
        private static void SetRunBadge(GutterRun run, RunBadgeState state)
        {
            if (run == null) return;
            switch (state)
            {
                case RunBadgeState.BuildBlocked:
                    // Distinct from the ❗ (Missing Library Components) below.
                    run.BuildBadgeGlyph = "❕";
                    run.BuildBadgeBrush = System.Windows.Media.Brushes.Goldenrod;
                    // A blank BuildBlockReason falls back to the generic not-buildable text.
                    run.BuildBadgeTooltip = string.IsNullOrWhiteSpace(run.BuildBlockReason)
                        ? Strings.Get("BuildBadge_NotBuildable")
                        : run.BuildBlockReason;
                    break;
                case RunBadgeState.MissingLibraryComponents:
                    run.BuildBadgeGlyph = "❗";
                    run.BuildBadgeBrush = System.Windows.Media.Brushes.Crimson;
                    run.BuildBadgeTooltip = Strings.Get("BuildBadge_MissingLibrary");
                    break;
                case RunBadgeState.NeedsRebuild:
                    run.BuildBadgeGlyph = "🔨";
                    run.BuildBadgeBrush = System.Windows.Media.Brushes.DarkOrange;
                    run.BuildBadgeTooltip = Strings.Get("BuildBadge_NeedsRebuild");
                    break;
                // NoDrainPoints and CatchmentOverflow share the ❢ glyph and differ only in brush
                // and tooltip.
                case RunBadgeState.NoDrainPoints:
                    run.BuildBadgeGlyph = "❢";
                    run.BuildBadgeBrush = System.Windows.Media.Brushes.DodgerBlue;
                    run.BuildBadgeTooltip = Strings.Get("BuildBadge_NoDrainPoints");
                    break;
                case RunBadgeState.CatchmentOverflow:
                    run.BuildBadgeGlyph = "❢";
                    run.BuildBadgeBrush = System.Windows.Media.Brushes.DarkOrange;
                    run.BuildBadgeTooltip = Strings.Get("BuildBadge_CatchmentOverflow");
                    break;
                // Ok and any unlisted state both land here, the only branch that sets the ✔ glyph.
                default:
                    run.BuildBadgeGlyph = "✔";
                    run.BuildBadgeBrush = System.Windows.Media.Brushes.SeaGreen;
                    run.BuildBadgeTooltip = Strings.Get("BuildBadge_BuildOk");
                    break;
            }
        }

        /// <summary>True when a non-flashing instance's family symbol name prefix (e.g.
        /// "T75" in "T75_1900") no longer matches the run's GutterCrossSection setting.
        /// Drain connectors are checked by their type instead; flashing is never
        /// considered here.</summary>
        private static bool IsGutterCrossSectionMismatch(Document doc, GutterRun run, IGutterComponent c)
        {
            // Flashing is rejected before the null checks, so it gives false even with a null
            // document.
            if (c != null && c.ComponentType == GutterComponentType.FlashingSegment)
                return false;
            if (doc == null || run == null || c == null || c.RevitElementId <= 0)
                return false;

            // A drain outlet type is chosen from both the gutter and the downpipe cross-section,
            // so drain connectors use IsDrainConnectorTypeMismatch instead of the name-prefix
            // test.
            if (c.ComponentType == GutterComponentType.DrainConnector)
            {
                return IsDrainConnectorTypeMismatch(doc, run, c);
            }

            try
            {
                Element el = doc.GetElement(new ElementId((long)c.RevitElementId));
                FamilyInstance fi = el as FamilyInstance;
                if (fi == null || fi.Symbol == null) return false;

                string typeName = fi.Symbol.Name ?? string.Empty;
                // Only the text before the first underscore is compared. A name with no
                // underscore, or one starting with "_", is compared whole. E.g. a symbol "t100_x"
                // against a blank GutterCrossSection compares "t100" with "T100"
                // case-insensitively and matches.
                int underscore = typeName.IndexOf('_');
                if (underscore > 0)
                    typeName = typeName.Substring(0, underscore);

                string expectedCrossSection = string.IsNullOrWhiteSpace(run.GutterCrossSection)
                    ? "T100"
                    : run.GutterCrossSection;

                return !string.Equals(typeName, expectedCrossSection, StringComparison.OrdinalIgnoreCase);
            }
            catch
            {
                // Any exception while reading the element is treated as no mismatch.
                return false;
            }
        }

        /// <summary>True when a linked gutter's recorded ExpectedStockDemand no longer
        /// matches what's currently written into its gutter stock demand scheduling
        /// parameter. Always false when WriteSchedulingData is off. A 0.01 tolerance
        /// absorbs rounding.</summary>
        private static bool IsGutterDemandMismatch(Document doc, IGutterComponent c)
        {
            // Only GutterSegment instances with a linked element are checked; every other
            // component gives false.
            if (doc == null || !(c is GutterSegment gs) || gs.RevitElementId <= 0)
                return false;
            if (!GarvetiaConfig.WriteSchedulingData)
                return false;

            string paramName = GarvetiaConfig.SchedulingGutterStockDemandParam;
            if (string.IsNullOrWhiteSpace(paramName))
                return false;

            try
            {
                Element el = doc.GetElement(new ElementId((long)gs.RevitElementId));
                Parameter param = el?.LookupParameter(paramName);
                // A parameter that is absent or not stored as a double is treated as matching.
                if (param == null || param.StorageType != StorageType.Double)
                    return false;

                double inModel = param.AsDouble();
                // Negative expected demand is clamped to 0. E.g. an expected value of -2 with
                // 0.004 in the model gives a difference of 0.004, inside the 0.01 tolerance, so
                // there is no mismatch.
                double expected = System.Math.Max(0, gs.ExpectedStockDemand);
                return System.Math.Abs(inModel - expected) > 0.01;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Same check as IsGutterDemandMismatch, for FlashingSegment instances, reading the
        /// flashing stock demand parameter. E.g. 1.50 in the model against an expected 1.52 differs
        /// by 0.02 and counts as a mismatch.
        /// </summary>
        private static bool IsFlashingDemandMismatch(Document doc, IGutterComponent c)
        {
            if (doc == null || !(c is FlashingSegment fs) || fs.RevitElementId <= 0)
                return false;
            if (!GarvetiaConfig.WriteSchedulingData)
                return false;

            string paramName = GarvetiaConfig.SchedulingFlashingStockDemandParam;
            if (string.IsNullOrWhiteSpace(paramName))
                return false;

            try
            {
                Element el = doc.GetElement(new ElementId((long)fs.RevitElementId));
                Parameter param = el?.LookupParameter(paramName);
                if (param == null || param.StorageType != StorageType.Double)
                    return false;

                double inModel = param.AsDouble();
                double expected = System.Math.Max(0, fs.ExpectedStockDemand);
                return System.Math.Abs(inModel - expected) > 0.01;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Compares the "Angle_Product" parameter with the run's filter top angle, but only when
        /// the resolved flashing type id ends in ".CUS". Any other type, an absent or non-double
        /// parameter, or an exception gives false.
        /// </summary>
        private static bool IsFlashingAngleMismatch(Document doc, GutterRun run, IGutterComponent c)
        {
            if (c == null || c.ComponentType != GutterComponentType.FlashingSegment)
                return false;

            if (doc == null || run == null || c.RevitElementId <= 0) return false;

            try
            {
                Element el = doc.GetElement(new ElementId((long)c.RevitElementId));
                FamilyInstance fi = el as FamilyInstance;
                if (fi == null) return false;

                string expectedTypeId = FamilyInstanceGenerator.ResolveFlashingTypeId(run);
                if (expectedTypeId.EndsWith(".CUS", StringComparison.OrdinalIgnoreCase))
                {
                    // A null top angle defaults to 22 degrees, which converts to about 0.3840
                    // radians. The stored value must lie within 0.0017453292519943296 radians of
                    // it.
                    double expectedAngle = (run.FlashingFilterTopAngleDeg ?? 22d) * System.Math.PI / 180.0;
                    Parameter anglePartsParam = el.LookupParameter("Angle_Product");
                    if (anglePartsParam != null && anglePartsParam.HasValue && anglePartsParam.StorageType == StorageType.Double)
                    {
                        double actualAngle = anglePartsParam.AsDouble();
                        if (System.Math.Abs(actualAngle - expectedAngle) > 0.0017453292519943296)
                            return true;
                    }
                }
                
                return false;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>True when a flashing instance's family type is not the one
        /// <see cref="FamilyInstanceGenerator.ResolveFlashingTypeId"/> resolves for the run.
        /// Never applies when the expected type can't be resolved (missing library) — that's
        /// handled separately.</summary>
        private static bool IsFlashingTypeMismatch(Document doc, GutterRun run, IGutterComponent c)
        {
            if (c == null || c.ComponentType != GutterComponentType.FlashingSegment)
                return false;

            if (doc == null || run == null || c.RevitElementId <= 0) return false;

            try
            {
                Element el = doc.GetElement(new ElementId((long)c.RevitElementId));
                FamilyInstance fi = el as FamilyInstance;
                if (fi == null || fi.Symbol == null) return false;

                string expectedTypeId = FamilyInstanceGenerator.ResolveFlashingTypeId(run);
                FamilySymbol expectedSymbol = FamilySymbolLibrary.ResolveFlashing(doc, expectedTypeId);
                if (expectedSymbol == null || !expectedSymbol.IsValidObject) return false;

                // Compared by symbol ElementId, not by name.
                return fi.Symbol?.Id != expectedSymbol.Id;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>True when a downpipe instance's family symbol name prefix no longer
        /// matches the run's DownpipeCrossSection setting — same idea as
        /// <see cref="IsGutterCrossSectionMismatch"/>, for downpipes.</summary>
        private static bool IsDownpipeCrossSectionMismatch(Document doc, GutterRun run, Downpipe dp)
        {
            if (doc == null || run == null || dp == null || dp.RevitFamilyInstanceId <= 0) return false;

            try
            {
                Element el = doc.GetElement(new ElementId((long)dp.RevitFamilyInstanceId));
                FamilyInstance fi = el as FamilyInstance;
                if (fi == null || fi.Symbol == null) return false;

                // Same prefix rule as the gutter check: "N70_x" compares as "N70", and a blank
                // DownpipeCrossSection defaults to "N70".
                string typeName = fi.Symbol.Name ?? string.Empty;
                int underscore = typeName.IndexOf('_');
                if (underscore > 0)
                    typeName = typeName.Substring(0, underscore);

                string expectedCrossSection = string.IsNullOrWhiteSpace(run.DownpipeCrossSection)
                    ? "N70"
                    : run.DownpipeCrossSection;

                return !string.Equals(typeName, expectedCrossSection, StringComparison.OrdinalIgnoreCase);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>True when the family the run's current settings call for is not loaded
        /// in this project. Checked directly against resolution, so it reflects the current
        /// document on every pass. Unlike <see cref="IsDownpipeCrossSectionMismatch"/> — which
        /// only looks at instances that already exist — this also catches a setting that has
        /// moved onto something that hasn't been loaded yet.</summary>
        private static bool IsMissingLibraryForComponent(Document doc, GutterRun run, IGutterComponent c)
        {
            // Needs no Revit element id and has no try/catch, so an exception from a resolver
            // reaches RefreshRunBadges.
            if (doc == null || run == null || c == null) return false;

            string expectedCrossSection = string.IsNullOrWhiteSpace(run.GutterCrossSection)
                ? "T100"
                : run.GutterCrossSection;
            string expectedDownpipe = string.IsNullOrWhiteSpace(run.DownpipeCrossSection)
                ? "N70"
                : run.DownpipeCrossSection;

            FamilySymbol expectedSymbol = null;
            // A component type with no case here leaves expectedSymbol null and is reported as
            // missing.
            switch (c.ComponentType)
            {
                case GutterComponentType.Segment:
                    expectedSymbol = FamilySymbolLibrary.ResolveGutterStraight(doc, expectedCrossSection);
                    break;
                case GutterComponentType.FlashingSegment:
                    string expectedFlashingTypeId = FamilyInstanceGenerator.ResolveFlashingTypeId(run);
                    expectedSymbol = FamilySymbolLibrary.ResolveFlashing(doc, expectedFlashingTypeId);
                    break;
                case GutterComponentType.DrainConnector:
                    expectedSymbol = FamilySymbolLibrary.ResolveGutterDrainOutlet(doc, expectedCrossSection, expectedDownpipe);
                    break;
                case GutterComponentType.GutterEndConnector:
                    expectedSymbol = FamilySymbolLibrary.ResolveGutterEndcap(doc, expectedCrossSection);
                    break;
                case GutterComponentType.HighPointConnector:
                    expectedSymbol = FamilySymbolLibrary.ResolveGutterHighPoint(doc, expectedCrossSection);
                    break;
                case GutterComponentType.GutterAngleConnector:
                case GutterComponentType.GutterNegativeAngleConnector:
                    bool isPos = c.ComponentType == GutterComponentType.GutterAngleConnector;
                    // The angle comes from whichever angle-connector class the component is, else
                    // 90. A fixed angle is rounded before lookup, e.g. 89.6 resolves the 90 corner
                    // family.
                    double deg = (c as GutterAngleConnector)?.AngleDegrees
                        ?? (c as GutterNegativeAngleConnector)?.AngleDegrees
                        ?? 90d;

                    expectedSymbol = FamilyInstanceGenerator.IsCustomAngle(deg)
                        ? FamilySymbolLibrary.ResolveGutterCornerCustom(doc, expectedCrossSection, deg, isPos)
                        : FamilySymbolLibrary.ResolveGutterCornerFixed(doc, expectedCrossSection, (int)System.Math.Round(deg), isPos);
                    break;
            }

            return expectedSymbol == null;
        }

        /// <summary>
        /// Prefers the symbol's "Type ID" string, compared ordinally with the spec. If that
        /// parameter is absent, not a string, or blank on either side, it falls back to the type
        /// name compared case-insensitively. With neither available it reports no mismatch.
        /// </summary>
        private static bool IsDrainConnectorTypeMismatch(Document doc, GutterRun run, IGutterComponent c)
        {
            if (doc == null || run == null || c == null || c.RevitElementId <= 0)
                return false;

            try
            {
                Element el = doc.GetElement(new ElementId((long)c.RevitElementId));
                FamilyInstance fi = el as FamilyInstance;
                if (fi == null || fi.Symbol == null) return false;

                string expectedCrossSection = string.IsNullOrWhiteSpace(run.GutterCrossSection) ? "T100" : run.GutterCrossSection;
                string expectedDownpipe = string.IsNullOrWhiteSpace(run.DownpipeCrossSection) ? "N70" : run.DownpipeCrossSection;

                FamilyTypeSpec spec = FamilyLibrary.GutterDrainOutlet(expectedCrossSection, expectedDownpipe);
                // No spec for this cross-section pair is treated as matching.
                if (spec == null) return false;

                var typeIdParam = fi.Symbol.LookupParameter("Type ID");
                if (typeIdParam != null && typeIdParam.HasValue && typeIdParam.StorageType == StorageType.String)
                {
                    string currentTypeId = typeIdParam.AsString();
                    if (!string.IsNullOrWhiteSpace(currentTypeId) && !string.IsNullOrWhiteSpace(spec.TypeId))
                    {
                        return !string.Equals(currentTypeId, spec.TypeId, StringComparison.Ordinal);
                    }
                }

                if (!string.IsNullOrWhiteSpace(spec.FallbackTypeName))
                {
                    return !string.Equals(fi.Symbol.Name ?? "", spec.FallbackTypeName, StringComparison.OrdinalIgnoreCase);
                }

                return false;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Depends only on the run's downpipe cross-section (blank means "N70"), not on any placed
        /// instance.
        /// </summary>
        private static bool IsMissingLibraryForDownpipe(Document doc, GutterRun run)
        {
            if (doc == null || run == null) return false;
            string expectedCrossSection = string.IsNullOrWhiteSpace(run.DownpipeCrossSection) ? "N70" : run.DownpipeCrossSection;
            return FamilySymbolLibrary.ResolveDownpipe(doc, expectedCrossSection) == null;
        }

        /// <summary>True when a component instance's material doesn't match what
        /// <paramref name="expectedMaterialId"/> resolves to. Mirrors
        /// <see cref="IsDownpipeMaterialMismatch"/>'s check, including the selector
        /// fallback.</summary>
        private static bool IsComponentMaterialMismatch(Document doc, IGutterComponent c, ElementId expectedMaterialId, string expectedMark)
        {
            // An InvalidElementId expected material, which RefreshRunBadges passes for a default
            // selector or an unresolved mark, turns the check off.
            if (doc == null || c == null || c.RevitElementId <= 0
                || expectedMaterialId == ElementId.InvalidElementId)
                return false;

            try
            {
                Element el = doc.GetElement(new ElementId((long)c.RevitElementId));
                if (!(el is FamilyInstance fi))
                    return false;

                // Elements that are not a FamilyInstance are skipped. The comparison itself is
                // delegated to RunMaterialLibrary, with both the id and the mark passed along.
                return RunMaterialLibrary.IsInstanceMaterialMismatch(fi, expectedMaterialId, expectedMark);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>True when a flashing instance's "Material selector" parameter isn't
        /// sitting at its default of 0.</summary>
        private static bool IsFlashingCustomColourSelectorMismatch(Document doc, IGutterComponent c)
        {
            // Used for a flashing whose filter colour has no mark. An absent or non-integer
            // parameter means no mismatch, while e.g. a stored value of 2 reports one.
            if (doc == null || c == null || c.RevitElementId <= 0) return false;

            try
            {
                Element el = doc.GetElement(new ElementId((long)c.RevitElementId));
                if (!(el is FamilyInstance fi)) return false;

                Parameter selectorParam = fi.LookupParameter("Material selector");
                if (selectorParam == null || selectorParam.StorageType != StorageType.Integer)
                    return false;

                return selectorParam.AsInteger() != 0;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>True when a downpipe instance's material doesn't match what
        /// <paramref name="expectedMaterialId"/> resolves to, keeping downpipe material
        /// in step with the run's Material selection.</summary>
        private static bool IsDownpipeMaterialMismatch(Document doc, Downpipe dp, ElementId expectedMaterialId, string expectedMark)
        {
            // Same contract as IsComponentMaterialMismatch, keyed by the downpipe's
            // RevitFamilyInstanceId.
            if (doc == null || dp == null || dp.RevitFamilyInstanceId <= 0
                || expectedMaterialId == ElementId.InvalidElementId)
                return false;

            try
            {
                Element el = doc.GetElement(new ElementId((long)dp.RevitFamilyInstanceId));
                if (!(el is FamilyInstance fi))
                    return false;

                return RunMaterialLibrary.IsInstanceMaterialMismatch(fi, expectedMaterialId, expectedMark);
            }
            catch
            {
                return false;
            }
        }
    }
}
