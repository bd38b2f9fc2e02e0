/*
 * Checks desktop-app detection, MCP client configuration and app launching against folders under
 * the per-user special folders, which the first test asserts lie inside the test home. The three
 * folders in _made are the ones these tests build files in; each test creates what it needs and
 * Dispose removes all of them afterwards, so files from one test never reach the next.
 * ConfigureAll writes a new client config or merges into an existing one for a given port, and its
 * async form is checked to absorb the error that the sync form throws.
 */
using System.Text.Json.Nodes;
using IxviVex.Commands.Services;
using Xunit;

namespace IxviVex.Tests;

/// <summary>
/// Desktop Apps: detection at the install folders, MCP client configuration and launching, all
/// under the temporary HOME; the folders made here are removed afterwards.
/// </summary>
public sealed class DesktopAppsTests : IDisposable
{
    /// <summary>
    /// DoNotVerify returns the path even when the folder does not exist yet, so these resolve
    /// before any test creates them.
    /// </summary>
    private static readonly string LocalAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.DoNotVerify);
    private static readonly string AppData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.DoNotVerify);
    private static readonly string Home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile, Environment.SpecialFolderOption.DoNotVerify);

    private readonly string[] _made =
    [
        Path.Combine(LocalAppData, "AnthropicClaude"),
        Path.Combine(AppData, "Claude"),
        Path.Combine(Home, ".cursor")
    ];

    /// <summary>
    /// xUnit calls Dispose after each test; the delete is recursive because the tests leave files
    /// inside.
    /// </summary>
    public void Dispose()
    {
        foreach (var folder in _made)
            if (Directory.Exists(folder))
                Directory.Delete(folder, recursive: true);
    }

    [Fact]
    public void DetectionFindsAnInstalledAppAndRelocatesItByName()
    {
        // Guards that LocalApplicationData resolves under the test home before anything is written
        // there.
        Assert.StartsWith(TestEnvironment.Home, LocalAppData);
        var claude = Path.Combine(_made[0], "claude.exe");
        Directory.CreateDirectory(_made[0]);
        File.WriteAllText(claude, "");

        // Exactly one app is found, so no other detected app exists under the test home.
        var app = Assert.Single(DesktopAppDetector.FindInstalledApps());
        Assert.Equal(("Claude", claude), (app.Name, app.Path));
        // Relocation finds the app from a lower-case name; the name whose folder was never made
        // yields null.
        Assert.Equal(claude, DesktopAppDetector.RelocateApp("claude"));
        Assert.Null(DesktopAppDetector.RelocateApp("Cursor"));
    }

    [Fact]
    public void ConfigureAllAddsThenUpdatesOneEntryAndKeepsTheRest()
    {
        Directory.CreateDirectory(_made[1]);
        Directory.CreateDirectory(_made[2]);
        var claudeConfig = Path.Combine(_made[1], "claude_desktop_config.json");
        // The existing config holds another server and an unrelated setting, both of which must
        // survive the merge.
        File.WriteAllText(claudeConfig, """{ "mcpServers": { "other": { "command": "node" } }, "globalShortcut": "Alt+Space" }""");

        McpClientRegistryService.ConfigureAll(5123);
        // A second run with a new port updates the same entry rather than adding one, which is why
        // the server count stays at two.
        McpClientRegistryService.ConfigureAll(5124);

        var claude = JsonNode.Parse(File.ReadAllText(claudeConfig))!;
        var servers = claude["mcpServers"]!.AsObject();
        Assert.Equal(2, servers.Count);
        Assert.Equal("node", (string?)servers["other"]!["command"]);
        Assert.Equal("Alt+Space", (string?)claude["globalShortcut"]);
        // The entry's last argument carries the URL with the latest port, 5124.
        Assert.Equal("http://127.0.0.1:5124/sse", (string?)servers["revit-mcp"]!["args"]!.AsArray().Last());

        // Cursor's folder had no file yet: one is written with the URL form Cursor reads.
        var cursor = JsonNode.Parse(File.ReadAllText(Path.Combine(_made[2], "mcp.json")))!;
        Assert.Equal("http://127.0.0.1:5124/sse", (string?)cursor["mcpServers"]!["revit-mcp"]!["url"]);
    }

    [Fact]
    public async Task ConfigureAllThrowsAnUnreadableConfigWhileTheAsyncFormSwallowsIt()
    {
        // A folder where the file should be cannot be read as one.
        Directory.CreateDirectory(Path.Combine(_made[1], "claude_desktop_config.json"));

        // Record.Exception returns null when nothing is thrown, and the assertion prints the
        // exception text when the type is wrong.
        var error = Record.Exception(() => McpClientRegistryService.ConfigureAll(5005));
        Assert.True(error is IOException or UnauthorizedAccessException, error?.ToString());
        // Awaited without a try block, so the test fails if the async form lets the same error
        // escape.
        await McpClientRegistryService.ConfigureAllAsync(5005);
    }

    [Fact]
    public void LaunchOfAMissingPathThrowsFileNotFound()
    {
        Assert.Throws<FileNotFoundException>(() => ExternalAppLauncher.Launch(Path.Combine(Home, "missing", "App.exe")));
    }
}
