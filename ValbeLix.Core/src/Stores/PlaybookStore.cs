/*
 * Caches the single active playbook row and refetches it at most every two minutes unless forced.
 * FetchAsync clears the error and raises Changed before querying, then always clears IsLoading,
 * sets HasLoaded and raises Changed again, storing failures in ErrorMessage instead of throwing.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using ValbeLix.Core.Backend;
using ValbeLix.Core.Diagnostics;
using ValbeLix.Core.Models;

namespace ValbeLix.Core.Stores;

public sealed class PlaybookStore
{
    private SupabaseClient _client;

    private readonly object _lock;
    private DateTimeOffset? _lastFetchedAt;
    private Playbook? _activePlaybook;

    public PlaybookStore(SupabaseClient client)
    {
        _client = client;
        _lock = new object();
    }

    public Playbook? ActivePlaybook
    {
        get { lock (_lock) return _activePlaybook; }
    }

    public bool IsLoading { get; private set; }
    public bool HasLoaded { get; private set; }
    public string? ErrorMessage { get; private set; }

    public event Action? Changed;

    public async Task FetchAsync(bool force = false, CancellationToken ct = default)
    {
        lock (_lock)
        {
            // Skips only when a playbook is cached and was fetched under two minutes ago; a null
            // result refetches on every call.
            if (!force && _lastFetchedAt is { } last && DateTimeOffset.UtcNow - last < TimeSpan.FromMinutes(2) && _activePlaybook != null)
                return;
            // Loading is shown only when nothing is cached, so refreshing an existing playbook
            // keeps it on screen.
            IsLoading = _activePlaybook == null;
            ErrorMessage = null;
        }
        Changed?.Invoke();

        try
        {
            var rows = await _client.SelectAsync<Playbook>(
                "playbooks",
                "?select=id,goal_id,kind,title,status,anchor_type,anchor_at,activated_at,target_end_at,next_check_in_at,program,program_state,canonical_conversation_id,program_version,state_version,created_at,updated_at&status=eq.active&limit=1",
                ct).ConfigureAwait(false);
            lock (_lock)
            {
                // No active row stores null, which also turns off the debounce.
                _activePlaybook = rows.FirstOrDefault();
                _lastFetchedAt = DateTimeOffset.UtcNow;
            }
        }
        catch (Exception ex)
        {
            ErrorReporter.Capture(ex, "PlaybookStore.FetchAsync");
            // Failures, cancellation included, are swallowed here; the previous playbook stays and
            // the message is exposed.
            lock (_lock) ErrorMessage = ex.Message;
        }
        finally
        {
            // HasLoaded becomes true even after a failed fetch.
            lock (_lock) { IsLoading = false; HasLoaded = true; }
            Changed?.Invoke();
        }
    }

    public void Clear()
    {
        lock (_lock)
        {
            _activePlaybook = null;
            _lastFetchedAt = null;
            IsLoading = false;
            HasLoaded = false;
            ErrorMessage = null;
        }
        Changed?.Invoke();
    }
}
