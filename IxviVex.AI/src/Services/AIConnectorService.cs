/*
 * Sends a chat request to the chosen AI provider by checking the arguments, reading that
 * provider's saved profile and API key, and passing them to a new AIProviderClient for the call.
 */
using IxviVex.AI.Models;
using IxviVex.AI.Storage;

namespace IxviVex.AI.Services;

public static class AIConnectorService
{
	public static async Task<AIChatResponse> SendChatAsync(
		AIProvider provider,
		string modelId,
		IReadOnlyList<AIChatMessage> messages,
		CancellationToken cancellationToken = default)
	{
		if (!Enum.IsDefined(provider)) throw new ArgumentOutOfRangeException(nameof(provider));
		ArgumentException.ThrowIfNullOrWhiteSpace(modelId);
		ArgumentNullException.ThrowIfNull(messages);

		// The endpoint is resolved from the selected provider so each gateway keeps separate keys and URLs.
		AIProviderProfile profile = AISettingsStore.Load().GetProfile(provider);
		// Ollama runs without a key. For other providers, a missing or unreadable key file gives
		// null, which becomes an empty string so the check below rejects it.
		string apiKey = provider == AIProvider.Ollama ? "" : AISettingsStore.LoadApiKey(provider) ?? "";
		if (provider != AIProvider.Ollama && string.IsNullOrWhiteSpace(apiKey))
		{
			throw new InvalidOperationException("Save an API key in AI Connector Settings before sending a prompt.");
		}

		AIProviderClient client = new(provider, apiKey, profile.Endpoint);
		return await client.SendChatAsync(modelId, messages, cancellationToken).ConfigureAwait(false);
	}
}
