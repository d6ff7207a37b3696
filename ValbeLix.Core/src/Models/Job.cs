using System.Text.Json;
using System.Text.Json.Serialization;

namespace ValbeLix.Core.Models;

/// <summary>A row of the <c>jobs</c> table: a role the user is preparing for.</summary>
public sealed class Job
{
    [JsonPropertyName("id")]
    public Guid Id { get; set; }

    [JsonPropertyName("title")]
    public string? Title { get; set; }

    [JsonPropertyName("company")]
    public string? Company { get; set; }

    /// <summary>"analyzing", "ready", "failed" or "archived".</summary>
    [JsonPropertyName("status")]
    public string? Status { get; set; }

    [JsonPropertyName("brief_markdown")]
    public string? BriefMarkdown { get; set; }

    [JsonPropertyName("notes")]
    public string? Notes { get; set; }

    [JsonPropertyName("analysis")]
    public JsonElement? Analysis { get; set; }

    [JsonPropertyName("version")]
    public int Version { get; set; }

    [JsonPropertyName("updated_at")]
    public DateTimeOffset? UpdatedAt { get; set; }
}
