// Fetcher for the shared google-calendar-events-fetch edge function.
// Windows reads the backend mirror only.
//
// Failure model: a failure is cached and rethrown until its retry time
// passes, and repeated transient failures back off exponentially. Only a 401
// from the function is terminal — it throws `NoCalendarAccessException` so
// the meeting monitor can skip it silently.
using System;
using System.Collections.Generic;
using System.Runtime.ExceptionServices;
using System.Linq;
using System.Net;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using ValbeLix.Core.Backend;
using ValbeLix.Core.Diagnostics;
using ValbeLix.Core.Models;

namespace ValbeLix.Core.Services;

public sealed class NoCalendarAccessException : Exception
{
    public NoCalendarAccessException(string message) : base(message)
    {
    }
}

public sealed class CalendarService
{
    /// <summary>
    /// A cached result is reused for 10 minutes unless force is passed.
    /// </summary>
    private static readonly TimeSpan CacheTtl = TimeSpan.FromMinutes(10);
    private static readonly TimeSpan NoAccessRetryTtl = TimeSpan.FromMinutes(10);
    private static readonly TimeSpan FailureRetryBase = TimeSpan.FromSeconds(60);
    private static readonly TimeSpan FailureRetryMax = TimeSpan.FromMinutes(10);

    private readonly SupabaseClient _client;

    // One lock guards both result caches and the failure-retry state, since
    // record-failure writes must not race cache reads.
    private (List<CalendarEvent> items, DateTimeOffset at)? _todayCache;
    /// <summary>
    /// Only one days value is cached; asking for a different value replaces the entry.
    /// </summary>
    private (List<CalendarEvent> items, DateTimeOffset at, int days)? _upcomingCache;
    private (ExceptionDispatchInfo ex, DateTimeOffset at, TimeSpan ttl)? _lastFailure;
    private int _consecutiveFailures;
    private readonly object _lock = new();

    /// <summary>
    /// Replaceable clock so cache and retry expiry can be driven without waiting.
    /// </summary>
    internal Func<DateTimeOffset> UtcNow { get; set; } = () => DateTimeOffset.UtcNow;

    public CalendarService(SupabaseClient client)
    {
        _client = client;
    }

    /// Cheap fetch of today's events, cached for 10 minutes. Pass force = true
    /// when the user explicitly asks to see their calendar.
    public async Task<List<CalendarEvent>> FetchTodayAsync(bool force = false, CancellationToken ct = default)
    {
        lock (_lock)
        {
            if (!force && _todayCache is { } cache && UtcNow() - cache.at < CacheTtl)
            {
                // A copy is returned so callers can't mutate the cached list.
                return cache.items.ToList();
            }
        }

        var items = await InvokeFetchAsync(
            new Dictionary<string, object?> { ["timezone"] = LocalTimezoneId() },
            force,
            ct).ConfigureAwait(false);

        // Written after the await, so concurrent misses each fetch and the last one wins.
        lock (_lock) { _todayCache = (items, UtcNow()); }
        return items.ToList();
    }

    /// Upcoming events over the next `days` days, cached for 10 minutes per
    /// distinct `days` value.
    public async Task<List<CalendarEvent>> FetchUpcomingAsync(int days = 3, bool force = false, CancellationToken ct = default)
    {
        lock (_lock)
        {
            if (!force && _upcomingCache is { } cache && cache.days == days && UtcNow() - cache.at < CacheTtl)
            {
                return cache.items.ToList();
            }
        }

        var items = await InvokeFetchAsync(
            new Dictionary<string, object?> { ["timezone"] = LocalTimezoneId(), ["days"] = days },
            force,
            ct).ConfigureAwait(false);

        lock (_lock) { _upcomingCache = (items, UtcNow(), days); }
        return items.ToList();
    }

    /// Drops any in-memory cached result, cached failure, and retry state —
    /// used to force a fresh fetch once a calendar source finishes connecting.
    public void ClearCache()
    {
        lock (_lock)
        {
            _todayCache = null;
            _upcomingCache = null;
            _lastFailure = null;
            _consecutiveFailures = 0;
        }
    }

    /// Shared fetch core: handles cached-failure rethrow, normalizes the
    /// backend's two response shapes, records success/failure for backoff.
    /// `force` bypasses a cached failure that has not yet expired.
    private async Task<List<CalendarEvent>> InvokeFetchAsync(
        Dictionary<string, object?> body,
        bool force,
        CancellationToken ct)
    {
        lock (_lock)
        {
            if (!force && _lastFailure is { } failure && UtcNow() - failure.at < failure.ttl)
            {
                // Rethrows the original exception with its stack trace until the failure's retry
                // time passes.
                failure.ex.Throw();
            }
        }

        try
        {
            var element = await _client.InvokeAsync<object, JsonElement>(
                    "google-calendar-events-fetch",
                    body,
                    ct)
                .ConfigureAwait(false);

            JsonElement array;
            if (element.ValueKind == JsonValueKind.Array)
            {
                array = element;
            }
            else if (element.ValueKind == JsonValueKind.Object &&
                     element.TryGetProperty("items", out var items) &&
                     items.ValueKind == JsonValueKind.Array)
            {
                array = items;
            }
            else
            {
                // A default JsonElement has ValueKind Undefined, which the check below turns into
                // an empty list.
                array = default; // Undefined ValueKind — caller falls back to empty.
            }

            var list = array.ValueKind != JsonValueKind.Array
                ? new List<CalendarEvent>()
                : JsonSerializer.Deserialize<List<CalendarEvent>>(array.GetRawText(), SupabaseClient.JsonOptions)
                    ?? new List<CalendarEvent>();

            lock (_lock)
            {
                // Any success ends the backoff, so the next failure starts again at 60 s.
                _lastFailure = null;
                _consecutiveFailures = 0;
            }

            return list;
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (SupabaseHttpException re) when (re.HttpStatusCode == HttpStatusCode.Unauthorized)
        {
            var noAccess = new NoCalendarAccessException(re.Message);
            // A 401 uses a fixed 10-minute retry and does not advance the transient backoff
            // counter.
            RecordFailure(noAccess, NoAccessRetryTtl);
            throw noAccess;
        }
        catch (Exception ex)
        {
            ErrorReporter.Capture(ex, "CalendarService.InvokeFetchAsync");
            RecordFailure(ex, NextTransientTtl());
            throw;
        }
    }

    private void RecordFailure(Exception ex, TimeSpan ttl)
    {
        lock (_lock)
        {
            _lastFailure = (ExceptionDispatchInfo.Capture(ex), UtcNow(), ttl);
        }
    }

    private TimeSpan NextTransientTtl()
    {
        lock (_lock)
        {
            // Delay doubles per consecutive failure: 60 s, 120 s, 240 s, 480 s, then capped at 10
            // minutes; the exponent is capped at 10 as well.
            var delay = FailureRetryBase * Math.Pow(2, Math.Min(_consecutiveFailures, 10));
            _consecutiveFailures += 1;
            return delay < FailureRetryMax ? delay : FailureRetryMax;
        }
    }

    public static string LocalTimezoneId()
    {
        var tz = TimeZoneInfo.Local;
        if (tz.HasIanaId) return tz.Id;
        // Windows zone ids are converted to IANA where possible; otherwise the Windows id is sent
        // as is.
        return TimeZoneInfo.TryConvertWindowsIdToIanaId(tz.Id, out var iana) ? iana : tz.Id;
    }
}
