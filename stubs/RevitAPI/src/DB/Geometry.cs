// Part of the Revit API stand-in (RevitAPI.dll): points, vectors, curves, boxes and geometry containers, in
// Revit's internal units (feet).
using System.Collections;

namespace Autodesk.Revit.DB;

public partial class XYZ
{
    public XYZ() : this(0, 0, 0) { }
    public XYZ(double x, double y, double z) { X = x; Y = y; Z = z; }

    public double X { get; }
    public double Y { get; }
    public double Z { get; }

    public static XYZ Zero { get; } = new(0, 0, 0);
    public static XYZ BasisX { get; } = new(1, 0, 0);
    public static XYZ BasisY { get; } = new(0, 1, 0);
    public static XYZ BasisZ { get; } = new(0, 0, 1);

    public double GetLength() => Math.Sqrt(X * X + Y * Y + Z * Z);

    /// <summary>A zero vector stays zero, as in Revit.</summary>
    public XYZ Normalize()
    {
        var length = GetLength();
        return length < 1e-9 ? Zero : new XYZ(X / length, Y / length, Z / length);
    }

    public double DotProduct(XYZ source) => X * source.X + Y * source.Y + Z * source.Z;
    public XYZ CrossProduct(XYZ source) => new(Y * source.Z - Z * source.Y, Z * source.X - X * source.Z, X * source.Y - Y * source.X);
    public double DistanceTo(XYZ source) => (this - source).GetLength();
    public bool IsAlmostEqualTo(XYZ source) => IsAlmostEqualTo(source, 1e-9);
    public bool IsAlmostEqualTo(XYZ source, double tolerance) => DistanceTo(source) <= tolerance;

    public static XYZ operator +(XYZ a, XYZ b) => new(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
    public static XYZ operator -(XYZ a, XYZ b) => new(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
    public static XYZ operator -(XYZ a) => new(-a.X, -a.Y, -a.Z);
    public static XYZ operator *(XYZ a, double value) => new(a.X * value, a.Y * value, a.Z * value);
    public static XYZ operator *(double value, XYZ a) => a * value;
    public static XYZ operator /(XYZ a, double value) => new(a.X / value, a.Y / value, a.Z / value);

    public override string ToString() => $"({X:0.000000000}, {Y:0.000000000}, {Z:0.000000000})";
}

public partial class UV
{
    public UV() : this(0, 0) { }
    public UV(double u, double v) { U = u; V = v; }
    public double U { get; }
    public double V { get; }
    public static UV Zero { get; } = new(0, 0);
}

public partial class Transform
{
    private Transform() { }

    public static Transform Identity => new();

    public static Transform CreateTranslation(XYZ vector) => new() { Origin = vector };

    public XYZ Origin { get; set; } = XYZ.Zero;
    public XYZ BasisX { get; set; } = XYZ.BasisX;
    public XYZ BasisY { get; set; } = XYZ.BasisY;
    public XYZ BasisZ { get; set; } = XYZ.BasisZ;

    public XYZ OfPoint(XYZ point) => Origin + OfVector(point);
    public XYZ OfVector(XYZ vector) => BasisX * vector.X + BasisY * vector.Y + BasisZ * vector.Z;
}

public partial class BoundingBoxXYZ
{
    public XYZ Min { get; set; } = XYZ.Zero;
    public XYZ Max { get; set; } = XYZ.Zero;
    public Transform Transform { get; set; } = Transform.Identity;
    public bool Enabled { get; set; } = true;

    /// <summary>The smallest box around the given points, or null when there are none.</summary>
    internal static BoundingBoxXYZ? Around(IEnumerable<XYZ> points)
    {
        var list = points.ToList();
        if (list.Count == 0) return null;
        return new BoundingBoxXYZ
        {
            Min = new XYZ(list.Min(p => p.X), list.Min(p => p.Y), list.Min(p => p.Z)),
            Max = new XYZ(list.Max(p => p.X), list.Max(p => p.Y), list.Max(p => p.Z)),
        };
    }
}

public partial class BoundingBoxUV
{
    public BoundingBoxUV() { }
    public BoundingBoxUV(double minU, double minV, double maxU, double maxV) { Min = new UV(minU, minV); Max = new UV(maxU, maxV); }
    public UV Min { get; set; } = UV.Zero;
    public UV Max { get; set; } = UV.Zero;
}

public partial class Outline
{
    public Outline(XYZ minimumPoint, XYZ maximumPoint) { MinimumPoint = minimumPoint; MaximumPoint = maximumPoint; }
    public XYZ MinimumPoint { get; set; }
    public XYZ MaximumPoint { get; set; }
}

public partial class Color
{
    public Color(byte red, byte green, byte blue) { Red = red; Green = green; Blue = blue; }
    public byte Red { get; set; }
    public byte Green { get; set; }
    public byte Blue { get; set; }
}

public abstract partial class GeometryObject
{
}

public abstract partial class Curve : GeometryObject
{
    /// <summary>The reference to this curve as geometry of its element; set only when references were asked for.</summary>
    public Reference? Reference { get; internal set; }

    internal Reference?[] EndPointReferences { get; } = new Reference?[2];

    public abstract double Length { get; }
    public abstract XYZ GetEndPoint(int index);

    /// <summary>A normalized parameter runs from 0 to 1 along the curve; otherwise the parameter is a length.</summary>
    public abstract XYZ Evaluate(double parameter, bool normalized);

    public Reference? GetEndPointReference(int index)
    {
        if (index is not (0 or 1)) throw new Autodesk.Revit.Exceptions.ArgumentOutOfRangeException(nameof(index));
        return EndPointReferences[index];
    }

    public abstract Curve CreateTransformed(Transform transform);
}

public partial class Line : Curve
{
    private readonly XYZ _start;
    private readonly XYZ _end;

    private Line(XYZ start, XYZ end) { _start = start; _end = end; }

    /// <summary>Revit refuses lines shorter than its short-curve tolerance (about 0.8 mm).</summary>
    public static double ShortCurveTolerance => 0.00256;

    public static Line CreateBound(XYZ endpoint1, XYZ endpoint2)
    {
        if (endpoint1.DistanceTo(endpoint2) < ShortCurveTolerance)
            throw new Autodesk.Revit.Exceptions.ArgumentsInconsistentException("Curve length is too small for Revit's tolerance (as identified by Application.ShortCurveTolerance).");
        return new Line(endpoint1, endpoint2);
    }

    public XYZ Origin => _start;
    public XYZ Direction => (_end - _start).Normalize();
    public override double Length => _start.DistanceTo(_end);
    public override XYZ GetEndPoint(int index) => index switch
    {
        0 => _start,
        1 => _end,
        _ => throw new Autodesk.Revit.Exceptions.ArgumentOutOfRangeException(nameof(index)),
    };

    public override XYZ Evaluate(double parameter, bool normalized)
    {
        var t = normalized ? parameter : parameter / Length;
        return _start + (_end - _start) * t;
    }

    public override Curve CreateTransformed(Transform transform) => new Line(transform.OfPoint(_start), transform.OfPoint(_end));

    /// <summary>A copy carrying references to the given element, as geometry asked with ComputeReferences has.</summary>
    internal Line WithReferences(Element element)
    {
        var copy = new Line(_start, _end) { Reference = new Reference(element, ReferenceKind.Curve) };
        copy.EndPointReferences[0] = new Reference(element, ReferenceKind.EndPoint0);
        copy.EndPointReferences[1] = new Reference(element, ReferenceKind.EndPoint1);
        return copy;
    }
}

public partial class Options
{
    public View? View { get; set; }
    public bool ComputeReferences { get; set; }
    public bool IncludeNonVisibleObjects { get; set; }
}

public partial class GeometryElement : GeometryObject, IEnumerable<GeometryObject>
{
    private readonly List<GeometryObject> _objects;

    internal GeometryElement(IEnumerable<GeometryObject> objects) { _objects = objects.ToList(); }

    public IEnumerator<GeometryObject> GetEnumerator() => _objects.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}

public partial class GeometryInstance : GeometryObject
{
    private readonly GeometryElement _symbolGeometry;

    internal GeometryInstance(GeometryElement symbolGeometry, Transform transform)
    {
        _symbolGeometry = symbolGeometry;
        Transform = transform;
    }

    public Transform Transform { get; }

    public GeometryElement GetSymbolGeometry() => _symbolGeometry;

    /// <summary>The symbol's geometry placed by the instance's transform.</summary>
    public GeometryElement GetInstanceGeometry() => new(_symbolGeometry.Select(o => o is Curve c ? c.CreateTransformed(Transform) : o));
}

internal enum ReferenceKind { Element, Curve, EndPoint0, EndPoint1, Face }

public partial class Reference
{
    /// <summary>A reference to the element as a whole, as Revit's public constructor makes.</summary>
    public Reference(Element element) : this(element, ReferenceKind.Element) { }

    internal Reference(Element element, ReferenceKind kind)
    {
        ElementId = element.Id;
        Kind = kind;
    }

    internal ReferenceKind Kind { get; }
    public ElementId ElementId { get; }
}

public partial class ReferenceArray : IEnumerable
{
    private readonly List<Reference> _items = new();
    public int Size => _items.Count;
    public void Append(Reference reference) => _items.Add(reference);
    public IEnumerator GetEnumerator() => _items.GetEnumerator();
    internal IReadOnlyList<Reference> Items => _items;
}
