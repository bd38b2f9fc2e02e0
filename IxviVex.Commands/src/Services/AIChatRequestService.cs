/*
 * Sends each chat turn either to the provider's plain chat call or to the isolated agent runtime
 * with a filtered set of Revit tools. SendAsync reads the latest user message and the message just
 * before the last one. The plain path is used when the provider has no tool calling, or when
 * IsConversationalOrGeneralQuery judges the turn to be small talk, an approval or rejection that
 * does not answer a question, or an informational question without Revit keywords. Every other
 * turn gets a tool subset from RevitToolCatalog, chosen from the same two texts, and is passed
 * with the conversation id to AgentFrameworkBridge.RunAsync.
 */
using IxviVex.AI.Models;
using IxviVex.AI.Services;
using IxviVex.AI.Storage;
using IxviVex.Commands.Tools;

namespace IxviVex.Commands.Services
{
    internal static class AIChatRequestService
    {
        public static Task<AIChatResponse> SendAsync(
            string conversationId,
            AIProvider provider,
            string modelId,
            IReadOnlyList<AIChatMessage> messages,
            CancellationToken cancellationToken)
        {
            // The latest user turn decides whether Revit tools are needed. Earlier turns are context only.
            string? latestUserText = messages.LastOrDefault(m => m.Role == AIChatRole.User)?.Content?.Trim();
            // This takes the message before the last one, whatever its role. With zero or one
            // message there is no earlier context, so it is null.
            string? previousAssistantText = messages.Count > 1
                ? messages[^2].Content
                : null;

            // A provider without tool calling always takes the plain chat path, even for a request
            // that would need Revit tools.
            if (!AgentFrameworkBridge.SupportsToolCalling(provider)
                || IsConversationalOrGeneralQuery(latestUserText, previousAssistantText))
            {
                return AIConnectorService.SendChatAsync(
                    provider,
                    modelId,
                    messages,
                    cancellationToken);
            }

            var tools = RevitToolCatalog.GetToolsForPrompt(latestUserText, previousAssistantText);
            return AgentFrameworkBridge.RunAsync(
                conversationId,
                provider,
                modelId,
                messages,
                tools,
                cancellationToken);
        }

        /// <summary>
        /// Returns true only for turns that need no tools. Null or blank text returns false, so an
        /// empty latest turn takes the tool path, where GetToolsForPrompt answers with the core
        /// tools. Normalizing "OK?!" gives "ok", because TrimEnd strips any mix of trailing '.',
        /// '!', '?' and spaces.
        /// </summary>
        private static bool IsConversationalOrGeneralQuery(string? text, string? previousAssistantContext = null)
        {
            if (string.IsNullOrWhiteSpace(text)) return false;

            // Normalize by lowercasing and removing trailing punctuation for clean analysis
            string normalized = text.Trim().TrimEnd('.', '!', '?', ' ').ToLowerInvariant();

            HashSet<string> approvals = new()
            {
                "yes", "yep", "sure", "do it", "go ahead", "proceed", "ok", "okay", "yes please", "perfect",
                "please do", "got it", "understood", "cool", "nice", "great", "awesome", "good job", "well done"
            };

            HashSet<string> rejections = new()
            {
                "no", "nope"
            };

            if (approvals.Contains(normalized) || rejections.Contains(normalized))
            {
                return string.IsNullOrWhiteSpace(previousAssistantContext)
                    || !previousAssistantContext.TrimEnd().EndsWith('?');
            }

            // Standard pleasantries, meta questions, and small talk
            HashSet<string> smallTalk = new()
            {
                "hi", "hello", "hey", "thx", "bye", "good morning", "good evening", "good afternoon",
                "what are you", "who are you", "how are you", "what can you do", "help",
                "thanks", "thank you", "thank u", "goodbye"
            };

            // Only an exact match counts. "hi there" is not in the set; it has no informational
            // prefix either, so it returns false and takes the tool path.
            if (smallTalk.Contains(normalized))
                return true;

            // If the user asks a general/informational question (not requesting model action)
            bool isInfoQuestion = normalized.StartsWith("what is ")
                                || normalized.StartsWith("explain ")
                                || normalized.StartsWith("tell me about ")
                                || normalized.StartsWith("difference between ")
                                || normalized.StartsWith("how does ")
                                || normalized.StartsWith("why does ");

            // Check if it contains ANY active Revit automation commands (which require tools)
            bool hasRevitIntent = normalized.Contains("model")
                                || normalized.Contains("project")
                                || normalized.Contains("view")
                                || normalized.Contains("selected")
                                || normalized.Contains("selection")
                                || normalized.Contains("create")
                                || normalized.Contains("draw")
                                || normalized.Contains("delete")
                                || normalized.Contains("remove")
                                || normalized.Contains("untag")
                                || normalized.Contains("change")
                                || normalized.Contains("set")
                                || normalized.Contains("tag")
                                || normalized.Contains("dimension")
                                || normalized.Contains("dim")
                                || normalized.Contains("measure")
                                || normalized.Contains("modify")
                                || normalized.Contains("element")
                                || normalized.Contains("elemnt")
                                || normalized.Contains("renumber")
                                || normalized.Contains("rename")
                                || normalized.Contains("color")
                                || normalized.Contains("heatmap")
                                || normalized.Contains("family")
                                || normalized.Contains("copy")
                                || normalized.Contains("properties")
                                || normalized.Contains("pipe")
                                || normalized.Contains("duct")
                                || normalized.Contains("wall")
                                || normalized.Contains("floor")
                                || normalized.Contains("level")
                                || normalized.Contains("grid")
                                || normalized.Contains("theme");

            // Text that is neither small talk nor an informational question without keywords falls
            // through to false, so the tool path is the default.
            return isInfoQuestion && !hasRevitIntent;
        }
    }
}
