// Stand-in for the Revit API, written from this project's calls (not Autodesk's code).
// Element kinds: types, families, instances, levels, materials, host objects, roofs, curves, sketch planes.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public enum FamilyPlacementType
    {
        OneLevelBased, OneLevelBasedHosted, TwoLevelsBased, ViewBased, WorkPlaneBased, CurveBased,
        CurveBasedDetail, CurveDrivenStructural, Adaptive, Invalid,
    }

    public class ElementType : Element
    {
        /// <summary>
        /// Only family types get a family name here, and any other element type gives an empty
        /// string; in Revit, system types such as wall or floor types also report their family
        /// name.
        /// </summary>
        public string FamilyName => (this as FamilySymbol)?.Family?.Name ?? string.Empty;
    }

    public class InsertableObject : ElementType { }

    public class Family : Element
    {
        private readonly BuiltInCategory _category;

        /// <summary>Stand-in only: a loaded family of the given category and placement type.</summary>
        public Family(string name, BuiltInCategory category, FamilyPlacementType placementType = FamilyPlacementType.OneLevelBased)
        {
            Name = name;
            _category = category;
            FamilyPlacementType = placementType;
        }

        public FamilyPlacementType FamilyPlacementType { get; }
        public Category FamilyCategory => Document == null ? null : Category.GetCategory(Document, _category);
        internal BuiltInCategory FamilyCategoryValue => _category;

        public ISet<ElementId> GetFamilySymbolIds() =>
            new HashSet<ElementId>(Document?.AllElements.OfType<FamilySymbol>().Where(s => s.Family == this).Select(s => s.Id)
                                   ?? Enumerable.Empty<ElementId>());
    }

    public class FamilySymbol : InsertableObject
    {
        private bool _isActive;

        /// <summary>Stand-in only: a type of <paramref name="family"/>; add both to the document.</summary>
        public FamilySymbol(Family family, string name)
        {
            Family = family;
            Name = name;
        }

        public Family Family { get; }
        public bool IsActive => _isActive;

        public void Activate()
        {
            if (_isActive) return;
            _isActive = true;
            Document?.Record(this, () => _isActive = false);
        }

        internal override BuiltInCategory CategoryValue => Family?.FamilyCategoryValue ?? BuiltInCategory.INVALID;
        internal override bool DependsOn(Element other) => other == Family;

        /// <summary>Stand-in only: instance parameters (name, storage, default value, data type) every new instance gets.</summary>
        public List<(string Name, StorageType StorageType, object DefaultValue, ForgeTypeId DataType)> StandInInstanceParameters { get; }
            = new List<(string, StorageType, object, ForgeTypeId)>();

        /// <summary>Stand-in only: nested shared families placed as sub-components with each instance.</summary>
        public List<FamilySymbol> StandInSubComponentSymbols { get; } = new List<FamilySymbol>();
    }

    public class Instance : Element
    {
        /// <summary>
        /// This always gives the identity transform for instances that are not family instances,
        /// whereas Revit returns each instance's actual placement transform.
        /// </summary>
        public virtual Transform GetTotalTransform() => Transform.Identity;
    }

    public class FamilyInstance : Instance
    {
        private FamilySymbol _symbol;
        private Location _location;
        private readonly ElementId _levelId;

        internal FamilyInstance(FamilySymbol symbol, Level level, Element host, Transform orientation)
        {
            _symbol = symbol;
            _levelId = level?.Id ?? ElementId.InvalidElementId;
            Host = host;
            Orientation = orientation ?? Transform.Identity;
            Name = symbol.Name;
            AddInstanceParameters(symbol);
        }

        /// <summary>Rotation part of the instance transform (origin unused).</summary>
        internal Transform Orientation { get; set; }

        internal void SetLocation(Location location) => _location = location;

        public override Location Location => _location;
        public Element Host { get; }
        public Element SuperComponent { get; internal set; }

        public override ElementId LevelId =>
            get_Parameter(BuiltInParameter.FAMILY_LEVEL_PARAM)?.AsElementId() ?? _levelId;

        public FamilySymbol Symbol
        {
            get => _symbol;
            set
            {
                if (value == null) throw new ArgumentNullException(nameof(value));
                var old = _symbol;
                _symbol = value;
                Document?.Record(this, () => _symbol = old);
                AddInstanceParameters(value);
            }
        }

        public XYZ HandOrientation => GetTotalTransform().BasisX;
        public XYZ FacingOrientation => GetTotalTransform().BasisY;

        public override ElementId GetTypeId() => _symbol?.Id ?? ElementId.InvalidElementId;
        internal override BuiltInCategory CategoryValue => _symbol?.CategoryValue ?? BuiltInCategory.INVALID;

        internal override bool DependsOn(Element other) =>
            other == _symbol || other == Host || other == SuperComponent || (other is Level && other.Id == LevelId);

        public ICollection<ElementId> GetSubComponentIds() =>
            Document?.AllElements.OfType<FamilyInstance>().Where(f => f.SuperComponent == this).Select(f => f.Id).ToList()
            ?? new List<ElementId>();

        public override Transform GetTotalTransform()
        {
            var t = Transform.Identity;
            if (_location is LocationCurve lc && lc.Curve != null)
            {
                XYZ p0 = lc.Curve.GetEndPoint(0);
                XYZ x = (lc.Curve.GetEndPoint(1) - p0).Normalize();
                XYZ z = Orientation.BasisZ;
                if (Math.Abs(x.DotProduct(z)) > 1 - 1e-9) z = Orientation.BasisY;
                XYZ y = z.CrossProduct(x).Normalize();
                t.BasisX = x;
                t.BasisY = y;
                t.BasisZ = x.CrossProduct(y);
                t.Origin = p0;
                return t;
            }
            t.BasisX = Orientation.BasisX;
            t.BasisY = Orientation.BasisY;
            t.BasisZ = Orientation.BasisZ;
            t.Origin = (_location as LocationPoint)?.Point ?? XYZ.Zero;
            return t;
        }

        private void AddInstanceParameters(FamilySymbol symbol)
        {
            foreach (var p in symbol.StandInInstanceParameters)
                if (LookupParameter(p.Name) == null)
                    AddParameter(p.Name, p.StorageType, p.DefaultValue, p.DataType);
        }

        /// <summary>For a point placed on a level, the elevation parameters and the point's height are one value.</summary>
        internal override void OnParameterSet(Parameter parameter)
        {
            var bip = ((InternalDefinition)parameter.Definition).BuiltInParameter;
            if (bip != BuiltInParameter.INSTANCE_ELEVATION_PARAM && bip != BuiltInParameter.INSTANCE_FREE_HOST_OFFSET_PARAM) return;
            if (!(_location is LocationPoint lp) || !(Document?.GetElement(LevelId) is Level level)) return;
            var p = lp.Point;
            lp.Point = new XYZ(p.X, p.Y, level.Elevation + parameter.AsDouble());
        }

        internal void SyncElevation()
        {
            if (!(_location is LocationPoint lp) || Document == null || !(Document.GetElement(LevelId) is Level level)) return;
            double offset = lp.Point.Z - level.Elevation;
            foreach (var bip in new[] { BuiltInParameter.INSTANCE_ELEVATION_PARAM, BuiltInParameter.INSTANCE_FREE_HOST_OFFSET_PARAM })
            {
                var parameter = get_Parameter(bip);
                if (parameter != null && Math.Abs(parameter.AsDouble() - offset) > 1e-12) parameter.SetValue(offset);
            }
        }
    }

    public class Level : Element
    {
        private double _elevation;

        /// <summary>Stand-in only: a level at <paramref name="elevation"/> feet.</summary>
        public Level(string name, double elevation)
        {
            Name = name;
            _elevation = elevation;
        }

        public double Elevation
        {
            get => _elevation;
            set
            {
                double old = _elevation;
                _elevation = value;
                Document?.Record(this, () => _elevation = old);
            }
        }

        /// <summary>
        /// This gives the same value as Elevation. In Revit, Elevation is measured from the level
        /// type's elevation base and ProjectElevation from the project origin, so the two can
        /// differ.
        /// </summary>
        public double ProjectElevation => _elevation;
        internal override BuiltInCategory CategoryValue => BuiltInCategory.OST_Levels;
    }

    public class Material : Element
    {
        /// <summary>Stand-in only: a material with an empty Mark.</summary>
        public Material(string name)
        {
            Name = name;
            AddParameter(BuiltInParameter.ALL_MODEL_MARK);
        }

        internal override BuiltInCategory CategoryValue => BuiltInCategory.OST_Materials;
    }

    public class HostObject : Element { }

    public class Wall : HostObject
    {
        internal override BuiltInCategory CategoryValue => BuiltInCategory.OST_Walls;
    }

    public class CeilingAndFloor : HostObject { }

    public class Floor : CeilingAndFloor
    {
        internal override BuiltInCategory CategoryValue => BuiltInCategory.OST_Floors;
    }

    public class Toposolid : HostObject
    {
        internal override BuiltInCategory CategoryValue => BuiltInCategory.OST_Toposolid;
    }

    public class RoofBase : HostObject
    {
        internal override BuiltInCategory CategoryValue => BuiltInCategory.OST_Roofs;
    }

    public class FootPrintRoof : RoofBase
    {
        private readonly ModelCurveArrArray _profiles = new ModelCurveArrArray();
        private readonly HashSet<ModelCurve> _slopeDefining = new HashSet<ModelCurve>();

        /// <summary>Stand-in only: adds a closed footprint loop; every curve defines slope unless told otherwise.</summary>
        public ModelCurveArray AddProfileLoop(IEnumerable<Curve> curves, bool definesSlope = true)
        {
            var loop = new ModelCurveArray();
            foreach (var curve in curves)
            {
                var modelCurve = new ModelCurve(curve);
                loop.Append(modelCurve);
                if (definesSlope) _slopeDefining.Add(modelCurve);
            }
            _profiles.Append(loop);
            return loop;
        }

        public ModelCurveArrArray GetProfiles() => _profiles;
        public bool get_DefinesSlope(ModelCurve curve) => _slopeDefining.Contains(curve);

        public void set_DefinesSlope(ModelCurve curve, bool value)
        {
            bool old = _slopeDefining.Contains(curve);
            if (value) _slopeDefining.Add(curve); else _slopeDefining.Remove(curve);
            Document?.Record(this, () => { if (old) _slopeDefining.Add(curve); else _slopeDefining.Remove(curve); });
        }
    }

    public class CurveElement : Element
    {
        private Curve _curve;

        internal CurveElement(Curve curve) { _curve = curve; }

        public Curve GeometryCurve
        {
            get => _curve;
            set
            {
                var old = _curve;
                _curve = value;
                Document?.Record(this, () => _curve = old);
            }
        }
    }

    public class ModelCurve : CurveElement
    {
        /// <summary>Stand-in only: a model line along <paramref name="curve"/>.</summary>
        public ModelCurve(Curve curve) : base(curve) { }

        internal override BuiltInCategory CategoryValue => BuiltInCategory.OST_Lines;
    }

    public class ModelCurveArray : IEnumerable
    {
        private readonly List<ModelCurve> _items = new List<ModelCurve>();

        public int Size => _items.Count;
        public bool IsEmpty => _items.Count == 0;
        public ModelCurve get_Item(int index) => _items[index];
        public void Append(ModelCurve curve) => _items.Add(curve);
        public IEnumerator GetEnumerator() => _items.GetEnumerator();
    }

    public class ModelCurveArrArray : IEnumerable
    {
        private readonly List<ModelCurveArray> _items = new List<ModelCurveArray>();

        public int Size => _items.Count;
        public bool IsEmpty => _items.Count == 0;
        public ModelCurveArray get_Item(int index) => _items[index];
        public void Append(ModelCurveArray curves) => _items.Add(curves);
        public IEnumerator GetEnumerator() => _items.GetEnumerator();
    }

    public class SketchPlane : Element
    {
        private readonly Plane _plane;

        private SketchPlane(Plane plane) { _plane = plane; }

        public static SketchPlane Create(Document document, Plane plane)
        {
            if (plane == null) throw new ArgumentNullException(nameof(plane));
            var sketchPlane = new SketchPlane(plane);
            document.AddElement(sketchPlane);
            return sketchPlane;
        }

        public Plane GetPlane() => _plane;
        public Reference GetPlaneReference() => new Reference(this);
    }
}
