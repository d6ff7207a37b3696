/*
 * Keeps the chat state behind the UI: the conversation list, the transcript on screen and the
 * assistant reply being streamed. Every switch of the visible transcript (selecting, starting a
 * new chat, deleting the current conversation, clearing, or sending into a different conversation)
 * bumps a context version under the lock. Each async fetch or stream captures that version and
 * drops its result if it has changed, so a late response never writes into another conversation's
 * transcript. SendMessageAsync streams server-sent events into a StreamingMessage, builds a local
 * assistant message from the blocks, then polls the REST table until the persisted row is at least
 * as complete. Changed and StreamingUpdated are raised outside the lock.
 */
using System.Text.Json;
using ValbeLix.Core.Backend;
using ValbeLix.Core.Diagnostics;
using ValbeLix.Core.Models;

namespace ValbeLix.Core.Stores;

public sealed class ChatStore
{
    private readonly SupabaseClient _client;
    private readonly SseChatClient _sse;
    private readonly object _lock = new();
    private List<Conversation> _conversations = new();
    private List<Message> _messages = new();
    /// <summary>
    /// Source for the stream in flight. It is replaced by each SendMessageAsync and cancelled by
    /// StopStreaming.
    /// </summary>
    private CancellationTokenSource? _streamCts;
    /// <summary>
    /// Playbook chosen by StartNewChat. It is sent only with the first message of a new
    /// conversation and cleared once the server assigns a conversation id.
    /// </summary>
    private Guid? _pendingPlaybookId;
    private bool _newChatNavigationPending;
    /// <summary>
    /// Conversation whose transcript is in _messages. Null means a new chat that has no server id
    /// yet.
    /// </summary>
    private Guid? _messageConversationId;
    /// <summary>
    /// Bumped on every transcript switch. Async work compares its captured value with this one to
    /// tell whether its result is still wanted.
    /// </summary>
    private long _messageContextVersion;

    public ChatStore(SupabaseClient client, SseChatClient sse)
    {
        _client = client;
        _sse = sse;
    }

    public IReadOnlyList<Conversation> Conversations { get { lock (_lock) return _conversations.ToList(); } }
    public IReadOnlyList<Message> Messages { get { lock (_lock) return _messages.ToList(); } }
    public StreamingMessage? Streaming { get; private set; }
    public bool IsStreaming => Streaming?.IsStreaming == true;
    public ChatEntryIntent? EntryIntent { get; private set; }

    /// <summary>
    /// A one-shot read-and-clear under the lock, so only one caller sees true for each StartNewChat
    /// that asked for navigation.
    /// </summary>
    public bool ConsumeNewChatNavigationRequest()
    {
        lock (_lock)
        {
            if (!_newChatNavigationPending) return false;
            _newChatNavigationPending = false;
            return true;
        }
    }

    public event Action? Changed;
    public event Action<StreamingMessage>? StreamingUpdated;
    public event Action<Guid>? ConversationCreated;

    public async Task FetchConversationsAsync(CancellationToken ct = default)
    {
        try
        {
            // Only the 50 most recently updated conversations are kept.
            var items = await _client.SelectAsync<Conversation>("conversations", "?select=*&order=updated_at.desc&limit=50", ct).ConfigureAwait(false);
            lock (_lock) _conversations = items;
            Changed?.Invoke();
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch (Exception ex) { ErrorReporter.Capture(ex, "ChatStore.FetchConversationsAsync"); throw; }
    }

    public async Task SelectConversationAsync(Guid conversationId, CancellationToken ct = default)
    {
        // The old stream is cancelled before the context switch, so its late events fail the
        // version check and are ignored.
        StopStreaming();
        lock (_lock)
        {
            _pendingPlaybookId = null;
            EntryIntent = null;
            _newChatNavigationPending = false;
            _messageConversationId = conversationId;
            _messageContextVersion++;
            // The transcript is emptied at once, so the previous conversation's messages are not
            // shown while the fetch runs.
            _messages = new List<Message>();
        }
        Streaming = null;
        Changed?.Invoke();
        await FetchMessagesAsync(conversationId, ct).ConfigureAwait(false);
    }

    public async Task FetchMessagesAsync(Guid conversationId, CancellationToken ct = default)
    {
        long contextVersion;
        lock (_lock)
        {
            // Does nothing when the conversation is no longer the one on screen. Otherwise it
            // captures the version the private overload checks after its await.
            if (_messageConversationId != conversationId) return;
            contextVersion = _messageContextVersion;
        }
        await FetchMessagesAsync(conversationId, contextVersion, ct).ConfigureAwait(false);
    }

    private async Task FetchMessagesAsync(Guid conversationId, long contextVersion, CancellationToken ct)
    {
        try
        {
            // Asks for the newest 200 messages in descending order and then reverses them, so the
            // kept window is the latest 200 shown oldest-first.
            var items = await _client.SelectAsync<Message>("messages",
                $"?select=*&conversation_id=eq.{conversationId}&order=created_at.desc&limit=200", ct).ConfigureAwait(false);
            items.Reverse();
            lock (_lock)
            {
                // The version is checked again after the await. If the user switched away
                // meanwhile, the fetched rows are dropped and Changed is not raised.
                if (_messageContextVersion != contextVersion || _messageConversationId != conversationId) return;
                _messages = items;
            }
            Changed?.Invoke();
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch (Exception ex) { ErrorReporter.Capture(ex, "ChatStore.FetchMessagesAsync"); throw; }
    }

    public async Task<StreamingMessage> SendMessageAsync(string text, string? timezone,
        Guid? conversationId = null, CancellationToken ct = default)
    {
        _streamCts?.Cancel();
        _streamCts?.Dispose();
        // Linked to the caller's token, so either the caller or StopStreaming can end this stream.
        var linked = CancellationTokenSource.CreateLinkedTokenSource(ct);
        var streamToken = linked.Token;
        long contextVersion;
        lock (_lock)
        {
            _streamCts = linked;
            // Sending into a conversation other than the one on screen counts as a switch. Sending
            // with null after StartNewChat keeps the empty new-chat context.
            if (_messageConversationId != conversationId)
            {
                _messageConversationId = conversationId;
                _messageContextVersion++;
                _messages = new List<Message>();
            }
            contextVersion = _messageContextVersion;
        }

        var streaming = new StreamingMessage { ConversationId = conversationId };
        Streaming = streaming;

        // An optimistic local copy with a client-made id. For a new chat it carries Guid.Empty as
        // its conversation id until the refetch replaces the transcript.
        var userMsg = new Message
        {
            Id = Guid.NewGuid(),
            ConversationId = conversationId ?? Guid.Empty,
            Role = "user",
            Content = text,
            CreatedAt = DateTimeOffset.UtcNow,
        };
        lock (_lock) _messages.Add(userMsg);
        Changed?.Invoke();
        StreamingUpdated?.Invoke(streaming);

        try
        {
            // A playbook is only attached when the stream will create a conversation.
            var playbookId = conversationId != null ? null : _pendingPlaybookId;
            await foreach (var evt in _sse.StreamMessageAsync(text, timezone, conversationId, playbookId, streamToken)
                               .ConfigureAwait(false))
            {
                HandleEvent(streaming, evt, contextVersion);
                // Events still update the StreamingMessage after a switch, but listeners are only
                // told while this send's context is current.
                if (IsCurrentMessageContext(contextVersion)) StreamingUpdated?.Invoke(streaming);
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            streaming.Error = ex.Message;
            ErrorReporter.Capture(ex, "ChatStore.SendMessageAsync");
        }
        finally { streaming.IsStreaming = false; }

        // Returns null when nothing renderable was streamed, for example when only empty text
        // blocks arrived.
        var synthesized = BuildStreamedAssistant(streaming);
        if (synthesized != null)
        {
            UpsertLocalMessage(synthesized, contextVersion);
        }

        // Skips reconciling and the list refresh once this send was cancelled, whether by the
        // caller, StopStreaming or a newer send.
        if (!linked.IsCancellationRequested)
        {
            var newId = streaming.ConversationId;
            if (newId.HasValue)
            {
                // Uses streaming.ConversationId rather than the argument, so a new chat reconciles
                // against the id from the "conversation" event.
                await ReconcileAssistantAsync(newId.Value, streaming.AssistantMessageId,
                    synthesized, contextVersion, linked.Token).ConfigureAwait(false);
            }
            try { await FetchConversationsAsync(linked.Token).ConfigureAwait(false); }
            catch (OperationCanceledException) when (linked.IsCancellationRequested) { }
            catch { /* list refresh is opportunistic */ }
        }

        if (IsCurrentMessageContext(contextVersion)) StreamingUpdated?.Invoke(streaming);
        lock (_lock)
        {
            // Cleared only if no newer send has already installed its own source.
            if (ReferenceEquals(_streamCts, linked)) _streamCts = null;
        }
        linked.Dispose();
        return streaming;
    }

    /// Refetches after the stream to reconcile with the server's persisted assistant row, without
    /// ever dropping streamed content (the server authoritative fetch can race the final insert).
    private async Task ReconcileAssistantAsync(Guid conversationId, string? assistantMessageId,
        Message? synthesized, long contextVersion, CancellationToken ct)
    {
        Guid assistantId;
        // A missing or unparsable id leaves Guid.Empty, which switches the lookup below to the
        // last assistant-role message.
        Guid.TryParse(assistantMessageId, out assistantId);
        // When the streamed answer had blocks, a refetched row only counts as complete if it also
        // has blocks, not just text.
        bool synthesizedHasBlocks = synthesized?.ContentBlocks is { ValueKind: JsonValueKind.Array } arr
                                    && arr.GetArrayLength() > 0;
        // With 8 attempts and a 300 ms pause between them, the wait is about 2.1 seconds plus
        // fetch time. There is no pause after the last try.
        const int attempts = 8;
        const int delayMs = 300;
        for (int attempt = 0; attempt < attempts; attempt++)
        {
            if (ct.IsCancellationRequested || !IsCurrentMessageContext(conversationId, contextVersion)) return;
            // Each refetch replaces _messages with server rows, which can drop the streamed
            // answer. That is why the synthesized message is upserted again after every unfinished
            // attempt.
            try { await FetchMessagesAsync(conversationId, contextVersion, ct).ConfigureAwait(false); }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { break; }
            catch
            {
                // Keep whatever we streamed.
                if (synthesized != null) UpsertLocalMessage(synthesized, contextVersion);
                break;
            }

            var messages = Messages;
            Message? assistant = assistantId != Guid.Empty
                ? messages.LastOrDefault(m => m.Id == assistantId)
                : messages.LastOrDefault(m => m.Role == "assistant");

            // Done as soon as the server row is renderable. A later attempt's upsert would
            // otherwise overwrite the server's copy.
            if (assistant != null && HasRenderableContent(assistant, synthesizedHasBlocks))
                return; // The refetched message is at least as complete.

            // Normalized table not showing the content yet — never let it clobber the streamed answer.
            if (synthesized != null) UpsertLocalMessage(synthesized, contextVersion);

            if (attempt < attempts - 1)
            {
                try { await Task.Delay(delayMs, ct).ConfigureAwait(false); }
                catch (OperationCanceledException) when (ct.IsCancellationRequested) { break; }
            }
        }
    }

    private bool IsCurrentMessageContext(Guid conversationId, long contextVersion)
    {
        lock (_lock) return _messageContextVersion == contextVersion && _messageConversationId == conversationId;
    }

    private bool IsCurrentMessageContext(long contextVersion)
    {
        lock (_lock) return _messageContextVersion == contextVersion;
    }

    /// <summary>
    /// Blocks always count. Text counts only when blocks are not required, so a text-only server
    /// row cannot replace a block-based stream.
    /// </summary>
    private static bool HasRenderableContent(Message m, bool requireBlocks)
    {
        if (m.ContentBlocks is { ValueKind: JsonValueKind.Array } arr && arr.GetArrayLength() > 0) return true;
        return !requireBlocks && !string.IsNullOrWhiteSpace(m.Content);
    }

    // Adds/replaces a streamed-style message in the local transcript (deduped by id) for the conversation
    // that's still on screen. Used to keep the just-rendered answer visible while the normalized REST
    // table catches up.
    private void UpsertLocalMessage(Message message, long contextVersion)
    {
        lock (_lock)
        {
            // Also checks the message's conversation, so a message built for another chat is never
            // added here.
            if (_messageContextVersion != contextVersion || _messageConversationId != message.ConversationId) return;
            int idx = _messages.FindIndex(m => m.Id == message.Id);
            if (idx >= 0) _messages[idx] = message;
            else _messages.Add(message);
        }
        Changed?.Invoke();
    }

    /// <summary>
    /// Copies only what the transcript can render. Text blocks need non-whitespace text, thinking
    /// blocks keep no text, tool blocks keep name and status, and any other type is dropped.
    /// </summary>
    private static Message? BuildStreamedAssistant(StreamingMessage streaming)
    {
        var blocks = new List<Dictionary<string, object?>>();
        foreach (var b in streaming.Blocks)
        {
            switch (b.Type)
            {
                case "text" when !string.IsNullOrWhiteSpace(b.Text):
                    blocks.Add(new Dictionary<string, object?> { ["type"] = "text", ["text"] = b.Text });
                    break;
                case "thinking":
                    blocks.Add(new Dictionary<string, object?> { ["type"] = "thinking" });
                    break;
                case "tool_use":
                    blocks.Add(new Dictionary<string, object?>
                    {
                        ["type"] = "tool_use",
                        ["name"] = b.ToolName,
                        ["status"] = b.ToolStatus,
                    });
                    break;
            }
        }
        if (blocks.Count == 0) return null;
        return new Message
        {
            Id = Guid.TryParse(streaming.AssistantMessageId, out var id) ? id : Guid.NewGuid(),
            ConversationId = streaming.ConversationId ?? Guid.Empty,
            Role = "assistant",
            ContentBlocks = JsonSerializer.SerializeToElement(blocks),
            CreatedAt = DateTimeOffset.UtcNow,
        };
    }

    public void StopStreaming()
    {
        CancellationTokenSource? cts;
        // The source is read under the lock but cancelled outside it. ObjectDisposedException is
        // swallowed because the send that owns it may have disposed it in between.
        lock (_lock) cts = _streamCts;
        try { cts?.Cancel(); }
        catch (ObjectDisposedException) { }
    }

    public void StartNewChat(Guid? playbookId = null, ChatEntryIntent? intent = null,
        bool requestNavigation = true)
    {
        StopStreaming();
        lock (_lock)
        {
            _messages = new List<Message>();
            _messageConversationId = null;
            _messageContextVersion++;
            _pendingPlaybookId = playbookId;
            EntryIntent = intent;
            _newChatNavigationPending = requestNavigation;
        }
        Streaming = null;
        Changed?.Invoke();
    }

    public async Task DeleteConversationAsync(Guid conversationId, CancellationToken ct = default)
    {
        await _client.DeleteAsync("conversations", $"?id=eq.{conversationId}", ct).ConfigureAwait(false);
        lock (_lock)
        {
            _conversations.RemoveAll(c => c.Id == conversationId);
            // The transcript is also cleared when its first message belongs to the deleted
            // conversation, covering a transcript whose tracked id differs.
            if (_messageConversationId == conversationId
                || _messages.FirstOrDefault()?.ConversationId == conversationId)
            {
                // Deletion runs on the server first. If that call throws, neither the list nor the
                // transcript is touched.
                _messages = new List<Message>();
                _messageConversationId = null;
                _messageContextVersion++;
            }
        }
        Changed?.Invoke();
    }

    public void Clear()
    {
        StopStreaming();
        lock (_lock)
        {
            _conversations = new List<Conversation>();
            _messages = new List<Message>();
            _messageConversationId = null;
            _messageContextVersion++;
            _pendingPlaybookId = null;
            EntryIntent = null;
            _newChatNavigationPending = false;
        }
        Streaming = null;
        Changed?.Invoke();
    }

    private void HandleEvent(StreamingMessage streaming, ChatStreamEvent evt, long contextVersion)
    {
        var d = evt.Data;
        switch (evt.Event)
        {
            case "conversation":
                // The id is read from "id", then "conversation_id", then a nested
                // "conversation.id". The first string that parses as a Guid wins.
                if (TryGetGuid(d, "id", out var conversationId)
                    || TryGetGuid(d, "conversation_id", out conversationId)
                    || (d.TryGetProperty("conversation", out var nested)
                        && TryGetGuid(nested, "id", out conversationId)))
                {
                    // True only for the first id on a stream that began without a conversation, so
                    // an existing chat never raises ConversationCreated.
                    bool createdConversation = streaming.ConversationId == null;
                    streaming.ConversationId = conversationId;
                    if (createdConversation)
                    {
                        bool inCurrentContext = false;
                        lock (_lock)
                        {
                            // The new id is adopted only if the user is still on the same empty
                            // new-chat context. This consumes the pending playbook and any pending
                            // navigation request.
                            if (_messageContextVersion == contextVersion && _messageConversationId == null)
                            {
                                _messageConversationId = conversationId;
                                _pendingPlaybookId = null;
                                _newChatNavigationPending = false;
                                inCurrentContext = true;
                            }
                        }
                        // Raised outside the lock so handlers can call back into the store.
                        if (inCurrentContext) ConversationCreated?.Invoke(conversationId);
                    }
                }
                break;
            case "block_start":
            {
                // The type may sit on the event or inside "content_block". Events with neither
                // start no block.
                var type = GetString(d, "type")
                           ?? (d.TryGetProperty("content_block", out var blk) ? GetString(blk, "type") : null);
                if (type != null)
                {
                    // A missing or non-Int32 index becomes -1, and AppendDelta then falls back to
                    // the last block.
                    streaming.StartBlock(
                        GetInt(d, "index") ?? -1,
                        type,
                        GetString(d, "id"),
                        GetString(d, "name")
                            ?? (d.TryGetProperty("content_block", out var blk2) ? GetString(blk2, "name") : null));
                }
                break;
            }
            case "block_delta":
            {
                // Tool input deltas are skipped, so tool arguments never show as text.
                if (GetString(d, "type") == "tool_use_input") break;
                var text = GetString(d, "text")
                           ?? GetString(d, "partial_json")
                           ?? (d.TryGetProperty("delta", out var dl) ? GetString(dl, "text") : null);
                if (!string.IsNullOrEmpty(text))
                    streaming.AppendDelta(GetInt(d, "index") ?? -1, text);
                break;
            }
            case "tool_start":
                // tool_start looks at "id" first, while tool_result looks at "tool_use_id" first.
                // Either falls back to the most recent pending or running tool block.
                streaming.SetToolStatus(GetString(d, "id") ?? GetString(d, "tool_use_id"),
                    GetString(d, "name") ?? GetString(d, "tool_name"), "running");
                break;
            case "tool_result":
                streaming.SetToolStatus(GetString(d, "tool_use_id") ?? GetString(d, "id"),
                    GetString(d, "name") ?? GetString(d, "tool_name"),
                    IsError(d) ? "error" : "done");
                break;
            case "final":
                streaming.AssistantMessageId = GetString(d, "assistant_message_id");
                streaming.ConversationTitle = GetString(d, "conversation_title");
                break;
            case "error":
                // Always leaves a message, so an error event without text still shows "Chat
                // error".
                streaming.Error = GetString(d, "message") ?? GetString(d, "error") ?? "Chat error";
                break;
        }
    }

    private static string? GetString(JsonElement el, string name) =>
        el.ValueKind == JsonValueKind.Object && el.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String
            ? v.GetString()
            : null;

    /// <summary>
    /// Numbers outside the Int32 range come back as null, the same as a missing property.
    /// </summary>
    private static int? GetInt(JsonElement el, string name) =>
        el.ValueKind == JsonValueKind.Object
        && el.TryGetProperty(name, out var v)
        && v.ValueKind == JsonValueKind.Number
        && v.TryGetInt32(out var i) ? i : null;

    /// <summary>
    /// Only a JSON true counts. A string "true" or 1 is not treated as an error.
    /// </summary>
    private static bool IsError(JsonElement el) =>
        el.ValueKind == JsonValueKind.Object
        && el.TryGetProperty("is_error", out var v) && v.ValueKind == JsonValueKind.True;

    /// <summary>
    /// Fails for non-object elements, non-string values or text that is not a Guid, leaving value
    /// as Guid.Empty.
    /// </summary>
    private static bool TryGetGuid(JsonElement el, string name, out Guid value)
    {
        value = default;
        return el.ValueKind == JsonValueKind.Object
               && el.TryGetProperty(name, out var property)
               && property.ValueKind == JsonValueKind.String
               && Guid.TryParse(property.GetString(), out value);
    }
}
