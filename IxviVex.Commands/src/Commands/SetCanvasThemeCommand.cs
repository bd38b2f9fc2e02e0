/*
 * Toggles Revit's canvas theme between dark and light, applies the same value to the overall UI
 * theme, refreshes the active view and wakes the message loop so the change appears.
 */
using Autodesk.Revit.UI;
using Autodesk.Revit.Attributes;

namespace IxviVex.Commands.Commands;

[Transaction(TransactionMode.Manual)]
public class SetCanvasThemeCommand : IExternalCommand
{
    public Result Execute(ExternalCommandData commandData, ref string message, Autodesk.Revit.DB.ElementSet elements)
    {
        try
        {
            var next = UIThemeManager.CurrentCanvasTheme == UITheme.Dark
                ? UITheme.Light
                : UITheme.Dark;
            // Each step has its own catch, so a failure in one still lets the later ones run.
            try { UIThemeManager.CurrentCanvasTheme = next; } catch { }
            try { UIThemeManager.CurrentTheme = next; } catch { }
            try { commandData.Application.ActiveUIDocument?.RefreshActiveView(); } catch { }
            RevitToolDispatcher.WakeRevitMessagePump();
            return Result.Succeeded;
        }
        catch (Exception ex)
        {
            message = ex.Message;
            return Result.Failed;
        }
    }
}
