/*
 * Opens the desktop apps window as one modeless instance; a repeat run while the window is loaded
 * brings it forward instead of opening another.
 */
using System.Windows.Interop;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using IxviVex.Commands.Views;

namespace IxviVex.Commands;

[Transaction(TransactionMode.Manual)]
public sealed class DesktopAppsCommand : IExternalCommand
{
    private static DesktopAppsWindow? _activeWindow;

    public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
    {
        if (_activeWindow is not null && _activeWindow.IsLoaded)
        {
            _activeWindow.Activate();
            return Result.Succeeded;
        }

        _activeWindow = new DesktopAppsWindow();
        // Assigning Revit's main window handle as owner keeps the window above Revit and
        // minimizing with it.
        new WindowInteropHelper(_activeWindow).Owner = commandData.Application.MainWindowHandle;
        // Resetting the field on close makes the next run create a new window.
        _activeWindow.Closed += (_, _) => _activeWindow = null;
        _activeWindow.Show();

        return Result.Succeeded;
    }
}
