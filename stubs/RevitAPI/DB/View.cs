// Stand-in for the Revit API, written from this project's calls (not Autodesk's code).
// Views, locations and element moves/rotations.
using System;

namespace Autodesk.Revit.DB
{
    /// <summary>
    /// The setters for the sketch plane, display style, location point, location curve and owner
    /// orientation record an undo action through Document.Record, so a rollback restores the old
    /// value. Rotating a location first turns its owner's orientation basis by the same rotation,
    /// and ElementTransformUtils moves or rotates the element and then each sub-component that has
    /// a location.
    /// </summary>
    public enum ViewDetailLevel { Undefined, Coarse, Medium, Fine }

    public enum DisplayStyle
    {
        Undefined, Wireframe, HLR, Shading, ShadingWithEdges, Rendering, Realistic, FlatColors, RealisticWithEdges,
    }

    public class View : Element
    {
        private SketchPlane _sketchPlane;
        private DisplayStyle _displayStyle = DisplayStyle.HLR;

        /// <summary>Stand-in only: a view looking along <paramref name="viewDirection"/> (towards the viewer) with <paramref name="upDirection"/> up.</summary>
        public View(string name, XYZ viewDirection, XYZ upDirection, bool isTemplate = false)
        {
            Name = name;
            ViewDirection = viewDirection.Normalize();
            UpDirection = upDirection.Normalize();
            IsTemplate = isTemplate;
        }

        public bool IsTemplate { get; }
        public XYZ ViewDirection { get; protected set; }
        public XYZ UpDirection { get; protected set; }
        public XYZ RightDirection => UpDirection.CrossProduct(ViewDirection);

        /// <summary>Stand-in only: whether the active work plane is shown.</summary>
        public bool StandInWorkPlaneShown { get; private set; }

        public SketchPlane SketchPlane
        {
            get => _sketchPlane;
            set
            {
                var old = _sketchPlane;
                _sketchPlane = value;
                Document?.Record(this, () => _sketchPlane = old);
            }
        }

        public DisplayStyle DisplayStyle
        {
            get => _displayStyle;
            set
            {
                var old = _displayStyle;
                _displayStyle = value;
                Document?.Record(this, () => _displayStyle = old);
            }
        }

        public void ShowActiveWorkPlane() => StandInWorkPlaneShown = true;
        public void HideActiveWorkPlane() => StandInWorkPlaneShown = false;

        internal override BuiltInCategory CategoryValue => BuiltInCategory.OST_Views;
    }

    public class View3D : View
    {
        private XYZ _eye;

        /// <summary>Stand-in only: a 3D view with its eye at <paramref name="eyePosition"/>, looking along <paramref name="forwardDirection"/>.</summary>
        public View3D(string name, XYZ eyePosition, XYZ upDirection, XYZ forwardDirection, bool isPerspective = false, bool isTemplate = false)
            : base(name, forwardDirection.Negate(), upDirection, isTemplate)
        {
            _eye = eyePosition;
            IsPerspective = isPerspective;
        }

        public bool IsPerspective { get; }

        public ViewOrientation3D GetOrientation() => new ViewOrientation3D(_eye, UpDirection, ViewDirection.Negate());

        public void SetOrientation(ViewOrientation3D orientation)
        {
            _eye = orientation.EyePosition;
            UpDirection = orientation.UpDirection.Normalize();
            ViewDirection = orientation.ForwardDirection.Negate().Normalize();
        }
    }

    public class ViewOrientation3D
    {
        /// <summary>
        /// Accepts any vectors in this stub; Revit's constructor throws when the up and forward
        /// directions are not perpendicular.
        /// </summary>
        public ViewOrientation3D(XYZ eyePosition, XYZ upDirection, XYZ forwardDirection)
        {
            EyePosition = eyePosition;
            UpDirection = upDirection;
            ForwardDirection = forwardDirection;
        }

        public XYZ EyePosition { get; }
        public XYZ UpDirection { get; }
        public XYZ ForwardDirection { get; }
    }

    public abstract class Location
    {
        internal Location(FamilyInstance owner) { Owner = owner; }

        internal FamilyInstance Owner { get; }

        public abstract bool Move(XYZ translation);
        public abstract bool Rotate(Line axis, double angle);

        /// <summary>Turns the owner's orientation about the axis and returns the rotation for the location itself.</summary>
        internal Transform RotateOrientation(Line axis, double angle)
        {
            var rotation = Transform.CreateRotationAtPoint(axis.Direction, angle, axis.Origin);
            var oldOrientation = Owner.Orientation;
            var o = Transform.Identity;
            o.BasisX = rotation.OfVector(oldOrientation.BasisX);
            o.BasisY = rotation.OfVector(oldOrientation.BasisY);
            o.BasisZ = rotation.OfVector(oldOrientation.BasisZ);
            Owner.Orientation = o;
            Owner.Document?.Record(Owner, () => Owner.Orientation = oldOrientation);
            return rotation;
        }
    }

    public class LocationPoint : Location
    {
        private XYZ _point;

        internal LocationPoint(FamilyInstance owner, XYZ point) : base(owner) { _point = point; }

        public XYZ Point
        {
            get => _point;
            set
            {
                var old = _point;
                _point = value ?? throw new ArgumentNullException(nameof(value));
                Owner.Document?.Record(Owner, () => _point = old);
                Owner.SyncElevation();
            }
        }

        /// <summary>Angle of the instance's X axis in the XY plane.</summary>
        public double Rotation
        {
            get
            {
                var x = Owner.Orientation.BasisX;
                return Math.Atan2(x.Y, x.X);
            }
        }

        public override bool Move(XYZ translation)
        {
            Point = _point + translation;
            return true;
        }

        public override bool Rotate(Line axis, double angle)
        {
            var rotation = RotateOrientation(axis, angle);
            Point = rotation.OfPoint(_point);
            return true;
        }
    }

    public class LocationCurve : Location
    {
        private Curve _curve;

        internal LocationCurve(FamilyInstance owner, Curve curve) : base(owner) { _curve = curve; }

        public Curve Curve
        {
            get => _curve;
            set
            {
                var old = _curve;
                _curve = value ?? throw new ArgumentNullException(nameof(value));
                Owner.Document?.Record(Owner, () => _curve = old);
            }
        }

        public override bool Move(XYZ translation)
        {
            // Rebuilds the curve as a straight line between the moved end points, so an arc
            // becomes a line here, unlike Revit, which keeps the curve's shape.
            Curve = Line.CreateBound(_curve.GetEndPoint(0) + translation, _curve.GetEndPoint(1) + translation);
            return true;
        }

        public override bool Rotate(Line axis, double angle)
        {
            var rotation = RotateOrientation(axis, angle);
            // Likewise straightens any curve into a line.
            Curve = Line.CreateBound(rotation.OfPoint(_curve.GetEndPoint(0)), rotation.OfPoint(_curve.GetEndPoint(1)));
            return true;
        }
    }

    public static class ElementTransformUtils
    {
        public static void MoveElement(Document document, ElementId elementToMove, XYZ translation)
        {
            var element = document.GetElement(elementToMove) ?? throw new ArgumentException("The element does not exist.", nameof(elementToMove));
            if (element.Location == null) throw new ArgumentException("The element cannot be moved.", nameof(elementToMove));
            element.Location.Move(translation);
            foreach (var id in (element as FamilyInstance)?.GetSubComponentIds() ?? Array.Empty<ElementId>())
                document.GetElement(id).Location?.Move(translation);
        }

        public static void RotateElement(Document document, ElementId elementToRotate, Line axis, double angle)
        {
            var element = document.GetElement(elementToRotate) ?? throw new ArgumentException("The element does not exist.", nameof(elementToRotate));
            if (element.Location == null) throw new ArgumentException("The element cannot be rotated.", nameof(elementToRotate));
            element.Location.Rotate(axis, angle);
            foreach (var id in (element as FamilyInstance)?.GetSubComponentIds() ?? Array.Empty<ElementId>())
                document.GetElement(id).Location?.Rotate(axis, angle);
        }
    }
}
