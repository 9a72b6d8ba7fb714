// Stand-in for the Revit API, written from this project's calls (not Autodesk's code).
// Planar B-rep pieces: Face, PlanarFace, Edge, their arrays and intersection results.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    /// <summary>
    /// This stub has only three values, while Revit's enum also has Superset, Equal, LeftEmpty,
    /// RightEmpty and BothEmpty.
    /// </summary>
    public enum SetComparisonResult
    {
        Disjoint,
        Overlap,
        Subset,
    }

    public abstract class Face : GeometryObject
    {
        // Loop vertices in the face's own order: outer loop counterclockwise about the outward
        // normal, inner loops clockwise. Edge i of a loop runs from vertex i to vertex i + 1.
        internal readonly List<List<XYZ>> Loops;

        internal Face(List<List<XYZ>> loops, EdgeArrayArray edgeLoops)
        {
            Loops = loops;
            EdgeLoops = edgeLoops;
        }

        public EdgeArrayArray EdgeLoops { get; }
        public Reference Reference { get; internal set; }

        public abstract XYZ ComputeNormal(UV point);
        public abstract BoundingBoxUV GetBoundingBox();
        public abstract IntersectionResult Project(XYZ point);
        public abstract SetComparisonResult Intersect(Curve curve, out IntersectionResultArray results);

        // Parameter t along the unit direction at which the line through origin crosses the face
        // (boundary included), or null when it misses or runs parallel.
        internal abstract double? Cross(XYZ origin, XYZ unitDirection);
    }

    public class PlanarFace : Face
    {
        private const double Tol = 1e-6;
        private readonly List<List<UV>> _uvLoops;

        internal PlanarFace(List<List<XYZ>> loops, EdgeArrayArray edgeLoops) : base(loops, edgeLoops)
        {
            List<XYZ> outer = loops[0];
            FaceNormal = Solid.Newell(outer).Normalize();
            Origin = outer[0];
            XYZ d = outer[1] - outer[0];
            XVector = (d - FaceNormal * d.DotProduct(FaceNormal)).Normalize();
            YVector = FaceNormal.CrossProduct(XVector);
            _uvLoops = loops.Select(l => l.Select(ToUV).ToList()).ToList();
        }

        public XYZ FaceNormal { get; }
        public XYZ Origin { get; }
        public XYZ XVector { get; }
        public XYZ YVector { get; }

        private UV ToUV(XYZ p)
        {
            XYZ d = p - Origin;
            return new UV(d.DotProduct(XVector), d.DotProduct(YVector));
        }

        private XYZ FromUV(UV uv) => Origin + XVector * uv.U + YVector * uv.V;

        public override XYZ ComputeNormal(UV point) => FaceNormal;

        public override BoundingBoxUV GetBoundingBox()
        {
            var all = _uvLoops.SelectMany(l => l).ToList();
            return new BoundingBoxUV(all.Min(p => p.U), all.Min(p => p.V), all.Max(p => p.U), all.Max(p => p.V));
        }

        // The foot of the perpendicular, or null when it falls outside the face.
        public override IntersectionResult Project(XYZ point)
        {
            UV uv = ToUV(point);
            if (!Contains(uv)) return null;
            return new IntersectionResult(FromUV(uv), uv, 0, Math.Abs((point - Origin).DotProduct(FaceNormal)));
        }

        public override SetComparisonResult Intersect(Curve curve, out IntersectionResultArray results)
        {
            results = null;
            var line = curve as Line;
            // Only straight lines are handled in this stub, and any other curve throws; Revit's
            // Face.Intersect accepts arcs, splines and other curves too.
            if (line == null) throw new NotSupportedException("Only lines are supported.");
            XYZ o = line.Origin, d = line.Direction;
            if (Math.Abs(FaceNormal.DotProduct(d)) < 1e-9)
            {
                if (Math.Abs((o - Origin).DotProduct(FaceNormal)) > Tol) return SetComparisonResult.Disjoint;
                // A line lying in the face's plane: compare it in UV against the loops.
                double len = line.IsBound ? line.Length : 1e7;
                UV a = ToUV(line.IsBound ? o : o - d * len), b = ToUV(o + d * len);
                bool overlaps = Contains(a) || Contains(b)
                    || _uvLoops.Any(l => l.Where((p, i) => SegmentsCross(a, b, p, l[(i + 1) % l.Count])).Any());
                return overlaps ? SetComparisonResult.Subset : SetComparisonResult.Disjoint;
            }
            double? t = Cross(o, d);
            if (t == null || (line.IsBound && (t < -Tol || t > line.Length + Tol))) return SetComparisonResult.Disjoint;
            XYZ hit = o + d * t.Value;
            results = new IntersectionResultArray();
            results.Append(new IntersectionResult(hit, ToUV(hit), t.Value, 0));
            return SetComparisonResult.Overlap;
        }

        internal override double? Cross(XYZ origin, XYZ unitDirection)
        {
            double den = FaceNormal.DotProduct(unitDirection);
            if (Math.Abs(den) < 1e-12) return null;
            double t = (Origin - origin).DotProduct(FaceNormal) / den;
            return Contains(ToUV(origin + unitDirection * t)) ? t : (double?)null;
        }

        // Even-odd over all loops, with points on the boundary counted inside.
        private bool Contains(UV p)
        {
            bool inside = false;
            foreach (List<UV> loop in _uvLoops)
            {
                for (int i = 0, j = loop.Count - 1; i < loop.Count; j = i++)
                {
                    UV a = loop[j], b = loop[i];
                    if (DistanceToSegment(p, a, b) <= Tol) return true;
                    if ((a.V > p.V) != (b.V > p.V)
                        && p.U < a.U + (p.V - a.V) * (b.U - a.U) / (b.V - a.V))
                        inside = !inside;
                }
            }
            return inside;
        }

        private static double DistanceToSegment(UV p, UV a, UV b)
        {
            double du = b.U - a.U, dv = b.V - a.V, l2 = du * du + dv * dv;
            double s = l2 < 1e-24 ? 0 : Math.Max(0, Math.Min(1, ((p.U - a.U) * du + (p.V - a.V) * dv) / l2));
            double eu = a.U + s * du - p.U, ev = a.V + s * dv - p.V;
            return Math.Sqrt(eu * eu + ev * ev);
        }

        private static bool SegmentsCross(UV a, UV b, UV c, UV d)
        {
            double Side(UV p, UV q, UV r) => (q.U - p.U) * (r.V - p.V) - (q.V - p.V) * (r.U - p.U);
            return Side(a, b, c) * Side(a, b, d) <= 0 && Side(c, d, a) * Side(c, d, b) <= 0;
        }
    }

    public class Edge : GeometryObject
    {
        private readonly XYZ _p0, _p1;
        private readonly Face[] _faces = new Face[2];

        internal Edge(XYZ p0, XYZ p1) { _p0 = p0; _p1 = p1; }

        internal XYZ Start => _p0;
        internal XYZ End => _p1;

        public Reference Reference { get; internal set; }

        // The curve runs in the direction of face 0's loop.
        public Curve AsCurve() => Line.Between(_p0, _p1);

        public Face GetFace(int index)
        {
            if (index != 0 && index != 1) throw new ArgumentOutOfRangeException(nameof(index));
            return _faces[index];
        }

        internal void AddFace(Face face)
        {
            if (_faces[0] == null) _faces[0] = face;
            else if (_faces[1] == null && _faces[0] != face) _faces[1] = face;
        }
    }

    public class EdgeArray : IEnumerable
    {
        private readonly List<Edge> _items = new List<Edge>();
        public int Size => _items.Count;
        public bool IsEmpty => _items.Count == 0;
        public Edge this[int index] => _items[index];
        public void Append(Edge item) => _items.Add(item);
        public IEnumerator GetEnumerator() => _items.GetEnumerator();
    }

    public class EdgeArrayArray : IEnumerable
    {
        private readonly List<EdgeArray> _items = new List<EdgeArray>();
        public int Size => _items.Count;
        public bool IsEmpty => _items.Count == 0;
        public EdgeArray this[int index] => _items[index];
        public void Append(EdgeArray item) => _items.Add(item);
        public IEnumerator GetEnumerator() => _items.GetEnumerator();
    }

    public class FaceArray : IEnumerable
    {
        private readonly List<Face> _items = new List<Face>();
        public int Size => _items.Count;
        public bool IsEmpty => _items.Count == 0;
        public Face this[int index] => _items[index];
        public void Append(Face item) => _items.Add(item);
        public IEnumerator GetEnumerator() => _items.GetEnumerator();
    }

    public class IntersectionResult
    {
        internal IntersectionResult(XYZ xyz, UV uv, double parameter, double distance)
        {
            XYZPoint = xyz; UVPoint = uv; Parameter = parameter; Distance = distance;
        }

        public XYZ XYZPoint { get; }
        public UV UVPoint { get; }
        public double Parameter { get; }
        public double Distance { get; }
    }

    public class IntersectionResultArray : IEnumerable
    {
        private readonly List<IntersectionResult> _items = new List<IntersectionResult>();
        public int Size => _items.Count;
        public bool IsEmpty => _items.Count == 0;
        public IntersectionResult this[int index] => _items[index];
        public void Append(IntersectionResult item) => _items.Add(item);
        public IEnumerator GetEnumerator() => _items.GetEnumerator();
    }

    public class BoundingBoxUV
    {
        public BoundingBoxUV() { }
        public BoundingBoxUV(double minU, double minV, double maxU, double maxV)
        {
            Min = new UV(minU, minV);
            Max = new UV(maxU, maxV);
        }

        public UV Min { get; set; }
        public UV Max { get; set; }
    }

    public class BoundingBoxXYZ
    {
        public XYZ Min { get; set; }
        public XYZ Max { get; set; }
    }
}
