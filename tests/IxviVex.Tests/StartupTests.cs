using Autodesk.Revit.UI;
using IxviVex.Commands;
using IxviVex.Commands.Commands;
using IxviVex.Commands.Server;
using IxviVex.Ribbon;
using Xunit;

namespace IxviVex.Tests;

[Collection("Revit")]
public sealed class StartupTests
{
    private readonly RevitFixture _revit;

    public StartupTests(RevitFixture revit) => _revit = revit;

    [Fact]
    public void StartupBuildsTheRibbon_FirstIdlingStartsTheServer_ShutdownStopsIt()
    {
        var host = _revit.Host;
        var application = new Command();

        Assert.Equal(Result.Succeeded, host.StartApplication(application));

        Assert.Contains("Miverel AI Tools", host.RibbonTabs);
        var buttons = host.UIControlledApplication.GetRibbonPanels("Miverel AI Tools")
            .SelectMany(panel => panel.GetItems().OfType<PushButton>().Select(button => (panel.Name, button.ItemText!, button.ClassName)))
            .ToList();
        Assert.Equal(new[]
        {
            ("AI", "Chat", typeof(AIChatCommand).FullName!),
            ("AI", "Settings", typeof(AIConnectorSettingsCommand).FullName!),
            ("Apps", "Apps", typeof(DesktopAppsCommand).FullName!),
        }, buttons);
        lock (host.Application.Ui.Gate)
            Assert.True(host.Application.Ui.PaneProviders.ContainsKey(AIChatDockablePaneProvider.PaneId.Guid));

        try
        {
            // The start-up work waits for the first Idling, and runs only once.
            Assert.True(host.WaitForTurns(3, TimeSpan.FromSeconds(10)));
            Assert.True(RevitMcpServer.Instance.IsRunning);
            Assert.Equal(5005, RevitMcpServer.Instance.Port);
            lock (host.Application.Ui.Gate)
                Assert.DoesNotContain(host.Application.Ui.Idling?.GetInvocationList() ?? [], d => d.Target == application);
        }
        finally
        {
            Assert.Equal(Result.Succeeded, host.ShutdownApplication(application));
            // The fixture's dispatcher serves the other tests of the collection.
            RevitToolDispatcher.Initialize();
        }

        Assert.False(RevitMcpServer.Instance.IsRunning);
    }
}
