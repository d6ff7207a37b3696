using System.Net;
using System.Text.Json;
using System.Text.Json.Nodes;
using ValbeLix.Core.Backend;
using ValbeLix.Core.Models;
using ValbeLix.Core.Services;
using ValbeLix.Core.Stores;
using Xunit;

namespace ValbeLix.Tests;

public class RoleplayTests
{
    [Fact]
    public async Task AsksTheTokenEndpointForTheRoomsUrlAndToken()
    {
        // The endpoint answers 201 Created, which still counts as success.
        var host = new FakeHost((_, _) => FakeHost.Json("""{"server_url":"wss://lk.test","participant_token":"room-jwt"}""", HttpStatusCode.Created));
        var service = new RoleplayService(new HttpClient(host), TestBackend.SignedIn(host), "https://coach.test/token");

        var (url, token) = await service.GetTokenAsync("room-1", "You are an interviewer.");

        Assert.Equal(("wss://lk.test", "room-jwt"), (url, token));
        var (request, body) = Assert.Single(host.Requests);
        Assert.Equal(HttpMethod.Post, request.Method);
        Assert.Equal("https://coach.test/token", request.RequestUri!.ToString());
        // The bearer is the signed-in session's access token, not a separate key.
        Assert.Equal("Bearer access-1", request.Headers.Authorization!.ToString());
        var sent = JsonNode.Parse(body)!;
        Assert.Equal("room-1", sent["room_name"]!.GetValue<string>());
        Assert.Equal(TestBackend.UserId, sent["participant_identity"]!.GetValue<string>());
        // The prompt reaches the agent only as metadata of the first agent in the room config.
        Assert.Equal("You are an interviewer.", sent["room_config"]!["agents"]![0]!["metadata"]!.GetValue<string>());
    }

    [Fact]
    public async Task ARefusedTokenRequestThrowsWithItsStatus()
    {
        var host = new FakeHost((_, _) => FakeHost.Json("""{"error":"Unauthorized"}""", HttpStatusCode.Unauthorized));
        var service = new RoleplayService(new HttpClient(host), TestBackend.SignedIn(host), "https://coach.test/token");

        var ex = await Assert.ThrowsAsync<SupabaseHttpException>(() => service.GetTokenAsync("room-1", "prompt"));
        Assert.Equal(HttpStatusCode.Unauthorized, ex.HttpStatusCode);
    }

    [Fact]
    public async Task ASessionIsSavedAndAnalyzed()
    {
        var id = Guid.NewGuid();
        var scenarioId = Guid.NewGuid();
        // Status and analysis are spliced in as raw JSON, so callers pass "null" or a quoted
        // string.
        string Row(string status, string analysis) =>
            $$"""[{"id":"{{id}}","title":"Salary Negotiation","prompt":"Negotiate.","transcript":"Me: Hi","duration":95,"scenario_id":"{{scenarioId}}","analysis_status":{{status}},"analysis":{{analysis}}}]""";
        // Routes by method and path. Any request the flow should not make gets 404, so a stray
        // call fails the test.
        var host = new FakeHost((request, _) => (request.Method.Method, request.RequestUri!.AbsolutePath) switch
        {
            ("POST", "/rest/v1/roleplay_sessions") => FakeHost.Json(Row("null", "null"), HttpStatusCode.Created),
            ("POST", "/functions/v1/roleplay-session-analyze") => FakeHost.Json("""{"score":7}"""),
            ("PATCH", "/rest/v1/roleplay_sessions") => FakeHost.Json(Row("\"ready\"", """{"score":7}""")),
            _ => new HttpResponseMessage(HttpStatusCode.NotFound),
        });
        var store = new RoleplayStore(TestBackend.SignedIn(host));

        var segments = new List<TranscriptSegment> { new() { Speaker = "Me", Text = "Hi", StartTime = 0, EndTime = 1 } };
        var session = await store.CreateSessionAsync("Negotiate.", "Salary Negotiation", "Me: Hi", segments, 95, null, scenarioId, "recording-1.m4a");
        var analysis = await store.AnalyzeSessionAsync(session.Id, ["Anchoring high"]);

        Assert.Equal(7, analysis!.Value.GetProperty("score").GetInt32());
        Assert.Equal("ready", Assert.Single(store.Sessions).AnalysisStatus);
        var insert = JsonNode.Parse(host.Requests[0].Body)!;
        Assert.Equal(TestBackend.UserId, insert["user_id"]!.GetValue<string>());
        // With no earlier sessions in the store, the first one is numbered 1.
        Assert.Equal(1, insert["session_number"]!.GetValue<int>());
        Assert.Equal("live", insert["session_kind"]!.GetValue<string>());
        Assert.Equal("recording-1.m4a", insert["audio_file_name"]!.GetValue<string>());
        Assert.Equal("Hi", insert["timestamped_transcript"]![0]!["text"]!.GetValue<string>());
        // Marked analyzing, then the function, then the analysis saved as ready.
        Assert.Equal(["POST", "PATCH", "POST", "PATCH"], host.Requests.Select(r => r.Request.Method.Method));
        Assert.Equal("analyzing", JsonNode.Parse(host.Requests[1].Body)!["analysis_status"]!.GetValue<string>());
        var asked = JsonNode.Parse(host.Requests[2].Body)!;
        Assert.Equal("Me: Hi", asked["transcript"]!.GetValue<string>());
        Assert.Equal("Negotiate.", asked["prompt"]!.GetValue<string>());
        Assert.Equal(95, asked["duration"]!.GetValue<double>());
        Assert.Equal("Anchoring high", asked["evaluationCriteria"]![0]!.GetValue<string>());
        Assert.Equal(7, JsonNode.Parse(host.Requests[3].Body)!["analysis"]!["score"]!.GetValue<int>());
    }

    [Fact]
    public async Task AFailedAnalysisMarksTheSessionFailed()
    {
        var id = Guid.NewGuid();
        // Every other request gets an empty array back, including the PATCH that marks the
        // failure.
        var host = new FakeHost((request, _) => (request.Method.Method, request.RequestUri!.AbsolutePath) switch
        {
            ("POST", "/rest/v1/roleplay_sessions") => FakeHost.Json($$"""[{"id":"{{id}}","transcript":"Me: Hi","prompt":"p","duration":30}]""", HttpStatusCode.Created),
            ("POST", "/functions/v1/roleplay-session-analyze") => FakeHost.Json("""{"error":"model_unavailable"}""", HttpStatusCode.BadGateway),
            _ => FakeHost.Json("[]"),
        });
        var store = new RoleplayStore(TestBackend.SignedIn(host));

        var session = await store.CreateSessionAsync("p", "t", "Me: Hi", [], 30, "introduce-yourself");

        // A 502 from the analyze function yields null instead of throwing.
        Assert.Null(await store.AnalyzeSessionAsync(session.Id));
        Assert.Equal("failed", Assert.Single(store.Sessions).AnalysisStatus);
        // The failure is written to the backend as the last request, not only kept in the local
        // list.
        Assert.Equal("failed", JsonNode.Parse(host.Requests.Last().Body)!["analysis_status"]!.GetValue<string>());
    }
}
