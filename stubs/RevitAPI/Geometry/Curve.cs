// Stand-in for the Revit API, written from this project's calls (not Autodesk's code).
// GeometryObject, curves (Line) and surfaces (Plane).
using System;

namespace Autodesk.Revit.DB
{
    /// <summary>
    /// Empty in this stub, unlike Revit's GeometryObject, which carries members such as
    /// GraphicsStyleId and Visibility.
    /// </summary>
    public abstract class GeometryObject
    {
    }

    public abstract class Curve : GeometryObject
    {
        public abstract bool IsBound { get; }
        public abstract double Length { get; }
        public abstract XYZ GetEndPoint(int index);
        public abstract Curve CreateTransformed(Transform transform);
    }

    public class Line : Curve
    {
        // Revit's ShortCurveTolerance in feet.
        internal const double ShortCurveTolerance = 0.00256026455729167;

        private readonly XYZ _start, _end;
        private readonly bool _bound;

        private Line(XYZ origin, XYZ direction, XYZ end, bool bound)
        {
            _start = origin; _end = end; _bound = bound; Direction = direction;
        }

        internal static Line Between(XYZ p0, XYZ p1) => new Line(p0, (p1 - p0).Normalize(), p1, true);

        public static Line CreateBound(XYZ endpoint1, XYZ endpoint2)
        {
            if (endpoint1.DistanceTo(endpoint2) < ShortCurveTolerance)
                throw new ArgumentException("Curve length is too small for Revit's tolerance.");
            return Between(endpoint1, endpoint2);
        }

        public static Line CreateUnbound(XYZ origin, XYZ direction)
        {
            if (direction.IsZeroLength())
                throw new ArgumentException("The direction is zero.");
            return new Line(origin, direction.Normalize(), null, false);
        }

        public XYZ Origin => _start;
        public XYZ Direction { get; }
        public override bool IsBound => _bound;
        public override double Length => _bound ? _start.DistanceTo(_end) : double.PositiveInfinity;

        public override XYZ GetEndPoint(int index)
        {
            if (!_bound) throw new InvalidOperationException("The curve is unbound.");
            if (index != 0 && index != 1) throw new ArgumentOutOfRangeException(nameof(index));
            return index == 0 ? _start : _end;
        }

        public override Curve CreateTransformed(Transform transform) =>
            _bound
                ? Between(transform.OfPoint(_start), transform.OfPoint(_end))
                : new Line(transform.OfPoint(_start), transform.OfVector(Direction).Normalize(), null, false);
    }

    public abstract class Surface
    {
    }

    public class Plane : Surface
    {
        private Plane(XYZ normal, XYZ origin)
        {
            Normal = normal.Normalize();
            Origin = origin;
            // XVec is any unit vector in the plane; YVec completes a right-handed frame.
            XYZ seed = Math.Abs(Normal.Z) < 0.9 ? XYZ.BasisZ : XYZ.BasisX;
            XVec = seed.CrossProduct(Normal).Normalize();
            YVec = Normal.CrossProduct(XVec);
        }

        public static Plane CreateByNormalAndOrigin(XYZ normal, XYZ origin)
        {
            if (normal.IsZeroLength())
                throw new ArgumentException("The normal is zero.");
            return new Plane(normal, origin);
        }

        public XYZ Normal { get; }
        public XYZ Origin { get; }
        public XYZ XVec { get; }
        public XYZ YVec { get; }
    }
}
