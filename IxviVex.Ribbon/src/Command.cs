/*
 * Sets up a Revit add-in: it creates a ribbon tab with "AI" and "Apps" panels holding three
 * command buttons, registers the AI chat dockable pane, and waits for the first Idling event to
 * start the tool dispatcher and the MCP server. A static constructor hooks assembly resolution so
 * dependencies placed beside this assembly can be found. The panel and button helpers reuse items
 * that already exist, so running startup again adds no duplicates. OnShutdown unhooks the Idling
 * handler and stops the server and the dispatcher.
 */
namespace IxviVex.Ribbon;

using Autodesk.Revit.UI;

using IxviVex.Commands;
using IxviVex.Commands.Commands;
using IxviVex.Commands.Server;
using IxviVex.Commands.Services;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;

public sealed class Command : IExternalApplication
{
    private const string RibbonTabName = "Miverel AI Tools";
    private UIControlledApplication? _uiApplication;

    static Command()
    {
        // The hook is attached in the static constructor, so it is in place before any member runs
        // and before methods that reference dependency types are JIT-compiled.
        AppDomain.CurrentDomain.AssemblyResolve += CurrentDomain_AssemblyResolve;
    }

    /// <summary>
    /// Returns null when the file is missing or when both load attempts fail. Falling back to
    /// Assembly.Load on raw bytes gives an assembly whose Location is empty.
    /// </summary>
    private static Assembly? SafeLoadAssembly(string filePath)
    {
        if (!File.Exists(filePath))
            return null;
        try
        {
            return Assembly.LoadFrom(filePath);
        }
        catch
        {
            try
            {
                var bytes = File.ReadAllBytes(filePath);
                return Assembly.Load(bytes);
            }
            catch
            {
                return null;
            }
        }
    }

    private static Assembly? CurrentDomain_AssemblyResolve(object? sender, ResolveEventArgs args)
    {
        try
        {
            var requestedName = new AssemblyName(args.Name).Name ?? string.Empty;
            if (string.IsNullOrEmpty(requestedName))
                return null;

            // Framework, host and Revit assemblies are left to normal probing. Returning null lets
            // the runtime carry on with its own lookup.
            if (requestedName.StartsWith("System.", StringComparison.Ordinal) ||
                requestedName.StartsWith("Microsoft.", StringComparison.Ordinal) ||
                requestedName.StartsWith("Autodesk.", StringComparison.Ordinal) ||
                requestedName.StartsWith("Revit", StringComparison.Ordinal))
                return null;

            var executingDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) ?? string.Empty;

            var candidate = Path.Combine(executingDir, requestedName + ".dll");
            var loaded = SafeLoadAssembly(candidate);
            if (loaded is not null)
                return loaded;

            // Any requested name that contains "SharedUtils", in any letter case, falls back to
            // the single file IxviVex.SharedUtils.dll.
            if (requestedName.IndexOf("SharedUtils", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                candidate = Path.Combine(executingDir, "IxviVex.SharedUtils.dll");
                loaded = SafeLoadAssembly(candidate);
                if (loaded is not null)
                    return loaded;
            }
        }
        catch
        {
        }

        // Any exception thrown during resolution also ends here, so the handler never throws back
        // into the runtime.
        return null;
    }

    /// <summary>
    /// NoInlining keeps SetLoadedImage a separate method. A load failure raised while it is
    /// JIT-compiled then lands in this try, and the button is simply left without an image.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static void SetButtonImage(PushButtonData buttonData, string resourceName)
    {
        try
        {
            SetLoadedImage(buttonData, resourceName);
        }
        catch
        {
        }
    }

    // SharedUtils (and WPF) load when this method is compiled, which happens inside the caller's
    // try, so a failed load is absorbed there.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static void SetLoadedImage(PushButtonData buttonData, string resourceName)
    {
        buttonData.LargeImage = SharedUtils.ImageLoader.Load(resourceName);
    }

    public Result OnStartup(UIControlledApplication application)
    {
        try
        {
            try
            {
                // An ArgumentException is ignored so that a tab which already exists is reused.
                application.CreateRibbonTab(RibbonTabName);
            }
            catch (Autodesk.Revit.Exceptions.ArgumentException)
            {
            }

            application.RegisterDockablePane(
                AIChatDockablePaneProvider.PaneId,
                "AI Chat",
                new AIChatDockablePaneProvider());

            var dllFolder = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);

            // The pane is registered before this check, so it stays registered even when startup
            // returns Failed here.
            if (string.IsNullOrWhiteSpace(dllFolder))
                return Result.Failed;

            // The buttons bind to their commands by file path. This is the file name of the
            // assembly that contains AIChatCommand, taken from this folder, and it must exist
            // there.
            var mainDllPath = Path.Combine(dllFolder, Path.GetFileName(typeof(AIChatCommand).Assembly.Location));

            if (!File.Exists(mainDllPath))
                return Result.Failed;

            var aiPanel = GetOrCreatePanel(application, RibbonTabName, "AI");
            var appsPanel = GetOrCreatePanel(application, RibbonTabName, "Apps");

            var aiChatData = new PushButtonData(
                "MiverelAIChat",
                "Chat",
                mainDllPath,
                typeof(AIChatCommand).FullName)
            {
                ToolTip = "Open AI Chat."
            };
            aiChatData.LongDescription = "Start or continue a conversation with the configured AI provider.";
            SetButtonImage(aiChatData, "Resources.agents.png");
            AddOrGetButton(aiPanel, aiChatData);

            var settingsData = new PushButtonData(
                "MiverelAIConnectorSettings",
                "Settings",
                mainDllPath,
                typeof(AIConnectorSettingsCommand).FullName)
            {
                ToolTip = "Configure your AI provider, API key, and model."
            };
            settingsData.LongDescription = "Load provider models, test the connection, and save the selected model.";
            SetButtonImage(settingsData, "Resources.settings-ai.png");
            AddOrGetButton(aiPanel, settingsData);

            // --- Desktop Apps ---
            var desktopAppsData = new PushButtonData(
                "MiverelAIDesktopApps",
                "Apps",
                mainDllPath,
                typeof(DesktopAppsCommand).FullName)
            {
                ToolTip = "Manage and open your selected desktop AI apps."
            };
            desktopAppsData.LongDescription = "Add app executables or shortcuts, then open a selected app in its own window.";
            SetButtonImage(desktopAppsData, "Resources.app.png");
            AddOrGetButton(appsPanel, desktopAppsData);

            // Stored so that the Idling handler can unsubscribe itself. OnShutdown clears it.
            _uiApplication = application;
            application.Idling += OnFirstIdling;

            return Result.Succeeded;
        }
        catch (Exception)
        {
            // Any other exception is swallowed and success is reported, so whatever part of the
            // ribbon was already built stays in place.
            return Result.Succeeded;
        }
    }

    public Result OnShutdown(UIControlledApplication application)
    {
        application.Idling -= OnFirstIdling;
        _uiApplication = null;
        RevitMcpServer.Instance.Stop();
        RevitToolDispatcher.Shutdown();
        return Result.Succeeded;
    }

    /// <summary>
    /// Only the first call gets past the null check, because it clears _uiApplication. Later
    /// raises, and raises after OnShutdown, return at once.
    /// </summary>
    private void OnFirstIdling(object? sender, Autodesk.Revit.UI.Events.IdlingEventArgs e)
    {
        var uiApp = _uiApplication;
        if (uiApp is null)
            return;

        uiApp.Idling -= OnFirstIdling;
        _uiApplication = null;

        // Uses the process main window handle when the sender is not a UIApplication.
        var mainWindowHandle = sender is UIApplication app
            ? app.MainWindowHandle
            : Process.GetCurrentProcess().MainWindowHandle;

        RevitToolDispatcher.Initialize(mainWindowHandle);
        RevitMcpServer.Instance.Start(5005);
        // The returned task is discarded, so its outcome is not observed here.
        _ = McpClientRegistryService.ConfigureAllAsync(5005);

        try
        {
            // The chat pane is hidden once at startup. Exceptions from getting or hiding the pane
            // are ignored.
            uiApp.GetDockablePane(AIChatDockablePaneProvider.PaneId).Hide();
        }
        catch
        {
        }
    }

    private static RibbonPanel GetOrCreatePanel(
        UIControlledApplication application,
        string tabName,
        string panelName)
    {
        // Returns the first panel on the tab whose name matches, or creates one when none does.
        return application.GetRibbonPanels(tabName)
                   .FirstOrDefault(panel => panel.Name == panelName)
               ?? application.CreateRibbonPanel(tabName, panelName);
    }

    /// <summary>
    /// Matches buttons by internal name, such as "MiverelAIChat", so calling this twice with the
    /// same data leaves one button. Throws when AddItem does not return a PushButton.
    /// </summary>
    private static PushButton AddOrGetButton(RibbonPanel panel, PushButtonData buttonData)
    {
        var existingButton = panel.GetItems()
            .OfType<PushButton>()
            .FirstOrDefault(button => button.Name == buttonData.Name);

        if (existingButton is not null)
            return existingButton;

        return panel.AddItem(buttonData) as PushButton
               ?? throw new InvalidOperationException($"Could not create ribbon button '{buttonData.Name}'.");
    }
}
