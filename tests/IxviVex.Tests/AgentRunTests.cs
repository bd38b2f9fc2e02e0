using System.Text.RegularExpressions;
using Autodesk.Revit.DB;
using IxviVex.AI.Models;
using IxviVex.Commands.Tools;
using Xunit;

namespace IxviVex.Tests;

/// <summary>
/// AIChatRequestService's choice between plain chat and the agent, and the agent path per provider:
/// IxviVex.Agent.dll from AgentRuntime/, the provider's SDK against the stand-in, and the tool it
/// calls run through the dispatcher on the stand-in Revit document.
/// </summary>
[Collection("Revit")]
public sealed class AgentRunTests(RevitFixture revit, StandIn standIn) : IClassFixture<StandIn>
{
    [Theory]
    [InlineData(AIProvider.Ollama, "llama3.2:latest", null, "hello", false)]
    [InlineData(AIProvider.Ollama, "llama3.2:latest", null, "what is a parapet?", false)]
    [InlineData(AIProvider.Ollama, "llama3.2:latest", null, "set the view discipline", true)]
    [InlineData(AIProvider.Ollama, "llama3.2:latest", "Shall I change it?", "yes", true)]
    [InlineData(AIProvider.OpenRouter, "openai/gpt-4o", null, "set the view discipline", false)]
    public async Task SmallTalkAndQuestionsGoToPlainChatAndRequestsForToolsToTheAgent(
        AIProvider provider, string model, string? question, string prompt, bool toAgent)
    {
        standIn.Use(provider, model);
        // A bare "yes" answers the assistant's question, so it may need tools.
        List<AIChatMessage> messages = question is null
            ? [AIChatMessage.User(prompt)]
            : [AIChatMessage.User("make the active view mechanical"), AIChatMessage.Assistant(question), AIChatMessage.User(prompt)];

        AIChatResponse reply = await SendAsync(provider, model, messages);

        // The stand-in's reply says how many tools it was offered; plain chat offers none.
        Assert.Equal("Stand-in reply to: " + prompt, Regex.Replace(reply.Text, @" \(\d+ tools offered\)$", ""));
        Assert.Equal(toAgent, reply.Text.EndsWith(" tools offered)", StringComparison.Ordinal));
    }

    [Theory]
    [InlineData(AIProvider.OpenAI, "gpt-4o")]
    [InlineData(AIProvider.Claude, "claude-sonnet-4-5")]
    [InlineData(AIProvider.Gemini, "models/gemini-2.5-flash")]
    [InlineData(AIProvider.Ollama, "qwen3:8b")]
    public async Task TheAgentsToolCallChangesTheDocumentAndItsReplyAndTokensReachTheCaller(AIProvider provider, string model)
    {
        revit.NewProject();
        standIn.Use(provider, model);
        standIn.TakeLog();

        AIChatResponse reply = await SendAsync(provider, model,
            [AIChatMessage.User("Make the active view mechanical: SetViewDiscipline discipline=Mechanical")]);

        Assert.Equal(ViewDiscipline.Mechanical, revit.OnRevit(app => app.ActiveUIDocument!.ActiveView!.Discipline));
        Assert.Contains("discipline changed to Mechanical", reply.Text);
        // Two requests, the tool call and the reply carrying its result, counted as the stand-in counted them.
        var counts = standIn.TakeLog(atLeast: 2).Select(line => Regex.Match(line, @" 200 in=(\d+) out=(\d+)$")).ToList();
        Assert.Equal(2, counts.Count(match => match.Success));
        Assert.Equal(new AIChatTokenUsage(counts.Sum(m => long.Parse(m.Groups[1].Value)), counts.Sum(m => long.Parse(m.Groups[2].Value))),
            reply.TokenUsage);
    }

    /// <summary>AIChatRequestService is internal to IxviVex.Commands; it is called as the chat pane calls it.</summary>
    private static Task<AIChatResponse> SendAsync(AIProvider provider, string model, IReadOnlyList<AIChatMessage> messages) =>
        (Task<AIChatResponse>)typeof(RevitQueryTool).Assembly.GetType("IxviVex.Commands.Services.AIChatRequestService", throwOnError: true)!
            .GetMethod("SendAsync")!
            .Invoke(null, [Guid.NewGuid().ToString("N"), provider, model, messages, CancellationToken.None])!;
}
