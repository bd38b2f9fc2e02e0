// Part of the Revit API stand-in (RevitAPIUI.dll): the UI and canvas themes.
namespace Autodesk.Revit.UI;

public enum UITheme { Light = 0, Dark = 1 }

public static partial class UIThemeManager
{
    public static UITheme CurrentTheme { get; set; } = UITheme.Light;
    public static UITheme CurrentCanvasTheme { get; set; } = UITheme.Light;
    public static bool FollowSystemColorTheme { get; set; }
}
