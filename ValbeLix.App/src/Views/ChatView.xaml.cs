/*
 * Shows the coach chat: the conversation list, the selected conversation's stored messages and the
 * reply while it streams in, all read from the shared chat store. On Loaded the view subscribes to
 * the store's Changed, StreamingUpdated and ConversationCreated events, and on Unloaded it removes
 * them; every handler redraws on the UI thread. LoadAsync first decides which conversation to
 * show, then renders it, then refreshes the conversation list. _conversationId is the view's own
 * state: selecting a row, sending, the store naming a new conversation, deleting the shown one and
 * starting a new chat all change it.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using ValbeLix.App.Services;
using ValbeLix.App.Views.MeetingPage;
using ValbeLix.Core.Models;
using ValbeLix.Core.Services;
using ValbeLix.Core.Stores;

namespace ValbeLix.App.Views;

/// <summary>
/// Coach chat: the conversation list on the left, the selected conversation's messages on the
/// right (drawn by ChatBlocksRenderer), and the answer streamed in while it arrives.
/// </summary>
public partial class ChatView : UserControl
{
    private readonly AppServices _services;
    /// <summary>
    /// The handlers are kept in fields so that Unloaded removes the same delegate instances Loaded
    /// added; a fresh lambda there would not match and would leave the subscription in place.
    /// </summary>
    private readonly Action _changed;
    private readonly Action<StreamingMessage> _streamingUpdated;
    private readonly Action<Guid> _conversationCreated;
    // The conversation this view shows; null is a new, not yet sent chat.
    private Guid? _conversationId;

    /// <summary>
    /// A null conversationId opens a new chat, unless LoadAsync finds a send still streaming for a
    /// conversation.
    /// </summary>
    public ChatView(AppServices services, Guid? conversationId)
    {
        _services = services;
        _conversationId = conversationId;
        InitializeComponent();

        PrivateNotice.Text = "Private mode is on. The coach chat runs in the cloud.";
        PrivateNotice.ShowMcpLink(Navigate);

        // The store raises its events on whatever thread the work runs on.
        _changed = () => Dispatcher.Invoke(Render);
        // A streaming update redraws only the live reply panel and leaves the stored message list
        // alone.
        _streamingUpdated = _ => Dispatcher.Invoke(RenderStreaming);
        // Adopting the store's new id and redrawing the list highlights the new conversation and
        // sets its title in the header.
        _conversationCreated = id => Dispatcher.Invoke(() =>
        {
            _conversationId = id;
            RenderConversations();
        });
        Loaded += (_, _) =>
        {
            _services.Chat.Changed += _changed;
            _services.Chat.StreamingUpdated += _streamingUpdated;
            _services.Chat.ConversationCreated += _conversationCreated;
            PrivateNotice.Refresh();
            // The result is discarded; the loads inside LoadAsync that can fail catch their own
            // errors.
            _ = LoadAsync();
        };
        Unloaded += (_, _) =>
        {
            _services.Chat.Changed -= _changed;
            _services.Chat.StreamingUpdated -= _streamingUpdated;
            _services.Chat.ConversationCreated -= _conversationCreated;
        };
    }

    /// <summary>
    /// If no navigator is set, nothing happens.
    /// </summary>
    private void Navigate(string route) => _services.Navigate?.Invoke(route);

    /// <summary>
    /// The order matters: the conversation id is settled and selected before Render, so the first
    /// draw shows the right transcript. The list fetch comes last, so the messages appear without
    /// waiting for it.
    /// </summary>
    private async Task LoadAsync()
    {
        var chat = _services.Chat;
        // A new chat asked for elsewhere (Home's "Set a goal") replaces the conversation this view last showed.
        var newChatRequested = chat.ConsumeNewChatNavigationRequest();
        // Consuming the request clears it in the store, so it resets the view only once.
        if (newChatRequested) _conversationId = null;
        // A send still streaming when the view was left may have named its conversation meanwhile.
        if (_conversationId == null && chat.IsStreaming) _conversationId = chat.Streaming?.ConversationId;

        if (_conversationId is { } id)
        {
            // While this conversation is the one streaming, the store already holds its live
            // state, so it is not selected again.
            if (!(chat.IsStreaming && chat.Streaming?.ConversationId == id))
            {
                try { await chat.SelectConversationAsync(id); }
                catch { ShowError("Couldn't load this conversation."); }
            }
        }
        else if (!newChatRequested && !chat.IsStreaming
                 && chat.Messages.Any(m => m.ConversationId != Guid.Empty))
        {
            // The store still holds another conversation's transcript: this view is a new chat.
            chat.StartNewChat(requestNavigation: false);
        }
        // The prefill runs before Render, while the store's messages decide whether it applies.
        PrefillFromIntent();
        Render();

        try { await chat.FetchConversationsAsync(); }
        catch { /* keep the list we have */ }
    }

    // A chat opened to set or plan goals starts with that request in the input box.
    private void PrefillFromIntent()
    {
        // The prefill applies only when there is an intent, the box is empty and no messages are
        // loaded. Text the user typed and an open conversation are never overwritten.
        if (_services.Chat.EntryIntent is not { } intent || InputBox.Text.Length > 0 || _services.Chat.Messages.Count > 0) return;
        // For goal titles "Run" and "Read", the plan text becomes "Help me plan how to reach my
        // goals: Run; Read".
        InputBox.Text = intent.Kind == ChatEntryIntentKind.SetGoal
            ? "Help me set a new goal."
            : "Help me plan how to reach my goals: " + string.Join("; ", intent.GoalTitles);
        InputBox.CaretIndex = InputBox.Text.Length;
    }

    /// <summary>
    /// Each call clears and rebuilds both the conversation list and the message list from the
    /// store.
    /// </summary>
    private void Render()
    {
        RenderConversations();

        MessageList.Children.Clear();
        var messages = _services.Chat.Messages;
        // The hint shows only when nothing is stored and nothing is streaming.
        if (messages.Count == 0 && !_services.Chat.IsStreaming)
        {
            var hint = PageStyle.Text("Ask your coach anything about your meetings, goals or people.", 14, PageStyle.Fg3);
            hint.Margin = new Thickness(0, 40, 0, 0);
            hint.HorizontalAlignment = HorizontalAlignment.Center;
            MessageList.Children.Add(hint);
        }
        foreach (var message in messages)
        {
            if (message.Role == "user")
            {
                MessageList.Children.Add(UserBubble(message.Content ?? ""));
                continue;
            }
            // Assistant rows go through ChatBlocksRenderer; user rows above are plain
            // right-aligned bubbles.
            var blocks = ChatBlocksRenderer.Render(message, Navigate).ToList();
            // A row without content blocks carries its answer as plain text.
            if (blocks.Count == 0 && ChatBlocksRenderer.TextBubble(message.Content, Navigate) is { } bubble)
                blocks.Add(bubble);
            foreach (var element in blocks) MessageList.Children.Add(element);
        }
        // Ending with the streaming pass keeps the live reply below the stored messages and keeps
        // the Stop and Send buttons in step.
        RenderStreaming();
    }

    // The reply being streamed, block by block, below the stored messages.
    private void RenderStreaming()
    {
        StreamingPanel.Children.Clear();
        var streaming = _services.Chat.Streaming;
        // Both conditions must hold: Streaming must be non-null and its IsStreaming flag set. Once
        // a reply ends, the panel stays empty.
        bool live = streaming is { IsStreaming: true };
        if (live)
        {
            var blocks = streaming!.Blocks;
            foreach (var block in blocks)
            {
                // Block types other than text, thinking and tool_use produce no element and are
                // skipped.
                UIElement? element = block.Type switch
                {
                    "text" => ChatBlocksRenderer.TextBubble(block.Text, Navigate),
                    "thinking" => ChatBlocksRenderer.ThoughtRow(),
                    "tool_use" => ChatBlocksRenderer.ToolRow(block.ToolName ?? "tool", block.ToolStatus),
                    _ => null
                };
                if (element != null) StreamingPanel.Children.Add(element);
            }
            // The dots show until some text block has text, for example while only thinking or
            // tool rows have arrived.
            if (!blocks.Any(b => b.Type == "text" && b.Text.Length > 0))
            {
                var dots = ChatBlocksRenderer.PulsingDots();
                dots.HorizontalAlignment = HorizontalAlignment.Left;
                dots.Margin = new Thickness(4, 8, 0, 8);
                StreamingPanel.Children.Add(dots);
            }
        }

        // A streaming error is shown whether or not the stream is still live.
        if (streaming?.Error is { } error) ShowError(error);
        StopButton.Visibility = live ? Visibility.Visible : Visibility.Collapsed;
        // Enter calls OnSend directly and bypasses this button, which is why OnSend checks
        // IsStreaming itself.
        SendButton.IsEnabled = !live;
        MessagesScroll.ScrollToEnd();
    }

    private void RenderConversations()
    {
        ConversationList.Children.Clear();
        var conversations = _services.Chat.Conversations;
        // current is null when no conversation is selected or the id is not in the fetched list;
        // the header then reads "Chat".
        var current = conversations.FirstOrDefault(c => c.Id == _conversationId);
        TitleText.Text = current is null ? "Chat" : ConversationTitle(current);
        foreach (var conversation in conversations)
            ConversationList.Children.Add(ConversationRow(conversation, conversation.Id == _conversationId));
    }

    private static string ConversationTitle(Conversation c) =>
        string.IsNullOrWhiteSpace(c.Title) ? "New conversation" : c.Title;

    private UIElement ConversationRow(Conversation conversation, bool selected)
    {
        var stack = new StackPanel();
        stack.Children.Add(PageStyle.Text(ConversationTitle(conversation), 14, PageStyle.Fg0,
            selected ? FontWeights.SemiBold : FontWeights.Normal, wrap: false));
        // LastMessageAt is preferred over UpdatedAt; with neither, the row has no date line.
        if ((conversation.LastMessageAt ?? conversation.UpdatedAt) is { } when)
        {
            var meta = PageStyle.Text(when.LocalDateTime.ToString("MMM d"), 12, PageStyle.Fg3);
            meta.Margin = new Thickness(0, 2, 0, 0);
            stack.Children.Add(meta);
        }

        var row = new Border
        {
            Child = stack,
            Padding = new Thickness(10, 8, 10, 8),
            CornerRadius = new CornerRadius(8),
            Background = selected ? PageStyle.Bg2 : Brushes.Transparent,
            Cursor = Cursors.Hand
        };
        // Only unselected rows get the hover effect, so the selected row keeps its Bg2 background.
        if (!selected)
        {
            row.MouseEnter += (_, _) => row.Background = PageStyle.Bg1;
            row.MouseLeave += (_, _) => row.Background = Brushes.Transparent;
        }
        // The id is set and the list redrawn before the load is awaited, so the highlight moves at
        // once.
        row.MouseLeftButtonUp += async (_, _) =>
        {
            _conversationId = conversation.Id;
            HideError();
            RenderConversations();
            try { await _services.Chat.SelectConversationAsync(conversation.Id); }
            catch { ShowError("Couldn't load this conversation."); }
        };

        var menu = new ContextMenu();
        var delete = new MenuItem { Header = "Delete" };
        delete.Click += async (_, _) =>
        {
            if (MessageBox.Show("This conversation and its messages will be removed.", "Delete conversation?",
                    MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
            try
            {
                await _services.Chat.DeleteConversationAsync(conversation.Id);
                // Only deleting the conversation on screen clears the view to a new chat; deleting
                // any other one leaves the selection as it is.
                if (_conversationId == conversation.Id)
                {
                    _conversationId = null;
                    Render();
                }
            }
            catch
            {
                MessageBox.Show("Could not delete the conversation.", "ValbeLix");
            }
        };
        menu.Items.Add(delete);
        row.ContextMenu = menu;
        return row;
    }

    /// <summary>
    /// The 60-unit left margin keeps user bubbles narrower than the pane, on the right.
    /// </summary>
    private static UIElement UserBubble(string text) => new Border
    {
        Background = PageStyle.BgAccent,
        CornerRadius = new CornerRadius(10),
        Padding = new Thickness(12, 8, 12, 8),
        Margin = new Thickness(60, 6, 0, 6),
        HorizontalAlignment = HorizontalAlignment.Right,
        Child = PageStyle.Text(text, 13, PageStyle.Fg0)
    };

    private async void OnSend(object sender, RoutedEventArgs e)
    {
        var text = InputBox.Text.Trim();
        // Input that is empty after trimming, or a send while a reply is streaming, is ignored.
        if (text.Length == 0 || _services.Chat.IsStreaming) return;
        // The box is cleared before the await, so the text cannot be sent twice while the request
        // runs.
        InputBox.Text = "";
        HideError();
        var sent = await _services.Chat.SendMessageAsync(text, CalendarService.LocalTimezoneId(), _conversationId);
        // A new chat keeps the id the server gave it, so the next message continues it.
        if (sent.ConversationId is { } id && _conversationId != id)
        {
            _conversationId = id;
            RenderConversations();
        }
        // Runs after the await so the buttons and panel reflect the state the send left.
        RenderStreaming();
    }

    // Enter sends; Shift+Enter adds a line.
    private void OnInputKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter || Keyboard.Modifiers.HasFlag(ModifierKeys.Shift)) return;
        // Marking Enter handled stops the TextBox from inserting a line break.
        e.Handled = true;
        OnSend(sender, e);
    }

    private void OnStop(object sender, RoutedEventArgs e) => _services.Chat.StopStreaming();

    private void OnNewChat(object sender, RoutedEventArgs e)
    {
        // The store is reset without a navigation request, because this view is already the one
        // showing.
        _conversationId = null;
        HideError();
        _services.Chat.StartNewChat(requestNavigation: false);
        InputBox.Focus();
    }

    /// <summary>
    /// The message stays until HideError runs on selecting a conversation, sending or starting a
    /// new chat.
    /// </summary>
    private void ShowError(string message)
    {
        ErrorText.Text = message;
        ErrorText.Visibility = Visibility.Visible;
    }

    private void HideError() => ErrorText.Visibility = Visibility.Collapsed;
}
