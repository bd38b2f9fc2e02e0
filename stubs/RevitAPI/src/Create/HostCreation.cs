// Part of the Revit API stand-in (RevitAPI.dll): creating walls and floors, each with its type, level, location
// or profile and parameters, and the boxes of their bodies.
namespace Autodesk.Revit.DB;

public partial class Wall
{
    /// <summary>A wall along the curve on the level, its base raised by the offset; flip and structural change nothing here.</summary>
    public static Wall Create(Document document, Curve curve, ElementId wallTypeId, ElementId levelId, double height, double offset, bool flip, bool structural)
    {
        if (document.GetElement(wallTypeId) is not WallType type)
            throw new Autodesk.Revit.Exceptions.ArgumentException("wallTypeId is not a wall type.", nameof(wallTypeId));
        if (document.GetElement(levelId) is not Level level)
            throw new Autodesk.Revit.Exceptions.ArgumentException("levelId is not a level.", nameof(levelId));
        if (height <= 0)
            throw new Autodesk.Revit.Exceptions.ArgumentOutOfRangeException(nameof(height));

        var wall = new Wall { TypeIdValue = type.Id, LevelIdValue = level.Id, Location = new LocationCurve(curve) };
        wall.AddParameter(CreatedParameters.CurveLength(wall));
        wall.AddParameter(Parameter.Length(wall, "Unconnected Height", BuiltInParameter.WALL_USER_HEIGHT_PARAM, height));
        wall.BaseOffset = offset;
        return document.AddElement(wall);
    }

    internal double BaseOffset { get; private set; }

    /// <summary>The wall's body: its location line widened by the type's width on each side, up its height.</summary>
    public override BoundingBoxXYZ? get_BoundingBox(View? view)
    {
        if (Location is not LocationCurve { Curve: var curve }) return base.get_BoundingBox(view);
        var half = Width / 2;
        var top = BaseOffset + (get_Parameter(BuiltInParameter.WALL_USER_HEIGHT_PARAM)?.AsDouble() ?? 0);
        var points = new[] { curve.GetEndPoint(0), curve.GetEndPoint(1) }
            .SelectMany(p => new[] { new XYZ(p.X - half, p.Y - half, p.Z + BaseOffset), new XYZ(p.X + half, p.Y + half, p.Z + top) });
        return BoundingBoxXYZ.Around(points);
    }
}

public partial class Floor
{
    internal List<CurveLoop> Profile { get; private set; } = new();

    /// <summary>A floor whose top is the closed profile on the level.</summary>
    public static Floor Create(Document document, IList<CurveLoop> profile, ElementId floorTypeId, ElementId levelId)
    {
        if (profile is null || profile.Count == 0 || profile.Any(loop => loop.IsOpen()))
            throw new Autodesk.Revit.Exceptions.ArgumentException("The profile must be one or more closed curve loops.", nameof(profile));
        if (document.GetElement(floorTypeId) is not FloorType type)
            throw new Autodesk.Revit.Exceptions.ArgumentException("floorTypeId is not a floor type.", nameof(floorTypeId));
        if (document.GetElement(levelId) is not Level level)
            throw new Autodesk.Revit.Exceptions.ArgumentException("levelId is not a level.", nameof(levelId));

        return document.AddElement(new Floor { TypeIdValue = type.Id, LevelIdValue = level.Id, Profile = profile.ToList() });
    }

    /// <summary>The slab: the profile's extent, down from the level by the type's thickness.</summary>
    public override BoundingBoxXYZ? get_BoundingBox(View? view)
    {
        var points = Profile.SelectMany(loop => loop).Select(c => c.GetEndPoint(0)).ToList();
        if (points.Count == 0) return base.get_BoundingBox(view);
        var thickness = FloorType.get_Parameter(BuiltInParameter.FLOOR_ATTR_DEFAULT_THICKNESS_PARAM)?.AsDouble() ?? 0;
        return BoundingBoxXYZ.Around(points.Concat(points.Select(p => new XYZ(p.X, p.Y, p.Z - thickness))));
    }
}

/// <summary>Parameters that created elements of several kinds share.</summary>
internal static class CreatedParameters
{
    /// <summary>Length, read from the element's location line as Revit computes it.</summary>
    internal static Parameter CurveLength(Element element) =>
        new(element, "Length", BuiltInParameter.CURVE_ELEM_LENGTH, StorageType.Double, SpecTypeId.Length,
            getter: () => (element.Location as LocationCurve)?.Curve.Length);
}
