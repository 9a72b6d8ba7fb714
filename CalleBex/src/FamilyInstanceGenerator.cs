/*
 * Places Revit family instances for a gutter run's connectors, gutter segments and flashing
 * segments, then writes run settings onto their parameters. GenerateForRun looks up one family
 * type per non-corner kind, walks the components in run order and skips any already bound to a
 * live element. It places the rest through PlaceInstance, inside its own transaction or inside a
 * sub-transaction of the caller's. Each new element id is stamped on its component and stored in
 * the component-link table, which is read before the loop and written back after it. The static
 * helpers compute bracket layout, support-rod roof angle, flashing material and visibility flags,
 * and write a parameter only when its value differs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using DrateNex;

namespace CalleBex
{
    public static class FamilyInstanceGenerator
    {
        /// <summary>Tolerance for deciding whether a connector's angle is one of the fixed-angle family types.</summary>
        private const double AngleSnapTolerance = 0.01; // degrees

        /// <summary>
        /// Nominal spacing between brackets, in millimetres. It is also the upper bound for a
        /// requested end distance, so a request of 800 mm is treated as 600 mm.
        /// </summary>
        internal const double NominalBracketDistanceMm = 600.0;
        /// <summary>
        /// Smallest gap ComputeBracketLayout allows between equally spaced brackets, in
        /// millimetres. It becomes feet by dividing by 304.8 mm per foot.
        /// </summary>
        internal const double FamilyMinBracketDistanceMm = 100.0;
        /// <summary>
        /// Millimetres subtracted from the end distance plus the end fitting offset. The result is
        /// the last-bracket position used in the minimum-gap rule of ComputeBracketLayout.
        /// </summary>
        internal const double FamilyLastBracketMarginMm = 25.0;

        /// <summary>
        /// Returns false when the angle lies within 0.01° of any entry in
        /// FamilyLibrary.FixedCornerAngles, and true otherwise, including when that list is empty.
        /// For example, if 90 is listed, 90.004 counts as fixed and is later rounded to 90, while
        /// 90.02 counts as custom.
        /// </summary>
        internal static bool IsCustomAngle(double angleDegrees)
        {
            foreach (double fixedAngle in FamilyLibrary.FixedCornerAngles)
            {
                if (Math.Abs(angleDegrees - fixedAngle) < AngleSnapTolerance)
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Resolves the family type one component would use, with the same cross-section and
        /// downpipe defaults as generation but without recording missing families. Returns null for
        /// a null document or component, for a type the library cannot find, and for any kind
        /// outside the switch. Flashing is resolved here whether or not the run generates flashing.
        /// </summary>
        public static FamilySymbol GetSymbolForComponent(Document doc, GutterRun run, IGutterComponent c)
        {
            if (doc == null || c == null) return null;

            // A blank run value falls back to a fixed default code. A null run takes the defaults
            // too, because the null-conditional makes the blank check true.
            var cross    = string.IsNullOrWhiteSpace(run?.GutterCrossSection)     ? "T100" : run.GutterCrossSection;
            var downpipe = string.IsNullOrWhiteSpace(run?.DownpipeCrossSection)  ? "N70"  : run.DownpipeCrossSection;
            // The flashing type id also falls back to a default when the run has no product the
            // catalog can resolve.
            var flashingType = ResolveFlashingTypeId(run);
            if (string.IsNullOrWhiteSpace(cross)) cross = "T100";

            switch (c.ComponentType)
            {
                case GutterComponentType.GutterAngleConnector:
                case GutterComponentType.GutterNegativeAngleConnector:
                {
                    // A GutterAngleConnector is the outer (external) corner.
                    bool isExternal = c.ComponentType == GutterComponentType.GutterAngleConnector;
                    // The angle is read from whichever connector class the component is. A
                    // component of another class that reports one of these kinds falls back to
                    // 90°.
                    double angle  = (c as GutterAngleConnector)?.AngleDegrees
                                    ?? (c as GutterNegativeAngleConnector)?.AngleDegrees
                                    ?? 90.0;
                    // A fixed angle uses the fixed-corner family with the angle rounded to whole
                    // degrees. Any other angle uses the custom-corner family, which receives the
                    // exact value.
                    return IsCustomAngle(angle)
                        ? FamilySymbolLibrary.ResolveGutterCornerCustom(doc, cross, angle, isExternal)
                        : FamilySymbolLibrary.ResolveGutterCornerFixed(doc, cross, (int)Math.Round(angle), isExternal);
                }
                case GutterComponentType.Segment:
                    return FamilySymbolLibrary.ResolveGutterStraight(doc, cross);

                case GutterComponentType.DrainConnector:
                    return FamilySymbolLibrary.ResolveGutterDrainOutlet(doc, cross, downpipe);

                case GutterComponentType.GutterEndConnector:
                    return FamilySymbolLibrary.ResolveGutterEndcap(doc, cross);

                case GutterComponentType.HighPointConnector:
                    return FamilySymbolLibrary.ResolveGutterHighPoint(doc, cross);

                case GutterComponentType.FlashingSegment:
                    return FamilySymbolLibrary.ResolveFlashing(doc, flashingType);
            }
            return null;
        }

        /// <summary>
        /// Tally of one GenerateForRun call. Created, Skipped, Failed and Deleted count components.
        /// Errors holds one message per failed write, prefixed with kind and run order.
        /// </summary>
        public class GenerationResult
        {
            public int Created { get; set; }
            public int Skipped { get; set; }                  // already generated AND still valid in Revit
            public int Failed { get; set; }
            public int Deleted { get; set; }                  // flashing segments removed from an earlier generation
            /// <summary>
            /// Filled by ResolveSymbols for the fixed kinds, and by the corner branch once per
            /// angle connector whose type is missing. The same corner label can therefore appear
            /// several times.
            /// </summary>
            public List<string> MissingFamilies { get; set; } = new List<string>();
            public List<string> Errors { get; set; } = new List<string>();

            /// <summary>
            /// <see cref="IGutterComponent.ComponentId"/> values of every element created in this call.
            /// </summary>
            public List<string> CreatedComponentIds { get; set; } = new List<string>();
        }

        /// <summary>
        /// Generates Revit FamilyInstances for every component in the run.
        /// Idempotent: a component already bound to a live Revit element is left untouched (never duplicated),
        /// so calling this repeatedly — e.g. applying a new setup to an existing run — never produces doubles.
        /// </summary>
        public static GenerationResult GenerateForRun(Document doc, GutterRun run, GenerationProgress? progress = null)
        {
            // A null document or run returns an empty result; nothing is written and the link
            // table is untouched.
            var res = new GenerationResult();
            if (doc == null || run == null) return res;

            // Whether the caller already owns a transaction. When it does, the per-element writes below run
            // in sub-transactions of it instead of in a transaction of our own.
            bool hasOuterTransaction = doc.IsModifiable;

            // Corner types are resolved per connector with this cross-section, using the same
            // default as ResolveSymbols.
            string cross         = string.IsNullOrWhiteSpace(run.GutterCrossSection)    ? "T100" : run.GutterCrossSection;

            // Types for every non-corner kind are looked up once for the whole run. Any that
            // cannot be found are listed in res.MissingFamilies at this point.
            var symbolMap = ResolveSymbols(doc, res, run);
            // The link table is changed in memory during the loop and saved once afterwards. A
            // cancelled loop therefore still saves the links made so far.
            var links     = GutterDataStore.GetComponentLinks();

            var ordered = new List<IGutterComponent>();
            if (run.Connectors != null) ordered.AddRange(run.Connectors);
            if (run.Segments != null) ordered.AddRange(run.Segments.Cast<IGutterComponent>());
            if (run.FlashingSegments != null) ordered.AddRange(run.FlashingSegments.Cast<IGutterComponent>());
            // OrderBy is stable, so components sharing an OrderInRun value keep the connectors,
            // segments, flashing sequence in which they were added.
            ordered = ordered.OrderBy(c => c.OrderInRun).ToList();

            // The phase counts every component, including those later skipped, deleted or failed.
            progress?.BeginPhase("Generation_Phase_GutterComponents", ordered.Count);
            foreach (var c in ordered)
            {
                if (progress != null)
                {
                    // Cancellation stops before the next component. Components not yet reached are
                    // neither placed nor counted, and the links gathered so far are still saved
                    // below.
                    if (progress.IsCancellationRequested) break;
                    progress.Advance();
                }

                // Flashing segments are optional: when the run no longer wants flashing, an already-generated
                // one is removed rather than re-added — Revit element + bookkeeping link both go.
                if (c.ComponentType == GutterComponentType.FlashingSegment && !run.GenerateFlashing)
                {
                    // Checked before the link is dropped, so a delete is attempted only when an
                    // element still exists. Otherwise only the bookkeeping is cleared.
                    bool wasPlaced = HasLiveLink(doc, c);
                    // The link, and the component id below, are cleared even when the delete
                    // fails. A later call will then not find that element through them.
                    links.Remove(c.ComponentId);
                    if (wasPlaced && !ExecuteWriteAction(doc, "Garvetia - Delete Flashing Segment", () =>
                        {
                            // Deleted rises only after doc.Delete returns. A delete that throws is
                            // rolled back and counted as Failed instead.
                            doc.Delete(new ElementId((long)c.RevitElementId));
                            res.Deleted++;
                        }, out var deleteEx))
                    {
                        res.Failed++;
                        res.Errors.Add(c.ComponentType + " #" + c.OrderInRun + " delete: " + deleteEx.Message);
                    }
                    // -1 marks the component as not placed; HasLiveLink treats any id of zero or
                    // below that way.
                    c.RevitElementId = -1;
                    continue;
                }

                // Already placed for this run and still alive -> leave it untouched.
                if (HasLiveLink(doc, c)) { res.Skipped++; continue; }

                // Corner connectors bypass symbolMap because their type depends on each
                // connector's own angle.
                bool isAngleConnector = c.ComponentType == GutterComponentType.GutterAngleConnector ||
                                        c.ComponentType == GutterComponentType.GutterNegativeAngleConnector;
                double resolvedAngleDeg = 90.0;
                bool isCustomAngle = false;
                FamilySymbol? sym;

                if (isAngleConnector)
                {
                    bool isExternal = c.ComponentType == GutterComponentType.GutterAngleConnector;
                    resolvedAngleDeg = (c as GutterAngleConnector)?.AngleDegrees
                                       ?? (c as GutterNegativeAngleConnector)?.AngleDegrees
                                       ?? 90.0;
                    isCustomAngle = IsCustomAngle(resolvedAngleDeg);

                    sym = isCustomAngle
                        ? FamilySymbolLibrary.ResolveGutterCornerCustom(doc, cross, resolvedAngleDeg, isExternal)
                        : FamilySymbolLibrary.ResolveGutterCornerFixed(doc, cross, (int)Math.Round(resolvedAngleDeg), isExternal);

                    // A missing corner type is reported here. The null symbol then counts as
                    // Failed at the check below, without an entry in Errors.
                    if (sym == null)
                        res.MissingFamilies.Add((isCustomAngle ? "GARVETIA_Gutter_Corner_Custom" : "GARVETIA_Gutter_Corner") + " : " + cross + " " + resolvedAngleDeg + "°");
                }
                else
                {
                    // A kind with no resolved type counts as Failed with no Errors entry. For the
                    // kinds ResolveSymbols handles, the missing family has already been listed.
                    if (!symbolMap.TryGetValue(c.ComponentType, out sym) || sym == null) { res.Failed++; continue; }
                }

                if (sym == null) { res.Failed++; continue; }

                // Every step from activation to recording the id runs in one write action. An
                // exception at any step rolls back the new instance, and the component is left
                // unstamped.
                if (!ExecuteWriteAction(doc, "Garvetia - Generate Gutter Component", () =>
                    {
                        // An inactive type is activated before placement; if activation fails,
                        // this component is aborted.
                        if (!EnsureSymbolActive(doc, sym)) throw new InvalidOperationException("Failed to activate family symbol.");
                        // PlaceInstance returns null for coincident endpoints, a document without
                        // levels, a null from the API or an unhandled component class. That null
                        // becomes an error here.
                        var inst = PlaceInstance(doc, run, c, sym);
                        if (inst == null) throw new InvalidOperationException("Family instance placement returned null.");

                        if (isAngleConnector && isCustomAngle)
                        {
                            // Custom-angle corner families take their angle from the instance's "Angle_Input".
                            double angleRad = resolvedAngleDeg * Math.PI / 180.0;
                            // The angle is written in radians, so 135° becomes about 2.356. Absent
                            // or read-only parameters are skipped silently.
                            var angleInput = inst.LookupParameter("Angle_Input");
                            if (angleInput != null && !angleInput.IsReadOnly)
                            {
                                // A failed write is ignored, so the instance keeps whatever angle
                                // value it already had.
                                try { angleInput.Set(angleRad); } catch { }
                            }
                        }

                        // For flashing, ApplyFlashingInstanceParams has already run during
                        // placement. This call applies the resolved mark again afterwards.
                        if (run?.ApplyMaterial == true)
                        {
                            // Flashing follows the same mark order as its placement: the explicit
                            // flashing mark, then the filter colour's mark, then the run's mark.
                            string mark = c.ComponentType == GutterComponentType.FlashingSegment
                                ? (run.FlashingMaterialMark ?? FlashingCatalog.ColorMarkFor(run.FlashingFilterColorName) ?? run.MaterialMark)
                                : run.MaterialMark;
                            RunMaterialLibrary.ApplyMaterialToInstance(doc, inst, mark);
                        }

                        // Apply the run's visibility configuration before the id is recorded.
                        ApplyRunBracketsParameter(inst, run);
                        // Each visibility helper writes only when its parameter exists, is a
                        // writable integer and differs from the run's flag. Their return values
                        // are ignored here.
                        ApplyRunSupportRodsParameter(inst, run);
                        ApplyRunGutterBracketSpacerParameter(inst, run);
                        ApplyRunLadderSupportParameter(inst, run);

                        // The element id is narrowed to int to match the component's
                        // RevitElementId and the link table values.
                        int id = (int)inst.Id.Value;
                        c.RevitElementId = id; // stamp back on the in-memory node so Save() writes it
                        links[c.ComponentId] = id; // bookkeeping: componentId -> revitElementId
                        // Created and CreatedComponentIds change only inside the write action.
                        res.Created++;
                        res.CreatedComponentIds.Add(c.ComponentId);
                    }, out var ex))
                {
                    // ex is the exception captured by ExecuteWriteAction. A failed fourth segment,
                    // for example, gives a message beginning "Segment #4: ".
                    res.Failed++;
                    res.Errors.Add(c.ComponentType + " #" + c.OrderInRun + ": " + ex.Message);
                }
            }

            // Written even when the loop was cancelled or some components failed.
            GutterDataStore.SetComponentLinks(links);
            return res;

            // ---------------- local helpers ----------------
            bool ExecuteWriteAction(Document d, string transactionName, Action action, out Exception? error)
            {
                // Returns true after a commit. On any exception it rolls back if the transaction
                // is still started, reports the exception to the error log and hands it back
                // through error.
                error = null;
                // A new Transaction cannot be started while the caller already holds one. Inside
                // an outer transaction a sub-transaction is used instead, and transactionName goes
                // unused.
                if (hasOuterTransaction)
                {
                    // A sub-transaction in the caller's transaction, so a failure after placement
                    // rolls back only this component and leaves no unrecorded instance behind.
                    using (var subTx = new SubTransaction(d))
                    {
                        try { subTx.Start(); action(); subTx.Commit(); return true; }
                        catch (Exception ex)
                        {
                            // A failing rollback is swallowed, so the caller sees the original
                            // exception.
                            try { if (subTx.GetStatus() == TransactionStatus.Started) subTx.RollBack(); } catch { }
                            error = ex; ErrorLog.ReportError("EDIT-005", "FamilyInstanceGenerator.ExecuteWriteAction(inline)", ex); return false;
                        }
                    }
                }
                // Without an outer transaction each component gets its own named transaction,
                // committed through TxTrace.
                using (var tx = new Transaction(d, transactionName))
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
                        try { if (tx.GetStatus() == TransactionStatus.Started) tx.RollBack(); } catch { }
                        error = ex;
                        ErrorLog.ReportError("EDIT-005", "FamilyInstanceGenerator.ExecuteWriteAction(tx)", ex);
                        return false;
                    }
                }
            }
            bool EnsureSymbolActive(Document d, FamilySymbol? symbol)
            {
                // A null or invalid symbol is reported as active, so the problem surfaces at
                // placement instead. A symbol that is already active needs no work.
                if (symbol == null || !symbol.IsValidObject) return true;
                if (symbol.IsActive) return true;
                // The document is regenerated after activation, inside the same write, before
                // placement uses the type. Any failure in activation or regeneration yields false,
                // which the caller turns into an exception.
                try
                {
                    symbol.Activate();
                    TxTrace.RegenerateTraced(d, "EnsureSymbolActive");
                    return true;
                }
                catch { return false; }
            }
        }


        /// <summary>
        /// Builds the type map for the non-corner kinds. A kind whose type cannot be found is left
        /// out of the map and its label added to res.MissingFamilies.
        /// </summary>
        private static Dictionary<GutterComponentType, FamilySymbol> ResolveSymbols(Document doc, GenerationResult res, GutterRun run)
        {
            string cross    = string.IsNullOrWhiteSpace(run?.GutterCrossSection)    ? "T100" : run.GutterCrossSection;
            string downpipe = string.IsNullOrWhiteSpace(run?.DownpipeCrossSection) ? "N70"  : run.DownpipeCrossSection;
            string flashingType = ResolveFlashingTypeId(run);

            var map = new Dictionary<GutterComponentType, FamilySymbol>();
            Add(GutterComponentType.Segment,                 FamilySymbolLibrary.ResolveGutterStraight(doc, cross),           "GARVETIA_Gutter_Straight : " + cross);
            Add(GutterComponentType.DrainConnector,          FamilySymbolLibrary.ResolveGutterDrainOutlet(doc, cross, downpipe), "GARVETIA_Gutter_Outlet : "  + cross + "/" + downpipe);
            Add(GutterComponentType.GutterEndConnector,      FamilySymbolLibrary.ResolveGutterEndcap(doc, cross),             "GARVETIA_Gutter_Endcap : " + cross);
            Add(GutterComponentType.HighPointConnector,      FamilySymbolLibrary.ResolveGutterHighPoint(doc, cross),          "GARVETIA_Gutter_Joint : "  + cross);
            // Flashing is resolved only when the run generates it, so a run without flashing never
            // reports a missing flashing family.
            if (run?.GenerateFlashing == true)
            {
                // The label is chosen by a case-sensitive ".CUS" suffix on the type id.
                bool isCustom = flashingType.EndsWith(".CUS");
                string famName = isCustom ? "GARVETIA_Flashing_Eaves_Custom" : "GARVETIA_Flashing_Eaves";
                Add(GutterComponentType.FlashingSegment, FamilySymbolLibrary.ResolveFlashing(doc, flashingType),    famName + " : " + flashingType);
            }

            return map;

            // Stores a found type, replacing any earlier entry for that kind, or records the label
            // when the type is null.
            void Add(GutterComponentType type, FamilySymbol? sym, string label)
            {
                if (sym == null) { res.MissingFamilies.Add(label); return; }
                map[type] = sym;
            }
        }

        /// <summary>
        /// Places one instance according to component class: segments and flashing as line-based
        /// instances, connectors as point instances. Null is returned for coincident endpoints, a
        /// document without levels, a null from the API, or an unhandled class. Exceptions thrown
        /// while placing reach the caller's write action.
        /// </summary>
        private static FamilyInstance PlaceInstance(Document doc, GutterRun run, IGutterComponent c, FamilySymbol sym)
        {
            if (c is GutterSegment s)
            {
                var p1 = new XYZ(s.StartX, s.StartY, s.StartZ);
                var p2 = new XYZ(s.EndX, s.EndY, s.EndZ);
                // Endpoints closer than 1e-9 ft cannot form a bound line.
                if (p1.DistanceTo(p2) < 1e-9) return null;

                // The level nearest the segment's mid height hosts it. The line is flattened onto
                // that level, and the height is restored through the elevation parameter.
                var lvl = GetClosestLevel(doc, (p1.Z + p2.Z) / 2.0);
                if (lvl == null) return null;

                var line = Line.CreateBound(
                    new XYZ(p1.X, p1.Y, lvl.Elevation),
                    new XYZ(p2.X, p2.Y, lvl.Elevation));

                var fi = doc.Create.NewFamilyInstance(line, sym, lvl, StructuralType.NonStructural);
                if (fi == null) return null;

                if (fi.Location is LocationCurve locCurve)
                {
                    // The same flattened line is written back onto the location. A failure is
                    // ignored, and the instance stays as created.
                    try { locCurve.Curve = line; } catch { }
                }

                var zParam = fi.get_Parameter(BuiltInParameter.INSTANCE_ELEVATION_PARAM);
                if (zParam != null && !zParam.IsReadOnly)
                {
                    // Example: start Z 12 ft, a level at 10 ft and a start elevation offset of 0.2
                    // ft give an elevation of 2.2 ft. Only the start height enters this value.
                    try { zParam.Set(p1.Z - lvl.Elevation + s.StartElevationOffsetFeet); } catch { }
                }

                var startCutParam = fi.LookupParameter("Start cutback");
                if (startCutParam != null && !startCutParam.IsReadOnly)
                {
                    // Each cutback is held to at least 1/304.8 ft, which is 1 mm, so a cutback of
                    // 0 is written as 1 mm.
                    try { startCutParam.Set(Math.Max(s.StartCutbackFeet, 1.0 / 304.8)); } catch { }
                }

                var endCutParam = fi.LookupParameter("End cutback");
                if (endCutParam != null && !endCutParam.IsReadOnly)
                {
                    try { endCutParam.Set(Math.Max(s.EndCutbackFeet, 1.0 / 304.8)); } catch { }
                }

                // Must run after the cutbacks are written, because it reads "Start cutback" and
                // "End cutback" back from the instance.
                ApplySegmentBracketEndDistanceParameters(fi, run, s);

                var slopeParam = fi.LookupParameter("Slope percentage");
                if (slopeParam != null && !slopeParam.IsReadOnly)
                {
                    // The model's slope value is divided by ten before it is written.
                    try { slopeParam.Set(s.SlopePercent / 10.0); } catch { }
                }

                // Writes the support-rod roof angle only when the run shows support rods.
                ApplySegmentSupportRodRoofAngleParameter(fi, run, s);

                return fi;
            }

            if (c is FlashingSegment fs)
            {
                var p1 = new XYZ(fs.StartX, fs.StartY, fs.StartZ);
                var p2 = new XYZ(fs.EndX, fs.EndY, fs.EndZ);
                if (p1.DistanceTo(p2) < 1e-9) return null;

                // Work-plane-based families are placed on a horizontal sketch plane at the segment's mean height.
                if (sym != null && sym.Family?.FamilyPlacementType == FamilyPlacementType.WorkPlaneBased)
                {
                    double planarZ = (p1.Z + p2.Z) / 2.0;
                    var planarP1 = new XYZ(p1.X, p1.Y, planarZ);
                    var planarP2 = new XYZ(p2.X, p2.Y, planarZ);
                    // A segment that is vertical in plan has coincident flattened endpoints, so it
                    // goes straight to level-hosted placement.
                    if (planarP1.DistanceTo(planarP2) > 1e-9)
                    {
                        FamilyInstance? fiPlanar = null;
                        SketchPlane? sketchPlane = null;
                        try
                        {
                            var plane = Plane.CreateByNormalAndOrigin(XYZ.BasisZ, planarP1);
                            sketchPlane = SketchPlane.Create(doc, plane);
                            var planarLine = Line.CreateBound(planarP1, planarP2);
                            // Hosting by plane reference puts the instance at the mean height, so
                            // no elevation parameter is needed in this branch.
                            fiPlanar = doc.Create.NewFamilyInstance(sketchPlane.GetPlaneReference(), planarLine, sym);
                            if (fiPlanar != null)
                            {
                                // The roof angle is set before material and custom-type
                                // parameters, the same order as in the level-hosted branch.
                                FlashingRoofAngleCalculator.ApplyRoofAngle(doc, fs, fiPlanar);
                                ApplyFlashingInstanceParams(doc, run, fiPlanar);
                                return fiPlanar;
                            }
                        }
                        // Only a failed placement falls through to level-hosted placement. A failure
                        // after the instance exists goes to the caller, which rolls the component back.
                        catch when (fiPlanar == null) { /* fall through to level-hosted placement */ }
                        // The failed placement's sketch plane hosts nothing, so it is removed.
                        if (sketchPlane != null) try { doc.Delete(sketchPlane.Id); } catch { }
                    }
                }

                // Reached when the family is not work-plane based, when the flattened line is
                // degenerate, or when planar placement threw or returned null before an instance
                // existed.
                double z = (p1.Z + p2.Z) / 2.0;
                // Uses the same nearest-level rule as gutter segments, here with the mean height.
                var lvl = GetClosestLevel(doc, z);
                if (lvl == null) return null;

                var line = Line.CreateBound(
                    new XYZ(p1.X, p1.Y, lvl.Elevation),
                    new XYZ(p2.X, p2.Y, lvl.Elevation));

                var fi = doc.Create.NewFamilyInstance(line, sym, lvl, StructuralType.NonStructural);
                if (fi == null) return null;

                if (fi.Location is LocationCurve locCurve)
                {
                    try { locCurve.Curve = line; } catch { }
                }

                var zParam = fi.get_Parameter(BuiltInParameter.INSTANCE_ELEVATION_PARAM);
                if (zParam != null && !zParam.IsReadOnly)
                {
                    // The elevation is measured from the start point with no extra offset. For
                    // example, start Z 9.5 ft on a level at 8 ft gives 1.5 ft.
                    try { zParam.Set(p1.Z - lvl.Elevation); } catch { }
                }

                FlashingRoofAngleCalculator.ApplyRoofAngle(doc, fs, fi);
                ApplyFlashingInstanceParams(doc, run, fi);
                return fi;
            }

            if (c is GutterConnectorBase conn)
            {
                // Work-plane-based connectors get no level and are placed at a point with the
                // elevation offset already added to Z.
                bool isWorkPlaneBased = sym?.Family?.FamilyPlacementType == FamilyPlacementType.WorkPlaneBased;
                Level snapLevel = isWorkPlaneBased ? null : GetClosestLevel(doc, conn.Z);
                // Level-hosted placement uses the unshifted point and then sets the elevation
                // parameter, so the offset is applied exactly once in each path.
                bool useAbsoluteZ = !isWorkPlaneBased && snapLevel != null;
                var fitPoint = new XYZ(conn.X, conn.Y, conn.Z);
                var placePoint = useAbsoluteZ ? fitPoint : new XYZ(conn.X, conn.Y, conn.Z + conn.ElevationOffsetFeet);

                // With no level in the document, a family that is not work-plane based is placed
                // by point alone, again with the offset in the point.
                var fi = isWorkPlaneBased
                    ? doc.Create.NewFamilyInstance(placePoint, sym, StructuralType.NonStructural)
                    : (snapLevel != null
                        ? doc.Create.NewFamilyInstance(placePoint, sym, snapLevel, StructuralType.NonStructural)
                        : doc.Create.NewFamilyInstance(placePoint, sym, StructuralType.NonStructural));

                if (fi != null)
                {
                    if (useAbsoluteZ)
                    {
                        var zParam = fi.get_Parameter(BuiltInParameter.INSTANCE_ELEVATION_PARAM);
                        if (zParam != null && !zParam.IsReadOnly)
                        {
                            // Example: a connector at Z 10 ft, a nearest level at 8 ft and an
                            // offset of 0.5 ft give an elevation of 2.5 ft.
                            try { zParam.Set(fitPoint.Z - snapLevel.Elevation + conn.ElevationOffsetFeet); } catch { }
                        }
                    }

                    // The connector is turned about a vertical axis through its unshifted point to
                    // face along a neighbouring segment's plan direction.
                    var tangentDir = ComputeTangentAt(run, conn);
                    if (tangentDir != null && !tangentDir.IsZeroLength())
                    {
                        // Atan2 gives the heading from +X. A tangent of (0, 1) turns the instance
                        // by π/2, and a tangent along +X needs no turn.
                        double pointingAngle = Math.Atan2(tangentDir.Y, tangentDir.X);
                        if (Math.Abs(pointingAngle) > 1e-9)
                        {
                            var axis = Line.CreateBound(fitPoint, fitPoint + XYZ.BasisZ);
                            ElementTransformUtils.RotateElement(doc, fi.Id, axis, pointingAngle);
                        }
                    }

                    // Only end caps get the side flag, and only when the family has a writable
                    // "Left" parameter.
                    if (conn is GutterEndConnector ec)
                    {
                        var sideParam = fi.LookupParameter("Left");
                        if (sideParam != null && !sideParam.IsReadOnly)
                        {
                            // "Left" is 1 only for the run-start cap: the roof lies left of the run
                            // direction, so seen from outside the start is the left end. The run-end
                            // cap writes 0.
                            if (ec.EndKind == GutterRunEndKind.RunStart)
                            {
                                try { sideParam.Set(1); } catch { }
                            }
                            else
                            {
                                try { sideParam.Set(0); } catch { }
                            }
                        }
                    }
                }
                // A null from the API is returned as is; the caller reports it as a failed
                // placement.
                return fi;
            }

            // Components of any other class are not placed.
            return null;
        }

        /// <summary>
        /// Returns a unit plan direction taken from the segment ending at the connector (incoming)
        /// or the one starting at it (outgoing). Corners and end caps prefer the outgoing
        /// direction, so a run-start cap faces along its first segment; other connectors prefer the
        /// incoming one. The result is null when there are no segments, neither neighbour exists,
        /// or both have zero plan length.
        /// </summary>
        private static XYZ ComputeTangentAt(GutterRun run, GutterConnectorBase connector)
        {
            if (run?.Segments == null || run.Segments.Count == 0) return null;
            string cid = connector.ComponentId;

            var incoming = run.Segments.FirstOrDefault(s => s.EndConnectorId == cid);
            var outgoing = run.Segments.FirstOrDefault(s => s.StartConnectorId == cid);

            // When several segments share the connector id, the first one in the list is used.
            XYZ inDir  = incoming != null ? FlatDir(incoming, reverse: false) : null;
            XYZ outDir = outgoing != null ? FlatDir(outgoing, reverse: false) : null;

            switch (connector.ComponentType)
            {
                case GutterComponentType.GutterAngleConnector:
                case GutterComponentType.GutterNegativeAngleConnector:
                case GutterComponentType.GutterEndConnector:
                    return outDir ?? inDir;
                default:
                    return inDir ?? outDir;
            }
        }

        /// <summary>
        /// Drops Z so the direction stays in plan; equal start and end X and Y give null. For
        /// example, start (0, 0) and end (3, 4) give (0.6, 0.8), or (-0.6, -0.8) when reversed.
        /// </summary>
        private static XYZ FlatDir(GutterSegment s, bool reverse)
        {
            double dx = s.EndX - s.StartX;
            double dy = s.EndY - s.StartY;
            if (reverse) { dx = -dx; dy = -dy; }
            var dir = new XYZ(dx, dy, 0);
            return dir.IsZeroLength() ? null : dir.Normalize();
        }

        /// <summary>
        /// Collects every level on each call and returns the one whose elevation is closest to z.
        /// On a tie the first in collector order wins, because OrderBy is stable. Null means the
        /// document has no levels.
        /// </summary>
        private static Level GetClosestLevel(Document doc, double z)
        {
            var levels = new FilteredElementCollector(doc).OfClass(typeof(Level)).Cast<Level>().ToList();
            if (levels.Count == 0) return null;
            return levels.OrderBy(l => Math.Abs(l.Elevation - z)).First();
        }

        /// <summary>
        /// An id of zero or below means never placed or cleared. Otherwise the component counts as
        /// placed only while its element can still be found and is valid.
        /// </summary>
        private static bool HasLiveLink(Document doc, IGutterComponent c)
        {
            if (c.RevitElementId <= 0) return false;
            var el = doc.GetElement(new ElementId((long)c.RevitElementId));
            return el != null && el.IsValidObject;
        }

        /// <summary>
        /// Writes the run's bracket visibility onto a generated family instance's "Brackets" integer parameter.
        /// Returns true when the value was changed; false when it already matched or the parameter is absent/read-only.
        /// </summary>
        internal static bool ApplyRunBracketsParameter(FamilyInstance inst, GutterRun run)
        {
            if (inst == null || run == null) return false;
            try
            {
                var param = inst.LookupParameter("Brackets");
                // A parameter whose storage type is not integer is treated like a missing one, and
                // any exception also returns false.
                if (param == null || param.IsReadOnly || param.StorageType != StorageType.Integer) return false;
                int value = run.ShowBrackets ? 1 : 0;
                // An unset parameter reads as 0. Hiding brackets on an unset parameter therefore
                // writes nothing, while showing them writes 1.
                int current = param.HasValue ? param.AsInteger() : 0;
                if (current == value) return false;
                param.Set(value);
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// Writes the run's support-rods visibility onto a generated family instance's "Support rods" integer
        /// parameter. Returns true when the value was changed; false when it already matched or the parameter
        /// is absent/read-only.
        /// </summary>
        internal static bool ApplyRunSupportRodsParameter(FamilyInstance inst, GutterRun run)
        {
            // Same checks, unset-as-zero reading and unchanged-value rule as the brackets helper.
            if (inst == null || run == null) return false;
            try
            {
                var param = inst.LookupParameter("Support rods");
                if (param == null || param.IsReadOnly || param.StorageType != StorageType.Integer) return false;
                int value = run.ShowSupportRods ? 1 : 0;
                int current = param.HasValue ? param.AsInteger() : 0;
                if (current == value) return false;
                param.Set(value);
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// Writes the run's gutter-bracket-spacer visibility onto a generated family instance's
        /// "Bracket spacer" integer parameter (1 = visible, 0 = hidden). Absent/read-only is a silent false,
        /// same as the sibling helpers.
        /// </summary>
        internal static bool ApplyRunGutterBracketSpacerParameter(FamilyInstance inst, GutterRun run)
        {
            // Same checks and return rule as the brackets helper, driven by
            // ShowGutterBracketSpacer.
            if (inst == null || run == null) return false;
            try
            {
                var param = inst.LookupParameter("Bracket spacer");
                if (param == null || param.IsReadOnly || param.StorageType != StorageType.Integer) return false;
                int value = run.ShowGutterBracketSpacer ? 1 : 0;
                int current = param.HasValue ? param.AsInteger() : 0;
                if (current == value) return false;
                param.Set(value);
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// Writes the run's downpipe-bracket-spacer visibility onto a generated family instance's
        /// "Bracket_Spacer" integer parameter (1 = visible, 0 = hidden). Note the underscore — a different name
        /// than the sibling gutter-bracket-spacer ("Bracket spacer", with a space).
        /// </summary>
        internal static bool ApplyRunDownpipeBracketSpacerParameter(FamilyInstance inst, GutterRun run)
        {
            // Same checks and return rule as the brackets helper, driven by
            // ShowDownpipeBracketSpacer.
            if (inst == null || run == null) return false;
            try
            {
                var param = inst.LookupParameter("Bracket_Spacer");
                if (param == null || param.IsReadOnly || param.StorageType != StorageType.Integer) return false;
                int value = run.ShowDownpipeBracketSpacer ? 1 : 0;
                int current = param.HasValue ? param.AsInteger() : 0;
                if (current == value) return false;
                param.Set(value);
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// Keeps the requested end distance between 10 mm and 600 mm: 5 becomes 10, 800 becomes 600
        /// and 250 stays 250.
        /// </summary>
        internal static double ClampBracketEndDistanceMm(double mm)
        {
            if (mm < 10.0) return 10.0;
            if (mm > NominalBracketDistanceMm) return NominalBracketDistanceMm;
            return mm;
        }

        /// <summary>
        /// Lays out equally spaced brackets along a cut length in feet. Example with a 3000 mm cut,
        /// a 100 mm end distance and no fitting offsets: the span is 2800 mm, the count is
        /// ceil(2800/600)+1 = 6, the start is 100 mm and the gaps are 560 mm. Brackets then sit at
        /// 100, 660, 1220, 1780, 2340 and 2900 mm.
        /// </summary>
        internal static void ComputeBracketLayout(
            double cutLengthFeet,
            double endDistanceMm,
            double startFittingOffsetFeet,
            double endFittingOffsetFeet,
            out int bracketCount,
            out double startBracketFeet,
            out double bracketDistanceFeet)
        {
            double desiredEndFeet = ClampBracketEndDistanceMm(endDistanceMm) / 304.8;
            double nominalSpacingFeet = NominalBracketDistanceMm / 304.8;
            double startOffsetFeet = Math.Max(0.0, startFittingOffsetFeet);
            double endOffsetFeet = Math.Max(0.0, endFittingOffsetFeet);
            // Negative fitting offsets count as zero. A cut shorter than both offsets together
            // leaves a usable length of 0.
            double usableFeet = Math.Max(0.0, cutLengthFeet - startOffsetFeet - endOffsetFeet);
            double spanReservedFeet = 2.0 * desiredEndFeet;
            // The span between the first and last bracket, each placed one end distance in from
            // the usable ends.
            double spanRemainingFeet = usableFeet - spanReservedFeet;
            double familyEndMinFeet = FamilyMinBracketDistanceMm / 304.8;
            double lastBracketFeet = desiredEndFeet + endOffsetFeet - FamilyLastBracketMarginMm / 304.8;
            // The minimum gap is the largest of 100 mm, the end distance, and the last-bracket
            // position plus 1 mm. An end distance of 100 mm with no end offset gives a
            // last-bracket position of 75 mm and a minimum gap of 100 mm.
            double equalGapMinFeet = Math.Max(familyEndMinFeet, Math.Max(desiredEndFeet, lastBracketFeet + 1.0 / 304.8));

            // A span of zero or less gives one bracket. Otherwise the count is enough gaps of at
            // most 600 mm plus one, and the 1e-9 keeps an exact multiple from gaining an extra
            // bracket.
            bracketCount = spanRemainingFeet <= 0
                ? 1
                : (int)Math.Ceiling((spanRemainingFeet / nominalSpacingFeet) - 1e-9) + 1;
            // Brackets are removed while equal spacing would fall below the minimum gap. For
            // example, 280 mm usable with a 100 mm end distance leaves an 80 mm span; two brackets
            // 80 mm apart fall under a 100 mm minimum, so one remains.
            while (bracketCount >= 2 && (spanRemainingFeet / (bracketCount - 1)) < equalGapMinFeet - 1e-9)
                bracketCount--;

            if (bracketCount <= 1)
            {
                bracketCount = 1;
                // A single bracket sits at the middle of the usable length, 140 mm in the example
                // above. The reported distance is at least the nominal 600 mm and at least the
                // whole cut length.
                startBracketFeet = startOffsetFeet + usableFeet * 0.5;
                bracketDistanceFeet = Math.Max(nominalSpacingFeet, cutLengthFeet);
                return;
            }

            // The first bracket sits one end distance after the start offset. With equal gaps, the
            // last one lands one end distance before the usable end.
            startBracketFeet = startOffsetFeet + desiredEndFeet;
            bracketDistanceFeet = spanRemainingFeet / (bracketCount - 1);
        }

        /// <summary>
        /// Acts only when the run shows brackets and asks for equal end distances, and both target
        /// parameters are writable doubles. Length, cutbacks and slope angle held on the instance
        /// take priority over the model's values.
        /// </summary>
        internal static bool ApplySegmentBracketEndDistanceParameters(FamilyInstance inst, GutterRun run, GutterSegment gutterSegment)
        {
            if (inst == null || run == null || gutterSegment == null) return false;
            if (!run.ShowBrackets || !run.SetEqualEndDistanceForBrackets) return false;

            try
            {
                var startParam = inst.LookupParameter("Start Bracket");
                var distanceParam = inst.LookupParameter("Bracket Distance");
                if (startParam == null || distanceParam == null || startParam.IsReadOnly || distanceParam.IsReadOnly
                    || startParam.StorageType != StorageType.Double || distanceParam.StorageType != StorageType.Double)
                    return false;

                // The model's length is used only when the instance has no readable "Length"
                // value.
                double instanceLengthFeet = gutterSegment.LengthFeet;
                var lengthParam = inst.LookupParameter("Length");
                if (lengthParam != null && lengthParam.StorageType == StorageType.Double && lengthParam.HasValue)
                    instanceLengthFeet = lengthParam.AsDouble();

                double startCutbackFeet = gutterSegment.StartCutbackFeet;
                double endCutbackFeet = gutterSegment.EndCutbackFeet;
                var startCutbackParam = inst.LookupParameter("Start cutback");
                if (startCutbackParam != null && startCutbackParam.StorageType == StorageType.Double && startCutbackParam.HasValue)
                    startCutbackFeet = startCutbackParam.AsDouble();
                var endCutbackParam = inst.LookupParameter("End cutback");
                if (endCutbackParam != null && endCutbackParam.StorageType == StorageType.Double && endCutbackParam.HasValue)
                    endCutbackFeet = endCutbackParam.AsDouble();

                double slopeAngleRad = 0.0;
                var slopeAngleParam = inst.LookupParameter("Slope angle");
                // When the family holds no slope angle, one is derived from the segment's slope
                // value instead; both are in radians.
                if (slopeAngleParam != null && slopeAngleParam.StorageType == StorageType.Double && slopeAngleParam.HasValue)
                    slopeAngleRad = slopeAngleParam.AsDouble();
                else
                    slopeAngleRad = Math.Atan((gutterSegment.SlopePercent / 10.0) / FamilyMinBracketDistanceMm);

                double cosAngle = Math.Cos(slopeAngleRad);
                // A cosine near zero would make the along-slope length unbounded, so nothing is
                // written.
                if (Math.Abs(cosAngle) < 1e-9)
                    return false;

                // The cut length is the length between the cutbacks divided by the slope cosine.
                // For example, 10 ft with 0.1 ft cutbacks at each end and zero slope gives 9.8 ft.
                ComputeBracketLayout(
                    (instanceLengthFeet - endCutbackFeet - startCutbackFeet) / cosAngle,
                    run.BracketEndDistanceMm,
                    gutterSegment.StartFittingOffsetFeet,
                    gutterSegment.EndFittingOffsetFeet,
                    out int count,
                    out double newStart,
                    out double newDistance);
                if (newDistance <= 0) return false;

                double currentStart = startParam.HasValue ? startParam.AsDouble() : 0.0;
                double currentDistance = distanceParam.HasValue ? distanceParam.AsDouble() : 0.0;
                // Values within 0.1 mm of the current ones are left alone, so repeated calls do
                // not rewrite them.
                const double bracketParamToleranceFeet = 0.1 / 304.8;
                bool changed = false;
                if (Math.Abs(currentDistance - newDistance) > bracketParamToleranceFeet)
                {
                    // The distance is written before the start; a change to either one makes the
                    // call return true.
                    distanceParam.Set(newDistance);
                    changed = true;
                }
                if (Math.Abs(currentStart - newStart) > bracketParamToleranceFeet)
                {
                    startParam.Set(newStart);
                    changed = true;
                }
                return changed;
            }
            catch { return false; }
        }

        /// <summary>
        /// Acts only when the run shows support rods and the family has a writable double "Support
        /// rod_Angle_Roof".
        /// </summary>
        internal static bool ApplySegmentSupportRodRoofAngleParameter(FamilyInstance inst, GutterRun run, GutterSegment gutterSegment)
        {
            if (inst == null || run == null || gutterSegment == null) return false;
            if (!run.ShowSupportRods) return false;

            try
            {
                var angleParam = inst.LookupParameter("Support rod_Angle_Roof");
                if (angleParam == null || angleParam.IsReadOnly || angleParam.StorageType != StorageType.Double)
                    return false;

                double angleRad = ComputeSegmentSupportRodRoofAngleRadians(run, gutterSegment);
                double current = angleParam.HasValue ? angleParam.AsDouble() : 0.0;
                // The tolerance is 0.1° in radians; a current value within it is not rewritten.
                const double angleToleranceRad = 0.1 * Math.PI / 180.0;
                if (Math.Abs(current - angleRad) <= angleToleranceRad)
                    return false;

                angleParam.Set(angleRad);
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// Derives the rod angle from the horizontal and vertical distances between the gutter
        /// origin and the flashing offsets. The result is clamped to 12°–70°. Example: a horizontal
        /// delta of 0.3 ft and a vertical delta of 0.1 ft give about 18.4°, while a vertical delta
        /// of 0 gives 0°, which is raised to 12°.
        /// </summary>
        private static double ComputeSegmentSupportRodRoofAngleRadians(GutterRun run, GutterSegment gutterSegment)
        {
            double gutterHorizontalOriginFeet = run.HorizontalOffsetFeet + GetSupportRodProfileOffsetXFeet(run.GutterCrossSection);
            double slopeDropFeet = Math.Abs(gutterSegment.StartElevationOffsetFeet - gutterSegment.EndElevationOffsetFeet);
            // Without flashing the vertical origin is lowered by 30 mm, that is −30/304.8 ft; with
            // flashing no shift applies.
            double outletRiseFeet = run.GenerateFlashing ? 0.0 : (-30.0 / 304.8);
            double gutterVerticalOriginFeet = run.VerticalOffsetFeet + slopeDropFeet + GetSupportRodProfileOffsetYFeet(run.GutterCrossSection) + outletRiseFeet;

            // Without flashing, the far end of the measurement stays at 0, 0.
            double flashingHorizontalFeet = 0.0;
            double flashingVerticalFeet = 0.0;
            if (run.GenerateFlashing)
            {
                flashingHorizontalFeet = run.FlashingHorizontalOffsetFeet;
                flashingVerticalFeet = run.FlashingVerticalOffsetFeet;
            }

            double horizontalDeltaFeet = Math.Abs(gutterHorizontalOriginFeet - flashingHorizontalFeet);
            double verticalDeltaFeet = Math.Abs(flashingVerticalFeet - gutterVerticalOriginFeet);
            // A horizontal delta of 0 is replaced by 1e-9 ft, so any vertical difference gives
            // nearly 90°, which is then clamped to 70°.
            double angleDeg = Math.Atan2(verticalDeltaFeet, Math.Max(horizontalDeltaFeet, 1e-9)) * 180.0 / Math.PI;
            // A non-finite angle, from NaN or infinite offsets, falls back to the 12° lower limit.
            if (double.IsNaN(angleDeg) || double.IsInfinity(angleDeg))
                angleDeg = 12.0;
            angleDeg = Math.Max(12.0, Math.Min(70.0, angleDeg));
            return angleDeg * Math.PI / 180.0;
        }

        /// <summary>
        /// Picks a per-cross-section horizontal offset in millimetres and converts it to feet. The
        /// code is trimmed and upper-cased first, so " t125 " matches "T125", and null, blank or
        /// unknown codes take the same value as "T100".
        /// </summary>
        private static double GetSupportRodProfileOffsetXFeet(string crossSection)
        {
            return (crossSection ?? string.Empty).Trim().ToUpperInvariant() switch
            {
                "T150" => 132.0 / 304.8,
                "T125" => 124.0 / 304.8,
                "T120" => 102.0 / 304.8,
                "T100" => 94.0 / 304.8,
                _ => 94.0 / 304.8
            };
        }

        /// <summary>
        /// Vertical counterpart with the same matching and fallback rule.
        /// </summary>
        private static double GetSupportRodProfileOffsetYFeet(string crossSection)
        {
            return (crossSection ?? string.Empty).Trim().ToUpperInvariant() switch
            {
                "T150" => 7.0 / 304.8,
                "T125" => 10.0 / 304.8,
                "T120" => 7.0 / 304.8,
                "T100" => 10.0 / 304.8,
                _ => 10.0 / 304.8
            };
        }

        /// <summary>
        /// Maps the run's flashing product through the catalog to a type id. A null run, a blank
        /// product id or a product not found in the catalog all give the same default id.
        /// </summary>
        internal static string ResolveFlashingTypeId(GutterRun run)
        {
            if (run == null) return "F.B1.120";
            if (!string.IsNullOrWhiteSpace(run.FlashingProductId))
            {
                var product = FlashingCatalog.FindById(run.FlashingProductId);
                if (product != null) return FamilyLibrary.FlashingTypeIdFromProduct(product);
            }
            return "F.B1.120";
        }

        /// <summary>
        /// Sets the flashing material selector and, for custom flashing types, height and top
        /// angle. Returns without writing for null arguments or an invalid instance.
        /// </summary>
        internal static void ApplyFlashingInstanceParams(Document doc, GutterRun run, FamilyInstance fi)
        {
            if (doc == null || run == null || fi == null || !fi.IsValidObject) return;

            // An explicit flashing mark wins; otherwise a non-blank colour name is looked up in
            // the catalog.
            string markToApply = run.FlashingMaterialMark
                ?? (string.IsNullOrWhiteSpace(run.FlashingFilterColorName)
                    ? null
                    : FlashingCatalog.ColorMarkFor(run.FlashingFilterColorName));
            // A colour name with no catalog mark, and no explicit mark, leaves no mark at all. The
            // run's own mark is used only when there is no colour name either.
            bool colorNameUnmapped = !string.IsNullOrWhiteSpace(run.FlashingFilterColorName) && markToApply == null;
            if (colorNameUnmapped) markToApply = null;
            else if (markToApply == null) markToApply = run.MaterialMark;

            // A selector index of 0, a blank mark or an unmapped colour sets "Material selector"
            // to 0 without applying any material. Otherwise the material is applied and the
            // selector is set to that index.
            int selectorIndex = RunMaterialLibrary.MaterialSelectorIndex(markToApply);
            if (colorNameUnmapped || selectorIndex == 0 || string.IsNullOrWhiteSpace(markToApply))
            {
                var sel = fi.LookupParameter("Material selector");
                if (sel != null && !sel.IsReadOnly && sel.StorageType == StorageType.Integer)
                    try { sel.Set(0); } catch { }
            }
            else
            {
                RunMaterialLibrary.ApplyMaterialToInstance(doc, fi, markToApply);
                var sel = fi.LookupParameter("Material selector");
                if (sel != null && !sel.IsReadOnly && sel.StorageType == StorageType.Integer)
                    try { sel.Set(selectorIndex); } catch { }
            }

            string typeId = ResolveFlashingTypeId(run);
            // Height and top angle are written only for type ids ending in ".CUS", in any letter
            // case.
            bool isCustom = typeId.EndsWith(".CUS", StringComparison.OrdinalIgnoreCase);
            if (!isCustom) return;

            double? heightMm = run.FlashingCustomHeightMm;
            // A height of 0.001 mm or less counts as unset. For example, 150 mm is written as
            // about 0.492 ft.
            if (heightMm.HasValue && heightMm.Value > 0.001)
            {
                var heightParam = fi.LookupParameter("Height");
                if (heightParam != null && !heightParam.IsReadOnly && heightParam.StorageType == StorageType.Double)
                {
                    double heightFeet = heightMm.Value / 304.8;
                    try { heightParam.Set(heightFeet); } catch { }
                }
            }

            // Without a configured value the top angle is 22°, written as about 0.384 rad.
            double angleDeg = run.FlashingFilterTopAngleDeg ?? 22.0;
            var angleProduct = fi.LookupParameter("Angle_Product");
            if (angleProduct != null && !angleProduct.IsReadOnly && angleProduct.StorageType == StorageType.Double)
            {
                double angleRad = angleDeg * Math.PI / 180.0;
                try { angleProduct.Set(angleRad); } catch { }
            }
        }

        /// <summary>
        /// Writes the run's ladder-support visibility onto a generated family instance's "Ladder support" integer
        /// parameter (1 = visible, 0 = hidden). Absent/read-only is a silent false, same as
        /// <see cref="ApplyRunBracketsParameter"/>.
        /// </summary>
        internal static bool ApplyRunLadderSupportParameter(FamilyInstance inst, GutterRun run)
        {
            // Same checks, unset-as-zero reading and return rule as the other visibility helpers,
            // driven by ShowLadderSupport.
            if (inst == null || run == null) return false;
            try
            {
                var param = inst.LookupParameter("Ladder support");
                if (param == null || param.IsReadOnly || param.StorageType != StorageType.Integer) return false;
                int value = run.ShowLadderSupport ? 1 : 0;
                int current = param.HasValue ? param.AsInteger() : 0;
                if (current == value) return false;
                param.Set(value);
                return true;
            }
            catch { return false; }
        }
    }
}
