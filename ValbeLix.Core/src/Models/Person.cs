/*
 * Maps one people row to properties by JSON column name; all fields are settable for
 * deserialization.
 */
using System.Text.Json.Serialization;

namespace ValbeLix.Core.Models;

/// <summary>A row of the <c>people</c> table.</summary>
public sealed class Person
{
    [JsonPropertyName("id")]
    public Guid Id { get; set; }

    /// <summary>The person's email address, trimmed and lower-case.</summary>
    [JsonPropertyName("canonical_id")]
    public string CanonicalId { get; set; } = "";

    [JsonPropertyName("display_name")]
    public string? DisplayName { get; set; }

    /// <summary>
    /// Null when the column is null or absent, which callers must handle apart from an empty list.
    /// </summary>
    [JsonPropertyName("aliases")]
    public List<string>? Aliases { get; set; }

    [JsonPropertyName("summary")]
    public string? Summary { get; set; }

    [JsonPropertyName("insights_markdown")]
    public string? InsightsMarkdown { get; set; }

    [JsonPropertyName("version")]
    public int Version { get; set; }
}
