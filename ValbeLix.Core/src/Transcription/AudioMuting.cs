using ValbeLix.Core.Models;

namespace ValbeLix.Core.Transcription;

/// <summary>Whole-frame bounds of a muting range, end exclusive.</summary>
public readonly record struct FrameRange(long Start, long End)
{
  public long Length => End - Start;

  /// <summary>Whether the range overlaps the half-open span [start, end).</summary>
  public bool Overlaps(long start, long end) => Start < end && start < End;
}

/// <summary>Muting marks as whole-frame ranges, and zeroing of the muted frames in interleaved audio.</summary>
public static class AudioMuting
{
  /// <summary>The muting marks rounded to whole frames at the take's rate, clamped to the take, zero-length ranges dropped, touching or overlapping ranges merged.</summary>
  public static List<FrameRange> MutedFrames(IReadOnlyList<TimeRange> muting, double sampleRate, long length)
  {
    var raw = muting.Select(range =>
    {
      // The start is floored and the end ceiled, so a frame partly covered by a mark is muted
      // whole.
      long from = Math.Max(0, (long)Math.Floor(range.Start * sampleRate));
      long to = Math.Min(length, (long)Math.Ceiling(range.End * sampleRate));
      // A mark lying wholly past the take, or reversed, collapses to zero length and is dropped
      // below.
      return new FrameRange(from, Math.Max(from, to));
    }).Where(range => range.Length > 0).OrderBy(range => range.Start).ToList();
    var merged = new List<FrameRange>();
    foreach (var range in raw)
    {
      // Uses <= so ranges that only touch are merged as well as overlapping ones. This relies on
      // the sort by Start.
      if (merged.Count > 0 && range.Start <= merged[^1].End)
        merged[^1] = merged[^1] with { End = Math.Max(merged[^1].End, range.End) };
      else merged.Add(range);
    }
    return merged;
  }

  /// <summary>Zeroes, in place, the interleaved frames of a chunk starting at firstFrame that fall inside the muted ranges.</summary>
  public static void ZeroMuted(Span<float> interleaved, int channels, long firstFrame, IReadOnlyList<FrameRange> muted)
  {
    if (muted.Count == 0 || interleaved.Length == 0 || channels <= 0) return;
    // Frame index just past the chunk. Integer division leaves any trailing partial frame
    // untouched.
    long after = firstFrame + interleaved.Length / channels;
    foreach (var (start, end) in muted)
    {
      long from = Math.Max(start, firstFrame), to = Math.Min(end, after);
      // Offsets are in frames, and are multiplied by channels to reach interleaved sample
      // positions.
      if (from < to) interleaved.Slice((int)(from - firstFrame) * channels, (int)(to - from) * channels).Clear();
    }
  }
}
