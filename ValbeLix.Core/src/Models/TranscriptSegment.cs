using System.Text.Json.Serialization;

namespace ValbeLix.Core.Models;

/// <summary>
/// One line of a timestamped transcript. The JSON keys are the ones Meeting.DecodeTimestampedTranscript reads.
/// </summary>
public sealed class TranscriptSegment
{
    [JsonPropertyName("id")]
    public Guid Id { get; set; } = Guid.NewGuid();

    /// <summary>"Me" for the microphone, "Them" or a label for the other side.</summary>
    [JsonPropertyName("speaker")]
    public string Speaker { get; set; } = "Me";

    [JsonPropertyName("text")]
    public string Text { get; set; } = "";

    [JsonPropertyName("startTime")]
    public double StartTime { get; set; }

    [JsonPropertyName("endTime")]
    public double EndTime { get; set; }

    [JsonPropertyName("confidence")]
    public double? Confidence { get; set; }

    [JsonPropertyName("speakerLabel")]
    public string? SpeakerLabel { get; set; }

    /// <summary>An interim live result that a final one will replace; never saved.</summary>
    [JsonIgnore]
    public bool IsTentative { get; set; }
}

/// <summary>One recognised word: its start and how long it lasts, in seconds.</summary>
public readonly record struct WordSegment(string? Text, double StartTime, double Duration)
{
    public double EndTime => StartTime + Duration;
}

/// <summary>A span of a recording in seconds, start included and end excluded.</summary>
public readonly record struct TimeRange(double Start, double End)
{
    public bool Contains(double seconds) => seconds >= Start && seconds < End;

    public TimeRange Shifted(double offsetSeconds) => new(Start + offsetSeconds, End + offsetSeconds);
}
