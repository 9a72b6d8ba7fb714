// Stand-in for the Revit API, written from this project's calls (not Autodesk's code).
// Element and its parameters, entities, geometry and category.
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB.ExtensibleStorage;

namespace Autodesk.Revit.DB
{
    public class Element
    {
        private readonly List<Parameter> _parameters = new List<Parameter>();
        private readonly Dictionary<Guid, Entity> _entities = new Dictionary<Guid, Entity>();
        private string _name = string.Empty;
        private GeometryElement _geometry;

        public Document Document { get; internal set; }
        public ElementId Id { get; internal set; } = ElementId.InvalidElementId;
        public bool IsValidObject { get; internal set; } = true;
        /// <summary>
        /// Always the invalid id in this stub; Revit returns the id of the group an element belongs
        /// to.
        /// </summary>
        public ElementId GroupId => ElementId.InvalidElementId;
        public virtual ElementId LevelId => ElementId.InvalidElementId;
        public virtual Location Location => null;

        public virtual string Name
        {
            get => _name;
            set
            {
                string old = _name;
                _name = value ?? string.Empty;
                Document?.Record(this, () => _name = old);
            }
        }

        public Category Category
        {
            get
            {
                var bic = CategoryValue;
                return Document == null || bic == BuiltInCategory.INVALID ? null : Category.GetCategory(Document, bic);
            }
        }

        internal virtual BuiltInCategory CategoryValue => BuiltInCategory.INVALID;

        public ParameterSet Parameters
        {
            get
            {
                AddBoundParameters();
                return new ParameterSet(_parameters);
            }
        }

        public Parameter LookupParameter(string name)
        {
            AddBoundParameters();
            return _parameters.Find(p => p.Definition.Name == name);
        }

        public Parameter get_Parameter(BuiltInParameter parameterId) =>
            _parameters.Find(p => ((InternalDefinition)p.Definition).BuiltInParameter == parameterId && parameterId != BuiltInParameter.INVALID);

        public virtual ElementId GetTypeId() => ElementId.InvalidElementId;

        /// <summary>Stand-in only: adds a parameter to this element (value null leaves it without a value).</summary>
        public Parameter AddParameter(string name, StorageType storageType, object value = null, ForgeTypeId dataType = null, bool isReadOnly = false) =>
            AddParameter(new InternalDefinition(name, dataType ?? DefaultDataType(storageType)), storageType, value, isReadOnly);

        /// <summary>Stand-in only: adds a built-in parameter to this element.</summary>
        public Parameter AddParameter(BuiltInParameter parameterId, object value = null, bool isReadOnly = false)
        {
            var (name, storageType, dataType) = BuiltInParameters.Describe(parameterId);
            return AddParameter(new InternalDefinition(name, dataType, parameterId), storageType, value, isReadOnly);
        }

        internal Parameter AddParameter(InternalDefinition definition, StorageType storageType, object value, bool isReadOnly)
        {
            var parameter = new Parameter(this, definition, storageType, isReadOnly);
            if (value != null) parameter.SetValue(value is long l && storageType == StorageType.ElementId ? new ElementId(l) : value);
            _parameters.Add(parameter);
            Document?.Record(this, () => _parameters.Remove(parameter));
            return parameter;
        }

        private static ForgeTypeId DefaultDataType(StorageType storageType)
        {
            switch (storageType)
            {
                case StorageType.String: return SpecTypeId.String.Text;
                case StorageType.Integer: return SpecTypeId.Int;
                case StorageType.Double: return SpecTypeId.Number;
                default: return new ForgeTypeId();
            }
        }

        /// <summary>Project parameters bound to this element's category appear on it, first without a value.</summary>
        private void AddBoundParameters()
        {
            var bic = CategoryValue;
            if (Document == null || bic == BuiltInCategory.INVALID) return;
            foreach (var entry in Document.ParameterBindings.Entries)
            {
                bool bound = this is ElementType
                    ? entry.Value is TypeBinding
                    : entry.Value is InstanceBinding;
                if (!bound || !((ElementBinding)entry.Value).Categories.Contains(Category)) continue;
                if (_parameters.Exists(p => p.Definition == entry.Key)) continue;
                var parameter = new Parameter(this, entry.Key, entry.Key.StorageTypeForData(), false);
                _parameters.Add(parameter);
            }
        }

        internal virtual void OnParameterSet(Parameter parameter) { }

        // Geometry ------------------------------------------------------------------------------

        /// <summary>Stand-in only: the geometry this element hands out; faces and edges get references to it.</summary>
        public GeometryElement StandInGeometry
        {
            get => _geometry;
            set
            {
                _geometry = value;
                _geometry?.AttachTo(this);
            }
        }

        /// <summary>
        /// options is ignored here; Revit uses it for detail level, view and whether references are
        /// computed.
        /// </summary>
        public virtual GeometryElement get_Geometry(Options options) => _geometry;

        public GeometryObject GetGeometryObjectFromReference(Reference reference) => reference?.GeometryObject;

        /// <summary>
        /// view is ignored here, and the box comes from the set geometry or, failing that, the
        /// location; Revit gives the box as shown in a non-null view.
        /// </summary>
        public BoundingBoxXYZ get_BoundingBox(View view)
        {
            var points = new List<XYZ>();
            CollectPoints(_geometry, points);
            if (points.Count == 0)
            {
                if (Location is LocationPoint lp) points.Add(lp.Point);
                else if (Location is LocationCurve lc && lc.Curve != null) { points.Add(lc.Curve.GetEndPoint(0)); points.Add(lc.Curve.GetEndPoint(1)); }
            }
            if (points.Count == 0) return null;
            return new BoundingBoxXYZ
            {
                Min = new XYZ(points.Min(p => p.X), points.Min(p => p.Y), points.Min(p => p.Z)),
                Max = new XYZ(points.Max(p => p.X), points.Max(p => p.Y), points.Max(p => p.Z)),
            };
        }

        private static void CollectPoints(GeometryElement geometry, List<XYZ> points)
        {
            if (geometry == null) return;
            foreach (GeometryObject obj in geometry)
            {
                if (obj is GeometryInstance gi) CollectPoints(gi.GetInstanceGeometry(), points);
                else if (obj is Curve c) { points.Add(c.GetEndPoint(0)); points.Add(c.GetEndPoint(1)); }
                else if (obj is Solid s)
                    foreach (Edge e in s.Edges)
                    {
                        var curve = e.AsCurve();
                        points.Add(curve.GetEndPoint(0));
                        points.Add(curve.GetEndPoint(1));
                    }
            }
        }

        // Extensible storage --------------------------------------------------------------------

        public Entity GetEntity(Schema schema)
        {
            if (schema == null) throw new ArgumentNullException(nameof(schema));
            return _entities.TryGetValue(schema.GUID, out var entity) ? new Entity(entity) : new Entity();
        }

        public void SetEntity(Entity entity)
        {
            if (entity?.Schema == null) throw new ArgumentException("The entity is not valid.", nameof(entity));
            Guid guid = entity.Schema.GUID;
            _entities.TryGetValue(guid, out var old);
            _entities[guid] = new Entity(entity);
            Document?.Record(this, () => RestoreEntity(guid, old));
        }

        public bool DeleteEntity(Schema schema)
        {
            if (schema == null || !_entities.TryGetValue(schema.GUID, out var old)) return false;
            _entities.Remove(schema.GUID);
            Document?.Record(this, () => RestoreEntity(schema.GUID, old));
            return true;
        }

        public IList<Guid> GetEntitySchemaGuids() => _entities.Keys.ToList();

        internal bool HasEntity(Guid schemaGuid) => _entities.ContainsKey(schemaGuid);

        private void RestoreEntity(Guid guid, Entity old)
        {
            if (old == null) _entities.Remove(guid);
            else _entities[guid] = old;
        }

        /// <summary>True when deleting <paramref name="other"/> deletes this element too.</summary>
        internal virtual bool DependsOn(Element other) => false;
    }

    public class Category
    {
        private Category(BuiltInCategory category)
        {
            BuiltInCategory = category;
            Id = new ElementId((long)category);
        }

        public ElementId Id { get; }
        public BuiltInCategory BuiltInCategory { get; }
        public string Name => BuiltInCategories.DisplayName(BuiltInCategory);

        public static Category GetCategory(Document document, BuiltInCategory categoryId)
        {
            if (document == null) throw new ArgumentNullException(nameof(document));
            if (categoryId == BuiltInCategory.INVALID) return null;
            if (!document.Categories.TryGetValue(categoryId, out var category))
                document.Categories[categoryId] = category = new Category(categoryId);
            return category;
        }

        public static Category GetCategory(Document document, ElementId categoryId) =>
            GetCategory(document, (BuiltInCategory)categoryId.Value);
    }
}
