// Part of the Revit API stand-in (RevitAPI.dll): moving, rotating and copying elements by their locations, as
// ElementTransformUtils does; hosted elements (a wall's doors) move and turn with their host.

namespace Autodesk.Revit.DB;

public static partial class ElementTransformUtils
{
    public static void MoveElements(Document document, ICollection<ElementId> elementsToMove, XYZ translation)
    {
        var transform = Transform.CreateTranslation(translation);
        foreach (var element in WithHosted(document, elementsToMove)) element.TransformLocation(transform, 0);
    }

    public static void RotateElement(Document document, ElementId elementToRotate, Line axis, double angle)
    {
        var transform = Transform.CreateRotationAtPoint(axis.Direction, angle, axis.Origin);
        foreach (var element in WithHosted(document, new[] { elementToRotate })) element.TransformLocation(transform, angle);
    }

    /// <summary>Each copy is a new element of the same kind, type, level and values, moved by the translation.</summary>
    public static ICollection<ElementId> CopyElements(Document document, ICollection<ElementId> elementsToCopy, XYZ translation)
    {
        var transform = Transform.CreateTranslation(translation);
        return elementsToCopy.Select(id => document.AddElement(Get(document, id).CopyTransformed(transform)).Id).ToList();
    }

    private static Element Get(Document document, ElementId id) => document.GetElement(id)
        ?? throw new Autodesk.Revit.Exceptions.ArgumentException("The element " + id + " does not exist in the document.", nameof(id));

    private static IEnumerable<Element> WithHosted(Document document, ICollection<ElementId> ids)
    {
        var elements = ids.Select(id => Get(document, id)).ToList();
        var set = ids.ToHashSet();
        return elements.Concat(document.AllElements.OfType<FamilyInstance>().Where(fi => set.Contains(fi.HostId) && !set.Contains(fi.Id))).ToList();
    }
}

public partial class XYZ
{
    public bool IsZeroLength() => GetLength() < 1e-9;
}

public partial class Transform
{
    /// <summary>A rotation by the angle (radians, right-handed) about the axis through the point.</summary>
    public static Transform CreateRotationAtPoint(XYZ axis, double angle, XYZ origin)
    {
        var k = axis.Normalize();
        XYZ Rotate(XYZ v) => v * Math.Cos(angle) + k.CrossProduct(v) * Math.Sin(angle) + k * (k.DotProduct(v) * (1 - Math.Cos(angle)));
        var rotation = new Transform { BasisX = Rotate(XYZ.BasisX), BasisY = Rotate(XYZ.BasisY), BasisZ = Rotate(XYZ.BasisZ) };
        rotation.Origin = origin - rotation.OfVector(origin);
        return rotation;
    }
}

public partial class Element
{
    /// <summary>Moves the location line or point; a point-located element also turns by the angle about Z.</summary>
    internal void TransformLocation(Transform transform, double angle)
    {
        switch (Location)
        {
            case LocationCurve lc:
                lc.Curve = lc.Curve.CreateTransformed(transform);
                break;
            case LocationPoint lp:
                lp.Point = transform.OfPoint(lp.Point);
                var oldRotation = lp.Rotation;
                if (angle != 0) Modify(() => lp.Rotation = oldRotation + angle, () => lp.Rotation = oldRotation);
                break;
            default:
                throw new Autodesk.Revit.Exceptions.InvalidOperationException("The element " + Id + " has no location to move or rotate.");
        }
    }

    /// <summary>
    /// A field-by-field copy with its own parameters and moved location, not yet in the document.
    /// Parameters that read their element through a getter (a wall's Length) still read the original.
    /// </summary>
    internal Element CopyTransformed(Transform transform)
    {
        var copy = (Element)MemberwiseClone();
        copy._parameters = _parameters.Select(p => p.CopyFor(copy)).ToList();
        copy.Id = ElementId.InvalidElementId;
        copy.Location = Location switch
        {
            LocationCurve lc => new LocationCurve(lc.Curve.CreateTransformed(transform)),
            LocationPoint lp => new LocationPoint(transform.OfPoint(lp.Point), lp.Rotation),
            _ => null,
        };
        return copy;
    }
}

public partial class Parameter
{
    internal Parameter CopyFor(Element owner) =>
        new(owner, Definition.Name, (Definition as InternalDefinition)?.BuiltInParameter ?? BuiltInParameter.INVALID,
            StorageType, Definition.GetDataType(), _value, IsReadOnly, _getter, _setter, _integerText);
}
