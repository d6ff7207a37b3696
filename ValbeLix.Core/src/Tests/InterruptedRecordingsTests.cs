using System.Text.Json;
using System.Text.Json.Serialization;
using ValbeLix.Core.Transcription;
using Xunit;

namespace ValbeLix.Core.Tests;

/// <summary>
/// These tests drop real marker files, each with its mic WAV, into a folder of their own and let
/// FindAll scan it; each one deletes its marker in a finally block.
/// </summary>
public class InterruptedRecordingsTests
{
    // FindAll drops a marker whose audio is gone, so each marker gets a short mic WAV beside it.
    private readonly string _folder = Directory.CreateTempSubdirectory("interrupted-recordings-").FullName;

    [Fact]
    public void MarkerRoundTripsCalendarIdentitySnakeCase()
    {
        // Only the mic file name is required to parse; the mic wav is what keeps the marker.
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

        // The in-progress- prefix and .json suffix are what FindAll filters on.
        var path = Path.Combine(_folder, $"in-progress-{Guid.NewGuid():N}.json");
        WriteMicWav(marker.MicFileName);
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
            // Single() fails when the folder holds any other recoverable marker.
            var found = InterruptedRecordings.FindAll(
                _folder,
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
            _folder,
            $"in-progress-{Guid.NewGuid():N}.json");
        WriteMicWav("mic-20260905-091500.wav");

        try
        {
            File.WriteAllText(path, legacy);

            InterruptedRecordings.Found found = InterruptedRecordings.FindAll(
                _folder,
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

    /// <summary>One second of 16 kHz mono 16-bit silence, a canonical 44-byte-header WAV.</summary>
    private void WriteMicWav(string name)
    {
        const int dataSize = 32000;
        using var writer = new BinaryWriter(File.Create(Path.Combine(_folder, name)));
        writer.Write("RIFF"u8); writer.Write(36 + dataSize); writer.Write("WAVE"u8);
        writer.Write("fmt "u8); writer.Write(16); writer.Write((short)1); writer.Write((short)1);
        writer.Write(16000); writer.Write(32000); writer.Write((short)2); writer.Write((short)16);
        writer.Write("data"u8); writer.Write(dataSize); writer.Write(new byte[dataSize]);
    }
}
