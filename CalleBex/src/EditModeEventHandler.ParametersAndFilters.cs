/*
 * Carries out edit requests that a caller stages in this handler's Requested* properties before
 * the external event runs, and supplies the selection filters used while picking.
 * AlignEndHorizontally sets one downpipe's Height from a picked face. SetDownpipeParam writes a
 * single named parameter to one or many downpipes in one transaction. ApplyRunGeometryDrift
 * applies geometry drift to one run. Length text is parsed as millimetres under the current
 * culture and then the invariant culture, Height is held at 1500 mm or more, and lengths are
 * rounded to whole millimetres. The nested hover filters treat AllowReference as a per-cursor-move
 * hook that draws highlights through DcRenderCoreServices and refreshes the view at a throttled
 * rate.
 */
using System.Diagnostics;
using System.Windows;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Interop;
using System.Windows.Threading;
using Autodesk.Revit.DB;
using Autodesk.Revit.Exceptions;
using OperationCanceledException = Autodesk.Revit.Exceptions.OperationCanceledException;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using DrateNex;

namespace CalleBex
{
    /// <summary>
    /// Handles Revit API calls requested via ExternalEvent.
    /// </summary>
    public partial class EditModeEventHandler : IExternalEventHandler
    {
        public int RequestedComponentRevitElementId { get; set; } = -1;

        public List<string> RequestedRepairComponentIds { get; set; } = new List<string>();
        public int RequestedAttachDownpipeRevitElementId { get; set; } = -1;
        /// <summary>Align downpipe end horizontally: pick face for height, set Height = |face Z − origin Z| (minimum 1500 mm).</summary>
        public int RequestedAlignDownpipeRevitElementId { get; set; } = -1;

        public List<int> RequestedAlignDownpipeRevitElementIds { get; set; } = new List<int>();

        public int RequestedDownpipeProjectionRevitElementId { get; set; } = -1;

        public int RequestedDownpipeAutoWallProjectionRevitElementId { get; set; } = -1;

        /// <summary>
        /// Single-element target for SetDownpipeParam. It is used only when the bulk id list yields
        /// no positive ids. A value of zero or below, including the default -1, means no element.
        /// </summary>
        public int RequestedDownpipeParamRevitElementId { get; set; } = -1;
        /// <summary>Alle te wijzigen afvoeren (bulk edit).</summary>
        public List<int> RequestedDownpipeParamRevitElementIds { get; set; } = new List<int>();

        public double GenerateRunDrainSpacingFeet { get; set; } = GarvetiaConfig.DefaultDrainSpacingFeet;

        /// <summary>Downpipe length parameters, rounded to whole millimetres when written.</summary>
        private static readonly System.Collections.Generic.HashSet<string> DownpipeLengthParamNames =
            new System.Collections.Generic.HashSet<string>(System.StringComparer.Ordinal)
            {
                "Gooseneck_Length",
                "Height",
                "Height_Top segment",
                "Gooseneck_Custom_Height",
                "Connector_1_Height",
                "Connector_2_Height",
            };

        /// <summary>
        /// Reads the requested id and needs a FamilyInstance with a point location. It then asks
        /// the user to pick a face and writes the vertical distance between the picked point and
        /// the instance origin into Height. Example: origin Z 10 ft and picked Z 3 ft give 7 ft
        /// (2133.6 mm), stored as 2134 mm. A pick only 2 ft away (609.6 mm) is raised to 1500 mm.
        /// </summary>
        private void AlignEndHorizontally(UIDocument uidoc, Document doc)
        {
            int revitId = RequestedAlignDownpipeRevitElementId;
            // Ids of zero or below mean no request, so the method returns before any prompt or
            // transaction.
            if (revitId <= 0) return;
            var fi = doc.GetElement(new ElementId((long)revitId)) as FamilyInstance;
            if (fi == null) return;

            // Elements located by a curve, or with no location, give null through the conditional
            // access, and the method stops.
            XYZ downpipeOrigin = (fi.Location as LocationPoint)?.Point;
            if (downpipeOrigin == null) return;

            Reference faceRef;
            try
            {
                // Blocks until the user picks a face. Pressing Esc raises Revit's
                // OperationCanceledException (aliased in the usings), so the method returns before
                // any transaction is opened.
                faceRef = uidoc.Selection.PickObject(
                    ObjectType.Face,
                    new AnyFaceSelectionFilter(),
                    Localization.Strings.Get("Prompt_PickFaceForHeight"));
            }
            catch (OperationCanceledException) { return; }
            if (faceRef == null) return;

            // The stopwatch starts after the pick, so the user's think time is not part of the
            // recorded duration.
            var speed = Stopwatch.StartNew();
            double faceZ = faceRef.GlobalPoint.Z;
            // Abs keeps the height positive whether the picked face is above or below the downpipe
            // origin.
            double newHeight = System.Math.Abs(faceZ - downpipeOrigin.Z);

            var typeIdParam = fi.LookupParameter("Connector_Bottom_Selector");

            using (var t = new Transaction(doc, "Garvetia - Align End Horizontally"))
            {
                t.Start();
                // ClampDownpipeHeightFeet applies the 1500 mm floor and rounds to whole
                // millimetres before SetParamSafe writes the value.
                SetParamSafe(fi, "Height", ClampDownpipeHeightFeet(newHeight));
                TxTrace.CommitTraced(t);
                speed.Stop();
                // Records the elapsed time, the override flag and a modified count of one, so that
                // state reflects this action once the commit has run.
                LastCompletedActionDurationMs = speed.ElapsedMilliseconds;
                _lastCompletedActionDurationOverridden = true;
                LastAlignModifiedDownpipeCount = 1;
            }

            // Selecting the changed element is best effort. Any exception is ignored, so a
            // selection failure leaves the committed height in place.
            try { uidoc.Selection.SetElementIds(new List<ElementId> { fi.Id }); } catch { }

            // Finds the stored downpipe record with this Revit id and makes it the edit-mode
            // selection. If no record matches, the current selection is left unchanged.
            var downpipe = GutterDataStore.GetDownpipes()
                .Find(d => d != null && d.RevitFamilyInstanceId == revitId);
            if (downpipe != null)
                EditModeManager.SelectedComponentId = downpipe.ComponentId;
        }

        /// <summary>
        /// Resolves the target ids, then writes the requested value to each element inside one
        /// transaction, choosing the conversion by the parameter's storage type. For "Angle", each
        /// element also gets a Brackets_Angle derived from its own wall normal. The number of
        /// elements counted as changed is stored in LastSetDownpipeParamModifiedCount.
        /// </summary>
        private void SetDownpipeParam(UIDocument uidoc, Document doc)
        {
            string paramName = RequestedDownpipeParamName;
            // A null value becomes an empty string, so parsing and the String branch never receive
            // null.
            string paramValue = RequestedDownpipeParamValue ?? string.Empty;
            if (string.IsNullOrEmpty(paramName)) return;

            // Auto-projekcija Angle → Brackets_Angle koristi UI 3D view tokom raycast-a; izračunaj je pre transakcije.
            bool isAngle = string.Equals(paramName, "Angle", System.StringComparison.Ordinal);
            // This stays null for any parameter other than Angle, and also when the document has
            // no non-template 3D view. In both cases the wall-projection step below is skipped.
            Autodesk.Revit.DB.View3D raycastView = isAngle
                ? GetRaycastView3D(doc, uidoc)
                : null;

            // Bulk edit: alle te wijzigen afvoeren.
            List<int> ids = (RequestedDownpipeParamRevitElementIds ?? new List<int>())
                .Where(id => id > 0)
                .Distinct()
                .ToList();
            // The bulk list is filtered to distinct positive ids, so [5, -1, 5, 9] becomes [5, 9].
            // Only an empty result falls back to the single-id property.
            if (ids.Count == 0)
            {
                int single = RequestedDownpipeParamRevitElementId;
                if (single > 0) ids.Add(single);
            }
            // The bulk list is reset so a later request does not reuse this selection. The
            // single-id property is not reset here.
            RequestedDownpipeParamRevitElementIds = new List<int>();
            // With no targets, the method returns before opening a transaction and leaves the
            // modified count unchanged.
            if (ids.Count == 0) return;

            int modified = 0;
            // All elements are changed inside one transaction, so the whole bulk edit commits, and
            // undoes, as a unit.
            using (var t = new Transaction(doc, "Garvetia - Set Downpipe Param"))
            {
                t.Start();
                foreach (int revitId in ids)
                {
                    var fi = doc.GetElement(new ElementId((long)revitId)) as FamilyInstance;
                    // Elements that are not family instances, lack the parameter, or have it
                    // read-only are skipped and do not count as modified.
                    if (fi == null) continue;
                    var param = fi.LookupParameter(paramName);
                    if (param == null || param.IsReadOnly) continue;
                    bool applied = false;
                    switch (param.StorageType)
                    {
                        case StorageType.Double:
                            // Length parameters read the text as millimetres, so "2500" or "2500
                            // mm" becomes about 8.2021 ft. Text that does not parse as millimetres
                            // falls back to SetValueString, which reads it in the document's
                            // display units.
                            if (IsDownpipeLengthParam(paramName))
                            {
                                if (TryParseMillimetersToInternalLength(paramValue, out double mm))
                                {
                                    // Only Height has a lower bound here. Entering "1200" stores
                                    // 1500 mm.
                                    if (string.Equals(paramName, "Height", System.StringComparison.Ordinal))
                                        mm = System.Math.Max(
                                            mm,
                                            UnitUtils.ConvertToInternalUnits(1500.0, UnitTypeId.Millimeters));

                                    param.Set(mm);
                                    applied = true;
                                }
                                else applied = param.SetValueString(paramValue);
                            }
                            else if (!param.SetValueString(paramValue))
                            {
                                if (TryParseDoubleFlexible(paramValue, out double dVal))
                                {
                                    param.Set(dVal);
                                    applied = true;
                                }
                            }
                            else applied = true;
                            break;
                        case StorageType.Integer:
                            // Integer values use int.TryParse with the current culture. Text such
                            // as "1.5" leaves the parameter unchanged and not counted.
                            if (int.TryParse(paramValue, out int iVal)) { param.Set(iVal); applied = true; }
                            break;
                        case StorageType.String:
                            // String parameters always take the value, including an empty string.
                            param.Set(paramValue); applied = true;
                            break;
                    }

                    // Angle is bulk: elke gewijzigde afvoer krijgt een eigen Brackets_Angle (per-element).
                    if (isAngle)
                    {
                        // Reads back the angle now stored, in internal units, or the existing
                        // value if the write above did not apply. A non-double parameter gives 0.
                        // The bracket angle starts equal to this angle and is replaced only when a
                        // wall hit supplies a normal.
                        double angleRad = (param.StorageType == StorageType.Double && param.HasValue)
                            ? param.AsDouble()
                            : 0.0;
                        double newBracketAngle = angleRad;
                        if (raycastView != null
                            && TryComputeDownpipeAutoWallProjection(
                                doc,
                                raycastView,
                                fi,
                                out _, out _,
                                out XYZ n, out _, out _))
                        {
                            // The normal n from the wall projection is passed in together with the
                            // downpipe angle to derive this element's bracket angle.
                            newBracketAngle = ComputeDownpipeBracketAngleRadians(fi, angleRad, n);
                        }

                        // SetParamSafe writes Brackets_Angle only if that parameter exists, is
                        // writable and stores a double. The element still counts as modified in
                        // this branch.
                        SetParamSafe(fi, "Brackets_Angle", newBracketAngle);
                        applied = true;
                    }

                    if (applied) modified++;
                }
                TxTrace.CommitTraced(t);
                // The count is published after the commit, so it reflects the elements changed in
                // this transaction.
                LastSetDownpipeParamModifiedCount = modified;
            }
        }

        /// <summary>
        /// Set a Double parameter only if it exists and is not read-only.
        /// </summary>
        private static void SetParamSafe(FamilyInstance fi, string name, double value)
        {
            // The storage-type check keeps a double from being written to integer or string
            // parameters. Missing or read-only parameters are skipped silently.
            var p = fi.LookupParameter(name);
            if (p != null && !p.IsReadOnly && p.StorageType == StorageType.Double)
            {
                // Lengtematen uit DownpipeLengthParamNames strikt rond op hele mm,
                // zoals het Revit-Properties-venster ze toont.
                if (IsDownpipeLengthParam(name))
                    value = RoundFeetToWholeMillimeters(value);

                p.Set(value);
            }
        }

        /// <summary>Height minimaal 1500 mm, afgerond op hele mm.</summary>
        private static double ClampDownpipeHeightFeet(double heightFeet)
        {
            // The floor is applied before rounding. For example, 0.9 ft (274.32 mm) becomes 1500
            // mm, about 4.9213 ft.
            double min = UnitUtils.ConvertToInternalUnits(1500.0, UnitTypeId.Millimeters);
            return RoundFeetToWholeMillimeters(System.Math.Max(heightFeet, min));
        }

        /// <summary>
        /// Rond een lengte af op een hele mm — wat Revit ook netjes toont in het
        /// Properties-venster.
        /// </summary>
        private static double RoundFeetToWholeMillimeters(double lengthFeet)
        {
            // Converts to millimetres, rounds with AwayFromZero, then converts back to feet. With
            // this mode 2132.5 mm becomes 2133 mm, where banker's rounding would give 2132.
            double mm = UnitUtils.ConvertFromInternalUnits(lengthFeet, UnitTypeId.Millimeters);
            return UnitUtils.ConvertToInternalUnits(
                System.Math.Round(mm, System.MidpointRounding.AwayFromZero),
                UnitTypeId.Millimeters);
        }

        /// <summary>True wanneer <paramref name="paramName"/> een lengteparameter van de afvoer is.</summary>
        private static bool IsDownpipeLengthParam(string paramName)
        {
            // Matching is ordinal and case-sensitive, so "height" is not treated as a length
            // parameter.
            return !string.IsNullOrEmpty(paramName)
                && DownpipeLengthParamNames.Contains(paramName);
        }

        /// <summary>Hele of decimale millimeters naar interne voet.</summary>
        private static bool TryParseMillimetersToInternalLength(string text, out double lengthFeet)
        {
            lengthFeet = 0.0;
            if (string.IsNullOrWhiteSpace(text)) return false;
            string working = text.Trim();
            // Only a trailing "mm" is removed, case-insensitively, so " 2500 MM " becomes "2500".
            // Text such as "2.5 m" fails to parse, and the caller falls back to SetValueString.
            if (working.EndsWith("mm", System.StringComparison.OrdinalIgnoreCase))
                working = working.Substring(0, working.Length - 2).Trim();

            if (!TryParseDoubleFlexible(working, out double mm)) return false;
            // The parsed millimetre value is converted to Revit internal feet without rounding.
            lengthFeet = UnitUtils.ConvertToInternalUnits(mm, UnitTypeId.Millimeters);
            return true;
        }

        /// <summary>Eerst huidige cultuur, dan InvariantCulture — punt en komma werken beide.</summary>
        private static bool TryParseDoubleFlexible(string text, out double value)
        {
            // Under a comma-decimal culture, "12,5" parses on this first try. "12.5" fails here
            // because NumberStyles.Float allows no group separators, and then parses as 12.5 under
            // the invariant culture.
            if (double.TryParse(text,
                    System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.CurrentCulture,
                    out value))
                return true;
            return double.TryParse(text,
                System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture,
                out value);
        }

        /// <summary>Actief 3D-beeld voor raycasts; fallback op eerste niet-template 3D-view.</summary>
        private static Autodesk.Revit.DB.View3D GetRaycastView3D(Document doc, UIDocument uidoc)
        {
            // The active view is used when it is a non-template 3D view. Otherwise the first
            // non-template View3D the collector returns is used. The result is null when the
            // document has none, and the null-conditional also covers a null uidoc.
            var av = uidoc?.ActiveView as Autodesk.Revit.DB.View3D;
            if (av != null && !av.IsTemplate) return av;
            return new Autodesk.Revit.DB.FilteredElementCollector(doc)
                .OfClass(typeof(Autodesk.Revit.DB.View3D))
                .Cast<Autodesk.Revit.DB.View3D>()
                .FirstOrDefault(v => !v.IsTemplate);
        }

        private void ApplyRunGeometryDrift(UIDocument uidoc, Document doc)
        {
            // The run id is read and cleared before validation, so each request runs at most once
            // even when it exits early.
            string runId = RequestedApplyRunGeometryDriftRunId;
            RequestedApplyRunGeometryDriftRunId = null;
            if (string.IsNullOrEmpty(runId)) return;

            // Selection, renderer data and the view are refreshed only when EditModeManager
            // reports a positive number of changes for the run.
            if (EditModeManager.ApplyGeometryDriftForRun(doc, runId) > 0)
            {
                EditModeManager.SelectedRunId = runId;
                EditModeManager.RefreshRendererData(true);
                uidoc.RefreshActiveView();
            }
        }

        // ═══ Hover Filter — highlights the hovered edge while picking new edges ═══

        private sealed class PickNewEdgeHoverFilter : ISelectionFilter
        {
            private readonly Document _doc;
            private readonly UIDocument _uidoc;
            private readonly List<GutterRun> _runs;
            /// <summary>
            /// Stable string form of the last reference that passed the depth check. It lets
            /// repeated calls for the same reference skip that check.
            /// </summary>
            private string _lastRefKey;
            /// <summary>
            /// Together with RefreshIntervalMs, limits view refreshes to at most one per 40 ms
            /// while the cursor moves.
            /// </summary>
            private readonly Stopwatch _refreshWatch = Stopwatch.StartNew();
            private const long RefreshIntervalMs = 40;
            /// <summary>
            /// Depth hysteresis: a new reference more than DepthHysteresisFeet farther from the eye
            /// than the last accepted one is ignored, so surfaces behind the highlighted edge do
            /// not steal it.
            /// </summary>
            private double _lastHitDepth = double.MaxValue;
            private const double DepthHysteresisFeet = 0.5;
            /// <summary>
            /// Once the cursor is more than HighlightReleaseFeet from this line, the depth memory
            /// is reset, so an edge at any depth can be highlighted next.
            /// </summary>
            private Line _currentHighlightLine;
            private const double HighlightReleaseFeet = 1.64042;

            public PickNewEdgeHoverFilter(Document doc, UIDocument uidoc, List<GutterRun> runs)
            { _doc = doc; _uidoc = uidoc; _runs = runs; }

            /// <summary>
            /// Candidate elements must have a category whose id, cast to BuiltInCategory, is in the
            /// validator's allowed set. Uncategorised elements are rejected.
            /// </summary>
            public bool AllowElement(Element elem)
            {
                if (elem?.Category == null) return false;
                var bic = (BuiltInCategory)elem.Category.Id.Value;
                return GutterEdgeValidator.AllowedBuiltInCategories.Contains(bic);
            }

            /// <summary>
            /// Revit calls this for each reference under the moving cursor. Every path returns
            /// true, so it never narrows the pick. It only drives the hover highlight: edges that
            /// fail validation are drawn grey, and valid ones get a run colour.
            /// </summary>
            public bool AllowReference(Reference r, XYZ position)
            {
                if (_currentHighlightLine != null
                    && DistanceToSegment(position, _currentHighlightLine.GetEndPoint(0),
                                                    _currentHighlightLine.GetEndPoint(1))
                       > HighlightReleaseFeet)
                { _lastHitDepth = double.MaxValue; _lastRefKey = null; }

                string refKey = r?.ConvertToStableRepresentation(_doc) ?? "";
                bool newElement = refKey != _lastRefKey;
                if (newElement)
                {
                    // Example: with the last accepted depth at 20 ft, a new reference at 20.4 ft
                    // is accepted and becomes the new baseline. One at 20.6 ft returns at once and
                    // leaves the current highlight as it is.
                    double depth = GetDepth(position);
                    if (depth > _lastHitDepth + DepthHysteresisFeet)
                        return true;
                    _lastHitDepth = depth;
                    _lastRefKey = refKey;
                }

                try
                {
                    // Only references that resolve to an Edge give a curve. Faces and other
                    // geometry clear the highlight.
                    var elem = _doc.GetElement(r);
                    var geo = elem?.GetGeometryObjectFromReference(r);
                    var edge = geo as Edge;
                    var curve = edge?.AsCurve();

                    if (curve == null)
                    {
                        _currentHighlightLine = null;
                        DcRenderCoreServices.ClearHoverHighlight();
                        ThrottledRefresh();
                        return true;
                    }

                    XYZ p1 = curve.GetEndPoint(0);
                    XYZ p2 = curve.GetEndPoint(1);
                    // Edges whose endpoints coincide are not turned into a line. The highlight is
                    // cleared without a refresh.
                    if (p1.DistanceTo(p2) < 1e-6)
                    {
                        _currentHighlightLine = null;
                        DcRenderCoreServices.ClearHoverHighlight();
                        return true;
                    }

                    var hoverLine = Line.CreateBound(p1, p2);
                    byte r1, g1, b1;

                    // Any validation failure draws the edge grey (128, 128, 128).
                    if (GutterEdgeValidator.ValidatePick(elem, p1, p2) != GutterEdgeInvalidReason.None)
                    {
                        r1 = g1 = b1 = 128;
                    }
                    else
                    {
                        var color = ResolveValidColor(p1, p2);
                        r1 = color.r; g1 = color.g; b1 = color.b;
                    }

                    _currentHighlightLine = hoverLine;
                    DcRenderCoreServices.SetHoverHighlight(hoverLine, r1, g1, b1);
                    ThrottledRefresh();
                }
                catch { }

                return true;
            }

            /// <summary>
            /// Returns the distance from the 3D view's eye to the point. Outside a 3D view, or on
            /// error, it returns 0, which never exceeds the hysteresis threshold, so the reference
            /// is always accepted.
            /// </summary>
            private double GetDepth(XYZ pt)
            {
                try
                {
                    var view = _uidoc.ActiveView as View3D;
                    if (view != null)
                    {
                        var orient = view.GetOrientation();
                        return orient.EyePosition.DistanceTo(pt);
                    }
                }
                catch { }
                return 0;
            }

            /// <summary>
            /// Calls that arrive inside the interval are dropped rather than queued, so the latest
            /// highlight change shows at the next refresh that passes.
            /// </summary>
            private void ThrottledRefresh()
            {
                if (_refreshWatch.ElapsedMilliseconds < RefreshIntervalMs) return;
                _refreshWatch.Restart();
                try { _uidoc.RefreshActiveView(); } catch { }
            }

            /// <summary>
            /// Projects p onto segment ab and clamps the parameter t to [0, 1]. Example: a=(0,0,0),
            /// b=(10,0,0), p=(12,3,0) gives t=1.2, clamped to 1, and a distance of about 3.606. A
            /// near-zero-length segment returns the distance to a.
            /// </summary>
            private static double DistanceToSegment(XYZ p, XYZ a, XYZ b)
            {
                XYZ ab = b - a;
                double abDot = ab.DotProduct(ab);
                if (abDot < 1e-12) return p.DistanceTo(a);
                double t = (p - a).DotProduct(ab) / abDot;
                t = System.Math.Max(0, System.Math.Min(1, t));
                XYZ proj = a + ab.Multiply(t);
                return p.DistanceTo(proj);
            }

            /// <summary>
            /// Collects the runs that have a stored edge with an endpoint within 0.1 ft of either
            /// hovered endpoint. If exactly one run touches and neither hovered endpoint has two or
            /// more stored edges meeting there, that run's colour is used. Otherwise it returns the
            /// lowest colour index no run uses: with runs at {0, 1, 3}, index 2.
            /// </summary>
            private (byte r, byte g, byte b) ResolveValidColor(XYZ p1, XYZ p2)
            {
                double tol = 0.1;
                var attachedRunIds = new HashSet<string>();
                foreach (var run in _runs)
                {
                    foreach (var edge in GutterDataStore.GetEdges())
                    {
                        if (edge.ParentRunId != run.Id) continue;
                        var s = new XYZ(edge.StartX, edge.StartY, edge.StartZ);
                        var e = new XYZ(edge.EndX, edge.EndY, edge.EndZ);
                        if (s.DistanceTo(p1) < tol || s.DistanceTo(p2) < tol ||
                            e.DistanceTo(p1) < tol || e.DistanceTo(p2) < tol)
                        { attachedRunIds.Add(run.Id); break; }
                    }
                }

                if (attachedRunIds.Count == 1)
                {
                    var existingRunId = attachedRunIds.First();
                    var allEdgesCheck = GutterDataStore.GetEdges();
                    double tolCheckSq = 0.1;
                    // A count of two or more means existing edges already meet at that endpoint,
                    // rather than it being a free run end.
                    bool p1HasNeighbor = CountEdgesTouchingPoint(allEdgesCheck, p1, tolCheckSq) >= 2;
                    bool p2HasNeighbor = CountEdgesTouchingPoint(allEdgesCheck, p2, tolCheckSq) >= 2;

                    if (!p1HasNeighbor && !p2HasNeighbor)
                    {
                        var existingRun = _runs.Find(r => r.Id == existingRunId);
                        if (existingRun != null)
                            return GutterRun.GetBaseColor(existingRun.ColorIndex);
                    }
                }

                var usedColors = new HashSet<int>();
                foreach (var run in _runs) usedColors.Add(run.ColorIndex);
                int color = 0;
                while (usedColors.Contains(color)) color++;
                return GutterRun.GetBaseColor(color);
            }

            /// <summary>
            /// Linear scan over all stored edges. An edge counts once if either of its endpoints
            /// lies within tol of the point.
            /// </summary>
            private static int CountEdgesTouchingPoint(List<GutterEdge> edges, XYZ pt, double tol)
            {
                int count = 0;
                foreach (var e in edges)
                {
                    var sp = new XYZ(e.StartX, e.StartY, e.StartZ);
                    var ep = new XYZ(e.EndX, e.EndY, e.EndZ);
                    if (sp.DistanceTo(pt) < tol || ep.DistanceTo(pt) < tol)
                        count++;
                }
                return count;
            }
        }

        // ═══ Generate Run — hover filter for edges ═══
        private sealed class GutterEdgeHoverFilter : ISelectionFilter
        {
            /// <summary>
            /// The matched edge is the stored GutterEdge nearest the cursor within this distance,
            /// whatever Revit reference lies under the cursor.
            /// </summary>
            private const double HoverToleranceFeet = 3.28084;

            /// <summary>
            /// Holds the last highlighted edge, so the caller can read which stored edge the user
            /// was on after the pick.
            /// </summary>
            public GutterEdge LastMatchedEdge { get; private set; }

            private readonly Document _doc;
            private readonly List<GutterEdge> _gutterEdges;
            private readonly UIDocument _uidoc;
            private string _lastHighlightedId;
            private readonly Stopwatch _refreshWatch = Stopwatch.StartNew();
            private const long RefreshIntervalMs = 40;
            private double _lastHitDepth = double.MaxValue;
            private const double DepthHysteresisFeet = 0.5;
            private const double HighlightReleaseFeet = 1.64042;

            public GutterEdgeHoverFilter(Document doc, List<GutterEdge> gutterEdges, UIDocument uidoc)
            { _doc = doc; _gutterEdges = gutterEdges; _uidoc = uidoc; }

            public bool AllowElement(Element elem)
            {
                if (elem?.Category == null) return false;
                var bic = (BuiltInCategory)elem.Category.Id.Value;
                return GutterEdgeValidator.AllowedBuiltInCategories.Contains(bic);
            }

            /// <summary>
            /// First releases the depth memory when the cursor has moved away from the matched
            /// edge, then applies the depth gate. It then scans all stored edges for the nearest
            /// one. The highlight and LastMatchedEdge change only when the matched id changes. An
            /// empty edge list gives no match and clears the highlight. Every path returns true.
            /// </summary>
            public bool AllowReference(Reference r, XYZ position)
            {
                if (LastMatchedEdge != null)
                {
                    var ls = new XYZ(LastMatchedEdge.StartX, LastMatchedEdge.StartY, LastMatchedEdge.StartZ);
                    var le = new XYZ(LastMatchedEdge.EndX, LastMatchedEdge.EndY, LastMatchedEdge.EndZ);
                    if (DistanceToSegment(position, ls, le) > HighlightReleaseFeet)
                        _lastHitDepth = double.MaxValue;
                }

                double depth = GetDepth(position);
                if (depth > _lastHitDepth + DepthHysteresisFeet) return true;

                GutterEdge best = null;
                double bestDist = double.MaxValue;
                foreach (var edge in _gutterEdges)
                {
                    var start = new XYZ(edge.StartX, edge.StartY, edge.StartZ);
                    var end = new XYZ(edge.EndX, edge.EndY, edge.EndZ);
                    double dist = DistanceToSegment(position, start, end);
                    if (dist < bestDist) { bestDist = dist; best = edge; }
                }

                string newId = (best != null && bestDist <= HoverToleranceFeet) ? best.Id : null;

                if (newId != _lastHighlightedId)
                {
                    _lastHighlightedId = newId;
                    // Depth is remembered only while an edge is matched. With no match it resets
                    // to MaxValue, so the next position at any depth is evaluated.
                    _lastHitDepth = newId != null ? depth : double.MaxValue;

                    if (newId != null)
                    {
                        LastMatchedEdge = best;
                        var start = new XYZ(best.StartX, best.StartY, best.StartZ);
                        var end = new XYZ(best.EndX, best.EndY, best.EndZ);
                        var (red, green, blue) = GutterRun.ColorSelected;
                        // Drawing errors are ignored, so the pick continues without a highlight.
                        try { DcRenderCoreServices.SetHoverHighlight(Line.CreateBound(start, end), red, green, blue); } catch { }
                    }
                    else
                    {
                        LastMatchedEdge = null;
                        DcRenderCoreServices.ClearHoverHighlight();
                    }
                    ThrottledRefresh();
                }
                return true;
            }

            private double GetDepth(XYZ pt)
            {
                try
                {
                    var view = _uidoc.ActiveView as View3D;
                    if (view != null)
                    {
                        var orient = view.GetOrientation();
                        return orient.EyePosition.DistanceTo(pt);
                    }
                }
                catch { }
                return 0;
            }

            private void ThrottledRefresh()
            {
                if (_refreshWatch.ElapsedMilliseconds < RefreshIntervalMs) return;
                _refreshWatch.Restart();
                try { _uidoc.RefreshActiveView(); } catch { }
            }

            private static double DistanceToSegment(XYZ p, XYZ a, XYZ b)
            {
                XYZ ab = b - a;
                double abDot = ab.DotProduct(ab);
                if (abDot < 1e-12) return p.DistanceTo(a);
                double t = (p - a).DotProduct(ab) / abDot;
                t = System.Math.Max(0, System.Math.Min(1, t));
                XYZ proj = a + ab.Multiply(t);
                return p.DistanceTo(proj);
            }
        }

        // ═══ Generate Run — hover filter for drain points ═══
        private sealed class DrainPointHoverFilter : ISelectionFilter
        {
            /// <summary>
            /// Set during hovering to the highlighted drain point, or null, for the caller to read
            /// after the pick.
            /// </summary>
            public DrainPoint LastMatchedDrainPoint { get; private set; }

            private readonly List<DrainPoint> _drainPoints;
            private readonly UIDocument _uidoc;
            private string _lastHighlightedId;
            private readonly Stopwatch _refreshWatch = Stopwatch.StartNew();
            private const long RefreshIntervalMs = 40;
            /// <summary>
            /// Counts consecutive misses. The highlight clears only when this reaches
            /// ClearCountThreshold, which stops brief cursor jitter from flickering it.
            /// </summary>
            private int _clearCount;
            private const int ClearCountThreshold = 4;
            /// <summary>
            /// Two radii: a point is highlighted within SetToleranceFeet. The current point is kept
            /// while it stays nearest and within ClearToleranceFeet.
            /// </summary>
            private const double SetToleranceFeet = 3.28084;
            private const double ClearToleranceFeet = 6.56168;

            public DrainPointHoverFilter(List<DrainPoint> drainPoints, UIDocument uidoc)
            { _drainPoints = drainPoints; _uidoc = uidoc; }

            public bool AllowElement(Element elem)
            {
                if (elem?.Category == null) return false;
                var bic = (BuiltInCategory)elem.Category.Id.Value;
                return GutterEdgeValidator.AllowedBuiltInCategories.Contains(bic);
            }

            /// <summary>
            /// Finds the drain point nearest the cursor by linear scan. Example: the highlighted
            /// point still nearest at 5 ft is kept. At 8 ft, or when another point is nearest but
            /// beyond the set radius, misses one to three keep it and the fourth consecutive miss
            /// clears it. Another point within the set radius takes over at once.
            /// </summary>
            public bool AllowReference(Reference r, XYZ position)
            {
                DrainPoint best = null;
                double bestDist = double.MaxValue;
                foreach (var dp in _drainPoints)
                {
                    var dpPos = new XYZ(dp.X, dp.Y, dp.Z);
                    double dist = position.DistanceTo(dpPos);
                    if (dist < bestDist) { bestDist = dist; best = dp; }
                }

                string newId;
                if (best != null && bestDist <= SetToleranceFeet)
                { newId = best.Id; _clearCount = 0; }
                else if (_lastHighlightedId != null && best != null
                         && best.Id == _lastHighlightedId && bestDist <= ClearToleranceFeet)
                { newId = _lastHighlightedId; _clearCount = 0;
                  // Looks up the record by the kept id, falling back to the nearest point if the
                  // lookup finds nothing.
                  best = _drainPoints.Find(dp => dp.Id == _lastHighlightedId) ?? best; }
                else
                {
                    _clearCount++;
                    newId = (_clearCount < ClearCountThreshold) ? _lastHighlightedId : null;
                }

                if (newId != _lastHighlightedId)
                {
                    _lastHighlightedId = newId;
                    if (newId != null)
                    {
                        LastMatchedDrainPoint = best;
                        DcRenderCoreServices.SetHoverDrainPoint(new XYZ(best.X, best.Y, best.Z));
                    }
                    else
                    {
                        LastMatchedDrainPoint = null;
                        DcRenderCoreServices.ClearHoverDrainPoint();
                    }
                    try
                    {
                        // View refreshes are throttled inline to one per 40 ms, and only when the
                        // highlighted id changes.
                        if (_refreshWatch.ElapsedMilliseconds >= RefreshIntervalMs)
                        { _refreshWatch.Restart(); _uidoc.RefreshActiveView(); }
                    }
                    catch { }
                }
                return true;
            }
        }

        /// <summary>
        /// Lets the user pick whole family instances that are not yet tracked and whose type's
        /// "Type ID" text is in the allowed set. Null sets become empty sets, and an empty allowed
        /// set rejects every element.
        /// </summary>
        private sealed class UntrackedFamilyInstanceFilter : ISelectionFilter
        {
            private readonly HashSet<int> _trackedIds;
            private readonly HashSet<string> _allowedTypeIds;

            public UntrackedFamilyInstanceFilter(HashSet<int> trackedRevitIds, HashSet<string> allowedTypeIds)
            {
                _trackedIds = trackedRevitIds ?? new HashSet<int>();
                _allowedTypeIds = allowedTypeIds ?? new HashSet<string>(System.StringComparer.Ordinal);
            }

            public bool AllowElement(Element elem)
            {
                var fi = elem as FamilyInstance;
                if (fi == null) return false;
                // Tracked ids are compared as int, so the element id is narrowed from its stored
                // value.
                if (_trackedIds.Contains((int)fi.Id.Value)) return false;
                var symbol = fi.Symbol;
                if (symbol == null) return false;
                var typeParam = symbol.LookupParameter("Type ID");
                if (typeParam == null || !typeParam.HasValue) return false;
                var typeId = typeParam.AsString();
                return !string.IsNullOrEmpty(typeId) && _allowedTypeIds.Contains(typeId);
            }

            /// <summary>
            /// Rejecting every reference limits picking to whole elements.
            /// </summary>
            public bool AllowReference(Reference r, XYZ position) => false;
        }

        // ═══ Selection filters ═══

        private sealed class RoofOnlySelectionFilter : ISelectionFilter
        {
            /// <summary>
            /// Only FootPrintRoof passes. Other roof element types are rejected.
            /// </summary>
            public bool AllowElement(Element elem) => elem is FootPrintRoof;
            public bool AllowReference(Reference reference, XYZ position) => false;
        }

        private sealed class WallFaceSelectionFilter : ISelectionFilter
        {
            public bool AllowElement(Element elem)
            {
                if (elem is Wall) return true;
                // An element without a category maps to int.MinValue, which matches neither column
                // category. Walls and both kinds of columns pass, and every reference on them is
                // accepted.
                var bic = (BuiltInCategory)(int)(elem?.Category?.Id?.Value ?? int.MinValue);
                return bic == BuiltInCategory.OST_Columns || bic == BuiltInCategory.OST_StructuralColumns;
            }
            public bool AllowReference(Reference r, XYZ position) => true;
        }

        private sealed class AnyFaceSelectionFilter : ISelectionFilter
        {
            /// <summary>
            /// Accepts every element and reference. AlignEndHorizontally pairs it with
            /// ObjectType.Face, so the user can pick any face as the height target.
            /// </summary>
            public bool AllowElement(Element elem) => true;
            public bool AllowReference(Reference r, XYZ position) => true;
        }
    }
}
