using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.ExceptionServices;
using Autodesk.Revit.DB;

namespace CalleBex
{
    /// <summary>
    /// Tracks Revit family instances by their gutter-layout ComponentId.
    /// Detects instance-level moves (user direct-dragged a component) and instance deletions
    /// (deleted from the layout without going through the Layout Editor).
    /// </summary>
    public static class ComponentInstanceTracker
    {
        /// <summary>
        /// Tolerance in feet for considering a component "moved" (0.003 ft ≈ 1mm).
        /// </summary>
        public const double MoveToleranceFeet = 0.003;

        /// <summary>
        /// 0.01 rad is about 0.57°, and 0.001 rad is about 0.057°.
        /// </summary>
        public const double RotationToleranceRad       = 0.01;
        public const double AngleParamToleranceRad     = 0.001;
        public const double SlopePercentTolerance      = 0.01;

        // Roll-diff tolerance for flashings (~2.86°).
        public const double FlashingRollToleranceRad   = 0.05;

        public enum ChangeKind
        {
            InstanceMissing,
            PositionDrift,
            /// <summary>
            /// Corner component switched between GARVETIA_Gutter_Corner
            /// (fixed) and GARVETIA_Gutter_Corner_Custom (editable angle).
            /// </summary>
            TypeMismatch
        }

        /// <summary>
        /// A null expectation disables its check. Segments and flashings carry endpoints, while
        /// connectors and downpipes carry only a position.
        /// </summary>
        public sealed class TrackedItem
        {
            public string            ComponentId;
            public int               RevitElementId;
            public GutterComponentType ExpectedComponentType;
            public XYZ               ExpectedPosition;          // Expected insert point / segment midpoint
            public XYZ               ExpectedStart;             // Full start point (with elevation) for segments
            public XYZ               ExpectedEnd;               // Full end point (with elevation) for segments
            public double?           ExpectedStartCutbackFeet;  // v1.1.46: cutback at start end — detects end drags
            public double?           ExpectedEndCutbackFeet;    // v1.1.46: cutback at end end — detects end drags
            public string            Label;
            public string            TypeTag;
            public string            ParentRunId;
            public double?           ExpectedRotationRad;
            public double?           ExpectedAngleInstanceRad;
            public double?           ExpectedSlopePercent;
            public double?           ExpectedStartElevationOffsetFeet;  // v1.1.28
            public double?           ExpectedEndElevationOffsetFeet;    // v1.1.28
            public double?           ExpectedElevationOffsetFeet;       // v1.1.28: for connectors
            /// <summary>
            /// Flashings only. Unit vector to compare against the instance's projected
            /// BasisZ for roll-diff detection. Computed at build time as
            /// normalize(segDir × sideNormal) — the canonical "where the flashing's BasisZ
            /// should land if no roll has been applied". Null for all non-flashing items.
            /// </summary>
            public XYZ               ExpectedRollReference;
        }

        /// <summary>
        /// ActualPosition stays null for InstanceMissing.
        /// </summary>
        public sealed class InstanceChange
        {
            public TrackedItem Item;
            public ChangeKind  Kind;
            public XYZ         ActualPosition;
            public double      OffsetFeet;
        }

        /// <summary>
        /// Compare each tracked item against its current Revit instance state.
        /// Items with a RevitElementId whose element is missing or off-position
        /// are returned as InstanceChange entries.
        /// </summary>
        public static List<InstanceChange> DetectChanges(
            Document doc,
            IEnumerable<TrackedItem> items)
        {
            var changes = new List<InstanceChange>();
            // Null inputs yield an empty list rather than an exception.
            if (doc == null || items == null) return changes;

            foreach (var it in items)
            {
                // Items that were never placed (id ≤ 0) are skipped and never reported as missing.
                if (it == null || it.RevitElementId <= 0) continue;
                var el = doc.GetElement(new ElementId((long)it.RevitElementId));
                if (el == null)
                {
                    changes.Add(new InstanceChange { Item = it, Kind = ChangeKind.InstanceMissing });
                    continue;
                }

                // v1.1.18: for segments, compare endpoints directly (catches CURVE drags)
                if (it.ExpectedStart != null && it.ExpectedEnd != null)
                {
                    var epts = GetInstanceEndpoints(el);
                    if (epts.HasValue)
                    {
                        var (a, b) = epts.Value;

                        // v1.1.53: XY comparison of the endpoints, accepting either
                        // direction of the curve.
                        double dirCutback = System.Math.Max(
                            XyDistance(a, it.ExpectedStart),
                            XyDistance(b, it.ExpectedEnd));
                        double revCutback = System.Math.Max(
                            XyDistance(a, it.ExpectedEnd),
                            XyDistance(b, it.ExpectedStart));
                        // The curve may run either way relative to the layout. Each pairing takes
                        // its worse endpoint, and the better pairing wins. With the layout at
                        // (0,0)→(10,0) and the instance drawn (10,0)→(0,0), the direct pairing
                        // gives 10 and the reversed pairing gives 0, so no drift is reported.
                        double xyDist = System.Math.Min(dirCutback, revCutback);
                        // v1.1.52: also check Z-midpoint drift (fascia Z-adjust moves
                        // both endpoints equally, preserving the XY comparison).
                        double actMidZ = (a.Z + b.Z) * 0.5;
                        double expMidZ = (it.ExpectedStart.Z + it.ExpectedEnd.Z) * 0.5;
                        double zDrift  = System.Math.Abs(actMidZ - expMidZ);
                        // The reported offset is the larger of the plan error and the vertical
                        // error, in feet.
                        double dist    = System.Math.Max(xyDist, zDrift);
                        // The checks run in a fixed order. Position is tested first, and cutback
                        // is tested only when position matches. A cutback hit skips slope and
                        // roll. Slope and roll are independent, so one item can yield two
                        // PositionDrift entries.
                        if (dist > MoveToleranceFeet)
                        {
                            var actualMid = (a + b) * 0.5;
                            changes.Add(new InstanceChange
                            {
                                Item           = it,
                                Kind           = ChangeKind.PositionDrift,
                                ActualPosition = actualMid,
                                OffsetFeet     = dist
                            });
                        }
                        else
                        {
                            // v1.1.46: cutback check — symmetric drags move both endpoints equally,
                            // leaving XY-distance and Z-distance both at ~0. Cutback changes are
                            // the only signal. Read Revit's Start/End cutback params and compare
                            // against what our geometry expects.
                            if (it.ExpectedStartCutbackFeet.HasValue ||
                                it.ExpectedEndCutbackFeet.HasValue)
                            {
                                // A missing cutback parameter reads as 0.0. An expected non-zero
                                // cutback on such an instance is then reported as drift.
                                double actualStart = el.LookupParameter("Start cutback")?.AsDouble() ?? 0.0;
                                double actualEnd   = el.LookupParameter("End cutback")?.AsDouble()   ?? 0.0;
                                // An end with no expected cutback contributes zero, so only the
                                // ends that are set are compared.
                                double startDelta  = it.ExpectedStartCutbackFeet.HasValue
                                    ? System.Math.Abs(actualStart - it.ExpectedStartCutbackFeet.Value) : 0.0;
                                double endDelta    = it.ExpectedEndCutbackFeet.HasValue
                                    ? System.Math.Abs(actualEnd - it.ExpectedEndCutbackFeet.Value) : 0.0;
                                double cbDrift     = System.Math.Max(startDelta, endDelta);
                                if (cbDrift > MoveToleranceFeet)
                                {
                                    var actualMid = (a + b) * 0.5;
                                    changes.Add(new InstanceChange
                                    {
                                        Item           = it,
                                        Kind           = ChangeKind.PositionDrift,
                                        ActualPosition = actualMid,
                                        OffsetFeet     = cbDrift
                                    });
                                    continue;
                                }
                            }

                            // v1.1.100: parameter-based checks for slope and flashing
                            // rotation.

                            // Slope: "Slope percentage" parameter on the gutter family
                            // instance must match SlopePercent / 10 within tolerance.
                            if (it.ExpectedSlopePercent.HasValue)
                            {
                                var slopeParam = el.LookupParameter("Slope percentage");
                                if (slopeParam != null && slopeParam.StorageType == StorageType.Double)
                                {
                                    double actualSlope = slopeParam.AsDouble();
                                    double slopeDelta  = System.Math.Abs(actualSlope - it.ExpectedSlopePercent.Value);
                                    // OffsetFeet carries the slope delta here, so its unit depends
                                    // on which check fired: feet, slope units or radians.
                                    if (slopeDelta > ComponentInstanceTracker.SlopePercentTolerance)
                                    {
                                        var actualMid = (a + b) * 0.5;
                                        changes.Add(new InstanceChange
                                        {
                                            Item = it,
                                            Kind = ChangeKind.PositionDrift,
                                            ActualPosition = actualMid,
                                            OffsetFeet = slopeDelta
                                        });
                                    }
                                }
                            }

                            // Flashing roll: project instance BasisZ onto the plane
                            // perpendicular to the flashing's run axis, compare
                            // against ExpectedRollReference (unrolled reference).
                            // Guard on TypeTag so gutter segments never enter this branch.
                            if (string.Equals(it.TypeTag, "FlashingSegment", System.StringComparison.Ordinal)
                                && it.ExpectedRollReference != null)
                            {
                                var fi = el as FamilyInstance;
                                if (fi != null
                                    && TryGetLineRollDiff(fi, a, b, it.ExpectedRollReference, out double rollDiff)
                                    && rollDiff > FlashingRollToleranceRad)
                                {
                                    var actualMid = (a + b) * 0.5;
                                    changes.Add(new InstanceChange
                                    {
                                        Item = it,
                                        Kind = ChangeKind.PositionDrift,
                                        ActualPosition = actualMid,
                                        OffsetFeet = rollDiff
                                    });
                                }
                            }
                        }
                        // Any item resolved through a curve stops here. Segments whose element has
                        // no curve location fall through to the origin checks below.
                        continue;
                    }
                }

                // Connectors / downpipes: use instance origin vs expected position
                var origin = GetInstanceOrigin(el);
                if (origin != null && it.ExpectedPosition != null)
                {
                    // This flag means at most one change is reported per point-type item. The
                    // first check that fires wins, in this order: position, corner type, rotation,
                    // angle parameter.
                    bool positionHandled = false;

                    double dist = origin.DistanceTo(it.ExpectedPosition);
                    if (dist > MoveToleranceFeet)
                    {
                        changes.Add(new InstanceChange
                        {
                            Item = it,
                            Kind = ChangeKind.PositionDrift,
                            ActualPosition = origin,
                            OffsetFeet = dist
                        });
                        positionHandled = true;
                    }

                    // v1.1.19: type-mismatch detection runs after position drift — a moved
                    // component flows through the position path, while a corner swap
                    // at the same position flows through here.
                    var fiForTypeCheck = el as FamilyInstance;
                    // A corner swap is only reported when the instance has not also moved. A moved
                    // swapped corner is reported as PositionDrift.
                    if (!positionHandled && fiForTypeCheck != null && IsCornerTypeMismatch(it, fiForTypeCheck))
                    {
                        changes.Add(new InstanceChange
                        {
                            Item = it,
                            Kind = ChangeKind.TypeMismatch,
                            ActualPosition = origin,
                            OffsetFeet = 0.0
                        });
                        positionHandled = true;
                    }

                    // Plan rotation: compare the instance's BasisX heading against the
                    // expected connector tangent.
                    if (!positionHandled && it.ExpectedRotationRad.HasValue && fiForTypeCheck != null)
                    {
                        try
                        {
                            var t  = fiForTypeCheck.GetTotalTransform();
                            var bx = t.BasisX;
                            double actualRad = System.Math.Atan2(bx.Y, bx.X);
                            // Normalize the difference to [-π, +π] so a -179.2° Revit placement
                            // matches our +180.8° expected.
                            double rotDiff = System.Math.Abs(NormalizeAngle(actualRad - it.ExpectedRotationRad.Value));
                            if (rotDiff > RotationToleranceRad)
                            {
                                changes.Add(new InstanceChange
                                {
                                    Item = it, Kind = ChangeKind.PositionDrift,
                                    ActualPosition = origin, OffsetFeet = rotDiff
                                });
                                positionHandled = true;
                            }
                        }
                        catch { }
                    }

                    // Parameter-check catches angle-param changes even when rotation works out.
                    if (!positionHandled && it.ExpectedAngleInstanceRad.HasValue && fiForTypeCheck != null)
                    {
                        try
                        {
                            var angleParam = ((Element)fiForTypeCheck).LookupParameter("Angle_Input");
                            if (angleParam != null && angleParam.StorageType == StorageType.Double)
                            {
                                double revitAngleRad = angleParam.AsDouble();
                                // AsDouble returns Revit internal units, so both sides are
                                // radians. Example: 120° is expected as 2.0944 rad, and the
                                // tolerance of 0.001 rad is about 0.057°.
                                double angleParamDiff = System.Math.Abs(revitAngleRad - it.ExpectedAngleInstanceRad.Value);
                                if (angleParamDiff > AngleParamToleranceRad)
                                {
                                    changes.Add(new InstanceChange
                                    {
                                        Item = it, Kind = ChangeKind.PositionDrift,
                                        ActualPosition = origin, OffsetFeet = angleParamDiff
                                    });
                                    positionHandled = true;
                                }
                            }
                        }
                        catch { }
                    }

                    // v1.1.25: Angle_Input vs Angle mismatch on the instance — catches
                    // stale components whose driven angle no longer matches the input.
                    if (!positionHandled && fiForTypeCheck != null)
                    {
                        try
                        {
                            var customStateParam = ((Element)fiForTypeCheck).LookupParameter("Angle_Input");
                            var instanceAngleParam = ((Element)fiForTypeCheck).LookupParameter("Angle");
                            if (customStateParam != null && instanceAngleParam != null &&
                                customStateParam.StorageType == StorageType.Double &&
                                instanceAngleParam.StorageType == StorageType.Double)
                            {
                                double customState = customStateParam.AsDouble();
                                double instanceAngle = instanceAngleParam.AsDouble();
                                double diff = System.Math.Abs(customState - instanceAngle);
                                if (diff > AngleParamToleranceRad)
                                {
                                    changes.Add(new InstanceChange
                                    {
                                        Item = it, Kind = ChangeKind.PositionDrift,
                                        ActualPosition = origin, OffsetFeet = diff
                                    });
                                }
                            }
                        }
                        catch { }
                    }
                }
            }

            return changes;
        }

        public static XYZ GetInstanceOrigin(Element el)
        {
            if (el == null) return null;
            // Point-based locations are tried first. Curve-based ones report their midpoint.
            if (el.Location is LocationPoint lp)
            {
                var p = lp.Point;
                if (el is FamilyInstance fi)
                {
                    double instOffsetFeet = 0.0;
                    var instParam = fi.get_Parameter(BuiltInParameter.INSTANCE_ELEVATION_PARAM);
                    if (instParam != null && instParam.StorageType == StorageType.Double)
                        instOffsetFeet = instParam.AsDouble();

                    // Offsets below 1e-9 ft are treated as zero.
                    if (System.Math.Abs(instOffsetFeet) > 1e-9)
                    {
                        Level lvl = null;
                        var lvlId = fi.LevelId;
                        // When the instance has no direct level, the level is taken from the
                        // family-level or schedule-level parameter. Without a level the offset is
                        // never applied.
                        if (lvlId == null || lvlId.Value <= 0)
                        {
                            var lvlProp = fi.get_Parameter(BuiltInParameter.FAMILY_LEVEL_PARAM)
                                       ?? fi.get_Parameter(BuiltInParameter.SCHEDULE_LEVEL_PARAM);
                            if (lvlProp != null) lvlId = lvlProp.AsElementId();
                        }
                        if (lvlId != null && lvlId.Value > 0)
                            lvl = fi.Document.GetElement(lvlId) as Level;
                        // The offset is added only when the point sits exactly at its level's
                        // elevation, meaning the offset is not yet included in it. Example: level
                        // at 10 ft, point Z 10, offset 2.5, result Z 12.5. A point already off the
                        // level is returned unchanged.
                        if (lvl != null && System.Math.Abs(p.Z - lvl.Elevation) < 1e-6)
                            return new XYZ(p.X, p.Y, p.Z + instOffsetFeet);
                    }
                }
                return p;
            }
            if (el.Location is LocationCurve lc && lc.Curve != null)
            {
                var mid = (lc.Curve.GetEndPoint(0) + lc.Curve.GetEndPoint(1)) * 0.5;
                double instOffsetFeet = 0.0;
                if (el is FamilyInstance fi)
                {
                    var instParam = fi.get_Parameter(BuiltInParameter.INSTANCE_ELEVATION_PARAM);
                    if (instParam != null && instParam.StorageType == StorageType.Double)
                        instOffsetFeet = instParam.AsDouble();
                }
                // Curve-based instances always get the elevation offset added to the midpoint Z,
                // with no level test.
                return new XYZ(mid.X, mid.Y, mid.Z + instOffsetFeet);
            }
            return null;
        }

        /// <summary>
        /// v1.1.18: Returns the world-space start / end of a segment instance's curve.
        /// Used by DetectChanges to catch CURVE drags (which change the endpoints directly,
        /// without translating the bbox center).
        /// </summary>
        public static (XYZ a, XYZ b)? GetInstanceEndpoints(Element el)
        {
            if (el == null) return null;
            if (!(el.Location is LocationCurve lc) || lc.Curve == null) return null;
            XYZ rawA = lc.Curve.GetEndPoint(0);
            XYZ rawB = lc.Curve.GetEndPoint(1);
            // Add the instance elevation offset to get world coords.
            double instOffsetFeet = 0.0;
            if (el is FamilyInstance fi)
            {
                var instParam = fi.get_Parameter(BuiltInParameter.INSTANCE_ELEVATION_PARAM);
                if (instParam != null && instParam.StorageType == StorageType.Double)
                    instOffsetFeet = instParam.AsDouble();
            }
            // Both endpoints are raised by the same offset, so the instance elevation parameter
            // shifts the Z-midpoint check but not the XY check.
            var a = new XYZ(rawA.X, rawA.Y, rawA.Z + instOffsetFeet);
            var b = new XYZ(rawB.X, rawB.Y, rawB.Z + instOffsetFeet);
            return (a, b);
        }

        /// <summary>
        /// XY-only Euclidean distance between two points — used by plan-drag detection
        /// to ignore height deltas (Z-adjust, slope) and fire only on plan-position drags.
        /// </summary>
        private static double XyDistance(XYZ p, XYZ q)
        {
            double dx = p.X - q.X, dy = p.Y - q.Y;
            return System.Math.Sqrt(dx * dx + dy * dy);
        }

        /// <summary>
        /// Normalize an angle in radians to the range [-π, +π].
        /// </summary>
        private static double NormalizeAngle(double a)
        {
            while (a > Math.PI)   a -= 2 * Math.PI;
            while (a < -Math.PI)  a += 2 * Math.PI;
            return a;
        }

        /// <summary>
        /// v1.1.24: Compute rotation of a flashing instance around the run axis,
        /// given the line geometry and an expected reference vector that defines
        /// the unrolled orientation.
        /// </summary>
        /// <returns>
        /// rollDiff: angle in radians [0, π/2] between the instance's projected
        /// BasisZ on the run-axis-perpendicular plane and the expected reference.
        /// Sign-agnostic — does not know which direction the user rolled.
        /// Returns false if the inputs are degenerate (zero-length, parallel,
        /// or missing) — caller should treat as "no roll detected".
        /// </returns>
        private static bool TryGetLineRollDiff(
            FamilyInstance fi, XYZ lineStart, XYZ lineEnd,
            XYZ expectedReference, out double rollDiff)
        {
            rollDiff = 0.0;
            if (fi == null || lineStart == null || lineEnd == null || expectedReference == null)
                return false;

            XYZ runAxis = (lineEnd - lineStart);
            if (runAxis == null || runAxis.IsZeroLength()) return false;
            runAxis = runAxis.Normalize();

            // Build the unrolled reference on the run-perpendicular plane.
            XYZ expectedOnPlane = ProjectPerpendicular(expectedReference, runAxis);
            // A reference parallel to the run axis projects to zero length. That case returns
            // false, so no roll is reported.
            if (expectedOnPlane == null || expectedOnPlane.IsZeroLength()) return false;
            expectedOnPlane = expectedOnPlane.Normalize();

            // Read instance BasisZ from the family's total transform — this carries
            // the current rotation. Project it the same way before comparing.
            XYZ instanceZ;
            try { instanceZ = fi.GetTotalTransform().BasisZ; }
            catch { return false; }

            XYZ instanceOnPlane = ProjectPerpendicular(instanceZ, runAxis);
            // An instance whose BasisZ lies along the run axis cannot be compared, so no roll is
            // reported.
            if (instanceOnPlane == null || instanceOnPlane.IsZeroLength()) return false;
            instanceOnPlane = instanceOnPlane.Normalize();

            // Angle between the two unit vectors on the plane. abs() so a roll in
            // either direction yields the same magnitude — we don't know which way
            // the user rolled, only that something is off.
            double cos = expectedOnPlane.DotProduct(instanceOnPlane);
            // Rounding can push the dot product of two unit vectors just past ±1, and Acos would
            // then return NaN. The clamp keeps it in range.
            if (cos > 1.0) cos = 1.0;
            if (cos < -1.0) cos = -1.0;
            // abs(cos) folds the result into [0, π/2], so the sign of the roll is lost and a 180°
            // flip reads as zero. A 3° roll gives cos ≈ 0.99863 and a rollDiff of ≈ 0.0524 rad,
            // which exceeds the 0.05 threshold. A 2.5° roll gives ≈ 0.0436 rad and is ignored.
            rollDiff = System.Math.Acos(System.Math.Abs(cos));
            return true;
        }

        /// <summary>
        /// Project v onto the plane perpendicular to unit axis. Returns null when
        /// v or axis is missing or the axis has zero length.
        /// </summary>
        private static XYZ ProjectPerpendicular(XYZ v, XYZ axis)
        {
            if (v == null || axis == null || axis.IsZeroLength()) return null;
            double dot = v.DotProduct(axis);
            // The projection is v − (v·axis)·axis, which is only correct for a unit axis. Callers
            // normalize first.
            return v - axis.Multiply(dot);
        }

        /// <summary>
        /// True when an existing corner component's family type disagrees with
        /// what the layout DB expects at this position.
        ///
        /// Expected type comes from <c>ExpectedAngleInstanceRad</c>: set for the
        /// custom family (which carries its own angle as a param), null for the
        /// fixed family.
        /// Actual type is read from the placed FamilyInstance's family Name.
        ///
        /// Returns false when either side is missing or non-corner — those cases
        /// flow through the normal position-drift detection.
        /// </summary>
        private static bool IsCornerTypeMismatch(TrackedItem it, FamilyInstance fi)
        {
            if (it == null || fi == null || fi.Symbol == null) return false;

            // Only applies to corner trackers.
            if (it.ExpectedComponentType != GutterComponentType.GutterAngleConnector &&
                it.ExpectedComponentType != GutterComponentType.GutterNegativeAngleConnector)
                return false;

            // A corner expects the custom family exactly when BuildItemsFromRuns set an angle,
            // that is, for a non-standard angle.
            bool expectedIsCustom = it.ExpectedAngleInstanceRad.HasValue;

            // An unrecognized family gives no verdict, so no mismatch is reported.
            if (!TryGetCornerFamilyCustomState(fi, out bool actualIsCustom))
                return false;

            return actualIsCustom != expectedIsCustom;
        }

        /// <summary>
        /// Resolve a placed corner FamilyInstance's family name to the custom-or-
        /// fixed flavour. Returns false when the instance isn't a corner we
        /// recognize (wrong family, missing symbol, etc.) so the caller can
        /// bail rather than fire a spurious mismatch alert.
        /// Lookup chain: family.Name → FamilyLibrary.All typeId match via the
        /// "Type ID" param.
        /// </summary>
        private static bool TryGetCornerFamilyCustomState(FamilyInstance fi, out bool isCustom)
        {
            isCustom = false;
            if (fi == null || fi.Symbol == null) return false;

            // Direct family-name match wins — no library walk needed for the common case.
            string familyName = fi.Symbol.Family?.Name ?? string.Empty;
            // Family names are matched case-insensitively. Type IDs below are matched ordinally.
            if (string.Equals(familyName, "GARVETIA_Gutter_Corner_Custom",
                              StringComparison.OrdinalIgnoreCase))
            {
                isCustom = true;
                return true;
            }

            if (string.Equals(familyName, "GARVETIA_Gutter_Corner",
                              StringComparison.OrdinalIgnoreCase))
            {
                isCustom = false;
                return true;
            }

            // Fallback: walk FamilyLibrary by Type ID. Different variants of the
            // same family can share a display name in Revit's palette but carry
            // distinct Type ID parameters, so this gives us the precise variant.
            var typeIdParam = fi.Symbol.LookupParameter("Type ID");
            if (typeIdParam != null && typeIdParam.HasValue
                && typeIdParam.StorageType == StorageType.String)
            {
                string typeId = typeIdParam.AsString();
                if (!string.IsNullOrWhiteSpace(typeId))
                {
                    // When several library entries share a type ID, the first one decides. An
                    // entry with any other role gives no verdict.
                    var match = FamilyLibrary.All.FirstOrDefault(s => string.Equals(
                        s.TypeId ?? string.Empty, typeId, StringComparison.Ordinal));
                    if (match != null)
                    {
                        if (match.Role == FamilyRole.GutterCornerCustom) { isCustom = true; return true; }
                        if (match.Role == FamilyRole.GutterCornerFixed)  { isCustom = false; return true; }
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Public bridge to the connector tangent computation used by
        /// <see cref="BuildItemsFromRuns"/>.
        /// </summary>
        public static XYZ ComputeConnectorTangentPublic(GutterConnectorBase c, GutterRun run)
            => ComputeConnectorTangent(c, run);

        /// <summary>
        /// Compute the plan-view direction of the leg attached to a connector,
        /// which is the heading a component at this position is expected to face.
        ///
        /// End-type components prefer the outgoing leg; all others prefer the
        /// incoming leg, falling back to the other one when missing.
        /// </summary>
        private static XYZ ComputeConnectorTangent(GutterConnectorBase c, GutterRun run)
        {
            if (run?.Segments == null || run.Segments.Count == 0) return null;
            string id = c.ComponentId;
            // Only the first segment ending or starting at the connector is used.
            var connectedIn = run.Segments.FirstOrDefault(s => s.EndConnectorId == id);
            var connectedOut = run.Segments.FirstOrDefault(s => s.StartConnectorId == id);
            XYZ tangentIn  = connectedIn  != null ? FlatDirCt(connectedIn) : null;
            XYZ tangentOut = connectedOut != null ? FlatDirCt(connectedOut) : null;
            var rt = c.ComponentType;
            // End pieces face their outgoing leg and all other connectors face their incoming leg.
            // Each falls back to the other leg.
            if (rt == GutterComponentType.GutterEndConnector)
                return tangentOut ?? tangentIn;
            return tangentIn ?? tangentOut;
        }

        private static XYZ FlatDirCt(GutterSegment s)
        {
            // Only plan direction matters, so Z is dropped. A zero-length segment gives no
            // tangent.
            double dx = s.EndX - s.StartX, dy = s.EndY - s.StartY;
            var d = new XYZ(dx, dy, 0);
            return d.IsZeroLength() ? (XYZ)null : d.Normalize();
        }

        /// <summary>Build TrackedItems from in-memory GutterRun list.</summary>
        public static List<TrackedItem> BuildItemsFromRuns(IEnumerable<GutterRun> runs)
        {
            var list = new List<TrackedItem>();
            if (runs == null) return list;
            // Grouping keeps the first edge of each duplicated Id, so ToDictionary cannot throw on
            // duplicate keys.
            var edgesById = GutterDataStore.GetEdges()
                .Where(e => e != null && !string.IsNullOrWhiteSpace(e.Id))
                .GroupBy(e => e.Id)
                .ToDictionary(g => g.Key, g => g.First());

            foreach (var r in runs)
            {
                if (r == null) continue;

                if (r.Connectors != null)
                {
                    foreach (var c in r.Connectors.OfType<GutterConnectorBase>())
                    {
                        if (c == null) continue;
                        var tangent = ComputeConnectorTangent(c, r);
                        // Atan2 gives a heading in (-π, π], in radians from +X.
                        double? rotRad = (tangent != null && !tangent.IsZeroLength())
                            ? (double?)System.Math.Atan2(tangent.Y, tangent.X)
                            : null;

                        double? angleInstRad = null;
                        if (c.ComponentType == GutterComponentType.GutterAngleConnector ||
                            c.ComponentType == GutterComponentType.GutterNegativeAngleConnector)
                        {
                            // A corner that is neither connector subtype defaults to 90°, which
                            // counts as standard and leaves the angle null.
                            double rawAngle = (c as GutterAngleConnector)?.AngleDegrees
                                           ?? (c as GutterNegativeAngleConnector)?.AngleDegrees
                                           ?? 90.0;
                            // The clamp holds the angle to 60..179°. Example: 45° becomes 60°,
                            // expected as 1.0472 rad. The standard test below uses the raw angle,
                            // not the clamped one.
                            double pipeAngle = System.Math.Max(60.0, System.Math.Min(179.0, rawAngle));
                            // 90°/135° route through their respective fixed families.
                            // Only non-standard angles use the custom family's angle param.
                            bool isStandard = System.Math.Abs(rawAngle - 90.0) < 0.01
                                           || System.Math.Abs(rawAngle - 135.0) < 0.01;
                            if (!isStandard)
                                angleInstRad = pipeAngle * System.Math.PI / 180.0;
                        }

                        list.Add(new TrackedItem
                        {
                            ComponentId    = c.ComponentId,
                            RevitElementId = c.RevitElementId,
                            ExpectedComponentType = c.ComponentType,
                            ExpectedPosition = new XYZ(c.X, c.Y, c.Z + c.ElevationOffsetFeet),
                            Label          = c.ComponentType.ToString(),
                            TypeTag        = c.ComponentType.ToString(),
                            ParentRunId    = r.Id,
                            ExpectedRotationRad       = rotRad,
                            ExpectedAngleInstanceRad  = angleInstRad,
                            ExpectedElevationOffsetFeet = c.ElevationOffsetFeet
                        });
                    }
                }

                if (r.Segments != null)
                {
                    foreach (var s in r.Segments)
                    {
                        if (s == null) continue;
                        double sz = s.StartZ + s.StartElevationOffsetFeet;
                        var a = new XYZ(s.StartX, s.StartY, sz);
                        // Both expected endpoints use the start Z plus the start elevation offset.
                        // The expected midpoint Z compared in DetectChanges is therefore that
                        // single value, whatever EndZ holds.
                        var b = new XYZ(s.EndX, s.EndY, sz);
                        var mid = (a + b) * 0.5;
                        list.Add(new TrackedItem
                        {
                            ComponentId    = s.ComponentId,
                            RevitElementId = s.RevitElementId,
                            ExpectedPosition = mid,
                            ExpectedStart = a,
                            ExpectedEnd = b,
                            ExpectedStartCutbackFeet = s.StartCutbackFeet,
                            ExpectedEndCutbackFeet   = s.EndCutbackFeet,
                            ExpectedSlopePercent = s.SlopePercent / 10.0,
                            ExpectedStartElevationOffsetFeet = s.StartElevationOffsetFeet,
                            ExpectedEndElevationOffsetFeet   = s.EndElevationOffsetFeet,
                            Label          = "Segment",
                            TypeTag        = "Segment",
                            ParentRunId    = r.Id
                        });
                    }
                }

                // v1.1.24: flashings are tracked alongside other run geometry. Their
                // ExpectedRollReference is the unrolled reference vector (normalize of
                // segDir × sideNormal). DetectChanges compares against the live instance's
                // BasisZ projected onto the run-perpendicular plane; rollDiff > 0.05 rad
                // (~2.86°) means the component was rolled.
                if (r.FlashingSegments != null)
                {
                    foreach (var f in r.FlashingSegments)
                    {
                        if (f == null) continue;
                        // Flashing endpoints use their own Z values with no elevation offset.
                        var a = new XYZ(f.StartX, f.StartY, f.StartZ);
                        var b = new XYZ(f.EndX, f.EndY, f.EndZ);
                        var mid = (a + b) * 0.5;

                        // Reference direction = unrolled expected pose.
                        var refDir = XYZ.BasisZ;
                        if (!string.IsNullOrWhiteSpace(f.ParentEdgeId)
                            && edgesById.TryGetValue(f.ParentEdgeId, out var refEdge))
                        {
                            XYZ segDir = (b - a);
                            if (segDir != null && !segDir.IsZeroLength())
                            {
                                segDir = segDir.Normalize();
                                // The side normal is flattened to plan before the cross product.
                                var sideN = new XYZ(refEdge.RoofSideNormalX, refEdge.RoofSideNormalY, 0);
                                if (!sideN.IsZeroLength())
                                {
                                    sideN = sideN.Normalize();
                                    var candidate = segDir.CrossProduct(sideN);
                                    if (candidate != null && !candidate.IsZeroLength())
                                        refDir = candidate.Normalize();
                                }
                            }
                        }

                        list.Add(new TrackedItem
                        {
                            ComponentId    = f.ComponentId,
                            RevitElementId = f.RevitElementId,
                            ExpectedPosition = mid,
                            ExpectedStart  = a,
                            ExpectedEnd    = b,
                            ExpectedRollReference = refDir,
                            Label          = "Flashing",
                            TypeTag        = "FlashingSegment",
                            ParentRunId    = r.Id
                        });
                    }
                }
            }
            return list;
        }

        /// <summary>Build TrackedItems from in-memory Downpipe list.</summary>
        public static List<TrackedItem> BuildItemsFromDownpipes(IEnumerable<Downpipe> downpipes)
        {
            var list = new List<TrackedItem>();
            if (downpipes == null) return list;
            foreach (var dp in downpipes)
            {
                if (dp == null) continue;
                // The tuple is read as X, Y, Z in feet. Only the position is expected, and no
                // rotation, angle or type is checked.
                var pt = dp.ExpectedInsertPosition;
                list.Add(new TrackedItem
                {
                    ComponentId    = dp.ComponentId,
                    RevitElementId = dp.RevitFamilyInstanceId,
                    ExpectedPosition = new XYZ(pt.Item1, pt.Item2, pt.Item3),
                    Label          = dp.DisplayLabel,
                    TypeTag        = "Downpipe",
                    ParentRunId    = dp.ParentRunId
                });
            }
            return list;
        }
    }
}
