// Stand-in for the Revit API, written from this project's calls (not Autodesk's code).
// The in-memory document: elements by id, deletion, and the undo log behind transactions.
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB.ExtensibleStorage;

namespace Autodesk.Revit.DB
{
    public class Document
    {
        private readonly SortedDictionary<long, Element> _elements = new SortedDictionary<long, Element>();
        private readonly List<Action> _undo = new List<Action>();
        private readonly Units _units = new Units();
        private long _nextId = 1;
        private bool _undoing;

        internal readonly Dictionary<BuiltInCategory, Category> Categories = new Dictionary<BuiltInCategory, Category>();
        internal readonly HashSet<ElementId> Added = new HashSet<ElementId>();
        internal readonly HashSet<ElementId> Modified = new HashSet<ElementId>();
        internal readonly HashSet<ElementId> Deleted = new HashSet<ElementId>();
        internal Transaction ActiveTransaction;
        internal int OpenGroups;

        /// <summary>Stand-in only: an empty project document.</summary>
        public Document(string title = "Project1", Application application = null, string pathName = "")
        {
            Title = title;
            PathName = pathName;
            Application = application ?? new Application();
            Create = new Creation.Document(this);
            ParameterBindings = new BindingMap(this);
        }

        public Application Application { get; }
        public Creation.Document Create { get; }
        public string Title { get; }
        public string PathName { get; }
        public bool IsValidObject { get; private set; } = true;
        public bool IsModifiable => ActiveTransaction != null;
        public BindingMap ParameterBindings { get; }

        public Units GetUnits() => _units;

        internal IEnumerable<Element> AllElements => _elements.Values.Where(e => e.IsValidObject).ToList();

        /// <summary>Stand-in only: adds <paramref name="element"/> under the next free id and returns the id.</summary>
        public ElementId AddElement(Element element)
        {
            if (element == null) throw new ArgumentNullException(nameof(element));
            if (element.Document != null) throw new ArgumentException("The element already belongs to a document.", nameof(element));
            var id = new ElementId(_nextId++);
            element.Id = id;
            element.Document = this;
            element.IsValidObject = true;
            _elements[id.Value] = element;
            Added.Add(id);
            Record(null, () =>
            {
                _elements.Remove(id.Value);
                element.IsValidObject = false;
            });
            return id;
        }

        public Element GetElement(ElementId id) =>
            id != null && _elements.TryGetValue(id.Value, out var e) && e.IsValidObject ? e : null;

        public Element GetElement(Reference reference) => reference == null ? null : GetElement(reference.ElementId);

        public ICollection<ElementId> Delete(ElementId elementId)
        {
            var element = GetElement(elementId) ?? throw new ArgumentException("The element does not exist in the document.", nameof(elementId));
            var deleted = new List<ElementId>();
            DeleteWithDependents(element, deleted);
            return deleted;
        }

        public ICollection<ElementId> Delete(ICollection<ElementId> elementIds)
        {
            var deleted = new List<ElementId>();
            foreach (var id in elementIds.ToList())
            {
                var element = GetElement(id);
                if (element != null) DeleteWithDependents(element, deleted);
            }
            return deleted;
        }

        private void DeleteWithDependents(Element element, List<ElementId> deleted)
        {
            element.IsValidObject = false;
            deleted.Add(element.Id);
            if (!Added.Remove(element.Id)) Deleted.Add(element.Id);
            Modified.Remove(element.Id);
            Record(null, () => element.IsValidObject = true);
            foreach (var dependent in _elements.Values.Where(e => e.IsValidObject && e.DependsOn(element)).ToList())
                DeleteWithDependents(dependent, deleted);
        }

        /// <summary>Nothing is derived in the stand-in, so there is nothing to recompute.</summary>
        public void Regenerate() { }

        public void EraseSchemaAndAllEntities(Schema schema)
        {
            if (schema == null) throw new ArgumentNullException(nameof(schema));
            foreach (var element in _elements.Values.Where(e => e.IsValidObject))
                element.DeleteEntity(schema);
        }

        /// <summary>
        /// saveModified is ignored and nothing is written; Revit saves a modified document when it
        /// is true.
        /// </summary>
        public bool Close(bool saveModified)
        {
            if (ActiveTransaction != null) throw new InvalidOperationException("The document has an open transaction.");
            IsValidObject = false;
            return true;
        }

        // Undo log -------------------------------------------------------------------------------

        /// <summary>Notes a change; inside a transaction or group it can be undone.</summary>
        internal void Record(Element element, Action undo)
        {
            if (_undoing) return;
            if (element != null && element.Id != ElementId.InvalidElementId && !Added.Contains(element.Id))
                Modified.Add(element.Id);
            // Changes made with neither a transaction nor a group open are applied here but not
            // logged for undo; Revit refuses them with a ModificationOutsideTransactionException.
            if (ActiveTransaction != null || OpenGroups > 0) _undo.Add(undo);
        }

        internal int UndoMark => _undo.Count;

        internal void UndoTo(int mark)
        {
            _undoing = true;
            try
            {
                for (int i = _undo.Count - 1; i >= mark; i--)
                {
                    _undo[i]();
                    _undo.RemoveAt(i);
                }
            }
            finally
            {
                _undoing = false;
            }
        }

        internal void ClearChanges()
        {
            Added.Clear();
            Modified.Clear();
            Deleted.Clear();
            if (ActiveTransaction == null && OpenGroups == 0) _undo.Clear();
        }
    }
}
