using ValbeLix.Core.Models;

namespace ValbeLix.Core.Services;

/// <summary>
/// Whether the transcript has grown since we last asked the model. Counting only confirmed
/// (non-tentative) lines and characters is what stops the brief refreshing twice for one sentence.
/// </summary>
public readonly record struct TranscriptFingerprint(int Lines, int Characters)
{
    /// <summary>
    /// Tentative lines are skipped, so a partial sentence being rewritten leaves the fingerprint
    /// unchanged.
    /// </summary>
    public TranscriptFingerprint(IEnumerable<TranscriptSegment> segments) : this(0, 0)
    {
        foreach (var s in segments)
        {
            if (s.IsTentative) continue;
            Lines++;
            Characters += s.Text.Length;
        }
    }
}
