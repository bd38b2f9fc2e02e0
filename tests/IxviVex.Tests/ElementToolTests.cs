/*
 * Exercises the element tools against the shared Revit fixture. Each test builds a fresh project,
 * usually through NewModel, and calls a static tool method that returns JSON. It parses that JSON
 * and then reads the document back on the Revit side, so it checks both the reported counts and
 * the real model state. Reads go through OnDoc and OnRevit, writes through the fixture's Change
 * callback, and lengths convert between millimetres and the model's feet. The first group makes
 * one call per tool family; the second pins down rules such as the selection fallback, signed
 * offsets and per-element error reporting.
 */
using Xunit;
using System.Text.Json;
using Autodesk.Revit.DB;
using IxviVex.Commands.Tools;

namespace IxviVex.Tests;

/// <summary>
/// Every class in the "Revit" collection shares one RevitFixture, and xUnit runs them one after
/// another, so no two tests touch the single Revit document at the same time.
/// </summary>
[Collection("Revit")]
public sealed class ElementToolTests
{
    private readonly RevitFixture _revit;

    public ElementToolTests(RevitFixture revit) => _revit = revit;

    private static JsonElement Parse(string json) => JsonDocument.Parse(json).RootElement;
    /// <summary>
    /// The model stores lengths in feet, and 1 ft is 304.8 mm, so Mm(4000) gives about 13.123 ft.
    /// </summary>
    private static double Mm(double mm) => mm / 304.8;

    /// <summary>
    /// Raw long ids let tests pass them to tools as numbers or as comma-separated strings. Doors
    /// keeps creation order: two doors on the lowest level, then one on the next.
    /// </summary>
    private sealed record Model(long Wall, long[] Doors, long DoorType, long WallType, long Level1);

    /// <summary>A new project with a 4 m wall on Level 0, two doors on Level 0 and one on Level 1.</summary>
    private Model NewModel()
    {
        // Resets the document to the template, so every test starts from the same elements and
        // ids.
        _revit.NewProject();
        return _revit.Change(doc =>
        {
            // Sorting by elevation makes index 0 the lowest level and index 1 the next. The
            // template must hold at least two levels, or levels[1] throws.
            var levels = new FilteredElementCollector(doc).OfClass(typeof(Level)).Cast<Level>().OrderBy(l => l.Elevation).ToList();
            var wallType = new FilteredElementCollector(doc).OfClass(typeof(WallType)).First();
            // Takes the first door type found and throws if the template has none.
            var doorType = new FilteredElementCollector(doc).OfClass(typeof(FamilySymbol)).Cast<FamilySymbol>()
                .First(s => s.Category?.BuiltInCategory == BuiltInCategory.OST_Doors);
            var wall = doc.AddElement(new Wall
            {
                TypeIdValue = wallType.Id, LevelIdValue = levels[0].Id,
                Location = new LocationCurve(Line.CreateBound(XYZ.Zero, new XYZ(Mm(4000), 0, 0)))
            });
            // Places a door on the wall's line (y = 0) at the given x and at the level's own
            // elevation, and returns its id.
            long Door(Level level, double xMm) => doc.AddElement(new FamilyInstance
            {
                TypeIdValue = doorType.Id, BuiltInCategoryValue = BuiltInCategory.OST_Doors, LevelIdValue = level.Id,
                Location = new LocationPoint(new XYZ(Mm(xMm), 0, level.Elevation))
            }).Id.Value;
            // Doors go at x = 1000 and 3000 mm on the lowest level and at 2000 mm on the next, in
            // that order.
            return new Model(wall.Id.Value, new[] { Door(levels[0], 1000), Door(levels[0], 3000), Door(levels[1], 2000) },
                doorType.Id.Value, wallType.Id.Value, levels[1].Id.Value);
        });
    }

    /// <summary>
    /// Ignores the application argument and reads the fixture's current Document on the Revit side.
    /// </summary>
    private T OnDoc<T>(Func<Document, T> read) => _revit.OnRevit(_ => read(_revit.Document));
    private Element? Get(Document doc, long id) => doc.GetElement(new ElementId(id));
    /// <summary>
    /// Gives the parameter's display string; the ?. chain turns a missing element or parameter into
    /// null.
    /// </summary>
    private string? Read(long id, string parameter) => OnDoc(doc => Get(doc, id)?.LookupParameter(parameter)?.AsValueString());
    /// <summary>
    /// Replaces the whole UI selection. The lambda returns 0 only because OnRevit expects a result.
    /// </summary>
    private void Select(params long[] ids) => _revit.OnRevit(app =>
    {
        app.ActiveUIDocument!.Selection.SetElementIds(ids.Select(id => new ElementId(id)).ToList());
        return 0;
    });

    /// <summary>
    /// Converts the wall's end points back to millimetres and rounds them, so exact tuple
    /// comparisons tolerate floating error; for example 13.1234 ft × 304.8 gives 4000.
    /// </summary>
    private (double, double)[] Ends(long id) => OnDoc(doc =>
    {
        var curve = ((LocationCurve)Get(doc, id)!.Location!).Curve;
        return new[] { curve.GetEndPoint(0), curve.GetEndPoint(1) }
            .Select(p => (Math.Round(p.X * 304.8), Math.Round(p.Y * 304.8))).ToArray();
    });

    // ── One call per tool family ─────────────────────────────────────────────

    [Fact]
    public async Task Parameters_AreSetOnTheGivenIds_AndReadBackWithTypeValues()
    {
        var m = NewModel();

        var set = Parse(await RevitElementTool.SetElementParametersAsync("Comments", "Fire rated", $"{m.Doors[0]},{m.Doors[1]}"));
        // The names are asked in lower case with a space after the comma, yet come back as
        // "Comments" and "Width". Width reads 915 from the door's type, though the id is an
        // instance.
        var got = Parse(await RevitElementTool.GetElementParametersAsync(m.Doors[1], "comments, Width"));

        Assert.Equal(2, set.GetProperty("updated").GetInt32());
        // The third door was not in the id list, so its Comments stays unset.
        Assert.Null(Read(m.Doors[2], "Comments"));
        var values = got.GetProperty("parameters").EnumerateArray()
            .ToDictionary(p => p.GetProperty("name").GetString()!, p => p.GetProperty("value").GetString());
        Assert.Equal(new Dictionary<string, string?> { ["Comments"] = "Fire rated", ["Width"] = "915" }, values);
    }

    [Fact]
    public async Task ChangeElementType_FindsTheTypeByLooseName()
    {
        var m = NewModel();
        var thick = _revit.Change(doc =>
        {
            // Adds a 300 mm wall type whose name differs from the query below in case, spacing and
            // the hyphen.
            var type = doc.AddElement(new WallType(Mm(300)));
            type.Name = "Generic - 300mm";
            return type.Id.Value;
        });

        var result = Parse(await RevitElementTool.ChangeElementTypeAsync("generic 300mm", m.Wall.ToString()));

        Assert.True(result.GetProperty("success").GetBoolean());
        // The match must resolve to the new type's id, not just report success.
        Assert.Equal(thick, OnDoc(doc => Get(doc, m.Wall)!.GetTypeId().Value));
    }

    [Fact]
    public async Task CopyFamilyProperties_CopiesWritableValuesBetweenInstances()
    {
        var m = NewModel();
        // Gives the source door two values to copy; Change returns the last Set result.
        _revit.Change(doc =>
        {
            Get(doc, m.Doors[0])!.LookupParameter("Comments")!.Set("Fire rated");
            return Get(doc, m.Doors[0])!.LookupParameter("Mark")!.Set("D1");
        });

        // Naming an element source and element targets chooses instance-to-instance copying rather
        // than type copying.
        var result = Parse(await RevitElementTool.CopyFamilyPropertiesAsync(sourceElementId: m.Doors[0], targetElementIds: m.Doors[1].ToString()));

        Assert.True(result.GetProperty("success").GetBoolean());
        Assert.Equal(("Fire rated", "D1"), (Read(m.Doors[1], "Comments"), Read(m.Doors[1], "Mark")));
    }

    [Fact]
    public async Task FamilyDocument_CopiesBetweenTypes_AndTheCurrentTypesValuesAreListed()
    {
        _revit.NewProject();
        // Opens the M_Single-Flush family for editing and makes that family document active, so
        // the Change call and tools below act on it rather than on the project.
        _revit.OnRevit(_ =>
        {
            var family = new FilteredElementCollector(_revit.Document).OfClass(typeof(Family)).First(f => f.Name == "M_Single-Flush");
            var familyDoc = _revit.Document.EditFamily((Family)family);
            _revit.Host.Activate(familyDoc);
            return 0;
        });
        _revit.Change(doc =>
        {
            var fm = doc.FamilyManager!;
            // NewType also makes "Wide" the current type, so the Width set next belongs to it:
            // 1200 mm.
            fm.NewType("Wide");
            fm.Set(fm.get_Parameter("Width")!, Mm(1200));
            return 0;
        });

        // The target is given in lower case. After the copy, Wide's Width of 1200 mm is replaced
        // by the source type's 915 mm.
        var copy = Parse(await RevitElementTool.CopyFamilyPropertiesAsync(sourceTypeName: "0915 x 2134mm", targetTypeNames: "wide"));
        var types = Parse(await RevitQueryTool.GetAvailableTypesAsync());

        Assert.True(copy.GetProperty("success").GetBoolean());
        Assert.Contains(types.GetProperty("types").EnumerateArray(), t => t.GetProperty("name").GetString() == "Wide" && t.GetProperty("isCurrent").GetBoolean());
        // "parameters" shows the current type's values, so it reads 915 here.
        Assert.Equal("915", types.GetProperty("parameters").GetProperty("Width").GetString());
    }

    [Fact]
    public async Task FamilyDocument_WithoutTypes_GetsADefaultType()
    {
        _revit.NewProject();
        var family = _revit.Change(doc =>
        {
            // A family created with no types, so the type query has nothing real to list.
            var f = doc.AddElement(new Family { FamilyCategoryValue = BuiltInCategory.OST_GenericModel });
            f.Name = "Empty box";
            return f;
        });
        _revit.OnRevit(_ => _revit.Host.Activate(_revit.Document.EditFamily(family)));

        var types = Parse(await RevitQueryTool.GetAvailableTypesAsync());

        // The tool reports exactly one type, named "Default" and marked current.
        var only = Assert.Single(types.GetProperty("types").EnumerateArray());
        Assert.Equal(("Default", true), (only.GetProperty("name").GetString(), only.GetProperty("isCurrent").GetBoolean()));
    }

    [Fact]
    public async Task Renumber_NumbersACategoryInIdOrder_AndSheetsSwapNumbersWithoutClashing()
    {
        var m = NewModel();
        // The template holds one sheet, and a second is created. "first" starts as A101 and
        // "second" as A100.
        var (first, second) = _revit.Change(doc =>
        {
            var sheet = new FilteredElementCollector(doc).OfClass(typeof(ViewSheet)).Cast<ViewSheet>().Single();
            var titleBlock = new FilteredElementCollector(doc).OfClass(typeof(FamilySymbol)).Cast<FamilySymbol>()
                .First(s => s.Category?.BuiltInCategory == BuiltInCategory.OST_TitleBlocks);
            var other = ViewSheet.Create(doc, titleBlock.Id);
            sheet.SheetNumber = "A101";
            other.SheetNumber = "A100";
            return (sheet.Id.Value, other.Id.Value);
        });

        // Doors are numbered across all levels in id order, so the Level 1 door gets D-103.
        await RevitElementTool.RenumberElementsAsync(category: "Doors", prefix: "D-", startNumber: 101);
        // The sheet now numbered A100 comes first, so it takes A101 while the other sheet still holds it.
        var sheets = Parse(await RevitElementTool.RenumberElementsAsync(category: "Sheets", prefix: "A", startNumber: 101));

        Assert.Equal(new[] { "D-101", "D-102", "D-103" }, m.Doors.Select(d => Read(d, "Mark")));
        Assert.Equal(2, sheets.GetProperty("renumbered").GetInt32());
        // Ordered by number, "second" (A100) takes A101, then "first" moves from A101 to A102.
        Assert.Equal(("A102", "A101"), OnDoc(doc => (((ViewSheet)Get(doc, first)!).SheetNumber, ((ViewSheet)Get(doc, second)!).SheetNumber)));
    }

    [Fact]
    public async Task SelectElementsInUi_SelectsTheCategoryInTheActiveView()
    {
        var m = NewModel();

        // Only doors in the active view are picked. That view is Level 0, so the Level 1 door is
        // left out.
        var result = Parse(await RevitElementTool.SelectElementsInUiAsync(category: "Doors"));

        Assert.Equal(2, result.GetProperty("selected").GetInt32());
        // Sorted so the check does not depend on the selection's order.
        Assert.Equal(new[] { m.Doors[0], m.Doors[1] }, _revit.OnRevit(app => app.ActiveUIDocument!.Selection.GetElementIds().Select(id => id.Value).OrderBy(v => v).ToArray()));
    }

    [Fact]
    public async Task TransformElements_MovesByMillimetres_RotatesAboutTheCentre_AndCopies()
    {
        var m = NewModel();
        var id = m.Wall.ToString();

        // A move of 1000 mm along x turns (0,0)–(4000,0) into (1000,0)–(5000,0).
        await RevitElementTool.TransformElementsAsync("move", id, dxMm: 1000);
        Assert.Equal(new[] { (1000.0, 0.0), (5000.0, 0.0) }, Ends(m.Wall));

        // Rotating 90° about the midpoint (3000,0) turns the ends into (3000,-2000) and
        // (3000,2000).
        await RevitElementTool.TransformElementsAsync("rotate", id, angleDegrees: 90);
        Assert.Equal(new[] { (3000.0, -2000.0), (3000.0, 2000.0) }, Ends(m.Wall));

        // The copy lies 2000 mm along y, at (3000,0)–(3000,4000); the original wall stays where
        // the rotation left it.
        var copy = Parse(await RevitElementTool.TransformElementsAsync("copy", id, dyMm: 2000));
        var copyId = Assert.Single(copy.GetProperty("newIds").EnumerateArray()).GetInt64();
        Assert.Equal(new[] { (3000.0, 0.0), (3000.0, 4000.0) }, Ends(copyId));
        Assert.Equal(new[] { (3000.0, -2000.0), (3000.0, 2000.0) }, Ends(m.Wall));
    }

    [Fact]
    public async Task SetElementColorOrMaterial_OverridesInTheViewAndSetsTheTypesMaterial()
    {
        var m = NewModel();
        var concrete = OnDoc(doc => new FilteredElementCollector(doc).OfClass(typeof(Material)).First(e => e.Name == "Concrete").Id.Value);

        // The material name is given in lower case and must match "Concrete".
        var result = Parse(await RevitElementTool.SetElementColorOrMaterialAsync($"{m.Wall},{m.Doors[0]}", "#FF8800", "concrete"));

        // Both elements are coloured, but only the door gets a material; the wall is reported in
        // errors instead.
        Assert.Equal((2, 1), (result.GetProperty("colored").GetInt32(), result.GetProperty("materialSet").GetInt32()));
        Assert.Contains($"{m.Wall}: no writable material parameter", result.GetProperty("errors").EnumerateArray().Select(e => e.GetString()));
        var colour = _revit.OnRevit(app => app.ActiveUIDocument!.ActiveView!.GetElementOverrides(new ElementId(m.Wall)).ProjectionLineColor!);
        // #FF8800 decodes to red FF = 255, green 88 = 136 and blue 00 = 0.
        Assert.Equal((255, 136, 0), (colour.Red, colour.Green, colour.Blue));
        // The material lands on the door's type, under "Door Material", not on the instance.
        Assert.Equal(concrete, OnDoc(doc => Get(doc, m.DoorType)!.LookupParameter("Door Material")!.AsElementId().Value));
    }

    [Fact]
    public async Task ColorElementsByParameter_GivesEachValueAColour_AndReturnsTheLegend()
    {
        var m = NewModel();
        _revit.Change(doc =>
        {
            // The first door gets "B" and the second "A", so the legend's order cannot follow
            // creation order.
            Get(doc, m.Doors[0])!.LookupParameter("Comments")!.Set("B");
            return Get(doc, m.Doors[1])!.LookupParameter("Comments")!.Set("A");
        });

        var result = Parse(await RevitElementTool.ColorElementsByParameterAsync("Doors", "Comments"));

        var legend = result.GetProperty("legend").EnumerateArray()
            .Select(l => (l.GetProperty("value").GetString(), l.GetProperty("color").GetString(), l.GetProperty("count").GetInt32())).ToList();
        // The legend is sorted by value, so "A" comes first.
        Assert.Equal(new[] { "A", "B" }, legend.Select(l => l.Item1));
        Assert.NotEqual(legend[0].Item2, legend[1].Item2);
        var doorColour = _revit.OnRevit(app => app.ActiveUIDocument!.ActiveView!.GetElementOverrides(new ElementId(m.Doors[1])).SurfaceForegroundPatternColor!);
        // Doors[1] holds "A", so its surface colour, written as #RRGGBB hex, must equal
        // legend[0]'s colour.
        Assert.Equal(legend[0].Item2, $"#{doorColour.Red:X2}{doorColour.Green:X2}{doorColour.Blue:X2}");
    }

    [Fact]
    public async Task DeleteElements_ByCategoryInTheActiveView_AndByIds()
    {
        var m = NewModel();

        // Deleting by category acts only on the active Level 0 view, so 2 doors go; the id call
        // removes the wall.
        var byCategory = Parse(await RevitDeleteTool.DeleteElementsAsync(category: "Doors"));
        var byId = Parse(await RevitDeleteTool.DeleteElementsAsync(m.Wall.ToString()));

        Assert.Equal((2, 1), (byCategory.GetProperty("deleted").GetInt32(), byId.GetProperty("deleted").GetInt32()));
        // Only the Level 1 door is left.
        Assert.Equal(new[] { false, false, true, false },
            OnDoc(doc => new[] { m.Doors[0], m.Doors[1], m.Doors[2], m.Wall }.Select(id => Get(doc, id) != null).ToArray()));
    }

    // ── Rules ────────────────────────────────────────────────────────────────

    [Fact]
    public async Task NoIds_ActsOnTheActiveSelectionOnly()
    {
        var m = NewModel();
        // Selects just the middle door; the call below passes no ids.
        Select(m.Doors[1]);

        await RevitElementTool.SetElementParametersAsync("Mark", "PICKED");

        // Only the selected door changes; the others keep no Mark.
        Assert.Equal(new string?[] { null, "PICKED", null }, m.Doors.Select(d => Read(d, "Mark")));
    }

    [Fact]
    public async Task SignedValue_ChangesTheCurrentLength_UnsignedValue_ReplacesIt()
    {
        var m = NewModel();

        // "-500" is signed, so it offsets Level 1 from its current elevation: 3000 − 500 reads
        // back as 2500.
        await RevitElementTool.SetElementParametersAsync("Elevation", "-500", m.Level1.ToString());
        var afterOffset = Read(m.Level1, "Elevation");
        // "4000" has no sign, so it replaces the elevation outright.
        await RevitElementTool.SetElementParametersAsync("Elevation", "4000", m.Level1.ToString());

        Assert.Equal(("2500", "4000"), (afterOffset, Read(m.Level1, "Elevation")));
    }

    [Fact]
    public async Task ReadOnlyAndMissingParameters_AreReportedPerElement_WhileTheOthersChange()
    {
        var m = NewModel();

        // Width is writable on the door type, read-only on the wall type and absent on the door
        // instance. Results follow input order.
        var result = Parse(await RevitElementTool.SetElementParametersAsync("Width", "1000", $"{m.DoorType},{m.WallType},{m.Doors[0]}"));

        Assert.Equal((1, 2), (result.GetProperty("updated").GetInt32(), result.GetProperty("failed").GetInt32()));
        var errors = result.GetProperty("results").EnumerateArray()
            .Select(r => r.TryGetProperty("error", out var e) ? e.GetString() : null).ToList();
        Assert.Equal(new[] { null, "parameter 'Width' is read-only", "parameter 'Width' not found" }, errors);
        // The one writable target did change, despite the two failures.
        Assert.Equal("1000", Read(m.DoorType, "Width"));
    }

    [Fact]
    public async Task UnknownType_Fails_AndLeavesTheElementAlone()
    {
        var m = NewModel();
        // Records the wall's type so the test can check the failed call left it untouched.
        var before = OnDoc(doc => Get(doc, m.Wall)!.GetTypeId().Value);

        var result = Parse(await RevitElementTool.ChangeElementTypeAsync("Curtain Wall", m.Wall.ToString()));

        // A failure answers with "ok" and "message" rather than "success".
        Assert.False(result.GetProperty("ok").GetBoolean());
        Assert.Contains("no Walls type named 'Curtain Wall'", result.GetProperty("message").GetString());
        Assert.Equal(before, OnDoc(doc => Get(doc, m.Wall)!.GetTypeId().Value));
    }
}
