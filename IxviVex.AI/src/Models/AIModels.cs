/*
 * Data types for a chat client that talks to several AI providers: messages and replies with
 * optional token counts, per-provider settings, saved conversations, usage records and external
 * app shortcuts. AIConnectionSettings keeps one profile list; SetProfile replaces any stored
 * profile for the same provider. GetProfile returns a fresh default when none is stored, without
 * adding it. Members marked JsonIgnore are left out of JSON output.
 */
using System.Text.Json.Serialization;

namespace IxviVex.AI.Models;

public enum AIChatRole
{
    User,
    Assistant
}

public sealed record AIChatMessage(AIChatRole Role, string Content, DateTimeOffset CreatedUtc)
{
    /// <summary>
    /// Both factories stamp the message with the current UTC time.
    /// </summary>
    public static AIChatMessage User(string content) => new(AIChatRole.User, content, DateTimeOffset.UtcNow);

    public static AIChatMessage Assistant(string content) => new(AIChatRole.Assistant, content, DateTimeOffset.UtcNow);
}

public sealed record AIChatResponse(string Text, AIChatTokenUsage? TokenUsage = null);

public sealed record AIChatTokenUsage(long InputTokens, long OutputTokens);

public enum AIProvider
{
    OpenAI,
    Claude,
    Gemini,
    Ollama,
    OpenRouter
}

public sealed class AIConnectionSettings
{
    public AIProvider Provider { get; set; } = AIProvider.Claude;

    public bool IsDarkChatTheme { get; set; } = true;

    public List<AIProviderProfile> Profiles { get; set; } = [];

    public List<ExternalAppShortcut> ExternalApps { get; set; } = [];

    /// <summary>
    /// Omitted from JSON output when null, so it is only written when it holds a value.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? ExternalAppPath { get; set; }

    public AIProviderProfile GetProfile(AIProvider provider)
    {
        // The ??= repairs a list left null, for example by JSON holding "Profiles": null. A
        // default profile returned here is not stored; callers must pass it to SetProfile to keep
        // changes.
        return (Profiles ??= []).FirstOrDefault(profile => profile.Provider == provider) ?? new AIProviderProfile { Provider = provider };
    }

    public void SetProfile(AIProviderProfile profile)
    {
        (Profiles ??= []).RemoveAll(existing => existing.Provider == profile.Provider);
        // Removing before adding moves a replaced profile to the end of the list.
        Profiles.Add(profile);
    }
}

public sealed class AIProviderProfile
{
    public AIProvider Provider { get; set; }

    public string ModelId { get; set; } = "";

    public string Endpoint { get; set; } = "";
}

public sealed record AIModel(string Id, string DisplayName)
{
    public override string ToString() => DisplayName;
}

public sealed class ChatConversation
{
    /// <summary>
    /// The "N" format gives 32 hex digits without hyphens; each new instance gets its own Id unless
    /// deserialization overwrites it.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N");

    public string Title { get; set; } = "New chat";

    public AIProvider Provider { get; set; }

    public string ModelId { get; set; } = "";

    public DateTimeOffset CreatedUtc { get; set; } = DateTimeOffset.UtcNow;

    public DateTimeOffset UpdatedUtc { get; set; } = DateTimeOffset.UtcNow;

    [JsonIgnore]
    public DateTime UpdatedLocal => UpdatedUtc.LocalDateTime;

    [JsonIgnore]
    public string UpdatedLocalText => UpdatedUtc.ToLocalTime().ToString("MMM d, h:mm tt");

    public bool IsPinned { get; set; }

    public List<AIChatMessage> Messages { get; set; } = [];
}

public sealed record AIUsageRecord(
    DateTimeOffset RecordedUtc,
    AIProvider Provider,
    string ModelId,
    long InputTokens,
    long OutputTokens,
    string? ConversationId);

public sealed class ExternalAppShortcut
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");

    public string Name { get; set; } = "";

    public string Path { get; set; } = "";
}
