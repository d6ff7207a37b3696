using System.Net;
using System.Text.Json;
using ValbeLix.Core.Config;
using ValbeLix.Core.LocalAI;
using ValbeLix.Core.Models;
using ValbeLix.Core.Stores;
using Xunit;

namespace ValbeLix.Tests;

public class RecordingCoordinatorTests
{
    /// <summary>
    /// The save the coordinator makes after a recording: the meeting keeps its audio (playback and
    /// voice moments find it by these names), its calendar slot and the people added by hand.
    /// </summary>
    [Fact]
    public async Task SavesARecordedMeetingWithItsAudioCalendarSlotAndPeople()
    {
        // Every request gets 201 Created with no body, so the insert needs nothing back to
        // complete.
        var host = new FakeHost((_, _) => new HttpResponseMessage(HttpStatusCode.Created));
        var client = TestBackend.SignedIn(host);
        var store = new MeetingStore(client, new LocalMeetingAI(new LocalUserContextProvider(
            new ProfileStore(client), new AboutMeStore(client), new PlaybookStore(client), () => client.Session?.UserId)));
        var start = new DateTimeOffset(2026, 3, 2, 10, 0, 0, TimeSpan.Zero);

        await store.CreateMeetingAsync(
            title: "Standup", transcript: "Me: Ship Friday?", transcriptSegments: [new TranscriptSegment { Text = "Ship Friday?" }],
            scheduledDurationSeconds: 1800, provider: null, model: null, summary: null, notes: "", attendees: ["Ana <ana@example.com>"],
            finishedAt: start.AddMinutes(25), scheduledStartedAt: start, googleEventId: "ev-1", source: ValbeLixConfig.MeetingSource,
            isArchived: null, transcriptionEngine: "cloud-live", speakerLabels: null, audioDurationSeconds: 1500,
            audioUploadPending: null, audioUploadLastError: null, localAnalysisPendingAt: null,
            audioFileName: "recording-20260302-100000.m4a", micAudioFileName: "mic-only-20260302-100000.m4a",
            manualPersonEmails: ["bo@example.com"]);

        // The save goes out as a single insert request whose body is an array holding one row.
        using var body = JsonDocument.Parse(Assert.Single(host.Requests).Body);
        var row = body.RootElement[0];
        Assert.Equal("recording-20260302-100000.m4a", row.GetProperty("audio_file_name").GetString());
        Assert.Equal("mic-only-20260302-100000.m4a", row.GetProperty("mic_audio_file_name").GetString());
        Assert.Equal("bo@example.com", row.GetProperty("manual_person_emails")[0].GetString());
        Assert.Equal("ev-1", row.GetProperty("calendar_event_id").GetString());
        // The scheduled end comes from the start plus scheduledDurationSeconds: 10:00 plus 1800
        // seconds gives 10:30. It does not come from finishedAt, which is 10:25.
        Assert.Equal(start.AddMinutes(30), row.GetProperty("scheduled_end").GetDateTimeOffset());
        Assert.Equal(1500, row.GetProperty("duration").GetDouble());
        Assert.Equal(TestBackend.UserId, row.GetProperty("user_id").GetString());
    }
}
