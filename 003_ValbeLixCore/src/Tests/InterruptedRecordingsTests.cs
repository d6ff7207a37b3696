using System.Text.Json;
using System.Text.Json.Serialization;
using ValbeLix.Core.Transcription;
using Xunit;

namespace ValbeLix.Core.Tests;

/// <summary>
/// These tests drop real marker files into the shared temp folder and let FindAll scan it, so each
/// one deletes its marker in a finally block to keep later scans from picking up strays.
/// </summary>
public class InterruptedRecordingsTests
{
    [Fact]
    public void MarkerRoundTripsCalendarIdentitySnakeCase()
    {
        // Only the mic file name is required to parse. Neither wav exists in the temp folder, so
        // the marker must survive FindAll on its own fields.
        var marker = new InterruptedRecordings.Marker
        {
            MicFileName = "mic-20260905-091500.wav",
            SystemFileName = "system-20260905-091500.wav",
            StartedAt = DateTimeOffset.FromUnixTimeSeconds(1_764_000_000),
            SystemOffsetSeconds = 0.25,
            MicBleedGated = true,
            ProcessingMode = InterruptedRecordings.CloudMode,
            UserId = "user-1",
            CalendarEventId = "event-1",
            CalendarTitle = "Design review",
            CalendarAttendees = ["alex@example.com"],
            ScheduledStart = DateTimeOffset.FromUnixTimeSeconds(1_764_000_030),
            ScheduledEnd = DateTimeOffset.FromUnixTimeSeconds(1_764_003_630)
        };

        // A fresh guid keeps parallel runs from overwriting each other's marker, and the
        // in-progress- prefix and .json suffix are what FindAll filters on.
        var path = Path.Combine(Path.GetTempPath(), $"in-progress-{Guid.NewGuid():N}.json");
        try
        {
            // Serializing with default options checks that the JsonPropertyName attributes alone
            // produce the snake_case keys an on-disk marker uses.
            var json = JsonSerializer.Serialize(marker);
            Assert.Contains("\"calendar_event_id\":\"event-1\"", json);
            Assert.Contains("\"calendar_title\":\"Design review\"", json);
            Assert.Contains("\"calendar_attendees\":[\"alex@example.com\"]", json);
            Assert.Contains("\"scheduled_start\":", json);
            Assert.Contains("\"scheduled_end\":", json);

            File.WriteAllText(path, json);
            // Single() fails when the temp folder holds any other recoverable marker, so the test
            // depends on earlier tests having cleaned up.
            var found = InterruptedRecordings.FindAll(
                Path.GetTempPath(),
                includeLegacy: false,
                new Dictionary<string, double>(),
                new HashSet<string>()).Single();

            Assert.Equal(marker.CalendarEventId, found.Marker.CalendarEventId);
            Assert.Equal(marker.CalendarTitle, found.Marker.CalendarTitle);
            Assert.Equal(marker.CalendarAttendees, found.Marker.CalendarAttendees);
            Assert.Equal(marker.ScheduledStart, found.Marker.ScheduledStart);
            Assert.Equal(marker.ScheduledEnd, found.Marker.ScheduledEnd);

            // FindAll may have removed the marker already, so End tolerates a missing file and the
            // finally block still retries.
            End(found.MarkerPath);
        }
        finally
        {
            End(path);
        }
    }

    [Fact]
    public void LegacyMarkerWithoutCalendarFieldsDefaultsToNull()
    {
        // Shaped like a marker written before user and calendar fields existed, so deserializing
        // it must leave them null rather than fail.
        const string legacy = """
            {
              "mic_file_name": "mic-20260905-091500.wav",
              "system_file_name": "system-20260905-091500.wav",
              "started_at": "2026-05-05T09:15:00+00:00",
              "system_offset_seconds": 0,
              "mic_bleed_gated": true,
              "processing_mode": "cloud"
            }
            """;

        string path = Path.Combine(
            Path.GetTempPath(),
            $"in-progress-{Guid.NewGuid():N}.json");

        try
        {
            File.WriteAllText(path, legacy);

            InterruptedRecordings.Found found = InterruptedRecordings.FindAll(
                Path.GetTempPath(),
                includeLegacy: false,
                new Dictionary<string, double>(),
                new HashSet<string>()).Single();

            // A null UserId is what lets ShouldRecoverFor recover this marker for any signed-in
            // user.
            Assert.Null(found.Marker.UserId);
            Assert.Null(found.Marker.CalendarEventId);
            Assert.Null(found.Marker.CalendarTitle);
            Assert.Null(found.Marker.CalendarAttendees);
            Assert.Null(found.Marker.ScheduledStart);
            Assert.Null(found.Marker.ScheduledEnd);
            End(found.MarkerPath);
        }
        finally
        {
            End(path);
        }
    }

    private static void End(string? path)
    {
        InterruptedRecordings.End(path);
    }
}
