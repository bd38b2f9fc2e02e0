/*
 * Code-behind for a window that lists external desktop apps stored in the AI settings and lets the
 * user add, remove, detect and launch them. Each action loads the settings fresh from
 * AISettingsStore, edits ExternalApps, then saves and rebuilds the bound _apps collection through
 * SaveSettings and RefreshApps. Adding, detecting and opening also call
 * McpClientRegistryService.ConfigureAll with the running MCP server's port. Opening first
 * relocates a missing executable and may end running processes matched by name, then launches the
 * app and closes the window.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using IxviVex.AI.Models;
using IxviVex.AI.Storage;
using IxviVex.Commands.Services;
using IxviVex.Commands.ViewModels;
using Microsoft.Win32;

namespace IxviVex.Commands.Views;

public partial class DesktopAppsWindow : Window
{
    /// <summary>
    /// Bound once in the constructor; RefreshApps clears and refills this collection rather than
    /// replacing it, so the binding stays valid.
    /// </summary>
    private readonly ObservableCollection<ExternalAppListItemViewModel> _apps = [];

    public DesktopAppsWindow()
    {
        InitializeComponent();
        ExternalAppsList.ItemsSource = _apps;
        var settings = AISettingsStore.Load();
        // An empty stored list on open triggers detection, which also saves; otherwise the stored
        // list is shown as it is.
        if (settings.ExternalApps.Count == 0)
            AutoDetectAndSave(settings);
        else
            RefreshApps(settings);
    }

    private void AddExternalAppButton_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog
        {
            Title = "Choose a desktop app",
            Filter = "Applications and shortcuts (*.exe;*.lnk)|*.exe;*.lnk",
            CheckFileExists = true,
            Multiselect = false,
            InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Programs)
        };
        // ShowDialog returns null or false on cancel, and only an explicit true continues.
        if (dialog.ShowDialog(this) != true)
            return;

        var appPath = Path.GetFullPath(dialog.FileName);
        var settings = AISettingsStore.Load();
        // Duplicates are matched by full path ignoring case, the same comparison that detection
        // uses.
        if (settings.ExternalApps.Any(app => string.Equals(app.Path, appPath, StringComparison.OrdinalIgnoreCase)))
        {
            StatusText.Text = "That app is already in your list.";
            return;
        }

        var name = Path.GetFileNameWithoutExtension(appPath);
        var app = new ExternalAppShortcut { Name = name, Path = appPath };
        settings.ExternalApps.Add(app);
        try
        {
            // Configuration runs before the save, so an IO or access failure from it skips the
            // save and the new app is not persisted. Other exception types are not caught here.
            McpClientRegistryService.ConfigureAll(Server.RevitMcpServer.Instance.Port);
            SaveSettings(settings, app.Id);
            StatusText.Text = $"{name} added and automatically integrated with Revit MCP. Click Open to launch.";
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            StatusText.Text = "Could not save the app list. Check that your Windows user settings folder is writable.";
        }
    }

    private void RemoveExternalAppButton_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        if (ExternalAppsList.SelectedItem is not ExternalAppListItemViewModel selected)
            return;

        try
        {
            var settings = AISettingsStore.Load();
            // Removes every entry whose id matches the selected row.
            settings.ExternalApps.RemoveAll(app => app.Id == selected.Id);
            SaveSettings(settings);
            StatusText.Text = $"{selected.Name} removed.";
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            StatusText.Text = "Could not remove the app. Check that your Windows user settings folder is writable.";
        }
    }

    private void OpenExternalAppButton_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        if (ExternalAppsList.SelectedItem is not ExternalAppListItemViewModel selected)
            return;
        try
        {
            var launchPath = selected.Path;
            // If the stored path no longer exists (app moved/uninstalled and reinstalled), re-detect and
            // persist the new location so the item keeps working without a detour to Settings.
            if (!File.Exists(launchPath))
            {
                // The new location is looked up by display name. The stored entry is updated only
                // when a non-empty path that exists is returned; otherwise the old path is
                // launched and any failure lands in the outer catch.
                var newPath = DesktopAppDetector.RelocateApp(selected.Name);
                if (!string.IsNullOrEmpty(newPath) && File.Exists(newPath))
                {
                    launchPath = newPath;
                    var settings = AISettingsStore.Load();
                    var stored = settings.ExternalApps.FirstOrDefault(a => a.Id == selected.Id);
                    if (stored is not null)
                    {
                        stored.Path = newPath;
                        SaveSettings(settings, selected.Id);
                    }
                }
            }

            // Close any running Claude instance before the config is rewritten and the app relaunched,
            // so the fresh MCP configuration is read on startup.
            if (selected.Name.IndexOf("Claude", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                try
                {
                    // Each process named exactly "Claude" is killed and then waited on for up to
                    // two seconds, and the using block releases its handle.
                    foreach (var process in System.Diagnostics.Process.GetProcessesByName("Claude"))
                    {
                        using (process)
                        {
                            process.Kill();
                            process.WaitForExit(2000);
                        }
                    }
                }
                catch
                {
                    // Best-effort: if the process can't be closed, launch anyway.
                }
            }

            // Runs after any processes have been ended, so the relaunched app reads the rewritten
            // configuration when it starts.
            McpClientRegistryService.ConfigureAll(Server.RevitMcpServer.Instance.Port);
            ExternalAppLauncher.Launch(launchPath);
            // The window closes only after a launch that did not throw.
            Close();
        }
        catch (Exception ex) when (ex is ArgumentException or IOException or UnauthorizedAccessException or InvalidOperationException or System.ComponentModel.Win32Exception)
        {
            StatusText.Text = $"Could not open {selected.Name}. It may have moved; remove it and add it again.";
        }
    }

    private void ExternalAppsList_SelectionChanged(object sender, SelectionChangedEventArgs e) => UpdateButtons();

    private void ExternalAppsList_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        // Ignores double-clicks that land outside any item, where nothing is selected.
        if (ExternalAppsList.SelectedItem is ExternalAppListItemViewModel)
            OpenExternalAppButton_Click(sender, e);
    }
    private void DetectAppsButton_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        var settings = AISettingsStore.Load();
        AutoDetectAndSave(settings);
        // Refresh MCP integrations so native MCP apps pick up the current server configuration; a
        // failure is shown after the detect result, as the other buttons show theirs.
        try
        {
            McpClientRegistryService.ConfigureAll(Server.RevitMcpServer.Instance.Port);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // The message is appended to the detect result rather than replacing it; exceptions
            // other than IO or access errors propagate.
            StatusText.Text += " The MCP client configuration could not be updated: " + ex.Message;
        }
    }

    private void AutoDetectAndSave(AIConnectionSettings settings)
    {
        // Detected apps are merged by full path ignoring case, so entries already listed keep
        // their stored names and ids.
        var detected = DesktopAppDetector.FindInstalledApps();
        int added = 0;
        foreach (var app in detected)
        {
            if (!settings.ExternalApps.Any(a => string.Equals(a.Path, app.Path, StringComparison.OrdinalIgnoreCase)))
            {
                settings.ExternalApps.Add(app);
                added++;
            }
        }
        try
        {
            SaveSettings(settings);
            // With nothing added, the message tells a non-empty list from an empty one: 0 added
            // with 3 stored gives "All detected apps are already in your list."
            StatusText.Text = added > 0
                ? $"Detected and added {added} installed app(s)."
                : settings.ExternalApps.Count > 0
                    ? "All detected apps are already in your list."
                    : "No supported AI desktop apps found automatically. Use Add manually.";
        }
        catch (Exception ex)
        {
            // This catches every exception, unlike the other save paths, so a failure during
            // detection at window open shows up as status text.
            StatusText.Text = "Could not save detected apps: " + ex.Message;
        }
    }

    private void SaveSettings(AIConnectionSettings settings, string? selectedAppId = null)
    {
        // Saves before refreshing, so if the save throws, the list on screen stays as it was.
        AISettingsStore.Save(settings);
        RefreshApps(settings, selectedAppId);
    }

    private void RefreshApps(AIConnectionSettings settings, string? selectedAppId = null)
    {
        _apps.Clear();
        foreach (var app in settings.ExternalApps)
            _apps.Add(new ExternalAppListItemViewModel(app.Id, app.Name, app.Path, WindowsAppIconProvider.GetIcon(app.Path)));
        // Selection is restored by id because the row view models are recreated; a null or unknown
        // id leaves nothing selected.
        ExternalAppsList.SelectedItem = selectedAppId is null
            ? null
            : _apps.FirstOrDefault(app => app.Id == selectedAppId);
        EmptyState.Visibility = _apps.Count == 0 ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
        // Called directly because SelectionChanged does not fire when the selection stays null.
        UpdateButtons();
    }

    private void UpdateButtons()
    {
        // Open and Remove are enabled only while a row is selected.
        var enabled = ExternalAppsList.SelectedItem is ExternalAppListItemViewModel;
        OpenExternalAppButton.IsEnabled = enabled;
        RemoveExternalAppButton.IsEnabled = enabled;
    }

}
