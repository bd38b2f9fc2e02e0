using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace IxviVex.Commands.Services
{
    /// <summary>
    /// Points the installed MCP clients at the add-in's server by writing one entry into each
    /// client's own configuration file; the clients read it when they start.
    /// </summary>
    public static class McpClientRegistryService
    {
        /// <summary>
        /// The one entry this add-in owns in each file; it is replaced on every run so a changed
        /// port replaces the old one instead of adding a second entry.
        /// </summary>
        private const string ServerName = "revit-mcp";

        // The start-up task and the Apps window may configure at the same time; one writer at a
        // time keeps one from overwriting the other's half-read file.
        private static readonly object Gate = new();
        private static readonly JsonSerializerOptions WriteOptions = new() { WriteIndented = true };

        /// <summary>
        /// Only clients whose configuration folder exists are written, so nothing is created for an
        /// app that was never installed; DoNotVerify keeps the folder paths absolute even where the
        /// OS has not made the parent folder. I/O and access errors reach the caller.
        /// </summary>
        public static void ConfigureAll(int port)
        {
            var url = $"http://127.0.0.1:{port}/sse";
            var appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.DoNotVerify);
            var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile, Environment.SpecialFolderOption.DoNotVerify);
            lock (Gate)
            {
                // Claude Desktop starts only stdio servers from its file, so it reaches the SSE
                // endpoint through the mcp-remote bridge, which npx fetches on first use.
                Configure(Path.Combine(appData, "Claude"), "claude_desktop_config.json",
                    new JsonObject { ["command"] = "npx", ["args"] = new JsonArray("-y", "mcp-remote", url) });
                // Cursor connects to a URL itself.
                Configure(Path.Combine(home, ".cursor"), "mcp.json",
                    new JsonObject { ["url"] = url });
            }
        }

        /// <summary>
        /// Runs on the thread pool and swallows every failure: callers do not wait for it, and a
        /// client left unconfigured is written again on the next start or Detect.
        /// </summary>
        public static Task ConfigureAllAsync(int port)
        {
            return Task.Run(() =>
            {
                try
                {
                    ConfigureAll(port);
                }
                catch
                {
                }
            });
        }

        private static void Configure(string folder, string fileName, JsonObject entry)
        {
            if (!Directory.Exists(folder))
                return;

            var path = Path.Combine(folder, fileName);
            JsonNode? root = new JsonObject();
            if (File.Exists(path))
            {
                var text = File.ReadAllText(path);
                try
                {
                    if (!string.IsNullOrWhiteSpace(text))
                        root = JsonNode.Parse(text);
                }
                catch (JsonException)
                {
                    return;
                }
            }
            // A file that does not parse, or is not a JSON object, is left as it is: rewriting it
            // would lose what the user keeps there.
            if (root is not JsonObject config)
                return;

            if (config["mcpServers"] is not JsonObject servers)
                config["mcpServers"] = servers = new JsonObject();
            servers[ServerName] = entry;
            File.WriteAllText(path, config.ToJsonString(WriteOptions));
        }
    }
}
