using System.Text.Json.Serialization;

namespace ValbeLix.Core.Services;

/// One row of the live brief's "now" list.
public sealed record LiveBriefNowItem
{
    /// <summary>
    /// JSON property names are fixed here; all three default to empty strings when missing.
    /// </summary>
    [JsonPropertyName("kind")]
    public string Kind { get; init; } = "";

    [JsonPropertyName("text")]
    public string Text { get; init; } = "";

    [JsonPropertyName("why")]
    public string Why { get; init; } = "";
}
