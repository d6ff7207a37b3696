/*
 * Maps one conversation_messages row, whose role defaults to "user" and whose other fields are
 * optional. Every assignment to ContentBlocks, deserialization included, passes through
 * NormalizeContentBlocks, so readers see only an array element or null.
 */
using System;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ValbeLix.Core.Models;

/// <summary>
/// One row in <c>conversation_messages</c>: a chat turn or a rich card.
/// </summary>
public sealed class Message
{
    [JsonPropertyName("id")]
    public Guid Id { get; set; }

    [JsonPropertyName("conversation_id")]
    public Guid ConversationId { get; set; }

    [JsonPropertyName("user_id")]
    public Guid? UserId { get; set; }

    [JsonPropertyName("role")]
    public string Role { get; set; } = "user";

    [JsonPropertyName("content")]
    public string? Content { get; set; }

    /// <summary>
    /// Rich-card payload. Normalized at decode time: a JSON array always passes
    /// through as-is; a JSON string holding an array is parsed; anything else
    /// collapses to null.
    /// </summary>
    [JsonPropertyName("content_blocks")]
    public JsonElement? ContentBlocks
    {
        get => _contentBlocks;
        set => _contentBlocks = NormalizeContentBlocks(value);
    }

    private JsonElement? _contentBlocks;

    /// <summary>
    /// Accepts either a native JSON array or an array encoded inside a JSON string: a string whose
    /// text is an array of one object becomes a one-element array, while a string holding an object
    /// or plain words becomes null.
    /// </summary>
    private static JsonElement? NormalizeContentBlocks(JsonElement? value)
    {
        if (value is not { } element)
        {
            return null;
        }

        if (element.ValueKind == JsonValueKind.Array)
        {
            return element;
        }

        if (element.ValueKind != JsonValueKind.String)
        {
            return null;
        }

        var text = element.GetString();
        if (string.IsNullOrWhiteSpace(text))
        {
            return null;
        }

        try
        {
            // The document is disposed when this scope ends, so the root is cloned to give the
            // returned element storage of its own that outlives the document.
            using var doc = JsonDocument.Parse(text);
            return doc.RootElement.ValueKind == JsonValueKind.Array
                ? doc.RootElement.Clone()
                : (JsonElement?)null;
        }
        catch (JsonException)
        {
            // Malformed text is treated like any other unusable value, so one bad payload yields
            // no blocks instead of failing the whole message decode.
            return null;
        }
    }

    [JsonPropertyName("status")]
    public string? Status { get; set; }

    [JsonPropertyName("message_kind")]
    public string? MessageKind { get; set; }

    [JsonPropertyName("media_url")]
    public string? MediaUrl { get; set; }

    [JsonPropertyName("thumbnail_url")]
    public string? ThumbnailUrl { get; set; }

    [JsonPropertyName("duration_seconds")]
    public double? DurationSeconds { get; set; }

    [JsonPropertyName("created_at")]
    public DateTimeOffset? CreatedAt { get; set; }
}
