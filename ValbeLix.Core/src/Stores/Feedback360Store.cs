/*
 * Keeps an in-memory, newest-first list of 360-feedback cycles, each with its participants, and
 * mirrors changes made through the backend client. Every mutating method calls the backend first
 * and changes the cache only after that call returns. The cache is changed under _lock, and
 * Changed is then raised outside the lock. FetchCyclesAsync and Clear replace the whole list,
 * while the other methods patch it in place. Readers get a snapshot copy through Cycles.
 */
using ValbeLix.Core.Backend;
using ValbeLix.Core.Diagnostics;
using ValbeLix.Core.Models;

namespace ValbeLix.Core.Stores;

public sealed class Feedback360Store
{
    private readonly SupabaseClient _client;
    /// <summary>
    /// Guards _cycles and the Participants lists of the cached cycles.
    /// </summary>
    private readonly object _lock = new();

    private List<Feedback360Cycle> _cycles = new();

    public IReadOnlyList<Feedback360Cycle> Cycles
    {
        // Copies the list so callers can enumerate while another thread mutates it; the cycle
        // objects inside are shared with the cache.
        get { lock (_lock) { return _cycles.ToList(); } }
    }

    /// <summary>
    /// Because the awaits use ConfigureAwait(false), handlers may run on a thread-pool thread
    /// rather than the caller's context.
    /// </summary>
    public event System.Action? Changed;

    public Feedback360Store(SupabaseClient client)
    {
        _client = client;
    }

    public async Task FetchCyclesAsync(CancellationToken ct = default)
    {
        try
        {
            // The select embeds each cycle's participant rows and keeps only the 20 most recently
            // created cycles.
            var result = await _client.SelectAsync<Feedback360Cycle>(
                "feedback_360_cycles",
                "?select=*,feedback_360_participants(*)&order=created_at.desc&limit=20", ct)
                .ConfigureAwait(false);

            // If the request throws, the error is reported and rethrown, and the cached list stays
            // unchanged.
            lock (_lock) { _cycles = result; }
            Changed?.Invoke();
        }
        catch (Exception ex) { ErrorReporter.Capture(ex, "Feedback360Store.FetchCyclesAsync"); throw; }
    }

    public async Task<Feedback360Cycle> CreateCycleAsync(
        string title, string? description = null,
        DateTimeOffset? feedbackDueAt = null,
        CancellationToken ct = default)
    {
        // Requires a signed-in session, because the new row is owned by session.UserId.
        var session = _client.Session ?? throw new InvalidOperationException("Not signed in");
        var rows = await _client.InsertAsync<Feedback360Cycle>("feedback_360_cycles", new Dictionary<string, object?>
        {
            ["user_id"] = session.UserId,
            ["title"] = title,
            ["description"] = description,
            ["status"] = "draft",
            ["feedback_due_at"] = feedbackDueAt?.ToString("o")
        }, ct).ConfigureAwait(false);

        var cycle = rows.FirstOrDefault() ?? throw new InvalidOperationException("feedback_360_cycles insert returned no row");
        // Ensures a non-null list so AddParticipantAsync can append to this cycle.
        cycle.Participants ??= new List<Feedback360Participant>();

        // Inserting at index 0 keeps the newest-first order that FetchCyclesAsync produces.
        lock (_lock) { _cycles.Insert(0, cycle); }
        Changed?.Invoke();
        return cycle;
    }

    public async Task<Feedback360Participant> AddParticipantAsync(Guid cycleId, string email, string fullName, string role, CancellationToken ct = default)
    {
        // Only the role "manager_exec" becomes owner_visible, and any other role becomes
        // anonymous; for example, "peer" gives anonymous.
        var visibility = role == "manager_exec" ? "owner_visible" : "anonymous";
        var rows = await _client.InsertAsync<Feedback360Participant>("feedback_360_participants", new Dictionary<string, object?>
        {
            ["feedback_360_id"] = cycleId,
            ["email"] = email.Trim(),
            ["full_name"] = fullName.Trim(),
            ["role"] = role,
            ["visibility_bucket"] = visibility
        }, ct).ConfigureAwait(false);

        var participant = rows.FirstOrDefault() ?? throw new InvalidOperationException("feedback_360_participants insert returned no row");

        lock (_lock)
        {
            // If the cycle is not cached, for example after Clear, the participant is saved on the
            // backend but not added locally.
            var cycle = _cycles.FirstOrDefault(c => c.Id == cycleId);
            if (cycle is not null)
            {
                cycle.Participants ??= new List<Feedback360Participant>();
                cycle.Participants.Add(participant);
            }
        }
        Changed?.Invoke();

        // Fire-and-forget invite — must not block the save response
        _ = Task.Run(async () =>
        {
            try
            {
                await _client.InvokeAsync<Dictionary<string, object?>>(
                    "email-send-feedback360",
                    new Dictionary<string, object?>
                    {
                        ["action"] = "invite",
                        ["participant_id"] = participant.Id
                    }, ct: default).ConfigureAwait(false);
            }
            catch (Exception ex) { ErrorReporter.Capture(ex, "Feedback360Store.AddParticipantAsync(invite)"); }
        }, CancellationToken.None);

        return participant;
    }

    public async Task RemoveParticipantAsync(Guid participantId, CancellationToken ct = default)
    {
        await _client.DeleteAsync("feedback_360_participants", $"?id=eq.{participantId}", ct).ConfigureAwait(false);
        lock (_lock)
        {
            // A participant id alone does not say which cycle it belongs to, so every cached cycle
            // is searched.
            foreach (var c in _cycles) c.Participants?.RemoveAll(p => p.Id == participantId);
        }
        Changed?.Invoke();
    }

    public async Task DeleteCycleAsync(Guid cycleId, CancellationToken ct = default)
    {
        await _client.DeleteAsync("feedback_360_cycles", $"?id=eq.{cycleId}", ct).ConfigureAwait(false);
        lock (_lock) { _cycles.RemoveAll(c => c.Id == cycleId); }
        Changed?.Invoke();
    }

    public async Task UpdateStatusAsync(Guid cycleId, string status, CancellationToken ct = default)
    {
        var patch = new Dictionary<string, object?> { ["status"] = status };
        // Moving to "collecting" also stamps date_started, and moving to "completed" stamps
        // date_completed; any other status changes only the status.
        if (status == "collecting") patch["date_started"] = DateTimeOffset.UtcNow.ToString("o");
        if (status == "completed") patch["date_completed"] = DateTimeOffset.UtcNow.ToString("o");

        var rows = await _client.UpdateAsync<Feedback360Cycle>(
            "feedback_360_cycles",
            $"?id=eq.{cycleId}&select=*,feedback_360_participants(*)", patch, ct).ConfigureAwait(false);

        var row = rows.FirstOrDefault();
        if (row is not null)
        {
            lock (_lock)
            {
                var idx = _cycles.FindIndex(c => c.Id == row.Id);
                if (idx >= 0)
                {
                    // If the response carries no participants, the previously cached list is kept
                    // on the replacement row.
                    row.Participants ??= _cycles[idx].Participants;
                    _cycles[idx] = row;
                }
            }
            // Raised whenever a row comes back, even if that cycle was not in the cache.
            Changed?.Invoke();
        }
    }

    public void Clear()
    {
        // Empties only the local cache; nothing is sent to the backend.
        lock (_lock) { _cycles = new(); }
        Changed?.Invoke();
    }
}
