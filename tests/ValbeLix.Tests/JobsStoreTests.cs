/*
 * Drives JobsStore against a FakeHost that answers by HTTP method and path. Creating a job must
 * insert the row, call the job-analyze function, then read the row back until it is ready. The
 * test watches the store through its Changed and JobUpdated events and through the requests the
 * host recorded, so the order and bodies of those requests are part of what it checks.
 */
using System.Net;
using System.Text.Json;
using ValbeLix.Core.Models;
using ValbeLix.Core.Stores;
using Xunit;

namespace ValbeLix.Tests;

public class JobsStoreTests
{
    [Fact]
    public async Task CreateJobInsertsItAsksForTheAnalysisAndPollsUntilReady()
    {
        var jobId = Guid.NewGuid();
        // The switch keys on method and path only, so the insert and the poll both go to
        // /rest/v1/jobs and are told apart only by POST versus GET. Any other call gets 404.
        var host = new FakeHost((request, _) => (request.Method.Method, request.RequestUri!.AbsolutePath) switch
        {
            ("POST", "/rest/v1/jobs") => FakeHost.Json($$"""
                [{"id":"{{jobId}}","title":"Staff engineer","company":"Acme","status":"analyzing","version":1}]
                """),
            ("POST", "/functions/v1/job-analyze") => FakeHost.Json("{}"),
            ("GET", "/rest/v1/jobs") => FakeHost.Json($$$"""
                [{"id":"{{{jobId}}}","title":"Staff engineer","company":"Acme","status":"ready","version":2,
                  "brief_markdown":"# Acme","analysis":{"questions":[{"id":"q7","theme":"system_design","text":"Design a rate limiter."}]}}]
                """),
            _ => new HttpResponseMessage(HttpStatusCode.NotFound)
        });
        var store = new JobsStore(TestBackend.SignedIn(host));
        var shown = new List<string?>();
        // Records the job's status at each Changed event, so the list holds exactly the states the
        // store exposed, in order.
        store.Changed += () => shown.Add(store.JobWithId(jobId)?.Status);
        Job? finished = null;
        store.JobUpdated += job => finished = job;

        var created = await store.CreateJobAsync("Staff engineer", "Acme", "Build our platform.");

        Assert.Equal(
            ["POST /rest/v1/jobs", "POST /functions/v1/job-analyze", "GET /rest/v1/jobs"],
            host.Requests.Select(r => $"{r.Request.Method} {r.Request.RequestUri!.AbsolutePath}"));
        using (var insert = JsonDocument.Parse(host.Requests[0].Body))
        {
            var row = insert.RootElement;
            Assert.Equal(TestBackend.UserId, row.GetProperty("user_id").GetString());
            Assert.Equal("Build our platform.", row.GetProperty("jd_text").GetString());
            Assert.Equal("analyzing", row.GetProperty("status").GetString());
        }
        Assert.Equal($$"""{"jobId":"{{jobId}}"}""", host.Requests[1].Body);
        // The poll reads a single row filtered by the id that the insert response returned.
        Assert.Equal($"?select=*&id=eq.{jobId}&limit=1", host.Requests[2].Request.RequestUri!.Query);

        // Shown as analyzing from the insert until the poll finds it ready.
        Assert.Equal(["analyzing", "ready"], shown);
        Assert.Equal(("ready", "# Acme"), (created.Status, created.BriefMarkdown));
        Assert.Same(created, finished);
        Assert.Same(created, Assert.Single(store.Jobs));

        // The ready job hands its interview questions on to meeting analysis and practice.
        var context = Assert.IsType<Dictionary<string, object>>(store.InsightsContext(jobId));
        var question = Assert.IsType<Dictionary<string, object>>(Assert.Single((List<object>)context["questions"]));
        Assert.Equal(("q7", "Design a rate limiter."), (question["id"], question["text"]));
    }
}
