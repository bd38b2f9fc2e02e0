/*
 * Keeps a growing list of token-usage records in a single DPAPI-protected JSON file for the
 * current user. Record validates its input, then under a process-wide lock loads the whole list,
 * appends one entry and rewrites the file through a temporary file. LoadAll returns a copy of the
 * list, and Clear deletes the file. LoadState rejects the whole file when any entry is malformed,
 * so a bad file makes LoadAll and Record throw instead of being overwritten.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization.Metadata;
using IxviVex.AI.Models;

namespace IxviVex.AI.Storage;

/// <summary>
/// Stores local AI usage totals for the current Windows user.
/// </summary>
public sealed class AIUsageStore
{
	/// <summary>
	/// Serializes the load-append-save sequence within this process, so two concurrent Record calls
	/// cannot both read the old list and lose an entry.
	/// </summary>
	private static readonly object SyncRoot = new();
	private static readonly string _path = Path.Combine(
		Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
		"Miverel", "IxviVex", "Usage", "usage.dat");
	private static readonly JsonSerializerOptions _jsonOptions = CreateJsonOptions();

	public IReadOnlyList<AIUsageRecord> LoadAll()
	{
		// ToArray hands out a new array, so callers do not hold the list that Record changes.
		lock (SyncRoot) return LoadState().Records.ToArray();
	}

	public void Record(string conversationId, AIProvider provider, string modelId, AIChatTokenUsage usage)
	{
		if (!Guid.TryParseExact(conversationId, "N", out _))
			throw new ArgumentException("Conversation ID must be a GUID.", nameof(conversationId));
		if (!Enum.IsDefined(provider)) throw new ArgumentOutOfRangeException(nameof(provider));
		ArgumentException.ThrowIfNullOrWhiteSpace(modelId);
		ArgumentNullException.ThrowIfNull(usage);
		// Zero counts are allowed; only negatives are rejected.
		if (usage.InputTokens < 0 || usage.OutputTokens < 0)
			throw new ArgumentOutOfRangeException(nameof(usage), "Token counts cannot be negative.");

		AIUsageRecord record = new(
			DateTimeOffset.UtcNow,
			provider,
			modelId,
			usage.InputTokens,
			usage.OutputTokens,
			conversationId);
		lock (SyncRoot)
		{
			UsageState state = LoadState();
			state.Records.Add(record);
			SaveState(state);
		}
	}

	public void Clear()
	{
		lock (SyncRoot)
		{
			if (File.Exists(_path)) File.Delete(_path);
		}
	}

	private static UsageState LoadState()
	{
		if (!File.Exists(_path)) return new UsageState();
		byte[] protectedBytes = File.ReadAllBytes(_path);
		// A CryptographicException from Unprotect is not caught here and reaches the caller of
		// LoadAll or Record.
		byte[] plainBytes = ProtectedData.Unprotect(protectedBytes, optionalEntropy: null, DataProtectionScope.CurrentUser);
		try
		{
			UsageState? state = JsonSerializer.Deserialize<UsageState>(plainBytes, _jsonOptions);
			if (state?.Records is null || state.Records.Any(record => record is null))
				throw new InvalidDataException("The local AI usage history is invalid.");
			// Entries whose RecordedUtc equals DateTimeOffset.MinValue, the default when the value
			// is absent, are dropped quietly rather than failing the load.
			List<AIUsageRecord> records = state.Records
				.Where(record => record.RecordedUtc != DateTimeOffset.MinValue)
				.ToList();
			// A null ConversationId is accepted; a non-null one must be an "N"-form GUID, like the
			// ids Record accepts.
			if (records.Any(record =>
				!Enum.IsDefined(record.Provider)
				|| string.IsNullOrWhiteSpace(record.ModelId)
				|| record.InputTokens < 0
				|| record.OutputTokens < 0
				|| (record.ConversationId is not null && !Guid.TryParseExact(record.ConversationId, "N", out _))))
			{
				throw new InvalidDataException("The local AI usage history is invalid.");
			}
			return new UsageState { Records = records };
		}
		catch (JsonException ex)
		{
			throw new InvalidDataException("The local AI usage history could not be read.", ex);
		}
		finally
		{
			CryptographicOperations.ZeroMemory(plainBytes);
		}
	}

	private static void SaveState(UsageState state)
	{
		string? folder = Path.GetDirectoryName(_path);
		if (string.IsNullOrWhiteSpace(folder))
			throw new InvalidOperationException("Could not determine the AI usage data folder.");
		Directory.CreateDirectory(folder);
		byte[] plainBytes = JsonSerializer.SerializeToUtf8Bytes(state, _jsonOptions);
		try
		{
			byte[] protectedBytes = ProtectedData.Protect(plainBytes, optionalEntropy: null, DataProtectionScope.CurrentUser);
			// The temporary file is written first and then moved over usage.dat, so an interrupted
			// write keeps the previous file.
			string temporaryPath = _path + "." + Guid.NewGuid().ToString("N") + ".tmp";
			try
			{
				File.WriteAllBytes(temporaryPath, protectedBytes);
				File.Move(temporaryPath, _path, overwrite: true);
			}
			finally
			{
				if (File.Exists(temporaryPath)) File.Delete(temporaryPath);
			}
		}
		finally
		{
			CryptographicOperations.ZeroMemory(plainBytes);
		}
	}

	private static JsonSerializerOptions CreateJsonOptions() =>
		new()
		{
			TypeInfoResolver = new DefaultJsonTypeInfoResolver(),
			Converters = { new System.Text.Json.Serialization.JsonStringEnumConverter() }
		};

	private sealed class UsageState
	{
		public List<AIUsageRecord> Records { get; set; } = [];
	}
}
