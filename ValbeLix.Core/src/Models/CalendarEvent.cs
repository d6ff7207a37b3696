using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json.Serialization;

namespace ValbeLix.Core.Models;

/// <summary>
/// A calendar event snapshot with start/end boundaries and optional attendees.
/// </summary>
public sealed class CalendarEvent
{
    [JsonPropertyName("id")]
    public string Id { get; set; } = "";

    [JsonPropertyName("summary")]
    public string? Summary { get; set; }

    [JsonPropertyName("start")]
    public CalendarEventTime? Start { get; set; }

    [JsonPropertyName("end")]
    public CalendarEventTime? End { get; set; }

    /// <summary>
    /// Optional attendees. Null when the calendar provider didn't return
    /// attendees for this event.
    /// </summary>
    [JsonPropertyName("attendees")]
    public List<CalendarAttendee>? Attendees { get; set; }

    /// <summary>Parsed start time for easy comparisons.</summary>
    [JsonIgnore]
    public DateTimeOffset? StartDate => Start?.Parsed;

    /// <summary>Parsed end time for easy comparisons.</summary>
    [JsonIgnore]
    public DateTimeOffset? EndDate => End?.Parsed;

    /// <summary>True for all-day events.</summary>
    [JsonIgnore]
    public bool IsAllDay => Start is { DateTime: null } && Start.Date is not null;

    /// <summary>
    /// Attendee strings in "Name &lt;email&gt;" or plain "email" form, skipping
    /// attendees without an email address.
    /// </summary>
    [JsonIgnore]
    public List<string> AttendeeIdentifiers =>
        (Attendees ?? new List<CalendarAttendee>())
            .Where(a => !string.IsNullOrWhiteSpace(a.Email))
            .Select(a => string.IsNullOrWhiteSpace(a.DisplayName)
                ? a.Email
                : $"{a.DisplayName} <{a.Email}>")
            .ToList();
}

/// <summary>
/// One event boundary, holding either a timed dateTime or an all-day date as raw strings.
/// </summary>
public sealed class CalendarEventTime
{
    /// <summary>RFC3339 timestamp (provider-native offset preserved).</summary>
    [JsonPropertyName("dateTime")]
    public string? DateTime { get; set; }

    /// <summary>All-day date in yyyy-MM-dd form.</summary>
    [JsonPropertyName("date")]
    public string? Date { get; set; }

    /// <summary>
    /// Kept as received; Parsed does not use it, so it never shifts the parsed moment.
    /// </summary>
    [JsonPropertyName("timeZone")]
    public string? TimeZone { get; set; }

    /// <summary>
    /// Parsed moment for this boundary. All-day events anchor to local midnight.
    /// </summary>
    [JsonIgnore]
    public DateTimeOffset? Parsed
    {
        get
        {
            // A timed value wins over Date when both are set; a dateTime that fails to parse falls
            // through to Date rather than returning null.
            if (!string.IsNullOrEmpty(DateTime) &&
                DateTimeOffset.TryParse(
                    DateTime,
                    CultureInfo.InvariantCulture,
                    DateTimeStyles.RoundtripKind,
                    out var parsed))
            {
                // RoundtripKind keeps the offset written in the string, so
                // 2024-05-01T09:00:00-07:00 compares correctly against times in other zones.
                return parsed;
            }

            // Date must match yyyy-MM-dd exactly; any other shape yields null instead of a guessed
            // date.
            if (!string.IsNullOrEmpty(Date) &&
                System.DateTime.TryParseExact(
                    Date,
                    "yyyy-MM-dd",
                    CultureInfo.InvariantCulture,
                    DateTimeStyles.None,
                    out var d))
            {
                // Marking the date Local gives it this machine's offset at midnight, so the same
                // all-day event maps to different instants on machines in different zones.
                return new DateTimeOffset(System.DateTime.SpecifyKind(d, DateTimeKind.Local));
            }

            return null;
        }
    }
}
