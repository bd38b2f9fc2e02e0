// Part of the Revit API stand-in (RevitAPI.dll): FilteredElementCollector and the element filters, run over a
// document's elements in id order.
using System.Collections;

namespace Autodesk.Revit.DB;

public abstract partial class ElementFilter
{
    /// <summary>
    /// Filters here are plain predicates over the document's elements: each chained call on a
    /// collector adds one, an element must pass all of them, and every extraction method reruns the
    /// whole match.
    /// </summary>
    internal ElementFilter() { }
    public bool Inverted { get; protected set; }
    internal abstract bool Matches(Element element);
    public bool PassesFilter(Element element) => Matches(element) != Inverted;
}

public partial class ElementCategoryFilter : ElementFilter
{
    private readonly BuiltInCategory _category;
    public ElementCategoryFilter(BuiltInCategory category) : this(category, false) { }
    public ElementCategoryFilter(BuiltInCategory category, bool inverted) { _category = category; Inverted = inverted; }
    public ElementCategoryFilter(ElementId categoryId) : this((BuiltInCategory)categoryId.Value) { }
    public ElementId CategoryId => new(_category);
    internal override bool Matches(Element element) => element.Category?.BuiltInCategory == _category;
}

public partial class ElementMulticategoryFilter : ElementFilter
{
    private readonly HashSet<BuiltInCategory> _categories;
    public ElementMulticategoryFilter(ICollection<BuiltInCategory> categories) : this(categories, false) { }
    public ElementMulticategoryFilter(ICollection<BuiltInCategory> categories, bool inverted)
    {
        _categories = categories.ToHashSet();
        Inverted = inverted;
    }
    public ElementMulticategoryFilter(ICollection<ElementId> categoryIds) : this(categoryIds.Select(id => (BuiltInCategory)id.Value).ToList()) { }
    internal override bool Matches(Element element) => element.Category is { } c && _categories.Contains(c.BuiltInCategory);
}

/// <summary>Passes elements of the class or of classes derived from it, as Revit's class filter does.</summary>
public partial class ElementClassFilter : ElementFilter
{
    private readonly Type _type;
    public ElementClassFilter(Type type) : this(type, false) { }
    public ElementClassFilter(Type type, bool inverted)
    {
        if (!typeof(Element).IsAssignableFrom(type))
            throw new Autodesk.Revit.Exceptions.ArgumentException("Input type is not a subclass of Element.", nameof(type));
        _type = type;
        Inverted = inverted;
    }
    internal override bool Matches(Element element) => _type.IsInstanceOfType(element);
}

public partial class ElementIsElementTypeFilter : ElementFilter
{
    public ElementIsElementTypeFilter() : this(false) { }
    public ElementIsElementTypeFilter(bool inverted) { Inverted = inverted; }
    internal override bool Matches(Element element) => element is ElementType;
}

public partial class ElementOwnerViewFilter : ElementFilter
{
    private readonly ElementId _viewId;
    public ElementOwnerViewFilter(ElementId viewId) : this(viewId, false) { }
    public ElementOwnerViewFilter(ElementId viewId, bool inverted) { _viewId = viewId; Inverted = inverted; }
    internal override bool Matches(Element element) => element.OwnerViewId == _viewId;
}

public partial class FilteredElementCollector : IEnumerable<Element>, IDisposable
{
    private readonly Document _document;
    private readonly List<Func<Element, bool>> _filters = new();

    public FilteredElementCollector(Document document)
    {
        _document = document ?? throw new Autodesk.Revit.Exceptions.ArgumentNullException(nameof(document));
    }

    /// <summary>Collects only the elements visible in the view, as Revit's view-scoped collector does.</summary>
    public FilteredElementCollector(Document document, ElementId viewId) : this(document)
    {
        if (document.GetElement(viewId) is not View view)
            throw new Autodesk.Revit.Exceptions.ArgumentException("viewId is not a view.", nameof(viewId));
        _filters.Add(view.ShowsElement);
    }

    public FilteredElementCollector OfClass(Type type) => WherePasses(new ElementClassFilter(type));
    public FilteredElementCollector OfCategory(BuiltInCategory category) => WherePasses(new ElementCategoryFilter(category));
    public FilteredElementCollector WhereElementIsElementType() => WherePasses(new ElementIsElementTypeFilter());
    public FilteredElementCollector WhereElementIsNotElementType() => WherePasses(new ElementIsElementTypeFilter(true));
    public FilteredElementCollector OwnedByView(ElementId viewId) => WherePasses(new ElementOwnerViewFilter(viewId));

    public FilteredElementCollector WherePasses(ElementFilter filter)
    {
        _filters.Add(filter.PassesFilter);
        return this;
    }

    /// <summary>
    /// With no filter added, the match passes every element of the document, whereas Revit throws
    /// an InvalidOperationException when a collector with no filter is iterated or its elements are
    /// extracted.
    /// </summary>
    private IEnumerable<Element> Matching() => _document.AllElements.Where(e => _filters.All(f => f(e))).ToList();

    public IList<Element> ToElements() => Matching().ToList();
    public ICollection<ElementId> ToElementIds() => Matching().Select(e => e.Id).ToList();
    public Element? FirstElement() => Matching().FirstOrDefault();
    public int GetElementCount() => Matching().Count();
    public IEnumerator<Element> GetEnumerator() => Matching().GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    public void Dispose() { }
}
