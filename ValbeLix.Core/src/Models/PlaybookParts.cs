/*
 * Holds the JSON shapes of a playbook: phases and their deliverables, status-only progress entries
 * for phases and deliverables, metric progress, milestones, and the phase and metric snapshots the
 * card shows. Ids here are strings, not Guids, and statuses are plain strings with no fixed set,
 * so an unexpected value deserializes unchanged.
 */
using System.Text.Json.Serialization;

namespace ValbeLix.Core.Models;

/// <summary>One phase of a playbook's program.</summary>
public sealed class PlaybookPhase
{
    [JsonPropertyName("id")]
    public string Id { get; set; } = "";

    [JsonPropertyName("title")]
    public string? Title { get; set; }

    [JsonPropertyName("summary")]
    public string? Summary { get; set; }

    [JsonPropertyName("mode")]
    public string? Mode { get; set; }

    /// <summary>
    /// Null when the phase's JSON has no deliverables list.
    /// </summary>
    [JsonPropertyName("deliverables")]
    public List<PlaybookDeliverable>? Deliverables { get; set; }
}

public sealed class PlaybookDeliverable
{
    [JsonPropertyName("id")]
    public string Id { get; set; } = "";

    [JsonPropertyName("title")]
    public string Title { get; set; } = "";
}

public sealed class PlaybookPhaseProgress
{
    /// <summary>"active", "upcoming", "not_started", …</summary>
    [JsonPropertyName("status")]
    public string? Status { get; set; }
}

public sealed class PlaybookDeliverableProgress
{
    /// <summary>"complete", "skipped", …</summary>
    [JsonPropertyName("status")]
    public string? Status { get; set; }
}

public sealed class PlaybookMetricProgress
{
    [JsonPropertyName("label")]
    public string? Label { get; set; }

    /// <summary>
    /// Actual and Target are each nullable, so code comparing them must check both first.
    /// </summary>
    [JsonPropertyName("actual")]
    public double? Actual { get; set; }

    [JsonPropertyName("target")]
    public double? Target { get; set; }

    [JsonPropertyName("unit")]
    public string? Unit { get; set; }
}

public sealed class PlaybookMilestone
{
    [JsonPropertyName("title")]
    public string Title { get; set; } = "";

    /// <summary>
    /// Kept as a string, so any date format passes through without being parsed.
    /// </summary>
    [JsonPropertyName("due_at")]
    public string? DueAt { get; set; }
}

/// <summary>A phase as the playbook card shows it.</summary>
public sealed class PlaybookPhaseSnapshot
{
    [JsonPropertyName("id")]
    public string Id { get; set; } = "";

    [JsonPropertyName("label")]
    public string Label { get; set; } = "";

    [JsonPropertyName("summary")]
    public string? Summary { get; set; }

    /// <summary>
    /// Unlike the progress classes, this defaults to an empty string rather than null when the JSON
    /// omits it.
    /// </summary>
    [JsonPropertyName("status")]
    public string Status { get; set; } = "";

    [JsonPropertyName("mode")]
    public string? Mode { get; set; }
}

/// <summary>A metric as the playbook card shows it.</summary>
public sealed class PlaybookMetricSnapshot
{
    /// <summary>
    /// Uses the same string id form as phases; the id is not a Guid.
    /// </summary>
    [JsonPropertyName("id")]
    public string Id { get; set; } = "";

    [JsonPropertyName("label")]
    public string Label { get; set; } = "";

    [JsonPropertyName("actual")]
    public double? Actual { get; set; }

    [JsonPropertyName("target")]
    public double? Target { get; set; }

    [JsonPropertyName("unit")]
    public string? Unit { get; set; }
}
