using System.Reflection;
using Xunit;
using System.Text.Json;
using Autodesk.Revit.UI;
using IxviVex.Commands.Commands;
using IxviVex.Commands.Tools;
using static IxviVex.Commands.Tools.CanvasThemeTool;

namespace IxviVex.Tests;

/// <summary>
/// All tests here share one Revit session and change its global theme, so they must not run in
/// parallel with other Revit tests.
/// </summary>
[Collection("Revit")]
public sealed class ThemeToolTests
{
    private readonly RevitFixture _revit;

    public ThemeToolTests(RevitFixture revit) => _revit = revit;

    private static JsonElement Parse(string json) => JsonDocument.Parse(json).RootElement;

    /// <summary>
    /// Only the background's red channel is read: the asserts expect 255 for light and 32 for dark.
    /// </summary>
    private (UITheme Ui, UITheme Canvas, byte Background) Themes() =>
        _revit.OnRevit(app => (UIThemeManager.CurrentTheme, UIThemeManager.CurrentCanvasTheme, app.Application.BackgroundColor.Red));

    [Fact]
    public async Task ThemeTools_SetCanvasUiBothAndToggle()
    {
        Assert.Equal("light", Parse(await SetRevitThemeAsync(CanvasTheme.Light)).GetProperty("theme").GetString());
        Assert.Equal((UITheme.Light, UITheme.Light, (byte)255), Themes());

        Assert.True(Parse(await SetCanvasBackgroundAsync(CanvasTheme.Dark)).GetProperty("ok").GetBoolean());
        Assert.Equal((UITheme.Light, UITheme.Dark, (byte)32), Themes());

        Assert.True(Parse(await SetRevitUIThemeAsync(CanvasTheme.Dark)).GetProperty("ok").GetBoolean());
        Assert.Equal((UITheme.Dark, UITheme.Dark, (byte)32), Themes());
        // Setting the UI theme explicitly must also stop Revit following the system theme.
        Assert.False(_revit.OnRevit(_ => UIThemeManager.FollowSystemColorTheme));

        // Toggling goes by the UI theme: dark turns both the UI and the canvas light.
        Assert.Equal("light", Parse(await ToggleRevitThemeAsync()).GetProperty("theme").GetString());
        Assert.Equal((UITheme.Light, UITheme.Light, (byte)255), Themes());
    }

    [Fact]
    public async Task SetCanvasThemeCommand_AsExternalCommand_TogglesFromTheCanvasTheme()
    {
        // The canvas and UI start out of step, so the result shows which of the two the command
        // toggles from.
        await SetCanvasBackgroundAsync(CanvasTheme.Dark);
        await SetRevitUIThemeAsync(CanvasTheme.Light);

        Assert.Equal(Result.Succeeded, _revit.Host.RunCommand(new SetCanvasThemeCommand(), out _));
        Assert.Equal((UITheme.Light, UITheme.Light), (Themes().Ui, Themes().Canvas));

        Assert.Equal(Result.Succeeded, _revit.Host.RunCommand(new SetCanvasThemeCommand(), out _));
        Assert.Equal((UITheme.Dark, UITheme.Dark), (Themes().Ui, Themes().Canvas));
    }

    [Fact]
    public void ThemeWordsInARequestForElements_DoNotLimitTheChatToTheThemeTools()
    {
        var catalog = typeof(CanvasThemeTool).Assembly.GetType("IxviVex.Commands.Tools.RevitToolCatalog", throwOnError: true)!;
        MethodInfo[] ToolsFor(string prompt) => (MethodInfo[])catalog.GetMethod("GetToolsForPrompt")!.Invoke(null, [prompt, null])!;

        Assert.All(ToolsFor("switch revit to dark"), tool => Assert.Equal(typeof(CanvasThemeTool), tool.DeclaringType));
        // "lights" and "lighting" contain "light" but must still offer the element tools, not only
        // the theme tools.
        Assert.Contains(ToolsFor("change the ceiling lights"), tool => tool.Name == nameof(RevitElementTool.SetElementParametersAsync));
        Assert.Contains(ToolsFor("set the lighting fixtures to type B"), tool => tool.Name == nameof(RevitElementTool.ChangeElementTypeAsync));
    }
}
