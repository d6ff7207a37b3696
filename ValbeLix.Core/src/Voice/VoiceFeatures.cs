/*
 * Turns a mono 16 kHz recording, plus an optional other-side track, into loudness, pitch and
 * speaking-rate measurements, and picks chapter clips to send with them. Extract builds 10 ms
 * loudness and pitch series and groups them into 500 ms frames. It then measures each qualifying
 * "Me" turn, and Baseline draws on those turn results, so TurnMeasurements must run first. For
 * clips, the intended order is ClipRanges to choose chapters, then FitRanges to cap their total
 * length, then DropToFit to remove whole clips once encoded. The remaining classes are JSON
 * shapes, with snake_case names that the serializer writes.
 */
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using ValbeLix.Core.Models;

namespace ValbeLix.Core.Voice;

/// <summary>
/// The deterministic voice half of Voice + Words. WAV in, numbers out — no model, no network.
///
/// Pitch and loudness both live on a 10 ms grid (the same 160-sample hop at 16 kHz);
/// they ship as 500 ms frames.
/// </summary>
public static class VoiceFeatureExtractor {
    public const int SampleRate = 16000;
    /// <summary>
    /// 160 samples at 16 kHz is 10 ms. DbSeries uses this hop, and FrameSeries and TurnMeasurements
    /// assume 100 fine samples per second to match it.
    /// </summary>
    public const int Hop = 160;
    public const double FrameSeconds = 0.5;
    /// <summary>
    /// Nine minutes; ClipRanges cuts each chapter to at most this length from its start.
    /// </summary>
    public const double MaxClipSeconds = 540;
    public const double MinUserSpeechSeconds = 3;
    /// <summary>18 MiB of base64.</summary>
    public const int MaxBase64Bytes = 18_874_368;

    /// <summary>
    /// The pitch series is computed from the mic loudness series, so both stay on the same 10 ms
    /// grid. Every output series has the same frame count n.
    /// </summary>
    public static VoiceMeasurements Extract(
        float[] mic,
        float[]? them,
        bool hasThemTrack,
        IReadOnlyList<AnalysisTurn> turns,
        double duration)
    {
        if (mic.Length == 0) throw new InvalidOperationException("The recording has no audio.");

        var youDbFine = DbSeries(mic);
        var pitchFine = YinPitchTracker.SemitoneSeries(mic, youDbFine, turns
            .Select(t => (t.Speaker, t.Start, t.End))
            .ToList());

        // NaN/Infinity would make JsonSerializer.Serialize throw, so non-finite values
        // go out as null.
        List<double?> Clean(IEnumerable<double> xs) =>
            xs.Select(x => double.IsFinite(x) ? VoiceStats.Round1(x) : (double?)null).ToList();

        var themDb = them == null ? null : DbSeries(them);
        if (themDb == null) hasThemTrack = false;

        // The extra frame covers the partial tail. For example, a duration of 10.2 s gives
        // ceil(20.4) + 1 = 22 frames. Frames past the end of the audio come out as NaN and then
        // null.
        var n = (int)Math.Ceiling(duration / FrameSeconds) + 1;

        // The noise floor is the 20th percentile of the fine series.
        var floor = VoiceStats.Percentile(youDbFine, 20) ?? -80.0;

        var youSpeech = FrameSeries(youDbFine, n, VoiceStats.NanMean);
        // Without an other-side series, them_db still gets n entries, all of which serialize as
        // null.
        var themSpeech = themDb != null ? FrameSeries(themDb, n, VoiceStats.NanMean) : Enumerable.Repeat(double.NaN, n).ToArray();
        var pitch = FrameSeries(pitchFine, n, VoiceStats.NanMedian);

        // Without a separate other-side track, the other side is blanked on the user's turns.
        if (themDb != null && !hasThemTrack)
        {
            foreach (var turn in turns.Where(t => t.Speaker == "Me"))
            {
                // Frame indices come from truncation, so a turn from 1.2 s to 2.7 s blanks frames
                // 2 through 5. A turn starting past the last frame blanks nothing.
                var from = (int)(turn.Start / FrameSeconds);
                var to = Math.Min(n, (int)(turn.End / FrameSeconds) + 1);
                for (var i = from; i < to; i++) themSpeech[i] = double.NaN;
            }
        }

        // Baselines — measured per call, never hardcoded. Pitch is reported relative to
        // the call's median semitone.
        var basePitch = VoiceStats.NanMedian(pitchFine);

        var perTurn = TurnMeasurements(turns, youDbFine, pitchFine, floor, basePitch);
        var baseline = Baseline(perTurn, floor);

        // Speaking rate per frame, from the turns that are not ghosts.
        int?[] rate = new int?[n];
        // Only user turns of at least 1 s reach perTurn. Where two turns share a frame, the later
        // turn's rate wins.
        foreach (var t in perTurn.Where(p => !p.Ghost))
        {
            var from = (int)(t.Start / FrameSeconds);
            var to = Math.Min(n, (int)(t.End / FrameSeconds) + 1);
            for (var i = from; i < to; i++) rate[i] = t.Rate;
        }

        return new VoiceMeasurements
        {
            Floor = VoiceStats.Round1(floor),
            HasThemTrack = hasThemTrack,
            Series = new VoiceSeries
            {
                YouDb = Clean(youSpeech),
                ThemDb = Clean(themSpeech),
                Pitch = Clean(pitch.Select(x => x - basePitch)),
                Rate = rate.ToList(),
            },
            Baseline = baseline,
            Turns = perTurn,
        };
    }

    /// <summary>One aggregate per 500 ms frame from 10 ms samples. All-NaN frames stay NaN.</summary>
    public static double[] FrameSeries(double[] x, int n, Func<IEnumerable<double>, double> aggregate)
    {
        // Adding 0.5 before truncating rounds to the nearest whole number, so a quotient a hair
        // under 50 still yields 50 fine samples per frame.
        const int per = (int)(FrameSeconds / 0.01 + 0.5);
        var frames = new double[n];
        for (var i = 0; i < n; i++)
        {
            frames[i] = double.NaN;
            var from = i * per;
            var to = Math.Min(x.Length, (i + 1) * per);
            // Frames wholly past the data stay NaN, and so do frames whose window holds only NaN.
            // In neither case is the aggregate called.
            if (from >= to) continue;
            var window = new ArraySegment<double>(x, from, to - from);
            if (window.Any(v => !double.IsNaN(v))) frames[i] = aggregate(window);
        }
        return frames;
    }

    static List<VoiceTurnMeasurement> TurnMeasurements(
        IReadOnlyList<AnalysisTurn> turns, double[] youDb, double[] pitch, double floor, double basePitch)
    {
        var result = new List<VoiceTurnMeasurement>();
        // This holds the end of the latest non-"Me" turn. User turns, including skipped ones,
        // never update it, so latency and overlap are measured against the other side.
        double? previousEnd = null;
        foreach (var turn in turns)
        {
            if (turn.Speaker != "Me") { previousEnd = turn.End; continue; }
            var from = (int)(turn.Start * 100);
            var to = (int)(turn.End * 100);
            // from and to are indices into the 10 ms series, so 100 samples equals one second.
            if (to - from < 100) continue; // turns under 1 s are skipped

            var dB = Slice(youDb, from, to);
            var p = Slice(pitch, from, to);
            // A null separator array splits on any whitespace.
            var words = turn.Text.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries).Length;
            var seconds = Math.Max(0.5, turn.End - turn.Start);

            // A 10 ms sample counts as voiced when it is more than 6 dB above the call's noise
            // floor.
            var voicedFlags = dB.Select(d => d > floor + 6).ToArray();
            var voiced = voicedFlags.Count(v => v);

            // Unvoiced runs of at least 600 ms that end in voice.
            var pauses = new List<VoicePause>();
            var run = 0;
            for (var i = 0; i < voicedFlags.Length; i++)
            {
                if (!voicedFlags[i]) run++;
                else
                {
                    // A pause is recorded only when voice resumes, so silence trailing at the end
                    // of the turn is never a pause. For example, unvoiced samples 200 to 279
                    // followed by voice at 280 give run 80, At = Start + 2.0 and Seconds = 0.8.
                    if (run >= 60) pauses.Add(new VoicePause
                    {
                        At = VoiceStats.Round1(turn.Start + (i - run) / 100.0),
                        Seconds = VoiceStats.Round1(run / 100.0),
                    });
                    run = 0;
                }
            }
            var firstVoiced = Array.IndexOf(voicedFlags, true);
            // A turn with no voiced sample reports 0 here rather than its full length.
            if (firstVoiced < 0) firstVoiced = 0;
            var pauseBeforeFirstWords = VoiceStats.Round1(firstVoiced / 100.0);

            // Pitch slope over the turn's last 1.2 seconds.
            const int tailFrames = 120;
            // The tail keeps its own indices starting at 0, so the x values are seconds from the
            // start of the tail. At least 8 pitched samples are needed, otherwise the slope stays
            // 0.
            var tailStart = Math.Max(0, p.Length - tailFrames);
            var tailFrame = p
                .Skip(tailStart)
                .Select((v, i) => (v, i))
                .Where(x => !double.IsNaN(x.v))
                .ToList();
            double tailSlope = 0;
            if (tailFrame.Count >= 8) tailSlope = VoiceStats.Slope(
                tailFrame.Select(x => x.i / 100.0).ToList(),
                tailFrame.Select(x => x.v).ToList());

            var activeDb = dB
                .Where((_, i) => voicedFlags[i])
                .ToList();
            // Loudness averages only the voiced samples. With none voiced it falls back to the
            // whole slice, and when that yields a non-finite value, such as for an empty slice,
            // the noise floor stands in.
            var aggregatedDb = voiced <= 0 ? dB.ToList() : activeDb;
            var db = VoiceStats.NanMean(aggregatedDb);
            if (!double.IsFinite(db)) db = floor;
            var turnPitch = VoiceStats.NanMedian(p);
            var pitchValue = double.IsFinite(turnPitch) && double.IsFinite(basePitch)
                ? VoiceStats.Round1(turnPitch - basePitch)
                : (double?)null;
            double? latency = null;
            double overlap = 0;
            if (previousEnd is { } prev)
            {
                // Latency is where voice first starts inside this turn. It is reported only if the
                // turn began less than 30 s after the other side's last turn ended.
                if (turn.Start - prev < 30) latency = pauseBeforeFirstWords;
                var o = prev - turn.Start;
                // Overlap counts only when the user started 0.3 s to 4 s before the other side
                // finished.
                if (o > 0.3 && o <= 4) overlap = VoiceStats.Round1(o);
            }

            result.Add(new VoiceTurnMeasurement
            {
                Id = turn.Id,
                Start = turn.Start,
                End = turn.End,
                Words = words,
                Seconds = VoiceStats.Round1(seconds),
                Rate = (int)Math.Round(words / seconds * 60.0, MidpointRounding.ToEven),
                Fillers = FillerPattern.Matches(turn.Text).Count,
                Db = VoiceStats.Round1(db),
                Pitch = pitchValue,
                PitchEndSlope = VoiceStats.Round1(tailSlope),
                Pauses = pauses,
                Latency = latency,
                Overlap = overlap,
                Ghost = voicedFlags.Length == 0 || (double)voiced / voicedFlags.Length < 0.08,
            });
        }
        return result;
    }

    // Minimum eight real words. A "yeah" or a title card isn't something to calibrate against.
    static VoiceBaseline Baseline(List<VoiceTurnMeasurement> perTurn, double floor)
    {
        var known = perTurn.Where(t => t.Words >= 8 && !t.Ghost).ToList();
        // When no turn qualifies, fixed defaults are used: a rate of 150, no fillers, a loudness
        // 15 dB above the floor, and a pitch band of ±2 semitones.
        if (known.Count == 0) return new VoiceBaseline
        {
            Rate = 150, FillersPerMin = 0, Db = VoiceStats.Round1(floor + 15),
            PitchLow = -2, PitchHigh = 2,
        };
        var pitch = known.Where(t => t.Pitch is not null).Select(t => t.Pitch!.Value).ToList();
        return new VoiceBaseline
        {
            Rate = (int)VoiceStats.NanMedian(known.Select(t => (double)t.Rate)),
            FillersPerMin = VoiceStats.Round1(VoiceStats.NanMedian(known.Select(t => t.Fillers / (t.Seconds / 60.0)))),
            Db = VoiceStats.Round1(VoiceStats.NanMedian(known.Select(t => t.Db))),
            PitchLow = VoiceStats.Round1(VoiceStats.Percentile(pitch, 10) ?? -2),
            PitchHigh = VoiceStats.Round1(VoiceStats.Percentile(pitch, 90) ?? 2),
        };
    }

    // A copy of x[a..b] with both ends clamped to the array.
    static double[] Slice(double[] x, int a, int b)
    {
        var from = Math.Min(Math.Max(0, a), x.Length);
        // If a is past the end, or b is below a, the result is an empty array.
        var to = Math.Min(Math.Max(from, b), x.Length);
        return x[from..to];
    }

    /// <summary>10 ms loudness series, dBFS.</summary>
    public static double[] DbSeries(float[] y)
    {
        // There is one value per hop plus one. For example, 16000 samples give 101 values.
        var frames = y.Length / Hop + 1;
        var db = new double[frames];
        for (var i = 0; i < frames; i++)
        {
            // Each window runs from one hop before to one hop after i times Hop. It is always
            // divided by two hops, so the shorter windows at either end read quieter.
            var lo = Math.Max(0, i * Hop - Hop);
            var hi = Math.Min(y.Length, i * Hop + Hop);
            var s = 0f;
            for (var k = lo; k < hi; k++) s += y[k] * y[k];
            var rms = Math.Sqrt(s / (2.0 * Hop));
            // Clamping RMS at 1e-5 keeps digital silence at -100 dBFS instead of negative
            // infinity.
            db[i] = 20 * Math.Log10(Math.Max(rms, 1e-5));
        }
        return db;
    }

    /// <summary>Chapters worth grading: the user spoke at least three seconds inside one,
    /// and the clip — capped at nine minutes — holds at least three seconds of audio.</summary>
    public static List<(int N, double Start, double End)> ClipRanges(
        IReadOnlyList<AnalysisChapter> chapters,
        IReadOnlyList<AnalysisTurn> turns,
        int sampleCount)
    {
        var result = new List<(int N, double Start, double End)>();
        foreach (var c in chapters)
        {
            var from = c.Start;
            var to = Math.Min(c.End, c.Start + MaxClipSeconds);
            // Only user speech inside the capped range counts toward the three seconds.
            if (UserSpeechSeconds(from, to, turns) < MinUserSpeechSeconds) continue;
            var a0 = Math.Max(0, (int)(from * SampleRate));
            var a1 = Math.Min(sampleCount, (int)(to * SampleRate));
            // This checks the actual samples available. The returned end is not clamped to
            // sampleCount.
            if (a1 - a0 < 3 * SampleRate) continue;
            result.Add((c.N, from, to));
        }
        return result;
    }

    /// <summary>Cap clip lengths so their total fits under maxSeconds.</summary>
    public static List<(int N, double Start, double End)> FitRanges(
        List<(int N, double Start, double End)> ranges, double maxSeconds)
    {
        var lengths = ranges.Select(r => r.End - r.Start).ToList();
        // Ranges that already fit are returned as the same list instance.
        if (lengths.Sum() <= maxSeconds) return ranges;
        var sorted = lengths.OrderBy(x => x).ToList();
        double remaining = maxSeconds, cap = 0;
        for (var i = 0; i < sorted.Count; i++)
        {
            // Shorter clips keep their full length, and whatever budget is left is shared equally
            // among the rest. For example, lengths 100, 200 and 300 with a maximum of 450 give a
            // cap of 175, so the clips become 100, 175 and 175.
            var share = remaining / (sorted.Count - i);
            if (sorted[i] >= share) { cap = share; break; }
            remaining -= sorted[i];
            cap = sorted[i];
        }
        // Order is preserved; only the ends move, and only downward.
        return ranges.Select(r => (r.N, r.Start, Math.Min(r.End, r.Start + cap))).ToList();
    }

    /// <summary>Drop the longest clips until the base64 total is under the bound.</summary>
    public static List<int> DropToFit(List<VoiceClip> clips, int maxBase64Bytes = MaxBase64Bytes)
    {
        var dropped = new List<int>();
        // Size is measured as the length of the base64 string, summed as a long. The clips list is
        // modified in place.
        while (clips.Count > 0 && clips.Sum(c => (long)c.AudioBase64.Length) > maxBase64Bytes)
        {
            var i = 0;
            for (var k = 0; k < clips.Count; k++)
                if (clips[k].End - clips[k].Start >= clips[i].End - clips[i].Start) i = k;
            // The dropped chapter numbers are returned in the order they were removed.
            dropped.Add(clips[i].Chapter);
            clips.RemoveAt(i);
        }
        return dropped;
    }

    /// <summary>
    /// Each user turn contributes only its overlap with [from, to]. Turns outside the range add 0.
    /// </summary>
    public static double UserSpeechSeconds(double from, double to, IReadOnlyList<AnalysisTurn> turns) =>
        turns.Where(t => t.Speaker == "Me")
            .Sum(t => Math.Max(0, Math.Min(t.End, to) - Math.Max(t.Start, from)));

    /// <summary>
    /// TurnMeasurements counts the matches of this pattern in each turn's text. Case is ignored,
    /// and um+ and uh+ accept any number of repeated final letters.
    /// </summary>
    public static readonly Regex FillerPattern = new(
        @"\b(um+|uh+|erm|hmm|basically|literally|you know|sort of|kind of|i mean|like,)\b",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);
}

/// <summary>Wire contract.</summary>
public sealed class VoiceMeasurements
{
    /// <summary>
    /// Extract never sets Frame, so the JSON reports this value. It must stay equal to
    /// VoiceFeatureExtractor.FrameSeconds.
    /// </summary>
    public const double FrameSeconds = 0.5;

    [JsonPropertyName("floor")] public double Floor { get; set; }
    [JsonPropertyName("has_them_track")] public bool HasThemTrack { get; set; }
    [JsonPropertyName("frame")] public double Frame { get; set; } = FrameSeconds;
    [JsonPropertyName("series")] public VoiceSeries Series { get; set; } = new();
    [JsonPropertyName("baseline")] public VoiceBaseline Baseline { get; set; } = new();
    [JsonPropertyName("turns")] public List<VoiceTurnMeasurement> Turns { get; set; } = new();
}

public sealed class VoiceSeries
{
    /// <summary>
    /// These lists hold one entry per 500 ms frame, with null where no data exists. Pitch is in
    /// semitones relative to the call's median.
    /// </summary>
    [JsonPropertyName("you_db")] public List<double?> YouDb { get; set; } = new();
    [JsonPropertyName("them_db")] public List<double?> ThemDb { get; set; } = new();
    [JsonPropertyName("pitch")] public List<double?> Pitch { get; set; } = new();
    [JsonPropertyName("rate")] public List<int?> Rate { get; set; } = new();
}

public sealed class VoiceBaseline
{
    [JsonPropertyName("rate")] public int Rate { get; set; }
    [JsonPropertyName("fillers_per_min")] public double FillersPerMin { get; set; }
    [JsonPropertyName("db")] public double Db { get; set; }
    [JsonPropertyName("pitch_low")] public double PitchLow { get; set; }
    [JsonPropertyName("pitch_high")] public double PitchHigh { get; set; }
}

public sealed class VoicePause
{
    [JsonPropertyName("at")] public double At { get; set; }
    [JsonPropertyName("seconds")] public double Seconds { get; set; }
}

public sealed class VoiceTurnMeasurement
{
    [JsonPropertyName("id")] public string Id { get; set; } = "";
    [JsonPropertyName("start")] public double Start { get; set; }
    [JsonPropertyName("end")] public double End { get; set; }
    [JsonPropertyName("words")] public int Words { get; set; }
    [JsonPropertyName("seconds")] public double Seconds { get; set; }
    [JsonPropertyName("rate")] public int Rate { get; set; }
    [JsonPropertyName("fillers")] public int Fillers { get; set; }
    [JsonPropertyName("db")] public double Db { get; set; }
    /// <summary>
    /// A null pitch is still written as an explicit null, even under serializer options that drop
    /// nulls.
    /// </summary>
    [JsonPropertyName("pitch"), JsonIgnore(Condition = JsonIgnoreCondition.Never)]
    public double? Pitch { get; set; }
    [JsonPropertyName("pitch_end_slope")] public double PitchEndSlope { get; set; }
    [JsonPropertyName("pauses")] public List<VoicePause> Pauses { get; set; } = new();
    /// <summary>
    /// Latency is written as null when there was no earlier other-side turn, or when that turn
    /// ended 30 s or more before this one started.
    /// </summary>
    [JsonPropertyName("latency"), JsonIgnore(Condition = JsonIgnoreCondition.Never)]
    public double? Latency { get; set; }
    [JsonPropertyName("overlap")] public double Overlap { get; set; }
    [JsonPropertyName("ghost")] public bool Ghost { get; set; }
}

/// <summary>A clip of one chapter and its audio.</summary>
public sealed class VoiceClip
{
    /// <summary>
    /// DropToFit reports dropped clips by this number.
    /// </summary>
    [JsonPropertyName("chapter")] public int Chapter { get; set; }
    [JsonPropertyName("start")] public double Start { get; set; }
    [JsonPropertyName("end")] public double End { get; set; }
    [JsonPropertyName("mimeType")] public string MimeType { get; set; } = "audio/mp4";
    /// <summary>The clip's audio, base64.</summary>
    [JsonPropertyName("audioBase64")] public string AudioBase64 { get; set; } = "";
}
