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
