// Part of the Revit API stand-in (RevitAPI.dll): parameters and their definitions. A parameter either keeps
// its own value or reads and writes a member of its element.
using System.Collections;
using System.Globalization;

namespace Autodesk.Revit.DB;

public abstract partial class Definition
{
    internal Definition(string name, ForgeTypeId dataType) { Name = name; DataType = dataType; }
    public string Name { get; }
    internal ForgeTypeId DataType { get; }
    public ForgeTypeId GetDataType() => DataType;
}

public partial class InternalDefinition : Definition
{
    internal InternalDefinition(string name, BuiltInParameter builtInParameter, ForgeTypeId dataType) : base(name, dataType)
    {
        BuiltInParameter = builtInParameter;
    }

    public BuiltInParameter BuiltInParameter { get; }
}

public partial class ParameterSet : IEnumerable
{
    private readonly List<Parameter> _items;
    internal ParameterSet(IEnumerable<Parameter> items) { _items = items.ToList(); }
    public int Size => _items.Count;
    public bool IsEmpty => _items.Count == 0;
    public bool Contains(Parameter item) => _items.Contains(item);
    public IEnumerator GetEnumerator() => _items.GetEnumerator();
}

public partial class Parameter
{
    private object? _value;
    private readonly Func<object?>? _getter;
    private readonly Action<object?>? _setter;
    private readonly Func<int, string>? _integerText;

    /// <summary>
    /// A parameter of <paramref name="element"/>. With a getter it reads the element (a length from the
    /// location, say); with a setter it writes back; otherwise it keeps <paramref name="value"/> itself.
    /// </summary>
    internal Parameter(Element element, string name, BuiltInParameter builtInParameter, StorageType storageType,
        ForgeTypeId dataType, object? value = null, bool isReadOnly = false,
        Func<object?>? getter = null, Action<object?>? setter = null, Func<int, string>? integerText = null)
    {
        Element = element;
        Definition = new InternalDefinition(name, builtInParameter, dataType);
        StorageType = storageType;
        IsReadOnly = isReadOnly || (getter is not null && setter is null);
        _value = value;
        _getter = getter;
        _setter = setter;
        _integerText = integerText;
    }

    internal static Parameter Text(Element element, string name, BuiltInParameter bip, string? value = null, bool isReadOnly = false) =>
        new(element, name, bip, StorageType.String, SpecTypeId.String.Text, value, isReadOnly);

    internal static Parameter Length(Element element, string name, BuiltInParameter bip, double feet, bool isReadOnly = false) =>
        new(element, name, bip, StorageType.Double, SpecTypeId.Length, feet, isReadOnly);

    public Definition Definition { get; }
    public Element Element { get; }
    public StorageType StorageType { get; }
    public bool IsReadOnly { get; }
    /// <summary>
    /// Always false in this stub, unlike Revit, which reports true for shared parameters.
    /// </summary>
    public bool IsShared => false;
    public ElementId Id => Definition is InternalDefinition { BuiltInParameter: not BuiltInParameter.INVALID } d
        ? new ElementId(d.BuiltInParameter)
        : ElementId.InvalidElementId;

    private object? Value => _getter is not null ? _getter() : _value;

    public bool HasValue => Value is not null && !(Value is ElementId id && id == ElementId.InvalidElementId);

    public string? AsString() => StorageType == StorageType.String ? Value as string : null;
    public double AsDouble() => StorageType == StorageType.Double && Value is double d ? d : 0;
    public int AsInteger() => StorageType == StorageType.Integer && Value is int i ? i : 0;
    public ElementId AsElementId() => StorageType == StorageType.ElementId && Value is ElementId id ? id : ElementId.InvalidElementId;

    /// <summary>
    /// The unit is fixed by data type in this stub (millimetres, square metres, cubic metres,
    /// degrees), unlike Revit, which gives the display unit set in the document's Units.
    /// </summary>
    public ForgeTypeId GetUnitTypeId()
    {
        var spec = Definition.GetDataType();
        if (spec == SpecTypeId.Length || spec == SpecTypeId.PipeSize || spec == SpecTypeId.DuctSize) return UnitTypeId.Millimeters;
        if (spec == SpecTypeId.Area) return UnitTypeId.SquareMeters;
        if (spec == SpecTypeId.Volume) return UnitTypeId.CubicMeters;
        if (spec == SpecTypeId.Angle) return UnitTypeId.Degrees;
        if (StorageType == StorageType.Double) return UnitTypeId.General;
        throw new Autodesk.Revit.Exceptions.InvalidOperationException("The parameter does not have a measurable data type.");
    }

    /// <summary>The value as a metric project displays it: whole millimetres, m² and m³ to two places, degrees.</summary>
    public string? AsValueString()
    {
        var value = Value;
        if (value is null) return null;
        var spec = Definition.GetDataType();
        switch (StorageType)
        {
            case StorageType.String:
                return (string)value;
            case StorageType.Integer:
                var i = (int)value;
                if (_integerText is not null) return _integerText(i);
                return spec == SpecTypeId.Boolean.YesNo ? (i != 0 ? "Yes" : "No") : i.ToString(CultureInfo.InvariantCulture);
            case StorageType.ElementId:
                var id = (ElementId)value;
                return id == ElementId.InvalidElementId ? "<None>" : Element.Document?.GetElement(id)?.Name;
            case StorageType.Double:
                var d = (double)value;
                if (spec == SpecTypeId.Length || spec == SpecTypeId.PipeSize || spec == SpecTypeId.DuctSize)
                    return Math.Round(UnitUtils.ConvertFromInternalUnits(d, UnitTypeId.Millimeters)).ToString("0", CultureInfo.InvariantCulture);
                if (spec == SpecTypeId.Area)
                    return UnitUtils.ConvertFromInternalUnits(d, UnitTypeId.SquareMeters).ToString("0.00", CultureInfo.InvariantCulture) + " m²";
                if (spec == SpecTypeId.Volume)
                    return UnitUtils.ConvertFromInternalUnits(d, UnitTypeId.CubicMeters).ToString("0.00", CultureInfo.InvariantCulture) + " m³";
                if (spec == SpecTypeId.Angle)
                    return UnitUtils.ConvertFromInternalUnits(d, UnitTypeId.Degrees).ToString("0.00", CultureInfo.InvariantCulture) + "°";
                return d.ToString("0.###", CultureInfo.InvariantCulture);
            default:
                return null;
        }
    }

    public bool Set(string value) => StorageType == StorageType.String && Write(value);
    public bool Set(double value) => StorageType == StorageType.Double && Write(value);
    public bool Set(int value) => StorageType == StorageType.Integer && Write(value);
    public bool Set(ElementId value) => StorageType == StorageType.ElementId && Write(value);

    private bool Write(object? value)
    {
        if (IsReadOnly)
            throw new Autodesk.Revit.Exceptions.InvalidOperationException("The parameter is read-only.");
        var old = Value;
        Element.Modify(() => Store(value), () => Store(old));
        return true;
    }

    private void Store(object? value)
    {
        if (_setter is not null) _setter(value);
        else _value = value;
    }
}
