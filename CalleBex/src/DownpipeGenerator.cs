/*
 * Turns stored downpipe records into placed Revit family instances and keeps those records in step
 * with a gutter run's drain points. SyncDownpipesForRun first updates or creates a downpipe for
 * the drains on the run's edges, taking the top point from a matching drain connector and the wall
 * direction from ComputeEdgeNormal. GenerateForRun calls it before passing the run's downpipes to
 * GenerateForDownpipes. That method resolves one family symbol, then runs PlaceInstance for
 * downpipes without a live instance, each in its own transaction or sub-transaction, and records
 * the new element id on the downpipe and in the component-link map. Instance parameters are filled
 * from config strings, and the listed length parameters are read as millimetres.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.Revit.DB;
using DrateNex;
using Newtonsoft.Json;

namespace CalleBex
{
    /// <summary>
    /// Resolves the Garvetia downpipe family symbol, computes placement + wall
    /// orientation from the drain point, and persists the resulting
    /// FamilyInstance id back to GutterDataStore.
    ///
    /// Placement:
    ///   - insert point: at the drain in-plan, shifted outward from the wall
    ///     by the outlet gutter profile's default Y offset.
    ///   - host offset = drain height above the closest level + the profile's
    ///     default elevation offset.
    ///   - parameter "H" = VerticalLengthFeet.
    ///   - parameter "X" = HorizontalReachFeet.
    /// </summary>
    public static class DownpipeGenerator
    {
        /// <summary>
        /// Double-valued parameters whose config text is read as millimetres and converted to
        /// internal feet, instead of going through SetValueString; matching is ordinal, so the
        /// names must match case exactly.
        /// </summary>
        private static readonly HashSet<string> DownpipeLengthParamNames =
            new HashSet<string>(StringComparer.Ordinal)
            {
                ParamGooseneckLength,
                ParamHeight,
                ParamTopSegmentHeight,
                ParamGooseneckCustomHeight,
                ParamConnector1Height,
                ParamConnector2Height
            };

        /// <summary>
        /// Lower bound applied only to the "Height" parameter in SetParamFromConfig; for example, a
        /// config value of "1200" is raised to the feet equivalent of 1500 mm.
        /// </summary>
        public const double MinDownpipeHeightMm = 1500.0;
        /// <summary>
        /// Used only to build the missing-family message in ResolveSymbol, as "family : section".
        /// </summary>
        public const string DownpipeFamilyName = "GARVETIA_Downpipe_Swivel";
        /// <summary>
        /// Cross-section that GenerateForRun falls back to when the run has none set.
        /// </summary>
        public const string DownpipeTypeName = "N70";

        public const string ParamConnector1Selector = "Connector_1_Selector";
        public const string ParamConnector2Selector = "Connector_2_Selector";
        public const string ParamConnectorBottomSelector = "Connector_Bottom_Selector";
        public const string ParamConnectorTopSelector = "Connector_Top_Selector";
        public const string ParamAngle = "Angle";
        public const string ParamElbowAngleSelector = "Angle selector_Elbow";
        public const string ParamTopSegmentHeight = "Height_Top segment";
        public const string ParamGooseneckCustomHeight = "Gooseneck_Custom_Height";
        public const string ParamGooseneckLength = "Gooseneck_Length";
        public const string ParamHeight = "Height";
        public const string ParamConnector2Height = "Connector_2_Height";
        public const string ParamConnector2Angle = "Connector_2_Angle";
        public const string ParamConnector1Height = "Connector_1_Height";
        public const string ParamConnector1Angle = "Connector_1_Angle";
        public const string ParamBranch1AngleSelector = "Angle selector_Branch_1";
        public const string ParamBranch1CustomAngle = "Angle_Custom_Branch1";
        public const string ParamBranch2AngleSelector = "Angle selector_Branch_2";
        public const string ParamBranch2CustomAngle = "Angle_Custom_Branch2";
        public const string ParamBottomAngle = "Connector_Bottom_Angle";
        public const string ParamAdapterProfileSelector = "Profile selector_Adapter";

        /// <summary>
        /// Per-call tally: Created, Skipped (a live instance already exists) and Failed (no symbol,
        /// or the write action threw), with messages and the component ids that received new
        /// instances.
        /// </summary>
        public class GenerationResult
        {
            public int Created { get; set; }
            public int Skipped { get; set; }
            public int Failed { get; set; }
            public List<string> MissingFamilies { get; set; } = new List<string>();
            public List<string> Errors { get; set; } = new List<string>();
            public List<string> CreatedComponentIds { get; set; } = new List<string>();
        }

        /// <summary>
        /// Uses a throwaway result, so a missing-family note is dropped and the caller only sees a
        /// null symbol.
        /// </summary>
        public static FamilySymbol GetSymbolForDownpipe(Document doc, string crossSection)
        {
            if (doc == null) return null;
            var result = new GenerationResult();
            return ResolveSymbol(doc, result, crossSection);
        }



        public static GenerationResult GenerateForRun(Document doc, GutterRun run, GenerationProgress progress = null)
        {
            var result = new GenerationResult();
            if (doc == null || run == null) return result;
            // Syncs first so that drains added to the run since the last call already have
            // downpipe records when the store is filtered below.
            SyncDownpipesForRun(run);
            var downs = GutterDataStore.GetDownpipes()
                .Where(d => d != null && d.ParentRunId == run.Id)
                .ToList();
            // A blank run section falls back to the default type name.
            var section = string.IsNullOrWhiteSpace(run.DownpipeCrossSection)
                ? DownpipeTypeName
                : run.DownpipeCrossSection;
            return GenerateForDownpipes(doc, downs, result, section, progress);
        }

        /// <summary>
        /// Two passes over the store: the first refreshes downpipes whose drain lies on this run's
        /// edges, and the second creates a downpipe for any such drain that has none. The store is
        /// saved only when one of the passes changed something.
        /// </summary>
        internal static void SyncDownpipesForRun(GutterRun run)
        {
            if (run == null) return;

            var allDownpipes = GutterDataStore.GetDownpipes();
            // Drains without a parent edge are dropped here, because both passes match drains to
            // the run through their edge.
            var allDrain = GutterDataStore.GetDrainPoints()
                .Where(dp => !string.IsNullOrEmpty(dp.ParentEdgeId))
                .ToList();
            // Built from downpipes of every run, so a drain that already has a downpipe anywhere
            // never gets a second one.
            var existingDrainIds = new HashSet<string>(
                allDownpipes.Where(d => d != null && !string.IsNullOrEmpty(d.ParentDrainPointId))
                            .Select(d => d.ParentDrainPointId));

            // When several connectors name the same source drain, the last one in run.Connectors
            // wins.
            var connBySourceDrain = new Dictionary<string, DrainConnector>();
            if (run.Connectors != null)
            {
                foreach (var comp in run.Connectors)
                {
                    if (comp is DrainConnector dc && !string.IsNullOrEmpty(dc.SourceDrainPointId))
                        connBySourceDrain[dc.SourceDrainPointId] = dc;
                }
            }

            // Edge ids must be unique within the run, because ToDictionary throws on a duplicate
            // key; the same holds for drain ids in dpById.
            var edges = GutterDataStore.GetEdges().Where(e => e.ParentRunId == run.Id).ToList();
            var runEdgeIds = new HashSet<string>(edges.Select(e => e.Id));
            var edgeById = edges.ToDictionary(e => e.Id);

            var dpById = allDrain
                .Where(dp => runEdgeIds.Contains(dp.ParentEdgeId))
                .ToDictionary(dp => dp.Id);

            bool needSave = false;
            foreach (var d in allDownpipes)
            {
                if (d == null || string.IsNullOrEmpty(d.ParentDrainPointId)) continue;
                // Downpipes whose drain is not on this run are left alone, so other runs' records
                // pass through unchanged.
                if (!dpById.TryGetValue(d.ParentDrainPointId, out var dp)) continue;

                // A downpipe whose drain moved onto this run's edges is re-parented to this run.
                if (!string.Equals(d.ParentRunId, run.Id, StringComparison.Ordinal))
                {
                    d.ParentRunId = run.Id;
                    needSave = true;
                }

                double vOffset = 0.0;
                double tx = dp.X, ty = dp.Y, tz = dp.Z;
                // A connector fed by this drain overrides the drain's own position and adds its
                // elevation offset.
                if (connBySourceDrain.TryGetValue(d.ParentDrainPointId, out var conn))
                {
                    if (!string.Equals(d.DrainConnectorComponentId, conn.ComponentId, StringComparison.Ordinal))
                    {
                        d.DrainConnectorComponentId = conn.ComponentId;
                        needSave = true;
                    }
                    vOffset = conn.ElevationOffsetFeet;
                    tx = conn.X; ty = conn.Y; tz = conn.Z;
                }
                // Example: a connector at Z 10.0 with offset -0.25 gives a top Z of 9.75; without
                // a connector the offset stays 0, so the drain Z is used unchanged.
                double effTopZ = tz + vOffset;

                // Exact comparison, so only a real change marks the store dirty and causes a save.
                if (d.TopX != tx || d.TopY != ty || d.TopZ != effTopZ)
                {
                    d.TopX = tx; d.TopY = ty; d.TopZ = effTopZ;
                    needSave = true;
                }

                // If no normal can be computed, the previous wall direction is kept.
                if (ComputeEdgeNormal(edgeById, dp, out var nx, out var ny))
                {
                    if (d.WallDirX != nx || d.WallDirY != ny)
                    {
                        d.WallDirX = nx;
                        d.WallDirY = ny;
                        needSave = true;
                    }
                }
            }

            bool created = false;
            // Second pass: create records for drains on this run's edges that had no downpipe when
            // the store was read.
            foreach (var dp in allDrain)
            {
                if (!runEdgeIds.Contains(dp.ParentEdgeId)) continue;
                if (existingDrainIds.Contains(dp.Id)) continue;

                connBySourceDrain.TryGetValue(dp.Id, out var conn);
                var link = Downpipe.Create(run, dp, conn);
                // New downpipes start with the configured default reach and length; the update
                // pass above never touches these two values.
                link.HorizontalReachFeet = GarvetiaConfig.DefaultDownpipeReachFeet;
                link.VerticalLengthFeet = GarvetiaConfig.DefaultDownpipeLengthFeet;

                // Same top rule as the update pass: connector position plus its elevation offset.
                if (conn != null)
                {
                    link.TopX = conn.X;
                    link.TopY = conn.Y;
                    link.TopZ = conn.Z + conn.ElevationOffsetFeet;
                }

                // When no normal can be computed, the new record keeps whatever wall direction
                // Downpipe.Create set.
                if (ComputeEdgeNormal(edgeById, dp, out var nx, out var ny))
                {
                    link.WallDirX = nx;
                    link.WallDirY = ny;
                }

                allDownpipes.Add(link);
                created = true;
            }

            if (created || needSave)
                GutterDataStore.SetDownpipes(allDownpipes);
        }

        /// <summary>
        /// Returns the unit in-plan normal of the drain's parent edge, taken along the run's
        /// chained direction. The edge direction (dx, dy) from in point to out point is turned a
        /// quarter turn clockwise to (dy, -dx). Example: in (0,0) and out (3,4) give a direction of
        /// (0.6, 0.8) and a normal of (0.8, -0.6). Returns false with a zero normal when the inputs
        /// are missing, the edge is not found, or the edge has no length in plan.
        /// </summary>
        public static bool ComputeEdgeNormal(
            Dictionary<string, GutterEdge> edgeById,
            DrainPoint dp,
            out double nx, out double ny)
        {
            nx = 0.0; ny = 0.0;
            if (edgeById == null || dp == null || string.IsNullOrEmpty(dp.ParentEdgeId)) return false;
            if (!edgeById.TryGetValue(dp.ParentEdgeId, out var parentEdge) || parentEdge == null) return false;

            // All edges of the parent edge's run are ordered and chained together so that the in
            // and out points follow the run's flow and do not depend on each edge's stored start
            // and end.
            var runEdges = edgeById.Values
                .Where(e => e != null && string.Equals(e.ParentRunId, parentEdge.ParentRunId, StringComparison.Ordinal))
                .OrderBy(e => e.OrderInRun)
                .ToList();
            if (runEdges.Count == 0) runEdges = new List<GutterEdge> { parentEdge };

            var oriented = GutterRunMetrics.OrientChain(runEdges);

            foreach (var o in oriented)
            {
                if (o.Edge == null || !string.Equals(o.Edge.Id, parentEdge.Id, StringComparison.Ordinal)) continue;

                GutterRunMetrics.GetInPoint(o, out double ix, out double iy, out _);
                GutterRunMetrics.GetOutPoint(o, out double ox, out double oy, out double oz);

                double dx = ox - ix, dy = oy - iy;
                double len = Math.Sqrt(dx * dx + dy * dy);
                // A vertical or zero-length edge has no plan direction, so no normal is reported.
                if (len < 1e-9) return false;

                dx /= len; dy /= len;
                nx = dy;
                ny = -dx;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Each downpipe is counted as skipped, failed or created. A null symbol makes every
        /// downpipe without a live link fail, and a cancellation request stops the loop. The links
        /// gathered so far are still saved afterwards.
        /// </summary>
        public static GenerationResult GenerateForDownpipes(
            Document doc, IList<Downpipe> downpipes, GenerationResult res = null,
            string crossSection = "N70", GenerationProgress progress = null)
        {
            res = res ?? new GenerationResult();
            if (doc == null || downpipes == null || downpipes.Count == 0) return res;

            // When the caller already holds an open transaction, each placement runs in a
            // sub-transaction of it. Otherwise every downpipe gets its own transaction. Either way
            // one failure undoes only that downpipe.
            bool hasOuterTransaction = doc.IsModifiable;
            var sym = ResolveSymbol(doc, res, crossSection);

            var links = GutterDataStore.GetComponentLinks();
            // Duplicate run ids are tolerated: the last stored run with a given id wins.
            var runById = GutterDataStore.GetRuns()
                .Where(r => r != null && !string.IsNullOrEmpty(r.Id))
                .GroupBy(r => r.Id)
                .ToDictionary(g => g.Key, g => g.Last());

            bool ExecuteWriteAction(string transactionName, Action action, out Exception error)
            {
                error = null;
                if (hasOuterTransaction)
                {
                    // A sub-transaction in the caller's transaction, so a failure after placement
                    // rolls back only this downpipe and leaves no unrecorded instance behind.
                    using (var subTx = new SubTransaction(doc))
                    {
                        try
                        {
                            subTx.Start();
                            action();
                            subTx.Commit();
                            return true;
                        }
                        catch (Exception ex)
                        {
                            try
                            {
                                // Rollback happens only while the sub-transaction is still open,
                                // and rollback errors are swallowed so that the original exception
                                // is the one reported.
                                if (subTx.GetStatus() == TransactionStatus.Started)
                                    subTx.RollBack();
                            }
                            catch { }
                            error = ex;
                            ErrorLog.ReportError("EDIT-004", "DownpipeGenerator.ExecuteWriteAction(inline)", ex);
                            return false;
                        }
                    }
                }

                // Standalone path: each downpipe commits or rolls back on its own.
                using (var tx = new Transaction(doc, transactionName))
                {
                    try
                    {
                        tx.Start();
                        action();
                        TxTrace.CommitTraced(tx);
                        return true;
                    }
                    catch (Exception ex)
                    {
                        try
                        {
                            if (tx.GetStatus() == TransactionStatus.Started)
                                tx.RollBack();
                        }
                        catch { }
                        error = ex;
                        ErrorLog.ReportError("EDIT-004", "DownpipeGenerator.ExecuteWriteAction(tx)", ex);
                        return false;
                    }
                }
            }

            // Placing an instance needs an active symbol; regenerating after activation lets the
            // activated type take effect before NewFamilyInstance. A null or invalid symbol passes
            // through as true.
            bool EnsureSymbolActive(FamilySymbol symbol)
            {
                if (symbol == null || !symbol.IsValidObject || symbol.IsActive) return true;
                try
                {
                    symbol.Activate();
                    doc.Regenerate();
                    return true;
                }
                catch
                {
                    return false;
                }
            }

            progress?.BeginPhase("Generation_Phase_Downpipes", downpipes.Count);
            foreach (var dp in downpipes)
            {
                if (progress != null)
                {
                    // Cancellation is checked before advancing, so the progress count stops at the
                    // last downpipe actually started.
                    if (progress.IsCancellationRequested) break;
                    progress.Advance();
                }
                if (dp == null) continue;
                // An existing valid element means this downpipe is already placed, so it is
                // counted as skipped and not duplicated.
                if (HasLiveLink(doc, dp)) { res.Skipped++; continue; }
                if (sym == null) { res.Failed++; continue; }

                System.Exception inner;
                if (!ExecuteWriteAction("Garvetia - Generate Downpipe", () =>
                {
                    // Throwing inside the action sends any activation or placement failure through
                    // the rollback path.
                    if (!EnsureSymbolActive(sym))
                        throw new InvalidOperationException("Failed to activate family symbol.");

                    var inst = PlaceInstance(doc, dp, sym);
                    if (inst == null) throw new InvalidOperationException("Family instance placement returned null.");

                    // Material is applied only when the parent run is found in the store snapshot
                    // and has ApplyMaterial set.
                    if (!string.IsNullOrEmpty(dp.ParentRunId)
                        && runById.TryGetValue(dp.ParentRunId, out var parentRun)
                        && parentRun.ApplyMaterial)
                    {
                        RunMaterialLibrary.ApplyMaterialToInstance(doc, inst, parentRun.MaterialMark);
                    }

                    // The long element id value is narrowed to int to match the stored link
                    // fields.
                    int id = (int)inst.Id.Value;
                    dp.RevitFamilyInstanceId = id;
                    // The link map is keyed by ComponentId, so a new placement replaces any
                    // earlier id for the same component.
                    links[dp.ComponentId] = id;
                    res.Created++;
                    res.CreatedComponentIds.Add(dp.ComponentId);
                }, out inner))
                {
                    res.Failed++;
                    if (inner != null) res.Errors.Add("Downpipe " + dp.Id + ": " + inner.Message);
                }
            }

            // Saved once after the loop, including after a cancellation, so every placement that
            // succeeded stays linked.
            GutterDataStore.SetComponentLinks(links);
            // Re-saves the store's current downpipe list after placement.
            GutterDataStore.SetDownpipes(GutterDataStore.GetDownpipes());
            return res;
        }

        private static Autodesk.Revit.DB.FamilySymbol ResolveSymbol(Autodesk.Revit.DB.Document doc, GenerationResult res, string crossSection = "N70")
        {
            // A blank section falls back to "N70".
            if (string.IsNullOrWhiteSpace(crossSection)) crossSection = "N70";

            var sym = FamilySymbolLibrary.ResolveDownpipe(doc, crossSection);
            // A missing symbol is recorded once per resolve call, not once per downpipe.
            if (sym == null)
                res.MissingFamilies.Add($"{DownpipeFamilyName} : {crossSection}");
            return sym;
        }

        /// <summary>
        /// Both offsets come from the outlet gutter profile: the elevation offset is added to the
        /// host offset and the Y offset shifts the insert point away from the wall.
        /// </summary>
        private static (double elevationOffsetFeet, double yOffsetFeet) GetPlacementOffsets(string outletGutterProfile)
        {
            return (Downpipe.GetDefaultElevationOffsetFeet(outletGutterProfile), Downpipe.GetDefaultYOffsetFeet(outletGutterProfile));
        }

        /// <summary>
        /// Parameters that are absent or read-only on the family are skipped silently. Selector
        /// values go in as integers; the rest go through SetParamFromConfig, where conversion
        /// depends on the parameter's storage type.
        /// </summary>
        public static void SetDownpipeDefaultParams(Autodesk.Revit.DB.FamilyInstance inst)
        {
            if (inst == null) return;

            SetIntParam(inst, ParamConnector1Selector, GarvetiaConfig.DefaultDownpipeConnector1Selector);
            SetIntParam(inst, ParamConnector2Selector, GarvetiaConfig.DefaultDownpipeConnector2Selector);
            SetIntParam(inst, ParamConnectorBottomSelector, GarvetiaConfig.DefaultDownpipeBottomConnectorSelector);
            SetIntParam(inst, ParamConnectorTopSelector, GarvetiaConfig.DefaultDownpipeTopConnectorSelector);
            SetIntParam(inst, ParamElbowAngleSelector, GarvetiaConfig.DefaultDownpipeElbowAngleSelector);
            SetIntParam(inst, ParamBranch1AngleSelector, GarvetiaConfig.DefaultDownpipeBranch1AngleSelector);
            SetIntParam(inst, ParamBranch2AngleSelector, GarvetiaConfig.DefaultDownpipeBranch2AngleSelector);
            SetIntParam(inst, ParamAdapterProfileSelector, GarvetiaConfig.DefaultDownpipeAdapterProfileSelector);

            SetParamFromConfig(inst, ParamGooseneckLength, GarvetiaConfig.DefaultDownpipeGooseneckLengthValue);
            SetParamFromConfig(inst, ParamHeight, GarvetiaConfig.DefaultDownpipeHeightValue);
            SetParamFromConfig(inst, ParamAngle, GarvetiaConfig.DefaultDownpipeAngleValue);
            SetParamFromConfig(inst, ParamTopSegmentHeight, GarvetiaConfig.DefaultDownpipeTopSegmentHeightValue);
            SetParamFromConfig(inst, ParamGooseneckCustomHeight, GarvetiaConfig.DefaultDownpipeGooseneckCustomHeightValue);
            SetParamFromConfig(inst, ParamConnector2Height, GarvetiaConfig.DefaultDownpipeConnector2HeightValue);
            SetParamFromConfig(inst, ParamConnector2Angle, GarvetiaConfig.DefaultDownpipeConnector2AngleValue);
            SetParamFromConfig(inst, ParamConnector1Height, GarvetiaConfig.DefaultDownpipeConnector1HeightValue);
            SetParamFromConfig(inst, ParamConnector1Angle, GarvetiaConfig.DefaultDownpipeConnector1AngleValue);
            SetParamFromConfig(inst, ParamBranch1CustomAngle, GarvetiaConfig.DefaultDownpipeBranch1CustomAngleValue);
            SetParamFromConfig(inst, ParamBranch2CustomAngle, GarvetiaConfig.DefaultDownpipeBranch2CustomAngleValue);
            SetParamFromConfig(inst, ParamBottomAngle, GarvetiaConfig.DefaultDownpipeBottomConnectorAngleValue);
        }

        private static void SetIntParam(Autodesk.Revit.DB.FamilyInstance inst, string name, int value)
        {
            var p = inst.LookupParameter(name);
            if (p != null && !p.IsReadOnly)
            {
                // Set failures are swallowed, so one rejected value does not abort the placement
                // transaction.
                try { p.Set(value); } catch { }
            }
        }

        private static void SetDoubleParam(Autodesk.Revit.DB.FamilyInstance inst, string name, double value)
        {
            var p = inst.LookupParameter(name);
            if (p != null && !p.IsReadOnly)
            {
                try { p.Set(value); } catch { }
            }
        }

        /// <summary>Text / YesNo / Integer / number parameters; length family params may be mm text.</summary>
        private static void SetParamFromConfig(Autodesk.Revit.DB.FamilyInstance inst, string name, string value)
        {
            var p = inst.LookupParameter(name);
            if (p == null || p.IsReadOnly) return;

            string text = value ?? string.Empty;
            // ElementId and other storage types fall through with no change.
            switch (p.StorageType)
            {
                case Autodesk.Revit.DB.StorageType.String:
                    try { p.Set(text); } catch { }
                    break;
                case Autodesk.Revit.DB.StorageType.Integer:
                    if (int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out int iv))
                    {
                        try { p.Set(iv); } catch { }
                    }
                    break;
                case Autodesk.Revit.DB.StorageType.Double:
                    // Listed length parameters take millimetre text directly and bypass the
                    // document's display units.
                    if (IsDownpipeLengthParam(name))
                    {
                        if (TryParseMillimetersToInternalLength(text, out double internalFeet))
                        {
                            // Only "Height" gets the minimum, applied after conversion so that
                            // both values are in feet.
                            if (string.Equals(name, ParamHeight, StringComparison.Ordinal))
                                internalFeet = Math.Max(internalFeet,
                                    UnitUtils.ConvertToInternalUnits(MinDownpipeHeightMm, UnitTypeId.Millimeters));
                            try { p.Set(internalFeet); } catch { }
                        }
                    }
                    else if (!p.SetValueString(text))
                    {
                        if (TryParseDoubleFlexible(text, out double dv))
                        {
                            try { p.Set(dv); } catch { }
                        }
                    }
                    break;
            }
        }

        private static bool IsDownpipeLengthParam(string paramName)
        {
            return !string.IsNullOrEmpty(paramName) && DownpipeLengthParamNames.Contains(paramName);
        }

        private static bool TryParseMillimetersToInternalLength(string text, out double lengthFeet)
        {
            lengthFeet = 0.0;
            if (string.IsNullOrWhiteSpace(text)) return false;

            string trimmed = text.Trim();
            // A trailing "mm" is stripped in any letter case. Example: " 2500mm " becomes "2500",
            // which converts to about 8.2021 ft at 304.8 mm per foot.
            if (trimmed.EndsWith("mm", StringComparison.OrdinalIgnoreCase))
                trimmed = trimmed.Substring(0, trimmed.Length - 2).Trim();

            if (!TryParseDoubleFlexible(trimmed, out double mm)) return false;
            lengthFeet = UnitUtils.ConvertToInternalUnits(mm, UnitTypeId.Millimeters);
            return true;
        }

        /// <summary>
        /// The current culture is tried first, then the invariant culture. NumberStyles.Float
        /// allows no group separators, so under a comma-decimal culture "1.5" fails the first parse
        /// and still reads as 1.5 through the invariant culture.
        /// </summary>
        private static bool TryParseDoubleFlexible(string text, out double value)
        {
            if (double.TryParse(text, NumberStyles.Float, CultureInfo.CurrentCulture, out value))
                return true;
            return double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value);
        }

        /// <summary>
        /// Places the instance at the downpipe's top, then sets the rotation, host offset, H, X,
        /// defaults and run bracket parameters. The caller's transaction owns all of these changes.
        /// </summary>
        private static FamilyInstance PlaceInstance(Document doc, Downpipe dp, FamilySymbol sym)
        {
            Level lvl = GetClosestLevel(doc, dp.TopZ);
            // Profile used when the downpipe has no run, the run is not found, or its gutter
            // cross-section is blank.
            string gutterProfile = "T100";
            GutterRun parentRun = null;
            if (!string.IsNullOrWhiteSpace(dp?.ParentRunId))
            {
                parentRun = GutterDataStore.GetRuns()
                                .FirstOrDefault(r => r != null && r.Id == dp.ParentRunId);
                if (!string.IsNullOrWhiteSpace(parentRun?.GutterCrossSection))
                    gutterProfile = parentRun.GutterCrossSection;
            }
            var (elevationOffsetFeet, yOffsetFeet) = GetPlacementOffsets(gutterProfile);

            double ex = dp.WallDirX, ey = dp.WallDirY;
            double elenSq = ex * ex + ey * ey;
            // Rotation about the vertical axis derived from the wall direction. Example: a wall
            // direction of (0, -1) gives atan2(0, 1) = 0, and (1, 0) gives π/2. A near-zero
            // direction means no rotation.
            double angleToX = elenSq > 1e-9 ? Math.Atan2(ex, -ey) : 0.0;

            double nLen = elenSq > 1e-9 ? Math.Sqrt(elenSq) : 1.0;
            // The outward direction is the negated unit wall direction; for example, (0, -1) gives
            // (0, 1). With no wall direction it falls back to +Y, which matches the zero rotation
            // above.
            XYZ outDir = elenSq > 1e-9
                ? new XYZ(-ex / nLen, -ey / nLen, 0.0)
                : XYZ.BasisY;

            var topPt = new XYZ(
                dp.TopX + outDir.X * yOffsetFeet,
                dp.TopY + outDir.Y * yOffsetFeet,
                dp.TopZ);

            var inst = doc.Create.NewFamilyInstance(topPt, sym, lvl, Autodesk.Revit.DB.Structure.StructuralType.NonStructural);
            if (inst == null) return null;

            // Rotating about a vertical line through the insert point turns the instance in place
            // without moving it.
            var axis = Line.CreateUnbound(topPt, XYZ.BasisZ);
            ElementTransformUtils.RotateElement(doc, inst.Id, axis, angleToX);

            if (lvl != null)
            {
                // Example: top Z 12.0, level elevation 10.0 and profile elevation offset -0.5 give
                // a host offset of 1.5 ft. This step is skipped when the document has no levels.
                double hostOffsetFeet = dp.TopZ - lvl.Elevation + elevationOffsetFeet;
                var hostOffsetParam = inst.get_Parameter(BuiltInParameter.INSTANCE_FREE_HOST_OFFSET_PARAM);
                if (hostOffsetParam != null && !hostOffsetParam.IsReadOnly)
                {
                    try { hostOffsetParam.Set(hostOffsetFeet); } catch { }
                }
            }

            // Stored values that are zero or negative fall back to fixed defaults in feet.
            double heightFeet = dp.VerticalLengthFeet > 1e-9 ? dp.VerticalLengthFeet : 13.123359580052492;
            var pHeight = inst.LookupParameter("H");
            if (pHeight != null && !pHeight.IsReadOnly) { try { pHeight.Set(heightFeet); } catch { } }

            double reachFeet = dp.HorizontalReachFeet > 1e-9 ? dp.HorizontalReachFeet : 1.3123359580052494;
            var pReach = inst.LookupParameter("X");
            if (pReach != null && !pReach.IsReadOnly) { try { pReach.Set(reachFeet); } catch { } }

            // Defaults are applied after H and X and write a separate set of named parameters.
            SetDownpipeDefaultParams(inst);
            FamilyInstanceGenerator.ApplyRunBracketsParameter(inst, parentRun);
            FamilyInstanceGenerator.ApplyRunDownpipeBracketSpacerParameter(inst, parentRun);

            return inst;
        }

        /// <summary>
        /// Picks the level whose elevation is nearest to z; OrderBy is stable, so on a tie the
        /// level that comes first in the collector wins. Returns null when the document has no
        /// levels.
        /// </summary>
        private static Autodesk.Revit.DB.Level GetClosestLevel(Autodesk.Revit.DB.Document doc, double z)
        {
            var lvls = new FilteredElementCollector(doc).OfClass(typeof(Level)).Cast<Level>().ToList();
            if (lvls.Count == 0) return null;
            return lvls.OrderBy(l => Math.Abs(l.Elevation - z)).First();
        }

        private static bool HasLiveLink(Autodesk.Revit.DB.Document doc, Downpipe dp)
        {
            // An id of zero or below means the downpipe has never been placed.
            if (dp.RevitFamilyInstanceId <= 0) return false;
            var elem = doc.GetElement(new ElementId((long)dp.RevitFamilyInstanceId));
            // A stale id whose element was deleted counts as not linked, so the downpipe is placed
            // again.
            return elem != null && elem.IsValidObject;
        }
    }
}
