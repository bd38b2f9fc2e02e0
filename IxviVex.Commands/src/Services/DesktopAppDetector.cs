using IxviVex.AI.Models;
using System.IO;

namespace IxviVex.Commands.Services
{
    /// <summary>
    /// Finds the AI desktop apps that read an MCP server configuration, at the folders their
    /// installers use, so the Apps window can list them without the user browsing for them.
    /// </summary>
    public static class DesktopAppDetector
    {
        /// <summary>
        /// Returns each supported app found, under its display name, at the first of its install
        /// locations that holds it.
        /// </summary>
        public static List<ExternalAppShortcut> FindInstalledApps()
        {
            var apps = new List<ExternalAppShortcut>();
            foreach (var (name, paths) in KnownApps())
            {
                var path = paths.FirstOrDefault(File.Exists);
                if (path is not null)
                    apps.Add(new ExternalAppShortcut { Name = name, Path = path });
            }
            return apps;
        }

        /// <summary>
        /// The display name is compared case-insensitively, so an app added by hand as "claude.exe"
        /// is found again too. Returns null for an unknown name or an app that is not installed.
        /// </summary>
        public static string? RelocateApp(string name)
        {
            return KnownApps()
                .Where(app => string.Equals(app.Name, name, StringComparison.OrdinalIgnoreCase))
                .SelectMany(app => app.Paths)
                .FirstOrDefault(File.Exists);
        }

        /// <summary>
        /// Built on every call, so the locations follow the current user's folders. Per-user installs
        /// come first, as both installers default to them. DoNotVerify gives a folder's path even
        /// before it exists, where the default gives an empty string outside Windows.
        /// </summary>
        private static IEnumerable<(string Name, string?[] Paths)> KnownApps()
        {
            var localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.DoNotVerify);
            var programFiles = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles, Environment.SpecialFolderOption.DoNotVerify);
            yield return ("Claude",
            [
                Under(localAppData, "AnthropicClaude", "claude.exe"),
                Under(programFiles, "Claude", "Claude.exe")
            ]);
            yield return ("Cursor",
            [
                Under(localAppData, "Programs", "cursor", "Cursor.exe"),
                Under(programFiles, "cursor", "Cursor.exe")
            ]);
        }

        // A folder the OS does not have (Program Files outside Windows) gives null, which
        // File.Exists rejects, rather than a path relative to the working folder.
        private static string? Under(string folder, params string[] parts) =>
            string.IsNullOrEmpty(folder) ? null : Path.Combine([folder, .. parts]);
    }
}
