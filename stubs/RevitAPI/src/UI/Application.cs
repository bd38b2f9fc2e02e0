// Part of the Revit API stand-in (RevitAPIUI.dll): the UI applications Revit hands to add-ins, external
// commands and applications. UIApplication and UIControlledApplication share one UI state kept by the
// Application, so handlers added through either are the same list.
using Autodesk.Revit.DB;
using Autodesk.Revit.UI.Events;

namespace Autodesk.Revit.ApplicationServices
{
    public partial class Application
    {
        internal Autodesk.Revit.UI.UiState Ui { get; } = new();
    }
}

namespace Autodesk.Revit.UI
{
    public enum Result { Failed = -1, Succeeded = 0, Cancelled = 1 }

    public interface IExternalApplication
    {
        Result OnStartup(UIControlledApplication application);
        Result OnShutdown(UIControlledApplication application);
    }

    public interface IExternalCommand
    {
        Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements);
    }

    /// <summary>The UI state of the running application: ribbon, dockable panes, the Idling handlers and the active document.</summary>
    internal sealed class UiState
    {
        public const string AddInsTab = "Add-Ins";
        public readonly object Gate = new();
        public readonly List<string> Tabs = new() { AddInsTab };
        public readonly List<RibbonPanel> Panels = new();
        public readonly Dictionary<Guid, (string Title, IDockablePaneProvider Provider)> PaneProviders = new();
        public readonly Dictionary<Guid, DockablePane> Panes = new();
        public EventHandler<IdlingEventArgs>? Idling;
        public Document? ActiveDocument;
        /// <summary>Revit creates the dockable panes once start-up is over; until then they cannot be asked for.</summary>
        public bool PanesCreated;
    }

    public partial class ExternalCommandData
    {
        internal ExternalCommandData(UIApplication application)
        {
            Application = application;
        }

        public UIApplication Application { get; }
        public IDictionary<string, string> JournalData { get; } = new Dictionary<string, string>();
        public View? View => Application.ActiveUIDocument?.ActiveView;
    }

    public partial class UIApplication
    {
        public UIApplication(Autodesk.Revit.ApplicationServices.Application application)
        {
            Application = application;
        }

        public Autodesk.Revit.ApplicationServices.Application Application { get; }

        private UiState Ui => Application.Ui;

        /// <summary>There is no main window here.</summary>
        public nint MainWindowHandle => nint.Zero;

        public UIDocument? ActiveUIDocument
        {
            get
            {
                lock (Ui.Gate) return Ui.ActiveDocument is { } document ? new UIDocument(document) : null;
            }
        }

        public event EventHandler<IdlingEventArgs> Idling
        {
            add { lock (Ui.Gate) Ui.Idling += value; }
            remove { lock (Ui.Gate) Ui.Idling -= value; }
        }

        public DockablePane GetDockablePane(DockablePaneId id) => DockablePaneRegistry.Get(Ui, id);

        /// <summary>Raises Idling to every handler with this application as the sender, as Revit does.</summary>
        internal void RaiseIdling(IdlingEventArgs args)
        {
            EventHandler<IdlingEventArgs>? handlers;
            lock (Ui.Gate) handlers = Ui.Idling;
            handlers?.Invoke(this, args);
        }

        internal void SetActiveDocument(Document? document)
        {
            lock (Ui.Gate) Ui.ActiveDocument = document;
        }
    }

    public partial class UIControlledApplication
    {
        private readonly UIApplication _uiApplication;

        internal UIControlledApplication(UIApplication uiApplication) { _uiApplication = uiApplication; }

        private UiState Ui => _uiApplication.Application.Ui;

        /// <summary>
        /// Always zero in this stub, unlike Revit, which gives the handle of its main window.
        /// </summary>
        public nint MainWindowHandle => nint.Zero;

        public event EventHandler<IdlingEventArgs> Idling
        {
            add => _uiApplication.Idling += value;
            remove => _uiApplication.Idling -= value;
        }

        /// <summary>
        /// Any number of tabs can be added in this stub, unlike Revit, which throws an
        /// InvalidOperationException once the custom tabs reach its limit.
        /// </summary>
        public void CreateRibbonTab(string tabName)
        {
            if (string.IsNullOrWhiteSpace(tabName))
                throw new Autodesk.Revit.Exceptions.ArgumentException("tabName cannot be empty.", nameof(tabName));
            lock (Ui.Gate)
            {
                if (Ui.Tabs.Contains(tabName))
                    throw new Autodesk.Revit.Exceptions.ArgumentException("Tab with the same name already exists.", nameof(tabName));
                Ui.Tabs.Add(tabName);
            }
        }

        public RibbonPanel CreateRibbonPanel(string panelName) => CreateRibbonPanel(UiState.AddInsTab, panelName);

        public RibbonPanel CreateRibbonPanel(string tabName, string panelName)
        {
            lock (Ui.Gate)
            {
                if (!Ui.Tabs.Contains(tabName))
                    throw new Autodesk.Revit.Exceptions.ArgumentException("The tab '" + tabName + "' does not exist.", nameof(tabName));
                if (Ui.Panels.Any(p => p.TabName == tabName && p.Name == panelName))
                    throw new Autodesk.Revit.Exceptions.ArgumentException("Panel with the same name already exists.", nameof(panelName));
                var panel = new RibbonPanel(tabName, panelName);
                Ui.Panels.Add(panel);
                return panel;
            }
        }

        public List<RibbonPanel> GetRibbonPanels() => GetRibbonPanels(UiState.AddInsTab);

        public List<RibbonPanel> GetRibbonPanels(string tabName)
        {
            lock (Ui.Gate)
            {
                if (!Ui.Tabs.Contains(tabName))
                    throw new Autodesk.Revit.Exceptions.ArgumentException("The tab '" + tabName + "' does not exist.", nameof(tabName));
                return Ui.Panels.Where(p => p.TabName == tabName).ToList();
            }
        }

        public void RegisterDockablePane(DockablePaneId id, string title, IDockablePaneProvider provider) =>
            DockablePaneRegistry.Register(Ui, id, title, provider);

        public DockablePane GetDockablePane(DockablePaneId id) => DockablePaneRegistry.Get(Ui, id);
    }
}

namespace Autodesk.Revit.UI.Events
{
    public partial class IdlingEventArgs : EventArgs
    {
        internal IdlingEventArgs() { }

        internal bool RaiseWithoutDelay { get; private set; }

        /// <summary>Asks for the next Idling at once instead of after the usual pause.</summary>
        public void SetRaiseWithoutDelay() => RaiseWithoutDelay = true;
    }
}
