using System.Diagnostics;

namespace ValbeLix.Audio;

/// A microphone that has muted leaves behind pure zeros with no error raised.
/// Ten consecutive silent seconds trips the watchdog once until sound returns.
public sealed class MicSilenceWatchdog
{
    private static readonly TimeSpan Window = TimeSpan.FromSeconds(10);

    public const float SilenceThreshold = 0.0001f;

    private readonly Stopwatch _silentFor = new();
    private bool _tripped;

    public event Action? Tripped;

    /// <summary>
    /// Expects the peak absolute sample of one buffer. Any buffer at or above the threshold resets
    /// the silence clock and re-arms the trip.
    /// </summary>
    public void Check(float maxAbsSample)
    {
        if (maxAbsSample >= SilenceThreshold)
        {
            _silentFor.Reset();
            _tripped = false;
            return;
        }

        if (!_silentFor.IsRunning)
        {
            _silentFor.Start();
        }

        // Fires at most once per silent stretch, no sooner than ten seconds after the first silent
        // buffer.
        if (!_tripped && _silentFor.Elapsed > Window)
        {
            _tripped = true;
            Tripped?.Invoke();
        }
    }
}
