/*
 * Calls the static create and query tool methods against the shared Revit fixture, each test first
 * opening a new project with NewProject, and reads the results from the JSON strings the tools
 * return. A success result carries "success" and the created element ids, while a failure carries
 * "ok": false with a "message" and a "hint". Where the JSON alone is not enough, the tests read
 * the document through OnRevit and convert Revit's internal feet to metric at 304.8 mm per foot.
 */
using Xunit;
using System.Text.Json;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;
using IxviVex.Commands.Tools;

namespace IxviVex.Tests;

/// <summary>
/// Classes in the same xUnit collection share the RevitFixture and never run in parallel with each
/// other.
/// </summary>
[Collection("Revit")]
public sealed class CreateToolTests
{
    private readonly RevitFixture _revit;

    public CreateToolTests(RevitFixture revit) => _revit = revit;

    private static JsonElement Parse(string json) => JsonDocument.Parse(json).RootElement;

    /// <summary>
    /// Counts elements of one class across the whole active document, used to prove a failed call
    /// created nothing.
    /// </summary>
    private int Count<T>() where T : Element =>
        _revit.OnRevit(app => new FilteredElementCollector(app.ActiveUIDocument!.Document).OfClass(typeof(T)).GetElementCount());

    [Fact]
    public async Task CreateWall_ThenQueryElementsFindsItWithItsLengthAndLevel()
    {
        _revit.NewProject();

        var created = Parse(await RevitCreateTool.CreateWallAsync(lengthMm: 4000, levelName: "Level 1", wallTypeName: "Generic"));
        Assert.True(created.GetProperty("success").GetBoolean());

        var found = Parse(await RevitQueryTool.QueryElementsAsync(category: "Walls"));
        Assert.Equal(1, found.GetProperty("count").GetInt32());
        var wall = found.GetProperty("elements")[0];
        Assert.Equal(created.GetProperty("elementIds")[0].GetInt64(), wall.GetProperty("id").GetInt64());
        Assert.Equal(4000, wall.GetProperty("length_mm").GetDouble());
        Assert.Equal("Level 1", wall.GetProperty("level").GetString());
        // The requested type name "Generic" resolves to the full type name "Generic - 200mm", the
        // name the query reports.
        Assert.Equal("Generic - 200mm", wall.GetProperty("type").GetString());
    }

    [Fact]
    public async Task CreatePipe_WithoutLevelOrTypes_UsesLowestLevelAndFirstTypes()
    {
        _revit.NewProject();

        // No start Y is given; the 3000 mm length from a run ending at Y 3000 on the same X shows
        // the start lies at Y 0.
        var result = Parse(await RevitCreateTool.CreatePipeAsync(diameterMm: 150, offsetMm: 2500, startXMm: 1000, endXMm: 1000, endYMm: 3000));

        Assert.True(result.GetProperty("success").GetBoolean());
        // With no level named, the lowest level is used, and the type and system are the first
        // ones available.
        Assert.Equal("Level 0", result.GetProperty("level").GetString());
        Assert.Equal("Default", result.GetProperty("type").GetString());
        Assert.Equal("Domestic Cold Water", result.GetProperty("system").GetString());
        Assert.Equal(3000, result.GetProperty("length_mm").GetDouble());
        var (diameterMm, zMm) = _revit.OnRevit(app =>
        {
            var pipe = (Pipe)app.ActiveUIDocument!.Document.GetElement(new ElementId(result.GetProperty("elementIds")[0].GetInt64()))!;
            return (pipe.get_Parameter(BuiltInParameter.RBS_PIPE_DIAMETER_PARAM)!.AsValueString(),
                Math.Round(((LocationCurve)pipe.Location!).Curve.GetEndPoint(0).Z * 304.8));
        });
        Assert.Equal("150", diameterMm);
        Assert.Equal(2500, zMm);
    }

    [Fact]
    public async Task UnknownTypeOrLevelOrZeroLength_FailsWithHintAndCreatesNothing()
    {
        _revit.NewProject();

        var results = new[]
        {
            await RevitCreateTool.CreateWallAsync(wallTypeName: "Curtain Wall"),
            await RevitCreateTool.CreateWallAsync(levelName: "Roof"),
            await RevitCreateTool.CreateWallAsync(lengthMm: 0),
        }.Select(Parse).ToList();

        // Each failure carries a hint as well as a message.
        Assert.All(results, r =>
        {
            Assert.False(r.GetProperty("ok").GetBoolean());
            Assert.False(string.IsNullOrEmpty(r.GetProperty("hint").GetString()));
        });
        Assert.Contains("Wall type 'Curtain Wall' not found", results[0].GetProperty("message").GetString());
        Assert.Contains("Level 'Roof' not found", results[1].GetProperty("message").GetString());
        Assert.Contains("zero length", results[2].GetProperty("message").GetString());
        // None of the three calls left a wall behind.
        Assert.Equal(0, Count<Wall>());
    }

    [Fact]
    public async Task CreateRoom_BuildsItsWallsOnlyWhereNoneEncloseIt()
    {
        _revit.NewProject();

        var first = Parse(await RevitCreateTool.CreateRoomAsync(widthMm: 5000, depthMm: 4000, roomName: "Kitchen"));
        var second = Parse(await RevitCreateTool.CreateRoomAsync(widthMm: 3000, depthMm: 3000));

        Assert.Equal(4, first.GetProperty("wallIds").GetArrayLength());
        // The second room adds no walls and the total stays at four, so the first room's walls
        // were taken as enclosing it.
        Assert.Equal(0, second.GetProperty("wallIds").GetArrayLength());
        Assert.Equal(4, Count<Wall>());
        var (name, areaM2) = _revit.OnRevit(app =>
        {
            var room = (Autodesk.Revit.DB.Architecture.Room)app.ActiveUIDocument!.Document.GetElement(new ElementId(first.GetProperty("roomId").GetInt64()))!;
            // Area comes back in square feet; multiplying by 0.3048 twice gives square metres, for
            // example 18.24 for 4.8 by 3.8.
            return (room.Name, Math.Round(room.Area * 0.3048 * 0.3048, 2));
        });
        Assert.Equal("Kitchen", name);
        // The room reaches the walls' inner faces: 200 mm walls on centre lines 5000 x 4000 apart.
        Assert.Equal(4.8 * 3.8, areaM2, 2);
    }

    [Fact]
    public async Task LoadFamily_MissingFileFails_ExistingFileLoadsAndItsTypeCanBePlaced()
    {
        _revit.NewProject();
        // The family and its one type are named after the file, as the assertions on loaded show.
        var path = Path.Combine(TestEnvironment.Home, "Office Desk.rfa");
        File.WriteAllText(path, "family");

        var missing = Parse(await RevitCreateTool.LoadFamilyAsync(Path.Combine(TestEnvironment.Home, "Nowhere.rfa")));
        var loaded = Parse(await RevitCreateTool.LoadFamilyAsync(path));
        // The family is placed by its name alone, at X 2000 and Y 1000 mm.
        var placed = Parse(await RevitCreateTool.PlaceFamilyInstanceAsync("Office Desk", xMm: 2000, yMm: 1000));

        Assert.False(missing.GetProperty("ok").GetBoolean());
        Assert.Contains("not found", missing.GetProperty("message").GetString());
        Assert.Equal("Office Desk", loaded.GetProperty("family").GetString());
        Assert.Equal(new[] { "Office Desk" }, loaded.GetProperty("types").EnumerateArray().Select(t => t.GetString()));
        Assert.True(placed.GetProperty("success").GetBoolean());
        var found = Parse(await RevitQueryTool.QueryElementsAsync(category: "Generic Models"));
        // pos_mm is the element's X and Y in millimetres, joined by a comma.
        Assert.Equal("2000,1000", found.GetProperty("elements")[0].GetProperty("pos_mm").GetString());
    }

    [Fact]
    public async Task PlaceFamilyInstance_InHostWall_SitsOnTheWallOnItsLevel()
    {
        _revit.NewProject();
        var wallId = Parse(await RevitCreateTool.CreateWallAsync(lengthMm: 6000, levelName: "Level 1")).GetProperty("elementIds")[0].GetInt64();

        // The door is asked for at Y 700 but hosted in the wall, and it takes the wall's level.
        var door = Parse(await RevitCreateTool.PlaceFamilyInstanceAsync("Single-Flush", xMm: 2000, yMm: 700, hostWallId: wallId));

        Assert.True(door.GetProperty("success").GetBoolean());
        Assert.Equal("Level 1", door.GetProperty("level").GetString());
        var found = Parse(await RevitQueryTool.QueryElementsAsync(category: "Doors"));
        // Y comes back as 0, so the door sits on the wall and not at the requested Y.
        Assert.Equal("2000,0", found.GetProperty("elements")[0].GetProperty("pos_mm").GetString());
    }
}
