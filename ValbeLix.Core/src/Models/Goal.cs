using System.Text.Json.Serialization;

namespace ValbeLix.Core.Models;

/// <summary>A row of the <c>goals</c> table.</summary>
public sealed class Goal
{
    [JsonPropertyName("id")]
    public Guid Id { get; set; }

    [JsonPropertyName("path")]
    public string? Path { get; set; }

    [JsonPropertyName("title")]
    public string Title { get; set; } = "";

    [JsonPropertyName("description")]
    public string? Description { get; set; }

    [JsonPropertyName("timeframe_days")]
    public int? TimeframeDays { get; set; }

    /// <summary>"active" or "completed".</summary>
    [JsonPropertyName("status")]
    public string Status { get; set; } = "active";

    [JsonPropertyName("created_at")]
    public DateTimeOffset? CreatedAt { get; set; }
}

/// <summary>A row of the <c>docs</c> table (the résumé is one).</summary>
public sealed class DocRow
{
    [JsonPropertyName("id")]
    public Guid Id { get; set; }

    [JsonPropertyName("content")]
    public string? Content { get; set; }
}

/// <summary>A row of the <c>coaching_insights</c> table.</summary>
public sealed class CoachingInsight
{
    [JsonPropertyName("title")]
    public string? Title { get; set; }

    [JsonPropertyName("content")]
    public string? Content { get; set; }
}

/// <summary>One attendee of a calendar event.</summary>
public sealed class CalendarAttendee
{
    [JsonPropertyName("email")]
    public string? Email { get; set; }

    [JsonPropertyName("displayName")]
    public string? DisplayName { get; set; }
}
