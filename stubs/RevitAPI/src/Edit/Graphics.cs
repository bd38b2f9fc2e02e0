// Part of the Revit API stand-in (RevitAPI.dll): per-view graphic overrides of elements, materials and fill
// patterns, which the element tools colour and paint with.
namespace Autodesk.Revit.DB;

/// <summary>Colours and fill patterns that override an element's look in one view; unset colours are null here.</summary>
public partial class OverrideGraphicSettings
{
    public OverrideGraphicSettings() { }
    public OverrideGraphicSettings(OverrideGraphicSettings other) => other.CopyTo(this);

    /// <summary>
    /// Unset colours read null in this stub. Revit instead gives a Color whose IsValid is false.
    /// </summary>
    public Color? ProjectionLineColor { get; private set; }
    public Color? CutLineColor { get; private set; }
    public Color? SurfaceForegroundPatternColor { get; private set; }
    public ElementId SurfaceForegroundPatternId { get; private set; } = ElementId.InvalidElementId;
    public Color? CutForegroundPatternColor { get; private set; }
    public ElementId CutForegroundPatternId { get; private set; } = ElementId.InvalidElementId;

    public OverrideGraphicSettings SetProjectionLineColor(Color color) { ProjectionLineColor = color; return this; }
    public OverrideGraphicSettings SetCutLineColor(Color color) { CutLineColor = color; return this; }
    public OverrideGraphicSettings SetSurfaceForegroundPatternColor(Color color) { SurfaceForegroundPatternColor = color; return this; }
    public OverrideGraphicSettings SetSurfaceForegroundPatternId(ElementId fillPatternId) { SurfaceForegroundPatternId = fillPatternId; return this; }
    public OverrideGraphicSettings SetCutForegroundPatternColor(Color color) { CutForegroundPatternColor = color; return this; }
    public OverrideGraphicSettings SetCutForegroundPatternId(ElementId fillPatternId) { CutForegroundPatternId = fillPatternId; return this; }

    private void CopyTo(OverrideGraphicSettings target)
    {
        target.ProjectionLineColor = ProjectionLineColor;
        target.CutLineColor = CutLineColor;
        target.SurfaceForegroundPatternColor = SurfaceForegroundPatternColor;
        target.SurfaceForegroundPatternId = SurfaceForegroundPatternId;
        target.CutForegroundPatternColor = CutForegroundPatternColor;
        target.CutForegroundPatternId = CutForegroundPatternId;
    }
}

public partial class View
{
    private readonly Dictionary<ElementId, OverrideGraphicSettings> _elementOverrides = new();

    /// <summary>Keeps a copy, so changing the settings afterwards does not change the view, as in Revit.</summary>
    public void SetElementOverrides(ElementId elementId, OverrideGraphicSettings overrideGraphicSettings)
    {
        if (Document.GetElement(elementId) is null)
            throw new Autodesk.Revit.Exceptions.ArgumentException("The element does not exist in the document.", nameof(elementId));
        var had = _elementOverrides.TryGetValue(elementId, out var old);
        var settings = new OverrideGraphicSettings(overrideGraphicSettings);
        Modify(() => _elementOverrides[elementId] = settings,
            () => { if (had) _elementOverrides[elementId] = old!; else _elementOverrides.Remove(elementId); });
    }

    /// <summary>The element's overrides in this view; empty settings when it has none.</summary>
    public OverrideGraphicSettings GetElementOverrides(ElementId elementId) =>
        _elementOverrides.TryGetValue(elementId, out var settings) ? new OverrideGraphicSettings(settings) : new OverrideGraphicSettings();
}

public partial class Material : Element
{
    internal Material() { BuiltInCategoryValue = BuiltInCategory.OST_Materials; }
}

public partial class FillPattern
{
    internal FillPattern(string name, bool isSolidFill) { Name = name; IsSolidFill = isSolidFill; }
    public string Name { get; }
    public bool IsSolidFill { get; }
}

public partial class FillPatternElement : Element
{
    private readonly FillPattern _pattern;
    internal FillPatternElement(FillPattern pattern) { _pattern = pattern; }
    public FillPattern GetFillPattern() => _pattern;
}
