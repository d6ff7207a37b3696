/*
 * Tests the calendar service's fetch of today's events and the live brief model. The calendar test
 * checks attendee parsing, that a second fetch is served from cache, and that a 401 becomes
 * NoCalendarAccessException, which is itself kept. The live brief test replaces the model's clock
 * and wait with hooks: UtcNow returns a variable the test moves forward, and Delay records the
 * wait it was asked for and returns a task the test completes by hand, so the held-back refresh
 * runs only when the test allows it.
 */
using System.Net;
using System.Text.Json;
using ValbeLix.Core.LocalAI;
using ValbeLix.Core.Models;
using ValbeLix.Core.Services;
using Xunit;

namespace ValbeLix.Tests;

/// <summary>Today's calendar, and the live brief during a recording.</summary>
public class CalendarAndLiveBriefTests
{
    [Fact]
    public async Task TodaysEventsAreParsedAndCachedAndA401MeansNoCalendarAccess()
    {
        var host = new FakeHost((_, _) => FakeHost.Json("""
            {"items":[{"id":"e1","summary":"Design review","start":{"dateTime":"2026-12-14T10:00:00+01:00"},"end":{"dateTime":"2026-12-14T11:00:00+01:00"},
              "attendees":[{"email":"alex@example.com","displayName":"Alex"},{"displayName":"Room 4"},{"email":"sam@example.com"}]}]}
            """));
        var calendar = new CalendarService(TestBackend.SignedIn(host));

        var events = await calendar.FetchTodayAsync();
        // The second fetch makes no request, as the single-request check below shows.
        await calendar.FetchTodayAsync();

        var meeting = Assert.Single(events);
        Assert.Equal("Design review", meeting.Summary);
        // An attendee with a name and an email gives "Name <email>", one with only an email gives
        // the email, and "Room 4", which has no email, is dropped.
        Assert.Equal(["Alex <alex@example.com>", "sam@example.com"], meeting.AttendeeIdentifiers);
        Assert.Equal("/functions/v1/google-calendar-events-fetch", Assert.Single(host.Requests).Request.RequestUri!.AbsolutePath);

        var refused = new FakeHost((_, _) => FakeHost.Json("""{"error":"no google token"}""", HttpStatusCode.Unauthorized));
        var noAccess = new CalendarService(TestBackend.SignedIn(refused));
        await Assert.ThrowsAsync<NoCalendarAccessException>(() => noAccess.FetchTodayAsync());
        // The refusal is kept for a while: asking again does not call the backend.
        await Assert.ThrowsAsync<NoCalendarAccessException>(() => noAccess.FetchTodayAsync());
        Assert.Single(refused.Requests);
    }

    [Fact]
    public async Task TheLiveBriefSendsTheTranscriptKeepsItsSpacingAndLocksASureAnswer()
    {
        const string answer = """
            {"classification":{"meetingType":"standup","typeProbability":0.9,"meetingRole":"participant","roleProbability":0.8},
             "brief":{"headline":"Sprint status"},"warnings":[]}
            """;
        // The mode is a static setting; Cloud makes the brief go to the host.
        LocalAISettings.Mode = AIProcessingMode.Cloud;
        var host = new FakeHost((_, _) => FakeHost.Json(answer));
        var transcript = new List<TranscriptSegment>
        {
            new() { Speaker = "Me", Text = "Yesterday I finished the export job and reviewed two pull requests for the billing team." },
            new() { Speaker = "Them", SpeakerLabel = "Alex", Text = "Great. Today I am pairing with Sam on the search index and the ranking tweaks, no blockers so far on my side." },
            new() { Speaker = "Me", Text = "I will pick up the flaky test in the import pipeline after this call.", IsTentative = true },
        };
        var now = DateTimeOffset.Parse("2026-12-14T10:00:00Z");
        var trailing = new TaskCompletionSource();
        TimeSpan? waited = null;
        var model = new LiveBriefModel(TestBackend.SignedIn(host),
            () => new LiveBriefInput(transcript.ToList(), true, "Standup", "", 4, 15, 120))
        {
            UtcNow = () => now,
            Delay = (wait, ct) => { waited = wait; return trailing.Task; },
        };

        model.SetVisible(true);
        await Until(() => !model.IsRefreshing && host.Requests.Count == 1);
        using (var sent = JsonDocument.Parse(host.Requests[0].Body))
        {
            var text = sent.RootElement.GetProperty("transcript").GetString()!;
            Assert.StartsWith("Me: Yesterday", text);
            // Lines are joined with "\n" and use the Speaker field, so Alex's line starts "Them:".
            Assert.Contains("\nThem: Great.", text);
            // The tentative segment is left out of what is sent.
            Assert.DoesNotContain("flaky test", text);
        }
        Assert.Equal("Sprint status", model.Brief!.Headline);
        Assert.False(model.Locked);

        // Something new said 10 s later waits out the rest of the 30 s, then goes.
        now += TimeSpan.FromSeconds(10);
        transcript.Add(new() { Speaker = "Them", Text = "Sam here, I am blocked on the staging database credentials." });
        model.TranscriptChanged();
        Assert.Single(host.Requests);
        // With the last refresh 10 s ago and 30 s between refreshes, the model asks to wait 20 s
        // and sends nothing yet.
        Assert.Equal(TimeSpan.FromSeconds(20), waited);
        now += TimeSpan.FromSeconds(20);
        // Completing the wait lets the held-back refresh run.
        trailing.SetResult();
        await Until(() => !model.IsRefreshing && host.Requests.Count == 2);

        // The same sure answer twice in a row settles the type.
        Assert.True(model.Locked);
        Assert.Equal("standup", model.Classification!.MeetingType);
    }

    static async Task Until(Func<bool> done)
    {
        // Polls every 10 ms, up to 500 times (about 5 s), then asserts, so a condition never
        // reached fails the test.
        for (var i = 0; i < 500 && !done(); i++) await Task.Delay(10);
        Assert.True(done());
    }
}
