// Stand-in for the Revit API, written from this project's calls (not Autodesk's code).
// Creation.Document (family instance placement) and Creation.Application (category sets, bindings).
using System;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;

namespace Autodesk.Revit.Creation
{
    public abstract class ItemFactoryBase { }

    public class Document : ItemFactoryBase
    {
        private readonly Autodesk.Revit.DB.Document _document;

        internal Document(Autodesk.Revit.DB.Document document) { _document = document; }

        public FamilyInstance NewFamilyInstance(XYZ location, FamilySymbol symbol, Level level, StructuralType structuralType) =>
            Place(symbol, level, null, Transform.Identity, fi => new LocationPoint(fi, location));

        public FamilyInstance NewFamilyInstance(XYZ location, FamilySymbol symbol, StructuralType structuralType) =>
            Place(symbol, null, null, Transform.Identity, fi => new LocationPoint(fi, location));

        public FamilyInstance NewFamilyInstance(Curve curve, FamilySymbol symbol, Level level, StructuralType structuralType) =>
            Place(symbol, level, null, Transform.Identity, fi => new LocationCurve(fi, curve));

        /// <summary>Places a line-based instance on the face or work plane <paramref name="reference"/> points to.</summary>
        public FamilyInstance NewFamilyInstance(Reference reference, Line position, FamilySymbol symbol)
        {
            var host = _document.GetElement(reference) ?? throw new ArgumentException("The reference does not point to an element.", nameof(reference));
            XYZ normal = (host as SketchPlane)?.GetPlane().Normal
                ?? ((reference.GeometryObject as PlanarFace)?.FaceNormal)
                ?? XYZ.BasisZ;
            XYZ x = position.Direction;
            var orientation = Transform.Identity;
            orientation.BasisZ = normal;
            orientation.BasisY = normal.CrossProduct(x).Normalize();
            orientation.BasisX = orientation.BasisY.CrossProduct(normal);
            return Place(symbol, null, host, orientation, fi => new LocationCurve(fi, position));
        }

        /// <summary>
        /// Nothing here checks for an open transaction, so instances are placed outside one too;
        /// Revit throws a ModificationOutsideTransactionException for that.
        /// </summary>
        private FamilyInstance Place(FamilySymbol symbol, Level level, Element host, Transform orientation, Func<FamilyInstance, Location> location)
        {
            if (symbol == null || !symbol.IsValidObject) throw new ArgumentException("The symbol is not valid.", nameof(symbol));
            if (!symbol.IsActive) throw new ArgumentException("The symbol is not active.", nameof(symbol));
            var instance = new FamilyInstance(symbol, level, host, orientation);
            instance.SetLocation(location(instance));
            _document.AddElement(instance);
            instance.AddParameter(BuiltInParameter.ALL_MODEL_MARK);
            if (level != null)
            {
                instance.AddParameter(BuiltInParameter.FAMILY_LEVEL_PARAM, level.Id);
                double offset = instance.Location is LocationPoint lp ? lp.Point.Z - level.Elevation : 0.0;
                instance.AddParameter(BuiltInParameter.INSTANCE_ELEVATION_PARAM, offset);
                instance.AddParameter(BuiltInParameter.INSTANCE_FREE_HOST_OFFSET_PARAM, offset);
            }
            else
            {
                instance.AddParameter(BuiltInParameter.INSTANCE_SCHEDULE_ONLY_LEVEL_PARAM, ElementId.InvalidElementId);
            }

            foreach (var nested in symbol.StandInSubComponentSymbols)
            {
                var sub = Place(nested, level, null, orientation, fi => instance.Location is LocationPoint p
                    ? new LocationPoint(fi, p.Point)
                    : new LocationCurve(fi, ((LocationCurve)instance.Location).Curve));
                sub.SuperComponent = instance;
            }
            return instance;
        }
    }

    public class Application
    {
        internal Application() { }

        public CategorySet NewCategorySet() => new CategorySet();
        public InstanceBinding NewInstanceBinding(CategorySet categorySet) => new InstanceBinding(categorySet);
        public TypeBinding NewTypeBinding(CategorySet categorySet) => new TypeBinding(categorySet);
    }
}
