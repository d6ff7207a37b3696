/*
 * Covers MeetingStore's create, list, delete, retry and import paths in both cloud mode and
 * private offline mode. Cloud tests use TestBackend.SignedIn with a FakeHost in place of the REST
 * backend. Private tests run through InPrivateMode and use signed-out clients whose hosts throw on
 * any call, so a stray request fails the test. Pending uploads and recovery notes live outside the
 * store, so the tests that create them remove them again.
 */
using System.Net;
using System.Text.Json;
using ValbeLix.Core.Backend;
using ValbeLix.Core.LocalAI;
using ValbeLix.Core.Models;
using ValbeLix.Core.Stores;
using Xunit;

namespace ValbeLix.Tests;

public class MeetingStoreTests
{
    static HttpResponseMessage Created() => new(HttpStatusCode.Created);

    static MeetingStore Store(SupabaseClient client) =>
        new(client, new LocalMeetingAI(new LocalUserContextProvider(
            new ProfileStore(client), new AboutMeStore(client), new PlaybookStore(client), () => client.Session?.UserId)));

    /// <summary>
    /// A fresh secrets file per call means there is no saved session, so the client is signed out.
    /// </summary>
    static SupabaseClient SignedOut(FakeHost host) =>
        new(new HttpClient(host), new FileSecretStore(Path.Combine(TestAppData.Root, Guid.NewGuid().ToString("N") + ".json")), TestBackend.Url);

    /// <summary>The call ImportTranscriptWindow makes.</summary>
    static Task<Meeting> Import(MeetingStore store, string title) => store.CreateMeetingAsync(
        title: title, transcript: "Me: Shall we ship on Friday?\nThem: Yes, Friday.", transcriptSegments: null,
        scheduledDurationSeconds: 60, provider: null, model: null, summary: "## Decisions\n- Ship Friday", notes: "",
        attendees: ["Ana"], finishedAt: null, scheduledStartedAt: null, googleEventId: null,
        source: LocalAISettings.IsOfflineMode ? LocalMeetingRepository.LocalSource : "manual", isArchived: null, transcriptionEngine: null,
        speakerLabels: null, audioDurationSeconds: null, audioUploadPending: null, audioUploadLastError: null,
        localAnalysisPendingAt: null);

    /// <summary>
    /// Switches LocalAISettings to PrivateOffline on an emptied meetings directory. The directory
    /// is also cleared before the test, so meetings left by an earlier failed run cannot show up in
    /// its listings.
    /// </summary>
    static async Task InPrivateMode(Func<Task> test)
    {
        if (Directory.Exists(LocalMeetingRepository.DirectoryPath)) Directory.Delete(LocalMeetingRepository.DirectoryPath, true);
        LocalAISettings.Mode = AIProcessingMode.PrivateOffline;
        try { await test(); }
        finally
        {
            // Meetings left on this PC would show in every later listing.
            LocalAISettings.Mode = AIProcessingMode.Cloud;
            if (Directory.Exists(LocalMeetingRepository.DirectoryPath)) Directory.Delete(LocalMeetingRepository.DirectoryPath, true);
        }
    }

    [Fact]
    public Task CreatesListsAndDeletesAMeetingOnThisPcInPrivateMode() => InPrivateMode(async () =>
    {
        var host = new FakeHost((_, _) => throw new InvalidOperationException("no backend call in private mode"));
        // Import picks the source from IsOfflineMode, so under this wrapper the meeting is written
        // with LocalMeetingRepository.LocalSource and never reaches the throwing host.
        var meeting = await Import(Store(SignedOut(host)), "Ship date");

        // A second, fresh store must find the meeting on disk, because it cannot be held in the
        // first store's memory.
        var store = Store(SignedOut(host));
        await store.FetchMeetingsAsync();
        Assert.Equal("Ship date", Assert.Single(store.Meetings).Title);
        Assert.True(LocalMeetingRepository.IsLocal(store.Meetings[0]));

        await store.DeleteMeetingAsync(meeting.Id);
        Assert.Empty(store.Meetings);
        Assert.Null(LocalMeetingRepository.Load(meeting.Id));
        Assert.Empty(host.Requests);
    });

    [Fact]
    public async Task SavesAMeetingToTheAccountAndListsIt()
    {
        string rows = "[]";
        // The host keeps the last POST body as the table contents, so the list fetch returns
        // exactly the row the save sent.
        var host = new FakeHost((request, body) =>
        {
            if (request.Method == HttpMethod.Post) { rows = body; return Created(); }
            return FakeHost.Json(rows);
        });
        var meeting = await Import(Store(TestBackend.SignedIn(host)), "Roadmap");

        // A recovered recording's note is laid over the fetched row; the entry of a meeting that is gone is dropped.
        ProcessingRecoveryStore.Set(meeting.Id, new() { UserId = TestBackend.UserId, Note = "Recovered on this PC." });
        var gone = Guid.NewGuid();
        ProcessingRecoveryStore.Set(gone, new() { UserId = TestBackend.UserId, Note = "Gone", WrittenAt = DateTimeOffset.UtcNow.AddDays(-1) });

        var store = Store(TestBackend.SignedIn(host));
        await store.FetchMeetingsAsync();

        Assert.Equal("Recovered on this PC.", store.Meetings.Single().ProcessingNote);
        Assert.Null(ProcessingRecoveryStore.Get(gone));
        // Recovery notes persist outside the store, so the test removes its own entry.
        ProcessingRecoveryStore.Remove(meeting.Id);
        var saved = host.Requests[0];
        // The save is an upsert with on_conflict=id, so saving the same meeting again updates its
        // row instead of adding one.
        Assert.Equal("/rest/v1/meetings?on_conflict=id", saved.Request.RequestUri!.PathAndQuery);
        using var row = JsonDocument.Parse(saved.Body);
        Assert.Equal(TestBackend.UserId, row.RootElement[0].GetProperty("user_id").GetString());
        Assert.Equal("manual", row.RootElement[0].GetProperty("source").GetString());
        // The list request names analysis_version among its columns;
        // ListsWithTheBaseColumnsWhenTheBackendLacksTheOptionalOnes covers what happens when the
        // backend rejects it.
        Assert.Contains("analysis_version", host.Requests[1].Request.RequestUri!.Query);
        Assert.Equal((meeting.Id, "Roadmap"), (store.Meetings.Single().Id, store.Meetings.Single().Title));
    }

    [Fact]
    public async Task QueuesASaveWhoseAnswerIsLostAndClearsItOnceSaved()
    {
        var answerLost = true;
        // Throwing HttpRequestException stands for a request whose response was lost. The store
        // then queues the meeting and throws MeetingSaveQueuedException, which carries that
        // meeting.
        var host = new FakeHost((_, _) => answerLost ? throw new HttpRequestException("connection reset") : Created());
        var store = Store(TestBackend.SignedIn(host));

        var queued = await Assert.ThrowsAsync<MeetingSaveQueuedException>(() => Import(store, "Offsite"));
        Assert.True(PendingMeetingUploads.Contains(queued.Meeting.Id));

        answerLost = false;
        // The retry saves the copy read back from PendingMeetingUploads, and a successful save
        // removes it from the queue.
        await store.SaveMeetingAsync(PendingMeetingUploads.LoadAll().Single(m => m.Id == queued.Meeting.Id));
        Assert.False(PendingMeetingUploads.Contains(queued.Meeting.Id));
    }

    [Fact]
    public async Task QueuesOnlyWhenTheBackendMayHaveWrittenTheRow()
    {
        // A 503 is treated like a lost response and queued. A 400 is a refusal, thrown as
        // SupabaseHttpException with nothing queued.
        var status = HttpStatusCode.ServiceUnavailable;
        var store = Store(TestBackend.SignedIn(new FakeHost((_, _) => FakeHost.Json("{}", status))));

        var queued = await Assert.ThrowsAsync<MeetingSaveQueuedException>(() => Import(store, "Gateway down"));
        // Removed by hand so that the final LoadAll check sees only what the 400 case left.
        PendingMeetingUploads.Remove(queued.Meeting.Id);

        status = HttpStatusCode.BadRequest;
        var refused = await Assert.ThrowsAsync<SupabaseHttpException>(() => Import(store, "Refused"));
        Assert.Equal(HttpStatusCode.BadRequest, refused.HttpStatusCode);
        Assert.Empty(PendingMeetingUploads.LoadAll());
    }

    /// <summary>Granola with two notes, n1 "Kickoff" and n2 "Retro".</summary>
    static GranolaImporter Granola()
    {
        // Serves the note list at /v1/notes. Any other path is answered as a note whose id is the
        // path's last two characters and whose day comes from its last character, so n2 is created
        // a day after n1.
        var granolaHost = new FakeHost((request, _) => FakeHost.Json(request.RequestUri!.AbsolutePath switch
        {
            "/v1/notes" => """{"notes":[{"id":"n1","title":"Kickoff"},{"id":"n2","title":"Retro"}],"hasMore":false}""",
            var path => $$"""{"id":"{{path[^2..]}}","created_at":"2026-11-0{{path[^1]}}T10:00:00Z","transcript":[{"text":"Hello","speaker":{"source":"microphone"},"start_time":0,"end_time":4}]}""",
        }));
        var granola = new GranolaImporter(new HttpClient(granolaHost), new FileSecretStore(Path.Combine(TestAppData.Root, Guid.NewGuid() + ".json")));
        granola.SetApiKey("grn_test");
        return granola;
    }

    [Fact]
    public Task ImportsTwoGranolaNotesOnceInPrivateMode() => InPrivateMode(async () =>
    {
        var granola = Granola();
        var store = Store(SignedOut(new FakeHost((_, _) => throw new InvalidOperationException("no backend call"))));

        var first = await store.ImportFromGranolaAsync(granola, _ => { });
        var again = await store.ImportFromGranolaAsync(granola, _ => { });

        Assert.Equal(2, first.Imported.Count);
        // Listed newest first, so Retro, the later note, comes before Kickoff.
        Assert.Equal(["Retro", "Kickoff"], store.Meetings.Select(m => m.Title));
        Assert.Contains("Hello", LocalMeetingRepository.Load(GranolaImporter.MeetingId("n1"))!.Transcript);
        // The second import finds both meetings by the ids from GranolaImporter.MeetingId and
        // skips them, so running the import again adds nothing.
        Assert.Equal((0, 2), (again.Imported.Count, again.SkippedExisting));
    });

    [Fact]
    public async Task ImportsGranolaNotesToTheAccountInCloudMode()
    {
        var host = new FakeHost((_, _) => Created());
        var store = Store(TestBackend.SignedIn(host));

        var result = await store.ImportFromGranolaAsync(Granola(), _ => { });

        Assert.Equal(2, result.Imported.Count);
        Assert.All(host.Requests, saved => Assert.Equal("/rest/v1/meetings?on_conflict=id", saved.Request.RequestUri!.PathAndQuery));
        using var row = JsonDocument.Parse(host.Requests[0].Body);
        Assert.Equal(TestBackend.UserId, row.RootElement[0].GetProperty("user_id").GetString());
        // In cloud mode nothing is written to the local repository.
        Assert.Null(LocalMeetingRepository.Load(GranolaImporter.MeetingId("n1")));
        Assert.All(store.Meetings, meeting => Assert.True(MeetingStore.CanRunChapterAnalysis(meeting)));
    }

    [Fact]
    public Task ListsTheMeetingsOnThisPcWhenTheAccountCannotBeRead() => InPrivateMode(async () =>
    {
        await Import(Store(SignedOut(new FakeHost((_, _) => Created()))), "Offline standup");
        var store = Store(TestBackend.SignedIn(new FakeHost((_, _) => throw new HttpRequestException("no connection"))));

        // The account read fails and the exception still propagates, but the store has already
        // added the meetings on this PC to its list.
        await Assert.ThrowsAsync<HttpRequestException>(() => store.FetchMeetingsAsync());

        Assert.Equal("Offline standup", Assert.Single(store.Meetings).Title);
    });

    [Fact]
    public Task ShowsThePrivateModelsStepsAsThePreparingStage() => InPrivateMode(async () =>
    {
        // Configures BYOK settings and PrivateInference so that private analysis runs against a
        // fake completions endpoint. The reply depends on whether the prompt is the classification
        // step.
        BYOKSettings.Configure(new FileSecretStore(Path.Combine(TestAppData.Root, Guid.NewGuid() + ".json")));
        BYOKSettings.Provider = BYOKProvider.OpenAI;
        BYOKSettings.SetApiKey(BYOKProvider.OpenAI, "sk-test");
        // Each reply is wrapped as choices[0].message.content. The classification step gets a
        // meeting type and role as JSON; every other step gets empty blocks and recommendations.
        PrivateInference.Configure(new HttpClient(new FakeHost((_, body) => FakeHost.Json(JsonSerializer.Serialize(new { choices = new[] { new { message = new { content =
            body.Contains("You are classifying") ? """{"meeting_type":"one_on_one","meeting_role":"manager"}""" : """{"dynamic_blocks":[],"recommendations":[]}""" } } } })))));
        var store = Store(SignedOut(new FakeHost((_, _) => throw new InvalidOperationException("no backend call"))));
        var meeting = await Import(store, "One on one");
        var stages = new List<string?>();
        // Setting a stage first marks this run as the flow after a recording. The model's steps
        // then overwrite it, and the stage is left on the last step's label instead of being
        // cleared.
        store.SetPreparingStage(meeting.Id, "Building your coaching");
        store.Changed += () => stages.Add(store.PreparingStage(meeting.Id));

        await store.RunMeetingAnalysisAsync(meeting.Id, "en");

        Assert.Contains("Reading the meeting to classify it", stages);
        Assert.Equal("Finishing coaching insights", store.PreparingStage(meeting.Id));
        Assert.Equal("ready", LocalMeetingRepository.Load(meeting.Id)!.InsightsStatus);
        // A rerun from the meeting page has no preparing stage, and the model's steps set none.
        store.SetPreparingStage(meeting.Id, null);
        await store.RunMeetingAnalysisAsync(meeting.Id, "en");
        Assert.Null(store.PreparingStage(meeting.Id));
    });

    [Fact]
    public async Task ListsWithTheBaseColumnsWhenTheBackendLacksTheOptionalOnes()
    {
        // Only requests naming analysis_version get a 400 with code 42703. The store must retry
        // with its base column list to get the Weekly row.
        var host = new FakeHost((request, _) => request.RequestUri!.Query.Contains("analysis_version")
            ? FakeHost.Json("""{"code":"42703"}""", HttpStatusCode.BadRequest)
            : FakeHost.Json($$"""[{"id":"{{Guid.NewGuid()}}","title":"Weekly"}]"""));
        var store = Store(TestBackend.SignedIn(host));

        await store.FetchMeetingsAsync();

        Assert.Equal("Weekly", store.Meetings.Single().Title);
    }

    [Fact]
    public void RunsChapterAnalysisOnlyWhereTheMeetingCanBeAnalyzed()
    {
        var account = new Meeting { UserId = Guid.NewGuid(), Source = "manual", Transcript = "Me: hi" };
        var onThisPc = new Meeting { Source = LocalMeetingRepository.LocalSource, Transcript = "Me: hi" };

        Assert.True(MeetingStore.CanRunChapterAnalysis(account));
        // An account meeting without a transcript cannot run chapter analysis.
        Assert.False(MeetingStore.CanRunChapterAnalysis(new Meeting { UserId = Guid.NewGuid(), Source = "manual" }));
        // In cloud mode no private model runs, and the backend does not hold this PC's meetings.
        Assert.False(MeetingStore.CanRunChapterAnalysis(onThisPc));
    }
}
