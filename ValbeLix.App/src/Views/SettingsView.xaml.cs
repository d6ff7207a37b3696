/*
 * Settings screen with five sections (general, models, models-ai, transcription, mcp) covering
 * account, billing, calendar, MCP client connections, the import service key, bring-your-own-key
 * providers and local speech models. Most sections are painted by Render methods that clear and
 * rebuild controls from current settings and service state. Click handlers change a setting and
 * then call the matching Render method again. Service change events are subscribed when the view
 * loads and removed when it unloads, and each handler marshals back to the UI thread before
 * repainting. A shared flag keeps the change handlers from writing values back to settings while
 * RenderLocalAI is setting controls itself.
 */
using System.Windows;
using System.Windows.Controls;
using ValbeLix.App.Services;
using ValbeLix.Core.LocalAI;
using ValbeLix.Core.Services;
using Button = System.Windows.Controls.Button;
using Clipboard = System.Windows.Clipboard;
using ProgressBar = System.Windows.Controls.ProgressBar;

namespace ValbeLix.App.Views;

public partial class SettingsView : System.Windows.Controls.UserControl {

    private readonly AppServices _services;
    /// <summary>
    /// Sign-out callback supplied by the host; OnSignOut calls it only after the user confirms.
    /// </summary>
    private readonly RoutedEventHandler _signOut;
    /// <summary>
    /// The three handler delegates are built once and kept in fields so that Unloaded removes the
    /// exact instances that Loaded added; a fresh lambda at each site would never match and would
    /// stay subscribed.
    /// </summary>
    private readonly Action _profileChanged;
    private readonly Action _modelsChanged;
    private readonly Action _recordingChanged;
    /// <summary>
    /// True only while RenderLocalAI runs. OnOfflineModeChanged, OnProviderModelChanged and
    /// OnCustomUrlChanged check it and return early, so values the repaint puts into the checkbox
    /// and text boxes are not saved back as user edits.
    /// </summary>
    private bool _renderingLocalAI;

    public SettingsView(AppServices services, RoutedEventHandler signOut) {
        _services = services;
        _signOut = signOut;
        InitializeComponent();
        // Service events may be raised off the UI thread; Dispatcher.Invoke runs the repaint
        // synchronously on the view's thread, where WPF controls must be touched.
        _profileChanged = () => Dispatcher.Invoke(RenderBilling);
        _modelsChanged = () => Dispatcher.Invoke(RenderLocalAI);
        _recordingChanged = () => Dispatcher.Invoke(RenderModeLock);
        // Loaded and Unloaded can each fire more than once as the view enters and leaves the
        // visual tree. Subscribing in one and unsubscribing in the other keeps each subscription
        // paired, and every load repaints all sections from fresh state.
        Loaded += (_, _) => {
            _services.Profile.Changed += _profileChanged;
            _services.LocalModels.Changed += _modelsChanged;
            // Coordinator can be null; in that case the recording lock is never subscribed and
            // RenderModeLock treats the app as idle.
            if (Coordinator is { } coordinator)
                coordinator.StateChanged += _recordingChanged;
            Analytics.Screen("Settings");
            Analytics.Capture("settings_opened");
            EmailText.Text = _services.Auth.Email ?? "";
            RenderBilling();
            RenderLocalAI();
            ManualMcpCommand.Text = MCPClientConnectors.ManualCommand;
            RenderGranola();
            // Both calls are started without awaiting, so the MCP rows and the calendar card fill
            // in after Loaded returns. Their exceptions are not observed here.
            _ = RenderMcpClientsAsync();
            _ = RenderCalendar();
        };
        Unloaded += (_, _) => {
            _services.Profile.Changed -= _profileChanged;
            _services.LocalModels.Changed -= _modelsChanged;
            if (Coordinator is { } coordinator)
                coordinator.StateChanged -= _recordingChanged;
            Analytics.Capture("settings_closed");
        };
    }

    /// <summary>
    /// Nav elements carry their section name in Tag; senders without a string Tag are ignored. The
    /// analytics event logs the raw tag lowercased, not the normalized name SelectSection settles
    /// on.
    /// </summary>
    private void OnSettingsSectionChanged(object sender, RoutedEventArgs e) {
        if (sender is not FrameworkElement { Tag: string section })
            return;
        SelectSection(section);
        Analytics.Capture("settings_page_opened", new Dictionary<string, object?> {
            ["page"] = section.ToLowerInvariant()
        });
    }

    public void SelectSection(string section) {
        // Input is trimmed and lowercased, and any unknown name falls back to general. For example
        // " Models-AI " becomes "models-ai", which checks ModelsNav, while "billing" shows the
        // general page.
        section = section.Trim().ToLowerInvariant();
        if (section is not "general" and not "models" and not "models-ai" and not "transcription" and not "mcp")
            section = "general";

        GeneralNav.IsChecked = section == "general";
        ModelsNav.IsChecked = section is "models" or "models-ai";
        TranscriptionNav.IsChecked = section == "transcription";
        McpNav.IsChecked = section == "mcp";

        // Page visibility is derived from the nav check states just set, so exactly one page is
        // visible and it always matches the checked nav item.
        GeneralPage.Visibility = GeneralNav.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
        ModelsPage.Visibility = ModelsNav.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
        TranscriptionPage.Visibility = TranscriptionNav.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
        McpPage.Visibility = McpNav.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
    }

    // ===== MCP =====

    private async Task RenderMcpClientsAsync() {
        // Clears the panel, then detects each MCPClient in enum order, one await at a time. Each
        // row is appended as soon as its state is known, so the list fills in progressively.
        McpClientsPanel.Children.Clear();
        foreach (var client in Enum.GetValues<MCPClient>()) {
            var state = await MCPClientConnectors.DetectAsync(client);
            var row = new Grid { Margin = new Thickness(0, 3, 0, 3) };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            // Clients that are not installed get dimmed text and no button. Connected clients show
            // a suffix and a Disconnect button; all other states get a primary-styled Connect
            // button.
            var notInstalled = state is MCPConnectionState.NotInstalled;
            row.Children.Add(new TextBlock {
                Text = MCPClientConnectors.DisplayName(client) +
                    (state is MCPConnectionState.Connected ? "  ·  Connected" : ""),
                Foreground = Brush(notInstalled ? "Fg3" : "Fg2"),
                VerticalAlignment = VerticalAlignment.Center
            });
            if (!notInstalled) {
                var button = ActionButton(state is MCPConnectionState.Connected ? "Disconnect" : "Connect", OnToggleMcpClient,
                    state is not MCPConnectionState.Connected);
                // The click handler reads the client and the state it had when this row was drawn
                // from the tuple stored in Tag.
                button.Tag = (client, state);
                Grid.SetColumn(button, 1);
                row.Children.Add(button);
            }
            McpClientsPanel.Children.Add(row);
        }
    }

    private async void OnToggleMcpClient(object sender, RoutedEventArgs e) {
        // The pattern match needs the exact (MCPClient, MCPConnectionState) tuple stored by
        // RenderMcpClientsAsync. The button is disabled to block a second click while the call
        // runs.
        if (sender is not Button { Tag: ValueTuple<MCPClient, MCPConnectionState> tag })
            return;
        ((Button)sender).IsEnabled = false;
        try {
            if (tag.Item2 is MCPConnectionState.Connected)
                await MCPClientConnectors.DisconnectAsync(tag.Item1);
            else
                await MCPClientConnectors.ConnectAsync(tag.Item1);
        }
        catch (Exception error) {
            // A failure is shown to the user and not rethrown, because an exception escaping an
            // async void handler would reach the dispatcher.
            System.Windows.MessageBox.Show(error.Message, "ValbeLix", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        // The list is rebuilt whether or not the call succeeded. That replaces the disabled
        // button, so it never needs to be re-enabled.
        await RenderMcpClientsAsync();
    }

    private void OnCopyMcpCommand(object sender, RoutedEventArgs e) {
        // Copies the same command text that the Loaded handler puts into ManualMcpCommand.
        Clipboard.SetText(MCPClientConnectors.ManualCommand);
    }

    // ===== Granola import =====

    private void RenderGranola() {
        // Chooses one of three blurbs: a prompt for a key when none is saved, otherwise wording
        // that depends on offline mode. RenderLocalAI calls this too, so the text follows mode
        // changes.
        var has = _services.Granola.HasKey;
        GranolaBlurb.Text = !has
            ? "Paste an API key from the Granola app to import your meetings. Granola issues keys on Business and Enterprise plans."
            : LocalAISettings.IsOfflineMode
                ? "Import your Granola meetings. They are stored on this PC like recorded ones."
                : "Import your Granola meetings. They are saved to your account like recorded ones, with insights and chat.";
        // Import stays disabled until a key has been saved.
        GranolaStatus.Text = has ? "API key saved on this device." : "";
        GranolaImportButton.IsEnabled = has;
    }

    private void OnSaveGranolaKey(object sender, RoutedEventArgs e) {
        // The key is trimmed, and an empty box is ignored with no message.
        var key = GranolaKeyBox.Password.Trim();
        if (key.Length == 0)
            return;
        // The prefix check is ordinal and case-sensitive. A rejected key is not saved, and the box
        // keeps its content so the user can correct it.
        if (!key.StartsWith("grn_", StringComparison.Ordinal)) {
            GranolaStatus.Text = "Granola keys normally begin with grn_.";
            return;
        }
        _services.Granola.SetApiKey(key);
        // The box is cleared after saving, and RenderGranola then shows the saved-key status and
        // enables Import.
        GranolaKeyBox.Clear();
        RenderGranola();
    }

    private async void OnImportGranola(object sender, RoutedEventArgs e) {
        GranolaImportButton.IsEnabled = false;
        try {
            // Progress messages may arrive from a background thread, so each one is marshalled to
            // the UI thread before it replaces the status text.
            var result = await _services.Meetings.ImportFromGranolaAsync(_services.Granola,
                message => Dispatcher.Invoke(() => GranolaStatus.Text = message));
            // The final summary overwrites the last progress message. For example 3 imported, 1
            // repaired, 5 skipped and 0 failed gives "Imported 3, repaired 1, skipped 5."; with 2
            // failed it ends ", failed 2."
            GranolaStatus.Text =
                $"Imported {result.Imported.Count}, repaired {result.Repaired.Count}, " +
                $"skipped {result.SkippedExisting}" +
                (result.Failed > 0 ? $", failed {result.Failed}." : ".");
        }
        catch (Exception error) {
            GranolaStatus.Text = error.Message;
        }
        finally {
            // Re-enabling uses HasKey rather than true, so the button stays off if no key is
            // saved.
            GranolaImportButton.IsEnabled = _services.Granola.HasKey;
        }
    }

    // ===== Local AI =====

    /// <summary>
    /// Repaint the local-AI section from the current settings and model states. Called on
    /// open and whenever a download finishes, fails or is cancelled.
    /// </summary>
    private void RenderLocalAI() {
        // Raised before any control is set; see the field for which handlers honor it.
        _renderingLocalAI = true;
        OfflineModeCheck.IsChecked = LocalAISettings.IsOfflineMode;
        // Runs after the checkbox value is set so that its IsEnabled reflects whether a recording
        // is in progress.
        RenderModeLock();

        OfflineModeCaption.Text =
            "Save all meeting data on my computer only (not stored in the cloud). " +
            "AI features will need your own keys (OpenAI, Anthropic, etc) to generate summaries or recommendations. " +
            "Some other features (practice, jobs) still save data in the cloud.";

        OfflineSetupPanel.Visibility = LocalAISettings.IsOfflineMode
            ? Visibility.Visible : Visibility.Collapsed;
        // The warning shows only in offline mode when local generation is not ready; otherwise its
        // text is empty and the visibility check below hides it.
        OfflineWarning.Text = LocalAISettings.IsOfflineMode && !LocalAISettings.IsLocalGenerationReady
            ? "Add an API key below to finish setting up analysis. Until then, meetings are saved without summaries or insights."
            : "";
        OfflineWarning.Visibility = OfflineWarning.Text.Length > 0
            ? Visibility.Visible : Visibility.Collapsed;

        RenderProviderCards();
        RenderProviderFields();

        // Speech rows are rebuilt on every repaint. Parakeet is always listed, Whisper Small is
        // added only when Parakeet is unsupported on this PC, and the cloud row comes last.
        SpeechModelPanel.Children.Clear();
        SpeechModelPanel.Children.Add(BuildSpeechRow(LocalTranscriptionModel.ParakeetV3));
        if (!LocalModelCatalog.SupportsParakeet)
            SpeechModelPanel.Children.Add(BuildSpeechRow(LocalTranscriptionModel.WhisperSmall));
        SpeechModelPanel.Children.Add(BuildCloudTranscriptionRow());
        // Repainted here because the import blurb wording depends on offline mode.
        RenderGranola();
        _renderingLocalAI = false;
    }

    /// <summary>
    /// The processing mode is locked while a recording or its transcription pass
    /// is in flight, so one meeting can never be analyzed half one way.
    /// </summary>
    private void RenderModeLock() {
        // Busy covers both recording and post-processing; a null coordinator counts as idle, which
        // leaves the checkbox enabled.
        var busy = Coordinator is { } c && (c.IsRecording || c.IsProcessing);
        OfflineModeCheck.IsEnabled = !busy;
        OfflineModeLockText.Visibility = busy ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Null when the current Application is not App or App has no coordinator. Callers treat null
    /// as no recording in progress.
    /// </summary>
    private static RecordingCoordinator? Coordinator =>
        (System.Windows.Application.Current as App)?.Coordinator;

    /// <summary>
    /// One card per BYOKProvider in a two-column grid, rebuilt from scratch on each call. A green
    /// dot means the provider is configured, an amber dot means it is not.
    /// </summary>
    private void RenderProviderCards() {
        ProviderCardsPanel.Children.Clear();
        var grid = new System.Windows.Controls.Primitives.UniformGrid { Columns = 2 };
        foreach (BYOKProvider provider in Enum.GetValues<BYOKProvider>()) {
            var selected = provider == BYOKSettings.Provider;
            var configured = BYOKSettings.IsConfigured(provider);
            // Status wording depends on the provider. For Custom, the text when unconfigured
            // distinguishes a missing endpoint ("Needs a server URL") from an endpoint with no
            // model id.
            var status = provider switch {
                BYOKProvider.ChatGPTPlan => configured ? "Connected" : "Not connected",
                BYOKProvider.Custom => configured ? "Ready" :
                    BYOKSettings.CustomEndpoint == null ? "Needs a server URL" : "Needs a model id",
                _ => configured ? "Key saved" : "Needs a key",
            };
            var content = new StackPanel();
            content.Children.Add(new TextBlock {
                Text = BYOKSettings.DisplayName(provider) + (selected ? "  ✓" : ""),
                FontWeight = System.Windows.FontWeights.SemiBold, Foreground = Brush("Fg1")
            });
            var statusRow = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new Thickness(0, 2, 0, 0) };
            statusRow.Children.Add(new System.Windows.Shapes.Ellipse {
                Width = 7, Height = 7, Margin = new Thickness(0, 0, 5, 0), VerticalAlignment = VerticalAlignment.Center,
                Fill = new System.Windows.Media.SolidColorBrush(configured
                    ? System.Windows.Media.Color.FromRgb(58, 157, 93)
                    : System.Windows.Media.Color.FromRgb(217, 164, 65))
            });
            statusRow.Children.Add(new TextBlock { Text = status, FontSize = 11, Foreground = Brush("Fg3") });
            content.Children.Add(statusRow);
            // The selected provider gets the accent background and border plus a check mark in its
            // title. Tag carries the provider for OnProviderCardClicked.
            var button = new Button {
                Content = content, Tag = provider, HorizontalContentAlignment = System.Windows.HorizontalAlignment.Left,
                Padding = new Thickness(10, 8, 10, 8), Margin = new Thickness(0, 0, 6, 6),
                Background = Brush(selected ? "BgAccent" : "Bg3"),
                BorderBrush = Brush(selected ? "FgAccent" : "Bg3"), BorderThickness = new Thickness(1),
            };
            button.Click += OnProviderCardClicked;
            grid.Children.Add(button);
        }
        ProviderCardsPanel.Children.Add(grid);
    }

    private void OnProviderCardClicked(object sender, RoutedEventArgs e) {
        if (sender is not Button { Tag: BYOKProvider provider })
            return;
        // The provider setting is changed first, and then a full repaint moves the check mark and
        // swaps the key, URL and model fields to the new provider.
        BYOKSettings.Provider = provider;
        Analytics.Capture("byok_provider_selected", new Dictionary<string, object?> {
            ["provider"] = provider.ToString().ToLowerInvariant()
        });
        RenderLocalAI();
    }

    /// <summary>
    /// Key or URL boxes, model field and the Codex connection state for the chosen provider.
    /// Keys are stored encrypted for this Windows account; an existing key hides the box and
    /// the button switches to Remove.
    /// </summary>
    private void RenderProviderFields() {
        var provider = BYOKSettings.Provider;
        var isCustom = provider == BYOKProvider.Custom;
        var isCodex = provider == BYOKProvider.ChatGPTPlan;
        // The ChatGPTPlan provider has no key field, so hasKey is forced false for it; this keeps
        // the Remove state from ever showing there.
        var hasKey = !isCodex && BYOKSettings.ApiKey(provider) is not null;

        CustomUrlLabel.Visibility = CustomUrlHint.Visibility = CustomUrlBox.Visibility =
            isCustom ? Visibility.Visible : Visibility.Collapsed;
        // A focused box is left untouched so a repaint does not replace text the user is still
        // typing.
        if (isCustom && !CustomUrlBox.IsFocused)
            CustomUrlBox.Text = BYOKSettings.CustomServerUrl;

        ProviderKeyLabel.Visibility = ProviderKeyHint.Visibility = ProviderKeyRow.Visibility =
            isCodex ? Visibility.Collapsed : Visibility.Visible;
        ProviderKeyHint.Text = hasKey ? "Saved for this Windows account." :
            isCustom ? "Optional. Add one only if your server requires it." :
            "Stored encrypted for this Windows account, never in a settings file.";
        // The password box is always emptied so a stored key is never shown again. When a key
        // exists the box is hidden and the button reads Remove.
        ProviderKeyBox.Password = "";
        ProviderKeyBox.ToolTip = BYOKSettings.KeyPlaceholder(provider);
        ProviderKeyBox.Visibility = hasKey ? Visibility.Collapsed : Visibility.Visible;
        ProviderKeyButton.Content = hasKey ? "Remove" : "Save";

        CodexRow.Visibility = isCodex ? Visibility.Visible : Visibility.Collapsed;
        if (isCodex)
            CodexStatus.Text = ChatGPTPlanEngine.IsLikelyConnected
                ? "Connected. Notes bill to your ChatGPT plan."
                : "Install the Codex CLI with npm i -g @openai/codex, then run codex login.";

        // The same focus guard as the URL box applies. The tooltip shows the provider's default
        // model or a hint for ChatGPTPlan and Custom.
        if (!ProviderModelBox.IsFocused) {
            ProviderModelBox.Text = BYOKSettings.Model(provider);
            ProviderModelBox.ToolTip = isCodex ? "Account default" :
                isCustom ? "Model id from your server" : BYOKSettings.DefaultModel(provider);
        }

        ProviderPrivacyNote.Text = isCodex
            ? "Notes are written by the Codex CLI on your ChatGPT plan. Your OpenAI login stays in the terminal and never passes through ValbeLix."
            : isCustom
                ? "Transcripts are sent to your server for analysis. Meetings stay stored on this PC."
                : "Transcripts are sent to " + BYOKSettings.DisplayName(provider) +
                  " for analysis using your key. Meetings stay stored on this PC.";
        // Hidden on every repaint, so an earlier "Paste an API key first." message goes away after
        // any change.
        ProviderStatus.Visibility = Visibility.Collapsed;
    }

    private void OnSaveProviderKey(object sender, RoutedEventArgs e) {
        var provider = BYOKSettings.Provider;
        // One button serves both actions, and the choice comes from stored state, not the button
        // label. With a key already saved, it is cleared by passing an empty string and the fields
        // are repainted.
        if (BYOKSettings.ApiKey(provider) is not null) {
            BYOKSettings.SetApiKey(provider, "");
            RenderLocalAI();
            return;
        }
        var key = ProviderKeyBox.Password.Trim();
        // An empty box after trimming shows an inline message and saves nothing.
        if (key.Length == 0) {
            ProviderStatus.Text = "Paste an API key first.";
            ProviderStatus.Visibility = Visibility.Visible;
            return;
        }
        // Saving is followed by a full repaint so the provider card status and the Remove button
        // update.
        BYOKSettings.SetApiKey(provider, key);
        Analytics.Capture("byok_key_saved", new Dictionary<string, object?> {
            ["provider"] = provider.ToString().ToLowerInvariant()
        });
        RenderLocalAI();
    }

    /// <summary>
    /// A full repaint re-reads ChatGPTPlanEngine.IsLikelyConnected for the status line.
    /// </summary>
    private void OnRecheckCodex(object sender, RoutedEventArgs e) => RenderLocalAI();

    private void OnProviderModelChanged(object sender, RoutedEventArgs e) {
        if (_renderingLocalAI)
            return;
        // Saves the box text for whichever provider is currently selected.
        BYOKSettings.SetModel(BYOKSettings.Provider, ProviderModelBox.Text);
    }

    private void OnCustomUrlChanged(object sender, System.Windows.Controls.TextChangedEventArgs e) {
        // Edits are ignored during a repaint and whenever the selected provider is not Custom.
        if (_renderingLocalAI || BYOKSettings.Provider != BYOKProvider.Custom)
            return;
        BYOKSettings.CustomServerUrl = CustomUrlBox.Text;
        // Only the warning's visibility is toggled here, from IsLocalGenerationReady, without a
        // full repaint.
        OfflineWarning.Visibility = LocalAISettings.IsLocalGenerationReady
            ? Visibility.Collapsed : Visibility.Visible;
    }

    private Border BuildSpeechRow(LocalTranscriptionModel model) {
        // isInUse drives the "Active" label and requires the model to be both chosen and
        // downloaded. isActive drives the Use button and reads LocalEngine in offline mode but
        // TranscriptionModel otherwise.
        var isParakeet = model == LocalTranscriptionModel.ParakeetV3;
        var state = isParakeet ? _services.LocalModels.ParakeetState : _services.LocalModels.WhisperState;
        var isInUse = LocalAISettings.ActiveTranscriptionModel == model && state.Kind == LocalModelStateKind.Downloaded;
        var isActive = LocalAISettings.IsOfflineMode
            ? LocalAISettings.LocalEngine == model
            : LocalAISettings.TranscriptionModel == model;
        // Whisper is always selectable; Parakeet is selectable only where
        // LocalModelCatalog.SupportsParakeet holds.
        var isSelectable = !isParakeet || LocalModelCatalog.SupportsParakeet;
        // This id is what LocalModels.Cancel receives for the download in progress.
        var modelId = isParakeet ? "parakeet-v3" : "whisper-small";

        var shell = ModelRowShell();
        var grid = (Grid)shell.Child!;
        var meta = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        meta.Children.Add(new TextBlock
        {
            Text = (isParakeet ? "Parakeet v3  ·  Recommended" : "Whisper Small") +
                   (isInUse ? "  ·  Active" : ""),
            FontWeight = System.Windows.FontWeights.SemiBold,
            Foreground = Brush(isSelectable ? "Fg1" : "Fg3"),
        });
        meta.Children.Add(new TextBlock
        {
            Text = isParakeet
                ? isSelectable
                    ? "25 languages, punctuation, and word timestamps  ·  about 719 MB"
                    : "Requires Windows x64. Whisper is available on this PC."
                : "Broad language support and a smaller fallback  ·  about 488 MB",
            FontSize = 11, Foreground = Brush("Fg3"), Margin = new Thickness(0, 2, 0, 0),
        });
        // Failed rows add the error under the description, and ErrorText substitutes a generic
        // message when the error is blank.
        if (state.Kind == LocalModelStateKind.Failed)
            meta.Children.Add(ErrorText(state.Error!));
        Grid.SetColumn(meta, 0);
        grid.Children.Add(meta);
        var actions = new StackPanel
        {
            Orientation = System.Windows.Controls.Orientation.Horizontal,
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
        };
        Grid.SetColumn(actions, 1);
        // Actions follow the download state: Downloading shows progress and Cancel, and Downloaded
        // shows Delete. Every other state, including Failed, shows Download, which is disabled for
        // a model this PC cannot run.
        if (state.Kind == LocalModelStateKind.Downloading) {
            actions.Children.Add(Progress(state.Progress));
            actions.Children.Add(ActionButton("Cancel", (_, _) => _services.LocalModels.Cancel(modelId)));
        } else if (state.Kind == LocalModelStateKind.Downloaded) {
            // Use is offered only in cloud mode and only when this model is not already chosen.
            if (!isActive && !LocalAISettings.IsOfflineMode)
                actions.Children.Add(ActionButton("Use", (_, _) => SelectTranscriptionModel(model), true));
            actions.Children.Add(ActionButton("Delete", (_, _) => DeleteSpeechModel(model)));
        } else {
            var download = ActionButton("Download", async (_, _) => {
                if (isParakeet)
                    await _services.LocalModels.DownloadParakeetAsync();
                else
                    await _services.LocalModels.DownloadWhisperAsync();
            }, true);
            download.IsEnabled = isSelectable;
            actions.Children.Add(download);
        }
        grid.Children.Add(actions);
        return shell;
    }

    /// <summary>
    /// Dimmed with an explanation in offline mode. A Use button appears only in cloud mode when
    /// cloud transcription is not already the active model.
    /// </summary>
    private Border BuildCloudTranscriptionRow() {
        var offline = LocalAISettings.IsOfflineMode;
        var isCloud = LocalAISettings.ActiveTranscriptionModel == LocalTranscriptionModel.Cloud;
        var shell = ModelRowShell();
        var grid = (Grid)shell.Child!;
        var meta = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        meta.Children.Add(new TextBlock
        {
            Text = "Cloud transcription" + (isCloud ? "  ·  Active" : ""),
            FontWeight = System.Windows.FontWeights.SemiBold,
            Foreground = Brush(offline ? "Fg3" : "Fg1"),
        });
        meta.Children.Add(new TextBlock
        {
            Text = offline
                ? "Not available while meetings are processed on this PC. Turn that off under Models & AI to use it."
                : "Recordings are sent to ValbeLix servers for transcription.",
            FontSize = 11, Foreground = Brush("Fg3"), Margin = new Thickness(0, 2, 0, 0), TextWrapping = System.Windows.TextWrapping.Wrap,
        });
        Grid.SetColumn(meta, 0);
        grid.Children.Add(meta);
        if (!offline && !isCloud)
        {
            var actions = new StackPanel
            {
                Orientation = System.Windows.Controls.Orientation.Horizontal,
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
            };
            Grid.SetColumn(actions, 1);
            actions.Children.Add(ActionButton("Use", (_, _) => SelectTranscriptionModel(LocalTranscriptionModel.Cloud), true));
            grid.Children.Add(actions);
        }
        return shell;
    }

    private void OnOfflineModeChanged(object sender, RoutedEventArgs e) {
        // Ignores the Checked/Unchecked change that RenderLocalAI causes by setting IsChecked
        // itself.
        if (_renderingLocalAI)
            return;
        var offline = OfflineModeCheck.IsChecked == true;
        LocalAISettings.Mode = offline ? AIProcessingMode.PrivateOffline : AIProcessingMode.Cloud;
        Analytics.Capture("local_ai_mode_changed", new Dictionary<string, object?> {
            ["mode"] = offline ? "private_offline" : "cloud"
        });
        // Repaints before any download starts. Later progress arrives through LocalModels.Changed,
        // which repaints again.
        RenderLocalAI();
        if (!offline)
            return;

        // Switching offline starts a background download of the configured local engine, but only
        // from NotDownloaded. A Failed or already downloading model is left for the user's
        // Download button.
        if (LocalAISettings.LocalEngine == LocalTranscriptionModel.ParakeetV3) {
            if (_services.LocalModels.ParakeetState.Kind == LocalModelStateKind.NotDownloaded)
                _ = _services.LocalModels.DownloadParakeetAsync();
        } else if (_services.LocalModels.WhisperState.Kind == LocalModelStateKind.NotDownloaded) {
            _ = _services.LocalModels.DownloadWhisperAsync();
        }
    }

    private bool EngineBusy() {
        // Only post-processing blocks model changes here; an active recording does not. When busy,
        // the user is told to wait and true is returned.
        var busy = Coordinator is { IsProcessing: true };
        if (busy)
            System.Windows.MessageBox.Show("A meeting is still being transcribed. Try again once it finishes.",
                "ValbeLix", MessageBoxButton.OK, MessageBoxImage.Information);
        return busy;
    }

    private void SelectTranscriptionModel(LocalTranscriptionModel model) {
        if (EngineBusy())
            return;
        // Unloads the current engine on the thread pool without waiting, then saves the new model
        // and repaints.
        _ = Task.Run(_services.LocalTranscription.Unload);
        LocalAISettings.TranscriptionModel = model;
        RenderLocalAI();
    }

    private async void DeleteSpeechModel(LocalTranscriptionModel model) {
        if (EngineBusy())
            return;
        // Runs only after the busy check passes and the user answers Yes.
        var name = model == LocalTranscriptionModel.ParakeetV3 ? "Parakeet v3" : "Whisper Small";
        var confirm = System.Windows.MessageBox.Show(
            $"Delete {name} from this PC?",
            "ValbeLix", MessageBoxButton.YesNo, MessageBoxImage.Warning);
        if (confirm != MessageBoxResult.Yes)
            return;
        // Unlike SelectTranscriptionModel, this awaits the unload, so the engine is unloaded
        // before the model files are deleted.
        await Task.Run(_services.LocalTranscription.Unload);
        if (model == LocalTranscriptionModel.ParakeetV3)
            _services.LocalModels.DeleteParakeet();
        else
            _services.LocalModels.DeleteWhisper();
        // In cloud mode a deleted model that was chosen falls back to Cloud. The offline
        // LocalEngine setting is left as it is.
        if (!LocalAISettings.IsOfflineMode && LocalAISettings.TranscriptionModel == model)
            LocalAISettings.TranscriptionModel = LocalTranscriptionModel.Cloud;
    }

    // ===== Local AI widgets =====

    private static Border ModelRowShell() {
        // Column 0 stretches for the description, and column 1 sizes to the action buttons.
        // Callers cast Child back to this Grid and place their content by column.
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        return new Border {
            Background = Brush("Bg3"),
            CornerRadius = new CornerRadius(7),
            Padding = new Thickness(10),
            Margin = new Thickness(0, 0, 0, 5),
            Child = grid,
        };
    }

    /// <summary>
    /// Primary buttons use the accent brushes; others use the muted pair. The handler is attached
    /// before the button is returned.
    /// </summary>
    private static Button ActionButton(string label, RoutedEventHandler handler, bool primary = false) {
        var button = new Button {
            Content = label,
            Padding = new Thickness(9, 4, 9, 4),
            Margin = new Thickness(6, 0, 0, 0),
            BorderThickness = new Thickness(0),
            Background = Brush(primary ? "BgAccent" : "Bg2"),
            Foreground = Brush(primary ? "FgAccent" : "Fg2"),
        };
        button.Click += handler;
        return button;
    }

    /// <summary>
    /// Expects a fraction from 0 to 1. For example 0.423 fills the bar 42.3% and is labelled 42%
    /// under en-US percent formatting.
    /// </summary>
    private static FrameworkElement Progress(double fraction) {
        var panel = new StackPanel { Width = 92, Margin = new Thickness(8, 0, 0, 0) };
        panel.Children.Add(new ProgressBar {
            Minimum = 0, Maximum = 1, Value = fraction, Height = 4,
            Foreground = Brush("FgAccent"), Background = Brush("Bg2"), BorderThickness = new Thickness(0),
        });
        panel.Children.Add(new TextBlock {
            Text = $"{fraction:P0}", FontSize = 10, Foreground = Brush("Fg3"),
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center, Margin = new Thickness(0, 2, 0, 0),
        });
        return panel;
    }

    private static TextBlock ErrorText(string message) => new() {
        Text = string.IsNullOrWhiteSpace(message) ? "Download failed. Try again." : message,
        FontSize = 10, Foreground = Brush("FgSerious"),
        TextWrapping = System.Windows.TextWrapping.Wrap, MaxWidth = 360,
        Margin = new Thickness(0, 3, 8, 0),
    };

    /// <summary>
    /// Looks the key up in application resources; FindResource throws when the key is missing.
    /// </summary>
    private static System.Windows.Media.Brush Brush(string key) =>
        (System.Windows.Media.Brush)System.Windows.Application.Current.FindResource(key);

    /// <summary>
    /// Uses decimal units. 719_000_000 bytes gives "719 MB", and 1_500_000_000 gives "1.5 GB".
    /// </summary>
    private static string FormatBytes(long bytes) => bytes < 1_000_000_000
        ? $"{bytes / 1_000_000.0:0} MB"
        : $"{bytes / 1_000_000_000.0:0.0} GB";

    private void RenderBilling() {
        // Until billing has been fetched, show a loading state; never flash the "full access"
        // default for a seat that is actually on a trial or expired.
        var billing = _services.Profile.Billing;
        var status = billing?.Status;

        string icon;
        string title;
        string subtitle;
        var showUpgrade = false;

        // Branch order matters: the unfetched check comes first, so no paid, trial or default
        // state is shown before data arrives.
        if (!_services.Profile.HasFetchedBilling) {
            icon = "⏳";
            title = "Checking subscription…";
            subtitle = "";
        } else if (status == "paid") {
            icon = "✓";
            title = "Subscribed";
            subtitle = "Thank you for supporting ValbeLix.";
        } else if (status == "trial" && billing?.TrialEndsAt != null) {
            var remaining = billing.TrialEndsAt.Value - DateTimeOffset.UtcNow;
            icon = "⏳";
            title = "Free trial";
            // Days are shown once a full day remains, otherwise hours with a minimum of 1, and a
            // past end date reads as ended. For example 2.7 days gives "2 days remaining", and
            // 12.4 hours gives "12 hours remaining".
            subtitle = remaining.TotalHours > 0
                ? remaining.TotalDays >= 1
                    ? $"{(int)remaining.TotalDays} day{((int)remaining.TotalDays == 1 ? "" : "s")} remaining"
                    : $"{Math.Max(1, (int)remaining.TotalHours)} hour{((int)remaining.TotalHours == 1 ? "" : "s")} remaining"
                : "Your trial has ended.";
            showUpgrade = true;
        } else if (status == "expired") {
            icon = "⚠";
            title = "Trial ended";
            subtitle = "Upgrade to keep using ValbeLix.";
            showUpgrade = true;
        } else {
            icon = "✓";
            title = "Full access";
            subtitle = "You have full access to ValbeLix.";
        }

        BillingIcon.Text = icon;
        BillingTitle.Text = title;
        BillingSubtitle.Text = subtitle;
        BillingSubtitle.Visibility = subtitle.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
        UpgradeButton.Visibility = showUpgrade ? Visibility.Visible : Visibility.Collapsed;
    }

    private async Task RenderCalendar() {
        // Each call resets the card to its checking state before the fetch, so a result from an
        // earlier load is never left showing.
        CalendarSpinner.Visibility = Visibility.Visible;
        CalendarIcon.Visibility = Visibility.Collapsed;
        CalendarTitle.Text = "Checking calendar connection…";
        CalendarSubtitle.Visibility = Visibility.Collapsed;
        ConnectCalendarButton.Visibility = Visibility.Collapsed;

        try {
            // The card treats a completed fetch as proof that the calendar is connected; the
            // fetched events are not used here.
            await _services.Calendar.FetchTodayAsync(force: false);
            CalendarSpinner.Visibility = Visibility.Collapsed;
            CalendarIcon.Visibility = Visibility.Visible;
            CalendarIcon.Text = "✓";
            CalendarIcon.Foreground = (System.Windows.Media.Brush)System.Windows.Application.Current.FindResource("FgSuccess");
            CalendarTitle.Text = "Google Calendar connected";
            CalendarSubtitle.Text = "Your upcoming meetings power recording prompts and context.";
            CalendarSubtitle.Visibility = Visibility.Visible;
        }
        catch (NoCalendarAccessException) {
            CalendarSpinner.Visibility = Visibility.Collapsed;
            CalendarIcon.Visibility = Visibility.Visible;
            CalendarIcon.Text = "📅";
            CalendarTitle.Text = "Google Calendar not connected";
            CalendarSubtitle.Text = "Connect your calendar so ValbeLix knows about your meetings.";
            CalendarSubtitle.Visibility = Visibility.Visible;
            ConnectCalendarButton.Visibility = Visibility.Visible;
            Analytics.Capture("calendar_cta_shown", new Dictionary<string, object?> {
                ["source"] = "settings"
            });
        }
        catch {
            CalendarSpinner.Visibility = Visibility.Collapsed;
            CalendarIcon.Visibility = Visibility.Visible;
            CalendarIcon.Text = "⚠";
            CalendarTitle.Text = "Couldn't check calendar connection";
            CalendarSubtitle.Text = "Please try again in a moment.";
            CalendarSubtitle.Visibility = Visibility.Visible;
        }
    }

    private void OnConnectCalendar(object sender, RoutedEventArgs e) {
        Analytics.Capture("calendar_cta_tapped", new Dictionary<string, object?> {
            ["source"] = "settings"
        });
        // Opens the sign-in URL in the default browser through shell execute, then clears the
        // calendar cache. The card is not repainted here.
        var url = _services.Auth.BeginSignIn();
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(url) { UseShellExecute = true });
        _services.Calendar.ClearCache();
    }

    private async void OnUpgrade(object sender, RoutedEventArgs e) {
        // Clears any earlier error, shows the spinner and disables the button while the checkout
        // URL is requested.
        UpgradeError.Visibility = Visibility.Collapsed;
        UpgradeSpinner.Visibility = Visibility.Visible;
        UpgradeButton.IsEnabled = false;
        try {
            var url = await _services.Billing.CreateCheckoutUrlAsync();
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(url) { UseShellExecute = true });
        }
        catch {
            UpgradeError.Text = "Could not start checkout. Try again.";
            UpgradeError.Visibility = Visibility.Visible;
        }
        finally {
            // Spinner and button are reset whether the checkout succeeded or failed.
            UpgradeSpinner.Visibility = Visibility.Collapsed;
            UpgradeButton.IsEnabled = true;
        }
    }

    private void OnSignOut(object sender, RoutedEventArgs e) {
        // Only a Yes answer forwards to the host's sign-out callback, which receives the same
        // sender and arguments.
        if (System.Windows.MessageBox.Show("Sign out of ValbeLix?", "ValbeLix",
                MessageBoxButton.YesNo) == MessageBoxResult.Yes)
            _signOut(sender, e);
    }
}
