/*
 * Holds one process-wide chat session: the view model, the chat history and usage stores, and the
 * cancellation source for the running request. EnsureLocalDataLoaded copies the saved chats and
 * the usage records into the view model. Each load is marked done only after it succeeds, so a
 * failed load is retried on the next call, and the error is shown through StatusText.
 */
using IxviVex.AI.Models;
using IxviVex.AI.Storage;
using IxviVex.Commands.ViewModels;
using System.Threading;

namespace IxviVex.Commands.Services
{
    internal sealed class AIChatSession
    {
        /// <summary>
        /// Each flag is set only after its load succeeds. Repeated calls then skip data that is
        /// already loaded.
        /// </summary>
        private bool _historyLoaded;
        private bool _usageLoaded;

        public static AIChatSession Shared { get; } = new();
        public AIChatViewModel ViewModel { get; } = new();
        public AIChatHistoryStore HistoryStore { get; } = new();
        public AIUsageStore UsageStore { get; } = new();
        public CancellationTokenSource? RequestCancellation { get; set; }

        public void EnsureLocalDataLoaded()
        {
            if (!_historyLoaded)
            {
                try
                {
                    ViewModel.SetHistory(HistoryStore.LoadAll());
                    _historyLoaded = true;
                }
                catch (Exception exception)
                {
                    // A failed history load does not stop the usage load below, but a later usage
                    // error overwrites this status message.
                    ViewModel.StatusText = "Could not load saved chats: " + exception.Message;
                }
            }

            if (!_usageLoaded)
            {
                try
                {
                    ViewModel.SetUsageRecords(UsageStore.LoadAll());
                    _usageLoaded = true;
                }
                catch (Exception exception)
                {
                    ViewModel.StatusText = "Saved chats loaded, but tracked usage could not be read: "
                        + exception.Message;
                }
            }
        }
    }
}
