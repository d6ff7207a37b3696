/*
 * Maps a meetings row to a model and derives views from its loosely typed JSON columns. The raw
 * meeting_analysis JSON and its decoded MeetingAnalysis share one lock-guarded cache: assigning
 * the raw value clears the cache, the Analysis getter parses it once on first read, and
 * SetParsedAnalysis seeds it without parsing. DecodeTimestampedTranscript turns the timestamped
 * transcript column into TranscriptSegment values on each call, and DisplayName resolves a
 * segment's speaker through SpeakerNames. CoachingCounts prefers the compact analysis_summary and
 * only falls back to counting chapter verdicts in the decoded analysis.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ValbeLix.Core.Models;

/// <summary>
/// Mirror of the row shape returned by the Supabase <c>meetings</c> table.
/// </summary>
public sealed class Meeting
{
    [JsonPropertyName("id")]
    public Guid Id { get; set; }

    [JsonPropertyName("user_id")]
    public Guid UserId { get; set; }

    [JsonPropertyName("title")]
    public string? Title { get; set; }

    [JsonPropertyName("transcript")]
    public string? Transcript { get; set; }

    [JsonPropertyName("summary")]
    public string? Summary { get; set; }

    [JsonPropertyName("speaker_names")]
    public Dictionary<string, string>? SpeakerNames { get; set; }

    [JsonPropertyName("processing_note")]
    public string? ProcessingNote { get; set; }

    /// <summary>
    /// Per-leg source audio file names, when the meeting was recorded as separate legs.
    /// </summary>
    [JsonPropertyName("source_audio_file_names")]
    public List<string>? SourceAudioFileNames { get; set; }

    /// <summary>
    /// Estimated second-leg offset (mic vs system) in seconds, when known.
    /// </summary>
    [JsonPropertyName("source_audio_system_offset_seconds")]
    public double? SourceAudioSystemOffsetSeconds { get; set; }

    /// <summary>
    /// True when echo was already removed from this meeting's microphone leg.
    /// </summary>
    [JsonPropertyName("source_audio_mic_bleed_gated")]
    public bool? SourceAudioMicBleedGated { get; set; }

    [JsonPropertyName("timestamped_transcript")]
    public JsonElement? TimestampedTranscript { get; set; }

    [JsonPropertyName("duration")]
    public double? Duration { get; set; }

    [JsonPropertyName("audio_file_name")]
    public string? AudioFileName { get; set; }

    [JsonPropertyName("mic_audio_file_name")]
    public string? MicAudioFileName { get; set; }

    [JsonPropertyName("insights")]
    public JsonElement? Insights { get; set; }

    [JsonPropertyName("insights_status")]
    public string? InsightsStatus { get; set; }

    [JsonPropertyName("voice_analysis")]
    public JsonElement? VoiceAnalysis { get; set; }

    [JsonPropertyName("voice_analysis_status")]
    public string? VoiceAnalysisStatus { get; set; }

    [JsonPropertyName("meeting_analysis")]
    public JsonElement? MeetingAnalysisJson
    {
        get => _meetingAnalysisJson;
        // Deserialization assigns through this setter as well, so a freshly decoded row starts
        // with an empty analysis cache and parses on first read.
        set
        {
            // A new raw value must not keep serving a MeetingAnalysis parsed from
            // the old JSON — clear the cache alongside the raw value.
            lock (_analysisGate)
            {
                _meetingAnalysisJson = value;
                _analysisParsed = false;
                _analysis = null;
            }
        }
    }

    [JsonPropertyName("analysis_status")]
    public string? AnalysisStatus { get; set; }

    [JsonPropertyName("analysis_version")]
    public string? AnalysisVersion { get; set; }

    [JsonPropertyName("analysis_summary")]
    public JsonElement? AnalysisSummary { get; set; }

    /// <summary>
    /// Guards the three cache fields below together, so a reader never sees the parsed flag set
    /// alongside an analysis that belongs to an older raw value.
    /// </summary>
    private readonly object _analysisGate = new();
    private JsonElement? _meetingAnalysisJson;
    private MeetingAnalysis? _analysis;
    /// <summary>
    /// Kept apart from _analysis being null, because a parse that yields null is a finished result
    /// and must not be repeated on every read.
    /// </summary>
    private bool _analysisParsed;

    /// <summary>
    /// Seeds the decoded-analysis cache from an already-parsed analysis without
    /// re-parsing the raw JSON.
    /// </summary>
    internal void SetParsedAnalysis(MeetingAnalysis? analysis)
    {
        // Call this after assigning MeetingAnalysisJson: a later assignment of the raw value
        // resets the flag and discards the seeded analysis. Seeding null with the flag set makes
        // Analysis return null without touching the raw JSON.
        lock (_analysisGate)
        {
            _analysis = analysis;
            _analysisParsed = true;
        }
    }

    [JsonIgnore]
    public MeetingAnalysis? Analysis
    {
        get
        {
            lock (_analysisGate)
            {
                // The parse runs under the lock, so concurrent first reads parse once and every
                // later read returns the same cached object until the raw value changes.
                if (!_analysisParsed)
                {
                    _analysis = MeetingAnalysis.Parse(_meetingAnalysisJson);
                    _analysisParsed = true;
                }
                return _analysis;
            }
        }
    }

    [JsonPropertyName("meeting_type")]
    public string? MeetingType { get; set; }

    [JsonPropertyName("meeting_role")]
    public string? MeetingRole { get; set; }

    [JsonPropertyName("notes")]
    public string? Notes { get; set; }

    [JsonPropertyName("source")]
    public string? Source { get; set; }

    [JsonPropertyName("attendees")]
    public JsonElement? Attendees { get; set; }

    [JsonPropertyName("manual_person_emails")]
    public List<string>? ManualPersonEmails { get; set; }

    [JsonPropertyName("job_id")]
    public Guid? JobId { get; set; }

    [JsonPropertyName("scheduled_start")]
    public DateTimeOffset? ScheduledStart { get; set; }

    [JsonPropertyName("scheduled_end")]
    public DateTimeOffset? ScheduledEnd { get; set; }

    [JsonPropertyName("calendar_event_id")]
    public string? CalendarEventId { get; set; }

    [JsonPropertyName("created_at")]
    public DateTimeOffset? CreatedAt { get; set; }

    [JsonPropertyName("updated_at")]
    public DateTimeOffset? UpdatedAt { get; set; }

    /// <summary>
    /// Builds a new list on every call, so CanGenerateInsights and any other caller pay for a full
    /// decode each time.
    /// </summary>
    public List<TranscriptSegment> DecodeTimestampedTranscript()
    {
        var list = new List<TranscriptSegment>();
        if (TimestampedTranscript is not { } wrap)
        {
            return list;
        }

        // shape [{...}] or { segments: [...] }
        JsonElement segments;
        // Two shapes are accepted, a bare array or an object with an array under "segments"; a
        // string, a number or an object without that array yields an empty list.
        if (wrap.ValueKind == JsonValueKind.Array)
        {
            segments = wrap;
        }
        else if (wrap.ValueKind == JsonValueKind.Object &&
                 wrap.TryGetProperty("segments", out var segs) &&
                 segs.ValueKind == JsonValueKind.Array)
        {
            segments = segs;
        }
        else
        {
            return list;
        }

        foreach (var el in segments.EnumerateArray())
        {
            // Non-object entries are skipped, so the result can hold fewer segments than the JSON
            // array has elements.
            if (el.ValueKind != JsonValueKind.Object) continue;
            // Each helper tries its keys in order and accepts only values of the expected JSON
            // kind, so a time stored as a string, for example "startTime": "1.5", counts as
            // missing and falls back to 0.
            string? Get(string[] names)
            {
                foreach (var n in names)
                {
                    if (el.TryGetProperty(n, out var v) && v.ValueKind == JsonValueKind.String)
                        return v.GetString();
                }
                return null;
            }
            double? GetNum(string[] names)
            {
                foreach (var n in names)
                {
                    if (el.TryGetProperty(n, out var v) && v.ValueKind == JsonValueKind.Number)
                        return v.GetDouble();
                }
                return null;
            }
            // A missing or unparseable id gets a fresh random Guid, so decoding the same JSON
            // twice gives those segments different ids; a missing speaker becomes "Me" and missing
            // text becomes empty.
            var idStr = Get(new[] { "id" });
            list.Add(new TranscriptSegment
            {
                Id = Guid.TryParse(idStr, out var g) ? g : Guid.NewGuid(),
                Speaker = Get(new[] { "speaker" }) ?? "Me",
                Text = Get(new[] { "text" }) ?? "",
                StartTime = GetNum(new[] { "startTime", "start_time" }) ?? 0,
                EndTime = GetNum(new[] { "endTime", "end_time" }) ?? 0,
                Confidence = GetNum(new[] { "confidence" }),
                SpeakerLabel = Get(new[] { "speakerLabel", "speaker_label" }),
            });
        }
        return list;
    }

    /// <summary>
    /// Only Speaker decides "You"; every other segment is named from its label, or "Them" when the
    /// label is blank. That label is then looked up in SpeakerNames and a non-empty custom name
    /// wins: label "Speaker 2" with SpeakerNames {"Speaker 2": "Host"} gives "Host", with no
    /// matching entry or no dictionary at all it gives "Speaker 2".
    /// </summary>
    public string DisplayName(TranscriptSegment segment)
    {
        if (segment.Speaker == "Me") return "You";
        var label = string.IsNullOrWhiteSpace(segment.SpeakerLabel) ? "Them" : segment.SpeakerLabel!;
        var custom = SpeakerNames?.GetValueOrDefault(label);
        return string.IsNullOrEmpty(custom) ? label : custom!;
    }

    /// <summary>
    /// True when the meeting has a transcript to analyze — either the flat
    /// transcript or timestamped segments.
    /// </summary>
    [JsonIgnore]
    public bool CanGenerateInsights =>
        !string.IsNullOrWhiteSpace(Transcript) || DecodeTimestampedTranscript().Count > 0;

    /// <summary>Columns used when listing meetings.</summary>
    public static readonly string[] ListBaseColumns =
    {
        "id",
        "user_id",
        "title",
        "transcript",
        "summary",
        "timestamped_transcript",
        "duration",
        "audio_file_name",
        "mic_audio_file_name",
        "insights",
        "insights_status",
        "voice_analysis",
        "voice_analysis_status",
        "meeting_type",
        "meeting_role",
        "notes",
        "source",
        "attendees",
        "manual_person_emails",
        "job_id",
        "scheduled_start",
        "scheduled_end",
        "calendar_event_id",
        "created_at",
        "updated_at"
    };

    /// <summary>
    /// List-view analysis columns beyond ListBaseColumns.
    /// </summary>
    public static readonly string[] ListOptionalColumns =
    {
        "analysis_status",
        "analysis_version",
        "analysis_summary"
    };

    /// <summary>
    /// Could-improve / went-well tally for the list card. Derived from the compact
    /// analysis_summary when present, else from the decoded meeting_analysis.
    /// </summary>
    [JsonIgnore]
    public (int CouldImprove, int WentWell) CoachingCounts
    {
        get
        {
            // Any summary object wins, even one missing the count keys, since JsonInt gives 0 for
            // those; only a missing or non-object summary falls back to the decoded analysis,
            // which may trigger the one-time parse of meeting_analysis.
            if (AnalysisSummary is { } s && s.ValueKind == JsonValueKind.Object)
                return (JsonInt(s, "could_improve"), JsonInt(s, "went_well"));
            var chapters = Analysis?.Chapters;
            // No decoded analysis, or an analysis without chapters, reports zero for both counts.
            if (chapters is null) return (0, 0);
            return (
                chapters.Count(c => c.Verdict == ChapterVerdict.CouldImprove),
                chapters.Count(c => c.Verdict == ChapterVerdict.WentWell));
        }
    }

    /// <summary>
    /// The cast truncates fractional numbers toward zero, so 2.9 becomes 2; a missing key or a
    /// non-number value gives 0.
    /// </summary>
    internal static int JsonInt(JsonElement e, string name) =>
        e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number
            ? (int)v.GetDouble()
            : 0;
}
