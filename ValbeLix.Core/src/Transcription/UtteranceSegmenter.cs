using System;
using System.Collections.Generic;

namespace ValbeLix.Core.Transcription;

/// <summary>A span of captured audio ready to send, with its offset on the capture timeline.</summary>
public sealed record Utterance(float[] Samples, double OffsetSeconds, bool IsTentative);

/// <summary>
/// Decides where an utterance starts, where it ends, and when to send a partial of it.
///
/// Whole utterances preserve context for transcription while still allowing in-progress
/// text every few seconds while a person keeps speaking.
///
/// The voice-activity gate is thresholded against the measured silence floor of the recent
/// audio rather than a fixed level alone.
/// </summary>
public sealed class UtteranceSegmenter
{
    /// <summary>
    /// Analysis runs on fixed 50 ms frames of interleaved samples, so one frame holds rate *
    /// channels * 0.05 values.
    /// </summary>
    private const double FrameSeconds = 0.05;
    private const int StartFrames = 2;

    private readonly int _rate;
    private readonly int _channels;
    private readonly int _frameLength;
    private long _heldStart;          // absolute offset of _held[0]
    private long _analyzed;           // absolute offset fully through the analyzer
    private readonly List<float> _incoming = new();
    private readonly List<float> _held = new();
    private readonly object _lock = new();

    /// <summary>Silence that ends an utterance.</summary>
    public static readonly TimeSpan MinSilence = TimeSpan.FromSeconds(0.7);
    public static readonly TimeSpan MinSpeech = TimeSpan.FromSeconds(0.15);
    public static readonly TimeSpan Lead = TimeSpan.FromSeconds(0.4);
    public static readonly TimeSpan Tail = TimeSpan.FromSeconds(0.15);
    public static readonly TimeSpan IdleKeep = TimeSpan.FromSeconds(1.5);
    public static readonly TimeSpan InterimEvery = TimeSpan.FromSeconds(5);
    public static readonly TimeSpan MaxUtterance = TimeSpan.FromSeconds(45);
    public static readonly TimeSpan CapSearch = TimeSpan.FromSeconds(10);
    public static readonly TimeSpan MinEmit = TimeSpan.FromSeconds(1.2);

    /// <summary>How far back the silence-floor estimate reaches.</summary>
    public static readonly TimeSpan FloorWindow = TimeSpan.FromSeconds(3);

    public static readonly TimeSpan FloorWarmup = TimeSpan.FromSeconds(1);

    /// <summary>Lowest level a frame must exceed to count as voiced; the only threshold
    /// until the silence floor has been measured.</summary>
    public const float AbsoluteFloor = 0.0025f;

    /// <summary>Voiced must be this many times the measured silence floor.</summary>
    public const float FloorRatio = 3.5f;

    /// <summary>Highest value the measured silence floor may take, so sustained loud background
    /// cannot raise the threshold without bound.</summary>
    public const float FloorCap = 0.005f;

    /// <summary>
    /// Ring buffer of 60 recent frame levels (3 s / 0.05 s); the floor is their minimum.
    /// </summary>
    private readonly float[] _recentRms = new float[(int)(FloorWindow.TotalSeconds / FrameSeconds)];
    private int _recentCount, _recentNext;
    private float _noiseFloor;
    private bool _floorReady;
    /// <summary>
    /// Twenty ungated frames (1 s) must be seen before the measured floor replaces AbsoluteFloor.
    /// </summary>
    private readonly int _warmupFrames = (int)(FloorWarmup.TotalSeconds / FrameSeconds);

    public UtteranceSegmenter(int sampleRate, int channels)
    {
        _rate = sampleRate;
        _channels = channels;
        _frameLength = (int)(sampleRate * channels * FrameSeconds);
    }

    public int SampleRate => _rate;
    public int Channels => _channels;

    /// <summary>
    /// Marks a span of audio as absent, so samples appended afterwards keep their place on the
    /// timeline.
    ///
    /// The span is marked as gated: it never counts toward the silence floor and is uploaded
    /// as plain silence.
    /// </summary>
    public void AppendSilence(int count)
    {
        lock (_lock)
            for (int i = 0; i < count; i++)
                _incoming.Add(GatedSample);
    }

    public void Append(float[] samples, int count)
    {
        lock (_lock)
            for (int i = 0; i < count; i++)
                _incoming.Add(samples[i]);
    }

    // Samples of dead air carry this sentinel value.
    private const float GatedSample = -2f;

    /// <returns>The RMS of a frame, and whether it is dead air (gated).</returns>
    private static (float Level, bool Gated) Rms(List<float> samples, int start, int count)
    {
        double sum = 0;
        bool gated = false;
        for (int i = start; i < start + count; i++)
        {
            var v = samples[i];
            if (v == GatedSample) { gated = true; continue; }
            sum += v * v;
        }
        // One sentinel sample marks the whole frame gated with level 0, so it is never loud and
        // never feeds the floor.
        return gated ? (0, true) : ((float)Math.Sqrt(sum / count), false);
    }

    /// <summary>Returns any utterances ready since the last call.</summary>
    public List<Utterance> Poll(bool flush = false)
    {
        float[] incoming;
        lock (_lock)
        {
            incoming = _incoming.ToArray();
            _incoming.Clear();
        }
        if (incoming.Length > 0) _held.AddRange(incoming);

        var ready = new List<Utterance>();
        // Offsets are absolute sample counts; the loop analyzes only whole frames, leaving any
        // remainder in _held for the next poll.
        while (_heldStart + _held.Count - _analyzed >= _frameLength)
        {
            int start = (int)(_analyzed - _heldStart);
            var (rms, gated) = Rms(_held, start, _frameLength);
            var at = _analyzed;
            _analyzed += _frameLength;
            Step(rms, gated, at, ready);
        }

        // On flush, an open utterance is sent up to the end of the held audio rather than
        // discarded.
        if (flush && _openStart is { } flushing)
        {
            long flushEnd = _heldStart + _held.Count;
            // An open utterance with under 0.15 s of loud frames is dropped on flush rather than
            // sent.
            if (_speechFrames * _frameLength >= Seconds(MinSpeech))
                ready.Add(Cut(flushing, flushEnd, tentative: false));
            _openStart = null;
            _speechFrames = 0;
            _openFrames.Clear();
        }
        // Audio before an open utterance, or older than IdleKeep before the analyzer, is trimmed;
        // keeping IdleKeep lets a new utterance reach back Lead (0.4 s) into held audio.
        long from = _openStart ?? Math.Max(_heldStart, _analyzed - Seconds(IdleKeep));
        if (from > _heldStart)
        {
            _held.RemoveRange(0, (int)Math.Min(from - _heldStart, _held.Count));
            _heldStart = from;
        }
        return ready;
    }

    private long? _openStart;
    private long _speechFrames;
    private long _lastSpeechEnd = -1;
    private long _lastInterimAt;
    private float _openMaxRms;
    private int _loudRun;

    private void Step(float rms, bool gated, long frameStart, List<Utterance> ready)
    {
        long frameEnd = frameStart + _frameLength;

        // The threshold is computed before this frame updates the floor, so a frame never lowers
        // its own bar.
        float threshold = _floorReady
            ? Math.Max(AbsoluteFloor, _noiseFloor * FloorRatio)
            : AbsoluteFloor;
        bool loud = rms > threshold;
        // Dead air never counts toward the floor: a gated frame is artificial silence.
        if (!gated)
        {
            // Track the quietest recent level as the silence floor.
            _recentRms[_recentNext] = rms;
            _recentNext = (_recentNext + 1) % _recentRms.Length;
            if (_recentCount < _recentRms.Length) _recentCount++;
            float quietest = float.MaxValue;
            for (int i = 0; i < _recentCount; i++) quietest = Math.Min(quietest, _recentRms[i]);
            // Capped so a loud environment cannot push the voiced threshold above 0.005 * 3.5.
            _noiseFloor = Math.Min(FloorCap, quietest);

            if (!_floorReady && _recentCount >= _warmupFrames)
            {
                _floorReady = true;
                // A window that opened against the fixed floor alone is discarded when the
                // measured floor says it was only background at its loudest.
                if (_openStart is { } floored && _openMaxRms <= Math.Max(AbsoluteFloor, _noiseFloor * FloorRatio))
                {
                    _openStart = null;
                    _speechFrames = 0;
                    _loudRun = 0;
                    _openFrames.Clear();
                    return;
                }
            }
        }

        if (loud)
        {
            _loudRun++;
            _lastSpeechEnd = frameEnd;
            if (_openStart is null && _loudRun >= StartFrames)
            {
                // Anchored to the first frame of the loud run, then widened by Lead.
                long runStart = frameEnd - StartFrames * _frameLength;
                // Clamped to _heldStart because audio before it has already been trimmed.
                _openStart = Math.Max(_heldStart, runStart - Seconds(Lead));
                _lastInterimAt = _openStart.Value;
                _speechFrames = StartFrames;
                _openMaxRms = rms;
            }
            else if (_openStart is not null)
            {
                _speechFrames++;
                _openMaxRms = Math.Max(_openMaxRms, rms);
            }
        }
        else
        {
            _loudRun = 0;
        }

        if (_openStart is not { } start) return;

        // Candidate cut points: only frames of this utterance within the last CapSearch.
        _openFrames.Add((frameStart, rms));
        while (_openFrames.Count > 0 && frameEnd - _openFrames[0].Frame > Seconds(CapSearch))
            _openFrames.RemoveAt(0);

        // The silence clock runs from the end of the last loud frame, so 0.7 s of quiet frames
        // ends the utterance.
        if (!loud && frameEnd - _lastSpeechEnd >= Seconds(MinSilence))
        {
            if (_speechFrames * _frameLength >= Seconds(MinSpeech))
                ready.Add(Cut(start, Math.Min(_lastSpeechEnd + Seconds(Tail), frameEnd), false));
            _openStart = null; _speechFrames = 0;
            _openFrames.Clear();
            return;
        }

        // Forced cut at 45 s keeps any single upload bounded during continuous speech.
        if (frameEnd - start >= Seconds(MaxUtterance))
        {
            // Cut at the quietest recent moment rather than mid-word.
            long at = frameEnd;
            float quietest = float.MaxValue;
            foreach (var f in _openFrames)
                if (f.Frame - start >= Seconds(MinEmit) && f.Rms < quietest)
                {
                    quietest = f.Rms;
                    at = f.Frame;
                }
            ready.Add(Cut(start, at, false));
            // The next utterance starts exactly at the cut with no Lead, so consecutive forced
            // pieces do not overlap.
            _openStart = at;
            _lastInterimAt = frameEnd;
            _openFrames.RemoveAll(f => f.Frame < at);
            // Counts only surviving candidate frames, loud or not, as speech for the continued
            // utterance.
            _speechFrames = _openFrames.Count;
            return;
        }

        // Tentative partials resend the whole utterance so far, from its start, every 5 s.
        if (frameEnd - _lastInterimAt >= Seconds(InterimEvery))
        {
            _lastInterimAt = frameEnd;
            ready.Add(Cut(start, frameEnd, tentative: true));
        }
    }

    private readonly List<(long Frame, float Rms)> _openFrames = new();

    private Utterance Cut(long from, long to, bool tentative)
    {
        int offset = (int)Math.Max(from - _heldStart, 0);
        // Clamped to what is held, so a cut past the buffered end copies only available samples.
        int count = Math.Max((int)Math.Min(to - _heldStart, _held.Count) - offset, 0);
        // Short utterances are padded with silence to at least MinEmit.
        int minimum = (int)Seconds(MinEmit);
        var audio = new float[Math.Max(count, minimum)];
        _held.CopyTo(offset, audio, 0, count);

        // Dead air is uploaded as plain silence, never as the sentinel value.
        for (int i = 0; i < count; i++)
            if (audio[i] == GatedSample) audio[i] = 0;

        // Offset is in seconds on the capture timeline; dividing by rate * channels converts an
        // interleaved sample index, e.g. 96000 at 48000 Hz stereo is 1.0 s.
        return new Utterance(audio, (double)from / (_rate * _channels), tentative);
    }

    private long Seconds(TimeSpan time) => (long)(time.TotalSeconds * _rate * _channels);
}
