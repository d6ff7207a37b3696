using System.Text.Json;
using ValbeLix.Core.Diagnostics;

namespace ValbeLix.Core.Models;

public sealed class AnalysisClassification
{
    public string? MeetingType { get; set; }
    public string? MeetingRole { get; set; }
    public Dictionary<string, double>? TypeProbabilities { get; set; }
    public double? RoleProbability { get; set; }
    public string? RoleNote { get; set; }

    internal static AnalysisClassification Parse(JsonElement e)
    {
        return new AnalysisClassification
        {
            MeetingType = J.Str(e, "meeting_type"),
            MeetingRole = J.Str(e, "meeting_role"),
            TypeProbabilities = J.Obj(e, "type_probabilities") is JsonElement tp
                ? tp.EnumerateObject().Where(x => x.Value.ValueKind == JsonValueKind.Number)
                    .ToDictionary(x => x.Name, x => x.Value.GetDouble())
                : null,
            RoleProbability = J.Num(e, "role_probability"),
            RoleNote = J.Str(e, "role_note"),
        };
    }
}

public sealed class AnalysisTurn
{
    public string Id { get; set; } = "";
    public string Speaker { get; set; } = "";
    public string Text { get; set; } = "";
    public double Start { get; set; }
    public double End { get; set; }
    /// <summary>
    /// The diarized speaker label, when the stored turn carries one.
    /// </summary>
    public string? Label { get; set; }

    internal static AnalysisTurn? Parse(JsonElement e)
    {
        // A turn missing any of id, speaker, start, end or text is dropped whole, as null, rather
        // than kept with blanks. Only label is optional.
        if (J.Str(e, "id") is not string id ||
            J.Str(e, "speaker") is not string speaker ||
            J.Num(e, "start") is not { } s ||
            J.Num(e, "end") is not { } end ||
            J.Str(e, "text") is not string text) return null;
        return new AnalysisTurn
        {
            Id = id,
            Speaker = speaker,
            Start = s,
            End = end,
            Text = text,
            Label = J.Str(e, "label"),
        };
    }
}

public sealed class ChapterMeta
{
    public string? Model { get; set; }
    public string? FallbackReason { get; set; }

    internal static ChapterMeta Parse(JsonElement e) => new()
    {
        Model = J.Str(e, "model"),
        FallbackReason = J.Str(e, "fallback_reason"),
    };
}

public sealed class AnalysisTotals
{
    public double? Seconds { get; set; }
    public double? Cost { get; set; }
}

public sealed class AnalysisChapter
{
    public string Title { get; set; } = "";
    public string? Label { get; set; }
    public int N { get; set; }
    public string? Kind { get; set; }
    public string? Gist { get; set; }
    public double Start { get; set; }
    public double End { get; set; }
    public double? MeShare { get; set; }
    public bool? Applicable { get; set; }
    public ChapterVerdict Verdict { get; set; } = ChapterVerdict.Quiet;
    public string? Driver { get; set; }
    // lens name -> judgment.
    public Dictionary<string, Judgment>? Judgments { get; set; }
    // Quoted clauses keyed by lens id.
    public Dictionary<string, string>? Questions { get; set; }
    // Chapter-level notes, when the pipeline attached any.
    public List<ChapterNote>? Notes { get; set; }
    public Framework? Framework { get; set; }
    public Ledger? Ledger { get; set; }
    public IssueTree? IssueTree { get; set; }
    public HypothesisTrack? Hypothesis { get; set; }
    public List<CoachingPoint>? Points { get; set; }
    /// <summary>
    /// Set by the pipeline on a chapter, so every surface reads it from
    /// one field.
    /// </summary>
    public bool? Listening { get; set; }

    /// <summary>No coaching at all — a quiet or unrecognised verdict.</summary>
    public bool IsQuiet => this.Verdict is ChapterVerdict.Quiet or ChapterVerdict.Unknown;

    /// <summary>True when at least one coaching point (not Reflect) is present.</summary>
    public bool HasCoachingPoints =>
        (this.Points ?? new List<CoachingPoint>()).Any(p => !p.IsReflect);

    /// <summary>Only this chapter's Reflect points.</summary>
    public List<CoachingPoint> ReflectPoints =>
        (this.Points ?? new List<CoachingPoint>()).Where(p => p.IsReflect).ToList();

    /// <summary>Whether this chapter has any Reflect points.</summary>
    public bool HasReflect =>
        (this.Points ?? new List<CoachingPoint>()).Any(p => p.IsReflect);

    /// <summary>
    /// True for a non-quiet chapter that either has no points at all or
    /// has at least one coaching (non-Reflect) point.
    /// </summary>
    public bool IsCoached
    {
        get
        {
            // A quiet or unrecognised verdict is never coached, even when the chapter carries
            // points.
            if (this.IsQuiet) return false;
            var pts = this.Points ?? new List<CoachingPoint>();
            // A chapter with only Reflect points is not coached, but a non-quiet chapter with no
            // points is.
            return pts.Count == 0 || pts.Any(p => !p.IsReflect);
        }
    }

    /// <summary>
    /// Points in display ORDER for the chapter, numbered by rank.
    /// Does NOT mutate the chapter's Points list; returns a new list.
    /// </summary>
    public List<CoachingPoint> OrderedPoints()
    {
        var pts = this.Points ?? new List<CoachingPoint>();

        // Visual-first rows lead, then rows by their anchor timestamp in the
        // audio (rows with none count as 0). Stable w.r.t. the original
        // indices so ties never reorder.
        var indexed = pts.Select((p, i) => (p, i)).ToList();
        // Example: points A (At 30), B (visual-first, At 50), C (no At). The order is B, C, A,
        // numbered 1, 2, 3. The index tiebreak keeps equal keys in their stored order.
        indexed = indexed
            .OrderBy(x => x.p.IsVisualFirst ? 0 : 1)
            .ThenBy(x => x.p.At ?? 0)
            .ThenBy(x => x.i)
            .ToList();

        var sorted = indexed.Select(x => x.p).ToList();
        // Re-assign numbers by rank (1-based).
        return sorted.Select((p, i) => p.WithNumber(i + 1)).ToList();
    }

    /// <summary>
    /// A missing verdict reads as Quiet. Any unfamiliar string reads as Unknown, which IsQuiet also
    /// treats as no coaching.
    /// </summary>
    internal static ChapterVerdict ParseVerdict(string? raw) => raw switch
    {
        "went_well" => ChapterVerdict.WentWell,
        "could_improve" => ChapterVerdict.CouldImprove,
        "quiet" or null => ChapterVerdict.Quiet,
        _ => ChapterVerdict.Unknown,
    };

    internal static AnalysisChapter? Parse(JsonElement e)
    {
        // "n" is the only required field. Without it the chapter is dropped; every other field
        // falls back to null, "" or 0.
        if (J.Int(e, "n") is not { } n) return null;
        return new AnalysisChapter
        {
            N = n,
            Kind = J.Str(e, "kind"),
            Title = J.Str(e, "title") ?? "",
            Label = J.Str(e, "label"),
            Gist = J.Str(e, "gist"),
            Start = J.Num(e, "start") ?? 0,
            End = J.Num(e, "end") ?? 0,
            MeShare = J.Num(e, "me_share"),
            Applicable = J.Bool(e, "applicable"),
            Verdict = ParseVerdict(J.Str(e, "verdict")),
            Driver = J.Str(e, "driver"),
            Judgments = J.Obj(e, "judgments") is JsonElement j
                ? j.EnumerateObject().Where(p => p.Value.ValueKind == JsonValueKind.Object)
                    .ToDictionary(p => p.Name, p => Judgment.Parse(p.Value))
                : null,
            Questions = J.StrMap(e, "questions"),
            Notes = J.Items(e, "notes", x =>
                J.Str(x, "text") is not string text ? null : new ChapterNote
                {
                    Text = text,
                    Heading = J.Str(x, "heading"),
                    P = J.Num(x, "p"),
                }),
            Framework = J.Obj(e, "framework") is JsonElement f ? ValbeLix.Core.Models.Framework.Parse(f) : null,
            Ledger = J.Obj(e, "ledger") is JsonElement l ? ValbeLix.Core.Models.Ledger.Parse(l) : null,
            IssueTree = J.Obj(e, "issue_tree") is JsonElement iss ? ValbeLix.Core.Models.IssueTree.Parse(iss) : null,
            Hypothesis = J.Obj(e, "hypothesis") is JsonElement h ? ValbeLix.Core.Models.HypothesisTrack.Parse(h) : null,
            Points = J.Items(e, "points", CoachingPoint.Parse),
            Listening = J.Bool(e, "listening"),
        };
    }
}

public sealed class ChapterNote
{
    public string Text { get; set; } = "";
    public string? Heading { get; set; }
    public double? P { get; set; }
}

public sealed class Judgment
{
    public string Type { get; set; } = "";
    public double? P { get; set; }
    public string? Choice { get; set; }
    public double? Score { get; set; }
    public int? Level { get; set; }
    public int? Levels { get; set; }
    public double? Confidence { get; set; }
    // Level definitions, indexed by level value.
    public List<string>? Legend { get; set; }

    internal static Judgment Parse(JsonElement e)
    {
        var j = new Judgment
        {
            Type = J.Str(e, "type") ?? "",
            P = J.Num(e, "p"),
            Choice = J.Str(e, "choice"),
            Score = J.Num(e, "score"),
            // Coerce numeric-or-numeric-string: the stored JSON carries
            // levels as a string in places, so don't lose the level off the row.
            Level = J.Int(e, "level") ?? (int.TryParse(J.Str(e, "level"), out var lv) ? (int?)lv : null),
            Levels = J.Int(e, "levels"),
            Confidence = J.Num(e, "confidence"),
        };
        // Legend arrives either as an array (index = level value) or a
        // value-keyed object; normalise to an array ordered by value.
        if (e.TryGetProperty("legend", out var legend))
        {
            // An array counts only if every entry is a string. One non-string entry leaves Legend
            // null, since a partial list would shift the index-to-level mapping.
            if (legend.ValueKind == JsonValueKind.Array &&
                legend.EnumerateArray().All(x => x.ValueKind == JsonValueKind.String))
                j.Legend = legend.EnumerateArray().Select(x => x.GetString()).ToList()!;
            else if (legend.ValueKind == JsonValueKind.Object)
                j.Legend = legend.EnumerateObject()
                    .Where(p => int.TryParse(p.Name, out _) && p.Value.ValueKind == JsonValueKind.String)
                    .OrderBy(p => int.Parse(p.Name))
                    .Select(p => p.Value.GetString()!)
                    .ToList();
        }
        return j;
    }
}
