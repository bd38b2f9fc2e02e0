/*
 * Checks the navigation tools against a fresh project per test: listing sheets and views, opening
 * one, setting the discipline, changing visibility and placing a view on a sheet. Each test calls
 * a static tool and parses its JSON, then reads the active view or the document through the shared
 * fixture to confirm the change in UI state. The View and Sheet helpers find elements by exact
 * name or sheet number and throw when none matches.
 */
using System.Text.Json;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;
using IxviVex.Commands.Tools;
using Xunit;

namespace IxviVex.Tests;

[Collection("Revit")]
public sealed class NavigationToolTests
{
    private readonly RevitFixture _revit;

    public NavigationToolTests(RevitFixture revit) => _revit = revit;

    private static JsonElement Parse(string json) => JsonDocument.Parse(json).RootElement;

    /// <summary>
    /// Reads the UI's active view on the Revit side; tools that open views change it.
    /// </summary>
    private View ActiveView() => _revit.OnRevit(app => app.ActiveUIDocument!.ActiveView!);

    private static View View(Document document, string name) =>
        new FilteredElementCollector(document).OfClass(typeof(View)).Cast<View>().First(v => v.Name == name);

    private static ViewSheet Sheet(Document document, string number) =>
        new FilteredElementCollector(document).OfClass(typeof(ViewSheet)).Cast<ViewSheet>().First(s => s.SheetNumber == number);

    [Fact]
    public async Task GetSheetsAndViews_ListsSheetsWithTheirViewportsAndViews()
    {
        _revit.NewProject();
        // Places Level 1 on the template's only sheet, A101, so that sheet lists exactly one view.
        _revit.Change(doc => Viewport.Create(doc, Sheet(doc, "A101").Id, View(doc, "Level 1").Id, XYZ.Zero));

        var both = Parse(await RevitNavigationTool.GetSheetsAndViewsAsync());

        var sheet = Assert.Single(both.GetProperty("sheets").EnumerateArray());
        Assert.Equal(("A101", "Unnamed", 1), (sheet.GetProperty("sheet_number").GetString(),
            sheet.GetProperty("sheet_name").GetString(), sheet.GetProperty("placed_views").GetInt32()));
        Assert.Equal("Level 1", Assert.Single(sheet.GetProperty("view_names").EnumerateArray()).GetString());
        // The views appear in this order: the two plans, then {3D}.
        Assert.Equal(new[] { "Level 0", "Level 1", "{3D}" },
            both.GetProperty("views").EnumerateArray().Select(v => v.GetProperty("view_name").GetString()));
        Assert.All(both.GetProperty("views").EnumerateArray(), v => Assert.Equal("Architectural", v.GetProperty("discipline").GetString()));

        // The filter is normalized, so "a-101" finds A101; a sheets-only listing has no views.
        var filtered = Parse(await RevitNavigationTool.GetSheetsAndViewsAsync("sheets", "a-101"));
        Assert.Equal(1, filtered.GetProperty("sheet_count").GetInt32());
        Assert.False(filtered.TryGetProperty("views", out _));
    }

    [Fact]
    public async Task OpenViewOrSheet_ActivatesBySheetNumberOrId_AndFailsOnUnknownNames()
    {
        _revit.NewProject();
        // The sheet's name now contains "Level 1", which sets up the exact-name check below.
        _revit.Change(doc => Sheet(doc, "A101").Name = "Level 1 Plan");

        var sheet = Parse(await RevitNavigationTool.OpenViewOrSheetAsync("A101"));
        Assert.True(sheet.GetProperty("success").GetBoolean());
        Assert.Equal(ViewType.DrawingSheet, ActiveView().ViewType);
        // An exact view name beats a sheet whose name only contains it.
        await RevitNavigationTool.OpenViewOrSheetAsync("Level 1");
        Assert.Equal(ViewType.FloorPlan, ActiveView().ViewType);

        // Looks up the {3D} view's id so the view can be opened by id rather than by name.
        var threeDId = _revit.OnRevit(app => View(app.ActiveUIDocument!.Document, "{3D}").Id.Value);
        await RevitNavigationTool.OpenViewOrSheetAsync(elementId: threeDId);
        Assert.Equal("{3D}", ActiveView().Name);

        // An unknown name fails and leaves the active view as it was.
        var unknown = Parse(await RevitNavigationTool.OpenViewOrSheetAsync("Roof Plan"));
        Assert.False(unknown.GetProperty("ok").GetBoolean());
        Assert.Equal("{3D}", ActiveView().Name);
    }

    [Fact]
    public async Task SetViewDiscipline_ChangesTheActiveView()
    {
        _revit.NewProject();

        // "hvac" is accepted and mapped to the Mechanical discipline.
        var result = Parse(await RevitNavigationTool.SetViewDisciplineAsync("hvac"));

        Assert.Equal("Mechanical", result.GetProperty("discipline").GetString());
        Assert.Equal(ViewDiscipline.Mechanical, ActiveView().Discipline);
    }

    [Fact]
    public async Task SetViewVisibility_HidesCategories_HidesAndIsolatesElements_AndResetsOnlyTheTemporaryMode()
    {
        _revit.NewProject();
        // Two pipes and a wall on Level 0, at y = 0, 500 and 1000 mm.
        var (a, b, wall) = _revit.Change(doc => (
            TestModel.AddCurve(doc, new Pipe(), "Level 0", 0, 0, 1000, 0).Id,
            TestModel.AddCurve(doc, new Pipe(), "Level 0", 0, 500, 1000, 500).Id,
            TestModel.AddCurve(doc, new Wall(), "Level 0", 0, 1000, 1000, 1000).Id));
        // Collects the ids of the non-type elements the active view currently shows.
        HashSet<ElementId> Visible() => _revit.OnRevit(app =>
        {
            var doc = app.ActiveUIDocument!.Document;
            return new FilteredElementCollector(doc, doc.ActiveView!.Id).WhereElementIsNotElementType().ToElementIds().ToHashSet();
        });

        // Hides one category and shows another in one call; the message joins the two actions with
        // "; ".
        var hidden = Parse(await RevitNavigationTool.SetViewVisibilityAsync("Hide", "Pipes", showCategory: "Walls"));
        Assert.Equal("Hidden category 'Pipes'; Shown category 'Walls'", hidden.GetProperty("message").GetString());
        Assert.True(Visible().Contains(wall) && !Visible().Contains(a) && !Visible().Contains(b));
        await RevitNavigationTool.SetViewVisibilityAsync("Show", "Pipes");
        Assert.True(Visible().IsSupersetOf(new[] { a, b, wall }));

        // Hides a single element by id; the pipe category stays shown.
        await RevitNavigationTool.SetViewVisibilityAsync("Hide", elementIds: new[] { a.Value });
        Assert.DoesNotContain(a, Visible());
        // Isolating b leaves it as the only element the view shows.
        await RevitNavigationTool.SetViewVisibilityAsync("Isolate", elementIds: new[] { b.Value });
        Assert.Equal(new[] { b }, Visible());

        // Reset ends temporary hide/isolate only; a category hidden for good stays hidden.
        await RevitNavigationTool.SetViewVisibilityAsync("Hide", "Walls");
        // Reset brings back a and b, but the Walls category hidden just before stays hidden.
        await RevitNavigationTool.SetViewVisibilityAsync("Reset");
        Assert.True(Visible().IsSupersetOf(new[] { a, b }) && !Visible().Contains(wall));
        Assert.False(ActiveView().IsInTemporaryViewMode(TemporaryViewMode.TemporaryHideIsolate));
    }

    [Fact]
    public async Task PlaceViewOnSheet_CentresInTheDrawingArea_ReusesTheViewport_AndRefusesAnotherSheet()
    {
        _revit.NewProject();

        // Places Level 1 on A101; the returned viewport id is reused below.
        var placed = Parse(await RevitNavigationTool.PlaceViewOnSheetAsync("A101", "Level 1"));

        var viewportId = new ElementId(placed.GetProperty("viewport_id").GetInt64());
        var (outline, area) = _revit.OnRevit(app =>
        {
            var doc = app.ActiveUIDocument!.Document;
            // The title block's bounding box on A101 gives the sheet area the drawing area is
            // measured from.
            var box = new FilteredElementCollector(doc, Sheet(doc, "A101").Id).OfCategory(BuiltInCategory.OST_TitleBlocks).First().get_BoundingBox(null)!;
            return (((Viewport)doc.GetElement(viewportId)!).GetBoxOutline(), box);
        });
        // The drawing area leaves 3% on the left, 4% top and bottom, and ends 2% of the width before the
        // title strip's divider, 170 mm in from the title block's right edge.
        var (width, height) = (area.Max.X - area.Min.X, area.Max.Y - area.Min.Y);
        var (minX, maxX) = (area.Min.X + width * 0.03, area.Max.X - TestModel.Mm(170) - width * 0.02);
        var (minY, maxY) = (area.Min.Y + height * 0.04, area.Max.Y - height * 0.04);
        Assert.Equal((minX + maxX) / 2, (outline.MinimumPoint.X + outline.MaximumPoint.X) / 2, 6);
        Assert.Equal((minY + maxY) / 2, (outline.MinimumPoint.Y + outline.MaximumPoint.Y) / 2, 6);
        // Only the x range is checked for fit; the y check above is on the centre alone.
        Assert.True(outline.MinimumPoint.X >= minX && outline.MaximumPoint.X <= maxX);
        Assert.Equal(ViewType.DrawingSheet, ActiveView().ViewType);

        var again = Parse(await RevitNavigationTool.PlaceViewOnSheetAsync("A101", "Level 1"));
        // Placing the same view on the same sheet returns the existing viewport rather than a new
        // one.
        Assert.Equal(viewportId.Value, again.GetProperty("viewport_id").GetInt64());

        // Adds a sheet without a title block; the next call refers to it as A102.
        _revit.Change(doc => ViewSheet.Create(doc, ElementId.InvalidElementId));
        // Level 1 is already on A101, so placing it on A102 is refused.
        var refused = Parse(await RevitNavigationTool.PlaceViewOnSheetAsync("A102", "Level 1"));
        Assert.False(refused.GetProperty("ok").GetBoolean());
        Assert.Contains("cannot be added to sheet 'A102'", refused.GetProperty("message").GetString());
    }
}
