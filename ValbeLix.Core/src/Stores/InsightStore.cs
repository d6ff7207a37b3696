/*
 * Caches coaching insights, newest first, and skips a backend request when the last successful
 * fetch is under three minutes old, unless force is set.
 */
using ValbeLix.Core.Backend;
using ValbeLix.Core.Diagnostics;
using ValbeLix.Core.Models;

namespace ValbeLix.Core.Stores;

public sealed class InsightStore
{
    private readonly SupabaseClient _client;
    private readonly object _lock = new();

    private List<CoachingInsight> _insights = new();
    /// <summary>
    /// MinValue makes the first call always fetch.
    /// </summary>
    private DateTimeOffset _lastFetch = DateTimeOffset.MinValue;
    private static readonly TimeSpan FetchDebounce = TimeSpan.FromMinutes(3);

    public IReadOnlyList<CoachingInsight> Insights
    {
        get { lock (_lock) { return _insights.ToList(); } }
    }

    public event System.Action? Changed;

    public InsightStore(SupabaseClient client)
    {
        _client = client;
    }

    public async Task FetchInsightsAsync(bool force = false, CancellationToken ct = default)
    {
        // For example, a fetch at 10:00 makes a call at 10:02 return early, while a call at 10:03
        // fetches again; a failed fetch leaves the stamp unchanged, so the next call retries.
        lock (_lock)
            if (!force && DateTimeOffset.UtcNow - _lastFetch < FetchDebounce) return;
        try
        {
            var result = await _client.SelectAsync<CoachingInsight>(
                "coaching_insights",
                "?select=*&order=created_at.desc", ct).ConfigureAwait(false);
            lock (_lock) { _insights = result; _lastFetch = DateTimeOffset.UtcNow; }
            Changed?.Invoke();
        }
        catch (Exception ex) { ErrorReporter.Capture(ex, "InsightStore.FetchInsightsAsync"); throw; }
    }

    public void Clear()
    {
        // Resetting the stamp makes the next FetchInsightsAsync go to the backend regardless of
        // the debounce.
        lock (_lock) { _insights = new(); _lastFetch = DateTimeOffset.MinValue; }
        Changed?.Invoke();
    }
}
