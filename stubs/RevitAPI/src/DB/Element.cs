// Part of the Revit API stand-in (RevitAPI.dll): ElementId, Element and its basic kinds (types, families,
// instances, project information), categories and locations.
using System.Collections;

namespace Autodesk.Revit.DB;

public partial class ElementId : IEquatable<ElementId>, IComparable<ElementId>
{
    /// <summary>
    /// Elements keep their category, type, level and owner view as ids that are resolved through
    /// their document, and hold their parameters in a plain list. Changes to name, type, location
    /// and activation go through Modify, which needs an open transaction and records an undo step
    /// once the element is in a document.
    /// </summary>
    public ElementId(long id) { Value = id; }
    public ElementId(BuiltInCategory category) { Value = (long)category; }
    public ElementId(BuiltInParameter parameter) { Value = (long)parameter; }

    public static ElementId InvalidElementId { get; } = new(-1L);

    public long Value { get; }

    public bool Equals(ElementId? other) => other is not null && other.Value == Value;
    public override bool Equals(object? obj) => obj is ElementId other && Equals(other);
    public override int GetHashCode() => Value.GetHashCode();
    public int CompareTo(ElementId? other) => other is null ? 1 : Value.CompareTo(other.Value);
    public override string ToString() => Value.ToString();

    public static bool operator ==(ElementId? a, ElementId? b) => a is null ? b is null : a.Equals(b);
    public static bool operator !=(ElementId? a, ElementId? b) => !(a == b);
}

/// <summary>
/// An element of a document's in-memory model. Stand-in files create elements with their internal
/// constructors and object initializers, then hand them to <see cref="Document.AddElement{T}"/>.
/// </summary>
public partial class Element : IDisposable
{
    private string? _name;
    private List<Parameter> _parameters = new();

    internal Element() { }

    public ElementId Id { get; internal set; } = ElementId.InvalidElementId;
    public Document Document { get; internal set; } = null!;
    public bool IsValidObject => Document is not null && Document.Contains(this);
    public ElementId OwnerViewId { get; internal set; } = ElementId.InvalidElementId;
    public bool ViewSpecific => OwnerViewId != ElementId.InvalidElementId;

    /// <summary>The element's built-in category; INVALID for elements that have none.</summary>
    internal BuiltInCategory BuiltInCategoryValue { get; set; } = BuiltInCategory.INVALID;
    internal ElementId TypeIdValue { get; set; } = ElementId.InvalidElementId;
    internal ElementId LevelIdValue { get; set; } = ElementId.InvalidElementId;

    public virtual Category? Category =>
        Document?.Settings.Categories.Find(BuiltInCategoryValue);

    public virtual ElementId LevelId => LevelIdValue;

    private Location? _location;
    public Location? Location
    {
        get => _location;
        internal set
        {
            _location = value;
            if (value is not null) value.Owner = this;
        }
    }

    /// <summary>Elements without a name of their own are named after their type, as instances are in Revit.</summary>
    public virtual string Name
    {
        get => _name ?? (Document?.GetElement(TypeIdValue) as ElementType)?.Name ?? string.Empty;
        set
        {
            if (string.IsNullOrWhiteSpace(value))
                throw new Autodesk.Revit.Exceptions.ArgumentException("The name cannot be empty.", nameof(value));
            var old = _name;
            Modify(() => _name = value, () => _name = old);
        }
    }

    public ElementId GetTypeId() => TypeIdValue;

    public virtual ElementId ChangeTypeId(ElementId typeId)
    {
        if (Document.GetElement(typeId) is not ElementType type)
            throw new Autodesk.Revit.Exceptions.ArgumentException("The type id does not name an element type of this document.", nameof(typeId));
        if (type.BuiltInCategoryValue != BuiltInCategoryValue && type.GetType() != (Document.GetElement(TypeIdValue)?.GetType()))
            throw new Autodesk.Revit.Exceptions.ArgumentException("The type is not valid for this element.", nameof(typeId));
        var old = TypeIdValue;
        Modify(() => TypeIdValue = typeId, () => TypeIdValue = old);
        return Id;
    }

    // ── Parameters ──────────────────────────────────────────────────────────

    public ParameterSet Parameters => new(_parameters);

    public IList<Parameter> GetOrderedParameters() => _parameters.ToList();

    public Parameter? LookupParameter(string name) => _parameters.FirstOrDefault(p => p.Definition.Name == name);

    public IList<Parameter> GetParameters(string name) => _parameters.Where(p => p.Definition.Name == name).ToList();

    public Parameter? get_Parameter(BuiltInParameter parameterId) =>
        _parameters.FirstOrDefault(p => p.Definition is InternalDefinition d && d.BuiltInParameter == parameterId);

    public Parameter? get_Parameter(Definition definition) => _parameters.FirstOrDefault(p => p.Definition == definition);

    /// <summary>Adds a parameter to this element; stand-in files describe each element kind's parameters with it.</summary>
    internal Parameter AddParameter(Parameter parameter)
    {
        _parameters.Add(parameter);
        return parameter;
    }

    // ── Geometry ────────────────────────────────────────────────────────────

    /// <summary>The box around the element's location, or around its geometry where it has some.</summary>
    public virtual BoundingBoxXYZ? get_BoundingBox(View? view)
    {
        // Only curve end points from the geometry, or else from the location, are counted, so an
        // arc's bulge or any solid can lie outside the box, while Revit's box encloses the
        // element's whole geometry.
        var geometry = get_Geometry(new Options());
        var points = geometry is null ? new List<XYZ>() : CurvePoints(geometry).ToList();
        if (points.Count == 0)
        {
            if (Location is LocationCurve lc) points.AddRange(new[] { lc.Curve.GetEndPoint(0), lc.Curve.GetEndPoint(1) });
            else if (Location is LocationPoint lp) points.Add(lp.Point);
        }
        return BoundingBoxXYZ.Around(points);
    }

    private static IEnumerable<XYZ> CurvePoints(GeometryElement geometry)
    {
        foreach (var obj in geometry)
        {
            if (obj is Curve c) { yield return c.GetEndPoint(0); yield return c.GetEndPoint(1); }
            else if (obj is GeometryInstance gi)
                foreach (var p in CurvePoints(gi.GetInstanceGeometry())) yield return p;
        }
    }

    /// <summary>Curve-located elements give their location line, with references when they were asked for.</summary>
    public virtual GeometryElement? get_Geometry(Options options)
    {
        // Here an element located by a straight line gives that line as its geometry and every
        // other element gives null, unlike Revit, where a wall gives solids and elements with
        // shapes give their real geometry.
        if (Location is LocationCurve { Curve: Line line })
            return new GeometryElement(new GeometryObject[] { options.ComputeReferences ? line.WithReferences(this) : line });
        return null;
    }

    // ── Model bookkeeping ───────────────────────────────────────────────────

    /// <summary>
    /// True when this element cannot exist without the given one (its owner view, type or level, or what it
    /// annotates), so deleting that one deletes this one too, as Revit does.
    /// </summary>
    internal virtual bool DependsOn(ElementId id) =>
        OwnerViewId == id || TypeIdValue == id || LevelIdValue == id;

    /// <summary>Applies a change inside the document's open transaction and records how to undo it.</summary>
    internal void Modify(Action apply, Action undo)
    {
        if (Document is not null && Document.Contains(this))
        {
            Document.EnsureModifiable();
            apply();
            Document.RecordUndo(undo);
        }
        else
        {
            apply();
        }
    }

    public void Dispose() { }
}

public partial class ElementType : Element
{
    internal ElementType() { }

    internal string? FamilyNameValue { get; set; }

    public virtual string FamilyName => FamilyNameValue ?? string.Empty;
}

public partial class ElementSet : IEnumerable
{
    private readonly List<Element> _items = new();
    public int Size => _items.Count;
    public bool IsEmpty => _items.Count == 0;
    public bool Insert(Element element) { if (_items.Contains(element)) return false; _items.Add(element); return true; }
    public IEnumerator GetEnumerator() => _items.GetEnumerator();
}

public partial class Category
{
    internal Category(BuiltInCategory builtInCategory, string name, CategoryType categoryType)
    {
        BuiltInCategory = builtInCategory;
        Name = name;
        CategoryType = categoryType;
        Id = new ElementId(builtInCategory);
    }

    public string Name { get; }
    public ElementId Id { get; }
    public BuiltInCategory BuiltInCategory { get; }
    public CategoryType CategoryType { get; }
    public bool IsTagCategory => Name.EndsWith(" Tags", StringComparison.Ordinal);

    /// <summary>Internal categories (views, sheets, project information) have no visibility control.</summary>
    public bool get_AllowsVisibilityControl(View view) => CategoryType is CategoryType.Model or CategoryType.Annotation;

    public static Category? GetCategory(Document document, BuiltInCategory categoryId) => document.Settings.Categories.Find(categoryId);
    public static Category? GetCategory(Document document, ElementId categoryId) => document.Settings.Categories.Find((BuiltInCategory)categoryId.Value);
}

/// <summary>The document's categories, in the order Revit's template lists them.</summary>
public partial class Categories : IEnumerable
{
    private readonly List<Category> _items;

    internal Categories(IEnumerable<Category> items) { _items = items.ToList(); }

    public int Size => _items.Count;
    public bool IsEmpty => _items.Count == 0;
    public Category? get_Item(BuiltInCategory categoryId) => Find(categoryId);
    public IEnumerator GetEnumerator() => _items.GetEnumerator();

    internal Category? Find(BuiltInCategory categoryId) =>
        categoryId == BuiltInCategory.INVALID ? null : _items.FirstOrDefault(c => c.BuiltInCategory == categoryId);
}

public partial class Settings
{
    internal Settings(Categories categories) { Categories = categories; }
    public Categories Categories { get; }
}

public abstract partial class Location
{
    internal Element? Owner { get; set; }
}

public partial class LocationCurve : Location
{
    private Curve _curve;

    internal LocationCurve(Curve curve) { _curve = curve; }

    public Curve Curve
    {
        get => _curve;
        set
        {
            var old = _curve;
            if (Owner is null) _curve = value;
            else Owner.Modify(() => _curve = value, () => _curve = old);
        }
    }
}

public partial class LocationPoint : Location
{
    private XYZ _point;

    internal LocationPoint(XYZ point, double rotation = 0) { _point = point; Rotation = rotation; }

    public XYZ Point
    {
        get => _point;
        set
        {
            var old = _point;
            if (Owner is null) _point = value;
            else Owner.Modify(() => _point = value, () => _point = old);
        }
    }

    public double Rotation { get; internal set; }
}

public partial class ProjectInfo : Element
{
    internal ProjectInfo()
    {
        BuiltInCategoryValue = BuiltInCategory.OST_ProjectInformation;
        AddParameter(Parameter.Text(this, "Project Name", BuiltInParameter.PROJECT_NAME, "Project Name"));
        AddParameter(Parameter.Text(this, "Project Number", BuiltInParameter.PROJECT_NUMBER, "Project Number"));
        AddParameter(Parameter.Text(this, "Client Name", BuiltInParameter.CLIENT_NAME, "Owner"));
    }

    public override string Name
    {
        get => get_Parameter(BuiltInParameter.PROJECT_NAME)!.AsString() ?? string.Empty;
        set => get_Parameter(BuiltInParameter.PROJECT_NAME)!.Set(value);
    }

    public string Number
    {
        get => get_Parameter(BuiltInParameter.PROJECT_NUMBER)!.AsString() ?? string.Empty;
        set => get_Parameter(BuiltInParameter.PROJECT_NUMBER)!.Set(value);
    }

    public string ClientName
    {
        get => get_Parameter(BuiltInParameter.CLIENT_NAME)!.AsString() ?? string.Empty;
        set => get_Parameter(BuiltInParameter.CLIENT_NAME)!.Set(value);
    }
}

public partial class Family : Element
{
    internal Family() { }

    /// <summary>The category the family's symbols and instances belong to.</summary>
    internal BuiltInCategory FamilyCategoryValue { get; set; } = BuiltInCategory.INVALID;

    public Category? FamilyCategory => Document?.Settings.Categories.Find(FamilyCategoryValue);
    /// <summary>
    /// These are fixed values: every family is editable and none is in-place here, whereas Revit
    /// reports IsEditable false for families it cannot open and IsInPlace true for in-place
    /// families.
    /// </summary>
    public bool IsEditable => true;
    public bool IsInPlace => false;

    public ISet<ElementId> GetFamilySymbolIds() =>
        Document.AllElements.OfType<FamilySymbol>().Where(s => s.FamilyId == Id).Select(s => s.Id).ToHashSet();
}

public partial class FamilySymbol : ElementType
{
    internal FamilySymbol() { }

    internal ElementId FamilyId { get; set; } = ElementId.InvalidElementId;

    /// <summary>Lines of the symbol's own geometry, in the symbol's coordinates (a title block's borders, say).</summary>
    internal List<Curve> SymbolCurves { get; } = new();

    public Family Family => (Family)Document.GetElement(FamilyId)!;
    public override string FamilyName => Document?.GetElement(FamilyId)?.Name ?? FamilyNameValue ?? string.Empty;

    /// <summary>Freshly loaded symbols are inactive until activated, as in Revit.</summary>
    public bool IsActive { get; internal set; }

    public void Activate()
    {
        if (IsActive) return;
        Modify(() => IsActive = true, () => IsActive = false);
    }

    internal override bool DependsOn(ElementId id) => base.DependsOn(id) || FamilyId == id;
}

public partial class Instance : Element
{
    internal Instance() { }

    /// <summary>Placement at the location point, turned by the location's rotation about Z.</summary>
    public Transform GetTransform()
    {
        var point = (Location as LocationPoint)?.Point ?? XYZ.Zero;
        var angle = (Location as LocationPoint)?.Rotation ?? 0;
        var transform = Transform.CreateTranslation(point);
        transform.BasisX = new XYZ(Math.Cos(angle), Math.Sin(angle), 0);
        transform.BasisY = new XYZ(-Math.Sin(angle), Math.Cos(angle), 0);
        return transform;
    }
}

public partial class FamilyInstance : Instance
{
    internal FamilyInstance() { }

    internal ElementId HostId { get; set; } = ElementId.InvalidElementId;

    public FamilySymbol Symbol => (FamilySymbol)Document.GetElement(TypeIdValue)!;

    /// <summary>The symbol's lines placed by the instance, inside one geometry instance as Revit gives them.</summary>
    public override GeometryElement? get_Geometry(Options options)
    {
        if (Symbol.SymbolCurves.Count == 0) return base.get_Geometry(options);
        var symbolGeometry = new GeometryElement(Symbol.SymbolCurves);
        return new GeometryElement(new GeometryObject[] { new GeometryInstance(symbolGeometry, GetTransform()) });
    }

    internal override bool DependsOn(ElementId id) => base.DependsOn(id) || HostId == id;
}
