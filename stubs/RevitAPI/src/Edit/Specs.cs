// Part of the Revit API stand-in (RevitAPI.dll): which specs carry units, the material spec, collecting by a
// category's id, and the formula and reporting state of family parameters, as the element tools ask for them.
namespace Autodesk.Revit.DB;

public static partial class UnitUtils
{
    public static bool IsMeasurableSpec(ForgeTypeId specTypeId) =>
        specTypeId == SpecTypeId.Length || specTypeId == SpecTypeId.Area || specTypeId == SpecTypeId.Volume ||
        specTypeId == SpecTypeId.Angle || specTypeId == SpecTypeId.PipeSize || specTypeId == SpecTypeId.DuctSize;
}

public static partial class SpecTypeId
{
    public static class Reference
    {
        public static ForgeTypeId Material { get; } = new("autodesk.spec.aec:material-1.0.0");
    }
}

public partial class FamilyParameter
{
    public bool IsDeterminedByFormula => !string.IsNullOrEmpty(Formula);
    public bool IsReporting => false;
}

public partial class FilteredElementCollector
{
    public FilteredElementCollector OfCategoryId(ElementId categoryId) => WherePasses(new ElementCategoryFilter(categoryId));
}
