// Part of the Revit API stand-in (RevitAPI.dll): host objects (walls, floors) and their types.
namespace Autodesk.Revit.DB;

public partial class HostObject : Element
{
    internal HostObject() { }
}

public partial class HostObjAttributes : ElementType
{
    internal HostObjAttributes() { }
}

public partial class WallType : HostObjAttributes
{
    internal WallType(double width)
    {
        BuiltInCategoryValue = BuiltInCategory.OST_Walls;
        FamilyNameValue = "Basic Wall";
        AddParameter(Parameter.Length(this, "Width", BuiltInParameter.WALL_ATTR_WIDTH_PARAM, width, isReadOnly: true));
    }

    /// <summary>
    /// The kind is fixed at Basic in this stub, unlike Revit, where a wall type can also report
    /// Curtain or Stacked.
    /// </summary>
    public WallKind Kind => WallKind.Basic;
    public double Width => get_Parameter(BuiltInParameter.WALL_ATTR_WIDTH_PARAM)!.AsDouble();
}

public partial class Wall : HostObject
{
    internal Wall() { BuiltInCategoryValue = BuiltInCategory.OST_Walls; }

    public WallType WallType => (WallType)Document.GetElement(TypeIdValue)!;
    public double Width => WallType.Width;
}

public partial class FloorType : HostObjAttributes
{
    internal FloorType(double thickness)
    {
        BuiltInCategoryValue = BuiltInCategory.OST_Floors;
        FamilyNameValue = "Floor";
        AddParameter(Parameter.Length(this, "Default Thickness", BuiltInParameter.FLOOR_ATTR_DEFAULT_THICKNESS_PARAM, thickness, isReadOnly: true));
    }
}

public partial class Floor : HostObject
{
    internal Floor() { BuiltInCategoryValue = BuiltInCategory.OST_Floors; }

    public FloorType FloorType => (FloorType)Document.GetElement(TypeIdValue)!;
}

public static partial class HostObjectUtils
{
    /// <summary>The host's side face as one geometry reference; walls in the stand-in have a single layer.</summary>
    public static IList<Reference> GetSideFaces(HostObject hostObject, ShellLayerType side)
    {
        if (hostObject is not Wall)
            throw new Autodesk.Revit.Exceptions.ArgumentException("The host object must be a wall.", nameof(hostObject));
        // The side argument is ignored here, so interior and exterior give the same reference; in
        // Revit they are the wall's two different side faces.
        return new List<Reference> { new(hostObject, ReferenceKind.Face) };
    }
}
