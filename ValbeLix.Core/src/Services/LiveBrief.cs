using System.Text.Json.Serialization;

namespace ValbeLix.Core.Services;

/// <summary>
/// Incoming live-brief request. `Transcript` is the cumulative transcript of
/// everything the user has recorded so far (not a single chunk).
/// `Previous` is the last brief we returned, used as input context so the
/// model can update rather than regenerate from scratch.
/// </summary>
public sealed record LiveBriefRequest
{
    /// <summary>
    /// Defaults to empty rather than null, so a request with no "transcript" field still
    /// deserializes to a usable string.
    /// </summary>
    [JsonPropertyName("transcript")] public string Transcript { get; init; } = "";
    [JsonPropertyName("title")] public string? Title { get; init; }
    [JsonPropertyName("notes")] public string? Notes { get; init; }

    [JsonPropertyName("attendeeCount")] public int? AttendeeCount { get; init; }
    [JsonPropertyName("scheduledMinutes")] public int? ScheduledMinutes { get; init; }
    /// <summary>
    /// Not nullable, so an absent value reads as zero seconds elapsed.
    /// </summary>
    [JsonPropertyName("elapsedSeconds")] public int ElapsedSeconds { get; init; }

    // User overrides via the pill picker. When set, classification trusts these.
    [JsonPropertyName("meetingType")] public string? MeetingType { get; init; }
    [JsonPropertyName("meetingRole")] public string? MeetingRole { get; init; }

    /// <summary>If true, we skip re-classification and only update content.</summary>
    [JsonPropertyName("locked")] public bool Locked { get; init; }
    [JsonPropertyName("lockType")] public bool LockType { get; init; }

    /// <summary>The brief the client currently has — model uses this as starting context.</summary>
    [JsonPropertyName("previous")] public LiveBrief? Previous { get; init; }

    /// <summary>
    /// Empty when the client sends no id.
    /// </summary>
    [JsonPropertyName("sessionId")] public string SessionId { get; init; } = "";
}

public sealed record LiveBriefResponse
{
    /// <summary>
    /// Defaults ensure a response serializes with every object and list present, even when nothing
    /// was filled in.
    /// </summary>
    [JsonPropertyName("classification")] public LiveBriefClassification Classification { get; init; } = new();
    [JsonPropertyName("brief")] public LiveBrief Brief { get; init; } = new();
    [JsonPropertyName("warnings")] public List<string> Warnings { get; init; } = [];
}

public sealed record LiveBriefClassification
{
    /// <summary>
    /// Non-nullable but with no initializer, so a record built with `new()` (as the response
    /// default is) holds null here until the property is set.
    /// </summary>
    [JsonPropertyName("meetingType")] public string MeetingType { get; init; }
    [JsonPropertyName("typeProbability")] public double TypeProbability { get; init; }
    [JsonPropertyName("meetingRole")] public string MeetingRole { get; init; }
    [JsonPropertyName("roleProbability")] public double RoleProbability { get; init; }
}

public sealed record LiveBrief
{
    [JsonPropertyName("headline")] public string Headline { get; init; } = "";
    /// <summary>
    /// Empty lists rather than null, so a brief with nothing yet still serializes each section as
    /// [].
    /// </summary>
    [JsonPropertyName("now")] public List<LiveBriefNowItem> Now { get; init; } = [];
    [JsonPropertyName("summary")] public List<string> Summary { get; init; } = [];
    [JsonPropertyName("tracked")] public LiveBriefTracked Tracked { get; init; } = new();
}

public sealed record LiveBriefTracked
{
    [JsonPropertyName("todos")] public List<string> Todos { get; init; } = [];
    [JsonPropertyName("questions")] public List<string> Questions { get; init; } = [];
    [JsonPropertyName("decisions")] public List<string> Decisions { get; init; } = [];
    [JsonPropertyName("deadlines")] public List<string> Deadlines { get; init; } = [];

    [JsonIgnore]
    public bool IsEmpty =>
        (Todos?.Count ?? 0) == 0
        && (Questions?.Count ?? 0) == 0
        && (Decisions?.Count ?? 0) == 0
        && (Deadlines?.Count ?? 0) == 0;
}
