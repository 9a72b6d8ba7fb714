// Stand-in for the Revit API, written from this project's calls (not Autodesk's code).
// References to elements and their faces/edges, and ray casting (ReferenceIntersector).
using System;
using System.Globalization;

namespace Autodesk.Revit.DB
{
    public enum FindReferenceTarget
    {
        Element,
        Mesh,
        Edge,
        Curve,
        Face,
        All,
    }

    public class Reference
    {
        private readonly Element _element;
        private readonly int _index;
        private readonly string _kind;

        public Reference(Element element) { _element = element; }

        internal Reference(Element element, GeometryObject geometryObject, int index, string kind)
        {
            _element = element; GeometryObject = geometryObject; _index = index; _kind = kind;
        }

        internal GeometryObject GeometryObject { get; }

        // The id is read when asked, since geometry may be attached before the element has one.
        public ElementId ElementId => _element?.Id ?? ElementId.InvalidElementId;

        public XYZ GlobalPoint { get; private set; }

        /// <summary>Stand-in only: a copy carrying the point where it was picked or hit.</summary>
        public Reference WithGlobalPoint(XYZ point) =>
            new Reference(_element, GeometryObject, _index, _kind) { GlobalPoint = point };

        // Own format: "<element id>" for an element, "<element id>:<index>:SURFACE|LINEAR" for a
        // face or an edge of its geometry.
        public string ConvertToStableRepresentation(Document document)
        {
            string id = ElementId.Value.ToString(CultureInfo.InvariantCulture);
            return _kind == null ? id : id + ":" + _index.ToString(CultureInfo.InvariantCulture) + ":" + _kind;
        }
    }

    public class ReferenceWithContext
    {
        private readonly Reference _reference;

        internal ReferenceWithContext(Reference reference, double proximity)
        {
            _reference = reference;
            Proximity = proximity;
        }

        public double Proximity { get; }
        public Reference GetReference() => _reference;
    }

    public class ReferenceIntersector
    {
        private readonly ElementFilter _filter;
        private readonly FindReferenceTarget _target;
        private readonly View3D _view;

        public ReferenceIntersector(ElementFilter filter, FindReferenceTarget targetType, View3D view3d)
        {
            _filter = filter;
            _target = targetType;
            _view = view3d;
        }

        public bool FindReferencesInRevitLinks { get; set; }

        // Casts a ray from origin along direction against the faces of the view's document
        // elements that pass the filter; the nearest hit at or ahead of the origin wins.
        public ReferenceWithContext FindNearest(XYZ origin, XYZ direction)
        {
            XYZ dir = direction.Normalize();
            ReferenceWithContext best = null;
            var opts = new Options { ComputeReferences = true };
            foreach (Element e in _view.Document.AllElements)
            {
                if (!_filter.Passes(e)) continue;
                GeometryElement geo = e.get_Geometry(opts);
                if (geo == null) continue;
                foreach (Face f in geo.AllFaces())
                {
                    double? t = f.Cross(origin, dir);
                    if (t == null || t < 0 || (best != null && t >= best.Proximity)) continue;
                    Reference r = _target == FindReferenceTarget.Face && f.Reference != null ? f.Reference : new Reference(e);
                    best = new ReferenceWithContext(r.WithGlobalPoint(origin + dir * t.Value), t.Value);
                }
            }
            return best;
        }
    }
}
