/*
 * Maps practice-call sessions and roleplay scenarios from JSON by column name. Fields with no
 * fixed shape, namely the analysis, the timestamped transcript and the scenario's source context,
 * stay as raw JsonElement values to be read later. A session can refer to its scenario through
 * ScenarioId.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ValbeLix.Core.Models;

/// <summary>A row of <c>roleplay_sessions</c>: one practice call.</summary>
public sealed class RoleplaySession
{
    [JsonPropertyName("id")]
    public Guid Id { get; set; }

    [JsonPropertyName("title")]
    public string? Title { get; set; }

    [JsonPropertyName("prompt")]
    public string? Prompt { get; set; }

    [JsonPropertyName("transcript")]
    public string? Transcript { get; set; }

    /// <summary>
    /// Kept as raw JSON, because this class fixes no structure for the timed entries.
    /// </summary>
    [JsonPropertyName("timestamped_transcript")]
    public JsonElement? TimestampedTranscript { get; set; }

    [JsonPropertyName("duration")]
    public double? Duration { get; set; }

    /// <summary>
    /// A string id, unlike ScenarioId, which is a Guid.
    /// </summary>
    [JsonPropertyName("template_id")]
    public string? TemplateId { get; set; }

    /// <summary>
    /// Nullable, so a session need not be tied to any scenario.
    /// </summary>
    [JsonPropertyName("scenario_id")]
    public Guid? ScenarioId { get; set; }

    [JsonPropertyName("session_number")]
    public int? SessionNumber { get; set; }

    [JsonPropertyName("audio_file_name")]
    public string? AudioFileName { get; set; }

    /// <summary>
    /// Raw JSON kept apart from AnalysisStatus, which is its own column.
    /// </summary>
    [JsonPropertyName("analysis")]
    public JsonElement? Analysis { get; set; }

    /// <summary>"analyzing", "ready" or "failed".</summary>
    [JsonPropertyName("analysis_status")]
    public string? AnalysisStatus { get; set; }

    [JsonPropertyName("created_at")]
    public DateTimeOffset? CreatedAt { get; set; }

    [JsonPropertyName("updated_at")]
    public DateTimeOffset? UpdatedAt { get; set; }
}

/// <summary>A row of <c>roleplay_scenarios</c>: a practice scenario, suggested or chosen.</summary>
public sealed class RoleplayScenario
{
    [JsonPropertyName("id")]
    public Guid Id { get; set; }

    [JsonPropertyName("title")]
    public string? Title { get; set; }

    [JsonPropertyName("description")]
    public string? Description { get; set; }

    [JsonPropertyName("category")]
    public string? Category { get; set; }

    [JsonPropertyName("character_role")]
    public string? CharacterRole { get; set; }

    [JsonPropertyName("prompt_template")]
    public string? PromptTemplate { get; set; }

    /// <summary>
    /// Plain strings; null when the column is null or absent.
    /// </summary>
    [JsonPropertyName("evaluation_criteria")]
    public List<string>? EvaluationCriteria { get; set; }

    /// <summary>
    /// Raw JSON, so whatever structure the row holds is kept without a fixed type.
    /// </summary>
    [JsonPropertyName("source_context")]
    public JsonElement? SourceContext { get; set; }

    /// <summary>"suggested", "active", "dismissed" or "completed".</summary>
    [JsonPropertyName("status")]
    public string? Status { get; set; }
}
