/*
 * Tests the chat markdown inline parser and the chat store's streamed send. The parser test
 * compares fragment lists, each with a kind, text, target and bold or italic flags, against
 * expected records. The send test serves a prepared server-sent-events stream from the
 * chat-message function path and canned rows for messages and conversations. It then checks the
 * request body, the reply built from the events, the conversation the store kept, and the merged
 * message list, where the streamed answer stands in for a row the server has not saved yet.
 */
using System.Net;
using System.Text;
using System.Text.Json;
using ValbeLix.Core.Backend;
using ValbeLix.Core.Rendering;
using ValbeLix.Core.Stores;
using Xunit;

namespace ValbeLix.Tests;

public class ChatTests
{
    [Fact]
    public void InlineParserSplitsEmphasisCodeLinksAndReferences()
    {
        var line = ChatMarkdownInlineParser.Parse(
            "See **[DS Jun 19](valbelix://meeting/abc)** and *run `npm test`* on [the site](https://example.com).").ToList();
        // The italic span splits into a text and a code fragment that both carry Italic, and bold
        // around a link gives a bold Reference; app and web links both become References.
        ChatInlineFragment[] expected =
        [
            new(ChatInlineKind.Text, "See "),
            new(ChatInlineKind.Reference, "DS Jun 19", "valbelix://meeting/abc", Bold: true),
            new(ChatInlineKind.Text, " and "),
            new(ChatInlineKind.Text, "run ", Italic: true),
            new(ChatInlineKind.Code, "npm test", Italic: true),
            new(ChatInlineKind.Text, " on "),
            new(ChatInlineKind.Reference, "the site", "https://example.com"),
            new(ChatInlineKind.Text, "."),
        ];
        // The fragments are compared by value, kind, text, target and flags together.
        Assert.Equal(expected, line);

        // __bold__ is bold too; a marker left open, or a link without a URL, stays plain text.
        ChatInlineFragment[] plain =
        [
            new(ChatInlineKind.Text, "a "),
            new(ChatInlineKind.Text, "b", Bold: true),
            new(ChatInlineKind.Text, " 2 * 3 = `6 [x]()"),
        ];
        // The lone "*", the unclosed backtick and the empty "()" after [x] leave all of " 2 * 3 =
        // `6 [x]()" as one text fragment.
        Assert.Equal(plain, ChatMarkdownInlineParser.Parse("a __b__ 2 * 3 = `6 [x]()"));
    }

    [Fact]
    public async Task SendMessageStreamsTheAnswerAndKeepsTheNewConversation()
    {
        var conversationId = Guid.NewGuid();
        var assistantId = Guid.NewGuid();
        var userRowId = Guid.NewGuid();
        var sse = new StringBuilder();
        // Writes one SSE frame: an event line, a data line and a blank line to end it.
        void Event(string name, string data) => sse.Append($"event: {name}\ndata: {data}\n\n");
        Event("conversation", $$"""{"id":"{{conversationId}}"}""");
        Event("block_start", """{"index":0,"type":"thinking"}""");
        Event("block_start", """{"index":1,"type":"text"}""");
        Event("block_delta", """{"index":1,"text":"You met "}""");
        // The delta text can sit at "text" or at "delta.text"; both are appended to block 1.
        Event("block_delta", """{"index":1,"delta":{"text":"Dana twice."}}""");
        Event("tool_start", """{"id":"tu_1","name":"search_meetings"}""");
        // The tool's partial JSON input goes to block 2, yet that block's text stays empty below.
        Event("block_delta", """{"index":2,"type":"tool_use_input","partial_json":"{\"q\":"}""");
        // The result for tu_1 marks the tool block "done".
        Event("tool_result", """{"tool_use_id":"tu_1"}""");
        Event("final", $$"""{"assistant_message_id":"{{assistantId}}","conversation_title":"Meetings with Dana"}""");

        var host = new FakeHost((request, _) => request.RequestUri!.AbsolutePath switch
        {
            "/functions/v1/chat-message" => new HttpResponseMessage(HttpStatusCode.OK)
            {
                Content = new StringContent(sse.ToString(), Encoding.UTF8, "text/event-stream")
            },
            // The server has saved the question but not yet the answer.
            "/rest/v1/messages" => FakeHost.Json($$"""
                [{"id":"{{userRowId}}","conversation_id":"{{conversationId}}","role":"user","content":"Who did I meet?"}]
                """),
            "/rest/v1/conversations" => FakeHost.Json($$"""[{"id":"{{conversationId}}","title":"Meetings with Dana"}]"""),
            _ => new HttpResponseMessage(HttpStatusCode.NotFound)
        });
        var client = TestBackend.SignedIn(host);
        // The SSE client takes the token from the same client, so the stream request carries the
        // same Bearer token.
        var store = new ChatStore(client, new SseChatClient(new HttpClient(host), client.TryGetValidAccessTokenAsync));
        var created = new List<Guid>();
        store.ConversationCreated += created.Add;

        var reply = await store.SendMessageAsync("Who did I meet?", "Europe/Paris");

        var sent = host.Requests.Single(r => r.Request.RequestUri!.AbsolutePath == "/functions/v1/chat-message");
        Assert.Equal("Bearer access-1", sent.Request.Headers.Authorization!.ToString());
        using (var body = JsonDocument.Parse(sent.Body))
        {
            Assert.Equal("Who did I meet?", body.RootElement.GetProperty("message").GetString());
            Assert.Equal("Europe/Paris", body.RootElement.GetProperty("timezone").GetString());
            // A new conversation sends no conversation_id; the server names one in the
            // "conversation" event.
            Assert.False(body.RootElement.TryGetProperty("conversation_id", out _));
        }

        // The stream built the reply block by block; the tool input never shows as text.
        Assert.False(reply.IsStreaming);
        Assert.Null(reply.Error);
        Assert.Equal(conversationId, reply.ConversationId);
        Assert.Equal("Meetings with Dana", reply.ConversationTitle);
        // Blocks keep their stream indexes: thinking, text, then the tool block.
        Assert.Equal(
            [("thinking", ""), ("text", "You met Dana twice."), ("tool_use", "")],
            reply.Blocks.Select(b => (b.Type, b.Text)));
        Assert.Equal(("search_meetings", "done"), (reply.Blocks[2].ToolName, reply.Blocks[2].ToolStatus));

        // The store kept the conversation the server named, and fetched its messages.
        Assert.Equal([conversationId], created);
        // After the stream the store fetched that conversation's messages by id.
        Assert.Contains(host.Requests, r => r.Request.RequestUri!.Query.Contains($"conversation_id=eq.{conversationId}"));
        Assert.Equal(conversationId, Assert.Single(store.Conversations).Id);

        // The saved question, then the streamed answer kept as a local row while the server has none.
        Assert.Equal([userRowId, assistantId], store.Messages.Select(m => m.Id));
        var answer = store.Messages[1];
        Assert.Equal(("assistant", conversationId), (answer.Role, answer.ConversationId));
        // The stored blocks keep the tool's name and status but not its input.
        Assert.Equal(
            """[{"type":"thinking"},{"type":"text","text":"You met Dana twice."},{"type":"tool_use","name":"search_meetings","status":"done"}]""",
            answer.ContentBlocks!.Value.GetRawText());
    }
}
