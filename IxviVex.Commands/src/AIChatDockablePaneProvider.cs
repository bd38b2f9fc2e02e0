/*
 * Hosts a chat view in a Revit dockable pane under a fixed pane id; the pane starts hidden and
 * docks on the right.
 */
using Autodesk.Revit.UI;
using IxviVex.Commands.Views;

namespace IxviVex.Commands;

public sealed class AIChatDockablePaneProvider : IDockablePaneProvider
{
    /// <summary>
    /// The GUID is constant, so every read of PaneId gives the same pane id.
    /// </summary>
    public static DockablePaneId PaneId { get; } = new(new Guid("C777BFF1-A496-48DA-8A23-BCB38F707563"));

    public void SetupDockablePane(DockablePaneProviderData data)
    {
        data.FrameworkElement = new AIChatView();
        data.VisibleByDefault = false;
        data.InitialState = new DockablePaneState
        {
            DockPosition = DockPosition.Right,
            MinimumWidth = 160,
            MinimumHeight = 280
        };
    }
}
