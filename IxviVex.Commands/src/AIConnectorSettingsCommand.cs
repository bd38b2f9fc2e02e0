/*
 * Opens the connector settings window as one modeless instance owned by Revit; running the command
 * again while it is loaded only activates it.
 */
using System.Windows.Interop;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using IxviVex.Commands.Views;

namespace IxviVex.Commands;

[Transaction(TransactionMode.Manual)]
public sealed class AIConnectorSettingsCommand : IExternalCommand
{
    private static AIConnectorSettingsWindow? _activeWindow;

    public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
    {
        if (_activeWindow is not null && _activeWindow.IsLoaded)
        {
            _activeWindow.Activate();
            return Result.Succeeded;
        }

        _activeWindow = new AIConnectorSettingsWindow();
        // The window is owned through its Win32 handle, so it stays above Revit's main window and
        // minimizes with it.
        new WindowInteropHelper(_activeWindow).Owner = commandData.Application.MainWindowHandle;
        // Clearing the static field on close lets the next run build a fresh window.
        _activeWindow.Closed += (_, _) => _activeWindow = null;
        _activeWindow.Show();

        return Result.Succeeded;
    }
}
