/*
 * Holds one chat thread row, mapped from snake_case JSON keys: the owning user, an optional title,
 * linked insight and context summary, and three timestamps that stay null when the payload omits
 * them.
 */
using System;
using System.Text.Json.Serialization;

namespace ValbeLix.Core.Models;

/// <summary>A ValbeLix chat thread.</summary>
public sealed class Conversation
{
    [JsonPropertyName("id")]
    public Guid Id { get; set; }

    [JsonPropertyName("user_id")]
    public Guid UserId { get; set; }

    [JsonPropertyName("title")]
    public string? Title { get; set; }

    [JsonPropertyName("insight_id")]
    public Guid? InsightId { get; set; }

    [JsonPropertyName("context_summary")]
    public string? ContextSummary { get; set; }

    [JsonPropertyName("created_at")]
    public DateTimeOffset? CreatedAt { get; set; }

    [JsonPropertyName("updated_at")]
    public DateTimeOffset? UpdatedAt { get; set; }

    [JsonPropertyName("last_message_at")]
    public DateTimeOffset? LastMessageAt { get; set; }
}
