// Part of the Revit API stand-in (RevitAPI.dll): creating levels, grids and section views, each named as Revit
// names new ones.
namespace Autodesk.Revit.DB;

public partial class Level
{
    /// <summary>A level of the document's level type, named "Level N" with the first number not taken.</summary>
    public static Level Create(Document document, double elevation)
    {
        var levelType = document.AllElements.OfType<LevelType>().FirstOrDefault();
        var names = document.AllElements.OfType<Level>().Select(l => l.Name).ToHashSet();
        var n = names.Count;
        while (names.Contains("Level " + n)) n++;
        var level = new Level(elevation) { TypeIdValue = levelType?.Id ?? ElementId.InvalidElementId };
        level.Name = "Level " + n;
        return document.AddElement(level);
    }
}

public partial class Grid : Element
{
    internal Grid(Curve curve)
    {
        BuiltInCategoryValue = BuiltInCategory.OST_Grids;
        Curve = curve;
    }

    public Curve Curve { get; }
    public bool IsCurved => Curve is not Line;

    /// <summary>A grid named with the first number not taken by another grid ("1", "2", ...).</summary>
    public static Grid Create(Document document, Line line)
    {
        var names = document.AllElements.OfType<Grid>().Select(g => g.Name).ToHashSet();
        var n = 1;
        while (names.Contains(n.ToString())) n++;
        var grid = new Grid(line);
        grid.Name = n.ToString();
        return document.AddElement(grid);
    }

    public override BoundingBoxXYZ? get_BoundingBox(View? view) => BoundingBoxXYZ.Around(new[] { Curve.GetEndPoint(0), Curve.GetEndPoint(1) });
}

public partial class ViewSection : View
{
    internal ViewSection() : base(ViewType.Section) { }

    /// <summary>The section's volume, in the coordinates of its transform.</summary>
    internal BoundingBoxXYZ SectionBox { get; private set; } = new();

    /// <summary>
    /// A section looking along the box's BasisZ with BasisY up; the box must have an orthonormal basis and a
    /// minimum below its maximum in every direction.
    /// </summary>
    public static ViewSection CreateSection(Document document, ElementId viewFamilyTypeId, BoundingBoxXYZ sectionBox)
    {
        if (document.GetElement(viewFamilyTypeId) is not ViewFamilyType { ViewFamily: ViewFamily.Section } type)
            throw new Autodesk.Revit.Exceptions.ArgumentException("The ViewFamilyType must be a Section ViewFamily.", nameof(viewFamilyTypeId));
        var t = sectionBox.Transform;
        var basis = new[] { t.BasisX, t.BasisY, t.BasisZ };
        bool orthonormal = basis.All(b => Math.Abs(b.GetLength() - 1) < 1e-6)
            && Math.Abs(t.BasisX.DotProduct(t.BasisY)) < 1e-6 && Math.Abs(t.BasisY.DotProduct(t.BasisZ)) < 1e-6 && Math.Abs(t.BasisZ.DotProduct(t.BasisX)) < 1e-6;
        bool ordered = sectionBox.Min.X < sectionBox.Max.X && sectionBox.Min.Y < sectionBox.Max.Y && sectionBox.Min.Z < sectionBox.Max.Z;
        if (!orthonormal || !ordered)
            throw new Autodesk.Revit.Exceptions.ArgumentException("The BoundingBoxXYZ is not appropriate for detail views.", nameof(sectionBox));

        var name = "Section 1";
        for (var n = 2; document.AllElements.OfType<ViewSection>().Any(v => v.Name == name); n++) name = "Section " + n;
        var view = new ViewSection
        {
            TypeIdValue = type.Id,
            SectionBox = new BoundingBoxXYZ { Min = sectionBox.Min, Max = sectionBox.Max, Transform = new Transform(t) },
            Origin = t.Origin,
            RightDirection = t.BasisX,
            UpDirection = t.BasisY,
            ViewDirection = t.BasisZ,
        };
        view.Name = name;
        return document.AddElement(view);
    }

    /// <summary>Levels show in sections; other elements when their box reaches into the section's volume.</summary>
    internal override bool ShowsModelElement(Element element)
    {
        if (element is Level) return true;
        if (element.get_BoundingBox(null) is not { } box) return false;
        var t = SectionBox.Transform;
        var local = new[] { box.Min.X, box.Max.X }
            .SelectMany(x => new[] { box.Min.Y, box.Max.Y }.SelectMany(y => new[] { box.Min.Z, box.Max.Z }.Select(z => new XYZ(x, y, z) - t.Origin)))
            .Select(v => new XYZ(v.DotProduct(t.BasisX), v.DotProduct(t.BasisY), v.DotProduct(t.BasisZ)))
            .ToList();
        return local.Min(p => p.X) <= SectionBox.Max.X && local.Max(p => p.X) >= SectionBox.Min.X
            && local.Min(p => p.Y) <= SectionBox.Max.Y && local.Max(p => p.Y) >= SectionBox.Min.Y
            && local.Min(p => p.Z) <= SectionBox.Max.Z && local.Max(p => p.Z) >= SectionBox.Min.Z;
    }
}
