using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace CalleBex
{
    // Parámetro `Angle_Roof` (radianes): inclinación de la cubierta sobre la
    // que va colocada la pieza de flashing.
    //
    // Se toma el edge padre del flashing, se busca en el techo host la cara
    // que comparte ese edge, se calcula su normal en el punto medio y la
    // pendiente es el `acos` del componente Z normalizado.
    // Convención: `Angle_Roof` ∈ [0, π/2] con 0 = horizontal y π/2 = vertical.
    public static class FlashingRoofAngleCalculator
    {
        /// <summary>
        /// Revit internal units are feet, and 0.02 ft is about 6.1 mm. Both edge endpoints must
        /// match within this distance.
        /// </summary>
        private const double EndpointMatchTolFeet = 0.02; // ~6 mm

        // Escribe el ángulo en la instancia FamilyInstance de Revit. Si la
        // cubierta no se puede resolver o el parámetro no es un Double
        // editable, se deja el valor y se devuelve false sin lanzar.
        public static bool ApplyRoofAngle(
            Document doc,
            FlashingSegment f,
            FamilyInstance fi)
        {
            if (doc == null || f == null || fi == null || !fi.IsValidObject)
            {
                return false;
            }

            // The parameter is checked before the geometry search, so an instance without a
            // writable `Angle_Roof` costs no geometry work.
            Parameter roof = fi.LookupParameter("Angle_Roof");
            if (roof == null
                || roof.IsReadOnly
                || roof.StorageType != StorageType.Double)
            {
                return false;
            }

            if (!TryComputeRoofAngleRadians(doc, f, out double angleRad))
            {
                return false;
            }

            try
            {
                // The value is in radians, Revit's internal unit for angles. Set throws when no
                // transaction is open, and any exception is reported as false.
                roof.Set(angleRad);
                return true;
            }
            catch
            {
                return false;
            }
        }

        // Cálculo sin escritura al modelo. Devuelve false (con 0) cuando no
        // es posible estimar la pendiente: no hay edge padre, no hay techo,
        // no se encuentra la cara o no se puede calcular su normal.
        public static bool TryComputeRoofAngleRadians(
            Document doc,
            FlashingSegment f,
            out double angleRad)
        {
            angleRad = 0.0;
            if (doc == null || f == null || string.IsNullOrWhiteSpace(f.ParentEdgeId))
            {
                return false;
            }

            // El `FlashingSegment.ParentEdgeId` apunta al GutterEdge del que
            // se toman el techo host y los endpoints.
            GutterEdge parentEdge = ResolveEdge(f.ParentEdgeId);
            // A non-positive id is treated as having no host roof.
            if (parentEdge == null || parentEdge.RoofElementId <= 0)
            {
                return false;
            }

            Element roofElem = doc.GetElement(new ElementId((long)parentEdge.RoofElementId));
            if (roofElem == null)
            {
                return false;
            }

            XYZ p0 = new XYZ(parentEdge.StartX, parentEdge.StartY, parentEdge.StartZ);
            XYZ p1 = new XYZ(parentEdge.EndX, parentEdge.EndY, parentEdge.EndZ);
            // A zero-length edge cannot be matched to a face and has no usable midpoint.
            if (p0.DistanceTo(p1) < 1e-9)
            {
                return false;
            }

            Face face = FindRoofFaceNearestVertical(roofElem, p0, p1);
            if (face == null)
            {
                return false;
            }

            // The normal is taken where the edge midpoint projects onto the face, so on a curved
            // face the slope is the one at that edge.
            XYZ normal = ComputeFaceNormal(face, (p0 + p1) * 0.5);
            if (normal == null)
            {
                return false;
            }

            double len = normal.GetLength();
            if (len < 1e-9)
            {
                return false;
            }

            // Cara horizontal: normal.Z ≈ ±len → ángulo 0.
            // Cara vertical: normal.Z ≈ 0 → ángulo π/2.
            double zRatio = Math.Min(1.0, Math.Abs(normal.Z) / len);
            angleRad = Math.Acos(zRatio);
            return true;
        }

        // El dato del padre vive en `GutterDataStore.Edges`; si la lista
        // está vacía intentamos refrescar.
        private static GutterEdge ResolveEdge(string edgeId)
        {
            List<GutterEdge> edges = GutterDataStore.Edges;
            if (edges == null || edges.Count == 0)
            {
                // The cache is refreshed only when it is null or empty. An id missing from a
                // non-empty cache yields null.
                edges = GutterDataStore.GetEdges();
            }

            return edges?.FirstOrDefault(e => e != null && e.Id == edgeId);
        }

        // De todas las caras sólidas del roof buscamos aquellas con un edge
        // que coincide con los endpoints del eje, y entre las dos caras de
        // ese edge nos quedamos con la de normal más vertical
        // (`|Z| / len` más alto).
        private static Face FindRoofFaceNearestVertical(Element roof, XYZ p0, XYZ p1)
        {
            Options opts = new Options
            {
                ComputeReferences = true,
                DetailLevel = ViewDetailLevel.Fine,
                IncludeNonVisibleObjects = false,
            };

            GeometryElement ge = roof.get_Geometry(opts);
            if (ge == null)
            {
                return null;
            }

            // The winner is the face with the largest |Z| / len, which is the flattest face on the
            // matched edge.
            Face bestFace = null;
            double bestVerticality = -1.0;
            foreach (GeometryObject go in ge)
            {
                ScanSolids(go, p0, p1, ref bestFace, ref bestVerticality);
                // Scanning stops at the first top-level geometry object that yields a face, so
                // later solids are never compared.
                if (bestFace != null)
                {
                    break;
                }
            }
            return bestFace;
        }

        // Recursa en GeometryInstances; encuentra sólidos y busca edges
        // coincidentes con el eje del edge.
        private static void ScanSolids(
            GeometryObject go,
            XYZ p0,
            XYZ p1,
            ref Face best,
            ref double bestVerticality)
        {
            GeometryInstance inst = go as GeometryInstance;
            if (inst != null)
            {
                // GetInstanceGeometry returns geometry in model coordinates, which is the space
                // the edge endpoints are compared in.
                GeometryElement inner = inst.GetInstanceGeometry();
                if (inner == null)
                {
                    return;
                }
                foreach (GeometryObject sub in inner)
                {
                    ScanSolids(sub, p0, p1, ref best, ref bestVerticality);
                    if (best != null)
                    {
                        return;
                    }
                }
                return;
            }

            Solid solid = go as Solid;
            if (solid == null || solid.Faces == null || solid.Faces.IsEmpty)
            {
                return;
            }

            foreach (Face face in solid.Faces)
            {
                foreach (EdgeArray loop in face.EdgeLoops)
                {
                    foreach (Edge edge in loop)
                    {
                        if (!EdgeMatches(edge, p0, p1))
                        {
                            continue;
                        }

                        // El edge coincide en geometría — registramos las
                        // dos caras que lo comparten y nos quedamos con
                        // la de mayor `|Z| / len`.
                        ConsiderFace(edge.GetFace(0), p0, p1, ref best, ref bestVerticality);
                        // GetFace(1) can be null for an edge that bounds only one face;
                        // ConsiderFace skips a null face.
                        ConsiderFace(edge.GetFace(1), p0, p1, ref best, ref bestVerticality);
                        // Only the first matching edge in the solid is used, and its two faces are
                        // the only candidates.
                        return;
                    }
                }
            }
        }

        // Rankea la cara por la verticalidad de su normal. Una cara
        // horizontal (normal vertical) vale 1.0; una cara vertical vale 0.
        private static void ConsiderFace(
            Face face,
            XYZ p0,
            XYZ p1,
            ref Face best,
            ref double bestVerticality)
        {
            if (face == null)
            {
                return;
            }

            XYZ normal = ComputeFaceNormal(face, (p0 + p1) * 0.5);
            if (normal == null)
            {
                return;
            }

            double len = normal.GetLength();
            if (len < 1e-9)
            {
                return;
            }

            double verticality = Math.Abs(normal.Z) / len;
            // The comparison is strict, so on a tie the earlier face, GetFace(0), is kept.
            if (verticality > bestVerticality)
            {
                bestVerticality = verticality;
                best = face;
            }
        }

        // Admitimos orientación directa o invertida con la tolerancia de
        // endpoints.
        private static bool EdgeMatches(Edge edge, XYZ p0, XYZ p1)
        {
            Curve curve = edge?.AsCurve();
            if (curve == null)
            {
                return false;
            }
            XYZ s = curve.GetEndPoint(0);
            XYZ e = curve.GetEndPoint(1);
            // Only endpoints are compared, in either direction, so a curved edge with the same
            // endpoints also matches.
            bool direct = s.DistanceTo(p0) <= EndpointMatchTolFeet
                       && e.DistanceTo(p1) <= EndpointMatchTolFeet;
            bool reversed = s.DistanceTo(p1) <= EndpointMatchTolFeet
                         && e.DistanceTo(p0) <= EndpointMatchTolFeet;
            return direct || reversed;
        }

        // Normal de la cara en el punto proyectado más cercano a `near`. Si
        // la proyección falla caemos al centro del bounding box UV.
        private static XYZ ComputeFaceNormal(Face face, XYZ near)
        {
            try
            {
                // Project may return null or throw. Both cases fall through to the centre of the
                // UV bounding box, where a curved face's normal can differ from the one at the
                // edge.
                IntersectionResult proj = face.Project(near);
                if (proj != null)
                {
                    return face.ComputeNormal(proj.UVPoint);
                }
            }
            catch
            {
                // Face.Project no soportado en este tipo — caemos al
                // bounding box abajo.
            }

            try
            {
                BoundingBoxUV bb = face.GetBoundingBox();
                if (bb == null)
                {
                    return null;
                }
                UV center = new UV(
                    (bb.Min.U + bb.Max.U) * 0.5,
                    (bb.Min.V + bb.Max.V) * 0.5);
                return face.ComputeNormal(center);
            }
            catch
            {
                return null;
            }
        }
    }
}
