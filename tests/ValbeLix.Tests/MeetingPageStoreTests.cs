/*
 * Each test builds a MeetingStore through Store. Account meetings go through a FakeHost whose
 * answers depend on the request method and body. Meetings saved with
 * LocalMeetingRepository.LocalSource are edited on disk, using a host that throws on any call. All
 * tests share the static Id, so the tests that save a local meeting delete its file again.
 */
using System.Text.Json;
using ValbeLix.Core.Backend;
using ValbeLix.Core.LocalAI;
using ValbeLix.Core.Models;
using ValbeLix.Core.Stores;
using ValbeLix.Core.Voice;
using Xunit;

namespace ValbeLix.Tests;

/// <summary>The store calls the meeting page makes: read one meeting whole, edit it, keep it, voice moments.</summary>
public class MeetingPageStoreTests
{
    static readonly Guid Id = Guid.NewGuid();

    /// <summary>
    /// Wires LocalMeetingAI to profile, about-me and playbook stores on the same client. The user
    /// id is read from the session when needed, so a signed-out client gives null.
    /// </summary>
    static MeetingStore Store(SupabaseClient client) =>
        new(client, new LocalMeetingAI(new LocalUserContextProvider(
            new ProfileStore(client), new AboutMeStore(client), new PlaybookStore(client), () => client.Session?.UserId)));

    /// <summary>
    /// Builds a one-row REST response for the shared Id. analysis is spliced in as raw JSON, so
    /// callers pass an object literal or null.
    /// </summary>
    static string Row(string title, string analysis) =>
        $$"""[{"id":"{{Id}}","user_id":"{{TestBackend.UserId}}","title":"{{title}}","source":"manual","meeting_analysis":{{analysis}}}]""";

    [Fact]
    public async Task ReadsTheWholeMeetingRenamesItAndUnlinksItsJob()
    {
        // A PATCH whose body mentions title gets the renamed row back. Every other call, including
        // the unlinking PATCH, gets the original title, so the test checks the summary but not the
        // final title.
        var host = new FakeHost((request, body) => FakeHost.Json(request.Method == HttpMethod.Patch && body.Contains("title")
            ? Row("Renamed", """{"summary":"Ship Friday"}""")
            : Row("Standup", """{"summary":"Ship Friday"}""")));
        var store = Store(TestBackend.SignedIn(host));

        await store.FetchMeetingAsync(Id);
        await store.RenameMeetingAsync(Id, "Renamed");
        await store.LinkJobAsync(Id, null);

        Assert.Equal($"?select=*&id=eq.{Id}&limit=1", host.Requests[0].Request.RequestUri!.Query);
        Assert.Equal((HttpMethod.Patch, $"?id=eq.{Id}"), (host.Requests[1].Request.Method, host.Requests[1].Request.RequestUri!.Query));
        Assert.Equal("""{"title":"Renamed"}""", host.Requests[1].Body);
        // Unlinking sends the empty job, not an empty patch.
        Assert.Equal("""{"job_id":null}""", host.Requests[2].Body);
        Assert.Equal("Ship Friday", store.Meetings.Single().Analysis!.Summary);
    }

    [Fact]
    public async Task SavesThePeopleAndJobOfAMeetingOnThisPcInPlace()
    {
        LocalMeetingRepository.Save(new Meeting { Id = Id, Source = LocalMeetingRepository.LocalSource, Title = "1:1" });
        var host = new FakeHost((_, _) => throw new InvalidOperationException("no backend call for a meeting on this PC"));
        // A client with a fresh secrets file has no session, and the host throws on any request,
        // so every step below must stay on disk.
        var store = Store(new SupabaseClient(new HttpClient(host), new FileSecretStore(Path.Combine(TestAppData.Root, Guid.NewGuid() + ".json")), TestBackend.Url));
        await store.FetchMeetingsAsync();
        var job = Guid.NewGuid();

        await store.UpdatePeopleAsync(Id, ["ana@example.com"], ["Bo <bo@example.com>"]);
        await store.LinkJobAsync(Id, job);

        var saved = LocalMeetingRepository.Load(Id)!;
        LocalMeetingRepository.Delete(Id);
        Assert.Equal(["ana@example.com"], saved.ManualPersonEmails!);
        Assert.Equal("Bo <bo@example.com>", saved.Attendees!.Value[0].GetString());
        Assert.Equal(job, saved.JobId);
        Assert.Empty(host.Requests);
    }

    [Fact]
    public async Task KeepingAnUnanalyzableMeetingDropsOnlyTheMarker()
    {
        // A PATCH gets back whatever meeting_analysis the store sent, so the kept analysis is
        // exactly what KeepMeetingAsync wrote. A query with order= is the list fetch and returns
        // no analysis. Any other call returns the full analysis, including the unanalyzable
        // marker.
        var host = new FakeHost((request, body) => FakeHost.Json(request.Method == HttpMethod.Patch
            ? Row("Test", JsonDocument.Parse(body).RootElement.GetProperty("meeting_analysis").GetRawText())
            : request.RequestUri!.Query.Contains("order=") ? Row("Test", "null")
            : Row("Test", """{"summary":"Mic check","unanalyzable":{"reason":"too_short","words":4}}""")));
        var store = Store(TestBackend.SignedIn(host));
        // The meeting is listed as the meetings list reads it: without its analysis.
        await store.FetchMeetingsAsync();

        // The listed meeting has no analysis, so the summary can only appear in the patch if the
        // store reads the full analysis before writing.
        await store.KeepMeetingAsync(Id);

        var kept = store.Meetings.Single(m => m.Id == Id).Analysis!;
        Assert.Null(kept.Unanalyzable);
        Assert.Equal("Mic check", kept.Summary);
    }

    [Fact]
    public async Task TellsApartTheVoiceMomentsThatCannotBeSent()
    {
        // The send itself goes through InvokeLongAsync, whose own HttpClient no test can hand a host.
        var store = Store(TestBackend.SignedIn(new FakeHost((_, _) => FakeHost.Json("[]"))));
        var measured = new VoiceMeasurements { Series = { YouDb = [-21.5, null] } };
        var clips = new List<VoiceClip> { new() { Chapter = 2, Start = 10, End = 20, AudioBase64 = "AAAA" } };

        // A null payload, a YouDb series whose levels are all null, and an empty clip list each
        // map to their own result. measured has one real level, so in the third call only the clip
        // list is missing.
        Assert.Equal(VoiceAnalysisResult.NoMicRecording, await store.RunVoiceAnalysisAsync(Id, null));
        Assert.Equal(VoiceAnalysisResult.SilentAudio, await store.RunVoiceAnalysisAsync(Id,
            new VoicePayload(new VoiceMeasurements { Series = { YouDb = [null, null] } }, clips)));
        Assert.Equal(VoiceAnalysisResult.NoMoments, await store.RunVoiceAnalysisAsync(Id, new VoicePayload(measured, [])));

        // Saving and then fetching a local meeting makes the store list it as on this PC. The file
        // is deleted before the call, so the OfflineMeeting result comes from the listed meeting.
        LocalMeetingRepository.Save(new Meeting { Id = Id, Source = LocalMeetingRepository.LocalSource });
        await store.FetchMeetingsAsync();
        LocalMeetingRepository.Delete(Id);
        Assert.Equal(VoiceAnalysisResult.OfflineMeeting, await store.RunVoiceAnalysisAsync(Id, new VoicePayload(measured, clips)));
    }
}
