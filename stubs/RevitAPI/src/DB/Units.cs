// Part of the Revit API stand-in (RevitAPI.dll): ForgeTypeId, unit and spec ids, and UnitUtils, converting
// between display units and Revit's internal units (feet, square feet, cubic feet, radians).
namespace Autodesk.Revit.DB;

public partial class ForgeTypeId : IEquatable<ForgeTypeId>
{
    public ForgeTypeId() : this(string.Empty) { }
    public ForgeTypeId(string typeId) { TypeId = typeId ?? string.Empty; }

    public string TypeId { get; }
    public bool Empty() => TypeId.Length == 0;

    public bool Equals(ForgeTypeId? other) => other is not null && other.TypeId == TypeId;
    public override bool Equals(object? obj) => obj is ForgeTypeId other && Equals(other);
    public override int GetHashCode() => TypeId.GetHashCode();
    public override string ToString() => TypeId;
    public static bool operator ==(ForgeTypeId? a, ForgeTypeId? b) => a is null ? b is null : a.Equals(b);
    public static bool operator !=(ForgeTypeId? a, ForgeTypeId? b) => !(a == b);
}

public static partial class UnitTypeId
{
    private static ForgeTypeId Unit(string name) => new("autodesk.unit.unit:" + name + "-1.0.1");

    public static ForgeTypeId General { get; } = Unit("general");
    public static ForgeTypeId Feet { get; } = Unit("feet");
    public static ForgeTypeId Inches { get; } = Unit("inches");
    public static ForgeTypeId Millimeters { get; } = Unit("millimeters");
    public static ForgeTypeId Centimeters { get; } = Unit("centimeters");
    public static ForgeTypeId Meters { get; } = Unit("meters");
    public static ForgeTypeId SquareFeet { get; } = Unit("squareFeet");
    public static ForgeTypeId SquareMeters { get; } = Unit("squareMeters");
    public static ForgeTypeId CubicFeet { get; } = Unit("cubicFeet");
    public static ForgeTypeId CubicMeters { get; } = Unit("cubicMeters");
    public static ForgeTypeId Radians { get; } = Unit("radians");
    public static ForgeTypeId Degrees { get; } = Unit("degrees");
}

public static partial class SpecTypeId
{
    private static ForgeTypeId Spec(string name) => new("autodesk.spec.aec:" + name + "-2.0.0");

    public static ForgeTypeId Length { get; } = Spec("length");
    public static ForgeTypeId Area { get; } = Spec("area");
    public static ForgeTypeId Volume { get; } = Spec("volume");
    public static ForgeTypeId Angle { get; } = Spec("angle");
    public static ForgeTypeId PipeSize { get; } = Spec("piping:pipeSize");
    public static ForgeTypeId DuctSize { get; } = Spec("hvac:ductSize");

    public static class String
    {
        public static ForgeTypeId Text { get; } = new("autodesk.spec:spec.string-2.0.0");
    }

    public static class Int
    {
        public static ForgeTypeId Integer { get; } = new("autodesk.spec:spec.int64-2.0.0");
    }

    public static class Boolean
    {
        public static ForgeTypeId YesNo { get; } = new("autodesk.spec:spec.bool-1.0.0");
    }
}

public static partial class UnitUtils
{
    /// <summary>How many of each unit make one internal unit of its kind.</summary>
    private static readonly Dictionary<ForgeTypeId, double> PerInternalUnit = new()
    {
        [UnitTypeId.General] = 1,
        [UnitTypeId.Feet] = 1,
        [UnitTypeId.Inches] = 12,
        [UnitTypeId.Millimeters] = 304.8,
        [UnitTypeId.Centimeters] = 30.48,
        [UnitTypeId.Meters] = 0.3048,
        [UnitTypeId.SquareFeet] = 1,
        [UnitTypeId.SquareMeters] = 0.3048 * 0.3048,
        [UnitTypeId.CubicFeet] = 1,
        [UnitTypeId.CubicMeters] = 0.3048 * 0.3048 * 0.3048,
        [UnitTypeId.Radians] = 1,
        [UnitTypeId.Degrees] = 180 / Math.PI,
    };

    /// <summary>
    /// Only the units in this table convert; any other unit throws, whereas Revit converts every
    /// measurable unit it defines.
    /// </summary>
    private static double Factor(ForgeTypeId unitTypeId) =>
        unitTypeId is not null && PerInternalUnit.TryGetValue(unitTypeId, out var factor)
            ? factor
            : throw new Autodesk.Revit.Exceptions.ArgumentException("unitTypeId is not a measurable unit identifier.", nameof(unitTypeId));

    public static double ConvertToInternalUnits(double value, ForgeTypeId unitTypeId) => value / Factor(unitTypeId);

    public static double ConvertFromInternalUnits(double value, ForgeTypeId unitTypeId) => value * Factor(unitTypeId);
}
