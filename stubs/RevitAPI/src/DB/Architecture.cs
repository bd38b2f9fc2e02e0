// Part of the Revit API stand-in (RevitAPI.dll): spatial elements (Autodesk.Revit.DB.Architecture) and the
// analysis display style (Autodesk.Revit.DB.Analysis), whose namespaces the add-in imports.
namespace Autodesk.Revit.DB
{
    public partial class SpatialElement : Element
    {
        internal SpatialElement() { }
    }
}

namespace Autodesk.Revit.DB.Architecture
{
    public partial class Room : SpatialElement
    {
        internal Room() { BuiltInCategoryValue = BuiltInCategory.OST_Rooms; }
    }
}

namespace Autodesk.Revit.DB.Analysis
{
    public partial class AnalysisDisplayStyle : Element
    {
        internal AnalysisDisplayStyle() { }
    }
}
