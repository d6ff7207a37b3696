using System.Text.Json;
using ValbeLix.Core.Diagnostics;

namespace ValbeLix.Core.Models;

/// <summary>
/// An analysed meeting, parsed from its stored JSON. Every lookup yields
/// null or an empty collection for a missing path instead of throwing.
/// </summary>
public sealed class MeetingAnalysis
{
    /// <summary>
    /// Highest analysis schema this build understands.
    /// </summary>
    public const int SupportedSchemaVersion = 1;
    /// <summary>`schema_version` — absent on older stored files.</summary>
    public int? SchemaVersion { get; set; }

    /// <summary>
    /// <c>true</c> when this analysis can be rendered. A missing version
    /// counts as schema 1.
    /// </summary>
    public bool IsSupported => (this.SchemaVersion ?? 1) <= SupportedSchemaVersion;

    public string? PipelineVersion { get; set; }
    public string Title { get; set; } = "";
    public string? RanAt { get; set; }
    public string? MeetingId { get; set; }
    public string? CreatedAt { get; set; }
    public double Duration { get; set; }

    /// <summary>
    /// "actual" | "estimated".
    /// </summary>
    public string? Timing { get; set; }

    public AnalysisClassification? Classification { get; set; }
    public string? StoredType { get; set; }
    public string? StoredRole { get; set; }
    public List<AnalysisTurn> Turns { get; set; } = new();

    /// <summary>Speaker label → the name in the line.</summary>
    public Dictionary<string, string>? SpeakerNames { get; set; }

    public string? TranscriptText { get; set; }
    public string? Summary { get; set; }
    public List<AnalysisChapter> Chapters { get; set; } = new();

    /// <summary>Which model cut the chapters, and why a fallback was used.</summary>
    public ChapterMeta? ChapterMeta { get; set; }

    /// <summary>Practice scenarios drawn from the meeting.</summary>
    public List<PracticeScenario>? Practice { get; set; }

    /// <summary>
    /// How the person's voice landed over the whole meeting.
    /// </summary>
    public VoiceAnalysisDoc? Voice { get; set; }

    /// <summary>Why the detail is thin, for the "nothing to go on" label.</summary>
    public List<string>? Degraded { get; set; }

    public bool? Listening { get; set; }
    public string? ListeningReason { get; set; }

    /// <summary>"single" when nothing else was heard — no one else to tag.</summary>
    public string? SpeakerLabels { get; set; }
    public Unanalyzable? Unanalyzable { get; set; }
    public AnalysisTotals? Totals { get; set; }
    public List<string> Attendees { get; set; } = new();

    public static MeetingAnalysis Placeholder() => new();

    /// <summary>
    /// The timeline's true length. Prefer Duration; fall back to the last
    /// chapter's end when Duration is 0 (an un-timed microphone-only
    /// memo) — else the playhead has nothing to ride and every
    /// timed chapter lands at the left edge in one clump.
    /// </summary>
    public double TimelineDuration =>
        Math.Max(Math.Max(this.Duration, this.Chapters.Count > 0 ? this.Chapters.Max(c => c.End) : 0), 1);

    /// <summary>
    /// Only the exact lowercase "estimated" counts. A missing or other value reads as actual
    /// timing.
    /// </summary>
    public bool IsEstimated => this.Timing == "estimated";

    /// <summary>
    /// The one test the surfaces ask. Absence and false are the same thing.
    /// </summary>
    public bool IsListening => this.Listening == true;

    /// <summary>
    /// Nobody else was heard. Shown once; no per-line "Me" labels.
    /// </summary>
    public bool HasSingleSpeakerLabel => this.SpeakerLabels == "single";

    /// <summary>
    /// All points across the chapters, Reflect points included.
    /// </summary>
    public int PointCount => this.Chapters.Sum(c => c.Points?.Count ?? 0);

    /// <summary>
    /// Counts only Reflect points, which PointCount already includes.
    /// </summary>
    public int ReflectCount => this.Chapters.Sum(c => c.ReflectPoints.Count);

    /// <summary>Chapters whose callout rows were actually coached.</summary>
    public List<AnalysisChapter> CoachedChapters
    {
        get { return this.Chapters.Where(c => c.IsCoached).ToList(); }
    }

    /// <summary>The chapter on screen at <paramref name="time"/> (seconds).</summary>
    public AnalysisChapter? ChapterAt(double time)
    {
        // A time inside a chapter's [Start, End) span picks that chapter; a time in a gap falls to
        // the first chapter still ending after it. Past the last End, or with no chapters, the
        // result is null.
        return this.Chapters.FirstOrDefault(c => c.Start <= time && time < c.End)
               ?? this.Chapters.FirstOrDefault(c => time < c.End);
    }

    /// <summary>
    /// The display name for a turn's speaker. "Them" for one we couldn't tell apart.
    /// The reader's rename wins — own voice is "You" either way.
    /// </summary>
    public string SpeakerName(AnalysisTurn turn,
                              IReadOnlyDictionary<string, string>? renames = null)
    {
        // Own voice is checked before the label, so a rename or a stored name can never relabel
        // the "Me" speaker.
        if (turn.Speaker == "Me") return "You";
        if (string.IsNullOrEmpty(turn.Label)) return "Them";
        // An empty rename is skipped so that clearing a rename falls back to the stored name
        // rather than a blank.
        if (renames != null && renames.TryGetValue(turn.Label, out var r)
            && !string.IsNullOrEmpty(r)) return r;
        if (this.SpeakerNames == null) return turn.Label;
        return this.SpeakerNames.TryGetValue(turn.Label, out var n) ? n : turn.Label;
    }

    /// <summary>
    /// The stored transcript text, or else "Name: line" per turn — the one
    /// shape copy and search share, so a page searched is an instance copied.
    /// </summary>
    public string PlainTranscript(IReadOnlyDictionary<string, string>? renames = null)
    {
        // Whitespace-only stored text counts as absent, so the per-turn join is used instead of a
        // blank page.
        return String.IsNullOrWhiteSpace(this.TranscriptText)
            ? string.Join("\n", Turns.Select(t => $"{this.SpeakerName(t, renames)}: {t.Text}"))
            : this.TranscriptText;
    }

    /// <summary>
    /// Whether the timeline shows true spans rather than an estimated split.
    /// Only turns with real seconds qualify.
    /// </summary>
    public bool HasTimedTurns => !this.IsEstimated && this.Turns.Any(t => t.Start > 0 || t.End > 0);

    /// <summary>
    /// Parse a JsonElement tree into a Model. Null for anything that
    /// isn't an object, or that fails to parse.
    /// </summary>
    public static MeetingAnalysis? Parse(JsonElement? element)
    {
        // Only parse and format failures are caught and reported. Any other exception still
        // reaches the caller.
        try { return ParseDocument(element); }
        catch (Exception ex) when (ex is InvalidOperationException
            or FormatException or JsonException)
        {
            ErrorReporter.Capture(ex, "MeetingAnalysis.Parse(document)");
            return null;
        }
    }

    private static MeetingAnalysis? ParseDocument(JsonElement? element)
    {
        // A null element, an array or a scalar all give null here, and never a model with empty
        // defaults.
        if (element is not { ValueKind: JsonValueKind.Object } el) return null;
        var a = new MeetingAnalysis
        {
            SchemaVersion = J.Int(el, "schema_version"),
            PipelineVersion = J.Str(el, "pipeline_version"),
            RanAt = J.Str(el, "ran_at"),
            MeetingId = J.Str(el, "meeting_id"),
            Title = J.Str(el, "title") ?? "",
            CreatedAt = J.Str(el, "created_at"),
            Duration = J.Num(el, "duration") ?? 0,
            Timing = J.Str(el, "timing"),
            Classification = J.Obj(el, "classification") is JsonElement c
                ? AnalysisClassification.Parse(c) : null,
            StoredType = J.Str(el, "stored_type"),
            StoredRole = J.Str(el, "stored_role"),
            Turns = J.Items(el, "turns", AnalysisTurn.Parse) ?? new List<AnalysisTurn>(),
            SpeakerNames = J.StrMap(el, "speaker_names"),
            TranscriptText = J.Str(el, "transcript_text"),
            Summary = J.Str(el, "summary"),
            Chapters = J.Items(el, "chapters", AnalysisChapter.Parse) ?? new List<AnalysisChapter>(),
            ChapterMeta = J.Obj(el, "chapter_meta") is JsonElement cm ? ValbeLix.Core.Models.ChapterMeta.Parse(cm) : null,
            Practice = J.Items(el, "practice", PracticeScenario.Parse),
            Voice = J.Obj(el, "voice") is JsonElement voice ? VoiceAnalysisDoc.Parse(voice) : null,
            Degraded = J.StrList(el, "degraded"),
            Listening = J.Bool(el, "listening"),
            ListeningReason = J.Str(el, "listening_reason"),
            SpeakerLabels = J.Str(el, "speaker_labels"),
            Unanalyzable = J.Obj(el, "unanalyzable") is JsonElement u ? ValbeLix.Core.Models.Unanalyzable.Parse(u) : null,
            Totals = J.Obj(el, "totals") is JsonElement t
                ? new AnalysisTotals
                {
                    Seconds = J.Num(t, "seconds"),
                    Cost = J.Num(t, "cost"),
                }
                : null,
        };

        // `unanalyzable` wins: the renderer assumes no chapter exists when it is present,
        // so holding onto malformed chapters here would produce a spurious items row.
        if (a.Unanalyzable != null)
            a.Chapters = new List<AnalysisChapter>();

        // Object attendees take "name", then "email", then the first string property, else "".
        // String entries are kept as they are, and any other kind becomes "". Each entry becomes
        // exactly one string, so the count always matches the stored array.
        if (J.Arr(el, "attendees") is JsonElement att)
            a.Attendees = att.EnumerateArray().Select(x =>
                x.ValueKind == JsonValueKind.Object
                    ? (J.Str(x, "name") ?? J.Str(x, "email")
                       ?? x.EnumerateObject().Select(p => p.Value.ValueKind == JsonValueKind.String ? p.Value.GetString() : null)
                           .FirstOrDefault(s => s != null) ?? "")
                    : x.ValueKind == JsonValueKind.String ? (x.GetString() ?? "") : "")
                .ToList();

        return a;
    }
}

/// <summary>
/// Why no analysis exists, for the one row that takes its place.
/// "There is nothing to coach yet" must read as true, not as an
/// apology, so it carries the measurements a themed sentence is
/// assembled from and nothing else.
/// </summary>
public sealed class Unanalyzable
{
    /// <summary>
    /// A missing "reason" defaults to "too_short" in Parse as well, so Reason is never null.
    /// </summary>
    public string Reason { get; set; } = "too_short";
    public int? Words { get; set; }
    public int? Turns { get; set; }
    public double? Minutes { get; set; }

    /// <summary>True when the reason is the not-a-meeting case.</summary>
    public bool IsNotAMeeting => this.Reason == "not_a_meeting";

    internal static Unanalyzable Parse(JsonElement e)
    {
        // Counts may arrive as floats; Math.Round, not a silent truncation.
        int? Count(JsonElement c, string name) =>
            J.Num(c, name) is { } v && double.IsFinite(v)
                ? (int?)Math.Round(v) : null;
        return new Unanalyzable
        {
            Reason = J.Str(e, "reason") ?? "too_short",
            Words = Count(e, "words"),
            Turns = Count(e, "turns"),
            Minutes = J.Num(e, "minutes"),
        };
    }
}
