/*
 * Wraps HTTP calls to several AI chat providers behind one client. The constructor checks the
 * provider, key and endpoint and fixes a base URI. Every public call builds its request through
 * CreateRequest, sends it with the shared HttpClient chosen for the provider, and passes the
 * response through EnsureSuccessAsync before parsing anything. GetModelsAsync follows
 * provider-specific paging cursors, TestConnectionAsync sends a tiny prompt only to confirm
 * success, and SendChatAsync trims the history, shapes a provider-specific body, then pulls the
 * reply text and token usage from that provider's response format.
 */
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using IxviVex.AI.Models;

namespace IxviVex.AI.Services;

/// <summary>Client for the model-list, connection-test and chat APIs of the supported AI providers.</summary>
public sealed class AIProviderClient
{
    /// <summary>
    /// Upper bound on how many of the newest messages SendChatAsync forwards. With six, a
    /// ten-message history sends messages 5 through 10 (one-based), or 6 through 10 when message 5
    /// is an assistant turn.
    /// </summary>
    private const int MaximumMessagesPerRequest = 6;
    /// <summary>
    /// Shared by all instances for hosted providers, with a 30-second timeout. Redirects are not
    /// followed, so a 3xx reply fails in EnsureSuccessAsync rather than being resent elsewhere.
    /// </summary>
    private static readonly HttpClient _cloudHttpClient = new(new HttpClientHandler { AllowAutoRedirect = false }) { Timeout = TimeSpan.FromSeconds(30) };
    /// <summary>
    /// Local Ollama calls get a two-minute timeout instead of 30 seconds, with redirects likewise
    /// disabled.
    /// </summary>
    private static readonly HttpClient _ollamaHttpClient = new(new HttpClientHandler { AllowAutoRedirect = false }) { Timeout = TimeSpan.FromMinutes(2) };
    /// <summary>
    /// Picks the client by provider; only Ollama uses the longer timeout.
    /// </summary>
    private HttpClient RequestClient => _provider == AIProvider.Ollama ? _ollamaHttpClient : _cloudHttpClient;
    private readonly AIProvider _provider;
    /// <summary>
    /// Stored trimmed and may be empty only for Ollama. EnsureSuccessAsync masks it in error text
    /// whenever it is non-empty.
    /// </summary>
    private readonly string _apiKey;
    /// <summary>
    /// Always ends with a slash, so relative paths append to the endpoint path instead of replacing
    /// its last segment.
    /// </summary>
    private readonly Uri _baseUri;

    /// <summary>
    /// Validates every input up front so later calls can assume a defined provider, a usable key
    /// and a well-formed base URI. A null or blank endpoint falls back to GetDefaultEndpoint.
    /// </summary>
    public AIProviderClient(AIProvider provider, string apiKey, string? endpoint = null)
    {
        // Rejects undefined integers cast to AIProvider, which the switch expressions below would
        // otherwise send to their OpenAI-style default arm.
        if (!Enum.IsDefined(provider)) throw new ArgumentOutOfRangeException(nameof(provider));
        ArgumentNullException.ThrowIfNull(apiKey);
        // Ollama alone may run without a key; CreateRequest never sends a credential header for
        // it.
        if (provider != AIProvider.Ollama && string.IsNullOrWhiteSpace(apiKey)) throw new ArgumentException("An API key is required.", nameof(apiKey));
        _provider = provider;
        _apiKey = apiKey.Trim();
        // The endpoint must be absolute. Ollama must be plain HTTP to a loopback host and every
        // other provider HTTPS. None may carry user info, a query or a fragment, since paths and
        // query strings are appended to it later.
        if (!Uri.TryCreate(string.IsNullOrWhiteSpace(endpoint) ? GetDefaultEndpoint(provider) : endpoint.Trim(), UriKind.Absolute, out var uri)
            || (provider == AIProvider.Ollama
                ? uri.Scheme != Uri.UriSchemeHttp || !uri.IsLoopback
                : uri.Scheme != Uri.UriSchemeHttps)
            || string.IsNullOrWhiteSpace(uri.Host)
            || !string.IsNullOrEmpty(uri.UserInfo)
            || !string.IsNullOrEmpty(uri.Query)
            || !string.IsNullOrEmpty(uri.Fragment))
            throw new ArgumentException(
                provider == AIProvider.Ollama
                    ? "Ollama endpoint must use HTTP on this PC (localhost or a loopback IP), without credentials, query, or fragment."
                    : "Endpoint must be an HTTPS URL without embedded credentials, query, or fragment.",
                nameof(endpoint));
        // For example, a base path /api/v1 becomes /api/v1/, so the relative path models resolves
        // to /api/v1/models rather than /api/models.
        _baseUri = new Uri(uri.ToString().TrimEnd('/') + "/", UriKind.Absolute);
    }

    /// <summary>
    /// Each loop pass fetches one page with the current cursor, appends its models and then derives
    /// the next cursor. Paging ends when no cursor is produced.
    /// </summary>
    public async Task<IReadOnlyList<AIModel>> GetModelsAsync(CancellationToken cancellationToken = default)
    {
        var models = new List<AIModel>();
        // Holds every cursor already followed, so a provider that repeats one makes the call throw
        // instead of looping forever.
        var seenCursors = new HashSet<string>(StringComparer.Ordinal);
        string? cursor = null;
        while (true)
        {
            using var request = CreateRequest(HttpMethod.Get, GetModelsPath(cursor));
            using var response = await RequestClient.SendAsync(request, cancellationToken).ConfigureAwait(false);
            await EnsureSuccessAsync(response, cancellationToken).ConfigureAwait(false);
            using var document = JsonDocument.Parse(await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false));
            string? nextCursor = null;
            if (_provider == AIProvider.Gemini)
            {
                // Gemini pages list entries under models and carry the next page token in
                // nextPageToken.
                if (document.RootElement.TryGetProperty("models", out var items))
                    foreach (var item in items.EnumerateArray())
                    {
                        if (!item.TryGetProperty("name", out var nameElement)) continue;
                        // Models that declare supportedGenerationMethods without generateContent
                        // are skipped; a model lacking that property is kept.
                        if (item.TryGetProperty("supportedGenerationMethods", out var methods)
                            && !methods.EnumerateArray().Any(method => method.GetString() == "generateContent"))
                            continue;
                        // The full name value becomes the ID, which EscapeModel later places
                        // directly into the generateContent path.
                        var id = nameElement.GetString() ?? "";
                        if (!string.IsNullOrWhiteSpace(id)) models.Add(new AIModel(id, GetDisplayName(item, id)));
                    }
                if (document.RootElement.TryGetProperty("nextPageToken", out var nextToken)) nextCursor = nextToken.GetString();
            }
            else
            {
                // The other providers return a data array whose entries carry id. Only Claude and
                // OpenRouter entries are asked for a display name; the rest show the raw ID.
                if (document.RootElement.TryGetProperty("data", out var items))
                    foreach (var item in items.EnumerateArray())
                    {
                        if (!item.TryGetProperty("id", out var idElement)) continue;
                        var id = idElement.GetString() ?? "";
                        if (!string.IsNullOrWhiteSpace(id)) models.Add(new AIModel(id, _provider is AIProvider.Claude or AIProvider.OpenRouter ? GetDisplayName(item, id) : id));
                    }

                // Paging continues only when has_more is literally true. Claude supplies the
                // cursor as last_id, OpenAI uses the last entry's id, and OpenRouter and Ollama
                // produce no cursor here.
                if (document.RootElement.TryGetProperty("has_more", out var hasMore) && hasMore.ValueKind == JsonValueKind.True)
                {
                    if (_provider == AIProvider.Claude && document.RootElement.TryGetProperty("last_id", out var claudeCursor))
                        nextCursor = claudeCursor.GetString();
                    else if (_provider == AIProvider.OpenAI
                             && document.RootElement.TryGetProperty("data", out var data)
                             && data.GetArrayLength() > 0)
                        nextCursor = data[data.GetArrayLength() - 1].GetProperty("id").GetString();
                }
            }

            // Ollama always stops after one request; for the others, an empty or missing cursor
            // ends paging.
            if (_provider == AIProvider.Ollama || string.IsNullOrWhiteSpace(nextCursor)) break;
            if (!seenCursors.Add(nextCursor)) throw new InvalidDataException("The provider returned a repeated model-list page token.");
            cursor = nextCursor;
        }
        // Sorting uses the display name only, so models sharing a name keep their page order
        // because OrderBy is stable.
        return models.OrderBy(m => m.DisplayName, StringComparer.OrdinalIgnoreCase).ToArray();
    }

    /// <summary>
    /// Completes silently when the provider accepts a tiny prompt for modelId and throws through
    /// EnsureSuccessAsync otherwise. The reply body is never read.
    /// </summary>
    public async Task TestConnectionAsync(string modelId, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(modelId)) throw new ArgumentException("Select or enter a model ID.", nameof(modelId));
        // A request capped at 16 output tokens checks key, model and endpoint together at minimal
        // cost; OpenAI takes max_completion_tokens, Gemini maxOutputTokens and the others max_tokens.
        var (path, body) = _provider switch
        {
            AIProvider.Claude => ("v1/messages", JsonSerializer.Serialize(new { model = modelId, max_tokens = 16, messages = new[] { new { role = "user", content = "Reply with OK." } } })),
            AIProvider.Gemini => ($"v1beta/{EscapeModel(modelId)}:generateContent", JsonSerializer.Serialize(new { contents = new[] { new { parts = new[] { new { text = "Reply with OK." } } } }, generationConfig = new { maxOutputTokens = 16 } })),
            AIProvider.Ollama or AIProvider.OpenRouter => (_provider == AIProvider.OpenRouter ? "chat/completions" : "v1/chat/completions", JsonSerializer.Serialize(new { model = modelId, max_tokens = 16, messages = new[] { new { role = "user", content = "Reply with OK." } } })),
            _ => ("v1/chat/completions", JsonSerializer.Serialize(new { model = modelId, max_completion_tokens = 16, messages = new[] { new { role = "user", content = "Reply with OK." } } }))
        };
        // Each provider's path here matches the one SendChatAsync uses, so a success exercises the
        // same endpoint and headers as a real chat.
        using var request = CreateRequest(HttpMethod.Post, path);
        request.Content = new StringContent(body, Encoding.UTF8, "application/json");
        using var response = await RequestClient.SendAsync(request, cancellationToken).ConfigureAwait(false);
        await EnsureSuccessAsync(response, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Sends the tail of a conversation and returns the reply text, plus token usage when the
    /// provider reports it. Messages must be non-empty, and every entry must be non-null, have a
    /// defined role and carry non-blank content.
    /// </summary>
    public async Task<AIChatResponse> SendChatAsync(
        string modelId,
        IReadOnlyList<AIChatMessage> messages,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(modelId);
        ArgumentNullException.ThrowIfNull(messages);
        if (messages.Count == 0
            || messages.Any(message =>
                message == null
                || !Enum.IsDefined(message.Role)
                || string.IsNullOrWhiteSpace(message.Content)))
            throw new ArgumentException(
                "The conversation must contain valid user or assistant messages.",
                nameof(messages));

        // Keep the newest exchanges bounded to avoid oversized API payloads.
        var requestMessages = messages.TakeLast(MaximumMessagesPerRequest).ToArray();
        
        // Remove leading assistant message if the history was sliced to start on one.
        if (requestMessages.Length > 1 && requestMessages[0].Role == AIChatRole.Assistant)
            requestMessages = requestMessages[1..];
            
        // Each provider gets its own body shape, but all four arms cap output at 1024 tokens and
        // shorten every message except the last, so the newest message always goes out whole.
        var (path, body) = _provider switch
        {
            AIProvider.Gemini => (
                $"v1beta/{EscapeModel(modelId)}:generateContent",
                JsonSerializer.Serialize(new
                {
                    contents = requestMessages.Select((m, idx) => {
                        var content = m.Content;
                        // A 1,000-character earlier message becomes its first 300 characters plus
                        // the 15-character suffix, 315 in all. The final message, at index Length
                        // - 1, is never shortened.
                        if (idx < requestMessages.Length - 1 && content.Length > 300)
                            content = content.Substring(0, 300) + "... [truncated]";
                        return new
                        {
                            role = m.Role == AIChatRole.User ? "user" : "model",
                            parts = new[] { new { text = content } }
                        };
                    }).ToArray(),
                    generationConfig = new { maxOutputTokens = 1024 }
                })),
            AIProvider.Claude => (
                "v1/messages",
                JsonSerializer.Serialize(new
                {
                    model = modelId,
                    max_tokens = 1024,
                    messages = requestMessages.Select((m, idx) => {
                        var content = m.Content;
                        if (idx < requestMessages.Length - 1 && content.Length > 300)
                            content = content.Substring(0, 300) + "... [truncated]";
                        return new
                        {
                            role = m.Role == AIChatRole.User ? "user" : "assistant",
                            content = content
                        };
                    }).ToArray()
                })),
            AIProvider.OpenRouter or AIProvider.Ollama => (
                _provider == AIProvider.OpenRouter ? "chat/completions" : "v1/chat/completions",
                JsonSerializer.Serialize(new
                {
                    model = modelId,
                    max_tokens = 1024,
                    messages = requestMessages.Select((m, idx) => {
                        var content = m.Content;
                        if (idx < requestMessages.Length - 1 && content.Length > 300)
                            content = content.Substring(0, 300) + "... [truncated]";
                        return new
                        {
                            role = m.Role == AIChatRole.User ? "user" : "assistant",
                            content = content
                        };
                    }).ToArray()
                })),
            _ => ("v1/chat/completions", JsonSerializer.Serialize(new
            {
                model = modelId,
                max_completion_tokens = 1024,
                messages = requestMessages.Select((m, idx) => {
                    var content = m.Content;
                    if (idx < requestMessages.Length - 1 && content.Length > 300)
                        content = content.Substring(0, 300) + "... [truncated]";
                    return new
                    {
                        role = m.Role == AIChatRole.User ? "user" : "assistant",
                        content = content
                    };
                }).ToArray()
            }))
        };

        using var request = CreateRequest(HttpMethod.Post, path);
        request.Content = new StringContent(body, Encoding.UTF8, "application/json");
        using var response = await RequestClient.SendAsync(request, cancellationToken).ConfigureAwait(false);
        await EnsureSuccessAsync(response, cancellationToken).ConfigureAwait(false);
        // The body is parsed only after success, so error payloads never reach the text readers.
        using var document = JsonDocument.Parse(await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false));
        // Every provider other than Claude and Gemini is read as an OpenAI-style choices array.
        var text = _provider switch
        {
            AIProvider.Claude => ReadClaudeText(document.RootElement),
            AIProvider.Gemini => ReadGeminiText(document.RootElement),
            _ => ReadOpenAICompatibleText(document.RootElement)
        };
        // A reply without usable text is an error even after a successful HTTP call, such as a
        // Claude answer holding only non-text blocks.
        if (string.IsNullOrWhiteSpace(text)) throw new InvalidDataException("The provider returned no text response.");
        // Usage is optional: null means the provider omitted it or a count was missing or invalid.
        return new AIChatResponse(text, ReadTokenUsage(document.RootElement));
    }

    /// <summary>
    /// Resolves relativePath against the slash-terminated base and adds the provider's credentials;
    /// the caller owns and disposes the returned message.
    /// </summary>
    private HttpRequestMessage CreateRequest(HttpMethod method, string relativePath)
    {
        var request = new HttpRequestMessage(method, new Uri(_baseUri, relativePath));
        // Hosted providers use their native credential header format and version contracts.
        if (_provider != AIProvider.Ollama)
            switch (_provider)
            {
                case AIProvider.Claude:
                    // TryAddWithoutValidation puts the key and version into custom headers
                    // verbatim, without format checks.
                    request.Headers.TryAddWithoutValidation("x-api-key", _apiKey);
                    request.Headers.TryAddWithoutValidation("anthropic-version", "2023-06-01");
                    break;
                case AIProvider.Gemini:
                    request.Headers.TryAddWithoutValidation("x-goog-api-key", _apiKey);
                    break;
                case AIProvider.OpenRouter:
                    // OpenRouter also gets an X-Title header naming the app, alongside the bearer
                    // token.
                    request.Headers.Authorization = new("Bearer", _apiKey);
                    request.Headers.TryAddWithoutValidation("X-Title", "IxviVex");
                    break;
                default:
                    request.Headers.Authorization = new("Bearer", _apiKey);
                    break;
            }
        return request;
    }

    /// <summary>
    /// Builds the model-list path with a page size and, on later pages, the escaped cursor under
    /// each provider's parameter name. Ollama and OpenRouter take no cursor because GetModelsAsync
    /// never pages them.
    /// </summary>
    private string GetModelsPath(string? cursor) => _provider switch
    {
        AIProvider.Claude => "v1/models?limit=1000" + (cursor == null ? "" : "&after_id=" + Uri.EscapeDataString(cursor)),
        AIProvider.Gemini => "v1beta/models?pageSize=100" + (cursor == null ? "" : "&pageToken=" + Uri.EscapeDataString(cursor)),
        AIProvider.Ollama => "v1/models",
        AIProvider.OpenRouter => "models",
        _ => "v1/models?limit=100" + (cursor == null ? "" : "&after=" + Uri.EscapeDataString(cursor))
    };

    /// <summary>Returns HTTPS defaults and a loopback HTTP default for local Ollama.</summary>
    public static string GetDefaultEndpoint(AIProvider provider) => provider switch
    {
        AIProvider.Claude => "https://api.anthropic.com",
        AIProvider.Gemini => "https://generativelanguage.googleapis.com",
        AIProvider.Ollama => "http://localhost:11434",
        AIProvider.OpenRouter => "https://openrouter.ai/api/v1",
        _ => "https://api.openai.com"
    };

    /// <summary>
    /// Tries display_name, then displayName, then name, and returns the first non-blank string. For
    /// example, a blank display_name with displayName set returns displayName; with all three
    /// missing, the caller's ID is shown.
    /// </summary>
    private static string GetDisplayName(JsonElement item, string fallback)
    {
        if (item.TryGetProperty("display_name", out var snakeCaseDisplayName) && !string.IsNullOrWhiteSpace(snakeCaseDisplayName.GetString())) return snakeCaseDisplayName.GetString()!;
        if (item.TryGetProperty("displayName", out var camelCaseDisplayName) && !string.IsNullOrWhiteSpace(camelCaseDisplayName.GetString())) return camelCaseDisplayName.GetString()!;
        if (item.TryGetProperty("name", out var name) && name.ValueKind == JsonValueKind.String && !string.IsNullOrWhiteSpace(name.GetString())) return name.GetString()!;
        return fallback;
    }
    /// <summary>
    /// Percent-encodes the ID but restores slashes, so models/a b becomes models/a%20b and stays a
    /// two-segment path while other reserved characters remain escaped.
    /// </summary>
    private static string EscapeModel(string modelId) => Uri.EscapeDataString(modelId).Replace("%2F", "/", StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// Joins with newlines the non-blank text of every block whose type is text. Missing or
    /// non-array content yields an empty string, which SendChatAsync rejects.
    /// </summary>
    private static string ReadClaudeText(JsonElement root) => !root.TryGetProperty("content", out var content) || content.ValueKind != JsonValueKind.Array
        ? ""
        : string.Join(Environment.NewLine, content.EnumerateArray()
            .Where(block => block.TryGetProperty("type", out var t) && t.GetString() == "text")
            .Select(block => block.TryGetProperty("text", out var text) ? text.GetString() : null)
            .Where(text => !string.IsNullOrWhiteSpace(text)));
    /// <summary>
    /// Reads only the first candidate and joins the non-blank text of its parts; a response with no
    /// candidates yields an empty string.
    /// </summary>
    private static string ReadGeminiText(JsonElement root) => root.TryGetProperty("candidates", out var candidates) && candidates.GetArrayLength() > 0
        && candidates[0].TryGetProperty("content", out var content)
        && content.TryGetProperty("parts", out var parts)
        ? string.Join(Environment.NewLine, parts.EnumerateArray()
            .Where(part => part.TryGetProperty("text", out _))
            .Select(part => part.GetProperty("text").GetString())
            .Where(text => !string.IsNullOrWhiteSpace(text)))
        : "";
    /// <summary>
    /// Takes the first choice's message content only when it is a string; null or any other kind
    /// gives an empty string.
    /// </summary>
    private static string ReadOpenAICompatibleText(JsonElement root) => root.TryGetProperty("choices", out var choices) && choices.GetArrayLength() > 0
        && choices[0].TryGetProperty("message", out var message)
        && message.TryGetProperty("content", out var contentElement)
        && contentElement.ValueKind == JsonValueKind.String
        ? contentElement.GetString() ?? ""
        : "";

    /// <summary>
    /// Finds the provider's usage object and its two counter names, and returns a value only when
    /// both counts are present, whole and non-negative.
    /// </summary>
    private AIChatTokenUsage? ReadTokenUsage(JsonElement root)
    {
        JsonElement usage;
        string inputTokenProperty;
        string outputTokenProperty;
        // Gemini reports promptTokenCount and candidatesTokenCount under usageMetadata; Claude
        // uses input_tokens and output_tokens, and the OpenAI-style providers use prompt_tokens
        // and completion_tokens under usage.
        if (_provider == AIProvider.Gemini)
        {
            if (!root.TryGetProperty("usageMetadata", out usage)) return null;
            inputTokenProperty = "promptTokenCount";
            outputTokenProperty = "candidatesTokenCount";
        }
        else
        {
            if (!root.TryGetProperty("usage", out usage)) return null;
            (inputTokenProperty, outputTokenProperty) = _provider switch
            {
                AIProvider.Claude => ("input_tokens", "output_tokens"),
                AIProvider.OpenAI or AIProvider.Ollama or AIProvider.OpenRouter => ("prompt_tokens", "completion_tokens"),
                _ => throw new InvalidOperationException($"Token usage is not mapped for provider {_provider}.")
            };
        }

        return usage.ValueKind == JsonValueKind.Object
            && TryReadTokenCount(usage, inputTokenProperty, out var inputTokens)
            && TryReadTokenCount(usage, outputTokenProperty, out var outputTokens)
                ? new AIChatTokenUsage(inputTokens, outputTokens)
                : null;
    }

    /// <summary>
    /// Accepts only whole, non-negative numbers that fit in a long. For example, 12.5 fails
    /// TryGetInt64 and -3 fails the sign check, so both return false.
    /// </summary>
    private static bool TryReadTokenCount(JsonElement element, string propertyName, out long tokenCount)
    {
        // Set first because the out parameter must hold a value even when TryGetProperty fails
        // early.
        tokenCount = 0;
        return element.TryGetProperty(propertyName, out var value)
            && value.ValueKind == JsonValueKind.Number
            && value.TryGetInt64(out tokenCount)
            && tokenCount >= 0;
    }

    /// <summary>
    /// Returns on any 2xx status. Otherwise it reads the body, extracts error.message or the raw
    /// error value when the body is JSON, and throws HttpRequestException carrying the status code.
    /// </summary>
    private async Task EnsureSuccessAsync(HttpResponseMessage response, CancellationToken cancellationToken)
    {
        if (response.IsSuccessStatusCode) return;
        var content = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
        string detail = "";
        try
        {
            // A non-JSON body, such as an HTML error page, lands in the catch with a generic
            // detail. A JSON body without an error property leaves the detail empty.
            using var document = JsonDocument.Parse(content);
            if (document.RootElement.TryGetProperty("error", out var error))
                detail = error.ValueKind == JsonValueKind.Object && error.TryGetProperty("message", out var msg) ? msg.GetString() ?? "" : error.ToString();
        }
        catch (JsonException) { detail = "The endpoint returned an unreadable error response."; }
        // Masks any exact occurrence of the key in case the provider echoes it back in the error
        // text.
        if (_apiKey.Length > 0) detail = detail.Replace(_apiKey, "[hidden]", StringComparison.Ordinal);
        // Caps the detail at 300 characters after masking, so a cut cannot leave part of the key
        // exposed.
        if (detail.Length > 300) detail = detail[..300];
        // Trim drops the trailing space when the detail is empty. The status code is also passed
        // as a property for callers to inspect.
        throw new HttpRequestException($"Provider request failed ({(int)response.StatusCode} {response.ReasonPhrase}). {detail}".Trim(), null, response.StatusCode);
    }
}
