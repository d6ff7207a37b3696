using System.Numerics;
using ValbeLix.Core.Models;

namespace ValbeLix.Core.Voice;

/// <summary>YIN F0 contours for one take, used to tell speakers apart by how high they speak.</summary>
public static class YinPitchTracker
{
  /// <summary>Sample rate of the analysed audio; one point per Hop samples, so the series lines up with every other level profile.</summary>
  public const int SampleRate = 16000;
  public const int FrameLength = 1024;
  public const int Hop = 160;

  /// <summary>Analysed pitch band.</summary>
  public const double Fmin = 65.0;
  public const double Fmax = 400.0;

  /// <summary>A local minimum of the cumulative-mean difference counts as the period when it falls below this value.</summary>
  const float TroughThreshold = 0.1f;

  /// <summary>
  /// With the 16 kHz rate the shortest period is 16000 / 400 = 40 samples and the longest is
  /// ceil(16000 / 65) = 247 samples, well under FrameLength - 1.
  /// </summary>
  public static readonly int MinPeriod = (int)Math.Floor((double)SampleRate / Fmax);
  public static readonly int MaxPeriod = Math.Min((int)Math.Ceiling((double)SampleRate / Fmin), FrameLength - 1);

  /// <summary>
  /// This gives 208 candidate lags (40 to 247), and cmnd index i stands for period MinPeriod + i.
  /// </summary>
  static int LagCount => MaxPeriod - MinPeriod + 1;

  /// <summary>The F0 contour of `[from, to)`, one point per Hop. The range is zero-padded by half a frame on each side, so every frame is centred on its hop position.</summary>

  public static float[] F0Series(float[] y, int from, int to)
  {
    int span = to - from;
    if (span <= 0) return [];
    // Frame k starts at k * Hop in the padded buffer, and the last frame still ends inside it
    // because (frameCount - 1) * Hop <= span.
    int frameCount = span / Hop + 1;
    const int padding = FrameLength / 2;
    // The buffer has half a frame of zeros on each side of the range.
    var padded = new float[span + FrameLength];
    Array.Copy(y, from, padded, padding, span);
    var result = new float[frameCount];
    int blocks = (frameCount + BlockFrames - 1) / BlockFrames;
    // Frames are handed out in blocks of 256, and each block gets its own Scratch, so parallel
    // work never shares buffers.
    Parallel.For(0, blocks, block =>
    {
      var scratch = new Scratch();
      int start = block * BlockFrames;
      int end = Math.Min(frameCount, start + BlockFrames);
      for (int frame = start; frame < end; frame++)
        result[frame] = FrameF0(padded, frame * Hop, scratch);
    });
    return result;

  }
  const int BlockFrames = 256;

  sealed class Scratch
  {
    /// <summary>
    /// Only the first FrameLength entries are ever written, so a lagged slice reaching up to
    /// MaxPeriod past the frame reads zeros.
    /// </summary>
    public readonly float[] Frame = new float[FrameLength + MaxPeriod + 1];
    public readonly float[] Acf = new float[MaxPeriod + 1];
    public readonly float[] Difference = new float[MaxPeriod + 1];
    public readonly float[] Cmnd = new float[LagCount];
  }
  static float FrameF0(float[] source, int offset, Scratch scratch)
  {
    int lagCount = LagCount;
    var frame = scratch.Frame;
    var acf = scratch.Acf;
    var difference = scratch.Difference;
    var cmnd = scratch.Cmnd;
    Array.Copy(source, offset, frame, 0, FrameLength);
    Span<float> y = frame.AsSpan();
    for (int lag = 0; lag <= MaxPeriod; lag++)
      acf[lag] = Dot(y[..FrameLength], y.Slice(lag, FrameLength));

    float energy = 0f;
    float sum0 = acf[0];
    difference[0] = 0f;
    for (int lag = 1; lag <= MaxPeriod; lag++)
    {
      float head = y[lag - 1];
      energy += head * head;
      // Difference for each lag, computed from the autocorrelation and a running energy of the
      // first lag samples.
      difference[lag] = 2f * (sum0 - acf[lag]) - energy;
    }

    float running = 0f;
    for (int lag = 1; lag <= MaxPeriod; lag++)
    {
      running += difference[lag];
      if (lag >= MinPeriod)
        cmnd[lag - MinPeriod] = difference[lag] / (running / lag + 1.1754944e-38f);
    }

    // First local minimum falling below the threshold, otherwise the lowest value overall.
    int chosen = -1; int bestMinimum = 0; float lowestMinimum = cmnd[0];
    for (int index = 0; index < lagCount; index++)
    {
      float value = cmnd[index];
      if (value < lowestMinimum) { lowestMinimum = value; bestMinimum = index; }
      bool local = index == 0 ? value < cmnd[1] : index == lagCount - 1 ? value < cmnd[index - 1] : value < cmnd[index - 1] && value <= cmnd[index + 1];
      // Only the first qualifying trough is kept. If none dips below the threshold, the global
      // minimum is used.
      if (chosen < 0 & local && value < TroughThreshold) chosen = index;
    }
    int index0 = chosen >= 0 ? chosen : bestMinimum;

    float correction = 0f;
    if (index0 > 0 && index0 < lagCount - 1)
    {
      float left = cmnd[index0 - 1];
      float centre = cmnd[index0];
      float right = cmnd[index0 + 1];
      float curvature = right + left - 2f * centre;
      float slope = (right - left) / 2f;
      // Parabolic refinement is applied only when |slope| < |curvature|, which keeps the shift
      // under one lag. A flat or inverted neighbourhood gets no shift.
      correction = Math.Abs(slope) >= Math.Abs(curvature) ? 0f : -slope / curvature;
    }
    // Example: with index0 = 60 and no correction, the result is 16000 / (40 + 60) = 160 Hz.
    return (float)SampleRate / (MinPeriod + index0 + correction);
  }

  /// <summary>Dot product of two spans the vectoriser covers with whole vectors and the leftovers one at a time, so every frame length is scored instead of silently skipping the tail.</summary>
  static float Dot(ReadOnlySpan<float> a, ReadOnlySpan<float> b)
  {
    float sum = 0f;
    int i = 0;
    if (Vector.IsHardwareAccelerated && a.Length >= Vector<float>.Count)
    {
      var accumulator = Vector<float>.Zero;
      int width = Vector<float>.Count;
      for (; i <= a.Length - width; i += width)
        accumulator += new Vector<float>(a.Slice(i, width)) * new Vector<float>(b.Slice(i, width));
      sum = Vector.Dot(accumulator, Vector<float>.One);
    }
    for (; i < a.Length; i++) sum += a[i] * b[i];
    return sum;
  }

  /// <summary>Semitones relative to 55 Hz over the "Me" turns (the whole take when there are none), kept where the level lies above its 35th percentile and the pitch inside the band. Points more than seven semitones from the median of their eleven-frame neighbourhood are struck out.</summary>
  public static double[] SemitoneSeries(float[] mic, double[] db, IReadOnlyList<(string speaker, double start, double end)> turns)
  {
    int frames = mic.Length / Hop + 1;
    var f0 = new float[frames];
    // A value of 1 Hz marks frames outside the analysed turns, and it fails the band test below.
    Array.Fill(f0, 1f);
    var spans = turns.Where(t => t.speaker == "Me").Select(t => (t.start, t.end)).ToList();
    if (spans.Count == 0) spans.Add((0.0, (double)mic.Length / SampleRate));
    foreach (var (start, end) in spans)
    {
      // Each turn is widened by one hop on each side and clamped to the recording.
      int from = Math.Max(0, (int)(start * SampleRate) - Hop);
      int to = Math.Min(mic.Length, (int)(end * SampleRate) + Hop);
      // Stretches shorter than two frames (2048 samples) are left unanalysed.
      if (to - from < 2 * FrameLength) continue;
      var series = F0Series(mic, from, to);
      for (int frame = from / Hop, index = 0; index < series.Length && frame + index < frames; index++)
        f0[frame + index] = series[index];
    }
    double[] raw = [.. db.Take(frames)];
    // With no level readings at all, the threshold becomes +infinity and every point stays NaN.
    double levelFloor = VoiceStats.Percentile(raw, 35) ?? double.PositiveInfinity;
    var result = new double[frames];
    Array.Fill(result, double.NaN);
    for (int index = 0; index < frames && index < raw.Length; index++)
    {
      float pitch = f0[index];
      if (!(raw[index] > levelFloor && pitch > Fmin && pitch < Fmax)) continue;
      // Example: 110 Hz gives 12 * log2(2) = 12 semitones, and 220 Hz gives 24.
      result[index] = 12.0 * Math.Log2(Math.Max(pitch, 1.0) / 55.0);
    }
    var filtered = (double[])result.Clone();
    var window = new List<double>(11);
    for (int index = 0; index < frames; index++)
    {
      if (double.IsNaN(result[index])) continue;
      window.Clear();
      // The neighbourhood has up to eleven frames, including the point itself, and only the
      // non-NaN ones count. It reads the unfiltered values, so one removal never affects a
      // neighbour's test.
      for (int other = Math.Max(0, index - 5); other < Math.Min(frames, index + 6); other++)
        if (!double.IsNaN(result[other])) window.Add(result[other]);
      window.Sort();
      int mid = window.Count / 2;
      double middle = window.Count % 2 == 1 ? window[mid] : (window[mid - 1] + window[mid]) / 2.0;
      if (Math.Abs(result[index] - middle) > 7.0) filtered[index] = double.NaN;
    }
    return filtered;
  }
}
