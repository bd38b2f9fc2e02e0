using System.Text.Json;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.DB.Plumbing;
using IxviVex.Commands.Tools;
using Xunit;

namespace IxviVex.Tests;

[Collection("Revit")]
public sealed class QueryToolTests
{
    private static readonly FailureDefinitionId WallsOverlap = new(Guid.NewGuid());
    private static readonly FailureDefinitionId RoomNotEnclosed = new(Guid.NewGuid());

    static QueryToolTests()
    {
        FailureDefinition.CreateFailureDefinition(WallsOverlap, FailureSeverity.Warning, "Highlighted walls overlap.");
        FailureDefinition.CreateFailureDefinition(RoomNotEnclosed, FailureSeverity.Warning, "Room is not in a properly enclosed region.");
    }

    private readonly RevitFixture _revit;

    public QueryToolTests(RevitFixture revit) => _revit = revit;

    private static JsonElement Parse(string json) => JsonDocument.Parse(json).RootElement;

    private static int Count(JsonElement result) => result.GetProperty("count").GetInt32();

    [Fact]
    public async Task GetModelContext_ReportsLevelsAndActiveView()
    {
        _revit.NewProject();

        var result = Parse(await RevitQueryTool.GetModelContextAsync());

        var levels = result.GetProperty("levels").EnumerateArray()
            .Select(l => (l.GetProperty("name").GetString()!, l.GetProperty("elevation_mm").GetDouble())).ToList();
        Assert.Equal(new[] { ("Level 0", 0.0), ("Level 1", 3000.0) }, levels);
        var view = result.GetProperty("activeView");
        Assert.Equal("Level 0", view.GetProperty("name").GetString());
        Assert.Equal("FloorPlan", view.GetProperty("viewType").GetString());
        Assert.Equal("Project Name", result.GetProperty("project").GetProperty("name").GetString());
    }

    [Fact]
    public async Task QueryElements_FiltersByTypeLevelAndParameter_CountingBeforeTheLimit()
    {
        _revit.NewProject();
        var riser = _revit.Change(doc =>
        {
            TestModel.AddCurve(doc, new Pipe(), "Level 0", 0, 0, 2000, 0);
            var b = TestModel.AddCurve(doc, new Pipe(), "Level 0", 0, 1000, 0, 4000);
            TestModel.AddCurve(doc, new Pipe(), "Level 1", 0, 0, 1000, 0);
            TestModel.AddCurve(doc, new Wall(), "Level 0", 0, 0, 5000, 0);
            b.LookupParameter("Comments")!.Set("Riser R1");
            return b.Id.Value;
        });

        var onLevel0 = Parse(await RevitQueryTool.QueryElementsAsync("Pipes", levelFilter: "Level 0", maxResults: 1));
        Assert.Equal(2, Count(onLevel0));
        Assert.Equal(1, onLevel0.GetProperty("returned").GetInt32());
        Assert.Equal(5000, onLevel0.GetProperty("total_length_mm").GetDouble());
        var first = onLevel0.GetProperty("elements")[0];
        Assert.Equal(("Default", "Level 0", 2000.0),
            (first.GetProperty("type").GetString(), first.GetProperty("level").GetString(), first.GetProperty("length_mm").GetDouble()));

        var byComment = Parse(await RevitQueryTool.QueryElementsAsync("Pipes", parameterName: "Comments", parameterValue: "riser"));
        Assert.Equal(riser, byComment.GetProperty("elements")[0].GetProperty("id").GetInt64());
        Assert.Equal(1, Count(byComment));

        var byType = Parse(await RevitQueryTool.QueryElementsAsync("Walls", typeFilter: "200mm"));
        Assert.Equal(5000, byType.GetProperty("total_length_mm").GetDouble());
        Assert.Equal(0, Count(Parse(await RevitQueryTool.QueryElementsAsync("Walls", typeFilter: "Curtain"))));
    }

    [Fact]
    public async Task QueryElements_ResolvesDocumentNamesAliasesAndEnumNames_AllAndUnknown()
    {
        _revit.NewProject();
        _revit.Change(doc =>
        {
            TestModel.AddCurve(doc, new CableTray(), "Level 0", 0, 0, 1000, 0);
            return TestModel.AddCurve(doc, new Pipe(), "Level 0", 0, 500, 1000, 500);
        });

        // "Spaces" is known only by the document's own category name (OST_MEPSpaces); "Pipe" matches the
        // document's "Pipes" without its trailing s; "tray" is an alias and OST_PipeCurves an enum name.
        var spaces = Parse(await RevitQueryTool.QueryElementsAsync("Spaces"));
        Assert.False(spaces.TryGetProperty("ok", out _));
        Assert.Equal(0, Count(spaces));
        Assert.Equal(1, Count(Parse(await RevitQueryTool.QueryElementsAsync("Pipe"))));
        Assert.Equal(1, Count(Parse(await RevitQueryTool.QueryElementsAsync("OST_PipeCurves"))));
        Assert.Equal(1, Count(Parse(await RevitQueryTool.QueryElementsAsync("tray"))));

        // "all" means no category at all: every element that is not a type.
        var everything = Count(Parse(await RevitQueryTool.QueryElementsAsync()));
        Assert.Equal(everything, Count(Parse(await RevitQueryTool.QueryElementsAsync("all"))));
        Assert.True(everything > 2);

        var unknown = Parse(await RevitQueryTool.QueryElementsAsync("Gizmos"));
        Assert.False(unknown.GetProperty("ok").GetBoolean());
        Assert.StartsWith("Unknown category 'Gizmos'", unknown.GetProperty("message").GetString());
    }

    [Fact]
    public async Task GetAvailableTypes_ListsProjectTypesAndFamilies_ThenAFamilyDocumentsTypes()
    {
        _revit.NewProject();

        var walls = Parse(await RevitQueryTool.GetAvailableTypesAsync("Walls"));
        var wallType = Assert.Single(walls.GetProperty("types").EnumerateArray());
        Assert.Equal(("Generic - 200mm", "Basic Wall", "Walls"),
            (wallType.GetProperty("name").GetString(), wallType.GetProperty("family").GetString(), wallType.GetProperty("category").GetString()));

        var doors = Parse(await RevitQueryTool.GetAvailableTypesAsync(nameFilter: "single-flush"));
        var family = Assert.Single(doors.GetProperty("families").EnumerateArray());
        Assert.Equal("Doors", family.GetProperty("category").GetString());
        Assert.Equal("0915 x 2134mm", Assert.Single(family.GetProperty("types").EnumerateArray()).GetString());

        // The door family opened for editing and made active answers through its FamilyManager.
        _revit.OnRevit(app =>
        {
            var project = app.ActiveUIDocument!.Document;
            var door = new FilteredElementCollector(project).OfClass(typeof(Family)).First(f => f.Name == "M_Single-Flush");
            return _revit.Host.Activate(project.EditFamily((Family)door));
        });
        var familyDocument = Parse(await RevitQueryTool.GetAvailableTypesAsync());
        Assert.Equal("Family Document", familyDocument.GetProperty("mode").GetString());
        Assert.Equal("M_Single-Flush", familyDocument.GetProperty("title").GetString());
        var type = Assert.Single(familyDocument.GetProperty("types").EnumerateArray());
        Assert.Equal("0915 x 2134mm", type.GetProperty("name").GetString());
        Assert.True(type.GetProperty("isCurrent").GetBoolean());
        Assert.True(familyDocument.GetProperty("parameters").TryGetProperty("Width", out _));
    }

    [Fact]
    public async Task GetSelectedElements_DescribesTheSelection()
    {
        _revit.NewProject();
        Assert.Equal(0, Count(Parse(await RevitQueryTool.GetSelectedElementsAsync())));
        var ids = _revit.Change(doc => new List<ElementId>
        {
            TestModel.AddCurve(doc, new Pipe(), "Level 0", 0, 0, 1000, 0).Id,
            TestModel.AddCurve(doc, new Wall(), "Level 0", 0, 0, 0, 1000).Id,
        });
        _revit.OnRevit(app => { app.ActiveUIDocument!.Selection.SetElementIds(ids); return 0; });

        var result = Parse(await RevitQueryTool.GetSelectedElementsAsync());

        Assert.Equal(2, Count(result));
        Assert.Equal(new[] { ("Pipes", "Default"), ("Walls", "Generic - 200mm") },
            result.GetProperty("elements").EnumerateArray()
                .Select(e => (e.GetProperty("category").GetString()!, e.GetProperty("typeName").GetString()!)));
    }

    [Fact]
    public async Task GetModelWarnings_GroupsTheDocumentsWarningsByDescription()
    {
        _revit.NewProject();
        Assert.Equal(0, Count(Parse(await RevitQueryTool.GetModelWarningsAsync())));
        var walls = _revit.Change(doc =>
        {
            var a = TestModel.AddCurve(doc, new Wall(), "Level 0", 0, 0, 5000, 0).Id;
            var b = TestModel.AddCurve(doc, new Wall(), "Level 0", 1000, 0, 3000, 0).Id;
            var c = TestModel.AddCurve(doc, new Wall(), "Level 0", 2000, 0, 4000, 0).Id;
            doc.PostFailure(new FailureMessage(WallsOverlap).SetFailingElements(new[] { a, b }));
            doc.PostFailure(new FailureMessage(WallsOverlap).SetFailingElements(new[] { a, c }));
            doc.PostFailure(new FailureMessage(RoomNotEnclosed));
            return new[] { a.Value, b.Value, c.Value };
        });

        var result = Parse(await RevitQueryTool.GetModelWarningsAsync());

        Assert.Equal(3, Count(result));
        var groups = result.GetProperty("warnings").EnumerateArray().ToList();
        Assert.Equal(new[] { ("Highlighted walls overlap.", 2), ("Room is not in a properly enclosed region.", 1) },
            groups.Select(g => (g.GetProperty("description").GetString()!, g.GetProperty("count").GetInt32())));
        Assert.Equal(walls, groups[0].GetProperty("sample_ids").EnumerateArray().Select(i => i.GetInt64()));
    }
}
