// Stand-in for the Revit API, written from this project's calls (not Autodesk's code).
// Solid: a closed planar B-rep whose adjacent faces share Edge instances; built by the
// stand-in-only factories CreateFromPolygons / CreateFromFaces / CreateExtrusion.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public class Solid : GeometryObject
    {
        private const double VertexTol = 1e-6;

        private Solid() { }

        public FaceArray Faces { get; } = new FaceArray();
        public EdgeArray Edges { get; } = new EdgeArray();

        // Divergence theorem over the outward-oriented loops.
        public double Volume =>
            Faces.Cast<Face>().SelectMany(f => f.Loops).Sum(l => l[0].DotProduct(Newell(l)) / 6.0);

        /// <summary>Stand-in only: a closed solid from planar polygons (one loop per face). The
        /// polygons may be given in any winding; faces are turned to point outward. Polygons that
        /// meet along an edge (matching endpoints) share one Edge.</summary>
        public static Solid CreateFromPolygons(IList<IList<XYZ>> polygons) =>
            CreateFromFaces(polygons.Select(p => (IList<IList<XYZ>>)new List<IList<XYZ>> { p }).ToList());

        /// <summary>Stand-in only: as CreateFromPolygons, each face given as loops: the outer loop
        /// first, then its holes.</summary>
        public static Solid CreateFromFaces(IList<IList<IList<XYZ>>> faces)
        {
            var pool = new List<XYZ>();
            var fl = new List<List<List<int>>>();
            foreach (IList<IList<XYZ>> face in faces)
            {
                var loops = new List<List<int>>();
                foreach (IList<XYZ> loop in face)
                {
                    var idx = new List<int>();
                    foreach (XYZ p in loop)
                    {
                        int i = pool.FindIndex(q => q.DistanceTo(p) < VertexTol);
                        if (i < 0) { i = pool.Count; pool.Add(p); }
                        if (idx.Count == 0 || idx[idx.Count - 1] != i) idx.Add(i);
                    }
                    if (idx.Count > 1 && idx[0] == idx[idx.Count - 1]) idx.RemoveAt(idx.Count - 1);
                    if (idx.Count >= 3) loops.Add(idx);
                }
                if (loops.Count == 0) continue;
                // Holes wind against the outer loop.
                XYZ n = Newell(loops[0].Select(i => pool[i]).ToList());
                foreach (List<int> hole in loops.Skip(1))
                    if (Newell(hole.Select(i => pool[i]).ToList()).DotProduct(n) > 0) hole.Reverse();
                fl.Add(loops);
            }

            // Uses of each undirected edge: (face, walked from lower to higher vertex index).
            var uses = new Dictionary<(int, int), List<(int face, bool up)>>();
            IEnumerable<(int a, int b)> Sides(List<List<int>> loops) =>
                loops.SelectMany(l => l.Select((a, i) => (a, l[(i + 1) % l.Count])));
            (int, int) Key(int a, int b) => a < b ? (a, b) : (b, a);
            for (int f = 0; f < fl.Count; f++)
                foreach (var (a, b) in Sides(fl[f]))
                {
                    if (!uses.TryGetValue(Key(a, b), out var list)) uses[Key(a, b)] = list = new List<(int, bool)>();
                    list.Add((f, a < b));
                }

            // Neighbours must walk a shared edge in opposite directions; then each connected part
            // is turned so that its volume is positive (normals outward).
            var flip = new bool?[fl.Count];
            double LoopVolume(List<int> l) => pool[l[0]].DotProduct(Newell(l.Select(i => pool[i]).ToList())) / 6.0;
            for (int s = 0; s < fl.Count; s++)
            {
                if (flip[s] != null) continue;
                flip[s] = false;
                var part = new List<int> { s };
                for (int q = 0; q < part.Count; q++)
                {
                    int f = part[q];
                    foreach (var (a, b) in Sides(fl[f]))
                        foreach (var (g, up) in uses[Key(a, b)])
                            if (flip[g] == null)
                            {
                                flip[g] = up == ((a < b) ^ flip[f].Value);
                                part.Add(g);
                            }
                }
                double vol = part.Sum(f => (flip[f].Value ? -1 : 1) * fl[f].Sum(LoopVolume));
                if (vol < 0) part.ForEach(f => flip[f] = !flip[f]);
            }

            var solid = new Solid();
            var edges = new Dictionary<(int, int), Edge>();
            for (int f = 0; f < fl.Count; f++)
            {
                if (flip[f].Value) fl[f].ForEach(l => l.Reverse());
                var edgeLoops = new EdgeArrayArray();
                foreach (List<int> loop in fl[f])
                {
                    var ea = new EdgeArray();
                    for (int i = 0; i < loop.Count; i++)
                    {
                        int a = loop[i], b = loop[(i + 1) % loop.Count];
                        if (!edges.TryGetValue(Key(a, b), out Edge e))
                        {
                            edges[Key(a, b)] = e = new Edge(pool[a], pool[b]);
                            solid.Edges.Append(e);
                        }
                        ea.Append(e);
                    }
                    edgeLoops.Append(ea);
                }
                var face = new PlanarFace(fl[f].Select(l => l.Select(i => pool[i]).ToList()).ToList(), edgeLoops);
                foreach (EdgeArray ea in edgeLoops)
                    foreach (Edge e in ea)
                        e.AddFace(face);
                solid.Faces.Append(face);
            }
            return solid;
        }

        /// <summary>Stand-in only: a prism swept from a planar base polygon along offset.</summary>
        public static Solid CreateExtrusion(IList<XYZ> profile, XYZ offset)
        {
            var polys = new List<IList<XYZ>> { profile.ToList(), profile.Select(p => p + offset).ToList() };
            for (int i = 0; i < profile.Count; i++)
            {
                XYZ a = profile[i], b = profile[(i + 1) % profile.Count];
                polys.Add(new List<XYZ> { a, b, b + offset, a + offset });
            }
            return CreateFromPolygons(polys);
        }

        internal Solid Transformed(Transform transform) =>
            CreateFromFaces(Faces.Cast<Face>()
                .Select(f => (IList<IList<XYZ>>)f.Loops.Select(l => (IList<XYZ>)l.Select(transform.OfPoint).ToList()).ToList())
                .ToList());

        // Twice the area times the unit normal (right-hand rule over the loop).
        internal static XYZ Newell(IList<XYZ> loop)
        {
            XYZ sum = XYZ.Zero;
            for (int i = 0; i < loop.Count; i++)
                sum += loop[i].CrossProduct(loop[(i + 1) % loop.Count]);
            return sum;
        }
    }
}
