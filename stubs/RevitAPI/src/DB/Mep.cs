// Part of the Revit API stand-in (RevitAPI.dll): MEP curves (pipes, ducts, cable trays, conduits), their types
// and system types, in Autodesk.Revit.DB and its Plumbing, Mechanical and Electrical namespaces.
namespace Autodesk.Revit.DB
{
    public partial class MEPCurve : HostObject
    {
        internal MEPCurve() { }
    }

    public partial class MEPCurveType : HostObjAttributes
    {
        internal MEPCurveType() { }
    }

    public partial class MEPSystemType : ElementType
    {
        internal MEPSystemType() { }
    }
}

namespace Autodesk.Revit.DB.Plumbing
{
    public partial class Pipe : MEPCurve
    {
        internal Pipe() { BuiltInCategoryValue = BuiltInCategory.OST_PipeCurves; }
    }

    public partial class PipeType : MEPCurveType
    {
        internal PipeType() { BuiltInCategoryValue = BuiltInCategory.OST_PipeCurves; FamilyNameValue = "Pipe Types"; }
    }

    public partial class PipingSystemType : MEPSystemType
    {
        internal PipingSystemType() { BuiltInCategoryValue = BuiltInCategory.OST_PipingSystem; FamilyNameValue = "Piping System"; }
    }
}

namespace Autodesk.Revit.DB.Mechanical
{
    public partial class Duct : MEPCurve
    {
        internal Duct() { BuiltInCategoryValue = BuiltInCategory.OST_DuctCurves; }
    }

    public partial class DuctType : MEPCurveType
    {
        /// <summary>
        /// Every duct type gets the rectangular family name in this stub, unlike Revit, where a
        /// duct type's family name can also be "Round Duct" or "Oval Duct".
        /// </summary>
        internal DuctType() { BuiltInCategoryValue = BuiltInCategory.OST_DuctCurves; FamilyNameValue = "Rectangular Duct"; }
    }

    public partial class MechanicalSystemType : MEPSystemType
    {
        internal MechanicalSystemType() { BuiltInCategoryValue = BuiltInCategory.OST_DuctSystem; FamilyNameValue = "Duct System"; }
    }
}

namespace Autodesk.Revit.DB.Electrical
{
    public partial class CableTrayConduitBase : MEPCurve
    {
        internal CableTrayConduitBase() { }
    }

    public partial class CableTray : CableTrayConduitBase
    {
        internal CableTray() { BuiltInCategoryValue = BuiltInCategory.OST_CableTray; }
    }

    public partial class Conduit : CableTrayConduitBase
    {
        internal Conduit() { BuiltInCategoryValue = BuiltInCategory.OST_Conduit; }
    }

    public partial class CableTrayType : MEPCurveType
    {
        internal CableTrayType() { BuiltInCategoryValue = BuiltInCategory.OST_CableTray; FamilyNameValue = "Cable Tray with Fittings"; }
    }

    public partial class ConduitType : MEPCurveType
    {
        internal ConduitType() { BuiltInCategoryValue = BuiltInCategory.OST_Conduit; FamilyNameValue = "Conduit with Fittings"; }
    }
}
