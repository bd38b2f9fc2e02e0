// Part of the Revit API stand-in (RevitAPI.dll): levels, views (plans, 3D, sheets), viewports and view family
// types, with each view's visibility state: hidden categories and elements, and temporary hide/isolate.
namespace Autodesk.Revit.DB;

public partial class LevelType : ElementType
{
    internal LevelType() { BuiltInCategoryValue = BuiltInCategory.OST_Levels; FamilyNameValue = "Level"; }
}

public partial class Level : Element
{
    internal Level(double elevation)
    {
        BuiltInCategoryValue = BuiltInCategory.OST_Levels;
        AddParameter(Parameter.Length(this, "Elevation", BuiltInParameter.LEVEL_ELEV, elevation));
    }

    public double Elevation
    {
        get => get_Parameter(BuiltInParameter.LEVEL_ELEV)!.AsDouble();
        set => get_Parameter(BuiltInParameter.LEVEL_ELEV)!.Set(value);
    }

    public double ProjectElevation => Elevation;
}

public partial class ViewFamilyType : ElementType
{
    internal ViewFamilyType(ViewFamily viewFamily, string familyName)
    {
        ViewFamily = viewFamily;
        FamilyNameValue = familyName;
    }

    public ViewFamily ViewFamily { get; }
}

public partial class View : Element
{
    private readonly HashSet<long> _hiddenCategories = new();
    private readonly HashSet<ElementId> _hiddenElements = new();
    private readonly HashSet<ElementId> _temporaryHidden = new();
    private HashSet<ElementId>? _temporaryIsolated;

    internal View(ViewType viewType)
    {
        ViewTypeValue = viewType;
        BuiltInCategoryValue = BuiltInCategory.OST_Views;
        AddParameter(new Parameter(this, "View Scale", BuiltInParameter.VIEW_SCALE, StorageType.Integer, SpecTypeId.Int.Integer, 100));
        AddParameter(new Parameter(this, "Discipline", BuiltInParameter.VIEW_DISCIPLINE, StorageType.Integer, SpecTypeId.Int.Integer,
            (int)ViewDiscipline.Architectural, integerText: d => ((ViewDiscipline)d).ToString()));
        AddParameter(new Parameter(this, "Sheet Number", BuiltInParameter.VIEWPORT_SHEET_NUMBER, StorageType.String, SpecTypeId.String.Text,
            getter: () => PlacedOnSheet?.SheetNumber));
    }

    internal ViewType ViewTypeValue { get; }
    public ViewType ViewType => ViewTypeValue;
    public bool IsTemplate { get; internal set; }
    public XYZ ViewDirection { get; internal set; } = XYZ.BasisZ;
    public XYZ RightDirection { get; internal set; } = XYZ.BasisX;
    public XYZ UpDirection { get; internal set; } = XYZ.BasisY;

    public Level? GenLevel => Document?.GetElement(LevelIdValue) as Level;

    public int Scale
    {
        get => get_Parameter(BuiltInParameter.VIEW_SCALE)!.AsInteger();
        set
        {
            if (value < 1 || value > 24000)
                throw new Autodesk.Revit.Exceptions.ArgumentOutOfRangeException(nameof(value));
            get_Parameter(BuiltInParameter.VIEW_SCALE)!.Set(value);
        }
    }

    public ViewDiscipline Discipline
    {
        get => (ViewDiscipline)get_Parameter(BuiltInParameter.VIEW_DISCIPLINE)!.AsInteger();
        set => get_Parameter(BuiltInParameter.VIEW_DISCIPLINE)!.Set((int)value);
    }

    /// <summary>View names are unique among the document's views of one view type, as Revit requires.</summary>
    public override string Name
    {
        get => base.Name;
        set
        {
            if (Document is not null && Document.AllElements.OfType<View>().Any(v => v != this && v.ViewType == ViewType && v.Name == value))
                throw new Autodesk.Revit.Exceptions.ArgumentException("Name must be unique.", nameof(value));
            base.Name = value;
        }
    }

    internal ViewSheet? PlacedOnSheet =>
        Document?.AllElements.OfType<Viewport>().Where(vp => vp.ViewId == Id)
            .Select(vp => Document.GetElement(vp.SheetId) as ViewSheet).FirstOrDefault();

    /// <summary>The view's extent on paper, in feet: its model content divided by its scale.</summary>
    public virtual BoundingBoxUV Outline
    {
        get
        {
            var corners = Document.AllElements.Where(e => e.OwnerViewId == ElementId.InvalidElementId && ShowsElement(e))
                .Select(e => e.get_BoundingBox(this)).Where(b => b is not null)
                .SelectMany(b => new[] { b!.Min, b.Max }).ToList();
            double minU, minV, maxU, maxV;
            if (corners.Count == 0)
            {
                // An empty view still has its default crop region, 10 m square.
                var half = 5000 / 304.8;
                (minU, minV, maxU, maxV) = (-half, -half, half, half);
            }
            else
            {
                minU = corners.Min(p => p.DotProduct(RightDirection)); maxU = corners.Max(p => p.DotProduct(RightDirection));
                minV = corners.Min(p => p.DotProduct(UpDirection)); maxV = corners.Max(p => p.DotProduct(UpDirection));
            }
            return new BoundingBoxUV(minU / Scale, minV / Scale, maxU / Scale, maxV / Scale);
        }
    }

    // ── Visibility ──────────────────────────────────────────────────────────

    public bool CanCategoryBeHidden(ElementId categoryId) =>
        Category.GetCategory(Document, categoryId) is { } category && category.get_AllowsVisibilityControl(this) && this is not ViewSheet;

    public void SetCategoryHidden(ElementId categoryId, bool hide)
    {
        if (!CanCategoryBeHidden(categoryId))
            throw new Autodesk.Revit.Exceptions.ArgumentException("This category cannot be hidden in the view.", nameof(categoryId));
        var wasHidden = _hiddenCategories.Contains(categoryId.Value);
        Modify(
            () => { if (hide) _hiddenCategories.Add(categoryId.Value); else _hiddenCategories.Remove(categoryId.Value); },
            () => { if (wasHidden) _hiddenCategories.Add(categoryId.Value); else _hiddenCategories.Remove(categoryId.Value); });
    }

    public void HideElements(ICollection<ElementId> elementIds)
    {
        var added = elementIds.Where(id => _hiddenElements.Add(id)).ToList();
        Document.EnsureModifiable();
        Document.RecordUndo(() => added.ForEach(id => _hiddenElements.Remove(id)));
    }

    /// <summary>Shows elements hidden permanently in this view; temporary hiding is left to its own mode.</summary>
    public void UnhideElements(ICollection<ElementId> elementIds)
    {
        var removed = elementIds.Where(id => _hiddenElements.Remove(id)).ToList();
        Document.EnsureModifiable();
        Document.RecordUndo(() => removed.ForEach(id => _hiddenElements.Add(id)));
    }

    // Temporary hide/isolate is view state, not model data: Revit neither needs nor records a transaction.
    public void HideElementsTemporary(ICollection<ElementId> elementIds) => _temporaryHidden.UnionWith(elementIds);

    public void IsolateElementsTemporary(ICollection<ElementId> elementIds) => _temporaryIsolated = elementIds.ToHashSet();

    public bool IsInTemporaryViewMode(TemporaryViewMode mode) =>
        mode == TemporaryViewMode.TemporaryHideIsolate && (_temporaryHidden.Count > 0 || _temporaryIsolated is not null);

    public void DisableTemporaryViewMode(TemporaryViewMode mode)
    {
        if (mode != TemporaryViewMode.TemporaryHideIsolate) return;
        _temporaryHidden.Clear();
        _temporaryIsolated = null;
    }

    public bool IsElementVisibleInTemporaryViewMode(TemporaryViewMode mode, ElementId elementId) =>
        mode != TemporaryViewMode.TemporaryHideIsolate ||
        (!_temporaryHidden.Contains(elementId) && (_temporaryIsolated is null || _temporaryIsolated.Contains(elementId)));

    /// <summary>
    /// Whether the element shows in this view: annotations only in their own view; model elements when their
    /// category, the element itself and temporary hide/isolate allow it, and for plans when they sit on the
    /// plan's level or reach into its view range.
    /// </summary>
    internal bool ShowsElement(Element element)
    {
        if (element is ElementType or Family or View or ProjectInfo) return false;
        if (element.Category is not { } category || category.CategoryType == CategoryType.Internal) return false;
        if (_hiddenCategories.Contains(category.Id.Value) || _hiddenElements.Contains(element.Id)) return false;
        if (!IsElementVisibleInTemporaryViewMode(TemporaryViewMode.TemporaryHideIsolate, element.Id)) return false;
        if (element.OwnerViewId != ElementId.InvalidElementId) return element.OwnerViewId == Id;
        return ShowsModelElement(element);
    }

    internal virtual bool ShowsModelElement(Element element) => element is not Level;
}

public partial class ViewPlan : View
{
    internal ViewPlan(ViewType viewType) : base(viewType) { }

    internal override bool ShowsModelElement(Element element)
    {
        if (element is Level || GenLevel is not { } level) return false;
        if (element.LevelId == level.Id || element.LevelId == ElementId.InvalidElementId && element.Location is null) return true;
        var box = element.get_BoundingBox(null);
        if (box is null) return element.LevelId == ElementId.InvalidElementId;
        return box.Min.Z < level.Elevation + ViewRangeTop && box.Max.Z > level.Elevation;
    }

    /// <summary>The top of a plan's view range above its level: elements reaching into the range show.</summary>
    private static readonly double ViewRangeTop = 2300 / 304.8;

    /// <summary>A plan of the level, named after it (with a number added when that name is taken).</summary>
    public static ViewPlan Create(Document document, ElementId viewFamilyTypeId, ElementId levelId)
    {
        if (document.GetElement(viewFamilyTypeId) is not ViewFamilyType { ViewFamily: ViewFamily.FloorPlan or ViewFamily.CeilingPlan or ViewFamily.StructuralPlan } type)
            throw new Autodesk.Revit.Exceptions.ArgumentException("viewFamilyTypeId is not a plan view family type.", nameof(viewFamilyTypeId));
        if (document.GetElement(levelId) is not Level level)
            throw new Autodesk.Revit.Exceptions.ArgumentException("levelId is not a level.", nameof(levelId));
        var viewType = type.ViewFamily switch
        {
            ViewFamily.CeilingPlan => ViewType.CeilingPlan,
            ViewFamily.StructuralPlan => ViewType.EngineeringPlan,
            _ => ViewType.FloorPlan,
        };
        var name = level.Name;
        for (var n = 1; document.AllElements.OfType<ViewPlan>().Any(v => v.ViewType == viewType && v.Name == name); n++) name = level.Name + " (" + n + ")";
        var plan = new ViewPlan(viewType) { TypeIdValue = type.Id, LevelIdValue = level.Id };
        plan.Name = name;
        return document.AddElement(plan);
    }
}

public partial class View3D : View
{
    internal View3D() : base(ViewType.ThreeD)
    {
        // Revit's default isometric looks down from the south-east.
        ViewDirection = new XYZ(-1, -1, 1).Normalize();
        RightDirection = new XYZ(1, -1, 0).Normalize();
        UpDirection = ViewDirection.CrossProduct(RightDirection).Normalize();
    }

    public bool IsPerspective { get; internal set; }
    public bool IsLocked { get; private set; }

    public void SaveOrientationAndLock()
    {
        if (IsPerspective)
            throw new Autodesk.Revit.Exceptions.InvalidOperationException("A perspective view cannot be locked.");
        Modify(() => IsLocked = true, () => IsLocked = false);
    }

    public static View3D CreateIsometric(Document document, ElementId viewFamilyTypeId)
    {
        if (document.GetElement(viewFamilyTypeId) is not ViewFamilyType { ViewFamily: ViewFamily.ThreeDimensional } type)
            throw new Autodesk.Revit.Exceptions.ArgumentException("viewFamilyTypeId is not a 3D view family type.", nameof(viewFamilyTypeId));
        var name = "{3D}";
        for (var n = 1; document.AllElements.OfType<View3D>().Any(v => v.Name == name); n++) name = "3D View " + n;
        var view = new View3D { TypeIdValue = type.Id };
        view.Name = name;
        return document.AddElement(view);
    }
}

public partial class ViewSheet : View
{
    internal ViewSheet() : base(ViewType.DrawingSheet)
    {
        BuiltInCategoryValue = BuiltInCategory.OST_Sheets;
        AddParameter(Parameter.Text(this, "Sheet Number", BuiltInParameter.SHEET_NUMBER));
        AddParameter(Parameter.Text(this, "Sheet Name", BuiltInParameter.SHEET_NAME));
    }

    public string SheetNumber
    {
        get => get_Parameter(BuiltInParameter.SHEET_NUMBER)!.AsString() ?? string.Empty;
        set
        {
            if (Document is not null && Document.AllElements.OfType<ViewSheet>().Any(s => s != this && s.SheetNumber == value))
                throw new Autodesk.Revit.Exceptions.ArgumentException("Sheet number must be unique.", nameof(value));
            get_Parameter(BuiltInParameter.SHEET_NUMBER)!.Set(value);
        }
    }

    /// <summary>A sheet's name is its Sheet Name parameter.</summary>
    public override string Name
    {
        get => get_Parameter(BuiltInParameter.SHEET_NAME)!.AsString() ?? string.Empty;
        set => get_Parameter(BuiltInParameter.SHEET_NAME)!.Set(value);
    }

    /// <summary>The paper: the title block's extent, or an A1 sheet when there is none.</summary>
    public override BoundingBoxUV Outline
    {
        get
        {
            var titleBlock = Document.AllElements.OfType<FamilyInstance>()
                .FirstOrDefault(e => e.OwnerViewId == Id && e.BuiltInCategoryValue == BuiltInCategory.OST_TitleBlocks);
            if (titleBlock?.get_BoundingBox(this) is { } box)
                return new BoundingBoxUV(box.Min.X, box.Min.Y, box.Max.X, box.Max.Y);
            return new BoundingBoxUV(0, 0, 841 / 304.8, 594 / 304.8);
        }
    }

    internal override bool ShowsModelElement(Element element) => false;

    public ISet<ElementId> GetAllViewports() =>
        Document.AllElements.OfType<Viewport>().Where(vp => vp.SheetId == Id).Select(vp => vp.Id).ToHashSet();

    /// <summary>A new sheet numbered after the last one, with an instance of the title block if one is given.</summary>
    public static ViewSheet Create(Document document, ElementId titleBlockTypeId)
    {
        FamilySymbol? titleBlockType = null;
        if (titleBlockTypeId != ElementId.InvalidElementId)
        {
            titleBlockType = document.GetElement(titleBlockTypeId) as FamilySymbol;
            if (titleBlockType?.BuiltInCategoryValue != BuiltInCategory.OST_TitleBlocks)
                throw new Autodesk.Revit.Exceptions.ArgumentException("titleBlockTypeId is not a title block type.", nameof(titleBlockTypeId));
        }

        var numbers = document.AllElements.OfType<ViewSheet>().Select(s => s.SheetNumber).ToHashSet();
        var next = 101;
        while (numbers.Contains("A" + next)) next++;
        var sheet = new ViewSheet();
        sheet.get_Parameter(BuiltInParameter.SHEET_NUMBER)!.Set("A" + next);
        sheet.get_Parameter(BuiltInParameter.SHEET_NAME)!.Set("Unnamed");
        document.AddElement(sheet);

        if (titleBlockType is not null)
        {
            if (!titleBlockType.IsActive) titleBlockType.Activate();
            document.AddElement(new FamilyInstance
            {
                BuiltInCategoryValue = BuiltInCategory.OST_TitleBlocks,
                TypeIdValue = titleBlockType.Id,
                OwnerViewId = sheet.Id,
                Location = new LocationPoint(XYZ.Zero),
            });
        }
        return sheet;
    }
}

public partial class Viewport : Element
{
    private XYZ _boxCenter;

    internal Viewport(ElementId sheetId, ElementId viewId, XYZ boxCenter)
    {
        BuiltInCategoryValue = BuiltInCategory.OST_Viewports;
        OwnerViewId = sheetId;
        ViewId = viewId;
        _boxCenter = boxCenter;
    }

    public ElementId ViewId { get; }
    public ElementId SheetId => OwnerViewId;

    public override string Name => Document.GetElement(ViewId)?.Name ?? string.Empty;

    public void SetBoxCenter(XYZ newCenterPoint)
    {
        var old = _boxCenter;
        Modify(() => _boxCenter = newCenterPoint, () => _boxCenter = old);
    }

    /// <summary>The viewport's box on the sheet: the view's paper extent around the box centre.</summary>
    public Outline GetBoxOutline()
    {
        var outline = ((View)Document.GetElement(ViewId)!).Outline;
        var halfW = (outline.Max.U - outline.Min.U) / 2;
        var halfH = (outline.Max.V - outline.Min.V) / 2;
        return new Outline(new XYZ(_boxCenter.X - halfW, _boxCenter.Y - halfH, 0), new XYZ(_boxCenter.X + halfW, _boxCenter.Y + halfH, 0));
    }

    public override BoundingBoxXYZ? get_BoundingBox(View? view)
    {
        var outline = GetBoxOutline();
        return new BoundingBoxXYZ { Min = outline.MinimumPoint, Max = outline.MaximumPoint };
    }

    internal override bool DependsOn(ElementId id) => base.DependsOn(id) || ViewId == id;

    /// <summary>A view can sit on one sheet only; sheets and templates cannot be placed.</summary>
    public static bool CanAddViewToSheet(Document document, ElementId viewSheetId, ElementId viewId) =>
        document.GetElement(viewSheetId) is ViewSheet &&
        document.GetElement(viewId) is View { IsTemplate: false } view && view is not ViewSheet &&
        view.PlacedOnSheet is null;

    public static Viewport Create(Document document, ElementId viewSheetId, ElementId viewId, XYZ point)
    {
        if (!CanAddViewToSheet(document, viewSheetId, viewId))
            throw new Autodesk.Revit.Exceptions.ArgumentException("The view cannot be added to the sheet.", nameof(viewId));
        return document.AddElement(new Viewport(viewSheetId, viewId, point));
    }
}
