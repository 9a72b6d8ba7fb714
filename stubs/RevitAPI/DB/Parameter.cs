// Stand-in for the Revit API, written from this project's calls (not Autodesk's code).
// Parameters, definitions, shared-parameter files and parameter bindings.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;

namespace Autodesk.Revit.DB
{
    public enum StorageType { None, Integer, Double, String, ElementId }

    public class Parameter
    {
        private object _value;

        internal Parameter(Element element, InternalDefinition definition, StorageType storageType, bool isReadOnly)
        {
            Element = element;
            Definition = definition;
            StorageType = storageType;
            IsReadOnly = isReadOnly;
        }

        public Element Element { get; }
        public Definition Definition { get; }
        public StorageType StorageType { get; }
        public bool IsReadOnly { get; internal set; }
        public bool HasValue => _value != null;
        public bool IsShared => Definition is InternalDefinition d && d.IsShared;

        public double AsDouble() => _value is double d ? d : 0.0;
        public int AsInteger() => _value is int i ? i : 0;
        public string AsString() => StorageType == StorageType.String ? _value as string : null;
        public ElementId AsElementId() => _value as ElementId ?? ElementId.InvalidElementId;

        public ForgeTypeId GetUnitTypeId()
        {
            if (StorageType != StorageType.Double)
                throw new InvalidOperationException("The parameter does not have a unit.");
            return Units.UnitFor(Definition.GetDataType());
        }

        public string AsValueString()
        {
            switch (StorageType)
            {
                case StorageType.Double:
                    return HasValue ? UnitFormatUtils.Format(Units, Definition.GetDataType(), AsDouble(), false) : null;
                case StorageType.Integer:
                    if (!HasValue) return null;
                    if (Definition.GetDataType() == SpecTypeId.Boolean.YesNo) return AsInteger() != 0 ? "Yes" : "No";
                    return AsInteger().ToString(CultureInfo.CurrentCulture);
                case StorageType.ElementId:
                    return HasValue ? Element?.Document?.GetElement(AsElementId())?.Name : null;
                case StorageType.String:
                    return AsString();
                default:
                    return null;
            }
        }

        public bool Set(double value) => StorageType == StorageType.Double && Assign(value);
        public bool Set(int value) => StorageType == StorageType.Integer && Assign(value);
        public bool Set(string value) => StorageType == StorageType.String && Assign(value);
        public bool Set(ElementId value) => StorageType == StorageType.ElementId && value is not null && Assign(value);

        public bool SetValueString(string valueString)
        {
            if (StorageType == StorageType.Double)
                return UnitFormatUtils.TryParse(Units, Definition.GetDataType(), valueString, out double v) && Set(v);
            if (StorageType == StorageType.Integer)
                return int.TryParse(valueString, NumberStyles.Integer, CultureInfo.CurrentCulture, out int i) && Set(i);
            return false;
        }

        private Units Units => Element?.Document?.GetUnits() ?? new Units();

        private bool Assign(object value)
        {
            if (IsReadOnly || Element is { IsValidObject: false }) return false;
            SetValue(value);
            Element?.OnParameterSet(this);
            return true;
        }

        /// <summary>Stores the value and records the change in the element's document.</summary>
        internal void SetValue(object value)
        {
            object old = _value;
            _value = value;
            Element?.Document?.Record(Element, () => _value = old);
        }
    }

    public class ParameterSet : IEnumerable
    {
        private readonly List<Parameter> _items;

        internal ParameterSet(IEnumerable<Parameter> items) { _items = new List<Parameter>(items); }

        public int Size => _items.Count;
        public bool IsEmpty => _items.Count == 0;
        public IEnumerator GetEnumerator() => _items.GetEnumerator();
    }

    public abstract class Definition
    {
        private readonly ForgeTypeId _dataType;

        internal Definition(string name, ForgeTypeId dataType)
        {
            Name = name;
            _dataType = dataType ?? new ForgeTypeId();
        }

        public string Name { get; }
        public ForgeTypeId GetDataType() => _dataType;

        internal StorageType StorageTypeForData()
        {
            if (_dataType == SpecTypeId.String.Text) return StorageType.String;
            if (_dataType == SpecTypeId.Boolean.YesNo || _dataType == SpecTypeId.Int) return StorageType.Integer;
            if (_dataType == SpecTypeId.Reference.Material) return StorageType.ElementId;
            return StorageType.Double;
        }
    }

    public class InternalDefinition : Definition
    {
        internal InternalDefinition(string name, ForgeTypeId dataType, BuiltInParameter builtInParameter = BuiltInParameter.INVALID, Guid? guid = null)
            : base(name, dataType)
        {
            BuiltInParameter = builtInParameter;
            Guid = guid;
        }

        public BuiltInParameter BuiltInParameter { get; }
        public bool VariesAcrossGroups { get; internal set; }
        internal Guid? Guid { get; }
        internal bool IsShared => Guid.HasValue;
    }

    public class ExternalDefinition : Definition
    {
        internal ExternalDefinition(string name, ForgeTypeId dataType, Guid guid, DefinitionGroup group) : base(name, dataType)
        {
            GUID = guid;
            OwnerGroup = group;
        }

        public Guid GUID { get; }
        public DefinitionGroup OwnerGroup { get; }
    }

    public class ExternalDefinitionCreationOptions
    {
        public ExternalDefinitionCreationOptions(string name, ForgeTypeId dataType)
        {
            Name = name;
            Type = dataType;
        }

        public string Name { get; set; }
        public ForgeTypeId Type { get; set; }
        public Guid GUID { get; set; } = Guid.Empty;
    }

    /// <summary>A shared parameter file; its content lives in memory for the process, keyed by path.</summary>
    public class DefinitionFile
    {
        /// <summary>
        /// All documents in the process share these files. Groups and definitions created through
        /// them stay in memory and are never written to disk, whereas Revit saves shared parameter
        /// edits to the file itself.
        /// </summary>
        private static readonly Dictionary<string, DefinitionFile> Files = new Dictionary<string, DefinitionFile>(StringComparer.OrdinalIgnoreCase);

        private DefinitionFile(string filename)
        {
            Filename = filename;
            Groups = new DefinitionGroups(this);
        }

        public string Filename { get; }
        public DefinitionGroups Groups { get; }

        /// <summary>
        /// This only checks that the file exists and never reads its text, so the first open of a
        /// path yields no groups; Revit parses the groups and definitions the file holds. Paths
        /// that differ only in letter case share one entry.
        /// </summary>
        internal static DefinitionFile Open(string filename)
        {
            if (string.IsNullOrEmpty(filename) || !System.IO.File.Exists(filename)) return null;
            lock (Files)
            {
                if (!Files.TryGetValue(filename, out var file))
                    Files[filename] = file = new DefinitionFile(filename);
                return file;
            }
        }
    }

    public class DefinitionGroups : IEnumerable<DefinitionGroup>
    {
        private readonly List<DefinitionGroup> _groups = new List<DefinitionGroup>();

        internal DefinitionGroups(DefinitionFile file) { File = file; }

        internal DefinitionFile File { get; }
        public int Size => _groups.Count;
        public bool IsEmpty => _groups.Count == 0;

        public DefinitionGroup this[string name] => _groups.Find(g => string.Equals(g.Name, name, StringComparison.OrdinalIgnoreCase));

        public DefinitionGroup Create(string name)
        {
            if (this[name] != null) throw new ArgumentException("A group with this name already exists.", nameof(name));
            var group = new DefinitionGroup(name);
            _groups.Add(group);
            return group;
        }

        public IEnumerator<DefinitionGroup> GetEnumerator() => _groups.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class DefinitionGroup
    {
        internal DefinitionGroup(string name)
        {
            Name = name;
            Definitions = new Definitions(this);
        }

        public string Name { get; }
        public Definitions Definitions { get; }
    }

    public class Definitions : IEnumerable<Definition>
    {
        private readonly List<Definition> _definitions = new List<Definition>();
        private readonly DefinitionGroup _group;

        internal Definitions(DefinitionGroup group) { _group = group; }

        public int Size => _definitions.Count;
        public bool IsEmpty => _definitions.Count == 0;

        public Definition this[string name] => _definitions.Find(d => string.Equals(d.Name, name, StringComparison.OrdinalIgnoreCase));

        public Definition Create(ExternalDefinitionCreationOptions options)
        {
            if (this[options.Name] != null) throw new ArgumentException("A definition with this name already exists.", nameof(options));
            var definition = new ExternalDefinition(options.Name, options.Type,
                options.GUID == Guid.Empty ? Guid.NewGuid() : options.GUID, _group);
            _definitions.Add(definition);
            return definition;
        }

        public IEnumerator<Definition> GetEnumerator() => _definitions.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class CategorySet : IEnumerable
    {
        private readonly List<Category> _items = new List<Category>();

        public int Size => _items.Count;
        public bool IsEmpty => _items.Count == 0;

        public bool Insert(Category category)
        {
            if (category == null || Contains(category)) return false;
            _items.Add(category);
            return true;
        }

        public bool Contains(Category category) => category != null && _items.Exists(c => c.Id == category.Id);
        public IEnumerator GetEnumerator() => _items.GetEnumerator();
    }

    public class ElementSet : IEnumerable
    {
        private readonly List<Element> _items = new List<Element>();

        public int Size => _items.Count;
        public bool IsEmpty => _items.Count == 0;
        public bool Insert(Element element)
        {
            if (element == null || _items.Contains(element)) return false;
            _items.Add(element);
            return true;
        }

        public bool Contains(Element element) => _items.Contains(element);
        public IEnumerator GetEnumerator() => _items.GetEnumerator();
    }

    public abstract class Binding { }

    public abstract class ElementBinding : Binding
    {
        internal ElementBinding(CategorySet categories) { Categories = categories ?? new CategorySet(); }

        public CategorySet Categories { get; set; }
    }

    public class InstanceBinding : ElementBinding
    {
        public InstanceBinding() : base(null) { }
        public InstanceBinding(CategorySet categories) : base(categories) { }
    }

    public class TypeBinding : ElementBinding
    {
        public TypeBinding() : base(null) { }
        public TypeBinding(CategorySet categories) : base(categories) { }
    }

    public abstract class DefinitionBindingMap : IEnumerable
    {
        internal readonly List<KeyValuePair<InternalDefinition, Binding>> Entries = new List<KeyValuePair<InternalDefinition, Binding>>();

        public int Size => Entries.Count;
        public bool IsEmpty => Entries.Count == 0;

        public DefinitionBindingMapIterator ForwardIterator() => new DefinitionBindingMapIterator(Entries);
        public IEnumerator GetEnumerator()
        {
            foreach (var e in Entries) yield return e.Value;
        }
    }

    public class BindingMap : DefinitionBindingMap
    {
        private readonly Document _document;

        internal BindingMap(Document document) { _document = document; }

        /// <summary>
        /// The group argument is ignored because the map keeps no parameter group, whereas Revit
        /// stores the group with the binding.
        /// </summary>
        public bool Insert(Definition key, Binding item, ForgeTypeId groupTypeId)
        {
            if (key == null || item == null || IndexOf(key) >= 0) return false;
            var definition = key as InternalDefinition
                ?? new InternalDefinition(key.Name, key.GetDataType(), BuiltInParameter.INVALID, (key as ExternalDefinition)?.GUID);
            Entries.Add(new KeyValuePair<InternalDefinition, Binding>(definition, item));
            _document.Record(null, () => Entries.RemoveAll(e => e.Key == definition));
            return true;
        }

        public bool Insert(Definition key, Binding item) => Insert(key, item, GroupTypeId.Data);

        /// <summary>
        /// As in Insert, the group argument is ignored.
        /// </summary>
        public bool ReInsert(Definition key, Binding item, ForgeTypeId groupTypeId)
        {
            int index = key == null || item == null ? -1 : IndexOf(key);
            if (index < 0) return false;
            var old = Entries[index];
            Entries[index] = new KeyValuePair<InternalDefinition, Binding>(old.Key, item);
            _document.Record(null, () => { int i = Entries.FindIndex(e => e.Key == old.Key); if (i >= 0) Entries[i] = old; });
            return true;
        }

        public bool ReInsert(Definition key, Binding item) => ReInsert(key, item, GroupTypeId.Data);

        public bool Contains(Definition key) => key != null && IndexOf(key) >= 0;

        public Binding get_Item(Definition key)
        {
            int index = key == null ? -1 : IndexOf(key);
            return index < 0 ? null : Entries[index].Value;
        }

        private int IndexOf(Definition key) =>
            Entries.FindIndex(e => e.Key == key || string.Equals(e.Key.Name, key.Name, StringComparison.OrdinalIgnoreCase));
    }

    public class DefinitionBindingMapIterator
    {
        private readonly List<KeyValuePair<InternalDefinition, Binding>> _entries;
        private int _index = -1;

        internal DefinitionBindingMapIterator(List<KeyValuePair<InternalDefinition, Binding>> entries)
        {
            _entries = new List<KeyValuePair<InternalDefinition, Binding>>(entries);
        }

        public void Reset() => _index = -1;
        public bool MoveNext() => ++_index < _entries.Count;
        public Definition Key => _index >= 0 && _index < _entries.Count ? _entries[_index].Key : null;
        public object Current => _index >= 0 && _index < _entries.Count ? _entries[_index].Value : null;
    }
}
