using System.Collections.Specialized;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;
using IxviVex.AI.Models;
using IxviVex.AI.Storage;
using IxviVex.Commands.Services;
using IxviVex.Commands.ViewModels;

namespace IxviVex.Commands.Views;

public partial class AIChatView : UserControl
{
    /// <summary>
    /// A new conversation's title is its first prompt on one line, cut to this many characters.
    /// </summary>
    private const int TitleLength = 48;
    // Set only in the pop-out window; dialogs opened from there are owned by it.
    private Window? _poppedOutWindow;

    public AIChatView()
    {
        InitializeComponent();
        // The pane and the pop-out window bind the one shared view model, so both show the same chat.
        DataContext = ViewModel;
    }

    private static AIChatSession Session => AIChatSession.Shared;

    private static AIChatViewModel ViewModel => Session.ViewModel;

    public void SetPoppedOutMode(Window window)
    {
        _poppedOutWindow = window;
        PopOutButton.Visibility = Visibility.Collapsed;
    }

    public void CancelPendingRequest()
    {
        // The source is cleared before it is disposed, so a source seen here is never disposed.
        Session.RequestCancellation?.Cancel();
    }

    private void AIChatView_Loaded(object sender, RoutedEventArgs e)
    {
        Session.EnsureLocalDataLoaded();
        // Loaded can come twice without Unloaded in between, so the handler is never added twice.
        ViewModel.Messages.CollectionChanged -= Messages_CollectionChanged;
        ViewModel.Messages.CollectionChanged += Messages_CollectionChanged;
        MessagesScrollViewer.ScrollToEnd();
    }

    private void AIChatView_Unloaded(object sender, RoutedEventArgs e)
    {
        // The view model outlives a closed pop-out window, so the window must not stay subscribed.
        ViewModel.Messages.CollectionChanged -= Messages_CollectionChanged;
    }

    private void Messages_CollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        MessagesScrollViewer.ScrollToEnd();
    }

    private async void SendButton_Click(object sender, RoutedEventArgs e)
    {
        await SendAsync();
    }

    private async void InputBox_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Enter sends and Shift+Enter keeps the new line.
        if (e.Key != Key.Enter || Keyboard.Modifiers.HasFlag(ModifierKeys.Shift)) return;
        e.Handled = true;
        if (ViewModel.CanSendMessage) await SendAsync();
    }

    private void StopButton_Click(object sender, RoutedEventArgs e)
    {
        CancelPendingRequest();
    }

    /// <summary>
    /// Every failure ends in the status line, because the async void handlers that call this must
    /// not throw.
    /// </summary>
    private async Task SendAsync()
    {
        var viewModel = ViewModel;
        string prompt = viewModel.InputText.Trim();
        if (prompt.Length == 0)
        {
            viewModel.StatusText = "Type a message to send.";
            return;
        }

        // Read before StartConversation, whose selection step clears the flag.
        bool temporary = viewModel.IsTemporaryChat;
        var conversation = viewModel.SelectedConversation;
        if (conversation is null)
        {
            // A new chat takes the saved provider and model; an open chat keeps its own.
            var settings = AISettingsStore.Load();
            string modelId = settings.GetProfile(settings.Provider).ModelId;
            if (string.IsNullOrWhiteSpace(modelId))
            {
                viewModel.StatusText = "Choose a provider and model in Settings before sending a prompt.";
                return;
            }

            conversation = new ChatConversation
            {
                Title = MakeTitle(prompt),
                Provider = settings.Provider,
                ModelId = modelId
            };
            viewModel.StartConversation(conversation, temporary);
        }

        var userMessage = AIChatMessage.User(prompt);
        conversation.Messages.Add(userMessage);
        conversation.UpdatedUtc = userMessage.CreatedUtc;
        viewModel.AddMessage(userMessage);
        viewModel.InputText = string.Empty;

        AIChatResponse response;
        var cancellation = new CancellationTokenSource();
        Session.RequestCancellation = cancellation;
        viewModel.IsBusy = true;
        viewModel.StatusText = "Waiting for a reply...";
        try
        {
            // A copy is sent, so the request never sees the list change under it.
            response = await AIChatRequestService.SendAsync(
                conversation.Id,
                conversation.Provider,
                conversation.ModelId,
                conversation.Messages.ToArray(),
                cancellation.Token);
        }
        catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
        {
            viewModel.StatusText = "Request stopped.";
            return;
        }
        catch (Exception exception)
        {
            // A timeout is also an OperationCanceledException, but not one the user asked for.
            viewModel.StatusText = "Could not get a reply: " + exception.Message;
            return;
        }
        finally
        {
            Session.RequestCancellation = null;
            cancellation.Dispose();
            viewModel.IsBusy = false;
        }

        var reply = AIChatMessage.Assistant(response.Text);
        conversation.Messages.Add(reply);
        conversation.UpdatedUtc = reply.CreatedUtc;
        viewModel.AddMessage(reply);
        viewModel.StatusText = temporary ? "Temporary chat (messages not saved)" : string.Empty;

        try
        {
            if (response.TokenUsage is not null)
            {
                Session.UsageStore.Record(conversation.Id, conversation.Provider, conversation.ModelId, response.TokenUsage);
                viewModel.SetUsageRecords(Session.UsageStore.LoadAll());
            }

            if (!temporary)
            {
                Session.HistoryStore.Save(conversation);
                viewModel.UpsertConversation(conversation);
                RefreshConversationList();
            }
        }
        catch (Exception exception)
        {
            viewModel.StatusText = "The reply could not be saved: " + exception.Message;
        }
    }

    private static string MakeTitle(string prompt)
    {
        string title = prompt.ReplaceLineEndings(" ");
        return title.Length <= TitleLength ? title : title[..TitleLength].TrimEnd() + "…";
    }

    private void ConversationList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // The list's selection binding is one-way, so only a row the user picks is passed on;
        // a selection dropped when the list is rebuilt is ignored.
        if (e.AddedItems.Count > 0 && e.AddedItems[0] is ChatConversation conversation)
            ViewModel.SelectedConversation = conversation;
    }

    /// <summary>
    /// ChatConversation raises no change events, so rows are redrawn to show a new title or time,
    /// and the selection the rebuild dropped is read back from the view model.
    /// </summary>
    private void RefreshConversationList()
    {
        ConversationList.Items.Refresh();
        ConversationList.GetBindingExpression(Selector.SelectedItemProperty)?.UpdateTarget();
    }

    private void NewChatButton_Click(object sender, RoutedEventArgs e)
    {
        // The next Send starts the conversation; the temporary toggle keeps its state.
        ViewModel.SelectedConversation = null;
        ViewModel.StatusText = string.Empty;
    }

    private void PinButton_Click(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.DataContext is not ChatConversation conversation) return;

        conversation.IsPinned = !conversation.IsPinned;
        try
        {
            Session.HistoryStore.Save(conversation);
        }
        catch (Exception exception)
        {
            conversation.IsPinned = !conversation.IsPinned;
            ViewModel.StatusText = "Could not update the chat: " + exception.Message;
            return;
        }

        // SetHistory puts pinned chats first. An open chat with no row (temporary, or not saved
        // because its first request failed) is dropped by SetHistory, so it is shown again.
        var selected = ViewModel.SelectedConversation;
        bool temporary = ViewModel.IsTemporaryChat;
        ViewModel.SetHistory(ViewModel.Conversations.ToList(), selected?.Id);
        if (selected is not null && ViewModel.SelectedConversation is null)
            ViewModel.StartConversation(selected, temporary);
        RefreshConversationList();
    }

    private void DeleteButton_Click(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.DataContext is not ChatConversation conversation) return;

        try
        {
            Session.HistoryStore.Delete(conversation.Id);
            ViewModel.RemoveConversation(conversation.Id);
        }
        catch (Exception exception)
        {
            ViewModel.StatusText = "Could not delete the chat: " + exception.Message;
        }
    }

    private void DeleteAllButton_Click(object sender, RoutedEventArgs e)
    {
        if (ViewModel.Conversations.Count == 0) return;

        // Only a Yes answer deletes. Closing the box counts as No.
        var confirmation = MessageBox.Show(
            "Permanently delete all saved chats on this PC? Tracked usage will not be reset.",
            "Delete all chats",
            MessageBoxButton.YesNo,
            MessageBoxImage.Warning);
        if (confirmation != MessageBoxResult.Yes) return;

        try
        {
            Session.HistoryStore.Clear();
            // Removed one by one rather than through SetHistory, so an open temporary chat stays.
            foreach (var conversation in ViewModel.Conversations.ToList())
                ViewModel.RemoveConversation(conversation.Id);
        }
        catch (Exception exception)
        {
            ViewModel.StatusText = "Could not delete the saved chats: " + exception.Message;
        }
    }

    private void SettingsButton_Click(object sender, RoutedEventArgs e)
    {
        OpenSettings(showUsage: false);
    }

    private void UsageButton_Click(object sender, RoutedEventArgs e)
    {
        OpenSettings(showUsage: true);
    }

    private void OpenSettings(bool showUsage)
    {
        var window = new AIConnectorSettingsWindow();
        // Owned like the Settings command's window, so it stays above the window it came from.
        if (_poppedOutWindow is not null)
            window.Owner = _poppedOutWindow;
        else
            new WindowInteropHelper(window).Owner = Process.GetCurrentProcess().MainWindowHandle;
        if (showUsage) window.ShowUsagePage();
        window.Show();
    }

    private void PopOutButton_Click(object sender, RoutedEventArgs e)
    {
        AIChatWindow.OpenPoppedOut();
    }
}
