/*
 * Aligns downpipe family instances in the active gutter run either outward to the nearest wall or
 * column face or downward to a floor or toposolid, by casting rays through a 3D view from each
 * instance's location, rotation and gooseneck parameters. The two Align commands read the
 * selection, keep the downpipes that belong to EditModeManager.SelectedRunId, and either reuse a
 * projection already held in DcRenderCoreServices for that same instance or raycast again. They
 * then write the instance parameters in one transaction per element or one shared transaction,
 * depending on GarvetiaConfig.RegeneratePerElement. The two Compute methods only refresh the debug
 * overlay state in DcRenderCoreServices from the same raycast helpers. The bracket angle comes
 * from the wall normal, measured against the wall direction stored on the matching GutterDataStore
 * downpipe record.
 */
#region Namespaces
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.DB.ExtensibleStorage;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.DB.Visual;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using DrateNex;

#endregion // Namespaces

namespace CalleBex
{
    public partial class EditModeEventHandler : IExternalEventHandler
    {
        /// <summary>
        /// Sets Length, Gooseneck_Length and Brackets_Angle on each selected downpipe so the
        /// gooseneck reaches the offset plane in front of the first wall or column face along its
        /// mount direction.
        /// </summary>
        private void AlignToFirstWallByAngle(UIDocument uidoc, Document doc)
        {
            string activeRunId = EditModeManager.SelectedRunId;
            if (string.IsNullOrEmpty(activeRunId)) return;

            // Candidate ids are the union of the positive ids queued in
            // RequestedAlignDownpipeRevitElementIds and the ids currently selected in the UI, so a
            // queued request works even with an empty selection.
            var selectedRevitIdSet = new global::System.Collections.Generic.HashSet<int>(
                (RequestedAlignDownpipeRevitElementIds ?? new global::System.Collections.Generic.List<int>())
                    .Where(id => id > 0));
            try
            {
                // A failure while reading the selection is swallowed, leaving only the queued ids.
                var currentSelection = uidoc.Selection.GetElementIds();
                if (currentSelection != null)
                {
                    foreach (ElementId id in currentSelection)
                        selectedRevitIdSet.Add((int)id.Value);
                }
            }
            catch { }

            if (selectedRevitIdSet.Count == 0) return;

            // Keeps only downpipe records owned by the active run that carry a Revit instance id,
            // so selected gutters or other elements are ignored; Distinct stops an id that is both
            // queued and selected from being processed twice.
            List<int> downpipeRevitIds = GutterDataStore.GetDownpipes()
                .Where(dp => dp != null
                    && dp.ParentRunId == activeRunId
                    && dp.RevitFamilyInstanceId > 0
                    && selectedRevitIdSet.Contains(dp.RevitFamilyInstanceId))
                .Select(dp => dp.RevitFamilyInstanceId)
                .Distinct()
                .ToList();

            if (downpipeRevitIds.Count == 0) return;
            // The queued ids are cleared only once at least one matching downpipe exists; earlier
            // returns leave the request in place.
            RequestedAlignDownpipeRevitElementIds = new List<int>();

            // Without a 3D view the ReferenceIntersector cannot run, so nothing is changed.
            View3D raycastView = GetRaycastView3D(doc, uidoc);
            if (raycastView == null) return;

            // When this flag is true each downpipe is committed in its own transaction; otherwise
            // values are collected in prepared and written in a single transaction after the loop.
            bool batch = GarvetiaConfig.RegeneratePerElement;
            GenerationProgress progress = BeginProgress();
            var modifiedDownpipeIds = new List<ElementId>();
            try
            {
                progress.BeginPhase("Generation_Phase_ConfiguringDownpipes", downpipeRevitIds.Count);

                // Holds the instance with its computed reach and bracket angle until the shared
                // transaction; revitId is carried along but not read later.
                var prepared = new List<(FamilyInstance fi, double hFeet, double angle, int revitId)>();

                foreach (int revitId in downpipeRevitIds)
                {
                    if (progress.IsCancellationRequested) break;
                    var fi = doc.GetElement(new ElementId((long)revitId)) as FamilyInstance;
                    if (fi == null)
                    {
                        progress.Advance();
                        continue;
                    }

                    double hFeet;
                    double newAngle;
                    // Reuses the overlay's stored projection when it belongs to this same instance
                    // and has a positive reach, skipping the raycast; only the bracket angle is
                    // recomputed, from the instance's current Angle and the stored wall normal.
                    if (DcRenderCoreServices.DownpipeAutoWallProjectionRevitId == revitId
                        && DcRenderCoreServices.DownpipeAutoWallProjectionTargetPoint != null
                        && DcRenderCoreServices.DownpipeAutoWallProjectionReachFeet > 1e-9)
                    {
                        hFeet = DcRenderCoreServices.DownpipeAutoWallProjectionReachFeet;
                        Parameter angPCached = fi.LookupParameter("Angle");
                        double currentAngleCached = (angPCached != null && angPCached.StorageType == StorageType.Double)
                            ? angPCached.AsDouble() : 0.0;
                        XYZ wallNormalCached = DcRenderCoreServices.DownpipeAutoWallProjectionWallNormal;
                        newAngle = ComputeDownpipeBracketAngleRadians(fi, currentAngleCached, wallNormalCached);
                    }
                    else if (!TryComputeDownpipeAutoWallProjection(doc, raycastView, fi, out XYZ pickedPt, out XYZ targetPt, out XYZ wallNormal, out hFeet, out newAngle))
                    {
                        progress.Advance();
                        continue;
                    }
                    else
                    {
                        // A fresh raycast result is stored as the overlay state for this instance,
                        // replacing any earlier one.
                        DcRenderCoreServices.SetDownpipeAutoWallProjectionDebug(revitId, targetPt, pickedPt, wallNormal, hFeet);
                    }

                    // Length and Gooseneck_Length both receive the plan reach, so old and new
                    // families that use either name end up aligned.
                    if (batch)
                    {
                        using (Transaction tDp = new Transaction(doc, "Garvetia - Align Downpipe to First Wall by Angle"))
                        {
                            tDp.Start();
                            SetParamSafe(fi, "Length", hFeet);
                            SetParamSafe(fi, "Gooseneck_Length", hFeet);
                            SetParamSafe(fi, "Brackets_Angle", newAngle);
                            TxTrace.CommitTraced(tDp);
                        }
                        modifiedDownpipeIds.Add(fi.Id);
                    }
                    else
                    {
                        prepared.Add((fi, hFeet, newAngle, revitId));
                    }
                    // Advance is called once per id on every path, including skipped ones, so the
                    // phase count set from downpipeRevitIds.Count is reached unless the loop is
                    // cancelled.
                    progress.Advance();
                }

                // A cancelled loop still commits whatever was already prepared.
                if (!batch && prepared.Count > 0)
                {
                    using (Transaction tDp = new Transaction(doc, "Garvetia - Align Downpipe to First Wall by Angle"))
                    {
                        tDp.Start();
                        foreach (var p in prepared)
                        {
                            SetParamSafe(p.fi, "Length", p.hFeet);
                            SetParamSafe(p.fi, "Gooseneck_Length", p.hFeet);
                            SetParamSafe(p.fi, "Brackets_Angle", p.angle);
                        }
                        // The phase is switched before the commit because committing regenerates
                        // the document, which is where the time goes for many instances.
                        progress.BeginPhase("Generation_Phase_Regenerating", 0);
                        TxTrace.CommitTraced(tDp);
                    }
                    modifiedDownpipeIds.AddRange(prepared.Select(p => p.fi.Id));
                }
            }
            finally
            {
                // Progress is closed even if a transaction or parameter write throws.
                EndProgress(progress);
            }

            // The count is stored before the early return so callers see zero when nothing was
            // aligned.
            LastAlignModifiedDownpipeCount = modifiedDownpipeIds.Count;
            if (modifiedDownpipeIds.Count == 0) return;

            try
            {
                // Selects the modified downpipes; a failure here is ignored because the parameters
                // are already committed.
                uidoc.Selection.SetElementIds(modifiedDownpipeIds.Distinct().ToList());
            }
            catch { }
        }

        /// <summary>
        /// Rebuilds the wall-projection overlay for the single instance in
        /// RequestedDownpipeAutoWallProjectionRevitElementId, or clears it when the overlay is
        /// disabled or no positive id is queued.
        /// </summary>
        private void ComputeDownpipeAutoWallProjection(UIDocument uidoc, Document doc)
        {
            int activeDpTargetId = RequestedDownpipeAutoWallProjectionRevitElementId;
            if (!GarvetiaConfig.ShowDownpipeAutoWallProjectionDebug || activeDpTargetId <= 0)
            {
                DcRenderCoreServices.ClearDownpipeAutoWallProjectionDebug();
                try { uidoc.RefreshActiveView(); } catch { }
                return;
            }

            // Clearing first means a failed raycast leaves no overlay instead of a stale one from
            // an earlier position.
            DcRenderCoreServices.ClearDownpipeAutoWallProjectionDebug();

            var fi = doc.GetElement(new ElementId((long)activeDpTargetId)) as FamilyInstance;
            if (fi != null)
            {
                View3D raycastView = GetRaycastView3D(doc, uidoc);
                if (raycastView != null
                    && TryComputeDownpipeAutoWallProjection(doc, raycastView, fi, out XYZ pickedPt, out XYZ targetPt, out XYZ wallNormal, out double wallReachFeet, out double _))
                {
                    // The computed bracket angle is discarded; only the reach, the face point, the
                    // offset point and the normal are kept for drawing.
                    DcRenderCoreServices.SetDownpipeAutoWallProjectionDebug(activeDpTargetId, targetPt, pickedPt, wallNormal, wallReachFeet);
                }
            }

            try { uidoc.RefreshActiveView(); } catch { }
        }

        /// <summary>
        /// Rebuilds the floor-projection overlay for RequestedDownpipeProjectionRevitElementId,
        /// drawing a hit point when the downward ray lands and a fixed-length dangling ray when it
        /// does not.
        /// </summary>
        private void ComputeDownpipeAutoProjectionToFloor(UIDocument uidoc, Document doc)
        {
            int activeDpTargetId = RequestedDownpipeProjectionRevitElementId;
            if (!GarvetiaConfig.ShowDownpipeProjectionDebug || activeDpTargetId <= 0)
            {
                DcRenderCoreServices.ClearDownpipeProjectionDebug();
                try { uidoc.RefreshActiveView(); } catch { }
                return;
            }

            DcRenderCoreServices.ClearDownpipeProjectionDebug();

            var fi = doc.GetElement(new ElementId((long)activeDpTargetId)) as FamilyInstance;
            if (fi != null)
            {
                View3D raycastView = GetRaycastView3D(doc, uidoc);
                if (raycastView != null)
                {
                    // The overlay keeps the hit point, which AlignEndHorizontallyByAngle later
                    // reuses to derive Height without raycasting again.
                    if (TryComputeDownpipeAutoProjectionToFloor(
                            doc, raycastView, fi, out XYZ rayStart, out XYZ hitPt, out _))
                    {
                        DcRenderCoreServices.SetDownpipeProjectionDebug(activeDpTargetId, rayStart, hitPt, hitPt);
                    }
                    else if (rayStart != null)
                    {
                        // rayStart is non-null only when the helper got past the location check,
                        // so a failed hit still shows where the ray started and which way it went.
                        XYZ fallbackEnd = rayStart
                            + new XYZ(0, 0, -1).Multiply(DownpipeProjectionFallbackRayLengthFeet);
                        DcRenderCoreServices.SetDownpipeProjectionDebug(
                            activeDpTargetId, rayStart, fallbackEnd, (XYZ)null);
                    }
                }
            }

            try { uidoc.RefreshActiveView(); } catch { }
        }

        /// <summary>
        /// Shared raycast: computes the gooseneck reach and hit point for a downpipe.
        /// Used by both the debug overlay and the Align End function.
        ///
        /// Gooseneck/Reach: uses Gooseneck_Length when present, otherwise Length,
        /// supporting old and new DownpipeAddIn families.
        /// </summary>
        private static bool TryComputeDownpipeAutoProjectionToFloor(
            Document doc,
            View3D rayView,
            FamilyInstance dpFi,
            out XYZ rayStart,
            out XYZ hitPt,
            out double heightFeet,
            double reachFeetOverride = double.NaN)
        {
            // All outputs are reset first so every false return leaves null points and zero
            // height; rayStart is set before the raycast, so on a miss after that point it is
            // still returned.
            rayStart = null;
            hitPt = null;
            heightFeet = 0.0;

            if (dpFi == null || rayView == null) return false;

            // Only point-located instances can be projected; line-based or unplaced instances
            // return false.
            var lp = dpFi.Location as LocationPoint;
            XYZ fixedLocation = lp?.Point;
            if (fixedLocation == null) return false;

            Parameter angleP = dpFi.LookupParameter("Angle");
            double angleRad = (angleP != null && angleP.StorageType == StorageType.Double)
                ? angleP.AsDouble() : 0.0;

            double reachFeet;
            // NaN marks "no override"; any other value, including zero or negative, replaces the
            // parameter reach.
            if (!double.IsNaN(reachFeetOverride))
            {
                reachFeet = reachFeetOverride;
            }
            else
            {
                Parameter lengthP = dpFi.LookupParameter("Gooseneck_Length")
                    ?? dpFi.LookupParameter("Length");
                reachFeet = (lengthP != null && lengthP.StorageType == StorageType.Double)
                    ? lengthP.AsDouble() : 0.0;
            }

            XYZ facing = dpFi.FacingOrientation;
            // The mount direction is the facing angle minus Angle; for example facing (0,1,0)
            // gives 90°, and an Angle of 30° turns the ray to 60° in plan.
            double mountRad = Math.Atan2(facing.Y, facing.X) - angleRad;
            XYZ dir = new XYZ(Math.Cos(mountRad), Math.Sin(mountRad), 0.0).Normalize();

            // The ray starts at the gooseneck end in plan, reach feet from the location along the
            // mount direction, and is lowered by a fixed offset so it starts below the instance's
            // own geometry.
            rayStart = new XYZ(
                fixedLocation.X + dir.X * reachFeet,
                fixedLocation.Y + dir.Y * reachFeet,
                fixedLocation.Z - DownpipeProjectionRayStartZOffsetFeet);

            XYZ down = new XYZ(0.0, 0.0, -1.0);

            // Floors and toposolids are the surfaces the ray may land on.
            var intersector = new ReferenceIntersector(
                new LogicalOrFilter(
                    new ElementClassFilter(typeof(Floor)),
                    new ElementClassFilter(typeof(Toposolid))),
                FindReferenceTarget.Face,
                rayView)
            {
                FindReferencesInRevitLinks = false
            };

            ReferenceWithContext hitCtx = intersector.FindNearest(rayStart, down);
            // A zero proximity means the ray started on a surface, which is treated as no hit.
            if (hitCtx != null && hitCtx.Proximity > 1e-9)
            {
                // The hit is rebuilt from the proximity along the unit down vector; height is
                // measured from the instance location rather than from rayStart, so the fixed Z
                // offset is included.
                hitPt = rayStart + down.Multiply(hitCtx.Proximity);
                heightFeet = Math.Abs(hitPt.Z - fixedLocation.Z);
                return true;
            }

            return false;
        }

        private static bool TryComputeDownpipeAutoWallProjection(
            Document doc,
            View3D rayView,
            FamilyInstance dpFi,
            out XYZ pickedPt,
            out XYZ targetPt,
            out XYZ wallNormal,
            out double reachFeet,
            out double bracketAngleRad)
        {
            // Finds where the mount-direction ray first meets a wall or column face and moves the
            // result onto a plane offset from that face by the downpipe's clearance, returning the
            // plan reach to that point and a matching bracket angle; any degenerate geometry or
            // out-of-range result returns false with reset outputs.
            pickedPt = null;
            targetPt = null;
            wallNormal = null;
            reachFeet = 0.0;
            bracketAngleRad = 0.0;

            if (dpFi == null || rayView == null) return false;

            XYZ fixedLocation = (dpFi.Location as LocationPoint)?.Point;
            if (fixedLocation == null) return false;

            // A missing, non-double or non-positive Height gives zero, so the ray is then cast at
            // the location's own height.
            Parameter heightP = dpFi.LookupParameter("Height");
            double heightFeet = (heightP != null && heightP.StorageType == StorageType.Double && heightP.AsDouble() > 1e-9)
                ? heightP.AsDouble() : 0.0;

            // The ray is cast at half the downpipe height below its location so it meets the wall
            // partway down the pipe.
            XYZ rayOrigin = new XYZ(fixedLocation.X, fixedLocation.Y, fixedLocation.Z - heightFeet * 0.5);

            Parameter angleP = dpFi.LookupParameter("Angle");
            double angleRad = (angleP != null && angleP.StorageType == StorageType.Double) ? angleP.AsDouble() : 0.0;

            XYZ facing = dpFi.FacingOrientation;
            double mountRad = Math.Atan2(facing.Y, facing.X) - angleRad;
            XYZ rayDir = new XYZ(Math.Cos(mountRad), Math.Sin(mountRad), 0.0);
            if (rayDir.GetLength() < 1e-9) return false;
            rayDir = rayDir.Normalize();

            // Walls are matched by class, columns and structural columns by category; Revit links
            // are excluded.
            var filter = new LogicalOrFilter(
                new ElementClassFilter(typeof(Wall)),
                new ElementMulticategoryFilter(new List<BuiltInCategory>
                {
                    BuiltInCategory.OST_Columns,
                    BuiltInCategory.OST_StructuralColumns
                }));

            var intersector = new ReferenceIntersector(filter, FindReferenceTarget.Face, rayView);
            intersector.FindReferencesInRevitLinks = false;

            // FindNearest returns the first face along rayDir; a zero proximity is rejected like a
            // miss.
            ReferenceWithContext hitCtx = intersector.FindNearest(rayOrigin, rayDir);
            if (hitCtx == null || hitCtx.Proximity <= 1e-9) return false;

            Reference hitRef = hitCtx.GetReference();
            if (hitRef == null) return false;

            Element hitElem = doc.GetElement(hitRef.ElementId);
            if (hitElem == null) return false;

            // Only planar faces have one normal to offset from, so curved wall faces make the
            // projection fail.
            GeometryObject hitGeo = hitElem.GetGeometryObjectFromReference(hitRef);
            PlanarFace hitFace = hitGeo as PlanarFace;
            if (hitFace == null) return false;

            // The face point is rebuilt from proximity, and the offset plane point is pushed along
            // the face normal by the clearance.
            XYZ cladHitPt = rayOrigin + rayDir.Multiply(hitCtx.Proximity);
            wallNormal = hitFace.FaceNormal;
            if (wallNormal == null || wallNormal.GetLength() < 1e-9) return false;
            wallNormal = wallNormal.Normalize();

            double selectedOffsetFeet = GetDownpipeAutoWallProjectionOffsetFeet(dpFi);
            // The clearance comes from the cross-section code, the bracket spacer setting and the
            // pipe radius.
            XYZ finalOffsetPt = cladHitPt + wallNormal.Multiply(selectedOffsetFeet);

            // FindNearest already gives the first wall surface along rayDir.
            // The offset plane (wall surface + profile offset) is intersected
            // with the gooseneck/ray line, which also handles tilted walls.
            double rayAlignedOffsetDistance = wallNormal.DotProduct(rayDir);
            if (Math.Abs(rayAlignedOffsetDistance) <= 1e-9) return false;

            // Ray–plane intersection t = n·(P − O) / (n·d). Example: n = (−1,0,0), d = (1,0,0),
            // face 2 ft away and a 0.2 ft clearance give P = O + (1.8,0,0), so t = −1.8 / −1 = 1.8
            // ft.
            double alongDistance = wallNormal.DotProduct(finalOffsetPt - rayOrigin) / rayAlignedOffsetDistance;
            // A non-positive t means the offset plane lies behind the ray origin, as when the
            // clearance exceeds the distance to the face.
            if (alongDistance <= 1e-9) return false;

            targetPt = rayOrigin + rayDir.Multiply(alongDistance);
            // pickedPt is the target moved back onto the face plane; in the example above it lies
            // at 2.0 ft.
            pickedPt = targetPt - wallNormal.Multiply(selectedOffsetFeet);

            // Safety: reject results that are too far away in plan.
            XYZ deltaPlan = new XYZ(pickedPt.X - fixedLocation.X, pickedPt.Y - fixedLocation.Y, 0.0);
            // The check uses the face point, not the target, measured in plan from the instance
            // location.
            if (deltaPlan.GetLength() > DownpipeAutoWallProjectionMaxPlanDistanceFeet) return false;

            // Reach is the plan distance to the target only; the half-height drop of the ray
            // origin does not count, so it matches the horizontal Length parameters it is written
            // to.
            XYZ reachDelta = new XYZ(targetPt.X - fixedLocation.X, targetPt.Y - fixedLocation.Y, 0.0);
            reachFeet = reachDelta.GetLength();
            if (reachFeet < 1e-9) return false;

            // Bracket angle: the wall normal relative to the gutter direction
            // stored on the Downpipe object.
            bracketAngleRad = ComputeDownpipeBracketAngleRadians(dpFi, angleRad, wallNormal);

            return true;
        }

        /// <summary>
        /// Returns the part of the type name before the first underscore, for example
        /// "N85_Standard" gives "N85"; a name starting with an underscore is kept whole, and a null
        /// or blank name yields "N70".
        /// </summary>
        private static string GetDownpipeCrossSectionCode(FamilyInstance dpFi)
        {
            string raw = dpFi?.Symbol?.Name ?? string.Empty;
            int underscore = raw.IndexOf('_');
            if (underscore > 0) raw = raw.Substring(0, underscore);
            return !string.IsNullOrWhiteSpace(raw) ? raw : "N70";
        }

        /// <summary>
        /// Returns the clearance in feet between the face and the pipe centre line: base offset
        /// plus pipe radius, with the spacer thickness subtracted from the base and added back only
        /// when the spacer is on.
        /// </summary>
        private static double GetDownpipeAutoWallProjectionOffsetFeet(FamilyInstance dpFi)
        {
            string code = GetDownpipeCrossSectionCode(dpFi);

            // The base offset excludes the bracket spacer; the spacer thickness
            // is added back only when the spacer is enabled.
            double baseOffsetMm = string.Equals(code, "N85", StringComparison.OrdinalIgnoreCase)
                ? DownpipeAutoWallProjectionBaseOffsetN85Mm
                : DownpipeAutoWallProjectionBaseOffsetN70Mm;
            // With the spacer on, the subtraction and the addition cancel, so the offset is base +
            // radius; with it off, it is base − spacer + radius.
            baseOffsetMm -= DownpipeAutoWallProjectionBracketSpacerOffsetMm;

            bool useBracketSpacer = GetDownpipeBracketSpacerEnabled(dpFi);
            double spacerOffsetMm = useBracketSpacer
                ? DownpipeAutoWallProjectionBracketSpacerOffsetMm
                : 0.0;

            // Any code other than N85, including the "N70" default, uses the N70 base offset and
            // radius.
            double downpipeRadiusMm = string.Equals(code, "N85", StringComparison.OrdinalIgnoreCase)
                ? DownpipeAutoWallProjectionRadiusN85Mm
                : DownpipeAutoWallProjectionRadiusN70Mm;

            // Millimetres to feet, as 304.8 mm make one foot; for example 76.2 mm gives 0.25 ft.
            return (baseOffsetMm + spacerOffsetMm + downpipeRadiusMm) / 304.8;
        }

        /// <summary>
        /// Returns the bracket spacer setting of the gutter run that owns this Revit
        /// family instance. Falls back to the family's Bracket_Spacer parameter, then to true.
        /// </summary>
        private static bool GetDownpipeBracketSpacerEnabled(FamilyInstance dpFi)
        {
            // A null instance and every failed lookup end at true; a Bracket_Spacer parameter
            // without a value reads as 0 and so turns the spacer off.
            if (dpFi == null) return true;
            try
            {
                int revitId = (int)dpFi.Id.Value;
                var downpipe = GutterDataStore.GetDownpipes()
                    .FirstOrDefault(x => x != null && x.RevitFamilyInstanceId == revitId);
                if (downpipe != null && !string.IsNullOrWhiteSpace(downpipe.ParentRunId))
                {
                    var run = GutterDataStore.GetRuns()
                        .FirstOrDefault(r => r != null && r.Id == downpipe.ParentRunId);
                    if (run != null) return run.ShowDownpipeBracketSpacer;
                }
            }
            catch { }

            try
            {
                Parameter spacerP = dpFi.LookupParameter("Bracket_Spacer");
                if (spacerP != null && spacerP.StorageType == StorageType.Integer)
                    return (spacerP.HasValue ? spacerP.AsInteger() : 0) != 0;
            }
            catch { }

            return true;
        }

        /// <summary>
        /// Rotates the downpipe's Angle by the signed plan angle from the stored gutter normal to
        /// the hit face normal, and returns the Angle unchanged when either direction is missing or
        /// has no horizontal part.
        /// </summary>
        private static double ComputeDownpipeBracketAngleRadians(
            FamilyInstance dpFi,
            double downpipeAngleRad,
            XYZ wallNormal)
        {
            if (wallNormal == null) return downpipeAngleRad;

            // Only the plan part of the normal counts; a horizontal face with a vertical normal
            // falls back to the Angle.
            XYZ wallNormalXy = new XYZ(wallNormal.X, wallNormal.Y, 0.0);
            if (wallNormalXy.GetLength() < 1e-9) return downpipeAngleRad;
            wallNormalXy = wallNormalXy.Normalize();

            if (!TryGetDownpipeGutterNormalXy(dpFi, out XYZ gutterNormalXy))
                return downpipeAngleRad;

            // Angle_bracket = downpipe.Angle + angle(gutterNormalXY -> wallNormalXY)
            double bracketAngle = SignedAngleXy(gutterNormalXy, wallNormalXy);
            // Example: gutter normal (1,0), face normal (0,1) gives +π/2; with Angle 3.0 the sum
            // 4.571 is wrapped to −1.712.
            return NormalizeAngleRadians(downpipeAngleRad + bracketAngle);
        }

        /// <summary>
        /// Reads WallDirX and WallDirY from the first downpipe record whose instance id matches and
        /// returns them as a unit plan vector; a zero vector, a missing record or any exception
        /// returns false.
        /// </summary>
        private static bool TryGetDownpipeGutterNormalXy(FamilyInstance dpFi, out XYZ gutterNormalXy)
        {
            gutterNormalXy = null;
            if (dpFi == null) return false;

            try
            {
                int revitId = (int)dpFi.Id.Value;
                var downpipe = GutterDataStore.GetDownpipes()
                    .FirstOrDefault(x => x != null && x.RevitFamilyInstanceId == revitId);
                if (downpipe == null) return false;

                // Direction stored on the downpipe record.
                var xy = new XYZ(downpipe.WallDirX, downpipe.WallDirY, 0.0);
                if (xy.GetLength() < 1e-9) return false;
                gutterNormalXy = xy.Normalize();
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// Expects unit plan vectors; returns the counterclockwise-positive angle from from to to
        /// in (−π, π], for example (1,0) to (0,−1) gives −π/2.
        /// </summary>
        private static double SignedAngleXy(XYZ from, XYZ to)
        {
            double dot = from.DotProduct(to);
            // Clamping keeps the dot product within the unit range that rounding on unit vectors
            // can slightly exceed.
            dot = Math.Max(-1.0, Math.Min(1.0, dot));
            // This is the Z component of the cross product, whose sign gives the turn direction.
            double cross = from.X * to.Y - from.Y * to.X;
            return Math.Atan2(cross, dot);
        }

        /// <summary>
        /// Wraps an angle into [−π, π] by whole turns; for example 4.0 becomes 4.0 − 2π ≈ −2.283,
        /// and ±π stay unchanged.
        /// </summary>
        private static double NormalizeAngleRadians(double angleRad)
        {
            while (angleRad > Math.PI) angleRad -= 2.0 * Math.PI;
            while (angleRad < -Math.PI) angleRad += 2.0 * Math.PI;
            return angleRad;
        }

        /// <summary>
        /// Edit End alignment: casts a ray down from the gooseneck end to the floor
        /// and fits the downpipe Height to the measured distance.
        /// If no hit is found, leave silently.
        /// </summary>
        private void AlignEndHorizontallyByAngle(UIDocument uidoc, Document doc)
        {
            // Unlike the wall alignment, only the current UI selection is used; there is no queued
            // id list.
            string activeRunId = EditModeManager.SelectedRunId;
            if (string.IsNullOrEmpty(activeRunId)) return;

            ICollection<ElementId> currentSelection;
            try { currentSelection = uidoc.Selection.GetElementIds(); }
            catch { return; }
            if (currentSelection == null || currentSelection.Count == 0) return;

            // Candidates are the selected downpipe records of the active run, deduplicated by
            // instance id.
            var selectedRevitIdSet = new HashSet<int>(currentSelection.Select(id => (int)id.Value));

            List<int> downpipeRevitIds = GutterDataStore.GetDownpipes()
                .Where(dp => dp != null
                    && dp.ParentRunId == activeRunId
                    && dp.RevitFamilyInstanceId > 0
                    && selectedRevitIdSet.Contains(dp.RevitFamilyInstanceId))
                .Select(dp => dp.RevitFamilyInstanceId)
                .Distinct()
                .ToList();

            if (downpipeRevitIds.Count == 0) return;

            View3D raycastView = GetRaycastView3D(doc, uidoc);
            if (raycastView == null) return;

            bool batch = GarvetiaConfig.RegeneratePerElement;
            GenerationProgress progress = BeginProgress();
            var modifiedElementIds = new List<ElementId>();
            try
            {
                progress.BeginPhase("Generation_Phase_ConfiguringDownpipes", downpipeRevitIds.Count);

                var prepared = new List<(FamilyInstance fi, double hFeet)>();

                foreach (int revitId in downpipeRevitIds)
                {
                    if (progress.IsCancellationRequested) break;
                    var fi = doc.GetElement(new ElementId((long)revitId)) as FamilyInstance;
                    if (fi == null)
                    {
                        progress.Advance();
                        continue;
                    }

                    var lp = fi.Location as LocationPoint;
                    XYZ fixedLocation = lp?.Point;
                    if (fixedLocation == null)
                    {
                        progress.Advance();
                        continue;
                    }

                    double hFeet;
                    // Reuses the overlay's stored floor hit when it belongs to this instance,
                    // taking the vertical distance from the instance location; otherwise a fresh
                    // downward raycast supplies the height.
                    if (DcRenderCoreServices.DownpipeProjectionRevitId == revitId
                        && DcRenderCoreServices.DownpipeProjectionHitPoint != null)
                    {
                        hFeet = Math.Abs(DcRenderCoreServices.DownpipeProjectionHitPoint.Z - fixedLocation.Z);
                    }
                    else if (!TryComputeDownpipeAutoProjectionToFloor(
                            doc, raycastView, fi,
                            out XYZ _, out XYZ _, out hFeet))
                    {
                        progress.Advance();
                        continue;
                    }

                    // A zero height, from a hit level with the location, would produce a
                    // degenerate pipe and is skipped.
                    if (hFeet < 1e-9)
                    {
                        progress.Advance();
                        continue;
                    }

                    if (batch)
                    {
                        using (Transaction tDp = new Transaction(doc, "Garvetia - Align Downpipe End Horizontally by Angle"))
                        {
                            tDp.Start();
                            // The measured distance is passed through ClampDownpipeHeightFeet
                            // before being written to Height.
                            SetParamSafe(fi, "Height", ClampDownpipeHeightFeet(hFeet));
                            TxTrace.CommitTraced(tDp);
                        }
                        modifiedElementIds.Add(fi.Id);
                    }
                    else
                    {
                        prepared.Add((fi, hFeet));
                    }
                    progress.Advance();
                }

                if (!batch && prepared.Count > 0)
                {
                    using (Transaction tDp = new Transaction(doc, "Garvetia - Align Downpipe End Horizontally by Angle"))
                    {
                        tDp.Start();
                        foreach (var p in prepared)
                        {
                            SetParamSafe(p.fi, "Height", ClampDownpipeHeightFeet(p.hFeet));
                        }
                        // As in the wall alignment, the regeneration phase starts before the
                        // commit that triggers regeneration.
                        progress.BeginPhase("Generation_Phase_Regenerating", 0);
                        TxTrace.CommitTraced(tDp);
                    }
                    modifiedElementIds.AddRange(prepared.Select(p => p.fi.Id));
                }
            }
            finally
            {
                EndProgress(progress);
            }

            // The same counter as the wall alignment is written, so it reflects whichever align
            // command ran last.
            LastAlignModifiedDownpipeCount = modifiedElementIds.Count;
            if (modifiedElementIds.Count == 0) return;

            try
            {
                uidoc.Selection.SetElementIds(modifiedElementIds.Distinct().ToList());
            }
            catch { }
        }
    }
}
