using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using ValbeLix.Core.Models;

namespace ValbeLix.Core.Transcription;

/// <summary>
/// Turns provider output into a finished, muted, readable transcript.
///
/// A word whose midpoint falls inside a muted range is dropped. Every stage is a pure
/// function over its input.
/// </summary>
public static class TranscriptAssembler
{
    /// <summary>
    /// A pause longer than this between two words starts a new segment.
    /// </summary>
    public const double WordGapThresholdSeconds = 0.85;

    /// <summary>Three or more back-to-back repetitions of the same filler collapse to one.</summary>
    public const int FillerRepetitionCollapseThreshold = 3;

    private static readonly HashSet<string> FillerPhrases = new(StringComparer.OrdinalIgnoreCase)
    {
        "thank you", "thanks", "you", "yeah", "yep", "uh", "um", "okay", "ok", "bye", "oh", "ah", "hmm", "mhm", "all right", "alright"
    };

    /// <summary>
    /// Fillers that are dropped when a segment consists of nothing else.
    /// </summary>
    private static readonly HashSet<string> NeverStandaloneFillers = new(StringComparer.OrdinalIgnoreCase)
    {
        "you", "uh", "um", "oh", "ah", "hmm", "mhm",
    };

    /// <summary>Words whose midpoint falls inside any muted range are removed.</summary>
    public static List<WordSegment> MuteWords(IReadOnlyList<WordSegment> words,
                                              IReadOnlyList<TimeRange> muting)
    {
        // Returns a copy so callers never alias the input list.
        if (muting.Count == 0) return words.ToList();

        var kept = new List<WordSegment>(words.Count);
        foreach (var word in words)
        {
            // The midpoint rule means a word straddling a muted edge is kept or dropped whole,
            // never split.
            double mid = (word.StartTime + word.EndTime) / 2;
            bool cut = false;
            foreach (var range in muting)
            {
                if (range.Contains(mid)) { cut = true; break; }
            }
            if (!cut) kept.Add(word);
        }
        return kept;
    }

    /// <summary>One speaker's word stream, with segment breaks at long pauses.</summary>
    public static List<TranscriptSegment> GroupWords(IReadOnlyList<WordSegment> words,
                                                     string speaker,
                                                     double startOffsetSeconds = 0)
    {
        var segments = new List<TranscriptSegment>();
        if (words.Count == 0) return segments;

        var text = new StringBuilder();
        // Seeded from the first word so the first segment's span is correct without a special case
        // in the loop.
        double segStart = words[0].StartTime, segEnd = words[0].EndTime;

        void Flush()
        {
            var value = text.ToString().Trim();
            if (value.Length > 0)
                segments.Add(new TranscriptSegment
                {
                    Speaker = speaker, Text = value,
                    StartTime = segStart + startOffsetSeconds, EndTime = segEnd + startOffsetSeconds
                });
            text.Clear();
        }

        foreach (var (word, i) in words.Select((w, i) => (w, i)))
        {
            // The gap is measured from the furthest end seen so far, so an overlapping earlier
            // word can delay a break.
            if (i > 0 && word.StartTime - segEnd > WordGapThresholdSeconds)
            {
                Flush();
                segStart = word.StartTime;
            }
            if (text.Length > 0) text.Append(' ');
            text.Append(word.Text);
            segEnd = Math.Max(segEnd, word.EndTime);
        }
        Flush();
        return segments;
    }

    /// <summary>
    /// Drops segments that are nothing but a single standalone filler.
    /// Repeated fillers in running speech collapse into one occurrence.
    /// </summary>
    public static List<TranscriptSegment> Deduplicate(IEnumerable<TranscriptSegment> segments)
    {
        var kept = new List<TranscriptSegment>();
        foreach (var segment in segments)
        {
            var normalized = Normalize(segment.Text);
            // Only a segment whose entire text, once punctuation is stripped, is a single
            // standalone filler is dropped; "Um, okay." is kept.
            if (NeverStandaloneFillers.Contains(normalized)) continue;

            var collapsed = CollapseRepeatedFillers(segment.Text);
            // Collapsing never empties non-empty text, but a segment of only whitespace-split
            // nothing is skipped here.
            if (collapsed.Trim().Length == 0) continue;
            // Reuses the original instance when nothing changed, so untouched segments keep
            // identity.
            kept.Add(collapsed == segment.Text
                ? segment
                : new TranscriptSegment
                {
                    Id = segment.Id, Speaker = segment.Speaker, Text = collapsed,
                    StartTime = segment.StartTime, EndTime = segment.EndTime,
                    Confidence = segment.Confidence, SpeakerLabel = segment.SpeakerLabel
                });
        }
        return kept;
    }

    /// <summary>
    /// Renders segments as blank-line-separated blocks, each "Speaker: text". Consecutive
    /// segments from the same speaker merge into one block; a speaker change starts a new block.
    /// </summary>
    public static string Format(IEnumerable<TranscriptSegment> segments)
    {
        // Sorting first means segments from different speakers interleave by start time before
        // blocks merge.
        var ordered = segments.OrderBy(s => s.StartTime).ToList();
        var blocks = new List<string>();
        string? currentSpeaker = null;
        var current = new StringBuilder();

        void Flush()
        {
            if (currentSpeaker != null && current.Length > 0)
                blocks.Add($"{currentSpeaker}: {current.ToString().Trim()}");
            current.Clear();
        }

        foreach (var s in ordered)
        {
            // Only the "Them" speaker is replaced by its label; other speakers print as-is, and an
            // empty label falls back to "Them".
            var label = s.Speaker == "Them" && !string.IsNullOrWhiteSpace(s.SpeakerLabel)
                ? s.SpeakerLabel!
                : s.Speaker;
            if (label != currentSpeaker)
            {
                Flush();
                currentSpeaker = label;
            }
            if (current.Length > 0) current.Append(' ');
            current.Append(s.Text.Trim());
        }
        Flush();

        return string.Join("\n\n", blocks);
    }

    /// <summary>
    /// Renders one line per segment, in time order: the speaker label, then a "[m:ss]" marker
    /// with the segment's start time, then its text.
    /// </summary>
    public static string FormatWithTimestamps(IEnumerable<TranscriptSegment> segments)
    {
        var lines = segments.OrderBy(s => s.StartTime).Select(s =>
        {
            // Seconds are truncated, e.g. 125.9 s renders as "[2:05]"; minutes are not wrapped
            // into hours.
            int minutes = (int)(s.StartTime / 60);
            int seconds = (int)(s.StartTime % 60);
            var label = s.Speaker == "Them" && !string.IsNullOrWhiteSpace(s.SpeakerLabel)
                ? s.SpeakerLabel!
                : s.Speaker;
            return $"{label}: [{minutes}:{seconds:00}] {s.Text.Trim()}";
        });

        return string.Join("\n", lines);
    }

    private static string Normalize(string s) =>
        new string(s.Where(c => !char.IsPunctuation(c)).ToArray())
            .Trim()
            .ToLowerInvariant();

    private static string CollapseRepeatedFillers(string text)
    {
        var tokens = text.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        var collapsed = new List<string>();
        int i = 0;
        while (i < tokens.Count())
        {
            int phraseLength = 0;
            string? phrase = null;
            // Two-token phrases are tried before one-token ones, so "thank you" matches as a
            // phrase rather than leaving "you" to match alone.
            for (int length = 2; length >= 1; length--)
            {
                if (i + length <= tokens.Length)
                {
                    var candidate = Normalize(string.Join(" ", tokens.Skip(i).Take(length)));
                    if (FillerPhrases.Contains(candidate))
                    {
                        phraseLength = length;
                        phrase = candidate;
                        break;
                    }
                }
            }

            if (phrase is null)
            {
                collapsed.Add(tokens[i]);
                i++;
                continue;
            }

            int repeats = 1;
            int next = i + phraseLength;
            // Repeats are counted only as back-to-back copies of the same normalized phrase, so
            // "um, um. UM" counts three times.
            while (next + phraseLength <= tokens.Length &&
                   Normalize(string.Join(" ", tokens.Skip(next).Take(phraseLength))) == phrase)
            {
                repeats++;
                next += phraseLength;
            }

            // Below the threshold all copies are kept verbatim; at or above it, only the first
            // copy with its original spelling survives.
            if (repeats >= FillerRepetitionCollapseThreshold)
            {
                collapsed.AddRange(tokens.Skip(i).Take(phraseLength));
                i = next;
            }
            else
            {
                collapsed.AddRange(tokens.Skip(i).Take(phraseLength * repeats));
                i = next;
            }
        }

        return string.Join(" ", collapsed);
    }
}
