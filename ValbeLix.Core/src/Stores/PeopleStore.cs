/*
 * Keeps the signed-in user's people in a list guarded by one lock, loaded from the "people" table
 * and ordered by display name. Fetches are skipped within three minutes of the last one unless
 * forced, and an empty table swaps in demo people. Creating a person upserts it, reads it back and
 * merges it into the list, dropping any demo list first. Insight edits bump a version and write it
 * to the backend, or change the cached object directly for demo ids. Every state change raises
 * Changed after the lock is released, and Clear resets the list and the debounce.
 */
using ValbeLix.Core.Backend;
using ValbeLix.Core.Demo;
using ValbeLix.Core.Diagnostics;
using ValbeLix.Core.Models;
using ValbeLix.Core.Services;

namespace ValbeLix.Core.Stores;

/// <summary>
/// Cache of the user's people. Fetches are debounced, and an account without people
/// is shown demo data instead.
/// </summary>
public sealed class PeopleStore
{
    static readonly TimeSpan FetchDebounce = TimeSpan.FromMinutes(3);

    readonly object _lock = new();
    private readonly SupabaseClient _client;
    List<Person> _people = [];
    DateTimeOffset _lastFetch = DateTimeOffset.MinValue;
    bool _isShowingDemoData;

    public PeopleStore(SupabaseClient client) => _client = client;

    /// <summary>
    /// Returns a copy, so callers can enumerate it while fetches replace or sort the underlying
    /// list.
    /// </summary>
    public IReadOnlyList<Person> People { get { lock (_lock) return [.. _people]; } }
    public bool IsShowingDemoData { get { lock (_lock) return _isShowingDemoData; } }

    public event Action? Changed;

    public async Task FetchPeopleAsync(bool force = false, CancellationToken ct = default)
    {
        // The lock is released before the network call, so two callers can both pass this check
        // and fetch. With a fetch two minutes ago and force false, this returns at once; the
        // starting MinValue lets the first call through.
        lock (_lock) { if (!force && DateTimeOffset.UtcNow - _lastFetch < FetchDebounce) return; }
        try
        {
            var people = await _client.SelectAsync<Person>(
                "people", "?select=*&order=display_name.asc", ct).ConfigureAwait(false);
            lock (_lock)
            {
                if (people.Count == 0)
                {
                    // Demo people are loaded only on the first empty result, so later empty
                    // fetches keep the same list and any in-memory demo edits.
                    if (!_isShowingDemoData) _people = DemoData.People();
                    _isShowingDemoData = true;
                }
                else
                {
                    _people = people;
                    _isShowingDemoData = false;
                }
                _lastFetch = DateTimeOffset.UtcNow;
            }
            Changed?.Invoke();
        }
        catch (Exception ex)
        {
            // On failure _lastFetch is not updated, so the next call is not debounced and retries.
            ErrorReporter.Capture(ex, "PeopleStore.FetchPeopleAsync");
            throw;
        }
    }

    public Person? FindByCanonicalId(string canonicalId)
    {
        var key = canonicalId.Trim().ToLowerInvariant();
        lock (_lock) return _people.FirstOrDefault(p => p.CanonicalId == key);
    }

    /// <summary>
    /// Returns the existing person for <paramref name="email"/>, or creates one.
    /// Insert via UPSERT on (user_id, canonical_id): the unique index makes this
    /// idempotent under the meeting-analyze and screenshot-silence races.
    /// </summary>
    public async Task<Person?> CreatePersonAsync(string name, string email, CancellationToken ct = default)
    {
        var displayName = name.Trim();
        var canonical = PeopleMatcher.ExtractEmail(email);
        // A blank name or an email with no extractable address returns null rather than throwing.
        if (displayName.Length == 0 || canonical == null) return null;

        lock (_lock)
        {
            // Demo people never count as a match, so while demo data is shown the person is always
            // created on the backend.
            if (!_isShowingDemoData)
            {
                var existing = _people.FirstOrDefault(p => p.CanonicalId == canonical);
                if (existing != null) return existing;
            }
        }

        // This throw sits outside the try, so a missing session is not reported.
        var session = _client.Session ?? throw new InvalidOperationException("Not signed in");
        var row = new Dictionary<string, object?>
        {
            ["user_id"] = session.UserId,
            ["canonical_id"] = canonical,
            ["display_name"] = displayName,
            ["aliases"] = new[] { displayName, canonical },
        };
        try
        {
            await _client.UpsertAsync("people", new[] { row }, "user_id,canonical_id", ct: ct).ConfigureAwait(false);
            // The canonical id is escaped so characters such as '+' in an address survive the
            // query string.
            var fresh = await _client.SelectAsync<Person>(
                "people", $"?select=*&canonical_id=eq.{Uri.EscapeDataString(canonical)}&limit=1", ct).ConfigureAwait(false);
            var person = fresh.FirstOrDefault()
                ?? throw new InvalidOperationException("people upsert left no row to read back");

            lock (_lock)
            {
                // The first real person replaces the demo list outright rather than mixing with
                // it.
                if (_isShowingDemoData)
                {
                    _people = [];
                    _isShowingDemoData = false;
                }
                var index = _people.FindIndex(p => p.Id == person.Id);
                if (index >= 0) _people[index] = person;
                else _people.Add(person);
                // Re-sorts case-insensitively by display name, falling back to canonical id when
                // the name is null.
                _people.Sort((a, b) => string.Compare(a.DisplayName ?? a.CanonicalId,
                    b.DisplayName ?? b.CanonicalId, StringComparison.CurrentCultureIgnoreCase));
                _lastFetch = DateTimeOffset.MinValue; // next fetch is authoritative
            }
            Changed?.Invoke();
            return person;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            ErrorReporter.Capture(ex, "PeopleStore.CreatePersonAsync");
            throw;
        }
    }

    /// <summary>
    /// Saves the coach's durable notes. <paramref name="insightsMarkdown"/> is the fully
    /// assembled sheet (generated part + preserved coach section), so the callers never
    /// coordinate over which sections they may touch.
    /// </summary>
    public async Task UpdateInsightsAsync(Guid personId, string? summary, string insightsMarkdown,
        CancellationToken ct = default)
    {
        Person? original;
        lock (_lock) original = _people.FirstOrDefault(p => p.Id == personId);
        // A cached Version of 4 sends 5; a person missing from the cache sends 1.
        var version = (original?.Version ?? 0) + 1;

        if (DemoData.IsDemo(personId))
        {
            // A demo id absent from the cache has nothing to edit, so this returns without raising
            // Changed.
            if (original == null) return;
            lock (_lock)
            {
                // Demo edits change the cached object in place, so holders of that instance see
                // them too.
                original.Summary = summary;
                original.InsightsMarkdown = insightsMarkdown;
                original.Version = version;
            }
            Changed?.Invoke();
            return;
        }

        var update = new Dictionary<string, object?>
        {
            ["summary"] = summary,
            ["insights_markdown"] = insightsMarkdown,
            ["version"] = version,
        };
        var rows = await _client.UpdateAsync<Person>("people", $"?id=eq.{personId}", update, ct).ConfigureAwait(false);
        // The cache changes only when the backend returns a row for a person already in the list;
        // otherwise Changed is not raised.
        if (rows.FirstOrDefault() is { } row)
        {
            lock (_lock)
            {
                var index = _people.FindIndex(p => p.Id == row.Id);
                if (index >= 0) _people[index] = row;
            }
            Changed?.Invoke();
        }
    }

    /// <summary>
    /// Resetting _lastFetch makes the next fetch run without waiting out the debounce.
    /// </summary>
    public void Clear() { lock (_lock) { _people = []; _isShowingDemoData = false; _lastFetch = DateTimeOffset.MinValue; } Changed?.Invoke(); }
}
