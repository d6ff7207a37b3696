namespace ValbeLix.Core.Voice;

/// <summary>Statistics over value series in which NaN marks a missing reading.</summary>
public static class VoiceStats
{
  public static double NanMean(IEnumerable<double> values)
  {
    double sum = 0; int count = 0;
    foreach (double value in values) if (!double.IsNaN(value)) { sum += value; count++; }
    // Returns NaN when every value is NaN or the input is empty.
    return count == 0 ? double.NaN : sum / count;
  }

  public static double NanMedian(IEnumerable<double> values)
  {
    var clean = values.Where(v => !double.IsNaN(v)).OrderBy(v => v).ToList();
    if (clean.Count == 0) return double.NaN;
    int mid = clean.Count / 2;
    return clean.Count % 2 == 1 ? clean[mid] : (clean[mid - 1] + clean[mid]) / 2.0;
  }

  public static double? Percentile(IEnumerable<double> values, double q)
  {
    var sorted = values.Where(v => !double.IsNaN(v)).OrderBy(v => v).ToList();
    if (sorted.Count == 0) return null;
    // Linear interpolation between ranks. Example: q = 35 over 21 values gives rank 7, which is
    // the eighth smallest value exactly.
    double rank = q / 100.0 * (sorted.Count - 1);
    // high is clamped so that q = 100 lands on the last value instead of running past the end.
    int low = (int)Math.Floor(rank), high = Math.Min(sorted.Count - 1, low + 1);
    double weight = rank - low;
    // Returns null rather than NaN when no readings remain, so callers must pick a fallback.
    return sorted[low] + (sorted[high] - sorted[low]) * weight;
  }

  /// <summary>Slope of the least-squares fit through the pairs, zero for fewer than two or when x does not vary.</summary>
  public static double Slope(IReadOnlyList<double> x, IReadOnlyList<double> y)
  {
    // Lists of unequal length also give 0.
    if (x.Count != y.Count || x.Count < 2) return 0;
    double n = x.Count;
    double mX = x.Sum() / n, mY = y.Sum() / n;
    double cov = 0, varX = 0;
    for (int index = 0; index < x.Count; index++)
    {
      cov += (x[index] - mX) * (y[index] - mY);
      varX += (x[index] - mX) * (x[index] - mX);
    }
    return varX > 0 ? cov / varX : 0;
  }

  /// <summary>Rounds to one decimal, halves to even.</summary>
  public static double Round1(double x) => Math.Round(x * 10.0, MidpointRounding.ToEven) / 10.0;
}
