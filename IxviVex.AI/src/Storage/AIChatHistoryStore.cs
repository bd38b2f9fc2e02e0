/*
 * Keeps each chat conversation as its own encrypted JSON file, named by its GUID in compact "N"
 * form. Save validates and serializes a conversation, protects it with DPAPI for the current user,
 * and writes it through a temporary file. LoadAll decrypts the files, skips any that fail, repairs
 * message lists and sorts the result. Delete and Clear remove files, and each plaintext byte
 * buffer is wiped after use.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization.Metadata;
using IxviVex.AI.Models;

namespace IxviVex.AI.Storage;

/// <summary>
/// Stores chat-history files in the current Windows user's protected local AppData profile.
/// History files are encrypted for the current Windows user.
/// Credential-like text may be present because users can submit it in a prompt.
/// </summary>
public sealed class AIChatHistoryStore
{
	private static readonly string _folder = Path.Combine(
		Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
		"Miverel", "IxviVex", "ChatHistory");
	private static readonly JsonSerializerOptions _jsonOptions = CreateJsonOptions();

	public IReadOnlyList<ChatConversation> LoadAll()
	{
		if (!Directory.Exists(_folder)) return [];

		var results = new List<ChatConversation>();
		// Only top-level "*.chat" files are read; leftover temporary files end in ".tmp" and are
		// not matched.
		foreach (string file in Directory.EnumerateFiles(_folder, "*.chat", SearchOption.TopDirectoryOnly))
		{
			try
			{
				byte[] protectedBytes = File.ReadAllBytes(file);
				// Throws CryptographicException when the file was protected by another user or is
				// damaged; the catch below then skips just this file.
				byte[] plainBytes = ProtectedData.Unprotect(protectedBytes, optionalEntropy: null, DataProtectionScope.CurrentUser);
				try
				{
					ChatConversation? conversation = JsonSerializer.Deserialize<ChatConversation>(plainBytes, _jsonOptions);
					// A conversation is kept only with an "N"-form GUID Id, a defined provider and
					// a non-null message list; anything else is silently left out.
					if (conversation is not null
						&& Guid.TryParseExact(conversation.Id, "N", out _)
						&& Enum.IsDefined(conversation.Provider)
						&& conversation.Messages is not null)
					{
						// Drop unreadable messages and give empty messages a placeholder text.
						for (int i = conversation.Messages.Count - 1; i >= 0; i--)
						{
							// The loop runs from the end so RemoveAt does not shift messages not
							// yet visited: for [A, null, B], index 2 keeps B, index 1 removes the
							// null and index 0 keeps A.
							AIChatMessage? message = conversation.Messages[i];
							if (message is null || !Enum.IsDefined(message.Role))
								conversation.Messages.RemoveAt(i);
							else if (string.IsNullOrWhiteSpace(message.Content))
								conversation.Messages[i] = message with { Content = "(No response)" };
						}
						// A conversation whose messages were all removed is still returned, with
						// an empty list.
						results.Add(conversation);
					}
				}
				finally
				{
					// Clear the decrypted plaintext buffer.
					CryptographicOperations.ZeroMemory(plainBytes);
				}
			}
			catch (Exception ex) when (ex is CryptographicException or JsonException or IOException or UnauthorizedAccessException)
			{
				// Ignore files from another Windows user or corrupted local data.
			}
		}

		// Pinned conversations stay visible before the regular recent conversations.
		return [.. results.OrderByDescending(conversation => conversation.IsPinned)
			.ThenByDescending(conversation => conversation.UpdatedUtc)];
	}

	public void Save(ChatConversation conversation)
	{
		ArgumentNullException.ThrowIfNull(conversation);
		// Only the "N" format (32 hex digits, no hyphens) passes, the same form LoadAll and Delete
		// expect, so the saved file can be found again.
		if (!Guid.TryParseExact(conversation.Id, "N", out Guid id))
			throw new ArgumentException("Conversation ID must be a GUID.", nameof(conversation));
		if (!Enum.IsDefined(conversation.Provider))
			throw new ArgumentOutOfRangeException(nameof(conversation), "Conversation provider is invalid.");

		Directory.CreateDirectory(_folder);
		byte[] plainBytes = JsonSerializer.SerializeToUtf8Bytes(conversation, _jsonOptions);
		try
		{
			byte[] protectedBytes = ProtectedData.Protect(plainBytes, optionalEntropy: null, DataProtectionScope.CurrentUser);
			WriteAtomically(Path.Combine(_folder, $"{id:N}.chat"), protectedBytes);
		}
		finally
		{
			// Clear the temporary plaintext buffer.
			CryptographicOperations.ZeroMemory(plainBytes);
		}
	}

	public bool Delete(string conversationId)
	{
		if (!Guid.TryParseExact(conversationId, "N", out Guid id))
			throw new ArgumentException("Conversation ID must be a GUID.", nameof(conversationId));

		string path = Path.Combine(_folder, $"{id:N}.chat");
		// A missing file returns false instead of throwing, so deleting an unsaved or already
		// deleted conversation just reports false.
		if (!File.Exists(path)) return false;
		File.Delete(path);
		return true;
	}

	public void Clear()
	{
		if (!Directory.Exists(_folder)) return;

		foreach (string file in Directory.EnumerateFiles(_folder, "*.chat", SearchOption.TopDirectoryOnly))
			File.Delete(file);
	}

	/// <summary>
	/// Enums are written by name, and the JSON is not indented.
	/// </summary>
	private static JsonSerializerOptions CreateJsonOptions() =>
		new()
		{
			WriteIndented = false,
			TypeInfoResolver = new DefaultJsonTypeInfoResolver(),
			Converters = { new System.Text.Json.Serialization.JsonStringEnumConverter() }
		};


	/// <summary>
	/// The contents go to a uniquely named temporary file next to the target, which is then moved
	/// over it, so a failed write leaves the previous file in place. The finally deletes the
	/// temporary file only when the move did not happen.
	/// </summary>
	private static void WriteAtomically(string path, byte[] contents)
	{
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
