/*
 * Finds gutter candidates on a roof or mass element's solid geometry and turns them into gutter
 * edges and drain points. Generate gets segments from GetHorizontalEdgesAdjacentToSlopingFaces,
 * filters them in ExtractSlopeDefiningEdges and gives each a roof-side normal. It then merges them
 * with the existing edges and rebuilds runs through GutterRunBuilder. Runs made only of new edges
 * get drains from AutoPlaceDrainPoints. Drains are spaced by arc length along the offset chain,
 * and on closed loops ChooseClosedRunPhase shifts them to keep them away from joints.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace CalleBex
{
    /// <summary>
    /// Face-based generator. Takes the lowest near-horizontal edges of the sloping faces of a selected
    /// roof/mass as <see cref="GutterEdge"/>s, rebuilds the <see cref="GutterRun"/>s and auto-places
    /// drain points along new runs.
    /// </summary>
    public static class RoofRunGenerator
    {
        /// <summary>
        /// Default drain spacing in feet (10 m).
        /// </summary>
        public const double DefaultDrainSpacingFeet = 32.808398950131235;

        // Edges steeper than this (degrees) are not gutter candidates.
        private const double MaxEdgeSlopeDeg = 0.5;
        /// <summary>
        /// These bounds apply to the Z of the upward face normal, which is the cosine of the face's
        /// slope. 0.05 rejects faces steeper than about 87 degrees, and 0.99999 rejects faces
        /// within about a quarter degree of level.
        /// </summary>
        private const double MinSlopingFaceNormalZ = 0.05;    // drop near-vertical faces
        private const double MaxSlopingFaceNormalZ = 0.99999; // drop flat faces

        /// <summary>
        /// NewEdges is filled only at the end of Generate. SkippedEdges counts degenerate, invalid
        /// and already-existing segments, but not repeats dropped by the endpoint key. Message is
        /// set only when no edges were found.
        /// </summary>
        public class GenerateResult
        {
            public List<GutterEdge> NewEdges { get; } = new List<GutterEdge>();
            public List<DrainPoint> NewDrainPoints { get; } = new List<DrainPoint>();
            public int SkippedEdges { get; set; }
            public string Message { get; set; }
        }

        /// <summary>
        /// Extract slope-defining boundary edges from a roof/mass face by face, group them into
        /// <see cref="GutterRun"/>s, and auto-place drain points on runs made only of new edges.
        /// </summary>
        public static GenerateResult Generate(
            Element roofElem,
            Autodesk.Revit.DB.Document doc,
            List<GutterEdge> existingEdges,
            List<GutterRun> existingRuns,
            double drainSpacingFeet = DefaultDrainSpacingFeet)
        {
            var result = new GenerateResult();
            // A null roof returns an empty result with no Message.
            if (roofElem == null) return result;

            // The result is passed in so the extraction can add to SkippedEdges.
            var slopeDefiningEdges = ExtractSlopeDefiningEdges(roofElem, doc, existingEdges, result);
            if (slopeDefiningEdges.Count == 0)
            {
                result.Message = "There are no slope-defining boundary edges on the selected roof.";
                return result;
            }

            // Existing edges go first and new ones follow, so the rebuild sees the full set.
            var allEdges = new List<GutterEdge>(existingEdges);
            allEdges.AddRange(slopeDefiningEdges);

            // Rebuild runs from all edges.
            var allRuns = GutterRunBuilder.RebuildRuns(allEdges, existingRuns, null);

            // Run ids are read from the new edges after the rebuild, so only runs holding at least
            // one new edge are considered. Null ids are dropped, and the set handles each run
            // once.
            var touchedRunIds = new HashSet<string>(
                slopeDefiningEdges
                    .Select(e => e.ParentRunId)
                    .Where(id => id != null));

            var existingEdgeIds = new HashSet<string>(existingEdges.Select(e => e.Id));

            foreach (var runId in touchedRunIds)
            {
                // A run id that is not in the rebuilt list is skipped and gets no drains.
                var rebuiltRun = allRuns.Find(r => r.Id == runId);
                if (rebuiltRun == null)
                    continue;

                var orderedRunEdges = allEdges
                    .Where(e => e.ParentRunId == runId)
                    .OrderBy(e => e.OrderInRun)
                    .ToList();
                if (orderedRunEdges.Count == 0) continue;

                // A run that contains any existing edge gets no new drains. Only runs made
                // entirely of new edges are auto-drained.
                if (orderedRunEdges.Any(e => existingEdgeIds.Contains(e.Id)))
                    continue;

                // The spacing is stored on the run before the drains are placed with that same
                // value.
                rebuiltRun.DrainSpacingFeet = drainSpacingFeet;
                var drains = AutoPlaceDrainPoints(rebuiltRun, orderedRunEdges, drainSpacingFeet);
                result.NewDrainPoints.AddRange(drains);
            }

            // All new edges are returned, including those in runs that got no drains.
            result.NewEdges.AddRange(slopeDefiningEdges);
            return result;
        }

        /// <summary>
        /// Walk the roof/mass face boundary edges, dedupe shared interior edges, tag roofSideX/Y.
        /// </summary>
        private static List<GutterEdge> ExtractSlopeDefiningEdges(
            Element roofElem, Autodesk.Revit.DB.Document doc, List<GutterEdge> existingEdges, GenerateResult result)
        {
            var edges = new List<GutterEdge>();
            var sharedEdgeSegments = GetHorizontalEdgesAdjacentToSlopingFaces(roofElem, doc);

            // Geometric centroid of this element's XY bbox. Used as a FALLBACK only (when
            // RoofEdgeNormalCalculator.TryComputeInwardNormal fails for an edge).
            var bbox = roofElem.get_BoundingBox(null);
            // When there is no bounding box, cx and cy stay zero but are never used, because the
            // fallback below also requires bbox.
            double cx = 0, cy = 0;
            if (bbox != null)
            {
                cx = (bbox.Min.X + bbox.Max.X) * 0.5;
                cy = (bbox.Min.Y + bbox.Max.Y) * 0.5;
            }

            var seenEndpointKeys = new HashSet<string>();
            foreach (var segment in sharedEdgeSegments)
            {
                var p1 = segment.P1;
                var p2 = segment.P2;
                // Near-zero-length segments cannot form an edge and are counted as skipped.
                if (p1.DistanceTo(p2) < 1e-6)
                {
                    result.SkippedEdges++;
                    continue;
                }

                var status = GutterEdgeValidator.ValidatePick(roofElem, p1, p2);
                if (status != GutterEdgeInvalidReason.None)
                {
                    result.SkippedEdges++;
                    continue;
                }

                // A segment that matches an existing edge within 0.1 ft at both ends, in either
                // direction, is skipped. This keeps reruns from duplicating edges.
                if (existingEdges.Any(e => EdgeEndpointsMatch(e, p1, p2)))
                {
                    result.SkippedEdges++;
                    continue;
                }

                // The key ignores Z and direction. A second segment with the same rounded XY ends
                // is dropped silently and not counted in SkippedEdges.
                var key = EdgeKey(p1, p2);
                if (seenEndpointKeys.Contains(key)) continue;
                seenEndpointKeys.Add(key);

                var edge = new GutterEdge(
                    p1.X, p1.Y, p1.Z,
                    p2.X, p2.Y, p2.Z,
                    null, doc, (int)roofElem.Id.Value);

                // When the geometry reference could not be made stable, the roof element id string
                // is stored instead.
                edge.RevitGeometryStableRepresentation = segment.StableRepresentation ?? roofElem.Id.Value.ToString();

                double nx, ny;
                // The calculator's inward normal is used first. The midpoint-to-centroid direction
                // is only a fallback.
                if (RoofEdgeNormalCalculator.TryComputeInwardNormal(roofElem, p1, p2, out nx, out ny))
                {
                    edge.RoofSideNormalX = nx;
                    edge.RoofSideNormalY = ny;
                }
                else if (bbox != null)
                {
                    // FALLBACK — geometric test failed; point from the edge midpoint toward the
                    // bbox centroid.
                    double mx = (p1.X + p2.X) * 0.5;
                    double my = (p1.Y + p2.Y) * 0.5;
                    double dx = cx - mx;
                    double dy = cy - my;
                    // Example: midpoint (0,0) and centroid (3,4) give len 5 and normal (0.6,0.8).
                    // If the midpoint sits on the centroid, no normal is set.
                    double len = Math.Sqrt(dx * dx + dy * dy);
                    if (len > 1e-9)
                    {
                        edge.RoofSideNormalX = dx / len;
                        edge.RoofSideNormalY = dy / len;
                    }
                }

                edges.Add(edge);
            }

            return edges;
        }

        /// <summary>
        /// Collects, for each sloping face of the element's solids, its lowest near-level edges
        /// together with a stable reference string where one can be made. An edge shared by two
        /// qualifying faces can appear twice, and the caller removes the repeat.
        /// </summary>
        private static IList<(XYZ P1, XYZ P2, string StableRepresentation)> GetHorizontalEdgesAdjacentToSlopingFaces(Element roofElem, Autodesk.Revit.DB.Document doc)
        {
            var segments = new List<(XYZ P1, XYZ P2, string StableRepresentation)>();
            // ComputeReferences is needed for edge.Reference to be available when the stable
            // representation is built below.
            var opts = new Options
            {
                ComputeReferences = true,
                DetailLevel = ViewDetailLevel.Fine,
                IncludeNonVisibleObjects = false
            };

            var geo = roofElem.get_Geometry(opts);
            if (geo == null) return segments;

            foreach (GeometryObject geoObj in geo)
            {
                Solid solid = geoObj as Solid;
                if (solid == null)
                {
                    var instance = geoObj as GeometryInstance;
                    if (instance != null)
                    {
                        // For an instance, only the first solid with positive volume is taken from
                        // its transformed geometry.
                        solid = instance.GetInstanceGeometry()
                            .OfType<Solid>()
                            .FirstOrDefault(s => s.Volume > 0);
                    }
                }

                // Empty or zero-volume solids, such as non-solid geometry objects, are skipped.
                if (solid == null || solid.Volume < 1e-9) continue;

                var edgeToFaces = new Dictionary<Edge, List<Autodesk.Revit.DB.Face>>();
                foreach (Autodesk.Revit.DB.Face face in solid.Faces)
                {
                    foreach (EdgeArray el in face.EdgeLoops)
                    foreach (Edge e in el)
                    {
                        if (!edgeToFaces.ContainsKey(e))
                            edgeToFaces[e] = new List<Autodesk.Revit.DB.Face>();
                        edgeToFaces[e].Add(face);
                    }
                }

                foreach (Autodesk.Revit.DB.Face face in solid.Faces)
                {
                    // Faces with a null normal, including those facing downward, are skipped.
                    XYZ normal = GetFaceUpwardNormal(face);
                    if (normal == null) continue;
                    double nz = normal.Z;

                    // Near-vertical faces (nz below 0.05) and near-flat faces (nz above 0.99999)
                    // are not treated as sloping.
                    if (nz < MinSlopingFaceNormalZ || nz > MaxSlopingFaceNormalZ)
                        continue;

                    double lowestEdgeMidZ = double.MaxValue;
                    var faceEdgeCandidates = new List<(Edge edge, Curve curve, XYZ p0, XYZ p1)>();

                    foreach (EdgeArray el in face.EdgeLoops)
                    {
                        foreach (Edge edge in el)
                        {
                            var curve = edge.AsCurve();
                            if (curve == null) continue;

                            var p0 = curve.GetEndPoint(0);
                            var p1 = curve.GetEndPoint(1);

                            // The edge's rise is measured against its horizontal run to test
                            // whether it is level.
                            double dx = p1.X - p0.X, dy = p1.Y - p0.Y, dz = p1.Z - p0.Z;
                            double lenXY = Math.Sqrt(dx * dx + dy * dy);
                            double len3D = Math.Sqrt(lenXY * lenXY + dz * dz);
                            if (len3D < 1e-9) continue;

                            // Example: a 10 ft edge with dz 0.05 gives about 0.29 degrees and is
                            // kept. With dz 0.1 it gives about 0.57 degrees and exceeds the 0.5
                            // degree limit.
                            double dropDeg = Math.Abs(Math.Atan2(Math.Abs(dz), lenXY) * (180.0 / Math.PI));
                            if (dropDeg > MaxEdgeSlopeDeg) continue;

                            // Tracks the lowest midpoint height among the level edges of this
                            // face. The eave is the level edge lowest on the face.
                            double midZ = (p0.Z + p1.Z) * 0.5;
                            if (midZ < lowestEdgeMidZ) lowestEdgeMidZ = midZ;
                            faceEdgeCandidates.Add((edge, curve, p0, p1));
                        }
                    }

                    // A sloping face with no level edge yields nothing.
                    if (faceEdgeCandidates.Count == 0) continue;

                    // Example: with an eave at Z 10 and a ridge at Z 20, only edges with midZ up
                    // to 10.01 pass. This keeps eave edges that are split into pieces and drops
                    // the ridge.
                    const double lowestEdgeToleranceFeet = 0.01;
                    foreach (var cand in faceEdgeCandidates)
                    {
                        var edge = cand.edge;
                        var p0 = cand.p0;
                        var p1 = cand.p1;

                        double candMidZ = (p0.Z + p1.Z) * 0.5;
                        if (candMidZ > lowestEdgeMidZ + lowestEdgeToleranceFeet) continue;

                        string stableRepresentation = null;
                        // Any failure to build the reference string leaves it null. The segment is
                        // still kept.
                        try
                        {
                            var refObj = edge.Reference;
                            if (refObj != null)
                            {
                                stableRepresentation = refObj.ConvertToStableRepresentation(doc);
                            }
                        }
                        catch { }

                        segments.Add((p0, p1, stableRepresentation));
                    }
                }
            }

            return segments;
        }

        /// <summary>
        /// Return the face normal at the center of the face's UV box, or null when it does not
        /// point upward (or cannot be computed). Used for filtering only;
        /// <see cref="RoofEdgeNormalCalculator"/> owns the canonical roof-side normal.
        /// </summary>
        private static XYZ GetFaceUpwardNormal(Autodesk.Revit.DB.Face face)
        {
            // Any exception from the bounding box or normal evaluation yields null, which removes
            // the face from consideration.
            try
            {
                var bbox = face.GetBoundingBox();
                if (bbox == null) return null;
                // The normal is sampled at the center of the face's UV bounds. For a planar face
                // this gives the same normal anywhere.
                var uv = new UV((bbox.Min.U + bbox.Max.U) * 0.5, (bbox.Min.V + bbox.Max.V) * 0.5);
                var n = face.ComputeNormal(uv);
                return n.Z > 0 ? n : null;
            }
            catch { return null; }
        }

        /// <summary>
        /// Quantized 2D key of an unordered edge, used for dedupe of shared edges across faces.
        /// </summary>
        private static string EdgeKey(XYZ p1, XYZ p2)
        {
            // Coordinates are rounded to 0.1 ft cells. Example: (1.04, 2.0) and (0, 0) give x1=10,
            // y1=20, x2=0, y2=0. These are swapped to the key "0,0|10,20".
            const double quantizeFeet = 0.1;
            long x1 = (long)Math.Round(p1.X / quantizeFeet);
            long y1 = (long)Math.Round(p1.Y / quantizeFeet);
            long x2 = (long)Math.Round(p2.X / quantizeFeet);
            long y2 = (long)Math.Round(p2.Y / quantizeFeet);
            // Ordering the endpoints makes the key the same for both directions of an edge.
            if (x1 > x2 || (x1 == x2 && y1 > y2))
            {
                long tx = x1; x1 = x2; x2 = tx;
                long ty = y1; y1 = y2; y2 = ty;
            }
            return $"{x1},{y1}|{x2},{y2}";
        }

        /// <summary>
        /// Place drain points along an oriented chain at about <paramref name="spacingFeet"/>
        /// arc-length intervals. Closed runs use <c>max(1, ceil(totalLength/spacingFeet))</c>
        /// drains at cell midpoints on the offset polyline, phased away from the joints; open runs
        /// spread drains evenly between the endpoint clearances.
        /// </summary>
        public static List<DrainPoint> AutoPlaceDrainPoints(
            GutterRun run,
            List<GutterEdge> orderedRunEdges,
            double spacingFeet)
        {
            var drains = new List<DrainPoint>();
            if (orderedRunEdges.Count == 0) return drains;

            // The chain is oriented first, and the closed check and offset polyline are built from
            // that orientation.
            var orientedChain = GutterRunMetrics.OrientChain(orderedRunEdges);
            if (orientedChain.Count == 0) return drains;

            bool closed = GutterRunMetrics.DetectClosed(orientedChain);
            var chain = GutterRunOffsetBuilder.Compute(run, orientedChain, closed);
            // Arc lengths are measured along the offset polyline, not along the raw edges.
            double totalLength = chain.TotalLength;
            if (totalLength < 1e-6) return drains;

            double clearanceFeet = DrainPoint.EndpointClearanceFeet;
            // A zero or negative spacing falls back to the default 10 m.
            if (spacingFeet <= 1e-9)
                spacingFeet = DefaultDrainSpacingFeet;

            int nDrains;
            if (closed)
            {
                // Example: a 100 ft closed loop at the default spacing gives ceil(3.05) = 4 drains
                // in 25 ft cells.
                nDrains = Math.Max(1, (int)Math.Ceiling(totalLength / spacingFeet));
            }
            else
            {
                double usableLength = Math.Max(0.0, totalLength - 2 * clearanceFeet);
                // The +1 places drains at both ends of the usable span. Example: 70 ft usable at
                // the default spacing gives ceil(2.13)+1 = 4 drains.
                nDrains = Math.Max(1, (int)Math.Ceiling(usableLength / spacingFeet) + 1);
            }

            var arcTargets = new List<double>(nDrains);
            if (closed)
            {
                double cellArc = totalLength / nDrains;
                // The joint clearance and joint positions are normalized to the 0 to 1 loop
                // parameter that the phase search uses.
                double minJointSeparation = clearanceFeet / totalLength;
                var realJointParams = new List<double>(chain.SegmentLengths.Count);
                for (int j = 0; j < chain.SegmentLengths.Count; j++)
                    realJointParams.Add(chain.CumOffsetLengths[j] / totalLength);

                // The chosen phase is a fraction of the loop and is converted back to feet here.
                double bestPhaseArc = ChooseClosedRunPhase(nDrains, realJointParams, minJointSeparation) * totalLength;

                for (int i = 0; i < nDrains; i++)
                {
                    // Each target is a cell midpoint shifted by the phase and wrapped onto the
                    // loop. Example: total 100, n 4 and phase arc 5 give 17.5, 42.5, 67.5 and
                    // 92.5.
                    double arc = cellArc * 0.5 + i * cellArc + bestPhaseArc;
                    arcTargets.Add(WrapArcLength(arc, totalLength));
                }
            }
            else
            {
                double startArc = clearanceFeet;
                double endArc = totalLength - clearanceFeet;
                // When the run is too short for both clearances, a single drain goes at the
                // middle.
                if (endArc <= startArc)
                {
                    arcTargets.Add(totalLength * 0.5);
                }
                else if (nDrains == 1)
                {
                    arcTargets.Add((startArc + endArc) * 0.5);
                }
                else
                {
                    // Drains are spread so that the first sits at startArc and the last at endArc,
                    // with nDrains-1 equal gaps between them.
                    double step = (endArc - startArc) / (nDrains - 1);
                    for (int i = 0; i < nDrains; i++)
                        arcTargets.Add(startArc + i * step);
                }
            }

            foreach (var targetArc in arcTargets)
            {
                // Endpoint clearance applies to open runs only; a closed loop has no ends, and an
                // open run too short for both clearances keeps its single midpoint drain.
                if (!closed && totalLength > 2 * clearanceFeet && targetArc < clearanceFeet) continue;
                if (!closed && totalLength > 2 * clearanceFeet && targetArc > totalLength - clearanceFeet) continue;
                // The arc is normalized and clamped to 0..1 for the chain lookup.
                double param = targetArc / totalLength;
                if (param < 0.0) param = 0.0;
                if (param > 1.0) param = 1.0;
                // The lookup returns the segment that holds the parameter and the local t within
                // it. Targets that cannot be mapped are dropped.
                if (!chain.TryFindEdgeAt(param, out int segmentIndex, out double t))
                    continue;

                // Zero-length segments cannot hold a drain.
                var segmentLength = chain.SegmentLengths[segmentIndex];
                if (segmentLength < 1e-9)
                    continue;

                // On open runs the local parameter is also kept clear of the segment's endpoints.
                if (!closed)
                    t = DrainPoint.ClampParameterToEndpointClearance(t, segmentLength);

                var oe = orientedChain[segmentIndex];
                // t runs along the oriented direction, while chainT is measured along the edge's
                // stored direction. Example: t 0.25 on a reversed edge gives chainT 0.75.
                var chainT = oe.Reversed ? 1.0 - t : t;
                GutterRunMetrics.GetInPoint(oe, out double x1, out double y1, out double z1);
                GutterRunMetrics.GetOutPoint(oe, out double x2, out double y2, out double z2);
                var point = new XYZ(
                    x1 + (x2 - x1) * t,
                    y1 + (y2 - y1) * t,
                    z1 + (z2 - z1) * t);

                string parentEdgeId = oe.Edge.Id;
                // Every drain takes its roof element id from the run's first edge.
                var drain = new DrainPoint(point.X, point.Y, point.Z, parentEdgeId, chainT)
                {
                    RoofElementId = orderedRunEdges[0].RoofElementId
                };

                drains.Add(drain);
            }

            return drains;
        }

        /// <summary>
        /// Compares in 3D with a 0.1 ft tolerance and accepts either endpoint order.
        /// </summary>
        private static bool EdgeEndpointsMatch(GutterEdge e, XYZ p1, XYZ p2)
        {
            var edgeP1 = new XYZ(e.StartX, e.StartY, e.StartZ);
            var edgeP2 = new XYZ(e.EndX, e.EndY, e.EndZ);
            const double tol = 0.1;
            return (edgeP1.DistanceTo(p1) < tol && edgeP2.DistanceTo(p2) < tol)
                || (edgeP1.DistanceTo(p2) < tol && edgeP2.DistanceTo(p1) < tol);
        }

        /// <summary>
        /// Sweep phases across one drain cell in fine steps (at least 360); return the first phase
        /// whose drain-to-joint clearance reaches <paramref name="minJointSepNorm"/>, otherwise the
        /// phase with the largest clearance.
        /// </summary>
        private static double ChooseClosedRunPhase(
            int nDrains,
            List<double> jointParams,
            double minJointSepNorm)
        {
            // With no drains or no joints there is nothing to avoid, so phase zero is used.
            if (nDrains <= 0) return 0;
            if (jointParams == null || jointParams.Count == 0) return 0;

            // Shifting by one whole cell maps the drain set onto itself, so only phases within one
            // cell need to be tested.
            double cell = 1.0 / nDrains;

            const int fineSteps = 360;
            // Example: 4 drains give max(360, 480) = 480 phase steps.
            int fineDivisions = Math.Max(fineSteps, nDrains * 120);
            double bestPhase = 0.0;
            double bestMinSep = double.NegativeInfinity;
            for (int i = 0; i < fineDivisions; i++)
            {
                double phase = cell * i / fineDivisions;
                double minSep = MinDrainToJointDistanceForPhase(phase, nDrains, jointParams);
                if (minSep > bestMinSep)
                {
                    bestMinSep = minSep;
                    bestPhase = phase;
                }

                // Phase zero is tried first, so plain cell midpoints are kept when they already
                // clear every joint.
                if (minSep >= minJointSepNorm - 1e-9)
                    return phase;
            }

            return bestPhase;
        }

        /// <summary>
        /// Returns the smallest circular distance, as a fraction of the loop, between any drain at
        /// this phase and any joint.
        /// </summary>
        private static double MinDrainToJointDistanceForPhase(
            double phase,
            int nDrains,
            List<double> jointParams)
        {
            double minSep = double.PositiveInfinity;
            for (int d = 0; d < nDrains; d++)
            {
                // Drain d sits at its cell midpoint plus the phase, wrapped into 0..1.
                double drainParam = Wrap01((d + 0.5) / nDrains + phase);
                foreach (var jp in jointParams)
                {
                    double sep = CircularDistance01(drainParam, jp);
                    if (sep < minSep) minSep = sep;
                }
            }

            return minSep;
        }

        /// <summary>
        /// Distance on a loop of length 1 takes the shorter way round. Example: a 0.95 and b 0.05
        /// give d 0.9 and a result of 0.1.
        /// </summary>
        private static double CircularDistance01(double a, double b)
        {
            double d = Math.Abs(a - b);
            return Math.Min(d, 1.0 - d);
        }

        private static double Wrap01(double t)
        {
            // C# % keeps the sign of the dividend, so a negative remainder is moved up by one.
            // Example: -0.2 becomes 0.8.
            double r = t % 1.0;
            if (r < 0) r += 1.0;
            return r;
        }

        private static double WrapArcLength(double arc, double totalLength)
        {
            // A degenerate length maps every arc to zero rather than dividing by it.
            if (totalLength <= 1e-9) return 0;
            double r = arc % totalLength;
            if (r < 0) r += totalLength;
            return r;
        }

    }
}
