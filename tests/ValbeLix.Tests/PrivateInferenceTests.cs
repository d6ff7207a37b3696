using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using ValbeLix.Core.Backend;
using ValbeLix.Core.LocalAI;
using ValbeLix.Core.Models;
using ValbeLix.Core.Stores;
using Xunit;

namespace ValbeLix.Tests;

public class PrivateInferenceTests
{
    /// <summary>Chooses the provider with a key in a secret store of its own, and hands in the fake host as the program hands in its HttpClient.</summary>
    private static FakeHost Use(BYOKProvider provider, string? key, Func<HttpRequestMessage, string, HttpResponseMessage> answer)
    {
        BYOKSettings.Configure(new FileSecretStore(Path.Combine(TestAppData.Root, Guid.NewGuid().ToString("N") + ".json")));
        BYOKSettings.Provider = provider;
        if (key != null) BYOKSettings.SetApiKey(provider, key);
        var host = new FakeHost(answer);
        PrivateInference.Configure(new HttpClient(host));
        return host;
    }

    private static HttpResponseMessage Sse(params string[] events) =>
        new(HttpStatusCode.OK) { Content = new StringContent(string.Concat(events.Select(e => "data: " + e + "\n\n")), Encoding.UTF8, "text/event-stream") };

    private static JsonNode Body(FakeHost host, int index) => JsonNode.Parse(host.Requests[index].Body)!;

    [Fact]
    public async Task AnswersFromTheChosenProviderAndStreamsItsPieces()
    {
        var host = Use(BYOKProvider.OpenAI, "sk-test", (_, body) => body.Contains("\"stream\":true")
            ? Sse("""{"choices":[{"delta":{"role":"assistant"}}]}""", """{"choices":[{"delta":{"content":"Hel"}}]}""", """{"choices":[{"delta":{"content":"lo"}}]}""", "[DONE]")
            : FakeHost.Json("""{"choices":[{"message":{"role":"assistant","content":"Budget review"}}]}"""));

        Assert.True(PrivateInference.IsReady);
        Assert.Equal("Budget review", await PrivateInference.GenerateAsync("Name it.", "Me: the budget", 64, 0.3f, false, default, "title"));
        var (request, _) = host.Requests[0];
        Assert.Equal("https://api.openai.com/v1/chat/completions", request.RequestUri!.ToString());
        Assert.Equal("Bearer sk-test", request.Headers.Authorization!.ToString());
        var body = Body(host, 0);
        Assert.Equal("gpt-4.1", (string?)body["model"]);
        Assert.Equal("system", (string?)body["messages"]![0]!["role"]);
        Assert.Equal("Name it.", (string?)body["messages"]![0]!["content"]);
        Assert.Equal("Me: the budget", (string?)body["messages"]![1]!["content"]);
        Assert.Equal(64, (int)body["max_completion_tokens"]!);
        Assert.Equal(0.3, (double)body["temperature"]!, 3);

        var pieces = new List<string>();
        Assert.Equal("Hello", await PrivateInference.GenerateStreamingAsync("Say hello.", "", pieces.Add, 32, 0.5f, default, "summary"));
        Assert.Equal(["Hel", "lo"], pieces);
    }

    [Fact]
    public async Task SummarizesAMadeTranscriptWithItsSpeakersNamed()
    {
        const string summary = "## Decisions\n- Ship the release on Friday, agreed by Sam and Dana";
        var host = Use(BYOKProvider.OpenAI, "sk-test", (_, body) => body.Contains("Identify the people")
            ? FakeHost.Json(JsonSerializer.Serialize(new { choices = new[] { new { message = new { content =
                """{"me":"Sam","me_evidence":"Me: Hi, I'm Sam, thanks for joining.","them":["Dana"],"them_evidence":["Them: Thanks Sam, Dana here."]}""" } } } }))
            : Sse(JsonSerializer.Serialize(new { choices = new[] { new { delta = new { content = summary[..12] } } } }),
                  JsonSerializer.Serialize(new { choices = new[] { new { delta = new { content = summary[12..] } } } }), "[DONE]"));
        var ai = new LocalMeetingAI(new LocalUserContextProvider(
            new ProfileStore(TestBackend.SignedIn(host)), new AboutMeStore(TestBackend.SignedIn(host)), new PlaybookStore(TestBackend.SignedIn(host)), () => null));

        var partials = new List<string>();
        var result = await ai.SummarizeAsync("Me: Hi, I'm Sam, thanks for joining.\nThem: Thanks Sam, Dana here.\nMe: We ship on Friday.",
            meetingTitle: "Release sync", onPartial: partials.Add);

        Assert.Equal(summary, result);
        Assert.Equal(summary, partials[^1]);
        var final = Body(host, 1);
        Assert.Contains("\"Me\" is Sam. \"Them\" is Dana.", (string?)final["messages"]![0]!["content"]);
        Assert.Contains("Sam: We ship on Friday.", (string?)final["messages"]![1]!["content"]);
        Assert.Contains("Title: Release sync", (string?)final["messages"]![1]!["content"]);
    }

    [Fact]
    public async Task GeneratesInsightsThroughAnthropicWithWebSearch()
    {
        static HttpResponseMessage Reply(string text) => FakeHost.Json(JsonSerializer.Serialize(new
        {
            content = new object[]
            {
                new { type = "server_tool_use", id = "srv_1", name = "web_search" },
                new { type = "text", text },
            },
        }));
        var host = Use(BYOKProvider.Anthropic, "sk-ant-test", (request, body) =>
            request.RequestUri!.Host != "api.anthropic.com" ? FakeHost.Json("[]")
            : body.Contains("You are classifying") ? Reply("""{"meeting_type":"one_on_one","meeting_role":"manager"}""")
            : Reply("""{"dynamic_blocks":[{"id":"coachingDevelopment","title":"Coaching & Development","assessment":"solid","score":4,"summary":"You asked open questions.","evidence":[],"next_step":"Keep asking."}],"recommendations":[]}"""));
        var backend = TestBackend.SignedIn(host);
        var ai = new LocalMeetingAI(new LocalUserContextProvider(
            new ProfileStore(backend), new AboutMeStore(backend), new PlaybookStore(backend), () => TestBackend.UserId));
        var meeting = new Meeting
        {
            Id = Guid.NewGuid(), Duration = 600,
            TimestampedTranscript = JsonDocument.Parse("""
                [{"speaker":"Me","text":"How is the project going for you?","startTime":3,"endTime":6},
                 {"speaker":"Them","text":"Good, but the deadline worries me.","startTime":7,"endTime":10}]
                """).RootElement,
        };

        var result = await ai.GenerateInsightsAsync(meeting, null, null, "en");

        Assert.Equal("one_on_one", result.MeetingType);
        Assert.Equal("manager", result.MeetingRole);
        Assert.Contains("coachingDevelopment", result.Insights.GetRawText());
        var calls = host.Requests.Where(r => r.Request.RequestUri!.Host == "api.anthropic.com").ToList();
        Assert.Equal(2, calls.Count);
        foreach (var (request, text) in calls)
        {
            Assert.Equal("https://api.anthropic.com/v1/messages", request.RequestUri!.ToString());
            Assert.Equal("sk-ant-test", request.Headers.GetValues("x-api-key").Single());
            Assert.Equal("2023-06-01", request.Headers.GetValues("anthropic-version").Single());
            var body = JsonNode.Parse(text)!;
            Assert.Equal("web_search_20250305", (string?)body["tools"]![0]!["type"]);
            Assert.Equal(16000, (int)body["max_tokens"]!);
            Assert.Contains("Me: [0:03] How is the project going for you?", (string?)body["messages"]![0]!["content"]);
        }
    }

    [Fact]
    public async Task StreamsFromGeminiWithoutItsThoughts()
    {
        var host = Use(BYOKProvider.Gemini, "AIza-test", (_, _) => Sse(
            """{"candidates":[{"content":{"role":"model","parts":[{"text":"Planning the notes","thought":true}]}}]}""",
            """{"candidates":[{"content":{"role":"model","parts":[{"text":"## Notes"}]}}]}""",
            """{"candidates":[{"content":{"role":"model","parts":[{"text":"\n- Done"}]}}]}"""));

        var pieces = new List<string>();
        Assert.Equal("## Notes\n- Done", await PrivateInference.GenerateStreamingAsync("Write notes.", "Me: done", pieces.Add, 2048, 0.3f, default, "summary"));
        Assert.Equal(["## Notes", "\n- Done"], pieces);
        var (request, _) = host.Requests[0];
        Assert.Equal("https://generativelanguage.googleapis.com/v1beta/models/gemini-2.5-flash-lite:streamGenerateContent?alt=sse", request.RequestUri!.ToString());
        Assert.Equal("AIza-test", request.Headers.GetValues("x-goog-api-key").Single());
        var body = Body(host, 0);
        Assert.Equal("Write notes.", (string?)body["systemInstruction"]!["parts"]![0]!["text"]);
        Assert.Equal(2048, (int)body["generationConfig"]!["maxOutputTokens"]!);
    }

    [Fact]
    public async Task ACustomServerNeedsAUrlAndAModelAndKeepsItsKeyOutOfTheSettingsFile()
    {
        var host = Use(BYOKProvider.Custom, null, (_, _) => FakeHost.Json("""{"choices":[{"message":{"content":"ok"}}]}"""));
        BYOKSettings.CustomServerUrl = "";
        BYOKSettings.SetModel(BYOKProvider.Custom, "");
        Assert.False(PrivateInference.IsReady);
        await Assert.ThrowsAsync<LocalAIException>(() => PrivateInference.GenerateAsync("i", "x", 16, 0.1f, false, default, "title"));
        Assert.Empty(host.Requests);

        BYOKSettings.CustomServerUrl = " http://localhost:8080/ ";
        Assert.False(PrivateInference.IsReady);
        BYOKSettings.SetModel(BYOKProvider.Custom, "qwen3-8b");
        Assert.Equal("ok", await PrivateInference.GenerateAsync("i", "x", 16, 0.1f, true, default, "title"));
        var (request, _) = host.Requests[0];
        Assert.Equal("http://localhost:8080/v1/chat/completions", request.RequestUri!.ToString());
        Assert.Null(request.Headers.Authorization);
        var body = Body(host, 0);
        Assert.Equal("qwen3-8b", (string?)body["model"]);
        Assert.Equal(16, (int)body["max_tokens"]!);
        Assert.Null(body["plugins"]);

        BYOKSettings.SetApiKey(BYOKProvider.Custom, "local-secret");
        await PrivateInference.GenerateAsync("i", "x", 16, 0.1f, false, default, "title");
        Assert.Equal("Bearer local-secret", host.Requests[1].Request.Headers.Authorization!.ToString());
        Assert.DoesNotContain("local-secret", File.ReadAllText(BYOKSettings.SettingsPath));
    }

    [Fact]
    public async Task AProviderErrorSurfacesAsLocalAIExceptionWithItsMessage()
    {
        var host = Use(BYOKProvider.OpenRouter, "sk-or-test", (_, _) => FakeHost.Json("""{"error":{"message":"Invalid API key","code":401}}""", HttpStatusCode.Unauthorized));
        var error = await Assert.ThrowsAsync<LocalAIException>(() => PrivateInference.GenerateAsync("i", "x", 16, 0.1f, true, default, "insights_classify"));
        Assert.Contains("401", error.Message);
        Assert.Contains("Invalid API key", error.Message);
        Assert.Equal("web", (string?)Body(host, 0)["plugins"]![0]!["id"]);

        Use(BYOKProvider.Grok, "xai-test", (_, _) => Sse("""{"choices":[{"delta":{"content":"par"}}]}""", """{"error":{"message":"overloaded"}}"""));
        var streamed = await Assert.ThrowsAsync<LocalAIException>(() => PrivateInference.GenerateStreamingAsync("i", "x", _ => { }, 16, 0.1f, default, "summary"));
        Assert.Contains("overloaded", streamed.Message);
    }
}
