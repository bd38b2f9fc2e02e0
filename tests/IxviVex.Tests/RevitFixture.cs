using Xunit;
using Autodesk.Revit.DB;
using Autodesk.Revit.StandIn;
using Autodesk.Revit.UI;
using IxviVex.Commands.Commands;

namespace IxviVex.Tests;

/// <summary>
/// Revit for the tests: the stand-in's host loop running on its own thread with a new project open, and the
/// add-in's tool dispatcher initialized on it, so tools run through RevitToolDispatcher as they do in Revit.
/// </summary>
public sealed class RevitFixture : IDisposable
{
    public RevitFixture()
    {
        Host = new RevitHostLoop();
        Host.OpenNewProjectDocument();
        Host.Start();
        RevitToolDispatcher.Initialize();
    }

    public RevitHostLoop Host { get; }

    /// <summary>The active document; read it only on Revit's thread (inside <see cref="OnRevit{T}"/>).</summary>
    public Document Document => Host.UIApplication.ActiveUIDocument!.Document;

    /// <summary>Opens a fresh project and makes it active, with Level 0's floor plan as the active view.</summary>
    public Document NewProject() => Host.OpenNewProjectDocument().Document;

    /// <summary>Runs the function on Revit's thread.</summary>
    public T OnRevit<T>(Func<UIApplication, T> function) => Host.Invoke(function);

    /// <summary>Changes the active document in one transaction on Revit's thread, as a test's setup.</summary>
    public T Change<T>(Func<Document, T> change) => Host.Invoke(app =>
    {
        var document = app.ActiveUIDocument!.Document;
        using var transaction = new Transaction(document, "Test setup");
        transaction.Start();
        var result = change(document);
        transaction.Commit();
        return result;
    });

    public void Dispose()
    {
        RevitToolDispatcher.Shutdown();
        Host.Stop();
    }
}

[CollectionDefinition("Revit")]
public sealed class RevitCollection : ICollectionFixture<RevitFixture>
{
}

/// <summary>Model content for test setups, built with the stand-in's element constructors inside a transaction.</summary>
internal static class TestModel
{
    public static double Mm(double millimetres) => millimetres / 304.8;

    public static Level Level(Document document, string name) =>
        new FilteredElementCollector(document).OfClass(typeof(Level)).Cast<Level>().First(l => l.Name == name);

    /// <summary>
    /// A straight curve element (a new Pipe, Wall, ...) from (x0, y0) to (x1, y1) in millimetres at the level,
    /// of the document's first type of its category.
    /// </summary>
    public static T AddCurve<T>(Document document, T element, string levelName, double x0, double y0, double x1, double y1)
        where T : Element
    {
        var level = Level(document, levelName);
        element.Location = new LocationCurve(Line.CreateBound(new XYZ(Mm(x0), Mm(y0), level.Elevation), new XYZ(Mm(x1), Mm(y1), level.Elevation)));
        element.LevelIdValue = level.Id;
        element.TypeIdValue = new FilteredElementCollector(document).WhereElementIsElementType()
            .First(t => t is not FamilySymbol && t.Category?.BuiltInCategory == element.BuiltInCategoryValue).Id;
        return document.AddElement(element);
    }
}
