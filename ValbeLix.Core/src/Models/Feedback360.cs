/*
 * Maps a 360-feedback cycle and its participants from JSON by column name. The participants arrive
 * in the same payload under the child table's name, so one deserialization fills both classes.
 */
using System.Text.Json.Serialization;

namespace ValbeLix.Core.Models;

/// <summary>A row of <c>feedback_360_cycles</c>, with its participants embedded.</summary>
public sealed class Feedback360Cycle
{
    [JsonPropertyName("id")]
    public Guid Id { get; set; }

    [JsonPropertyName("title")]
    public string? Title { get; set; }

    [JsonPropertyName("description")]
    public string? Description { get; set; }

    /// <summary>"draft", "collecting" or "completed".</summary>
    [JsonPropertyName("status")]
    public string? Status { get; set; }

    /// <summary>
    /// Nullable, so a cycle with no due date deserializes without error.
    /// </summary>
    [JsonPropertyName("feedback_due_at")]
    public DateTimeOffset? FeedbackDueAt { get; set; }

    /// <summary>
    /// Filled only when the payload embeds this relation; otherwise it stays null, not an empty
    /// list.
    /// </summary>
    [JsonPropertyName("feedback_360_participants")]
    public List<Feedback360Participant>? Participants { get; set; }
}

/// <summary>A row of <c>feedback_360_participants</c>.</summary>
public sealed class Feedback360Participant
{
    [JsonPropertyName("id")]
    public Guid Id { get; set; }

    [JsonPropertyName("email")]
    public string? Email { get; set; }

    [JsonPropertyName("full_name")]
    public string? FullName { get; set; }

    [JsonPropertyName("role")]
    public string? Role { get; set; }

    [JsonPropertyName("status")]
    public string? Status { get; set; }

    [JsonPropertyName("visibility_bucket")]
    public string? VisibilityBucket { get; set; }
}
