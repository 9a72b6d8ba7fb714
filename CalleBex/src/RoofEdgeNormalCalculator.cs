using System;
using Autodesk.Revit.DB;

namespace CalleBex;

/// <summary>
/// Computes a horizontal inward normal (toward the roof's interior) for a planform edge.
/// A point is probed on each side of the edge's mid-point with a vertical ray, and the
/// side whose ray intersects the roof solids is kept.
/// </summary>
public static class RoofEdgeNormalCalculator
{
    /// <summary>
    /// On success the outputs are a unit vector in XY. On any failure both outputs stay 0.
    /// </summary>
    public static bool TryComputeInwardNormal(
        Autodesk.Revit.DB.Element roof,
        XYZ p0,
        XYZ p1,
        out double inwardX,
        out double inwardY)
    {
        inwardX = 0;
        inwardY = 0;

        if (roof == null || p0 == null || p1 == null)
            return false;

        var dx = p1.X - p0.X;
        var dy = p1.Y - p0.Y;
        var len = Math.Sqrt(dx * dx + dy * dy);
        // Coincident or vertically stacked endpoints have no horizontal direction.
        if (len < 1e-9)
            return false;

        dx /= len;
        dy /= len;

        // Rotate the edge direction 90 deg clockwise; the other candidate is its
        // negation. The roof's interior is the side that has solid geometry.
        var n1X = dy;
        // Example: an edge along +X gives (1,0), so n1 is (0,-1).
        var n1Y = -dx;

        var solids = CollectSolids(roof);
        if (solids.Count == 0)
            return false;

        // Probe a Z band that spans the edge's lower endpoint and the roof's vertical
        // range; ray casts that start above the roof would never hit.
        var zStart = Math.Min(p0.Z, p1.Z);
        // Without a bounding box the band only covers the lower endpoint, widened by the padding
        // below.
        var zEnd = zStart;
        var roofBB = roof.get_BoundingBox(null);
        if (roofBB != null)
        {
            zStart = Math.Min(zStart, roofBB.Min.Z);
            zEnd = Math.Max(zEnd, roofBB.Max.Z);
        }

        // The padding makes the ray start below and end above faces lying at the box extremes, so
        // those faces are crossed rather than touched.
        zStart -= 1.0;
        zEnd += 1.0;
        if (zEnd - zStart < 1e-6)
            return false;

        var probeMetres = 0.5;
        // The offset is capped at half the edge length, so short edges probe closer. For example,
        // an edge 0.6 long probes 0.3 to each side.
        var nearEdgeLimit = Math.Min(probeMetres, len * 0.5);
        if (nearEdgeLimit < 0.0001)
            return false;

        var midX = (p0.X + p1.X) * 0.5;
        var midY = (p0.Y + p1.Y) * 0.5;

        var xA = midX + n1X * nearEdgeLimit;
        var yA = midY + n1Y * nearEdgeLimit;
        var xB = midX - n1X * nearEdgeLimit;
        var yB = midY - n1Y * nearEdgeLimit;

        var aInside = IsInsideFootprint(solids, xA, yA, zStart, zEnd);
        var bInside = IsInsideFootprint(solids, xB, yB, zStart, zEnd);

        // Exactly one side must hit solid roof material; if both sides agree the result
        // is ambiguous and no normal is returned.
        if (aInside == bInside)
            return false;

        if (aInside)
        {
            inwardX = n1X;
            inwardY = n1Y;
        }
        else
        {
            inwardX = -n1X;
            inwardY = -n1Y;
        }

        return true;
    }

    /// <summary>
    /// Casts a vertical ray through the given XY column and returns true if it crosses
    /// any face of the roof's solid geometry.
    /// </summary>
    private static bool IsInsideFootprint(
        System.Collections.Generic.List<Autodesk.Revit.DB.Solid> solids,
        double x,
        double y,
        double zStart,
        double zEnd)
    {
        var origin = new XYZ(x, y, zStart);
        var farEnd = new XYZ(x, y, zEnd);

        Line ray;
        try
        {
            // If the line cannot be created, the column is treated as a miss.
            ray = Line.CreateBound(origin, farEnd);
        }
        catch
        {
            return false;
        }

        var hits = 0;
        // Intersect refills this output for each face.
        IntersectionResultArray ira = null;
        foreach (var solid in solids)
        {
            foreach (Face face in solid.Faces)
            {
                try
                {
                    if (face.Intersect(ray, out ira) != SetComparisonResult.Overlap || ira == null)
                        continue;

                    // Only whether any crossing exists matters, not how many there are.
                    hits += ira.Size;
                }
                catch
                {
                }
            }
        }

        return hits > 0;
    }

    private static System.Collections.Generic.List<Autodesk.Revit.DB.Solid> CollectSolids(Autodesk.Revit.DB.Element roof)
    {
        var solids = new System.Collections.Generic.List<Autodesk.Revit.DB.Solid>();
        var opts = new Autodesk.Revit.DB.Options
        {
            ComputeReferences = false,
            DetailLevel = Autodesk.Revit.DB.ViewDetailLevel.Fine,
            IncludeNonVisibleObjects = false
        };

        var ge = roof.get_Geometry(opts);
        if (ge == null)
            return solids;

        CollectSolids(ge, solids);
        return solids;
    }

    private static void CollectSolids(
        Autodesk.Revit.DB.GeometryElement ge,
        System.Collections.Generic.List<Autodesk.Revit.DB.Solid> solids)
    {
        foreach (var go in ge)
        {
            if (go is Autodesk.Revit.DB.Solid solid)
            {
                // Empty or zero-volume solids are skipped, since their faces cannot be probed
                // usefully.
                if (solid.Faces != null && !solid.Faces.IsEmpty && solid.Volume > 1e-9)
                    solids.Add(solid);
                continue;
            }

            if (go is Autodesk.Revit.DB.GeometryInstance gi)
            {
                // Instance geometry comes back in model coordinates, so it lines up with the probe
                // points.
                var inner = gi.GetInstanceGeometry();
                if (inner != null)
                    CollectSolids(inner, solids);
            }
        }
    }
}
