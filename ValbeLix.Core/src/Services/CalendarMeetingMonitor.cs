// Watches the host's CalendarService and fires MeetingStarting once when an
// event's start lands inside the [-5 min, +20 s] window. The upper bound
// stays below the 30 s poll interval, so a single poll can't cross the whole
// window in one tick and miss the event entirely. Deduped against repeat
// polls by Models.CalendarEvent.Id.
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using ValbeLix.Core.Diagnostics;
using ValbeLix.Core.Models;

namespace ValbeLix.Core.Services;

public sealed class CalendarMeetingMonitor : IDisposable
{
    public static readonly TimeSpan PollInterval = TimeSpan.FromSeconds(30);
    public const double FireWindowStartSeconds = -300;
    /// <summary>
    /// Fires from 5 minutes after start up to 20 s before it; an event 30 s away is picked up on
    /// the next poll.
    /// </summary>
    public const double FireWindowEndSeconds = 20;

    /// <summary>
    /// Ids stay recorded until Stop, so an event fires at most once per Start/Stop cycle.
    /// </summary>
    private readonly HashSet<string> _firedEventIds = new();
    private readonly object _lock = new();
    private readonly Func<CancellationToken, Task<List<CalendarEvent>>> _fetchToday;
    private Timer? _timer;
    private CancellationTokenSource? _cts;
    private int _polling;

    public event Action<CalendarEvent>? MeetingStarting;

    public bool IsRunning
    {
        get { lock (_lock) return _timer != null; }
    }

    public CalendarMeetingMonitor(Func<CancellationToken, Task<List<CalendarEvent>>> fetchToday)
    {
        _fetchToday = fetchToday;
    }

    public void Start()
    {
        lock (_lock)
        {
            if (_timer != null) return;
            _cts = new CancellationTokenSource();
            // Due time zero runs the first poll immediately on Start.
            _timer = new Timer(_ => _ = PollSafeAsync(), null, TimeSpan.Zero, PollInterval);
        }
    }

    public void Stop()
    {
        lock (_lock)
        {
            _timer?.Dispose();
            _timer = null;
            _cts?.Cancel();
            _cts = null;
            // Clearing here means a restart can fire again for a meeting already in the window.
            _firedEventIds.Clear();
        }
    }

    private async Task PollSafeAsync()
    {
        // A still-running poll means the backend call is slower than the
        // 30s interval — overlapping calls would race _firedEventIds and
        // double-fire. Drop this tick rather than queue it.
        if (Interlocked.Exchange(ref _polling, 1) == 1) return;

        try
        {
            CancellationToken ct;
            lock (_lock)
            {
                // Stop ran between the tick and here; the poll does nothing.
                if (_cts == null) return;
                ct = _cts.Token;
            }

            List<CalendarEvent> events;
            try
            {
                events = await _fetchToday(ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException) { return; }
            catch (NoCalendarAccessException) { return; }
            catch (Exception ex)
            {
                ErrorReporter.Capture(ex, "CalendarMeetingMonitor.PollSafeAsync");
                return;
            }

            var now = DateTimeOffset.Now;
            foreach (var ev in events)
            {
                if (ev.IsAllDay) continue;
                // Events without a start time cannot be placed in the window and are skipped.
                if (ev.StartDate is not { } start) continue;
                // Positive when the start is still ahead; e.g. start 15 s from now gives 15,
                // inside the window.
                var delta = (start - now).TotalSeconds;
                if (delta < FireWindowStartSeconds || delta > FireWindowEndSeconds) continue;

                bool fire;
                lock (_lock)
                {
                    // Add returns false for an already-fired id, which gives the dedupe.
                    fire = _firedEventIds.Add(ev.Id);
                }

                if (fire)
                {
                    // A throwing handler must not stop the remaining events.
                    try
                    {
                        MeetingStarting?.Invoke(ev);
                    }
                    catch (Exception ex)
                    {
                        ErrorReporter.Capture(ex, "CalendarMeetingMonitor.MeetingStarting");
                    }
                }
            }
        }
        finally
        {
            Interlocked.Exchange(ref _polling, 0);
        }
    }

    public void Dispose() => Stop();
}
