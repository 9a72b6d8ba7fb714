// Stand-in for the Revit API, written from this project's calls (not Autodesk's code).
// FilteredElementCollector and element filters over the document's valid elements.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public abstract class ElementFilter
    {
        internal abstract bool Passes(Element e);

        /// <summary>
        /// A null element gives false in this stub; Revit throws an ArgumentNullException for a
        /// null argument.
        /// </summary>
        public bool PassesFilter(Element element) => element != null && Passes(element);
    }

    public abstract class ElementQuickFilter : ElementFilter { }

    public abstract class ElementLogicalFilter : ElementFilter
    {
        internal ElementLogicalFilter(IList<ElementFilter> filters) { Filters = new List<ElementFilter>(filters); }

        internal List<ElementFilter> Filters { get; }
        public IList<ElementFilter> GetFilters() => new List<ElementFilter>(Filters);
    }

    public class ElementClassFilter : ElementQuickFilter
    {
        private readonly Type _type;
        private readonly bool _inverted;

        public ElementClassFilter(Type type) : this(type, false) { }

        public ElementClassFilter(Type type, bool inverted)
        {
            // Any Element subclass is accepted here; Revit rejects, with an ArgumentException, the
            // few subclasses this filter does not support.
            if (type == null || !typeof(Element).IsAssignableFrom(type)) throw new ArgumentException("The type is not an Element class.", nameof(type));
            _type = type;
            _inverted = inverted;
        }

        internal override bool Passes(Element e) => _type.IsInstanceOfType(e) != _inverted;
    }

    public class ElementCategoryFilter : ElementQuickFilter
    {
        private readonly BuiltInCategory _category;
        private readonly bool _inverted;

        public ElementCategoryFilter(BuiltInCategory category) : this(category, false) { }

        public ElementCategoryFilter(BuiltInCategory category, bool inverted)
        {
            _category = category;
            _inverted = inverted;
        }

        internal override bool Passes(Element e) => (e.CategoryValue == _category) != _inverted;
    }

    public class ElementMulticategoryFilter : ElementQuickFilter
    {
        private readonly HashSet<BuiltInCategory> _categories;
        private readonly bool _inverted;

        public ElementMulticategoryFilter(ICollection<BuiltInCategory> categories) : this(categories, false) { }

        public ElementMulticategoryFilter(ICollection<BuiltInCategory> categories, bool inverted)
        {
            _categories = new HashSet<BuiltInCategory>(categories);
            _inverted = inverted;
        }

        internal override bool Passes(Element e) => _categories.Contains(e.CategoryValue) != _inverted;
    }

    public class ElementIsElementTypeFilter : ElementQuickFilter
    {
        private readonly bool _inverted;

        public ElementIsElementTypeFilter() : this(false) { }
        public ElementIsElementTypeFilter(bool inverted) { _inverted = inverted; }

        internal override bool Passes(Element e) => (e is ElementType) != _inverted;
    }

    public class LogicalOrFilter : ElementLogicalFilter
    {
        public LogicalOrFilter(ElementFilter filter1, ElementFilter filter2) : base(new[] { filter1, filter2 }) { }
        public LogicalOrFilter(IList<ElementFilter> filters) : base(filters) { }

        internal override bool Passes(Element e) => Filters.Any(f => f.Passes(e));
    }

    public class LogicalAndFilter : ElementLogicalFilter
    {
        public LogicalAndFilter(ElementFilter filter1, ElementFilter filter2) : base(new[] { filter1, filter2 }) { }
        public LogicalAndFilter(IList<ElementFilter> filters) : base(filters) { }

        internal override bool Passes(Element e) => Filters.All(f => f.Passes(e));
    }

    public class FilteredElementCollector : IEnumerable<Element>
    {
        private readonly Document _document;
        private readonly ICollection<ElementId> _ids;
        private readonly List<ElementFilter> _filters = new List<ElementFilter>();

        public FilteredElementCollector(Document document)
        {
            _document = document ?? throw new ArgumentNullException(nameof(document));
        }

        public FilteredElementCollector(Document document, ICollection<ElementId> elementIds) : this(document)
        {
            _ids = new HashSet<ElementId>(elementIds);
        }

        public FilteredElementCollector OfClass(Type type) => WherePasses(new ElementClassFilter(type));
        public FilteredElementCollector OfCategory(BuiltInCategory category) => WherePasses(new ElementCategoryFilter(category));
        public FilteredElementCollector OfCategoryId(ElementId categoryId) => OfCategory((BuiltInCategory)categoryId.Value);
        public FilteredElementCollector WhereElementIsElementType() => WherePasses(new ElementIsElementTypeFilter());
        public FilteredElementCollector WhereElementIsNotElementType() => WherePasses(new ElementIsElementTypeFilter(true));

        public FilteredElementCollector WherePasses(ElementFilter filter)
        {
            _filters.Add(filter ?? throw new ArgumentNullException(nameof(filter)));
            return this;
        }

        public IList<Element> ToElements() => Matches().ToList();
        public ICollection<ElementId> ToElementIds() => Matches().Select(e => e.Id).ToList();
        public Element FirstElement() => Matches().FirstOrDefault();
        public ElementId FirstElementId() => FirstElement()?.Id ?? ElementId.InvalidElementId;
        public int GetElementCount() => Matches().Count();

        public IEnumerator<Element> GetEnumerator() => Matches().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        /// <summary>
        /// With no filter applied this yields every valid element; Revit throws an
        /// InvalidOperationException when a collector with no filter is iterated or its elements
        /// are extracted.
        /// </summary>
        private IEnumerable<Element> Matches() =>
            _document.AllElements.Where(e => (_ids == null || _ids.Contains(e.Id)) && _filters.All(f => f.Passes(e)));
    }
}
