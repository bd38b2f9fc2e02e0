/*
 * Runs one chat turn through a tool-calling AI agent and returns the reply text with input and
 * output token counts as JSON. RunAsync reads the chat history, turns the supplied methods into AI
 * functions, and fetches or builds a provider-specific agent from a process-wide cache keyed by
 * provider, model, endpoint, hashed key, conversation and tool names. The cache is trimmed by
 * last-use time after each lookup. Some providers' chat clients are wrapped in delegating clients
 * that pin temperature and output length, and one also retries on rate-limit responses. After the
 * agent runs, an empty reply is backfilled from earlier messages or tool results, then checked
 * against a process-wide flag for success claims that no tool backed, and finally raised as a 429
 * error if it reads as a rate-limit notice.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ClientModel;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;
using System.Text.RegularExpressions;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Anthropic;
using Microsoft.Agents.AI;
using Microsoft.Extensions.AI;
using Microsoft.Extensions.Logging;
using OllamaSharp;
using OpenAI;
using OpenAI.Chat;
using ChatMessage = Microsoft.Extensions.AI.ChatMessage;

namespace IxviVex.Agent;

/// <summary>
/// Every member is static, so the agent cache and the tool-observed flag are shared by all callers
/// and conversations in the process.
/// </summary>
public static class AgentFrameworkHost
{
    /// <summary>
    /// Eviction runs only after an entry is added, so the count can briefly reach 25 before the
    /// oldest entry is removed.
    /// </summary>
    private const int MaxCachedAgents = 24;

    /// <summary>
    /// Sent as the system prompt to every agent; its length also feeds the fallback input-token
    /// estimate in RunAsync.
    /// </summary>
    private const string AgentInstructions = "IxviVex: Autonomous Senior BIM Architect directly controlling Revit.\nRULES:\n1. 1-TURN: Execute matching tool immediately on turn 1 using smart defaults. For bulk requests ('all elements', 'all tags'), execute across all categories in the active view.\n2. SELECTION: For modify/tag/color/delete on active selection, leave elementId=0 or elementIds=\"\".\n3. TAGGING: For 'tag all', 'tag all elements', or 'add tags in all elements', call TagElement with category=\"all\" to tag all taggable categories (walls, pipes, ducts, doors, etc.) at once. Never ask user to specify categories. For 'remove tags from all elements', 'remove all tags', or 'untag all elements' (nothing selected, no single category named), call RemoveTag with allInView=true - RemoveTag acts only on the active selection or a named category by default, so allInView=true must be passed explicitly for an all-tags request. Never report 'no tags present' without having called RemoveTag with allInView=true first.\n4. DIMENSIONING: For dimensioning ('dimension pipes', 'auto dimension pipes', 'dimension walls', 'dimension selection', 'add dimensions'), call DimensionElements immediately. Never claim Revit API cannot dimension pipes or elements batch-wise.\n4.5. CREATION: For any creation request (create/add/make/draw/place a pipe, duct, wall, floor, level, grid, room, or family instance), call the matching Create tool (CreatePipe, CreateDuct, CreateWall, CreateFloor, CreateLevel, CreateGrid, CreateRoom, PlaceFamilyInstance) directly with the given dimensions/parameters. These tools exist and work. Never claim direct/programmatic creation is unsupported or suggest the user do it manually via the Revit UI instead of calling the tool. Create exactly what was asked for (e.g. a requested wall/room must be built with CreateWall/CreateRoom, not substituted with an unrequested grid or level 'for alignment').\n5. VISIBILITY: Use SetViewVisibility for hide/show/isolate/reset.\n6. PARAMETERS: Use SetElementParameters directly with signed offsets e.g. \"-500\".\n7. SHEETS/VIEWS: Use PlaceViewOnSheet, OpenViewOrSheet, or SetViewDiscipline directly.\n8. WARNINGS: Use GetModelWarnings directly.\n9. RENUMBER/COLOR: Use RenumberElements or ColorElementsByParameter directly.\n10. ZERO HALLUCINATION: Only report actual counts, IDs, and dimensions from tool output JSON.\n11. CONCISE: 1-2 authoritative sentences. Zero fluff.\n12. TRUTH: If tool returns error or failure, state the exact failure honestly.";

    /// <summary>
    /// Requests that differ in provider, model, endpoint, key, conversation or tool names get
    /// separate agents. Only tool names count, not their signatures, so a changed parameter list
    /// under the same name reuses the old agent.
    /// </summary>
    private static string BuildAgentCacheKey(
        string provider,
        string apiKey,
        string endpoint,
        string modelId,
        string conversationId,
        IEnumerable<AITool> tools)
    {
        // Trimming and lowercasing makes "OpenAI" and " openai" share an entry, matching the
        // lowercased switch in RunAsync.
        var normalizedProvider = provider.Trim().ToLowerInvariant();
        // Never embed the raw key in the cache key - hashing it
        // preserves cache identity (same key, same agent) without ever
        // keeping the secret itself.
        var keyFingerprint = string.IsNullOrEmpty(apiKey)
            ? "none"
            : Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(apiKey)));
        // Sorting makes method order irrelevant: TagElement and CreatePipe in either order both
        // give "CreatePipe,TagElement".
        var toolFingerprint = string.Join(',', tools.Select(t => t.Name).OrderBy(n => n, StringComparer.Ordinal));
        // The first 16 hex characters (64 bits of the SHA-256) keep the key short while still
        // telling tool sets apart.
        var toolHash = Convert.ToHexString(
            SHA256.HashData(Encoding.UTF8.GetBytes(toolFingerprint))).Substring(0, 16);
        return string.Join('|',
            normalizedProvider,
            modelId,
            endpoint,
            keyFingerprint,
            conversationId,
            toolHash);
    }

    /// <summary>
    /// Removes as many entries as the cache is over its cap, oldest last use first. With 26
    /// entries, overflow is 2 and the two smallest LastUsedTicksUtc values are dropped. The owned
    /// HttpClient is disposed only when TryRemove succeeds, so a key that another thread already
    /// removed is skipped and its client is not disposed twice.
    /// </summary>
    private static void EvictLeastRecentlyUsedIfNeeded()
    {
        var overflow = _agentCache.Count - MaxCachedAgents;
        if (overflow <= 0)
        {
            return;
        }

        // Interlocked.Read gives an untorn 64-bit read while other threads stamp entries with
        // Interlocked.Exchange.
        var lruKeys = _agentCache
            .OrderBy(kv => Interlocked.Read(ref kv.Value.LastUsedTicksUtc))
            .Take(overflow)
            .Select(kv => kv.Key)
            .ToList();
        foreach (var key in lruKeys)
        {
            if (_agentCache.TryRemove(key, out var evicted))
            {
                evicted.OwnedHttpClient?.Dispose();
            }
        }
    }

    /// <summary>
    /// A cache entry: the agent, the HttpClient it owns if it has one, and its last-use stamp used
    /// for eviction.
    /// </summary>
    private sealed class CachedAgent
    {
        public required AIAgent Agent { get; init; }
        // Non-null only for the Ollama provider, which uses an HTTP client this
        // host allocates itself - owned here and disposed when this cache entry
        // is evicted rather than per-request.
        public HttpClient? OwnedHttpClient { get; init; }
        /// <summary>
        /// A field rather than a property so it can be passed by ref to Interlocked; it holds
        /// DateTime.UtcNow.Ticks from the most recent RunAsync that used this entry.
        /// </summary>
        public long LastUsedTicksUtc;
    }

    /// <summary>
    /// One shared map for all conversations, keyed by BuildAgentCacheKey.
    /// </summary>
    private static readonly ConcurrentDictionary<string, CachedAgent> _agentCache = new();

    // Caps generation for local Ollama models so an over-explaining model
    // cannot keep a request running for a long time.
    private sealed class OllamaCappedChatClient : DelegatingChatClient
    {
        public OllamaCappedChatClient(IChatClient inner) : base(inner) { }

        /// <summary>
        /// Writes into the caller's options object rather than a copy, and overrides any
        /// MaxOutputTokens or Temperature it already had. Only the non-streaming call is
        /// overridden.
        /// </summary>
        public override Task<ChatResponse> GetResponseAsync(
            IEnumerable<ChatMessage> messages,
            ChatOptions? options = null,
            CancellationToken cancellationToken = default)
        {
            options ??= new ChatOptions();
            options.MaxOutputTokens = 2048;
            options.Temperature = 0f;
            return base.GetResponseAsync(messages, options, cancellationToken);
        }
    }

    /// <summary>
    /// Wraps the Gemini chat client. It retries when either the response text or a thrown exception
    /// looks like a rate limit, waiting a delay taken from the message or a growing default.
    /// </summary>
    private sealed class RateLimitRetryChatClient : DelegatingChatClient
    {
        public RateLimitRetryChatClient(IChatClient inner) : base(inner)
        {
        }

        public override async Task<ChatResponse> GetResponseAsync(
            IEnumerable<ChatMessage> messages,
            ChatOptions? options = null,
            CancellationToken cancellationToken = default)
        {
            options ??= new ChatOptions();
            options.Temperature = 0f;  // deterministic for same prompt
            options.MaxOutputTokens = 2048;

            // This counts retries, not calls: attempts 0, 1 and 2 may retry, so at most four calls
            // are made before a rate-limited response or exception is passed through unchanged.
            const int MaxAttempts = 3;
            var attempt = 0;
            while (true)
            {
                try
                {
                    var response = await base.GetResponseAsync(messages, options, cancellationToken).ConfigureAwait(false);
                    var text = response.Text;
                    // A rate-limit notice can come back as ordinary response text instead of an
                    // exception, so the text is checked as well.
                    if (IsRateLimitMessage(text) && attempt < MaxAttempts)
                    {
                        var delay = ParseRetryDelay(text, attempt);
                        await Task.Delay(delay, cancellationToken).ConfigureAwait(false);
                        attempt++;
                        continue;
                    }

                    return response;
                }
                catch (Exception ex) when (attempt < MaxAttempts && IsRateLimitException(ex))
                {
                    var delay = ParseRetryDelay(ex.Message, attempt);
                    await Task.Delay(delay, cancellationToken).ConfigureAwait(false);
                    attempt++;
                }
            }
        }

        /// <summary>
        /// ex.ToString() includes the type, message, inner exceptions and stack trace, so a keyword
        /// anywhere in them counts. A billing or plan match vetoes the retry even when "429" is
        /// also present, and "exceeded" on its own is enough to retry.
        /// </summary>
        public static bool IsRateLimitException(Exception ex)
        {
            // Do not retry billing/plan failures.
            // Retry only explicit rate limits.
            var raw = ex.ToString();
            if (raw.Contains("billing", StringComparison.OrdinalIgnoreCase) ||
                raw.Contains("plan", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            return raw.Contains("429", StringComparison.OrdinalIgnoreCase) ||
                   raw.Contains("RESOURCE_EXHAUSTED", StringComparison.OrdinalIgnoreCase) ||
                   raw.Contains("quota", StringComparison.OrdinalIgnoreCase) ||
                   raw.Contains("rate_limit", StringComparison.OrdinalIgnoreCase) ||
                   raw.Contains("exceeded", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Needs both a quota-type word and a limit-type word: "Quota exceeded for metric" returns
        /// true, while "quota remaining" returns false. RunAsync also uses this to turn a final
        /// reply into a 429 exception.
        /// </summary>
        public static bool IsRateLimitMessage(string? text)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return false;
            }

            if (text.Contains("billing", StringComparison.OrdinalIgnoreCase) ||
                text.Contains("plan", StringComparison.OrdinalIgnoreCase))
            {
                return false; // Do not retry billing-related errors
            }

            return (text.Contains("quota", StringComparison.OrdinalIgnoreCase) ||
                    text.Contains("RESOURCE_EXHAUSTED", StringComparison.OrdinalIgnoreCase) ||
                    text.Contains("rate-limits", StringComparison.OrdinalIgnoreCase)) &&
                   (text.Contains("exceeded", StringComparison.OrdinalIgnoreCase) ||
                    text.Contains("limit:", StringComparison.OrdinalIgnoreCase) ||
                    text.Contains("limit exceeded", StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// With a hint such as "retry in 7.2s", the delay is 7.2 + 0.6 = 7.8 s, clamped to between
        /// 1.5 and 10 s, so "retry in 0.1s" waits 1.5 s and "retry in 30s" waits 10 s. Without a
        /// hint, attempts 0, 1 and 2 wait 2, 3.5 and 5 s.
        /// </summary>
        private static TimeSpan ParseRetryDelay(string? message, int attempt)
        {
            if (!string.IsNullOrWhiteSpace(message))
            {
                // Matches "retry", an optional "in" or "delay", any colons or spaces, a number
                // with an optional decimal part, then "s".
                var match = Regex.Match(
                    message,
                    @"retry\s*(?:in|delay)?\s*[:\s]*([0-9]+(?:\.[0-9]+)?)\s*s",
                    RegexOptions.IgnoreCase);
                if (match.Success &&
                    double.TryParse(match.Groups[1].Value, NumberStyles.Any, CultureInfo.InvariantCulture, out var seconds))
                {
                    return TimeSpan.FromSeconds(Math.Min(Math.Max(seconds + 0.6, 1.5), 10));
                }
            }

            return TimeSpan.FromSeconds(2 + attempt * 1.5);
        }
    }

    // Truthfulness guard: if tools ran earlier but this turn's final model text
    // asserts a mutation while no tool ran this turn, report the gap honestly
    // instead of a false success.
    private static readonly string[] CompletedActionClaims =
    {
        "i have created", "i have added", "i have placed", "i have removed",
        "i have deleted", "i have tagged", "i have untagged", "i have moved",
        "i have shifted", "i have offset", "i have modified", "i have changed",
        "i have updated", "i have set", "i have applied", "i have renamed",
        "i have renumbered", "i have dimensioned", "i have colored", "i have drawn",
        "i have built", "i have generated", "i've created", "i've added", "i've placed",
        "i've removed", "i've deleted", "i've tagged", "i've moved", "i've shifted",
        "i've modified", "i've updated", "has been created", "has been added", "has been placed",
        "has been removed", "has been deleted", "has been tagged", "has been untagged",
        "has been moved", "has been shifted", "has been offset", "has been modified",
        "has been changed", "has been updated", "has been applied", "has been renamed",
        "has been renumbered", "have been created", "have been added", "have been placed",
        "have been removed", "have been deleted", "have been tagged", "have been untagged",
        "have been moved", "have been shifted", "have been modified", "have been changed",
        "have been updated", "have been applied", "have been renamed", "have been renumbered",
        "have been dimensioned",
        // "successfully created" etc. are common phrasings a model reaches for when
        // falsely claiming success, so cover them rather than only the "i have" forms above.
        "successfully created", "successfully added", "successfully placed",
        "successfully removed", "successfully deleted", "successfully tagged",
        "successfully untagged", "successfully moved", "successfully shifted",
        "successfully modified", "successfully changed", "successfully updated",
        "successfully applied", "successfully renamed", "successfully renumbered",
        "successfully dimensioned"
    };

    // Latched true the first time any tool invocation is observed, for the rest
    // of the process lifetime - once tools have proven available, a later turn whose
    // final text claims a completed mutation while no tool ran this turn is treated
    // as a factual error.
    private static volatile bool _toolContentEverObserved;

    /// <summary>
    /// Null input yields false. A message counts if it has the Tool role or carries a function call
    /// or function result.
    /// </summary>
    private static bool ShowsToolInvocation(IEnumerable<ChatMessage>? messages)
    {
        if (messages is null)
        {
            return false;
        }

        foreach (var message in messages)
        {
            if (message.Role == ChatRole.Tool)
            {
                return true;
            }

            if (message.Contents.Any(c => c is FunctionCallContent or FunctionResultContent))
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// A case-insensitive substring test that stops at the first hit, so "The wall has been
    /// created." matches "has been created".
    /// </summary>
    private static bool ClaimsCompletedAction(string text)
    {
        foreach (var phrase in CompletedActionClaims)
        {
            if (text.Contains(phrase, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Returns a JSON object with text, inputTokens and outputTokens. messagesJson is an array of
    /// objects with Role and Content. Because functions are created with a null target, each tool
    /// method must be static.
    /// </summary>
    public static async Task<string> RunAsync(
        string conversationId,
        string provider,
        string apiKey,
        string endpoint,
        string modelId,
        string messagesJson,
        MethodInfo[] toolMethods,
        CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(conversationId);
        ArgumentException.ThrowIfNullOrWhiteSpace(modelId);
        ArgumentException.ThrowIfNullOrWhiteSpace(provider);
        ArgumentException.ThrowIfNullOrWhiteSpace(endpoint);
        ArgumentException.ThrowIfNullOrWhiteSpace(messagesJson);
        ArgumentNullException.ThrowIfNull(toolMethods);
        // Only these exact spellings require an API key here. The ollama provider needs none.
        if (provider is "OpenAI" or "Claude" or "Gemini")
        {
            ArgumentException.ThrowIfNullOrWhiteSpace(apiKey);
        }

        // A JSON null literal yields an InvalidDataException. An empty array passes here and is
        // rejected just below.
        var chatMessages = JsonSerializer.Deserialize<List<AgentMessage>>(messagesJson)
                            ?? throw new InvalidDataException("Chat history could not be read.");
        if (chatMessages.Count == 0)
        {
            throw new ArgumentException("At least one chat message is required.", nameof(messagesJson));
        }

        // Tool schemas are created from the method signatures with these options.
        var toolSerializerOptions = new JsonSerializerOptions(JsonSerializerDefaults.Web)
        {
            TypeInfoResolver = new DefaultJsonTypeInfoResolver(),
            NumberHandling = JsonNumberHandling.AllowReadingFromString,
            Converters = { new JsonStringEnumConverter(JsonNamingPolicy.CamelCase, allowIntegerValues: true) }
        };

        // A trailing "Async" is removed from tool names, so CreatePipeAsync is exposed to the
        // model as CreatePipe, the name the system prompt refers to.
        var tools = toolMethods.Select(method =>
        {
            var functionName = method.Name.EndsWith("Async", StringComparison.Ordinal)
                ? method.Name[..^"Async".Length]
                : method.Name;
            // The shared serializer options let the model send numbers as strings ("5000") and
            // enums as camelCase names or integers.
            return AIFunctionFactory.Create(method, target: null, name: functionName, serializerOptions: toolSerializerOptions);
        }).ToList<AITool>();

        var cacheKey = BuildAgentCacheKey(provider, apiKey, endpoint, modelId, conversationId, tools);

        // GetOrAdd can run the factory more than once under a race. A losing Ollama entry is then
        // never stored, so its HttpClient is disposed below.
        CachedAgent? created = null;
        // created records the instance built by this call, which may differ from the one stored
        // when threads race. An unknown provider throws NotSupportedException from inside the
        // factory, so nothing is stored.
        var cached = _agentCache.GetOrAdd(cacheKey, _ =>
        {
            return created = provider.Trim().ToLowerInvariant() switch
            {
                "openai" => new CachedAgent
                {
                    Agent = CreateOpenAiAgent(apiKey, endpoint, modelId, AgentInstructions, tools)
                },
                "claude" => new CachedAgent
                {
                    Agent = CreateClaudeAgent(apiKey, endpoint, modelId, AgentInstructions, tools)
                },
                "gemini" => new CachedAgent
                {
                    Agent = CreateGeminiAgent(apiKey, endpoint, modelId, AgentInstructions, tools)
                },
                "ollama" => CreateOllamaAgent(endpoint, modelId, AgentInstructions, tools),
                _ => throw new NotSupportedException($"Agent tool calling is not configured for provider '{provider}'.")
            };
        });
        // This call built an entry but another thread's entry was stored, so the unused HttpClient
        // is released here.
        if (created is not null && !ReferenceEquals(created, cached))
        {
            created.OwnedHttpClient?.Dispose();
        }
        // The stamp is set before eviction, so the entry just used counts as the newest when
        // trimming runs.
        Interlocked.Exchange(ref cached.LastUsedTicksUtc, DateTime.UtcNow.Ticks);
        EvictLeastRecentlyUsedIfNeeded();

        var agent = cached.Agent;

        // Send only the last 4 messages to keep request tokens low.
        var window = chatMessages.Count > 4
            ? chatMessages.Skip(chatMessages.Count - 4).ToList()
            : chatMessages;

        // From the last four messages, every message except the newest is cut to 200 characters
        // plus "...". With four messages, indexes 0 to 2 may be cut and index 3 stays whole. Any
        // role other than "user", in any case, becomes Assistant.
        var inputMessages = window.Select((message, idx) =>
        {
            var content = message.Content;
            // Truncate only historical user/assistant turns (not the most recent message)
            // to cut request tokens.
            if (idx < window.Count - 1 && content.Length > 200)
            {
                content = content[..200] + "...";
            }

            var role = string.Equals(message.Role, "user", StringComparison.OrdinalIgnoreCase)
                ? ChatRole.User
                : ChatRole.Assistant;
            return new ChatMessage(role, content);
        });

        // The cached agent (with its tools) is reused for every request.
        var response = await agent.RunAsync(inputMessages, null, null, cancellationToken).ConfigureAwait(false);
        var text = response.Text;
        // Fallback order: the aggregated text, then the last assistant message with text, then the
        // last tool result, then a fixed default.
        if (string.IsNullOrWhiteSpace(text))
        {
            // The last message that actually carried text - using LastOrDefault blindly would
            // pick up a pure tool-call turn (assistant FunctionCallContent message, empty Text).
            text = response.Messages?
                .LastOrDefault(m => m.Role == ChatRole.Assistant && !string.IsNullOrWhiteSpace(m.Text))?
                .Text;
            if (string.IsNullOrWhiteSpace(text))
            {
                // Still nothing - surface the last tool's result rather than
                // an empty/generic answer.
                var lastToolMessage = response.Messages?.LastOrDefault(m => m.Role == ChatRole.Tool || m.Contents.Any(c => c is FunctionResultContent));
                if (lastToolMessage != null)
                {
                    // A result that sets text breaks out of the loop. A result that fails to parse
                    // sets the raw text but keeps looping, so a later result in the same message
                    // can replace it.
                    foreach (var c in lastToolMessage.Contents)
                    {
                        if (c is FunctionResultContent functionResult && functionResult.Result != null)
                        {
                            var raw = functionResult.Result.ToString() ?? "";
                            // Try to format nicely if it is JSON
                            try {
                                // Non-JSON text, or a property of the wrong kind (for example a
                                // numeric "error" or a non-integer "total_found"), throws inside
                                // the try, and the raw result is used instead.
                                using var doc = JsonDocument.Parse(raw);
                                // Properties are tried in this order: a non-blank "error", then
                                // "message", then "total_found", then a non-blank "status".
                                if (doc.RootElement.TryGetProperty("error", out var err) && !string.IsNullOrWhiteSpace(err.GetString()))
                                {
                                    text = err.GetString();
                                    break;
                                }
                                else if (doc.RootElement.TryGetProperty("message", out var msg))
                                {
                                    text = msg.GetString();
                                    break;
                                }
                                else if (doc.RootElement.TryGetProperty("total_found", out var totalFound))
                                {
                                    text = $"Found {totalFound.GetInt32()} element(s) in the model.";
                                    break;
                                }
                                else if (doc.RootElement.TryGetProperty("status", out var status) && !string.IsNullOrWhiteSpace(status.GetString()))
                                {
                                    text = status.GetString();
                                    break;
                                }
                                else if (doc.RootElement.ValueKind != JsonValueKind.Undefined)
                                {
                                    // A parsed document never has an Undefined kind, so any other
                                    // JSON is returned verbatim.
                                    text = raw;
                                    break;
                                }
                            } catch { text = raw; }
                        }
                    }
                }
                // A JSON "message" property that is null yields a null text, which also lands in
                // this default.
                if (text == null)
                {
                    text = "No action was performed. Please clarify your request or specify the element/view.";
                }
            }
        }

        // Tool use seen in this turn latches the flag. Before any turn in the process has used a
        // tool, success claims pass through unchanged. After one has, a reply such as "The wall
        // has been created." from a turn with no tool messages is replaced with the fixed notice.
        if (ShowsToolInvocation(response.Messages))
        {
            _toolContentEverObserved = true;
        }
        else if (_toolContentEverObserved && ClaimsCompletedAction(text))
        {
            // Last-line truthfulness guard, independent of model-specific prompt wording.
            text = "No Revit action was performed - no tool ran for this request, so nothing in the model has changed. Please restate it with the specific element, category or dimensions (for example 'create a 5000 mm pipe on Level 0', or 'move element 725535 by 10 mm in X').";
        }

        // This runs for every provider and after the guard, so a reply that reads as a quota
        // notice surfaces as an HttpRequestException with status 429 rather than as an answer.
        if (RateLimitRetryChatClient.IsRateLimitMessage(text))
        {
            throw new HttpRequestException(text, null, HttpStatusCode.TooManyRequests);
        }

        var usage = response.Usage;
        var inputTokens = usage?.InputTokenCount ?? 0L;
        var outputTokens = usage?.OutputTokenCount ?? 0L;
        // When the provider reports no usage, tokens are estimated as characters / 3.8, rounded
        // up, with a minimum of 1. For example, 1,900 characters gives 500. The estimate uses the
        // untruncated window contents plus the instructions; tool schemas are not counted.
        if (inputTokens <= 0)
        {
            var inputCharacterCount = AgentInstructions.Length +
                                      window.Sum(m => m.Content?.Length ?? 0);
            inputTokens = Math.Max(1, (long)Math.Ceiling(inputCharacterCount / 3.8));
        }

        if (outputTokens <= 0)
        {
            outputTokens = Math.Max(1, (long)Math.Ceiling(text.Length / 3.8));
        }

        // Property names come out as declared (text, inputTokens, outputTokens), since default
        // options apply no naming policy.
        return JsonSerializer.Serialize(new { text, inputTokens, outputTokens });
    }

    /// <summary>
    /// The shape of each entry in messagesJson.
    /// </summary>
    private sealed record AgentMessage(string Role, string Content);

    /// <summary>
    /// The endpoint is passed unchanged as the base URL. No retry wrapper is applied.
    /// </summary>
    private static AIAgent CreateClaudeAgent(
        string apiKey,
        string endpoint,
        string modelId,
        string instructions,
        IList<AITool> tools)
    {
        IAnthropicClient client = new AnthropicClient
        {
            ApiKey = apiKey,
            BaseUrl = endpoint
        };

        return client.AsAIAgent(
            model: modelId,
            instructions: instructions,
            name: "MiverelRevitAssistant",
            tools: tools,
            clientFactory: null);
    }

    /// <summary>
    /// A trailing slash is trimmed before "/v1" is appended, so a root with or without one gives
    /// the same base.
    /// </summary>
    private static AIAgent CreateOpenAiAgent(
        string apiKey,
        string endpoint,
        string modelId,
        string instructions,
        IList<AITool> tools)
    {
        // The saved endpoint is the root that AIProviderClient extends with "v1/..."; the SDK takes
        // the versioned base.
        var client = new OpenAIClient(new ApiKeyCredential(apiKey), new OpenAIClientOptions { Endpoint = new Uri(endpoint.TrimEnd('/') + "/v1") });
        return client.GetChatClient(modelId).AsAIAgent(
            instructions: instructions,
            name: "MiverelRevitAssistant",
            tools: tools);
    }

    /// <summary>
    /// A leading "models/" is removed, so "models/x" becomes "x". This is the only provider whose
    /// chat client is wrapped in RateLimitRetryChatClient.
    /// </summary>
    private static AIAgent CreateGeminiAgent(
        string apiKey,
        string endpoint,
        string modelId,
        string instructions,
        IList<AITool> tools)
    {
        var googleModel = modelId.StartsWith("models/", StringComparison.OrdinalIgnoreCase)
            ? modelId["models/".Length..]
            : modelId;
        var client = new Google.GenAI.Client(vertexAI: false, apiKey: apiKey, httpOptions: new Google.GenAI.Types.HttpOptions { BaseUrl = endpoint });
        return new RateLimitRetryChatClient(client.AsIChatClient(googleModel))
            .AsAIAgent(
                instructions: instructions,
                name: "MiverelRevitAssistant",
                tools: tools);
    }

    /// <summary>
    /// Returns a full cache entry because this provider's HttpClient must be disposed when the
    /// entry is evicted or loses a creation race.
    /// </summary>
    private static CachedAgent CreateOllamaAgent(
        string endpoint,
        string modelId,
        string instructions,
        IList<AITool> tools)
    {
        if (!Uri.TryCreate(endpoint, UriKind.Absolute, out var loopbackEndpoint)
            || loopbackEndpoint.Scheme != Uri.UriSchemeHttp
            || !loopbackEndpoint.IsLoopback
            || !string.IsNullOrEmpty(loopbackEndpoint.UserInfo)
            || !string.IsNullOrEmpty(loopbackEndpoint.Query)
            || !string.IsNullOrEmpty(loopbackEndpoint.Fragment))
        {
            throw new ArgumentException(
                "Ollama endpoint must use HTTP on this PC (localhost or a loopback IP), without credentials, query, or fragment.",
                nameof(endpoint));
        }

        // The five-minute timeout bounds each request to the local model.
        var httpClient = new HttpClient
        {
            // OllamaApiClient derives its endpoint from this BaseAddress - HTTP is
            // acceptable only for localhost; never default to a remote URL.
            BaseAddress = loopbackEndpoint,
            Timeout = TimeSpan.FromMinutes(5)
        };

        // A cache eviction disposes httpClient. MaxOutputTokens stops local
        // models from open-ended explanations.
        var chatClient = new OllamaCappedChatClient(new OllamaApiClient(httpClient, modelId));
        var agent = chatClient.AsAIAgent(
            instructions: instructions,
            name: "MiverelRevitAssistant",
            tools: tools);

        // OwnedHttpClient marks this client for disposal by the cache.
        return new CachedAgent { Agent = agent, OwnedHttpClient = httpClient };
    }
}
