// Part of the Revit API stand-in (RevitAPI.dll): a family document's FamilyManager, its types and parameters.
using System.Collections;

namespace Autodesk.Revit.DB;

public partial class FamilyParameter
{
    /// <summary>
    /// A family document's types hold one value per parameter in a dictionary, and changes made
    /// through FamilyManager apply to the current type, need an open transaction and record undo
    /// steps.
    /// </summary>
    internal FamilyParameter(long id, string name, BuiltInParameter builtInParameter, StorageType storageType, ForgeTypeId dataType, bool isInstance)
    {
        Id = new ElementId(id);
        Definition = new InternalDefinition(name, builtInParameter, dataType);
        StorageType = storageType;
        IsInstance = isInstance;
    }

    public ElementId Id { get; }
    public Definition Definition { get; }
    public StorageType StorageType { get; }
    public bool IsInstance { get; }
    /// <summary>
    /// These are fixed values: no family parameter is read-only or shared and none has a formula
    /// here, while Revit reports shared parameters and returns the formula of a parameter that has
    /// one.
    /// </summary>
    public bool IsReadOnly => false;
    public bool IsShared => false;
    public string Formula => string.Empty;
}

public partial class FamilyType
{
    internal FamilyType(string name) { Name = name; }

    internal Dictionary<FamilyParameter, object?> Values { get; } = new();

    public string Name { get; internal set; }

    public bool HasValue(FamilyParameter familyParameter) => Values.TryGetValue(familyParameter, out var v) && v is not null;
    public double? AsDouble(FamilyParameter familyParameter) => Values.TryGetValue(familyParameter, out var v) && v is double d ? d : null;
    public int? AsInteger(FamilyParameter familyParameter) => Values.TryGetValue(familyParameter, out var v) && v is int i ? i : null;
    public string? AsString(FamilyParameter familyParameter) => Values.TryGetValue(familyParameter, out var v) ? v as string : null;
    public ElementId? AsElementId(FamilyParameter familyParameter) => Values.TryGetValue(familyParameter, out var v) ? v as ElementId : null;

    /// <summary>Formatted as a metric family shows values: whole millimetres for lengths.</summary>
    public string? AsValueString(FamilyParameter familyParameter)
    {
        if (!Values.TryGetValue(familyParameter, out var value) || value is null) return null;
        if (value is double d && familyParameter.Definition.GetDataType() == SpecTypeId.Length)
            return Math.Round(UnitUtils.ConvertFromInternalUnits(d, UnitTypeId.Millimeters)).ToString("0", System.Globalization.CultureInfo.InvariantCulture);
        return Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture);
    }
}

public partial class FamilyTypeSet : IEnumerable
{
    private readonly List<FamilyType> _items;
    internal FamilyTypeSet(IEnumerable<FamilyType> items) { _items = items.ToList(); }
    public int Size => _items.Count;
    public bool IsEmpty => _items.Count == 0;
    public IEnumerator GetEnumerator() => _items.GetEnumerator();
}

public partial class FamilyParameterSet : IEnumerable
{
    private readonly List<FamilyParameter> _items;
    internal FamilyParameterSet(IEnumerable<FamilyParameter> items) { _items = items.ToList(); }
    public int Size => _items.Count;
    public bool IsEmpty => _items.Count == 0;
    public IEnumerator GetEnumerator() => _items.GetEnumerator();
}

public partial class FamilyManager
{
    private readonly Document _document;
    private readonly List<FamilyType> _types = new();
    private readonly List<FamilyParameter> _parameters = new();
    private FamilyType? _currentType;
    private long _nextParameterId = 1000;

    internal FamilyManager(Document document) { _document = document; }

    public FamilyTypeSet Types => new(_types);
    public FamilyParameterSet Parameters => new(_parameters);
    public IList<FamilyParameter> GetParameters() => _parameters.ToList();

    public FamilyType? CurrentType
    {
        get => _currentType;
        set
        {
            if (value is null || !_types.Contains(value))
                throw new Autodesk.Revit.Exceptions.ArgumentException("The type does not belong to this family.", nameof(value));
            var old = _currentType;
            _document.EnsureModifiable();
            _currentType = value;
            _document.RecordUndo(() => _currentType = old);
        }
    }

    public FamilyParameter? get_Parameter(string name) => _parameters.FirstOrDefault(p => p.Definition.Name == name);

    public FamilyType NewType(string typeName)
    {
        if (_types.Any(t => t.Name == typeName))
            throw new Autodesk.Revit.Exceptions.ArgumentException("A type with this name already exists.", nameof(typeName));
        _document.EnsureModifiable();
        var type = new FamilyType(typeName);
        // A new type starts as a copy of the current one, as in Revit.
        if (_currentType is not null)
            foreach (var pair in _currentType.Values) type.Values[pair.Key] = pair.Value;
        var old = _currentType;
        _types.Add(type);
        _currentType = type;
        _document.RecordUndo(() => { _types.Remove(type); _currentType = old; });
        return type;
    }

    public void Set(FamilyParameter familyParameter, double value) => SetValue(familyParameter, StorageType.Double, value);
    public void Set(FamilyParameter familyParameter, int value) => SetValue(familyParameter, StorageType.Integer, value);
    public void Set(FamilyParameter familyParameter, string value) => SetValue(familyParameter, StorageType.String, value);
    public void Set(FamilyParameter familyParameter, ElementId value) => SetValue(familyParameter, StorageType.ElementId, value);

    private void SetValue(FamilyParameter parameter, StorageType storageType, object value)
    {
        var type = _currentType ?? throw new Autodesk.Revit.Exceptions.InvalidOperationException("The family has no current type.");
        if (parameter.StorageType != storageType)
            throw new Autodesk.Revit.Exceptions.ArgumentException("The value does not match the parameter's storage type.", nameof(value));
        _document.EnsureModifiable();
        var had = type.Values.TryGetValue(parameter, out var old);
        type.Values[parameter] = value;
        _document.RecordUndo(() => { if (had) type.Values[parameter] = old; else type.Values.Remove(parameter); });
    }

    /// <summary>Fills the family document from a loaded family: a type per symbol, with the symbols' parameters.</summary>
    internal void LoadFrom(IEnumerable<FamilySymbol> symbols)
    {
        foreach (var symbol in symbols)
        {
            var type = new FamilyType(symbol.Name);
            foreach (Parameter p in symbol.Parameters)
            {
                // Element-id parameters are skipped and every parameter is made a type parameter,
                // whereas a family opened from Revit keeps its instance and element-id parameters.
                if (p.StorageType is not (StorageType.Double or StorageType.Integer or StorageType.String)) continue;
                var fp = get_Parameter(p.Definition.Name);
                if (fp is null)
                {
                    var bip = (p.Definition as InternalDefinition)?.BuiltInParameter ?? BuiltInParameter.INVALID;
                    fp = new FamilyParameter(_nextParameterId++, p.Definition.Name, bip, p.StorageType, p.Definition.GetDataType(), isInstance: false);
                    _parameters.Add(fp);
                }
                type.Values[fp] = p.StorageType switch
                {
                    StorageType.Double => p.AsDouble(),
                    StorageType.Integer => p.AsInteger(),
                    _ => p.AsString(),
                };
            }
            _types.Add(type);
        }
        _currentType = _types.FirstOrDefault();
    }
}
