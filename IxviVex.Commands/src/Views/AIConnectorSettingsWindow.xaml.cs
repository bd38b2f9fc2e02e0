/*
 * Shows and edits one AI provider connection at a time, and shows a summary of locally recorded
 * token usage on a second page. The constructor loads the saved settings into the fields, and only
 * then attaches the change handlers. From then on, any edit resets the success display and marks
 * the settings as unsaved. Load, Test and Save all build an AIProviderClient from the current
 * fields. Load and Test run through RunBusyAsync, which locks the controls and sends any exception
 * to ShowError. There the message has the API key masked and is turned into user-facing text.
 * Saving writes an entered key and the updated profile. After that, _settings holds the saved
 * settings and is used for later profile lookups.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using IxviVex.AI.Models;
using IxviVex.AI.Services;
using IxviVex.AI.Storage;
using IxviVex.Commands.Services;
using IxviVex.Commands.ViewModels;

namespace IxviVex.Commands.Views
{
    public partial class AIConnectorSettingsWindow : Window
    {
        /// <summary>
        /// Status color used whenever the success display is reset; ResetConnectionTestStatus
        /// applies it, and SetConnectionTestSucceeded replaces it.
        /// </summary>
        private static readonly Brush NormalStatusBrush = new SolidColorBrush(Color.FromRgb(184, 195, 209));
        /// <summary>
        /// One store instance serves both reading the usage summary and clearing usage.
        /// </summary>
        private readonly AIUsageStore _usageStore = new AIUsageStore();
        /// <summary>
        /// Settings as last loaded or saved; it supplies per-provider profiles when switching
        /// providers and the saved model ID after a model load.
        /// </summary>
        private AIConnectionSettings _settings;
        /// <summary>
        /// True until the constructor has filled the fields, so handlers that are raised during
        /// that fill do nothing.
        /// </summary>
        private bool _initializing = true;

        public AIConnectorSettingsWindow()
        {
            InitializeComponent();
            ProviderComboBox.ItemsSource = Enum.GetValues<AIProvider>();
            _settings = AISettingsStore.Load();
            ProviderComboBox.SelectedItem = _settings.Provider;
            // The profile's endpoint is blank when the default was saved, so the provider default
            // is shown in its place.
            var profile = _settings.GetProfile(_settings.Provider);
            EndpointBox.Text = string.IsNullOrWhiteSpace(profile.Endpoint)
                ? AIProviderClient.GetDefaultEndpoint(_settings.Provider)
                : profile.Endpoint;
            if (!string.IsNullOrWhiteSpace(profile.ModelId))
            {
                ModelComboBox.Text = profile.ModelId;
            }
            _initializing = false;

            // Handlers are attached after _initializing is cleared and after the fields are
            // filled, so the initial values don't show "Unsaved changes".
            EndpointBox.TextChanged += ConnectionSetting_Changed;
            ApiKeyBox.PasswordChanged += ConnectionSetting_Changed;
            ModelComboBox.SelectionChanged += ConnectionSetting_Changed;
            // An editable ComboBox has no TextChanged event of its own; listening for the bubbled
            // TextBoxBase.TextChangedEvent catches typing in its inner text box.
            ModelComboBox.AddHandler(
                System.Windows.Controls.Primitives.TextBoxBase.TextChangedEvent,
                new TextChangedEventHandler(ModelTextChanged));
            UsagePeriodComboBox.SelectionChanged += UsagePeriodComboBox_SelectionChanged;
            UpdateProviderFields();
            StatusText.Text = GetReadyStatus(_settings.Provider);
        }

        /// <summary>
        /// Falls back to OpenAI when nothing is selected, so the methods that read the provider
        /// always get a value.
        /// </summary>
        private AIProvider SelectedProvider =>
            ProviderComboBox.SelectedItem is AIProvider provider
                ? provider
                : AIProvider.OpenAI;

        public void ShowUsagePage()
        {
            SetSettingsPage(showUsage: true);
        }

        private void ProviderComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Skips selection changes made while the constructor is still filling the fields.
            if (_initializing || ProviderComboBox.SelectedItem is not AIProvider provider)
            {
                return;
            }

            ResetConnectionTestStatus();
            var profile = _settings.GetProfile(provider);
            EndpointBox.Text = string.IsNullOrWhiteSpace(profile.Endpoint)
                ? AIProviderClient.GetDefaultEndpoint(provider)
                : profile.Endpoint;
            // Dropping the previous provider's model list keeps GetModelId from returning a stale
            // AIModel that belongs to another provider.
            ModelComboBox.ItemsSource = null;
            ModelComboBox.Text = profile.ModelId;
            // A typed key is not carried over to the new provider; GetApiKey then falls back to
            // that provider's saved key.
            ApiKeyBox.Clear();
            UpdateProviderFields();
            StatusText.Text = GetReadyStatus(provider);
        }

        private async void LoadModelsButton_Click(object sender, RoutedEventArgs e)
        {
            // GetApiKey returns null only after it has already written a prompt to the status
            // line, so returning here leaves that prompt visible.
            string? apiKey = GetApiKey();
            if (apiKey is null)
            {
                return;
            }

            ResetConnectionTestStatus();
            await RunBusyAsync(async () =>
            {
                var client = new AIProviderClient(SelectedProvider, apiKey, EndpointBox.Text);
                var models = await client.GetModelsAsync(default);
                ModelComboBox.ItemsSource = models;
                ModelComboBox.DisplayMemberPath = nameof(AIModel.DisplayName);
                // SelectedValuePath is Id, so setting SelectedValue below matches the saved model
                // by ID, not by display name; if no loaded model has that ID, nothing is selected.
                ModelComboBox.SelectedValuePath = nameof(AIModel.Id);

                var savedModelId = _settings.GetProfile(SelectedProvider).ModelId;
                if (!string.IsNullOrWhiteSpace(savedModelId))
                {
                    ModelComboBox.SelectedValue = savedModelId;
                }

                // Filling the list and selecting a value can raise SelectionChanged and show
                // "Unsaved changes"; this line runs last and replaces that text.
                StatusText.Text = models.Count == 0
                    ? SelectedProvider == AIProvider.Ollama
                        ? "Ollama is connected, but no local models are installed. Run `ollama pull <model>` and load models again."
                        : "Connected, but this provider returned no models."
                    : $"Loaded {models.Count} model(s).";
            });
        }

        private async void TestButton_Click(object sender, RoutedEventArgs e)
        {
            string? apiKey = GetApiKey();
            string modelId = GetModelId();
            // When both the key and the model are missing, the model prompt overwrites the key
            // prompt that GetApiKey wrote.
            if (apiKey is null || string.IsNullOrWhiteSpace(modelId))
            {
                if (string.IsNullOrWhiteSpace(modelId))
                {
                    StatusText.Text = "Select a model or enter its exact model ID.";
                }
                return;
            }

            ResetConnectionTestStatus();
            await RunBusyAsync(async () =>
            {
                var client = new AIProviderClient(SelectedProvider, apiKey, EndpointBox.Text);
                // If the call throws, the success display below is skipped and RunBusyAsync passes
                // the exception to ShowError.
                await client.TestConnectionAsync(modelId, default);
                SetConnectionTestSucceeded(SelectedProvider == AIProvider.Ollama
                    ? "Ollama is connected and the selected local model responded."
                    : "Connection successful. The provider accepted the selected model.");
            });
        }

        private void SaveButton_Click(object sender, RoutedEventArgs e)
        {
            string modelId = GetModelId();
            if (string.IsNullOrWhiteSpace(modelId))
            {
                StatusText.Text = "Select a model or enter its exact model ID before saving.";
                return;
            }

            try
            {
                // A blank box means "keep the saved key", so the stored key is used only for the
                // check below and is not rewritten.
                string enteredKey = ApiKeyBox.Password.Trim();
                string? apiKey = enteredKey.Length > 0
                    ? enteredKey
                    : AISettingsStore.LoadApiKey(SelectedProvider);
                if (SelectedProvider != AIProvider.Ollama && string.IsNullOrWhiteSpace(apiKey))
                {
                    StatusText.Text = "Enter an API key before saving this provider.";
                    return;
                }
                // Constructing the client validates the endpoint before it is saved.
                _ = new AIProviderClient(SelectedProvider, apiKey ?? "", EndpointBox.Text);

                // A new settings object carries over the existing profiles and external apps; only
                // the provider and the selected profile change.
                var settings = new AIConnectionSettings
                {
                    Provider = SelectedProvider,
                    Profiles = _settings.Profiles,
                    ExternalApps = _settings.ExternalApps
                };
                settings.SetProfile(new AIProviderProfile
                {
                    Provider = SelectedProvider,
                    ModelId = modelId,
                    Endpoint = IsDefaultEndpoint(SelectedProvider, EndpointBox.Text)
                        ? ""
                        : EndpointBox.Text.Trim().TrimEnd('/')
                });

                // The key is written before the settings file; if Save then throws, the new key is
                // already stored, while _settings and the key box stay unchanged.
                if (enteredKey.Length > 0)
                {
                    AISettingsStore.SaveApiKey(settings.Provider, enteredKey);
                }

                AISettingsStore.Save(settings);
                _settings = settings;
                ApiKeyBox.Clear();
                string savedMessage = SelectedProvider == AIProvider.Ollama
                    ? "Ollama settings saved successfully! You can close this window now."
                    : "Settings saved successfully! You can close this window now.";
                SetConnectionTestSucceeded(savedMessage);
            }
            catch (Exception ex)
            {
                ShowError(ex);
            }
        }

        /// <summary>
        /// Returns "" for Ollama so callers go ahead without a key, the typed key if there is one,
        /// otherwise the saved key, and null (with a status prompt) when none exists.
        /// </summary>
        private string? GetApiKey()
        {
            if (SelectedProvider == AIProvider.Ollama)
            {
                return "";
            }

            string enteredKey = ApiKeyBox.Password.Trim();
            if (enteredKey.Length > 0)
            {
                return enteredKey;
            }

            var savedKey = AISettingsStore.LoadApiKey(SelectedProvider);
            if (savedKey is not null)
            {
                return savedKey;
            }

            StatusText.Text = "Enter an API key for the selected provider.";
            return null;
        }

        /// <summary>
        /// Ollama hides every API-key control; the hint texts and the load button label switch
        /// between three cases: Ollama, OpenRouter and all other providers.
        /// </summary>
        private void UpdateProviderFields()
        {
            bool isOllama = SelectedProvider == AIProvider.Ollama;
            var visibility = isOllama ? Visibility.Collapsed : Visibility.Visible;
            ApiKeyLabel.Visibility = visibility;
            ApiKeyBox.Visibility = visibility;
            ApiKeyHint.Visibility = visibility;
            EndpointHint.Text = isOllama
                ? "Local only: connect to Ollama on this PC. Remote and non-loopback endpoints are blocked."
                : SelectedProvider == AIProvider.OpenRouter
                    ? "OpenRouter's compatible API endpoint. Your API key and prompts are sent to OpenRouter."
                    : "Use the provider default, or a trusted compatible HTTPS endpoint. Your API key and prompts are sent to this endpoint.";
            ModelHint.Text = isOllama
                ? "Start Ollama, install a model, then click Load models to detect the local server and list its models. No API key is needed."
                : SelectedProvider == AIProvider.OpenRouter
                    ? "Enter your OpenRouter API key, then load the available models. OpenRouter model IDs include the provider, such as `openai/gpt-4o`."
                    : "Enter the selected provider's API key above, then click Load models. The key must have permission to list models.";
            LoadModelsButton.Content = isOllama ? "Detect / Load" : "Load models";
        }

        /// <summary>
        /// Chooses the initial status text by whether a key is already saved for the provider, so
        /// the user knows whether typing one is needed.
        /// </summary>
        private static string GetReadyStatus(AIProvider provider)
        {
            if (provider == AIProvider.Ollama)
            {
                return "Click Detect / Load to check whether Ollama is running on this PC and list installed models.";
            }

            return AISettingsStore.LoadApiKey(provider) is null
                ? provider == AIProvider.OpenRouter
                    ? "Enter your OpenRouter API key to load models and test the connection."
                    : "Enter an API key to load models and test the connection."
                : "Saved connection settings loaded. The saved API key is ready to use.";
        }

        /// <summary>
        /// With DisplayMemberPath set, the ComboBox text shows the display name, so a selected
        /// AIModel's Id is preferred; typed text is used only when no loaded model is selected.
        /// </summary>
        private string GetModelId()
        {
            return ModelComboBox.SelectedItem is AIModel model
                ? model.Id
                : ModelComboBox.Text.Trim();
        }

        /// <summary>
        /// Locks the controls for the length of the action and catches every exception, so the
        /// async void click handlers that await this never let an exception escape. The finally
        /// block re-enables the controls but leaves the status text to the action or to ShowError.
        /// </summary>
        private async System.Threading.Tasks.Task RunBusyAsync(Func<System.Threading.Tasks.Task> action)
        {
            SetBusy(true);
            try
            {
                await action();
            }
            catch (Exception ex)
            {
                ShowError(ex);
            }
            finally
            {
                SetBusy(false);
            }
        }

        /// <summary>
        /// Close is disabled as well, so the window cannot be closed from its button while a
        /// request is in progress.
        /// </summary>
        private void SetBusy(bool busy)
        {
            ProviderComboBox.IsEnabled = !busy;
            ApiKeyBox.IsEnabled = !busy;
            EndpointBox.IsEnabled = !busy;
            ModelComboBox.IsEnabled = !busy;
            LoadModelsButton.IsEnabled = !busy;
            TestButton.IsEnabled = !busy;
            SaveButton.IsEnabled = !busy;
            CloseButton.IsEnabled = !busy;

            if (busy)
            {
                StatusText.Text = "Contacting provider...";
            }
        }

        /// <summary>
        /// Any edit to the endpoint, key or model clears the success icon, because an earlier test
        /// or save no longer describes the current fields.
        /// </summary>
        private void ConnectionSetting_Changed(object sender, RoutedEventArgs e)
        {
            if (_initializing)
            {
                return;
            }

            ResetConnectionTestStatus();
            StatusText.Text = "Unsaved changes. Click 'Save settings' to apply (or 'Test connection' first).";
        }

        private void ModelTextChanged(object sender, TextChangedEventArgs e)
        {
            ConnectionSetting_Changed(sender, e);
        }

        private void ConnectionPageButton_Click(object sender, RoutedEventArgs e)
        {
            SetSettingsPage(showUsage: false);
        }

        private void UsagePageButton_Click(object sender, RoutedEventArgs e)
        {
            SetSettingsPage(showUsage: true);
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        /// <summary>
        /// Switches between the connection page and the usage page together with their action bars,
        /// and restyles the two tab buttons. The usage summary is reloaded each time its page is
        /// shown, so it is current. FindResource throws if a named brush is missing.
        /// </summary>
        private void SetSettingsPage(bool showUsage)
        {
            ConnectionPanel.Visibility = showUsage ? Visibility.Collapsed : Visibility.Visible;
            UsagePanel.Visibility = showUsage ? Visibility.Visible : Visibility.Collapsed;
            ConnectionActions.Visibility = showUsage ? Visibility.Collapsed : Visibility.Visible;
            UsageActions.Visibility = showUsage ? Visibility.Visible : Visibility.Collapsed;
            ConnectionPageButton.Background = showUsage
                ? (Brush)FindResource("ControlSurfaceBrush")
                : (Brush)FindResource("AccentBrush");
            ConnectionPageButton.Foreground = showUsage
                ? (Brush)FindResource("PrimaryTextBrush")
                : new SolidColorBrush(Color.FromRgb(28, 42, 58));
            UsagePageButton.Background = showUsage
                ? (Brush)FindResource("AccentBrush")
                : (Brush)FindResource("ControlSurfaceBrush");
            UsagePageButton.Foreground = showUsage
                ? new SolidColorBrush(Color.FromRgb(28, 42, 58))
                : (Brush)FindResource("PrimaryTextBrush");
            if (showUsage)
            {
                RefreshUsageSummary();
            }
        }

        /// <summary>
        /// Refreshes only once UsageTotalText is assigned, so a selection change raised before the
        /// named elements exist doesn't touch them.
        /// </summary>
        private void UsagePeriodComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (UsageTotalText is not null)
            {
                RefreshUsageSummary();
            }
        }

        private void RefreshUsageSummary()
        {
            try
            {
                var records = _usageStore.LoadAll();
                // The period comes from the Tag of the selected item and defaults to "This month";
                // any tag other than "All time" or "Today" filters to the current month.
                var period = ((ComboBoxItem?)UsagePeriodComboBox.SelectedItem)?.Tag as string ?? "This month";
                var today = DateTime.Today;
                var filtered = records.Where(record =>
                {
                    if (period == "All time")
                    {
                        return true;
                    }

                    // Records are compared in local dates, so "Today" means the user's calendar
                    // day, not the UTC day.
                    var date = record.RecordedUtc.LocalDateTime.Date;
                    return period == "Today"
                        ? date == today
                        : date.Year == today.Year && date.Month == today.Month;
                }).ToArray();

                long inputTokens = filtered.Sum(record => record.InputTokens);
                long outputTokens = filtered.Sum(record => record.OutputTokens);
                int responseCount = filtered.Length;
                UsageInputText.Text = AIChatViewModel.FormatTokenCount(inputTokens);
                UsageOutputText.Text = AIChatViewModel.FormatTokenCount(outputTokens);
                // checked turns an overflowing total into an OverflowException, which the catch
                // below shows as "Unavailable" rather than as a wrapped negative number.
                UsageTotalText.Text = AIChatViewModel.FormatTokenCount(checked(inputTokens + outputTokens));
                UsageInputText.ToolTip = $"{inputTokens:N0} input tokens";
                UsageOutputText.ToolTip = $"{outputTokens:N0} output tokens";
                UsageTotalText.ToolTip = $"{checked(inputTokens + outputTokens):N0} total tokens";
                UsageResponsesText.Text = $"{responseCount:N0} {(responseCount == 1 ? "response" : "responses")} with reported usage";

                // Min over nullable values gives null for an empty list instead of throwing. The
                // start date is taken from all records, not only the filtered ones.
                var trackingStarted = records.Select(record => (DateTimeOffset?)record.RecordedUtc).Min();
                string since = trackingStarted.HasValue
                    ? $"Tracked since {trackingStarted.Value.LocalDateTime:MMM d, yyyy}."
                    : "No provider-reported usage has been recorded yet.";
                UsageCoverageText.Text = $"{since} Chat requests made through Miverel AI on this PC only. Provider-reported counts may differ from billing; this is not remaining quota.";
            }
            catch (Exception ex)
            {
                UsageTotalText.Text = "Unavailable";
                UsageInputText.Text = "—";
                UsageOutputText.Text = "—";
                UsageResponsesText.Text = "Usage history could not be loaded.";
                // Access and decryption failures get a permissions hint; any other error shows its
                // own message.
                UsageCoverageText.Text = ex is IOException or UnauthorizedAccessException or CryptographicException
                    ? "Check that this Windows user can access the local usage data."
                    : $"Could not read local usage data: {ex.Message}";
            }
        }

        private void ResetUsageButton_Click(object sender, RoutedEventArgs e)
        {
            var confirmation = MessageBox.Show(this,
                "Permanently reset tracked usage data on this PC? Saved chats will not be deleted.",
                "Reset usage data",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning);
            if (confirmation != MessageBoxResult.Yes)
            {
                return;
            }

            try
            {
                _usageStore.Clear();
                // The shared chat view model is handed the reloaded records, so its usage counters
                // match the cleared store.
                AIChatSession.Shared.ViewModel.SetUsageRecords(_usageStore.LoadAll());
                RefreshUsageSummary();
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, $"Could not reset usage data: {ex.Message}", "AI Connector", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        private void ResetConnectionTestStatus()
        {
            SuccessIcon.Visibility = Visibility.Collapsed;
            StatusText.Foreground = NormalStatusBrush;
        }

        /// <summary>
        /// Used for both a successful test and a successful save; the green text and icon stay
        /// until ResetConnectionTestStatus runs on the next edit or action.
        /// </summary>
        private void SetConnectionTestSucceeded(string message)
        {
            SuccessIcon.Visibility = Visibility.Visible;
            StatusText.Foreground = new SolidColorBrush(Color.FromRgb(85, 217, 138));
            StatusText.Text = message;
        }

        /// <summary>
        /// The key is masked before any truncation, because a key cut by the 800-character limit
        /// would no longer match and part of it could remain visible. The masked text then goes to
        /// GetUserFacingError, and the final message is capped at 500 characters for the status
        /// line and the dialog.
        /// </summary>
        private void ShowError(Exception exception)
        {
            ResetConnectionTestStatus();
            string message = exception.Message;
            string apiKey = ApiKeyBox.Password.Trim();
            if (string.IsNullOrEmpty(apiKey))
            {
                apiKey = AISettingsStore.LoadApiKey(SelectedProvider) ?? "";
            }
            if (!string.IsNullOrEmpty(apiKey))
            {
                message = message.Replace(apiKey, "[hidden]", StringComparison.Ordinal);
            }
            if (message.Length > 800)
            {
                message = message[..800] + "…";
            }
            message = GetUserFacingError(exception, message);
            if (message.Length > 500)
            {
                message = message[..500] + "...";
            }

            StatusText.Text = message;
            MessageBox.Show(this, message, "AI Connector", MessageBoxButton.OK, MessageBoxImage.Warning);
        }

        private string GetUserFacingError(Exception exception, string detail)
        {
            // HttpClient timeouts surface as TaskCanceledException.
            if (exception is TaskCanceledException)
            {
                return SelectedProvider == AIProvider.Ollama
                    ? "Ollama took too long to respond. Check that it is running and the selected model is loaded, then try again."
                    : "The provider did not respond in time. Check your internet connection and try again.";
            }

            // An HttpRequestException with no StatusCode means no HTTP response arrived, such as a
            // refused connection to the local Ollama server.
            if (SelectedProvider == AIProvider.Ollama &&
                exception is HttpRequestException { StatusCode: null })
            {
                return "Ollama is not responding at the configured local endpoint. Start Ollama on this PC, then click Detect / Load again.";
            }

            if (SelectedProvider == AIProvider.Gemini &&
                detail.Contains("no longer available to new users", StringComparison.OrdinalIgnoreCase))
            {
                // For example, a detail that contains "update your code to use models/abc-2"
                // yields the ID "abc-2". A loaded model then matches if its Id is "models/abc-2"
                // or "abc-2".
                var match = Regex.Match(detail, @"update your code to use models/(?<id>[A-Za-z0-9._-]+)", RegexOptions.IgnoreCase);
                string recommendedId = match.Success ? match.Groups["id"].Value : "";
                // The search runs only when ItemsSource holds loaded AIModel objects; after a
                // provider switch it is null, so the message without an automatic selection is
                // used.
                var recommendedModel = string.IsNullOrWhiteSpace(recommendedId)
                    ? null
                    : (ModelComboBox.ItemsSource as IEnumerable<AIModel>)?.FirstOrDefault(model =>
                        string.Equals(model.Id, "models/" + recommendedId, StringComparison.OrdinalIgnoreCase)
                        || string.Equals(model.Id, recommendedId, StringComparison.OrdinalIgnoreCase));

                if (recommendedModel is not null)
                {
                    // This selection can raise SelectionChanged and show "Unsaved changes", but
                    // ShowError then overwrites the status with the returned message.
                    ModelComboBox.SelectedValue = recommendedModel.Id;
                    return $"Google no longer allows this API key to use the selected model. We selected Google's recommended {recommendedModel.DisplayName}. Test the connection, then save settings.";
                }

                return "Google no longer allows this API key to use the selected model. Click Load models and choose a model available to your key, then test and save settings." +
                    (string.IsNullOrWhiteSpace(recommendedId) ? "" : $" Google recommends {recommendedId}; choose it if it appears in the list.");
            }

            // Takes a three-digit code that follows an opening parenthesis and comes before
            // whitespace. For example, "Request failed (404 Not Found)" gives "404"; with no
            // match, the detail is returned unchanged.
            var statusMatch = Regex.Match(detail, @"\((?<code>\d{3})\s");
            string statusCode = statusMatch.Success ? statusMatch.Groups["code"].Value : "";
            return statusCode switch
            {
                "401" => "The provider rejected this API key. Check that it is valid for the selected provider and try again.",
                "403" => "The API key does not have permission to use this service or model. Check the provider's API access settings.",
                "404" => SelectedProvider == AIProvider.Ollama
                    ? "Ollama could not find that local model. Click Detect / Load and select an installed model, or install one with `ollama pull <model>`."
                    : SelectedProvider == AIProvider.Gemini
                        ? "The selected Gemini model or endpoint was not found. Click Load models and choose a model available to your API key."
                        : "The selected model or endpoint was not found. Check the endpoint and choose a model from Load models.",
                "429" => "The provider's usage limit or quota was reached. Check your provider account or try again later.",
                _ => detail
            };
        }

        /// <summary>
        /// Trailing slashes, surrounding spaces and letter case are ignored, so the default
        /// endpoint followed by "/" still counts as the default and is saved as empty.
        /// </summary>
        private static bool IsDefaultEndpoint(AIProvider provider, string endpoint)
        {
            return string.Equals(
                endpoint.Trim().TrimEnd('/'),
                AIProviderClient.GetDefaultEndpoint(provider),
                StringComparison.OrdinalIgnoreCase);
        }
    }
}
