/*
 * Drives AIChatViewModel directly, with no view, through history loading, upserts after a reply,
 * selection, temporary chats and usage summaries, checking the text properties the pane binds to.
 * Conversations come from Chat with a chosen age, pin flag and messages, and each test installs a
 * list with SetHistory before it calls anything else, since selection, removal and the per-chat
 * usage sum all work on that list. Token labels are checked both through the view model's
 * summaries and directly through FormatTokenCount. The constructor fixes the culture so that
 * expected strings such as 9,001,000 hold on any machine.
 */
using System.Globalization;
using IxviVex.AI.Models;
using IxviVex.Commands.ViewModels;
using Xunit;

namespace IxviVex.Tests;

/// <summary>
/// The AIChatViewModel rules the chat pane binds to: history order, upsert after a reply,
/// selection and temporary mode, usage sums and the short token labels.
/// </summary>
public sealed class ChatViewModelTests
{
    /// <summary>
    /// xUnit builds a new instance for every test, so the culture is set before each one.
    /// </summary>
    public ChatViewModelTests()
    {
        // The labels use the current culture's separators.
        CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
    }

    [Fact]
    public void SetHistory_PutsPinnedFirstThenNewest_AndSelectsOnlyAKnownId()
    {
        var viewModel = new AIChatViewModel();
        var old = Chat(daysAgo: 3);
        var pinned = Chat(daysAgo: 9, pinned: true);
        var recent = Chat(daysAgo: 1, messages: [AIChatMessage.User("Hi"), AIChatMessage.Assistant("Hello")]);

        // The list is passed out of order and with recent's Id to select.
        viewModel.SetHistory([old, pinned, recent], recent.Id);

        // Pinned comes first although it is the oldest at nine days; the rest follow newest first,
        // one day before three.
        Assert.Equal([pinned, recent, old], viewModel.Conversations);
        Assert.Same(recent, viewModel.SelectedConversation);
        Assert.Equal(["You", "Miverel AI"], viewModel.Messages.Select(message => message.Author));
        Assert.Equal("3 saved chats", viewModel.SavedConversationCountText);

        // An Id not in the list selects nothing and leaves the message list empty.
        viewModel.SetHistory([old], "missing");
        Assert.Null(viewModel.SelectedConversation);
        Assert.False(viewModel.HasMessages);
        // The count text switches to the singular for one chat.
        Assert.Equal("1 saved chat", viewModel.SavedConversationCountText);
    }

    [Fact]
    public void UpsertConversation_PutsNewAndUpdatedChatsOnTop_ButPinnedKeepTheirPlace()
    {
        var viewModel = new AIChatViewModel();
        var pinned = Chat(daysAgo: 5, pinned: true);
        var older = Chat(daysAgo: 2);
        var oldest = Chat(daysAgo: 4);
        viewModel.SetHistory([pinned, older, oldest]);

        // A new object carrying the Id of oldest updates the listed object in place and moves it
        // to the very top, above the pinned chat.
        viewModel.UpsertConversation(new ChatConversation { Id = oldest.Id, Title = "Renamed" });
        Assert.Equal([oldest, pinned, older], viewModel.Conversations);
        Assert.Equal("Renamed", oldest.Title);
        viewModel.UpsertConversation(pinned);
        // Upserting a pinned chat leaves it where it was, and the same object stays in the list.
        Assert.Same(pinned, viewModel.Conversations[1]);

        // The send flow: a new chat starts, gets its first message, then is saved and upserted.
        var fresh = Chat();
        viewModel.StartConversation(fresh, temporary: false);
        viewModel.AddMessage(AIChatMessage.User("Draw a wall"));
        viewModel.UpsertConversation(fresh);
        // After the upsert the new chat is both first and selected, and its one message is not
        // shown twice.
        Assert.Same(fresh, viewModel.Conversations[0]);
        Assert.Same(fresh, viewModel.SelectedConversation);
        Assert.Single(viewModel.Messages);
        Assert.Equal("4 saved chats", viewModel.SavedConversationCountText);
    }

    [Fact]
    public void Selection_DrivesMessages_TemporaryMode_AndWhatTheViewEnables()
    {
        var viewModel = new AIChatViewModel();
        var saved = Chat(messages: [AIChatMessage.User("Hi")]);
        viewModel.SetHistory([saved]);

        // Starting a temporary chat turns temporary mode on and shows the status text below.
        viewModel.StartConversation(Chat(), temporary: true);
        Assert.True(viewModel.IsTemporaryChat);
        Assert.Equal("Temporary chat (messages not saved)", viewModel.StatusText);
        Assert.True(viewModel.CanChangeTemporaryMode);
        viewModel.AddMessage(AIChatMessage.User("Scratch question"));
        // Once a message is added, temporary mode can no longer be switched for that chat.
        Assert.False(viewModel.CanChangeTemporaryMode);
        viewModel.IsBusy = true;
        // IsBusy alone is enough to disable sending.
        Assert.False(viewModel.CanSendMessage);
        viewModel.IsBusy = false;

        viewModel.SelectedConversation = saved;
        // Selecting a saved chat ends temporary mode and clears the status line.
        Assert.False(viewModel.IsTemporaryChat);
        Assert.Equal(string.Empty, viewModel.StatusText);
        // Picking the same chat again keeps what AddMessage showed.
        viewModel.AddMessage(AIChatMessage.Assistant("Hello"));
        viewModel.SelectedConversation = saved;
        // Two messages: the saved "Hi" plus the "Hello" added before the chat was selected again.
        Assert.Equal(2, viewModel.Messages.Count);

        // RemoveConversation returns true only when the Id was in the list.
        Assert.True(viewModel.RemoveConversation(saved.Id));
        Assert.False(viewModel.RemoveConversation(saved.Id));
        Assert.Null(viewModel.SelectedConversation);
        Assert.Empty(viewModel.Messages);
        // ProviderModelText was never set here, which gives the provider prompt; a blank string
        // gives "Ready" instead, as the theory below shows.
        Assert.Equal("Choose a provider in Settings", viewModel.CleanProviderModelText);
        Assert.Equal("No saved chats", viewModel.SavedConversationCountText);
    }

    [Fact]
    public void Usage_SumsThisLocalMonth_AndTheSelectedChatOverAllTime()
    {
        var viewModel = new AIChatViewModel();
        var chat = Chat();
        viewModel.SetHistory([chat], chat.Id);
        Assert.Equal("No reported usage", viewModel.MonthUsageSummaryText);
        Assert.Equal("0 tokens", viewModel.ConversationTokenCountText);
        Assert.StartsWith("No usage is linked", viewModel.ConversationTokenUsageToolTip);

        var now = DateTimeOffset.Now;
        // Month sum: the two current records give 1,000 + 500 = 1,500 in and 300 out, 1,800 in all
        // ("1.8k"); the year-old record is left out. Chat sum: only records linked to this chat
        // count, at any date, giving 1,000 + 9,000,000 = 9,001,000 in, 300 out, from two
        // responses; the unlinked 500 is not included.
        viewModel.SetUsageRecords(
        [
            new AIUsageRecord(now, AIProvider.Claude, "m", 1_000, 300, chat.Id),
            new AIUsageRecord(now, AIProvider.Claude, "m", 500, 0, null),
            new AIUsageRecord(now.AddYears(-1), AIProvider.Claude, "m", 9_000_000, 0, chat.Id),
        ]);

        Assert.Equal("1.8k tokens", viewModel.MonthUsageSummaryText);
        Assert.Equal("1.5k in  ·  300 out this month", viewModel.MonthUsageBreakdownText);
        Assert.Equal("9m tokens", viewModel.ConversationTokenCountText);
        Assert.Equal("Input: 9,001,000 (9m) · Output: 300 (300) · 2 reported responses", viewModel.ConversationTokenUsageToolTip);
    }

    /// <summary>
    /// Worked cases: below 1,000 the number is unchanged; thousands keep two significant digits
    /// (1,250 becomes 1.3k, the midpoint rounding up; 15,400 becomes 15k); millions keep three
    /// (2,345,678 becomes 2.35m, 12,340,000 becomes 12.3m).
    /// </summary>
    [Theory]
    [InlineData(999, "999")]
    [InlineData(1_250, "1.3k")]
    [InlineData(15_400, "15k")]
    [InlineData(2_345_678, "2.35m")]
    [InlineData(12_340_000, "12.3m")]
    public void FormatTokenCount_ShortensByMagnitude(long count, string expected)
    {
        Assert.Equal(expected, AIChatViewModel.FormatTokenCount(count));
    }

    /// <summary>
    /// "Provider: model" becomes "Provider - model"; a "models/" path and a repeat of the
    /// provider's name are taken off the model, other slashed ids are kept, a provider with no
    /// model is returned unchanged, and blank text becomes "Ready".
    /// </summary>
    [Theory]
    [InlineData("Grok: grok-4.3", "Grok - 4.3")]
    [InlineData("Gemini: models/gemini-3-flash-preview", "Gemini - 3-flash-preview")]
    [InlineData("OpenRouter: openai/gpt-4o", "OpenRouter - openai/gpt-4o")]
    [InlineData("Ollama:", "Ollama:")]
    [InlineData(" ", "Ready")]
    public void CleanProviderModelText_MakesTheFooterReadable(string providerModelText, string expected)
    {
        var viewModel = new AIChatViewModel { ProviderModelText = providerModelText };

        Assert.Equal(expected, viewModel.CleanProviderModelText);
    }

    /// <summary>
    /// Messages are copied into a fresh list for each chat; the defaults give an unpinned chat
    /// updated just now.
    /// </summary>
    private static ChatConversation Chat(int daysAgo = 0, bool pinned = false, AIChatMessage[]? messages = null) => new()
    {
        Provider = AIProvider.Claude,
        ModelId = "claude-test",
        UpdatedUtc = DateTimeOffset.UtcNow.AddDays(-daysAgo),
        IsPinned = pinned,
        Messages = [.. messages ?? []]
    };
}
