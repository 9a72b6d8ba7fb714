/*
 * Builds an offset polyline for a gutter run from its oriented connector edges. Each edge's in and
 * out points are shifted horizontally along the edge's right-hand perpendicular and lowered by a
 * vertical amount, and neighbouring edges meet at mitred corners. Compute fills an OffsetChain
 * with vertices, per-edge normals, per-edge offset endpoints, segment lengths and cumulative
 * lengths. The chain's arc-length queries then map a normalized run parameter to a point or to a
 * segment and local fraction, and EdgeParamToRunParam maps back. ToSegments turns the vertices
 * into point pairs and closes the loop for closed chains.
 */
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace CalleBex
{
    /// <summary>
    /// Pure offset-chain computation for a gutter run. The "middle" of the
    /// gutter is computed from the original oriented connector geometry
    /// expanded outward by HorizontalOffsetFeet (normal offset) and dropped
    /// below by VerticalOffsetFeet, with open runs extended at each end by
    /// StartExtensionFeet / EndExtensionFeet.
    /// </summary>
    internal static class GutterRunOffsetBuilder
    {
        /// <summary>
        /// Result of Compute; the length tables are filled last and must be complete before any of
        /// the query methods are called.
        /// </summary>
        internal class OffsetChain
        {
            /// <summary>
            /// An open chain holds N+1 points (offset start, N-1 mitred corners, offset end); a
            /// closed chain holds N mitred corners, where vertex i joins edge i-1 and edge i.
            /// </summary>
            public System.Collections.Generic.List<XYZ> Vertices { get; set; } = new System.Collections.Generic.List<XYZ>();
            public bool IsClosed { get; set; }
            /// <summary>
            /// Unit horizontal normals, one per original edge, with no Z component.
            /// </summary>
            public System.Collections.Generic.List<XYZ> Outwards { get; set; } = new System.Collections.Generic.List<XYZ>();        // per original edge
            /// <summary>
            /// The offset in and out points of each original edge, without mitring and without the
            /// end extensions.
            /// </summary>
            public System.Collections.Generic.List<XYZ> EdgeInOffsets { get; set; } = new System.Collections.Generic.List<XYZ>();    // per original edge
            public System.Collections.Generic.List<XYZ> EdgeOutOffsets { get; set; } = new System.Collections.Generic.List<XYZ>();
            /// <summary>
            /// One length per chain segment, which is N entries for both open and closed chains, so
            /// segment i runs along original edge i.
            /// </summary>
            public System.Collections.Generic.List<double> SegmentLengths { get; set; } = new System.Collections.Generic.List<double>();    // per vertex-pair
            /// <summary>
            /// Arc length at the start of each segment; an open chain gets one extra trailing entry
            /// equal to TotalLength.
            /// </summary>
            public System.Collections.Generic.List<double> CumOffsetLengths { get; set; } = new System.Collections.Generic.List<double>();
            public double TotalLength { get; set; }

            /// <summary>
            /// Point at parameter <paramref name="tEdge"/> on the original oriented edge
            /// <paramref name="edgeIndex"/>, pushed along its outward normal by
            /// HorizontalOffsetFeet and dropped by VerticalOffsetFeet.
            /// </summary>
            public XYZ ProjectOnEdge(int edgeIndex, double tEdge)
            {
                // Clamping keeps the point within the offset edge's own extent, so tEdge 0.5 gives
                // the midpoint of EdgeInOffsets and EdgeOutOffsets.
                if (tEdge < 0.0) tEdge = 0.0;
                if (tEdge > 1.0) tEdge = 1.0;
                var a = EdgeInOffsets[edgeIndex];
                var b = EdgeOutOffsets[edgeIndex];
                return new XYZ(
                    a.X + (b.X - a.X) * tEdge,
                    a.Y + (b.Y - a.Y) * tEdge,
                    a.Z + (b.Z - a.Z) * tEdge);
            }

            /// <summary>
            /// Convert an (edgeIndex, tEdge) pair to the equivalent <see cref="TryEvaluateRunParam"/> t.
            /// </summary>
            public double EdgeParamToRunParam(int edgeIndex, double tEdge)
            {
                // A zero-length chain maps every edge parameter to 0, which avoids dividing by
                // TotalLength.
                if (TotalLength <= 1e-12) return 0.0;
                if (tEdge < 0.0) tEdge = 0.0;
                if (tEdge > 1.0) tEdge = 1.0;
                // Example: segments of 10 and 30 feet give a total of 40, so edge 1 at tEdge 0.5
                // gives s = 10 + 15 = 25 and a run parameter of 0.625.
                double s = CumOffsetLengths[edgeIndex] + tEdge * SegmentLengths[edgeIndex];
                return s / TotalLength;
            }

            /// <summary>
            /// Point at run-parameter t in [0,1]. False if the chain is degenerate.
            /// </summary>
            public bool TryEvaluateRunParam(double t, out XYZ position)
            {
                position = null;
                // An empty or zero-length chain has no point to return, so the caller gets false
                // and a null position.
                if (TotalLength <= 1e-12 || SegmentLengths.Count == 0) return false;
                if (t < 0.0) t = 0.0;
                if (t > 1.0) t = 1.0;

                double target = t * TotalLength;
                int numEdges = SegmentLengths.Count;
                int N = Vertices.Count;

                for (int i = 0; i < numEdges; i++)
                {
                    double segStart = CumOffsetLengths[i];
                    double segEnd = segStart + SegmentLengths[i];
                    bool isLast = (i == numEdges - 1);
                    // The 1e-9 tolerance resolves a target on a segment boundary to the earlier
                    // segment, and isLast absorbs rounding past the end. Example: segments of 10
                    // and 30 feet with t 0.625 give a target of 25, which skips segment 0 and
                    // gives localT (25-10)/30 = 0.5 on segment 1.
                    if (target <= segEnd + 1e-9 || isLast)
                    {
                        double segLen = SegmentLengths[i];
                        // A zero-length segment returns its start vertex instead of dividing by
                        // zero.
                        double localT = segLen > 1e-12 ? (target - segStart) / segLen : 0.0;
                        if (localT < 0.0) localT = 0.0;
                        if (localT > 1.0) localT = 1.0;
                        var A = Vertices[i];
                        // The modulo wraps the closing segment of a closed chain back to vertex 0.
                        var B = Vertices[(i + 1) % N];
                        position = new XYZ(
                            A.X + (B.X - A.X) * localT,
                            A.Y + (B.Y - A.Y) * localT,
                            A.Z + (B.Z - A.Z) * localT);
                        return true;
                    }
                }
                return false;
            }

            /// <summary>
            /// Runs the same segment search as TryEvaluateRunParam but returns the segment index
            /// and local fraction, which is the inverse of EdgeParamToRunParam on the same tables.
            /// </summary>
            public bool TryFindEdgeAt(double t, out int edgeIndex, out double tEdge)
            {
                edgeIndex = 0;
                tEdge = 0.0;
                if (TotalLength <= 1e-12 || SegmentLengths.Count == 0) return false;
                if (t < 0.0) t = 0.0;
                if (t > 1.0) t = 1.0;
                double target = t * TotalLength;
                int numEdges = SegmentLengths.Count;
                for (int i = 0; i < numEdges; i++)
                {
                    double segStart = CumOffsetLengths[i];
                    double segEnd = segStart + SegmentLengths[i];
                    bool isLast = (i == numEdges - 1);
                    if (target <= segEnd + 1e-9 || isLast)
                    {
                        double segLen = SegmentLengths[i];
                        double localT = segLen > 1e-12 ? (target - segStart) / segLen : 0.0;
                        if (localT < 0.0) localT = 0.0;
                        if (localT > 1.0) localT = 1.0;
                        edgeIndex = i; tEdge = localT;
                        return true;
                    }
                }
                return false;
            }
        }


        internal static OffsetChain Compute(GutterRun run, System.Collections.Generic.List<GutterRunMetrics.OrientedEdge> oriented, bool isClosed)
        {
            // A null run gives an empty chain that records only the closed flag.
            if (run == null)
                return new OffsetChain { IsClosed = isClosed };
            return Compute(run, oriented, isClosed, run.HorizontalOffsetFeet, run.VerticalOffsetFeet);
        }

        /// <summary>
        /// Compute the offset chain from the original connector points with the
        /// given normal-offset (<paramref name="hOverride"/>) and vertical-drop
        /// (<paramref name="vOverride"/>), ignoring the run's stored offset fields.
        /// </summary>
        internal static OffsetChain Compute(GutterRun run, System.Collections.Generic.List<GutterRunMetrics.OrientedEdge> oriented,
                                            bool isClosed, double hOverride, double vOverride)
        {
            var chain = new OffsetChain { IsClosed = isClosed };
            // Empty input leaves every list empty and TotalLength at 0, so the chain's queries
            // return false or 0.
            if (run == null || oriented == null || oriented.Count == 0)
                return chain;

            double hOff = hOverride;
            double vOff = vOverride;

            // Per-end extension amounts (along-edge, applied to the FIRST /
            // LAST edge only). Stored on the run as StartExtensionFeet and
            // EndExtensionFeet. Closed runs ignore both — there are no end
            // caps to extend.
            double endExtensionStart = isClosed ? 0.0 : run.StartExtensionFeet;
            double endExtensionEnd   = isClosed ? 0.0 : run.EndExtensionFeet;

            int N = oriented.Count;
            var inPts = new XYZ[N];
            var outPts = new XYZ[N];
            var tangents = new XYZ[N];
            var outwards = new XYZ[N];

            for (int i = 0; i < N; i++)
            {
                var e = oriented[i];
                GutterRunMetrics.GetInPoint(e, out var ix, out var iy, out var iz);
                GutterRunMetrics.GetOutPoint(e, out var ox, out var oy, out var oz);
                inPts[i] = new XYZ(ix, iy, iz);
                outPts[i] = new XYZ(ox, oy, oz);

                // The tangent uses only X and Y, which keeps the outward normal horizontal; a
                // zero-length edge falls back to BasisX.
                double dx = (ox - ix), dy = (oy - iy);
                double mag = Math.Sqrt(dx * dx + dy * dy);
                tangents[i] = mag > 1e-12 ? new XYZ(dx / mag, dy / mag, 0) : XYZ.BasisX;
                // The normal is (y, -x), so a tangent of (1,0) gives an outward of (0,-1).
                outwards[i] = new XYZ(tangents[i].Y, -tangents[i].X, 0); // right perpendicular
            }

            // Miter: each chain vertex lands on the intersection of the two adjacent
            // edges' translated lines (in-point pushed out along the outward).
            if (isClosed)
            {
                for (int i = 0; i < N; i++)
                {
                    // For i = 0 the previous edge wraps to N-1, so the first vertex mitres the
                    // closing corner.
                    int prev = (i - 1 + N) % N, next = i;
                    chain.Vertices.Add(Miter(inPts, outwards, tangents, prev, next, inPts[i], hOff, vOff));
                }
            }
            else
            {
                // An open start has no neighbour to mitre with, so the first edge's in point is
                // offset and then pulled back along its tangent by the start extension.
                var startPt = OffsetEndpoint(inPts[0], outwards[0], hOff, vOff);
                if (Math.Abs(endExtensionStart) > 1e-12)
                    startPt = new XYZ(startPt.X - endExtensionStart * tangents[0].X, startPt.Y - endExtensionStart * tangents[0].Y, startPt.Z);
                chain.Vertices.Add(startPt);

                // Vertex i is the corner between edge i-1 and edge i, placed at edge i's in point.
                for (int i = 1; i < N; i++)
                {
                    chain.Vertices.Add(Miter(inPts, outwards, tangents, i - 1, i, inPts[i], hOff, vOff));
                }

                var lastPt = OffsetEndpoint(outPts[N - 1], outwards[N - 1], hOff, vOff);
                if (Math.Abs(endExtensionEnd) > 1e-12)
                    lastPt = new XYZ(lastPt.X + endExtensionEnd * tangents[N - 1].X, lastPt.Y + endExtensionEnd * tangents[N - 1].Y, lastPt.Z);
                chain.Vertices.Add(lastPt);
            }

            for (int i = 0; i < N; i++)
            {
                chain.Outwards.Add(outwards[i]);
                var ie = inPts[i];
                var oe = outPts[i];
                // Uses the same horizontal shift and vertical drop as the vertices, so these
                // endpoints lie on the lines the mitres intersect.
                chain.EdgeInOffsets.Add(new XYZ(ie.X + hOff * outwards[i].X, ie.Y + hOff * outwards[i].Y, ie.Z - vOff));
                // EdgeOutOffsets uses the ORIGINAL edge outPts (not the
                // extended chain endpoint), so ProjectOnEdge works on the
                // edge's line in its true extent.
                chain.EdgeOutOffsets.Add(new XYZ(oe.X + hOff * outwards[i].X, oe.Y + hOff * outwards[i].Y, oe.Z - vOff));
            }

            int vertexCount = chain.Vertices.Count;
            // A closed chain has one segment per vertex, which includes the closing segment.
            int numEdges = isClosed ? vertexCount : vertexCount - 1;
            double cum = 0.0;
            for (int i = 0; i < numEdges; i++)
            {
                var A = chain.Vertices[i];
                var B = chain.Vertices[(i + 1) % vertexCount];
                double d = A.DistanceTo(B);
                chain.SegmentLengths.Add(d);
                chain.CumOffsetLengths.Add(cum);
                cum += d;
            }
            // The extra entry lets index N of CumOffsetLengths give the open chain's end length.
            if (!isClosed && vertexCount > 0)
                chain.CumOffsetLengths.Add(cum);
            chain.TotalLength = cum;

            return chain;
        }

        internal static System.Collections.Generic.List<(XYZ A, XYZ B)> ToSegments(OffsetChain chain)
        {
            // A null chain, or fewer than two vertices, gives an empty list.
            var segs = new System.Collections.Generic.List<(XYZ, XYZ)>();
            if (chain?.Vertices == null) return segs;
            int n = chain.Vertices.Count;
            if (n < 2) return segs;

            if (chain.IsClosed)
            {
                // The last pair joins the final vertex back to vertex 0.
                for (int i = 0; i < n; i++)
                    segs.Add((chain.Vertices[i], chain.Vertices[(i + 1) % n]));
            }
            else
            {
                for (int i = 0; i + 1 < n; i++)
                    segs.Add((chain.Vertices[i], chain.Vertices[i + 1]));
            }
            return segs;
        }

        /// <summary>
        /// The corner is solved in XY only; its Z is the original vertex Z minus v.
        /// </summary>
        private static XYZ Miter(XYZ[] inPts, XYZ[] outwards, XYZ[] tangents, int iA, int iB, XYZ originalVertex, double h, double v)
        {
            // Points on the two translated (offset) lines.
            var p1 = new XYZ(inPts[iA].X + h * outwards[iA].X,
                             inPts[iA].Y + h * outwards[iA].Y, 0);
            var p2 = new XYZ(inPts[iB].X + h * outwards[iB].X,
                             inPts[iB].Y + h * outwards[iB].Y, 0);

            double dA_x = tangents[iA].X, dA_y = tangents[iA].Y;
            double dB_x = tangents[iB].X, dB_y = tangents[iB].Y;
            // This is the 2D cross product of the tangents, and a value near zero means the
            // adjacent edges are parallel.
            double denom = dA_x * dB_y - dA_y * dB_x;

            double cx, cy;
            if (Math.Abs(denom) < 1e-9)
            {
                // Parallel adjacent edges: offset the original vertex by h
                // along the normalized sum of the two outward normals.
                double sumX = outwards[iA].X + outwards[iB].X;
                double sumY = outwards[iA].Y + outwards[iB].Y;
                double sumMag = Math.Sqrt(sumX * sumX + sumY * sumY);
                // Opposite normals, from an edge that reverses direction, sum to zero, so the
                // first edge's outward is used at unit length.
                if (sumMag < 1e-12) { sumX = outwards[iA].X; sumY = outwards[iA].Y; sumMag = 1.0; }
                cx = originalVertex.X + h * sumX / sumMag;
                cy = originalVertex.Y + h * sumY / sumMag;
            }
            else
            {
                double dx = p2.X - p1.X, dy = p2.Y - p1.Y;
                // Solves p1 + t1*dA = p2 + t2*dB. Example: edge A from (-10,0) along +X and edge B
                // from (0,0) along +Y with h 1 give p1 (-10,-1), p2 (1,0) and denom 1, so t1 = 11
                // and the corner is (1,-1).
                double t1 = (dx * dB_y - dy * dB_x) / denom;
                cx = p1.X + t1 * dA_x;
                cy = p1.Y + t1 * dA_y;
            }

            return new XYZ(cx, cy, originalVertex.Z - v);
        }

        /// <summary>
        /// Offsets an end point with the same shift as the edge offsets but without mitring, for
        /// the ends of open chains.
        /// </summary>
        private static XYZ OffsetEndpoint(XYZ original, XYZ outward, double h, double v)
        {
            return new XYZ(original.X + h * outward.X,
                           original.Y + h * outward.Y,
                           original.Z - v);
        }
    }
}
