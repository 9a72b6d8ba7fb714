using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace CalleBex
{
    /// <summary>
    /// Decides whether an edge may carry a gutter: it must lie on an element of an allowed category
    /// and be horizontal. Every check returns GutterEdgeInvalidReason.None when the edge is valid.
    /// </summary>
    public static class GutterEdgeValidator
    {
        /// <summary>
        /// Roofs and their edge hosts, plus walls, slabs and generic models for edges that are not on
        /// a roof. The pick filters admit only elements of these categories.
        /// </summary>
        public static readonly HashSet<BuiltInCategory> AllowedBuiltInCategories = new HashSet<BuiltInCategory>
        {
            BuiltInCategory.OST_Roofs,
            BuiltInCategory.OST_Fascia,
            BuiltInCategory.OST_Gutter,
            BuiltInCategory.OST_RoofSoffit,
            BuiltInCategory.OST_Walls,
            BuiltInCategory.OST_Floors,
            BuiltInCategory.OST_EdgeSlab,
            BuiltInCategory.OST_GenericModel
        };

        /// <summary>
        /// An edge rising more than this is sloping. Same limit as the roof generator's candidates.
        /// </summary>
        private const double MaxSlopeDeg = 0.5;
        /// <summary>
        /// An edge rising more than this (the rise exceeds the plan length) is vertical rather than
        /// sloping.
        /// </summary>
        private const double VerticalSlopeDeg = 45.0;

        public static GutterEdgeInvalidReason ValidatePick(Element element, XYZ p1, XYZ p2)
        {
            if (!IsAllowedCategory(element))
                return GutterEdgeInvalidReason.InvalidCategory;
            return CheckHorizontal(p1.X, p1.Y, p1.Z, p2.X, p2.Y, p2.Z);
        }

        public static GutterEdgeInvalidReason CheckHorizontal(GutterEdge edge)
        {
            return CheckHorizontal(edge.StartX, edge.StartY, edge.StartZ, edge.EndX, edge.EndY, edge.EndZ);
        }

        /// <summary>
        /// Sets IsInvalid and InvalidReason on every edge. With a document, an edge whose element
        /// still exists but is not of an allowed category is marked InvalidCategory; a missing
        /// element is left to the change tracker.
        /// </summary>
        public static void RevalidateAll(List<GutterEdge> edges, Document doc)
        {
            if (edges == null) return;
            foreach (var edge in edges)
            {
                var reason = CheckHorizontal(edge);
                if (reason == GutterEdgeInvalidReason.None && doc != null && edge.RoofElementId > 0)
                {
                    var element = doc.GetElement(new ElementId((long)edge.RoofElementId));
                    if (element != null && !IsAllowedCategory(element))
                        reason = GutterEdgeInvalidReason.InvalidCategory;
                }
                edge.IsInvalid = reason != GutterEdgeInvalidReason.None;
                edge.InvalidReason = reason;
            }
        }

        public static string GetMessage(GutterEdgeInvalidReason reason)
        {
            switch (reason)
            {
                case GutterEdgeInvalidReason.InvalidCategory:
                    return Localization.Strings.Get("EdgeInvalid_InvalidCategory");
                case GutterEdgeInvalidReason.SlopingEdge:
                    return Localization.Strings.Get("EdgeInvalid_SlopingEdge");
                case GutterEdgeInvalidReason.VerticalEdge:
                    return Localization.Strings.Get("EdgeInvalid_VerticalEdge");
                default:
                    return string.Empty;
            }
        }

        private static bool IsAllowedCategory(Element element)
        {
            if (element?.Category == null) return false;
            return AllowedBuiltInCategories.Contains((BuiltInCategory)element.Category.Id.Value);
        }

        private static GutterEdgeInvalidReason CheckHorizontal(double sx, double sy, double sz, double ex, double ey, double ez)
        {
            double dx = ex - sx, dy = ey - sy, dz = ez - sz;
            double lenXY = Math.Sqrt(dx * dx + dy * dy);
            // A degenerate edge has no slope to judge.
            if (lenXY < 1e-9 && Math.Abs(dz) < 1e-9) return GutterEdgeInvalidReason.None;
            double riseDeg = Math.Atan2(Math.Abs(dz), lenXY) * (180.0 / Math.PI);
            if (riseDeg > VerticalSlopeDeg) return GutterEdgeInvalidReason.VerticalEdge;
            if (riseDeg > MaxSlopeDeg) return GutterEdgeInvalidReason.SlopingEdge;
            return GutterEdgeInvalidReason.None;
        }
    }
}
