/*
 * Switches Revit's UI chrome theme, its model-view canvas theme, or both, between Light and Dark,
 * and can flip both based on the current UI theme. Each tool passes a lambda and the cancellation
 * token to RevitToolDispatcher.Current.RunAsync, which supplies the UIApplication. Inside, the
 * lambda writes UIThemeManager properties and records the first exception message instead of
 * rethrowing. It then calls WakeRevitMessagePump, reads the themes back, and decides success from
 * what it reads. Every path returns compact JSON from RevitQueryTool.Json with ok set to true or
 * false.
 */
using System;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Concurrent;
using System.Net.Http;
using System.ComponentModel;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Analysis;
using Autodesk.Revit.UI;
using System.Windows;
using System.Windows.Media;
using Autodesk.Revit.DB.Architecture;
using Microsoft.Win32;
using IxviVex.Commands.Commands;

namespace IxviVex.Commands.Tools;

public static class CanvasThemeTool
{
    /// <summary>
    /// This enum is the parameter type for the three setter tools. Each tool only tests for Light,
    /// so any other value, including an out-of-range cast, is treated as Dark.
    /// </summary>
    public enum CanvasTheme
    {
        Light,
        Dark
    }

    [Description("Set the 3D model-view canvas background color in Revit to Light or Dark.")]
    public static Task<string> SetCanvasBackgroundAsync(
        [Description("Canvas background: Light or Dark")]
        CanvasTheme theme,
        CancellationToken cancellationToken = default)
    {
        // Computed before dispatch and captured by the lambda, so the callback never reads the
        // enum itself.
        bool isLight = theme == CanvasTheme.Light;
        return RevitToolDispatcher.Current.RunAsync(uiApplication =>
        {
            Autodesk.Revit.UI.UITheme targetCanvasTheme = isLight ? Autodesk.Revit.UI.UITheme.Light : Autodesk.Revit.UI.UITheme.Dark;
            string? reason = null;

            try
            {
                // A throw here is kept as the failure reason, but success is not judged by it.
                // Only the read-back of CurrentCanvasTheme below decides ok.
                UIThemeManager.CurrentCanvasTheme = targetCanvasTheme;
            }
            catch (Exception ex)
            {
                reason = ex.Message;
            }

            // Also update the application background color directly
            try
            {
                // Uses white (255,255,255) for light and a near-black grey (32,32,32) for dark. A
                // failure here is ignored and has no effect on ok, because only CurrentCanvasTheme
                // is checked afterwards.
                uiApplication.Application.BackgroundColor = isLight
                    ? new Autodesk.Revit.DB.Color(255, 255, 255)
                    : new Autodesk.Revit.DB.Color(32, 32, 32);
            }
            catch
            {
                // Ignore if background color cannot be set
            }

            // Refresh the active view to apply changes
            try
            {
                // When no document is open, ActiveUIDocument is null and the refresh is skipped.
                uiApplication.ActiveUIDocument?.RefreshActiveView();
            }
            catch
            {
                // Ignore refresh errors
            }

            // Runs after every write and before the read-back, so the reported state reflects all
            // the assignments above.
            RevitToolDispatcher.WakeRevitMessagePump();

            // Both branches give the name of the current canvas theme. Example: the target is Dark
            // but the canvas stayed Light, so the second branch reads Light and yields "light".
            // Any value other than Light reports as "dark".
            string appliedCanvasTheme = UIThemeManager.CurrentCanvasTheme.Equals(targetCanvasTheme)
                ? (isLight ? "light" : "dark")
                : (UIThemeManager.CurrentCanvasTheme == Autodesk.Revit.UI.UITheme.Light ? "light" : "dark");
            bool changed = UIThemeManager.CurrentCanvasTheme.Equals(targetCanvasTheme);

            if (!changed)
            {
                // The fallback reason is used when no setter threw but the read-back still differs
                // from the target.
                return RevitQueryTool.Json(new
                {
                    ok = false,
                    requested_theme = isLight ? "light" : "dark",
                    applied_theme = appliedCanvasTheme,
                    reason = reason ?? "Theme did not change.",
                    message = $"Canvas background is still {appliedCanvasTheme} (could not change to {(isLight ? "light" : "dark")})."
                }, indented: false);
            }

            return RevitQueryTool.Json(new
            {
                ok = true,
                theme = isLight ? "light" : "dark",
                message = $"Revit model-view canvas background set to {(isLight ? "light" : "dark")}."
            }, indented: false);
        }, cancellationToken);
    }

    [Description("Set the Revit UI chrome theme (ribbon, menus, palettes) to Light or Dark.")]
    public static Task<string> SetRevitUIThemeAsync(
        [Description("UI theme: Light or Dark")]
        CanvasTheme theme,
        CancellationToken cancellationToken = default)
    {
        // Changes only the UI chrome theme. It leaves the canvas theme and the background color
        // alone.
        bool isLight = theme == CanvasTheme.Light;
        return RevitToolDispatcher.Current.RunAsync(uiApplication =>
        {
            Autodesk.Revit.UI.UITheme target = isLight ? Autodesk.Revit.UI.UITheme.Light : Autodesk.Revit.UI.UITheme.Dark;
            string? reason = null;

            try
            {
                // Cleared before CurrentTheme is assigned. A throw here is swallowed without
                // recording a reason, so a failure shows up only through the read-back mismatch.
                UIThemeManager.FollowSystemColorTheme = false;
            }
            catch
            {
            }

            try
            {
                UIThemeManager.CurrentTheme = target;
            }
            catch (Exception ex)
            {
                reason = ex.Message;
            }

            RevitToolDispatcher.WakeRevitMessagePump();
            
            var currentTheme = UIThemeManager.CurrentTheme;
            // The requested theme counts as applied only if reading CurrentTheme back matches the
            // target.
            var changed = currentTheme.Equals(target);
            // Any theme value other than Light is reported as "dark".
            string appliedTheme = currentTheme == Autodesk.Revit.UI.UITheme.Light ? "light" : "dark";
            string requestedTheme = isLight ? "light" : "dark";

            if (!changed)
            {
                return RevitQueryTool.Json(new
                {
                    ok = false,
                    requested_theme = requestedTheme,
                    applied_theme = appliedTheme,
                    reason = reason ?? "Theme did not change.",
                    message = $"Revit UI theme is still {appliedTheme} (could not change to {requestedTheme})."
                }, indented: false);
            }

            return RevitQueryTool.Json(new
            {
                ok = true,
                theme = requestedTheme,
                message = $"Revit UI theme set to {requestedTheme}."
            }, indented: false);
        }, cancellationToken);
    }

    [Description("Set both Revit UI chrome theme and 3D canvas background to Light or Dark.")]
    public static Task<string> SetRevitThemeAsync(
        [Description("Theme: Light or Dark")]
        CanvasTheme theme,
        CancellationToken cancellationToken = default)
    {
        bool isLight = theme == CanvasTheme.Light;
        // Applies one target to both the UI theme and the canvas theme. It reports success only if
        // both read back as that target.
        return RevitToolDispatcher.Current.RunAsync(uiApplication =>
        {
            Autodesk.Revit.UI.UITheme target = isLight ? Autodesk.Revit.UI.UITheme.Light : Autodesk.Revit.UI.UITheme.Dark;
            string? reason = null;

            try
            {
                UIThemeManager.FollowSystemColorTheme = false;
            }
            catch
            {
            }

            try
            {
                UIThemeManager.CurrentTheme = target;
            }
            catch (Exception ex)
            {
                reason = ex.Message;
            }

            try
            {
                // Assigned after CurrentTheme. It runs even if the UI assignment threw, so the
                // canvas can still change on its own.
                UIThemeManager.CurrentCanvasTheme = target;
            }
            catch (Exception ex)
            {
                // The ??= keeps the UI-theme error when both setters fail. Example: both throw,
                // and reason holds the CurrentTheme message.
                reason ??= ex.Message;
            }

            // Also update the application background color directly
            try
            {
                uiApplication.Application.BackgroundColor = isLight
                    ? new Autodesk.Revit.DB.Color(255, 255, 255)
                    : new Autodesk.Revit.DB.Color(32, 32, 32);
            }
            catch
            {
                // Ignore if background color cannot be set
            }

            // Refresh the active view to apply changes
            try
            {
                uiApplication.ActiveUIDocument?.RefreshActiveView();
            }
            catch
            {
                // Ignore refresh errors
            }

            RevitToolDispatcher.WakeRevitMessagePump();

            var currentUITheme = UIThemeManager.CurrentTheme;
            var currentCanvasTheme = UIThemeManager.CurrentCanvasTheme;
            var uiChanged = currentUITheme.Equals(target);
            var canvasChanged = currentCanvasTheme.Equals(target);
            // Success needs both themes to match the target.
            var changed = uiChanged && canvasChanged;
            // applied_theme reflects only the UI theme. Example: if the UI switched to dark but
            // the canvas stayed light, the reply has ok false with applied_theme "dark".
            string appliedTheme = currentUITheme == Autodesk.Revit.UI.UITheme.Light ? "light" : "dark";
            string requestedTheme = isLight ? "light" : "dark";

            if (!changed)
            {
                return RevitQueryTool.Json(new
                {
                    ok = false,
                    requested_theme = requestedTheme,
                    applied_theme = appliedTheme,
                    reason = reason ?? "Theme did not fully change.",
                    message = $"Revit theme is still partially {appliedTheme}."
                }, indented: false);
            }

            return RevitQueryTool.Json(new
            {
                ok = true,
                theme = requestedTheme,
                message = $"Revit UI theme and canvas background set to {requestedTheme}."
            }, indented: false);
        }, cancellationToken);
    }

    [Description("Toggle Revit theme between Light and Dark mode for both UI chrome and 3D canvas.")]
    public static Task<string> ToggleRevitThemeAsync(CancellationToken cancellationToken = default)
    {
        // The new theme is chosen from the UI theme alone, and the canvas theme is not consulted.
        // Example: UI Light with canvas Dark sets both to Dark, which can report ok true even
        // though the canvas was already dark.
        return RevitToolDispatcher.Current.RunAsync(uiApplication =>
        {
            // Determine current theme and toggle
            bool isCurrentlyLight = UIThemeManager.CurrentTheme == Autodesk.Revit.UI.UITheme.Light;
            Autodesk.Revit.UI.UITheme newTheme = isCurrentlyLight ? Autodesk.Revit.UI.UITheme.Dark : Autodesk.Revit.UI.UITheme.Light;
            string? reason = null;

            try
            {
                // Swallowed like in the other tools. A failure here is surfaced only through the
                // read-back mismatch below.
                UIThemeManager.FollowSystemColorTheme = false;
            }
            catch
            {
            }

            try
            {
                UIThemeManager.CurrentTheme = newTheme;
            }
            catch (Exception ex)
            {
                reason = ex.Message;
            }

            try
            {
                UIThemeManager.CurrentCanvasTheme = newTheme;
            }
            catch (Exception ex)
            {
                // Keeps the UI-theme error when both assignments throw.
                reason ??= ex.Message;
            }

            // Also update the application background color directly
            try
            {
                // The branches are inverted compared with the setters because the color follows
                // the new theme. Currently light gives 32,32,32, and currently dark gives white.
                uiApplication.Application.BackgroundColor = isCurrentlyLight
                    ? new Autodesk.Revit.DB.Color(32, 32, 32)
                    : new Autodesk.Revit.DB.Color(255, 255, 255);
            }
            catch
            {
                // Ignore if background color cannot be set
            }

            // Refresh the active view to apply changes
            try
            {
                uiApplication.ActiveUIDocument?.RefreshActiveView();
            }
            catch
            {
                // Ignore refresh errors
            }

            RevitToolDispatcher.WakeRevitMessagePump();

            // Taken from the computed new theme; ok is decided by reading both themes back, as the
            // other tools do.
            string requestedTheme = isCurrentlyLight ? "dark" : "light";

            // Both themes are read back. If either differs from newTheme, the failure reply is
            // returned, and unlike the other tools it has no applied_theme field.
            if (!UIThemeManager.CurrentTheme.Equals(newTheme) || !UIThemeManager.CurrentCanvasTheme.Equals(newTheme))
            {
                return RevitQueryTool.Json(new
                {
                    ok = false,
                    requested_theme = requestedTheme,
                    reason = reason ?? "Theme did not fully change.",
                    message = $"Revit theme could not be toggled to {requestedTheme} mode."
                }, indented: false);
            }

            // Reached only when both the UI and canvas themes read back as the toggled theme.
            return RevitQueryTool.Json(new
            {
                ok = true,
                theme = requestedTheme,
                message = $"Revit UI theme and canvas background toggled to {requestedTheme} mode."
            }, indented: false);
        }, cancellationToken);
    }
}
