using Xunit;
using System.Text.Json;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;
using IxviVex.Commands.Tools;

namespace IxviVex.Tests;

[Collection("Revit")]
public sealed class TagToolTests
{
    private readonly RevitFixture _revit;

    public TagToolTests(RevitFixture revit) => _revit = revit;

    private static JsonElement Parse(string json) => JsonDocument.Parse(json).RootElement;

    /// <summary>The tags of the active view: what each tags, its type ("Family: Type"), its head and whether it has a leader.</summary>
    private List<(ElementId Host, string Type, XYZ Head, bool Leader)> Tags() => _revit.OnRevit(app =>
        new FilteredElementCollector(app.ActiveUIDocument!.Document, app.ActiveUIDocument.ActiveView!.Id)
            .OfClass(typeof(IndependentTag)).Cast<IndependentTag>()
            .Select(t => (t.GetTaggedLocalElementIds().Single(),
                ((FamilySymbol)t.Document.GetElement(t.GetTypeId())!).FamilyName + ": " + t.Document.GetElement(t.GetTypeId())!.Name,
                t.TagHeadPosition,
                t.HasLeader))
            .ToList());

    [Fact]
    public async Task TagAll_ThenResolveClashes_ThenRemove()
    {
        _revit.NewProject();
        var pipes = _revit.Change(AnnotationModel.ParallelPipes);
        // A second pipe tag type for the keyword to pick, and a generic model: the tool knows no tag category for
        // it, so it is tagged by category, with the generic model tag loaded here.
        var box = _revit.Change(doc =>
        {
            ProjectTemplate.LoadFamily(doc, "M_Pipe Elevation Tag", BuiltInCategory.OST_PipeTags, "Elevation");
            ProjectTemplate.LoadFamily(doc, "M_Generic Model Tag", BuiltInCategory.OST_GenericModelTags, "Standard");
            var symbol = ProjectTemplate.LoadFamily(doc, "Box", BuiltInCategory.OST_GenericModel, "Box");
            return doc.AddElement(new FamilyInstance
            {
                BuiltInCategoryValue = BuiltInCategory.OST_GenericModel,
                TypeIdValue = symbol.Id,
                LevelIdValue = TestModel.Level(doc, "Level 0").Id,
                Location = new LocationPoint(new XYZ(TestModel.Mm(6000), TestModel.Mm(6000), 0)),
            }).Id;
        });

        var tagged = Parse(await RevitTagTool.TagElementAsync(category: "all", tagTypeName: "elevation", addLeader: false));
        Assert.Equal(4, tagged.GetProperty("tagsAdded").GetInt32());
        Assert.Equal(3, tagged.GetProperty("breakdown").GetProperty("Pipes").GetInt32());
        var tags = Tags();
        Assert.Equal(pipes.Append(box), tags.Select(t => t.Host));
        Assert.Equal(Enumerable.Repeat("M_Pipe Elevation Tag: Elevation", 3).Append("M_Generic Model Tag: Standard"), tags.Select(t => t.Type));
        Assert.DoesNotContain(tags, t => t.Leader);

        // The pipe tags' heads start stacked 1 ft above the pipes' midpoints; resolving spreads them along the
        // run, each given a leader back to its pipe.
        var resolved = Parse(await RevitTagTool.ResolveTagClashesAsync(tagCategory: "pipe"));
        Assert.Equal(3, resolved.GetProperty("count").GetInt32());
        var heads = Tags().Take(3).OrderBy(t => t.Head.X).ToList();
        Assert.All(heads.Zip(heads.Skip(1)), p => Assert.True(p.Second.Head.X - p.First.Head.X > 350 / 304.8));
        Assert.Equal(new[] { true, true, true, false }, Tags().Select(t => t.Leader));

        var removed = Parse(await RevitTagTool.RemoveTagAsync(elementId: pipes[1].Value));
        Assert.Equal(1, removed.GetProperty("tagsRemoved").GetInt32());
        Assert.Equal(new[] { pipes[0], pipes[2], box }, Tags().Select(t => t.Host));

        // A category name that does not resolve removes no tag.
        Assert.False(Parse(await RevitTagTool.RemoveTagAsync(category: "Pipse")).GetProperty("ok").GetBoolean());
        Assert.Equal(3, Tags().Count);
    }

    [Fact]
    public async Task TagElement_BySelectionAndCategory_SkipsElementsAlreadyTagged()
    {
        _revit.NewProject();
        var pipes = _revit.Change(AnnotationModel.ParallelPipes);
        await RevitTagTool.TagElementAsync(elementId: pipes[0].Value);

        _revit.Host.Invoke(app => app.ActiveUIDocument!.Selection.SetElementIds(pipes.Take(2).ToList()));
        var selected = Parse(await RevitTagTool.TagElementAsync());
        Assert.Equal((1, 1), (selected.GetProperty("tagsAdded").GetInt32(), selected.GetProperty("skippedExisting").GetInt32()));

        _revit.Host.Invoke(app => app.ActiveUIDocument!.Selection.SetElementIds(new List<ElementId>()));
        var byCategory = Parse(await RevitTagTool.TagElementAsync(category: "Pipes"));
        Assert.Equal((1, 2), (byCategory.GetProperty("tagsAdded").GetInt32(), byCategory.GetProperty("skippedExisting").GetInt32()));

        var again = Parse(await RevitTagTool.TagElementAsync(category: "Pipes"));
        Assert.True(again.GetProperty("success").GetBoolean());
        Assert.Equal((0, 3), (again.GetProperty("tagsAdded").GetInt32(), again.GetProperty("skippedExisting").GetInt32()));
        Assert.Equal(pipes, Tags().Select(t => t.Host));

        // Tagging all leaves rooms to room tags, so with the pipes tagged a room gives nothing to tag.
        _revit.Change(doc => doc.Create.NewRoom(TestModel.Level(doc, "Level 0"), new UV(TestModel.Mm(2000), TestModel.Mm(2000))));
        var rooms = Parse(await RevitTagTool.TagElementAsync(category: "all"));
        Assert.Equal((true, 3), (rooms.GetProperty("success").GetBoolean(), rooms.GetProperty("skippedExisting").GetInt32()));
    }
}

/// <summary>Model content shared by the tag and dimension tests.</summary>
internal static class AnnotationModel
{
    /// <summary>Three parallel pipes along X on Level 0, 300 mm apart and 4 m long; call inside a transaction.</summary>
    public static List<ElementId> ParallelPipes(Document doc) =>
        new[] { 0.0, 300, 600 }.Select(y => TestModel.AddCurve(doc, new Pipe(), "Level 0", 0, y, 4000, y).Id).ToList();
}
