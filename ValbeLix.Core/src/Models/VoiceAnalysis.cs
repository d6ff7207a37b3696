/*
 * Reads the voice analysis JSON into VoiceAnalysisDoc and builds placeholder documents for an
 * analysis still in progress. Placeholder and Timestamp produce an unavailable document whose
 * StartedAt is later parsed by IsStaleAnalyzing to decide whether "analyzing" has run past four
 * minutes. Parse reads the top-level fields and fills the two level curves only when a "series"
 * object exists. It hands each marker to VoiceMarker.Parse, which builds its chips and heard
 * section inline.
 */
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Text.Json;
using ValbeLix.Core.Diagnostics;

namespace ValbeLix.Core.Models;

// The persisted voice_analysis.json — the vocal read of a captured meeting:
// available, reason, series (you/them levels), chapter lines and markers.
// Nothing else the file carries is read.

/// <summary>
/// The persisted voice analysis. A file that is not available carries a reason
/// (e.g. "analyzing") instead of the series.
/// </summary>
public sealed class VoiceAnalysisDoc
{
    // "analyzing" longer than this reads as a crashed worker.
    public static readonly TimeSpan StaleAfter = TimeSpan.FromMinutes(4);

    public bool Available { get; set; }
    public string Reason { get; set; }
    /// <summary>
    /// True only when Parse finds a "series" object; the curves can still be empty if that object
    /// lacks the arrays.
    /// </summary>
    public bool HasSeries { get; set; }
    public string StartedAt { get; set; }
    public bool? HasThemTrack { get; set; }
    public double? Frame { get; set; }
    public double? Floor { get; set; }
    /// <summary>
    /// Empty rather than null when no series was read; a null inside marks an entry that was not a
    /// number, which keeps every index in place.
    /// </summary>
    public List<double?> YouDb { get; set; } = new();
    public List<double?> ThemDb { get; set; } = new();
    /// <summary>
    /// Null when "chapter_lines" is absent; an entry needs both an integer chapter and a line
    /// string, and incomplete entries are removed without a report.
    /// </summary>
    public List<(int Chapter, string Line)> ChapterLines { get; set; }
    public List<VoiceMarker> Markers { get; set; }
    public string Model { get; set; }

    public static VoiceAnalysisDoc Placeholder(string reason, string startedAt = null) => new()
    {
        Available = false,
        Reason = reason,
        StartedAt = startedAt,
    };

    /// <summary>True once "analyzing" has outlived <see cref="StaleAfter"/> (started_at
    /// absent or unparseable counts as stale).</summary>
    public bool IsStaleAnalyzing(DateTimeOffset? now = null)
    {
        // Only an unavailable document whose reason is exactly "analyzing" can be stale.
        if (Available || Reason != "analyzing") return false;
        // AssumeUniversal reads a time with no offset as UTC, which matches the Z-suffixed form
        // Timestamp writes.
        if (!DateTimeOffset.TryParse(StartedAt, CultureInfo.InvariantCulture,
                DateTimeStyles.AssumeUniversal, out var start))
            return true;
        // The comparison is strict: a start at 10:00:00Z checked at 10:04:00Z is not stale, but
        // checked at 10:04:01Z it is.
        return (now ?? DateTimeOffset.UtcNow) - start > StaleAfter;
    }

    /// <summary>ISO-8601 UTC timestamp ending in "Z".</summary>
    public static string Timestamp(DateTimeOffset? at = null) =>
        (at ?? DateTimeOffset.UtcNow).UtcDateTime.ToString(
            "yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture);

    internal static VoiceAnalysisDoc Parse(JsonElement e)
    {
        // Available falls back to false, so a file that lacks the flag reads as unavailable.
        var v = new VoiceAnalysisDoc
        {
            Available = J.Bool(e, "available") ?? false,
            Reason = J.Str(e, "reason"),
            StartedAt = J.Str(e, "started_at"),
            HasThemTrack = J.Bool(e, "has_them_track"),
            Frame = J.Num(e, "frame"),
            Floor = J.Num(e, "floor"),
            ChapterLines = J.Values(e, "chapter_lines",
                x => J.Int(x, "chapter") is { } ch && J.Str(x, "line") is { } line
                    ? (ch, line) : ((int, string)?)null),
            Markers = J.Items(e, "markers", VoiceMarker.Parse),
            Model = J.Str(e, "model"),
        };
        if (J.Obj(e, "series") is { } series)
        {
            v.HasSeries = true;
            v.YouDb = J.NumListWithNulls(series, "you_db");
            v.ThemDb = J.NumListWithNulls(series, "them_db");
        }
        return v;
    }
}

public sealed class VoiceMarker
{
    public string Kind { get; set; }
    public string Name { get; set; } = "Moment";
    /// <summary>
    /// Parse maps "for" and "against"; any other word, or none at all, becomes Undercut.
    /// </summary>
    public MomentVerdict Verdict { get; set; } = MomentVerdict.Undercut;
    public double At { get; set; }
    public double End { get; set; }
    public string Turn { get; set; }
    public string Headline { get; set; }
    public string HowYouSounded { get; set; }
    public string HowTheyHeard { get; set; }
    public string NextTime { get; set; }
    public string OneLiner { get; set; }
    /// <summary>
    /// Null when "chips" is absent; a chip needs both a label and a value string, otherwise it is
    /// dropped and reported.
    /// </summary>
    public List<VoiceChip> Chips { get; set; }
    public VoiceHeard Heard { get; set; }
    public string QuoteMe { get; set; }
    public string QuoteThem { get; set; }

    internal static VoiceMarker Parse(JsonElement e)
    {
        // A marker without "at" sits at 0, and End falls back to At, so "at": 12.5 with no end
        // gives a zero-length span from 12.5 to 12.5.
        var at = J.Num(e, "at") ?? 0;
        return new VoiceMarker
        {
            Kind = J.Str(e, "kind"),
            Name = J.Str(e, "name") ?? "Moment",
            Verdict = J.Str(e, "verdict") switch
            {
                "for" => MomentVerdict.For, "against" => MomentVerdict.Against, _ => MomentVerdict.Undercut,
            },
            At = at,
            End = J.Num(e, "end") ?? at,
            Turn = J.Str(e, "turn"),
            Headline = J.Str(e, "headline"),
            HowYouSounded = J.Str(e, "how_you_sounded"),
            HowTheyHeard = J.Str(e, "how_they_heard"),
            NextTime = J.Str(e, "next_time"),
            OneLiner = J.Str(e, "one_liner"),
            Chips = J.Items(e, "chips", x =>
                J.Str(x, "label") is { } label && J.Str(x, "value") is { } value
                    ? new VoiceChip { Label = label, Value = value, Note = J.Str(x, "note") }
                    : null),
            Heard = J.Obj(e, "heard") is { } h ? new VoiceHeard
            {
                Turn = J.Str(h, "turn"),
                At = J.Num(h, "at"),
                End = J.Num(h, "end"),
                Confidence = J.Int(h, "confidence"),
                Emotion = J.Str(h, "emotion"),
                Sounded = J.Str(h, "sounded"),
                Evidence = J.Str(h, "evidence"),
            } : null,
            QuoteMe = J.Str(e, "quote_me"),
            QuoteThem = J.Str(e, "quote_them"),
        };
    }
}

public sealed class VoiceChip
{
    public string Label { get; set; } = "";
    public string Value { get; set; } = "";
    public string Note { get; set; }
}

public sealed class VoiceHeard
{
    public string Turn { get; set; }
    public double? At { get; set; }
    public double? End { get; set; }
    /// <summary>
    /// Null when the value is not a whole number within int range, because J.Int rejects it.
    /// </summary>
    public int? Confidence { get; set; }
    public string Emotion { get; set; }
    public string Sounded { get; set; }
    public string Evidence { get; set; }
}
