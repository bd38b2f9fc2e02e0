// Part of the Revit API stand-in (RevitAPI.dll): which specs carry units, and the formula and reporting state of
// family parameters, as the element tools ask for them.
namespace Autodesk.Revit.DB;

public static partial class UnitUtils
{
    public static bool IsMeasurableSpec(ForgeTypeId specTypeId) =>
        specTypeId == SpecTypeId.Length || specTypeId == SpecTypeId.Area || specTypeId == SpecTypeId.Volume ||
        specTypeId == SpecTypeId.Angle || specTypeId == SpecTypeId.Number || specTypeId == SpecTypeId.PipeSize ||
        specTypeId == SpecTypeId.DuctSize;
}

public partial class FamilyParameter
{
    public bool IsDeterminedByFormula => !string.IsNullOrEmpty(Formula);
    public bool IsReporting => false;
}
