/*
 * Runs MCPServer.RunAsync as a line-by-line JSON-RPC server over redirected Console streams. It
 * feeds in a scripted client session and parses each reply line. Two meetings are first saved with
 * LocalMeetingRepository, so the list, search and get tool calls answer from files on disk. The
 * meetings directory is wiped before and after, so no other meetings leak into the listing.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using ValbeLix.Core.LocalAI;
using ValbeLix.Core.Models;
using Xunit;

namespace ValbeLix.Tests;

public class MCPServerTests
{
    [Fact]
    public async Task AnswersAClientOverStdioFromTheLocalMeetings()
    {
        if (Directory.Exists(LocalMeetingRepository.DirectoryPath)) Directory.Delete(LocalMeetingRepository.DirectoryPath, true);
        var id = Guid.NewGuid();
        LocalMeetingRepository.Save(new Meeting
        {
            Id = id, Title = "Budget review", Summary = "We agreed the Q3 budget.",
            CreatedAt = DateTimeOffset.Parse("2026-11-02T10:00:00Z"), Duration = 1800,
            TimestampedTranscript = JsonDocument.Parse("""
                [{"id":"7b0c0c4e-1111-4d0a-9c55-0a0b0c0d0e0f","speaker":"Them","text":"The vendor contract renews in March.","startTime":65,"endTime":70}]
                """).RootElement,
        });
        LocalMeetingRepository.Save(new Meeting { Id = Guid.NewGuid(), Title = "Standup", CreatedAt = DateTimeOffset.Parse("2026-11-01T09:00:00Z") });

        // Builds a tools/call request. args is raw JSON spliced in after the arguments key, so it
        // must itself be a valid JSON object.
        string Call(int n, string tool, string args) =>
            $$"""{"jsonrpc":"2.0","id":{{n}},"method":"tools/call","params":{"name":"{{tool}}","arguments":""" + args + "}}";
        // One request per line. When the reader runs out after the last line, RunAsync returns,
        // and the test asserts that it returns 0.
        var input = string.Join("\n",
            """{"jsonrpc":"2.0","id":1,"method":"initialize","params":{}}""",
            """{"jsonrpc":"2.0","method":"notifications/initialized"}""",
            """{"jsonrpc":"2.0","id":2,"method":"tools/list"}""",
            Call(3, "list_meetings", "{}"),
            Call(4, "search", """{"query":"vendor"}"""),
            Call(5, "get_meeting", $$"""{"id":"{{id}}"}"""),
            Call(6, "delete_everything", "{}"),
            """{"jsonrpc":"2.0","id":7,"method":7}""");

        // Console is process-wide, so the original streams are saved here and restored in finally
        // even if the server throws.
        var (oldIn, oldOut) = (Console.In, Console.Out);
        var output = new StringWriter();
        try
        {
            Console.SetIn(new StringReader(input));
            Console.SetOut(output);
            Assert.Equal(0, await MCPServer.RunAsync());
        }
        finally
        {
            Console.SetIn(oldIn);
            Console.SetOut(oldOut);
            Directory.Delete(LocalMeetingRepository.DirectoryPath, true);
        }

        // The notification gets no reply: seven lines for seven requests, in order.
        var replies = output.ToString().Split('\n', StringSplitOptions.RemoveEmptyEntries).Select(l => JsonNode.Parse(l)!).ToList();
        Assert.Equal([1, 2, 3, 4, 5, 6, 7], replies.Select(r => r["id"]!.GetValue<int>()));
        Assert.Equal(MCPServer.ProtocolVersion, replies[0]["result"]!["protocolVersion"]!.GetValue<string>());
        Assert.Contains(replies[1]["result"]!["tools"]!.AsArray(), t => t!["name"]!.GetValue<string>() == "get_meeting");

        // A tool result arrives as text content that holds a JSON document, so each tool reply is
        // parsed a second time. The index i counts replies, so Tool(2) is the reply to request id
        // 3.
        JsonNode Tool(int i) => JsonNode.Parse(replies[i]["result"]!["content"]![0]!["text"]!.GetValue<string>())!;
        var listed = Tool(2)["meetings"]!.AsArray();
        // The meetings are listed newest first: the budget review was created a day after the
        // standup.
        Assert.Equal(["Budget review", "Standup"], listed.Select(m => m!["title"]!.GetValue<string>()));
        var hit = Tool(3)["hits"]!.AsArray().Single()!;
        Assert.Equal("transcript", hit["kind"]!.GetValue<string>());
        // The hit points to the transcript line that starts at 65 seconds, taken from that line's
        // startTime.
        Assert.Equal(65, hit["ts_sec"]!.GetValue<int>());
        Assert.Equal("We agreed the Q3 budget.", Tool(4)["summary"]!.GetValue<string>());
        Assert.Equal(1, Tool(4)["transcript_lines"]!.GetValue<int>());
        Assert.True(replies[5]["result"]!["isError"]!.GetValue<bool>());
        Assert.Contains("unknown tool", Tool(5)["error"]!.GetValue<string>());
        // A method that is not a string is an unknown method, and the server goes on.
        Assert.Equal(-32601, replies[6]["error"]!["code"]!.GetValue<int>());
    }
}
