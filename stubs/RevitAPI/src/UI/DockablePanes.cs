// Part of the Revit API stand-in (RevitAPIUI.dll): dockable panes. A registered provider is asked to set its
// pane up the first time the pane is asked for, after start-up.
namespace Autodesk.Revit.UI;

public partial class DockablePaneId : IEquatable<DockablePaneId>
{
    public DockablePaneId(Guid value) { Guid = value; }
    public Guid Guid { get; }
    public bool Equals(DockablePaneId? other) => other is not null && other.Guid == Guid;
    public override bool Equals(object? obj) => obj is DockablePaneId other && Equals(other);
    public override int GetHashCode() => Guid.GetHashCode();
}

public enum DockPosition { Top = 56, Bottom = 57, Left = 58, Right = 59, Floating = 60, Tabbed = 61 }

public partial class DockablePaneState
{
    public DockPosition DockPosition { get; set; } = DockPosition.Tabbed;
    public int MinimumWidth { get; set; }
    public int MinimumHeight { get; set; }
}

public interface IDockablePaneProvider
{
    void SetupDockablePane(DockablePaneProviderData data);
}

public partial class DockablePaneProviderData
{
    // Kept as a plain object so the stand-in never loads WPF itself.
    internal object? FrameworkElementValue;

    public System.Windows.FrameworkElement? FrameworkElement
    {
        get => (System.Windows.FrameworkElement?)FrameworkElementValue;
        set => FrameworkElementValue = value;
    }

    public bool VisibleByDefault { get; set; } = true;
    public DockablePaneState InitialState { get; set; } = new();
}

public partial class DockablePane
{
    private bool _shown;

    internal DockablePane(DockablePaneId id, string title, bool shown, DockablePaneState state)
    {
        Id = id;
        _title = title;
        _shown = shown;
        State = state;
    }

    private readonly string _title;
    internal DockablePaneState State { get; }

    public DockablePaneId Id { get; }
    public string GetTitle() => _title;
    public void Show() => _shown = true;
    public void Hide() => _shown = false;
    public bool IsShown() => _shown;
}

internal static class DockablePaneRegistry
{
    public static void Register(UiState ui, DockablePaneId id, string title, IDockablePaneProvider provider)
    {
        if (provider is null) throw new Autodesk.Revit.Exceptions.ArgumentNullException(nameof(provider));
        lock (ui.Gate)
        {
            if (ui.PaneProviders.ContainsKey(id.Guid))
                throw new Autodesk.Revit.Exceptions.ArgumentException("A dockable pane with this id is already registered.", nameof(id));
            ui.PaneProviders[id.Guid] = (title, provider);
        }
    }

    /// <summary>
    /// Creates the pane through its provider the first time it is asked for. Whatever the provider throws
    /// (WPF not loading, say) reaches the caller, and the pane stays uncreated.
    /// </summary>
    public static DockablePane Get(UiState ui, DockablePaneId id)
    {
        (string Title, IDockablePaneProvider Provider) registration;
        lock (ui.Gate)
        {
            if (ui.Panes.TryGetValue(id.Guid, out var existing)) return existing;
            if (!ui.PaneProviders.TryGetValue(id.Guid, out registration))
                throw new Autodesk.Revit.Exceptions.ArgumentException("No dockable pane is registered with this id.", nameof(id));
            if (!ui.PanesCreated)
                throw new Autodesk.Revit.Exceptions.InvalidOperationException("The requested dockable pane has not been created yet.");
        }

        var data = new DockablePaneProviderData();
        registration.Provider.SetupDockablePane(data);
        var pane = new DockablePane(id, registration.Title, data.VisibleByDefault, data.InitialState);
        lock (ui.Gate)
        {
            return ui.Panes.TryGetValue(id.Guid, out var raced) ? raced : ui.Panes[id.Guid] = pane;
        }
    }
}
