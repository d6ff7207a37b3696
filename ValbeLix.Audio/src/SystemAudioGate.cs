using System.Diagnostics;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;
using ValbeLix.Core.Diagnostics;
using ValbeLix.Core.Models;

namespace ValbeLix.Audio;

/// <summary>
/// Tracks whether the system audio stream is active (something is playing through
/// the default speakers). Hysteresis keeps brief pauses inside a call — a moment of
/// silence between sentences — from toggling the state and punching holes in a transcript.
/// </summary>
public sealed class SystemAudioGate
{
    /// <summary>
    /// Activation needs a higher level than deactivation. Levels between 0.0006 and 0.0010 leave
    /// the state unchanged.
    /// </summary>
    public const float ActivateRms = 0.0010f;
    public const float DeactivateRms = 0.0006f;
    public static readonly TimeSpan HoldTime = TimeSpan.FromSeconds(0.8);

    private bool _active;
    private readonly Stopwatch _sinceLastLoud = Stopwatch.StartNew();
    private readonly object _lock = new();

    /// <summary>
    /// Read under the lock: Update is called from the NAudio data thread while other
    /// threads poll the state.
    /// </summary>
    public bool IsActive { get { lock (_lock) return _active; } }

    public void Update(float rms)
    {
        lock (_lock)
        {
            if (rms > ActivateRms)
            {
                _active = true;
                _sinceLastLoud.Restart();
                return;
            }

            // Turning off needs both a level below 0.0006 and 0.8 s since the last level above
            // 0.0010. Levels between the thresholds do not restart the hold timer here.
            if (_active && rms < DeactivateRms && _sinceLastLoud.Elapsed > HoldTime)
            {
                _active = false;
            }
        }
    }

    /// <summary>
    /// Scan a recorded system-audio WAV and return the time ranges (seconds from the start
    /// of the file) during which the same gate considers the stream active: a range opens
    /// on a loud 4096-frame window and closes once the level has stayed below the
    /// deactivate threshold for the full hold time. A trailing open range — audio still
    /// playing at the end of the recording — extends to the end of the file. An unreadable
    /// or empty file yields no ranges.
    /// </summary>
    public static List<TimeRange> ActiveIntervals(string wavPath)
    {
        try
        {
            if (!File.Exists(wavPath)) return new List<TimeRange>();
            using var reader = new AudioFileReader(wavPath);
            return ActiveIntervals(reader);
        }
        catch (Exception ex)
        {
            ErrorReporter.Capture(ex, "SystemAudioGate.ActiveIntervals");
            return new List<TimeRange>();
        }
    }

    /// <summary>
    /// Testable core of <see cref="ActiveIntervals(string)"/>: the same gate math over any
    /// sample provider, timestamps in seconds from the start of the stream. The provider is
    /// read in interleaved buffers; boundaries are positions in that stream.
    /// </summary>
    public static List<TimeRange> ActiveIntervals(ISampleProvider source)
    {
        var sampleRate = source.WaveFormat.SampleRate;
        var channels = source.WaveFormat.Channels;
        if (sampleRate <= 0 || channels <= 0) return new List<TimeRange>();

        const int bufferSamples = 4096;
        // One window is 4096 frames across all channels, about 85 ms at 48 kHz.
        var buffer = new float[bufferSamples * channels];
        var holdSeconds = HoldTime.TotalSeconds;
        var ranges = new List<TimeRange>();

        var active = false;
        var openStart = 0.0;    // seconds where the current open range began
        var lastLoudEnd = 0.0;  // seconds just after the last loud window
        var position = 0.0;     // seconds of the stream already consumed

        int read;
        while ((read = source.Read(buffer, 0, buffer.Length)) > 0)
        {
            // A read shorter than one frame carries no full frame; stop there.
            var frames = read / channels;
            if (frames == 0) break;

            var windowEnd = position + frames / (double)sampleRate;
            double sumSquares = 0;
            for (var i = 0; i < read; i++) sumSquares += buffer[i] * buffer[i];
            // RMS is taken over every interleaved sample, so all channels count equally.
            var rms = (float)Math.Sqrt(sumSquares / read);

            if (!active)
            {
                if (rms > ActivateRms)
                {
                    active = true;
                    openStart = position;
                    lastLoudEnd = windowEnd;
                }
            }
            else if (rms > DeactivateRms)
            {
                // In this scan, a level above the lower threshold counts as loud while a range is
                // open.
                lastLoudEnd = windowEnd;
            }
            else if (windowEnd - lastLoudEnd >= holdSeconds)
            {
                // hold elapsed: the same gate would have deactivated here, so close
                // one hold time after the last loud window
                ranges.Add(new TimeRange(openStart, lastLoudEnd + holdSeconds));
                active = false;
            }

            position = windowEnd;
        }

        // still active at EOF: the range extends to the end of the stream
        if (active) ranges.Add(new TimeRange(openStart, position));
        return ranges;
    }

    /// <summary>
    /// Shift stream-local gate intervals by a clock offset, so intervals measured from
    /// the start of the system audio WAV land on the consumer's transcript timeline.
    /// </summary>
    public static List<TimeRange> Shifted(IEnumerable<TimeRange> intervals, double offsetSeconds)
        => intervals.Select(range => range.Shifted(offsetSeconds)).ToList();
}
