/*
 * Holds the chat panel's bindable state: the saved conversation list, the messages of the selected
 * conversation, status and provider text, and token usage totals. Selecting a conversation
 * rebuilds Messages from it and raises change events for the values derived from it. Usage text is
 * computed on each read from the array given to SetUsageRecords, so that call and
 * RefreshCurrentConversationUsage are how bindings learn that totals changed. Derived flags such
 * as HasMessages and CanChangeTemporaryMode have no setters, so each method that changes their
 * inputs raises their notifications itself.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using IxviVex.AI.Models;

namespace IxviVex.Commands.ViewModels;

public sealed class AIChatViewModel : INotifyPropertyChanged
{
    private string _inputText = "";
    private string _statusText = "";
    /// <summary>
    /// The same placeholder that the SelectedConversation setter restores when the selection is
    /// cleared.
    /// </summary>
    private string _providerModelText = "Choose a provider in Settings";
    private ChatConversation? _selectedConversation;
    private bool _isBusy;
    private bool _isTemporaryChat;
    /// <summary>
    /// Starts empty, so the usage getters report zero records before SetUsageRecords is first
    /// called.
    /// </summary>
    private IReadOnlyList<AIUsageRecord> _usageRecords = Array.Empty<AIUsageRecord>();

    public event PropertyChangedEventHandler? PropertyChanged;
    public ObservableCollection<ChatMessageViewModel> Messages { get; } = [];
    public ObservableCollection<ChatConversation> Conversations { get; } = [];

    public ChatConversation? SelectedConversation
    {
        get => _selectedConversation;
        set
        {
            // Set returns false when the same conversation is assigned again, so re-selecting it
            // neither rebuilds Messages nor resets the status or provider text.
            if (!Set(ref _selectedConversation, value)) return;
            Messages.Clear();
            if (value is not null)
            {
                // A conversation whose Messages list is null is treated as having no messages.
                foreach (var message in value.Messages ?? [])
                    Messages.Add(new ChatMessageViewModel(message));
                ProviderModelText = $"{value.Provider}: {value.ModelId}";
                StatusText = string.Empty;
                // Loading a conversation through this setter always leaves temporary mode;
                // StartConversation sets the flag again after calling this setter.
                IsTemporaryChat = false;
            }
            else
            {
                ProviderModelText = "Choose a provider in Settings";
            }
            // HasMessages and CanChangeTemporaryMode depend on Messages.Count, and collection
            // changes do not raise property changes, so both are raised here.
            OnPropertyChanged(nameof(HasMessages));
            OnPropertyChanged(nameof(CanChangeTemporaryMode));
            RefreshCurrentConversationUsage();
        }
    }

    public string InputText
    {
        get => _inputText;
        set => Set(ref _inputText, value);
    }

    public string StatusText
    {
        get => _statusText;
        set => Set(ref _statusText, value);
    }

    public string ProviderModelText
    {
        get => _providerModelText;
        // CleanProviderModelText is derived from this field, so its change is raised only when the
        // raw text actually changes.
        set { if (Set(ref _providerModelText, value)) OnPropertyChanged(nameof(CleanProviderModelText)); }
    }

    /// <summary>
    /// Human-friendly provider/model display for the footer, e.g.
    /// "Grok: grok-4.3" becomes "Grok - 4.3". Falls back to a
    /// generic label when no provider/model is configured.
    /// </summary>
    public string CleanProviderModelText
    {
        get
        {
            if (string.IsNullOrWhiteSpace(_providerModelText)) return "Ready";
            var text = _providerModelText;
            var colon = text.IndexOf(':');
            // The colon must exist and must not be the last character; text with no colon, or one
            // ending in a colon, is returned unchanged. For example, "Gemini:
            // models/gemini-3-flash" splits into "Gemini" and "models/gemini-3-flash", loses the
            // "models/" prefix, and then takes the provider-prefix branch.
            if (colon >= 0 && colon < text.Length - 1)
            {
                var provider = text[..colon].Trim();
                var model = text[(colon + 1)..].Trim();
                // Gemini model IDs are often returned as "models/gemini-3-flash-preview".
                // Keep the stored/API ID unchanged, but make the chat footer readable.
                if (model.StartsWith("models/", StringComparison.OrdinalIgnoreCase))
                    model = model["models/".Length..];
                // Display provider-prefixed IDs like "gemini-3-flash-preview" as
                // "gemini - 3-flash-preview".
                if (model.StartsWith(provider, StringComparison.OrdinalIgnoreCase))
                {
                    // TrimStart drops the separators left after the provider name, so
                    // "gemini-3-flash" with provider "Gemini" gives "Gemini - 3-flash". If the
                    // model equals the provider exactly, the suffix is empty and the result ends
                    // in " - ".
                    var suffix = model[provider.Length..].TrimStart('-', ' ', '_');
                    return $"{provider} - {suffix}";
                }
                return $"{provider} - {model}";
            }
            return text;
        }
    }

    public bool IsBusy
    {
        get => _isBusy;
        // The busy state gates both sending and the temporary-mode toggle, so both derived flags
        // are raised again.
        set { if (Set(ref _isBusy, value)) { OnPropertyChanged(nameof(CanSendMessage)); OnPropertyChanged(nameof(CanChangeTemporaryMode)); } }
    }

    public bool IsTemporaryChat
    {
        get => _isTemporaryChat;
        set { if (Set(ref _isTemporaryChat, value)) OnPropertyChanged(nameof(CanChangeTemporaryMode)); }
    }

    public bool HasMessages => Messages.Count > 0;
    public bool CanSendMessage => !IsBusy;
    /// <summary>
    /// Temporary mode can be switched only before the first message and while no request is
    /// running.
    /// </summary>
    public bool CanChangeTemporaryMode => !IsBusy && !HasMessages;
    public string SavedConversationCountText => Conversations.Count == 0
        ? "No saved chats"
        : $"{Conversations.Count:N0} {(Conversations.Count == 1 ? "saved chat" : "saved chats")}";

    /// <summary>
    /// Picks the precision by magnitude: 999 gives "999", 1,234 gives "1.2k", 12,345 gives "12k",
    /// 1,234,567 gives "1.23m" and 12,345,678 gives "12.3m". Separators follow the current culture.
    /// </summary>
    public static string FormatTokenCount(long count)
    {
        if (count < 1_000) return count.ToString("N0");
        if (count < 10_000) return (count / 1_000d).ToString("0.#") + "k";
        if (count < 1_000_000) return (count / 1_000d).ToString("0") + "k";
        if (count < 10_000_000) return (count / 1_000_000d).ToString("0.##") + "m";
        return (count / 1_000_000d).ToString("0.#") + "m";
    }

    public string MonthUsageSummaryText
    {
        get
        {
            var (inputTokens, outputTokens, records) = GetMonthUsage();
            // A month that has records whose tokens sum to zero still shows "0 tokens", which
            // keeps it distinct from a month with no records.
            if (records == 0) return "No reported usage";
            return FormatTokenCount(inputTokens + outputTokens) + " tokens";
        }
    }

    public string MonthUsageBreakdownText
    {
        get
        {
            var (inputTokens, outputTokens, _) = GetMonthUsage();
            // Unlike the summary, this text is produced even with no records, reading "0 in · 0
            // out this month".
            return FormatTokenCount(inputTokens) + " in  ·  " + FormatTokenCount(outputTokens) + " out this month";
        }
    }

    public string MonthUsageToolTip => "Provider-reported usage for this month, based on this PC's local time. Select to view Today, This month, or All time in Connector Settings. This is not billing or remaining quota.";

    public string ConversationTokenCountText
    {
        get
        {
            if (_selectedConversation is null) return "0 tokens";
            var (inputTokens, outputTokens, records) = GetSelectedConversationUsage();
            if (records == 0) return "0 tokens";
            return FormatTokenCount(inputTokens + outputTokens) + " tokens";
        }
    }

    public string ConversationTokenUsageToolTip
    {
        get
        {
            if (_selectedConversation is null)
                return "Provider-reported usage from requests made through Miverel AI on this PC. This is not your provider account's total or remaining quota.";
            var (inputTokens, outputTokens, records) = GetSelectedConversationUsage();
            return records == 0
                ? "No usage is linked to this chat yet. Continue the conversation to track tokens."
                : $"Input: {inputTokens:N0} ({FormatTokenCount(inputTokens)}) · Output: {outputTokens:N0} ({FormatTokenCount(outputTokens)}) · {records:N0} reported {(records == 1 ? "response" : "responses")}";
        }
    }

    /// <summary>
    /// Orders pinned conversations first, then by newest UpdatedUtc. It selects through the
    /// SelectedConversation setter so Messages is rebuilt; a null or unknown selectId clears the
    /// selection.
    /// </summary>
    public void SetHistory(IEnumerable<ChatConversation> conversations, string? selectId = null)
    {
        Conversations.Clear();
        foreach (var conversation in conversations.OrderByDescending(conversation => conversation.IsPinned).ThenByDescending(conversation => conversation.UpdatedUtc))
            Conversations.Add(conversation);
        SelectedConversation = selectId is null ? null : Conversations.FirstOrDefault(conversation => conversation.Id == selectId);
        OnPropertyChanged(nameof(SavedConversationCountText));
    }

    public void UpsertConversation(ChatConversation conversation)
    {
        if (conversation is null) return;
        var existing = Conversations.FirstOrDefault(item => item.Id == conversation.Id);
        if (existing is null)
        {
            // A conversation not yet in the list goes to the top, even above pinned entries.
            Conversations.Insert(0, conversation);
        }
        else
        {
            // The instance already in the list is kept and updated in place. Only Title and
            // UpdatedUtc are copied from the incoming object.
            existing.Title = conversation.Title;
            existing.UpdatedUtc = conversation.UpdatedUtc;
            var index = Conversations.IndexOf(existing);
            // A pinned conversation keeps its position, while an unpinned one moves to the top,
            // which can place it above pinned entries.
            if (index > 0 && !existing.IsPinned) Conversations.Move(index, 0);
        }
        // Writes the field directly rather than through the setter, so Messages is neither cleared
        // nor rebuilt while a chat is in progress.
        if (_selectedConversation?.Id != conversation.Id)
        {
            _selectedConversation = conversation;
            OnPropertyChanged(nameof(SelectedConversation));
        }
        OnPropertyChanged(nameof(SavedConversationCountText));
    }

    /// <summary>
    /// SelectedConversation is assigned first because its setter clears IsTemporaryChat; the flag
    /// is set afterwards so it keeps the requested value. If the conversation is already selected,
    /// the setter does nothing and Messages is kept.
    /// </summary>
    public void StartConversation(ChatConversation conversation, bool temporary)
    {
        SelectedConversation = conversation;
        IsTemporaryChat = temporary;
        ProviderModelText = $"{conversation.Provider}: {conversation.ModelId}";
        StatusText = temporary ? "Temporary chat (messages not saved)" : string.Empty;
        OnPropertyChanged(nameof(CanChangeTemporaryMode));
    }

    public void AddMessage(AIChatMessage message)
    {
        Messages.Add(new ChatMessageViewModel(message));
        OnPropertyChanged(nameof(HasMessages));
        OnPropertyChanged(nameof(CanChangeTemporaryMode));
    }

    public void RefreshCurrentConversationUsage()
    {
        OnPropertyChanged(nameof(ConversationTokenCountText));
        OnPropertyChanged(nameof(ConversationTokenUsageToolTip));
    }

    public void SetUsageRecords(IEnumerable<AIUsageRecord> records)
    {
        ArgumentNullException.ThrowIfNull(records);
        // Copies the sequence into an array, so later changes to the source do not affect the
        // totals until this is called again.
        _usageRecords = records.ToArray();
        RefreshCurrentConversationUsage();
        OnPropertyChanged(nameof(MonthUsageSummaryText));
        OnPropertyChanged(nameof(MonthUsageBreakdownText));
        OnPropertyChanged(nameof(MonthUsageToolTip));
    }

    /// <summary>
    /// Month boundaries follow this PC's time zone. A record at 23:30 UTC on 31 March counts toward
    /// April in a zone at least one hour ahead of UTC.
    /// </summary>
    private (long InputTokens, long OutputTokens, int Records) GetMonthUsage()
    {
        var now = DateTime.Now;
        var monthRecords = _usageRecords
            .Where(record =>
            {
                var local = record.RecordedUtc.LocalDateTime;
                return local.Year == now.Year && local.Month == now.Month;
            })
            .ToArray();

        return (
            monthRecords.Sum(record => record.InputTokens),
            monthRecords.Sum(record => record.OutputTokens),
            monthRecords.Length);
    }

    private (long InputTokens, long OutputTokens, int Records) GetSelectedConversationUsage()
    {
        // Matching is ordinal, so ids that differ only in case count as different conversations.
        var conversationId = _selectedConversation?.Id;
        if (conversationId is null) return (0, 0, 0);

        var conversationRecords = _usageRecords
            .Where(record => string.Equals(record.ConversationId, conversationId, StringComparison.Ordinal))
            .ToArray();

        return (
            conversationRecords.Sum(record => record.InputTokens),
            conversationRecords.Sum(record => record.OutputTokens),
            conversationRecords.Length);
    }

    /// <summary>
    /// Clears the selection through the setter, so Messages is emptied before the conversation
    /// leaves the list. Returns false when no conversation has the id.
    /// </summary>
    public bool RemoveConversation(string conversationId)
    {
        var conversation = Conversations.FirstOrDefault(item => item.Id == conversationId);
        if (conversation is null) return false;
        if (_selectedConversation?.Id == conversationId) SelectedConversation = null;
        Conversations.Remove(conversation);
        OnPropertyChanged(nameof(SavedConversationCountText));
        OnPropertyChanged(nameof(CanChangeTemporaryMode));
        return true;
    }

    /// <summary>
    /// Returns whether the value changed, which lets callers raise dependent properties only on a
    /// real change. CallerMemberName supplies the calling property's name.
    /// </summary>
    private bool Set<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value)) return false;
        field = value;
        OnPropertyChanged(propertyName);
        return true;
    }

    private void OnPropertyChanged([CallerMemberName] string? propertyName = null) =>
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
}

/// <summary>
/// Wraps one message for display. Every role other than User is labelled as the assistant, and the
/// time is shown in the current culture's short local time format.
/// </summary>
public sealed class ChatMessageViewModel
{
    private readonly AIChatMessage _message;

    public ChatMessageViewModel(AIChatMessage message)
    {
        _message = message;
    }

    public string RoleLabel =>
        _message.Role == AIChatRole.User ? "You" : "Miverel AI";

    public string Author => RoleLabel;
    public string Content => _message.Content;
    public bool IsUser => _message.Role == AIChatRole.User;
    public bool IsAssistant => !IsUser;
    public string TimeString => _message.CreatedUtc.ToLocalTime().ToString("t");
    public string CreatedLocalText => TimeString;
}
