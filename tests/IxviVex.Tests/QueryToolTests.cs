using Xunit;
using System.Text.Json;
using IxviVex.Commands.Tools;

namespace IxviVex.Tests;

[Collection("Revit")]
public sealed class QueryToolTests
{
    private readonly RevitFixture _revit;

    public QueryToolTests(RevitFixture revit) => _revit = revit;

    private static JsonElement Parse(string json) => JsonDocument.Parse(json).RootElement;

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
}
