using System.Text;
using IxviVex.AI.Models;
using IxviVex.AI.Storage;
using Xunit;

namespace IxviVex.Tests;

/// <summary>AISettingsStore: settings.json and the per-provider key files under the test HOME.</summary>
public sealed class SettingsStoreTests
{
    private static readonly string Folder = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Miverel", "IxviVex");

    [Fact]
    public void SettingsRoundTripAndTheLegacyAppPathJoinsTheListOnce()
    {
        var settings = new AIConnectionSettings { Provider = AIProvider.Gemini, IsDarkChatTheme = false };
        settings.SetProfile(new AIProviderProfile { Provider = AIProvider.Gemini, ModelId = "models/gemini-2.5-flash", Endpoint = "https://localhost:8443/gemini" });
        settings.ExternalApps.Add(new ExternalAppShortcut { Name = "Claude", Path = "/opt/apps/claude" });
        AISettingsStore.Save(settings);

        AIConnectionSettings loaded = AISettingsStore.Load();
        Assert.Equal((AIProvider.Gemini, false), (loaded.Provider, loaded.IsDarkChatTheme));
        Assert.Equal(("models/gemini-2.5-flash", "https://localhost:8443/gemini"),
            (loaded.GetProfile(AIProvider.Gemini).ModelId, loaded.GetProfile(AIProvider.Gemini).Endpoint));
        Assert.Equal("/opt/apps/claude", Assert.Single(loaded.ExternalApps).Path);

        // Older settings kept one app path. It joins the list, named after the file, and a shortcut
        // with a blank name is dropped.
        string path = Path.Combine(Folder, "settings.json");
        File.WriteAllText(path, """
            { "Provider": "Claude", "ExternalAppPath": "/opt/apps/ChatGPT.exe",
              "ExternalApps": [ { "Id": "1", "Name": "", "Path": "/opt/apps/x" }, { "Id": "2", "Name": "Claude", "Path": "/opt/apps/claude" } ] }
            """);
        AIConnectionSettings migrated = AISettingsStore.Load();
        Assert.Equal(["Claude", "ChatGPT"], migrated.ExternalApps.Select(app => app.Name));
        Assert.Null(migrated.ExternalAppPath);

        // Once saved, the legacy field is gone, so the migration does not run again.
        AISettingsStore.Save(migrated);
        Assert.DoesNotContain("ExternalAppPath", File.ReadAllText(path));
        Assert.Equal(2, AISettingsStore.Load().ExternalApps.Count);
    }

    [Fact]
    public void AnApiKeyIsStoredEncryptedAndOneThatDoesNotDecryptReadsAsNone()
    {
        AISettingsStore.SaveApiKey(AIProvider.Claude, "sk-ant-secret");
        string path = Path.Combine(Folder, "claude.key");
        Assert.DoesNotContain("sk-ant-secret", Encoding.UTF8.GetString(File.ReadAllBytes(path)));
        Assert.Equal("sk-ant-secret", AISettingsStore.LoadApiKey(AIProvider.Claude));

        // A key file from another user or profile fails to decrypt; the user is asked for a new key.
        byte[] encrypted = File.ReadAllBytes(path);
        encrypted[^1] ^= 0xFF;
        File.WriteAllBytes(path, encrypted);
        Assert.Null(AISettingsStore.LoadApiKey(AIProvider.Claude));
    }
}
