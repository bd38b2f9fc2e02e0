using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using IxviVex.Commands.Views;

namespace IxviVex.Commands;

[Transaction(TransactionMode.Manual)]
public sealed class AIChatCommand : IExternalCommand
{
    public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
    {
        // The pop-out window is owned by Revit's main window, so it stays above Revit.
        AIChatWindow.SetRevitOwner(commandData.Application.MainWindowHandle);
        commandData.Application.GetDockablePane(AIChatDockablePaneProvider.PaneId).Show();
        return Result.Succeeded;
    }
}
