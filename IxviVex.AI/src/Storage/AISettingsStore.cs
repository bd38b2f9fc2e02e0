using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;
using IxviVex.AI.Models;

namespace IxviVex.AI.Storage;

/// <summary>
/// Stores AI connector settings as JSON and provider API keys encrypted for the current Windows user in local AppData.
/// </summary>
public static class AISettingsStore
{
	/// <summary>
	/// Settings and key files share this folder, one level above ChatHistory.
	/// </summary>
	private static readonly string _folder = Path.Combine(
		Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
		"Miverel", "IxviVex");

	private static readonly string _settingsPath = Path.Combine(_folder, "settings.json");
	private static readonly JsonSerializerOptions _jsonOptions = CreateJsonOptions();

	private static JsonSerializerOptions CreateJsonOptions() =>
		new()
		{
			WriteIndented = true,
			TypeInfoResolver = new DefaultJsonTypeInfoResolver(),
			Converters = { new System.Text.Json.Serialization.JsonStringEnumConverter() }
		};

	/// <summary>
	/// A missing file, null JSON, an undefined provider, malformed JSON or an IO error all yield
	/// default settings rather than throwing.
	/// </summary>
	public static AIConnectionSettings Load()
	{
		if (!File.Exists(_settingsPath)) return new AIConnectionSettings();

		try
		{
			AIConnectionSettings? settings = JsonSerializer.Deserialize<AIConnectionSettings>(File.ReadAllText(_settingsPath), _jsonOptions);
			if (settings is null || !Enum.IsDefined(settings.Provider)) return new AIConnectionSettings();

			// Migrate the original one-path configuration into the multi-application list once.
			settings.Profiles ??= [];
			// Shortcuts missing an Id, Name or Path are discarded on every load, and null lists
			// become empty.
			settings.ExternalApps = (settings.ExternalApps ?? [])
				.Where(app => app is not null
					&& !string.IsNullOrWhiteSpace(app.Id)
					&& !string.IsNullOrWhiteSpace(app.Name)
					&& !string.IsNullOrWhiteSpace(app.Path))
				.ToList();
			// The legacy single path is added only when no shortcut already has it, compared
			// case-insensitively.
			if (!string.IsNullOrWhiteSpace(settings.ExternalAppPath)
				&& !settings.ExternalApps.Any(app => string.Equals(app.Path, settings.ExternalAppPath, StringComparison.OrdinalIgnoreCase)))
			{
				string path = settings.ExternalAppPath.Trim();
				ExternalAppShortcut shortcut = new() { Name = Path.GetFileNameWithoutExtension(path), Path = path };
				// Falls back when there is no name part. For example, ".exe" gives "" without the
				// extension, so ".exe" itself is used.
				if (string.IsNullOrWhiteSpace(shortcut.Name)) shortcut.Name = Path.GetFileName(path);
				settings.ExternalApps.Add(shortcut);
			}
			// Clearing the legacy field makes the migration run once, but only after the caller
			// saves these settings.
			settings.ExternalAppPath = null;
			return settings;
		}
		catch (JsonException)
		{
			return new AIConnectionSettings();
		}
		catch (IOException)
		{
			return new AIConnectionSettings();
		}
	}

	public static void Save(AIConnectionSettings settings)
	{
		ArgumentNullException.ThrowIfNull(settings);
		Directory.CreateDirectory(_folder);
		// settings.json is written as plain indented JSON. Only the API keys are encrypted.
		WriteAtomically(_settingsPath, JsonSerializer.Serialize(settings, _jsonOptions));
	}

	/// <summary>
	/// Returns null for an undefined provider, a missing file, a blank stored value or a file this
	/// user cannot decrypt.
	/// </summary>
	public static string? LoadApiKey(AIProvider provider)
	{
		if (!Enum.IsDefined(provider)) return null;

		string path = GetKeyPath(provider);
		if (!File.Exists(path)) return null;

		try
		{
			byte[] encrypted = File.ReadAllBytes(path);
			byte[] plain = ProtectedData.Unprotect(encrypted, optionalEntropy: null, DataProtectionScope.CurrentUser);

			try
			{
				string value = Encoding.UTF8.GetString(plain);
				return string.IsNullOrWhiteSpace(value) ? null : value;
			}
			finally
			{
				// The key is still a string; this clears only the temporary byte buffer, not the returned key.
				CryptographicOperations.ZeroMemory(plain);
			}
		}
		catch (CryptographicException)
		{
			// The file cannot be used by this Windows user/profile; require the user to enter a new key.
			return null;
		}
		catch (IOException)
		{
			return null;
		}
	}

	public static void SaveApiKey(AIProvider provider, string apiKey)
	{
		if (!Enum.IsDefined(provider))
			throw new ArgumentOutOfRangeException(nameof(provider));
		ArgumentException.ThrowIfNullOrWhiteSpace(apiKey);

		Directory.CreateDirectory(_folder);

		byte[] plain = Encoding.UTF8.GetBytes(apiKey);
		try
		{
			byte[] encrypted = ProtectedData.Protect(plain, optionalEntropy: null, DataProtectionScope.CurrentUser);
			WriteAtomically(GetKeyPath(provider), encrypted);
		}
		finally
		{
			// The caller's string cannot be changed, but this temporary byte buffer can be wiped.
			CryptographicOperations.ZeroMemory(plain);
		}
	}

	/// <summary>
	/// One file per provider, named from the enum member in lowercase; for example, Ollama gives
	/// "ollama.key". Renaming a member leaves its old key file unread.
	/// </summary>
	private static string GetKeyPath(AIProvider provider) =>
		Path.Combine(_folder, provider.ToString().ToLowerInvariant() + ".key");

	private static void WriteAtomically(string path, string contents)
	{
		WriteAtomically(path, Encoding.UTF8.GetBytes(contents));
	}

	private static void WriteAtomically(string path, byte[] contents)
	{
		// Write to a temporary file first so an interrupted write cannot truncate the usable file.
		string temporaryPath = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
		try
		{
			File.WriteAllBytes(temporaryPath, contents);
			File.Move(temporaryPath, path, overwrite: true);
		}
		finally
		{
			if (File.Exists(temporaryPath)) File.Delete(temporaryPath);
		}
	}
}
