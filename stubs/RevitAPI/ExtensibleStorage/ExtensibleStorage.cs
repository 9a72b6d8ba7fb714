// Stand-in for the Revit API, written from this project's calls (not Autodesk's code).
// Extensible storage: a session-wide schema registry, entities held on elements, DataStorage.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB.ExtensibleStorage
{
    public enum AccessLevel { Public, Vendor, Application }

    public class Schema
    {
        private static readonly Dictionary<Guid, Schema> Registry = new Dictionary<Guid, Schema>();
        private readonly List<Field> _fields;

        internal Schema(SchemaBuilder builder)
        {
            GUID = builder.Guid;
            SchemaName = builder.SchemaName;
            VendorId = builder.VendorId;
            Documentation = builder.Documentation;
            ReadAccessLevel = builder.ReadAccessLevel;
            WriteAccessLevel = builder.WriteAccessLevel;
            _fields = builder.Fields.Select(f => new Field(this, f.FieldName, f.ValueType, f.Documentation)).ToList();
        }

        public Guid GUID { get; }
        public string SchemaName { get; }
        public string VendorId { get; }
        public string Documentation { get; }
        /// <summary>
        /// Access levels are stored but never checked in this stub, unlike Revit, which refuses
        /// reads or writes from add-ins outside the vendor or application that the level names.
        /// </summary>
        public AccessLevel ReadAccessLevel { get; }
        public AccessLevel WriteAccessLevel { get; }
        /// <summary>
        /// Nothing in this stub ever sets this to false, whereas in Revit a schema object becomes
        /// invalid once the schema is erased.
        /// </summary>
        public bool IsValidObject { get; private set; } = true;

        public IList<Field> ListFields() => new List<Field>(_fields);
        public Field GetField(string fieldName) => _fields.Find(f => f.FieldName == fieldName);

        public static Schema Lookup(Guid guid)
        {
            lock (Registry) return Registry.TryGetValue(guid, out var schema) ? schema : null;
        }

        public static IList<Schema> ListSchemas()
        {
            lock (Registry) return Registry.Values.ToList();
        }

        internal static void Register(Schema schema)
        {
            lock (Registry)
            {
                if (Registry.ContainsKey(schema.GUID)) throw new InvalidOperationException("A schema with this GUID already exists.");
                Registry[schema.GUID] = schema;
            }
        }
    }

    public class SchemaBuilder
    {
        internal readonly List<FieldBuilder> Fields = new List<FieldBuilder>();

        public SchemaBuilder(Guid guid) { Guid = guid; }

        internal Guid Guid { get; }
        internal string SchemaName { get; private set; }
        internal string VendorId { get; private set; }
        internal string Documentation { get; private set; }
        internal AccessLevel ReadAccessLevel { get; private set; } = AccessLevel.Public;
        internal AccessLevel WriteAccessLevel { get; private set; } = AccessLevel.Public;

        public SchemaBuilder SetSchemaName(string name) { SchemaName = name; return this; }
        public SchemaBuilder SetVendorId(string vendorId) { VendorId = vendorId; return this; }
        public SchemaBuilder SetDocumentation(string documentation) { Documentation = documentation; return this; }
        public SchemaBuilder SetReadAccessLevel(AccessLevel level) { ReadAccessLevel = level; return this; }
        public SchemaBuilder SetWriteAccessLevel(AccessLevel level) { WriteAccessLevel = level; return this; }

        /// <summary>
        /// Any Type is accepted as a field type in this stub, unlike Revit, which accepts only its
        /// supported value types (such as int, double, bool, string, Guid, ElementId, XYZ, UV and
        /// Entity) and throws for others.
        /// </summary>
        public FieldBuilder AddSimpleField(string fieldName, Type fieldType)
        {
            if (Fields.Exists(f => f.FieldName == fieldName)) throw new ArgumentException("A field with this name already exists.", nameof(fieldName));
            var field = new FieldBuilder(fieldName, fieldType);
            Fields.Add(field);
            return field;
        }

        public Schema Finish()
        {
            if (string.IsNullOrEmpty(SchemaName)) throw new InvalidOperationException("The schema has no name.");
            var schema = new Schema(this);
            Schema.Register(schema);
            return schema;
        }
    }

    public class FieldBuilder
    {
        internal FieldBuilder(string fieldName, Type valueType)
        {
            FieldName = fieldName;
            ValueType = valueType;
        }

        internal string FieldName { get; }
        internal Type ValueType { get; }
        internal string Documentation { get; private set; }

        public FieldBuilder SetDocumentation(string documentation) { Documentation = documentation; return this; }
    }

    public class Field
    {
        private readonly Schema _schema;

        internal Field(Schema schema, string fieldName, Type valueType, string documentation)
        {
            _schema = schema;
            FieldName = fieldName;
            ValueType = valueType;
            Documentation = documentation;
        }

        public string FieldName { get; }
        public Type ValueType { get; }
        public string Documentation { get; }
        public Schema Schema => _schema;
    }

    public class Entity
    {
        private readonly Dictionary<string, object> _values = new Dictionary<string, object>();

        /// <summary>An entity without a schema (what GetEntity returns when the element holds none).</summary>
        public Entity() { }

        public Entity(Schema schema) { Schema = schema ?? throw new ArgumentNullException(nameof(schema)); }

        internal Entity(Entity other)
        {
            Schema = other.Schema;
            _values = new Dictionary<string, object>(other._values);
        }

        public Schema Schema { get; }
        public Guid SchemaGUID => Schema?.GUID ?? Guid.Empty;
        public bool IsValid() => Schema != null && Schema.IsValidObject;

        public T Get<T>(string fieldName) => Get<T>(FieldOf(fieldName));

        /// <summary>
        /// This stub takes no unit argument for any field type, unlike Revit, where double, XYZ and
        /// UV fields must be read and written through the overloads that take a unit type.
        /// </summary>
        public T Get<T>(Field field)
        {
            CheckType<T>(field);
            return _values.TryGetValue(field.FieldName, out var value) ? (T)value : default;
        }

        public void Set<T>(string fieldName, T value) => Set(FieldOf(fieldName), value);

        public void Set<T>(Field field, T value)
        {
            CheckType<T>(field);
            _values[field.FieldName] = value;
        }

        private Field FieldOf(string fieldName)
        {
            if (Schema == null) throw new InvalidOperationException("The entity is not valid.");
            return Schema.GetField(fieldName) ?? throw new ArgumentException("The schema has no field " + fieldName + ".", nameof(fieldName));
        }

        private void CheckType<T>(Field field)
        {
            if (field == null) throw new ArgumentNullException(nameof(field));
            if (Schema == null || field.Schema != Schema) throw new ArgumentException("The field does not belong to this entity's schema.", nameof(field));
            if (field.ValueType != typeof(T)) throw new ArgumentException("The field's type is " + field.ValueType + ", not " + typeof(T) + ".");
        }
    }

    public class DataStorage : Element
    {
        private DataStorage() { }

        public static DataStorage Create(Document document)
        {
            var dataStorage = new DataStorage();
            document.AddElement(dataStorage);
            return dataStorage;
        }
    }

    public class ExtensibleStorageFilter : ElementQuickFilter
    {
        private readonly Guid _schemaGuid;

        public ExtensibleStorageFilter(Guid schemaGuid) { _schemaGuid = schemaGuid; }

        internal override bool Passes(Element e) => e.HasEntity(_schemaGuid);
    }
}
