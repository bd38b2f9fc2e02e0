// Part of the Revit API stand-in (RevitAPI.dll): the geometry creation needs: curve loops (a floor's profile)
// and projecting a point onto a curve (a hosted instance's point onto its wall).
using System.Collections;

namespace Autodesk.Revit.DB;

public partial class CurveLoop : IEnumerable<Curve>
{
    private readonly List<Curve> _curves = new();

    public CurveLoop() { }

    /// <summary>Each curve must start where the previous one ended, as Revit requires.</summary>
    public void Append(Curve curve)
    {
        if (_curves.Count > 0 && !_curves[^1].GetEndPoint(1).IsAlmostEqualTo(curve.GetEndPoint(0), 1e-6))
            throw new Autodesk.Revit.Exceptions.ArgumentException("The curve is not contiguous with the curve loop.", nameof(curve));
        _curves.Add(curve);
    }

    public int NumberOfCurves() => _curves.Count;

    public bool IsOpen() => _curves.Count == 0 || !_curves[^1].GetEndPoint(1).IsAlmostEqualTo(_curves[0].GetEndPoint(0), 1e-6);

    public IEnumerator<Curve> GetEnumerator() => _curves.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}

public partial class IntersectionResult
{
    internal IntersectionResult(XYZ point, double parameter, double distance)
    {
        XYZPoint = point;
        Parameter = parameter;
        Distance = distance;
    }

    public XYZ XYZPoint { get; }
    public double Parameter { get; }
    public double Distance { get; }
}

public abstract partial class Curve
{
    /// <summary>The nearest point of the bounded curve to the given point; the stand-in's curves are lines.</summary>
    public IntersectionResult Project(XYZ point)
    {
        var start = GetEndPoint(0);
        var along = GetEndPoint(1) - start;
        var t = Math.Clamp((point - start).DotProduct(along) / along.DotProduct(along), 0, 1);
        var nearest = start + along * t;
        return new IntersectionResult(nearest, t * Length, nearest.DistanceTo(point));
    }
}
