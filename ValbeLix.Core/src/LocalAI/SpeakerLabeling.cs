using ValbeLix.Core.Models;

namespace ValbeLix.Core.LocalAI;

/// <summary>
/// Turns coaching segments into a speaker-attributed transcript, merging
/// consecutive segments from the same speaker into labelled paragraphs.
/// </summary>
public static class SpeakerLabeling
{
    // `names` maps a speaker stem ("Me", "Them2") to a name supplied
    // at processing time. A stem with no name keeps its recorded label.
    public static string Format(IEnumerable<TranscriptSegment> segments, IReadOnlyDictionary<string, string>? names = null)
    {
        var convo = new System.Text.StringBuilder();
        string? cur = null;
        // Sorted by start time so paragraphs follow speech order whatever order the segments
        // arrive in.
        foreach (var seg in segments.OrderBy(s => s.StartTime))
        {
            // The local speaker is always labelled "Me"; another speaker with a blank label falls
            // back to "Them".
            var label = seg.Speaker == "Me" ? "Me"
                : string.IsNullOrWhiteSpace(seg.SpeakerLabel) ? "Them" : seg.SpeakerLabel!;
            var named = names?.GetValueOrDefault(label);
            // An empty name is ignored and the stem stays.
            if (named is { Length: > 0 }) label = named;
            // Consecutive segments resolving to the same name merge, even if their stems differ,
            // e.g. "Them" and "Them2" both named "Ana".
            if (label != cur)
            {
                if (convo.Length > 0) convo.Append("\n\n");
                convo.Append($"{label}: ");
                cur = label;
            }
            else if (convo.Length > 0) convo.Append(' ');
            convo.Append(seg.Text.Trim());
        }
        return convo.ToString();
    }
}
