// Does Revit's part for the add-in here, where Revit is not: reads the .addin manifest from the add-in's
// output, loads the application, calls OnStartup and prints the ribbon it built, opens a new project with
// Level 0's plan active and runs the idle loop until Ctrl+C, then OnShutdown. A manifest command named on the
// command line (its Name or full class name) is run once the document is open, as External Tools would.
using System.Reflection;
using System.Xml.Linq;
using Autodesk.Revit.StandIn;
using Autodesk.Revit.UI;

var folder = AppContext.BaseDirectory;
var manifestPath = Path.Combine(folder, "IxviVex.addin");
var addIns = XDocument.Load(manifestPath).Root!.Elements("AddIn").Select(addIn => (
    Type: (string?)addIn.Attribute("Type"),
    Name: (string?)addIn.Element("Name") ?? "",
    Assembly: Path.Combine(folder, (string?)addIn.Element("Assembly") ?? ""),
    ClassName: (string?)addIn.Element("FullClassName") ?? "")).ToList();

using var host = new RevitHostLoop();
host.HandlerFailed += ex => Console.Error.WriteLine($"handler failed: {ex.Message}");

var applications = new List<IExternalApplication>();
foreach (var addIn in addIns.Where(a => a.Type == "Application"))
{
    var application = (IExternalApplication)Assembly.LoadFrom(addIn.Assembly).CreateInstance(addIn.ClassName)!;
    Console.WriteLine($"{addIn.Name}: OnStartup {host.StartApplication(application)}");
    applications.Add(application);
}

foreach (var tab in host.RibbonTabs)
{
    foreach (var panel in host.UIControlledApplication.GetRibbonPanels(tab))
    {
        foreach (var button in panel.GetItems().OfType<PushButton>())
            Console.WriteLine($"  [{tab}] {panel.Name} / {button.ItemText}  ({button.ClassName}){(button.LargeImage is null ? "" : " with icon")}");
    }
}

var document = host.OpenNewProjectDocument();
Console.WriteLine($"Opened {document.Document.Title}, active view {document.ActiveView.Name}");
host.Start();

foreach (var wanted in args)
{
    var command = addIns.FirstOrDefault(a => a.Type == "Command" && (a.Name == wanted || a.ClassName == wanted));
    if (command.ClassName is null or "")
    {
        Console.Error.WriteLine($"No command named '{wanted}' in the manifest.");
        continue;
    }
    var instance = (IExternalCommand)Assembly.LoadFrom(command.Assembly).CreateInstance(command.ClassName)!;
    Console.WriteLine($"{command.Name}: {host.RunCommand(instance, out var message)} {message}");
}

Console.WriteLine("Idling; Ctrl+C stops.");
var stopped = new ManualResetEventSlim();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; stopped.Set(); };
AppDomain.CurrentDomain.ProcessExit += (_, _) => stopped.Set();
stopped.Wait();

foreach (var application in applications)
    Console.WriteLine($"OnShutdown {host.ShutdownApplication(application)}");
