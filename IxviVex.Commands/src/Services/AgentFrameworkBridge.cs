/*
 * Runs agent requests in a runtime assembly that is loaded into its own AssemblyLoadContext and
 * called by reflection. RunAsync reads the provider profile and API key from settings and
 * serializes the messages as role/content JSON. It then invokes the runtime's static RunAsync,
 * which GetRunMethod looks up and caches under a lock after the first success. Only strings, the
 * tool MethodInfo array and the CancellationToken cross into the runtime. A reply that is JSON
 * with a "text" property becomes text plus token usage; any other reply is returned as raw text.
 */
using IxviVex.AI.Models;
using IxviVex.AI.Services;
using IxviVex.AI.Storage;
using System.IO;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Runtime.Loader;
using System.Text.Json;

namespace IxviVex.Commands.Services
{
    /// <summary>
    /// Keeps Microsoft Agent Framework and its dependencies in an isolated runtime DLL so that the stable Revit add-in can continue to load
    /// even when the preview agent package changes its dependency graph.
    /// </summary>

    internal static class AgentFrameworkBridge
    {
        /// <summary>
        /// Serializes the first-time loading of the runtime, so concurrent first calls do not each
        /// create a load context.
        /// </summary>
        private static readonly object Gate = new();
        private static AgentLoadContext? _loadContext;
        private static MethodInfo? _runMethod;

        /// <summary>
        /// Only these providers use the agent runtime. AIChatRequestService sends every other
        /// provider through plain chat.
        /// </summary>
        public static bool SupportsToolCalling(AIProvider provider)
        {
            return provider
                is AIProvider.OpenAI
                or AIProvider.Gemini
                or AIProvider.Claude
                or AIProvider.Ollama;
        }

        public static async Task<AIChatResponse> RunAsync(
            string conversationId,
            AIProvider provider,
            string modelId,
            IReadOnlyList<AIChatMessage> messages,
            MethodInfo[] tools,
            CancellationToken cancellationToken)
        {
            ArgumentException.ThrowIfNullOrWhiteSpace(conversationId);
            ArgumentException.ThrowIfNullOrWhiteSpace(modelId);
            ArgumentNullException.ThrowIfNull(messages);
            ArgumentNullException.ThrowIfNull(tools);

            AIProviderProfile profile = AISettingsStore.Load().GetProfile(provider);
            // Ollama is always given an empty key, and a provider with no stored key also gets "".
            string apiKey = provider == AIProvider.Ollama
                ? ""
                : AISettingsStore.LoadApiKey(provider) ?? "";
            // A blank endpoint in the profile falls back to the provider's default endpoint.
            string endpoint = string.IsNullOrWhiteSpace(profile.Endpoint)
                ? AIProviderClient.GetDefaultEndpoint(provider)
                : profile.Endpoint;

            // The role is written as its enum name, e.g. User becomes "User", under the record's
            // property names "Role" and "Content".
            string messagesJson = JsonSerializer.Serialize(
                messages.Select(message => new AgentMessage(message.Role.ToString(), message.Content)));
            MethodInfo runMethod = GetRunMethod();
            object? task;
            try
            {
                task = runMethod.Invoke(
                    null,
                    [
                        conversationId,
                        provider.ToString(),
                        apiKey,
                        endpoint,
                        modelId,
                        messagesJson,
                        tools,
                        cancellationToken
                    ]);
            }
            catch (TargetInvocationException exception) when (exception.InnerException is not null)
            {
                // Reflection wraps exceptions thrown synchronously by the target in
                // TargetInvocationException. Capture(...).Throw rethrows the inner exception with
                // its original stack trace, so the bare throw after it is never reached.
                ExceptionDispatchInfo.Capture(exception.InnerException).Throw();
                throw;
            }

            // The runtime method must return Task<string>; a null or any other result is rejected
            // here.
            if (task is not Task<string> responseTask)
                throw new InvalidOperationException("The isolated Agent Framework runtime returned an invalid response.");

            // An exception that faults the returned task surfaces here through await, without a
            // reflection wrapper.
            string responsePayload = await responseTask.ConfigureAwait(false);
            try
            {
                using JsonDocument document = JsonDocument.Parse(responsePayload);
                // For example, {"text":"Done","inputTokens":120,"outputTokens":30} yields "Done"
                // with usage 120/30. A missing or non-integer count reads as 0, and when both
                // counts are 0 the usage is null. A JSON null text becomes "".
                if (document.RootElement.TryGetProperty("text", out JsonElement textProperty))
                {
                    long inputTokens = document.RootElement.TryGetProperty("inputTokens", out JsonElement input)
                        && input.TryGetInt64(out long input64) ? input64 : 0;
                    long outputTokens = document.RootElement.TryGetProperty("outputTokens", out JsonElement output)
                        && output.TryGetInt64(out long output64) ? output64 : 0;
                    AIChatTokenUsage? usage = inputTokens > 0 || outputTokens > 0
                        ? new AIChatTokenUsage(inputTokens, outputTokens)
                        : null;
                    return new AIChatResponse(textProperty.GetString() ?? "", usage);
                }
            }
            catch (JsonException)
            {
            }

            // A payload that is not JSON, or JSON without "text", is returned verbatim with no
            // usage; e.g. "hello" fails to parse and comes back as "hello".
            return new AIChatResponse(responsePayload);
        }

        /// <summary>
        /// Expects IxviVex.Agent.dll in an AgentRuntime folder next to this assembly. After the
        /// first successful lookup, later calls return the cached MethodInfo without touching the
        /// file system.
        /// </summary>
        private static MethodInfo GetRunMethod()
        {
            lock (Gate)
            {
                if (_runMethod is not null) return _runMethod;
                string addInDirectory = Path.GetDirectoryName(typeof(AgentFrameworkBridge).Assembly.Location)
                    ?? throw new InvalidOperationException("Could not determine the Revit add-in folder.");
                string runtimePath = Path.Combine(addInDirectory, "AgentRuntime", "IxviVex.Agent.dll");
                if (!File.Exists(runtimePath)) throw new FileNotFoundException("The isolated Agent Framework runtime is missing from the add-in's AgentRuntime folder.", runtimePath);

                _loadContext = new AgentLoadContext(runtimePath);
                Assembly runtime = _loadContext.LoadFromAssemblyPath(runtimePath);
                Type host = runtime.GetType("IxviVex.Agent.AgentFrameworkHost", throwOnError: true)!;
                // The lookup needs this exact parameter list. If the runtime's signature differs,
                // GetMethod returns null and the "out of date" error is thrown.
                _runMethod = host.GetMethod(
                    "RunAsync",
                    BindingFlags.Public | BindingFlags.Static,
                    binder: null,
                    [
                        typeof(string),
                        typeof(string),
                        typeof(string),
                        typeof(string),
                        typeof(string),
                        typeof(string),
                        typeof(MethodInfo[]),
                        typeof(CancellationToken)
                    ],
                    modifiers: null)
                    ?? throw new InvalidOperationException("The AgentRuntime DLL is out of date. Close Revit, rebuild the add-in, and restart Revit.");
                return _runMethod;
            }
        }

        private sealed record AgentMessage(string Role, string Content);

        /// <summary>
        /// Resolves the runtime's dependencies through the dependency resolver for its assembly
        /// path. Any assembly the resolver cannot place makes Load return null, and loading then
        /// falls back to the default context.
        /// </summary>
        private sealed class AgentLoadContext : AssemblyLoadContext
        {
            private readonly AssemblyDependencyResolver _resolver;

            public AgentLoadContext(string agentAssemblyPath)
                : base("IxviVex.Agent", isCollectible: false)
            {
                _resolver = new AssemblyDependencyResolver(agentAssemblyPath);
            }

            protected override Assembly? Load(AssemblyName assemblyName)
            {
                string? path = _resolver.ResolveAssemblyToPath(assemblyName);
                return path is null ? null : LoadFromAssemblyPath(path);
            }
        }
    }
}
