using System.Diagnostics;

namespace ValbeLix.Audio;

/// A capture tap that stops receiving data raises no error of its own.
/// TimedOut fires on the timer's thread when no data has been noted within the
/// timeout, while NoteData is called from the capture thread, so the timestamp
/// moves through Interlocked.
public sealed class AudioDataWatchdog : IDisposable
{
    private readonly TimeSpan _timeout;
    private readonly Timer _timer;
    private long _lastDataTicks = Stopwatch.GetTimestamp();
    private int _fired;

    public AudioDataWatchdog(TimeSpan timeout)
    {
        _timeout = timeout;
        _timer = new Timer(_ => Check(), null, timeout, TimeSpan.FromSeconds(1));
    }

    public event Action? TimedOut;

    public void NoteData()
    {
        Interlocked.Exchange(ref _lastDataTicks, Stopwatch.GetTimestamp());
        Interlocked.Exchange(ref _fired, 0);
    }

    private void Check()
    {
        var last = Interlocked.Read(ref _lastDataTicks);
        // Stalled only after a full timeout with no data; the first check runs one timeout after
        // construction, then every second.
        if (Stopwatch.GetElapsedTime(last) <= _timeout) return;

        // The flag makes sure only one overlapping timer callback raises the event. The clock is
        // then reset, so while the stall continues the event fires again once per further timeout
        // rather than every second.
        if (Interlocked.CompareExchange(ref _fired, 1, 0) != 0) return;
        Interlocked.Exchange(ref _lastDataTicks, Stopwatch.GetTimestamp());
        Interlocked.Exchange(ref _fired, 0);
        TimedOut?.Invoke();
    }

    public void Dispose() => _timer.Dispose();
}
