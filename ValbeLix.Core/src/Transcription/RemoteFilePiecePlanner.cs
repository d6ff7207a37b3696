using System;
using System.Collections.Generic;
using System.Linq;
using ValbeLix.Core.Models;

namespace ValbeLix.Core.Transcription;

/// <summary>
/// Splits prepared audio into the pieces sent for file transcription.
///
/// Muted ranges are left out of the pieces. Short removed gaps are absorbed back into a piece
/// while it stays within the duration cap. Longer runs are cut near the cap, at a muted gap or
/// at the quietest point.
///
/// Consecutive pieces of a run overlap by OverlapSeconds; OwnedFrom marks where a piece's own
/// words begin, so each word is assigned once.
/// </summary>
public static class RemoteFilePiecePlanner
{
    /// <summary>Longest piece sent in one request.</summary>
    public const double MaxPieceSeconds = 120;

    /// <summary>Removed gaps up to this long are absorbed into the surrounding piece.</summary>
    public const double MaxFilledGapSeconds = 5;

    /// <summary>How far back from the duration cap a cut point is searched for.</summary>
    public const double CutSearchSeconds = 10;

    public const double QuietWindowSeconds = 0.25;

    public const double OverlapSeconds = 1.0;
    public const double MinimumPieceSeconds = 0.1;

    /// <summary>
    /// How long a request may take, given the seconds of audio it carries.
    /// </summary>
    public static TimeSpan Timeout(double durationSeconds) =>
        TimeSpan.FromSeconds(Math.Clamp(durationSeconds * 1.25, MaxPieceSeconds, 600));

    /// <summary>
    /// Start and End are frame indices on the full recording; OwnedFrom lies between them and
    /// equals Start for the first piece of a run.
    /// </summary>
    public readonly record struct Piece(long Start, long End, long OwnedFrom);

    public static List<Piece> Plan(long length,
                                   double sampleRate,
                                   IReadOnlyList<FrameRange> muted,
                                   Func<long, long, long> quietestFrame)
    {
        // Truncates toward zero; at 44100 Hz, 0.25 s becomes 11025 frames.
        long Frames(double seconds) => (long)(seconds * sampleRate);

        long cap = Frames(MaxPieceSeconds);

        var kept = new List<FrameRange>();
        long cursor = 0;
        // Assumes muted ranges arrive sorted by start; cursor only moves forward, so overlapping
        // or nested ranges are merged rather than producing negative kept sections.
        foreach (var mute in muted)
        {
            if (mute.Start > cursor) kept.Add(new FrameRange(cursor, mute.Start));
            cursor = Math.Max(cursor, mute.End);
        }
        if (cursor < length) kept.Add(new FrameRange(cursor, length));

        // Absorb removed sections back into pieces when the join stays small and always below the
        // duration cap, so repeated tiny removed sections do not each become a request.
        var contentRuns = new List<FrameRange>();
        var currentContent = new FrameRange?();

        foreach (var section in kept)
        {
            if (currentContent is not { } content)
            {
                currentContent = section;
                continue;
            }

            long join = section.Start - content.End;
            // The merged span is measured from the first kept frame, so absorbing a gap never
            // produces a run the later cutting loop would have to split only because of the join.
            bool fitsPiece = section.End - content.Start <= cap;
            if (join <= Frames(MaxFilledGapSeconds) && fitsPiece)
            {
                currentContent = new FrameRange(content.Start, section.End);
                continue;
            }

            contentRuns.Add(content);
            currentContent = section;
        }
        if (currentContent is { } remaining) contentRuns.Add(remaining);

        // Cut anywhere longer than the duration cap. Prefer a true gap near the limit;
        // otherwise take the quietest point in the search window. Previous piece overlap
        // keeps both candidate sides alive while ownership decides each word once.
        var pieces = new List<Piece>();
        foreach (var run in contentRuns)
        {
            long start = run.Start;
            long ownedFrom = run.Start;
            // Each pass emits one piece no longer than the cap and restarts one overlap before the
            // cut, so a run of N frames yields roughly N / (cap - overlap) pieces.
            while (run.End - start > cap)
            {
                long limit = start + cap;
                long windowStart = limit - Frames(CutSearchSeconds);
                // Any muted range touching the search window is taken, the first in list order;
                // its clipped midpoint becomes the cut, so the cut stays inside the window.
                var naturalGap = muted.FirstOrDefault(gap => gap.Overlaps(windowStart, limit));
                // A default FrameRange has zero length, so "no gap found" falls through to the
                // quietest-frame callback over the same window.
                long cut = naturalGap.Length > 0
                    ? (Math.Max(naturalGap.Start, windowStart) + Math.Min(naturalGap.End, limit)) / 2
                    : quietestFrame(windowStart, limit);

                pieces.Add(new Piece(start, cut, ownedFrom));
                // Words before the cut belong to the earlier piece; the next piece re-hears the
                // last OverlapSeconds but owns only from the cut onward.
                ownedFrom = cut;
                start = cut - Frames(OverlapSeconds);
            }
            pieces.Add(new Piece(start, run.End, ownedFrom));
        }

        // Slivers under MinimumPieceSeconds are dropped, e.g. at 16000 Hz anything under 1600
        // frames.
        return pieces.Where(piece => piece.End - piece.Start >= Frames(MinimumPieceSeconds)).ToList();
    }

    /// <summary>
    /// Whether a word belongs to a piece whose own words start at ownedFromSeconds: its
    /// midpoint must lie at or after that point.
    /// </summary>
    public static bool OwnsWord(WordSegment word, double ownedFromSeconds) =>
        word.StartTime + word.Duration / 2 >= ownedFromSeconds;
}
