/*
 * Dimensions three parallel pipes from AnnotationModel.ParallelPipes through RevitDimensionTool,
 * then inspects the Dimension elements owned by the view through the fixture. In plan the tool
 * makes one spacing string across the pipes plus a length dimension beside each pipe; in 3D it
 * locks an unlocked view before dimensioning and refuses a perspective view without changing it.
 * Distances are compared in Revit's internal feet, converted through Mm.
 */
using Xunit;
using System.Text.Json;
using Autodesk.Revit.DB;
using IxviVex.Commands.Tools;

namespace IxviVex.Tests;

[Collection("Revit")]
public sealed class DimensionToolTests
{
    private readonly RevitFixture _revit;

    public DimensionToolTests(RevitFixture revit) => _revit = revit;

    private static JsonElement Parse(string json) => JsonDocument.Parse(json).RootElement;

    /// <summary>
    /// A collector scoped to the view counts only dimensions owned by that view.
    /// </summary>
    private List<Dimension> DimensionsIn(ElementId viewId) => _revit.OnRevit(app =>
        new FilteredElementCollector(app.ActiveUIDocument!.Document, viewId).OfClass(typeof(Dimension)).Cast<Dimension>().ToList());

    /// <summary>Opens a project with three parallel pipes and makes its 3D view the active one.</summary>
    private View3D ThreeDViewWithPipes()
    {
        var doc = _revit.NewProject();
        _revit.Change(AnnotationModel.ParallelPipes);
        // The first 3D view found in the new project is the one dimensioned.
        var view = _revit.OnRevit(_ => new FilteredElementCollector(doc).OfClass(typeof(View3D)).Cast<View3D>().First());
        // The tool is called with no view argument and its dimensions appear in this view, so it
        // works on the active view.
        _revit.Host.Activate(doc, view);
        return view;
    }

    [Fact]
    public async Task DimensionElements_InPlan_SpacingAndLengths_ThenRemove()
    {
        _revit.NewProject();
        var pipes = _revit.Change(AnnotationModel.ParallelPipes);
        var planId = _revit.OnRevit(app => app.ActiveUIDocument!.ActiveView!.Id);

        var result = Parse(await RevitDimensionTool.DimensionElementsAsync("Pipes", offsetMm: 500));
        Assert.True(result.GetProperty("success").GetBoolean());
        // Four is one spacing string plus one length dimension for each of the three pipes.
        Assert.Equal(4, result.GetProperty("dimensionsCreated").GetInt32());

        var dims = DimensionsIn(planId);
        // The spacing string crosses the three pipes from their centre lines, ordered along run × view direction
        // (-Y), 500 mm past the outer ones; each length dimension runs from a pipe's start to its end, beside it.
        var spacing = dims.Single(d => d.References.Size == 3);
        Assert.Equal(pipes.AsEnumerable().Reverse(), spacing.References.Items.Select(r => r.ElementId));
        Assert.All(spacing.References.Items, r => Assert.Equal(ReferenceKind.Curve, r.Kind));
        // The outer centre lines are 600 mm apart, and the string extends 500 mm past each, so 600
        // + 2 × 500 = 1600 mm.
        Assert.Equal(Mm(600 + 2 * 500), spacing.Curve.Length, 6);
        // Both ends share one X, so the spacing string runs along Y.
        Assert.Equal(0, spacing.Curve.GetEndPoint(0).X - spacing.Curve.GetEndPoint(1).X, 6);
        var lengths = dims.Where(d => d.References.Size == 2).ToList();
        // Length dimensions come in pipe order, each referring first to its own pipe.
        Assert.Equal(pipes, lengths.Select(d => d.References.Items[0].ElementId));
        Assert.All(lengths, d => Assert.Equal(new[] { ReferenceKind.EndPoint0, ReferenceKind.EndPoint1 }, d.References.Items.Select(r => r.Kind)));
        Assert.All(lengths, d => Assert.Equal(Mm(4000), d.Curve.Length, 6));

        // allInView removes all four, not only those just made.
        var removed = Parse(await RevitDimensionTool.RemoveDimensionsAsync(allInView: true));
        Assert.Equal(4, removed.GetProperty("dimensionsRemoved").GetInt32());
        Assert.Empty(DimensionsIn(planId));
    }

    [Fact]
    public async Task DimensionElements_LocksAnUnlocked3DViewFirst()
    {
        var view = ThreeDViewWithPipes();
        // The view starts unlocked, so the locking seen below comes from the tool.
        Assert.False(_revit.OnRevit(_ => view.IsLocked));

        // Spacing mode makes only the string across the pipes, with no length dimensions.
        var result = Parse(await RevitDimensionTool.DimensionElementsAsync("Pipes", mode: "spacing"));

        Assert.Equal(1, result.GetProperty("dimensionsCreated").GetInt32());
        Assert.True(_revit.OnRevit(_ => view.IsLocked));
        Assert.Single(DimensionsIn(view.Id));
    }

    [Fact]
    public async Task DimensionElements_RefusesAPerspectiveView()
    {
        var view = ThreeDViewWithPipes();
        _revit.OnRevit(_ => view.IsPerspective = true);

        var result = Parse(await RevitDimensionTool.DimensionElementsAsync("Pipes"));

        Assert.False(result.GetProperty("ok").GetBoolean());
        Assert.Contains("Perspective", result.GetProperty("message").GetString());
        // The view is still unlocked, so the perspective check comes before any locking.
        Assert.False(_revit.OnRevit(_ => view.IsLocked));
        Assert.Empty(DimensionsIn(view.Id));
    }

    /// <summary>
    /// Revit stores lengths in feet; one foot is 304.8 mm.
    /// </summary>
    private static double Mm(double millimetres) => millimetres / 304.8;
}
