/*
 * Keeps an in-memory, lock-guarded copy of the user's live roleplay sessions and practice
 * scenarios, read from and written to the roleplay_sessions and roleplay_scenarios tables through
 * the client. FetchAsync replaces both lists wholesale, while the create, update and delete
 * methods call the backend first and then patch the local lists. Changes to the lists raise
 * Changed after the lock is released. Session analysis moves a row through analyzing to ready or
 * failed, both locally and in the table. A set of in-flight ids allows one pass per session and
 * lets FetchAsync mark abandoned analyzing rows as failed.
 */
using System.Net.Http;
using System.Text.Json;
using ValbeLix.Core.Backend;
using ValbeLix.Core.Diagnostics;
using ValbeLix.Core.Models;

namespace ValbeLix.Core.Stores;

public sealed class RoleplayStore
{
    // How long the roleplay-scenarios-generate call may run before giving up.
    private static readonly TimeSpan GenerateTimeout = TimeSpan.FromSeconds(150);

    // How long a session may sit in "analyzing" without a pass in flight here before it is shown as failed.
    private static readonly TimeSpan StaleAnalysisAfter = TimeSpan.FromMinutes(5);

    private readonly SupabaseClient _client;
    /// <summary>
    /// Guards _sessions, _scenarios and _analyzingSessionIds; Changed is always invoked after the
    /// lock is released, so handlers that read Sessions or Scenarios never run while it is held.
    /// </summary>
    private readonly object _lock = new();
    /// <summary>
    /// Newest first, matching the created_at descending fetch; new sessions go in at index 0 to
    /// keep that order. FetchAsync and Clear replace the whole list, so readers take copies rather
    /// than holding the reference.
    /// </summary>
    private List<RoleplaySession> _sessions = new();
    private List<RoleplayScenario> _scenarios = new();
    // Sessions with an analysis pass currently in flight, by session id.
    private readonly HashSet<Guid> _analyzingSessionIds = new();

    public RoleplayStore(SupabaseClient client)
    {
        _client = client;
    }

    /// <summary>
    /// Each read copies the list under the lock, so callers get a snapshot that later fetches or
    /// inserts won't change underneath them.
    /// </summary>
    public IReadOnlyList<RoleplaySession> Sessions { get { lock (_lock) return _sessions.ToList(); } }
    public IReadOnlyList<RoleplayScenario> Scenarios { get { lock (_lock) return _scenarios.ToList(); } }

    public event Action? Changed;

    /// <summary>
    /// Optional hook that DeleteSessionAsync calls with the cached row before the server delete;
    /// its exceptions are reported and swallowed so they never stop the delete.
    /// </summary>
    public Action<RoleplaySession>? DeleteLocalAudio { get; set; }

    /// <summary>
    /// Only live sessions are loaded, and scenarios come ordered by priority, with rows lacking one
    /// last, then newest first. Both requests must succeed before either list is swapped, so a
    /// failure leaves the old lists untouched; the error is reported and rethrown.
    /// </summary>
    public async Task FetchAsync(CancellationToken ct = default)
    {
        try
        {
            var sessions = await _client.SelectAsync<RoleplaySession>(
                "roleplay_sessions",
                "?select=*&session_kind=eq.live&order=created_at.desc", ct).ConfigureAwait(false);
            var scenarios = await _client.SelectAsync<RoleplayScenario>(
                "roleplay_scenarios",
                "?select=*&order=priority.desc.nullslast,created_at.desc", ct).ConfigureAwait(false);

            lock (_lock)
            {
                _sessions = sessions;
                _scenarios = scenarios;
                // Runs right after the swap because freshly fetched rows may still say analyzing
                // for passes that are no longer running in this store.
                MarkStaleAnalysesFailedLocked();
            }
            Changed?.Invoke();
        }
        catch (Exception ex)
        {
            ErrorReporter.Capture(ex, "RoleplayStore.FetchAsync");
            throw;
        }
    }

    // Creates a live practice session under the next scenario-or-template session number.
    public async Task<RoleplaySession> CreateSessionAsync(
        string prompt,
        string title,
        string transcript,
        IReadOnlyList<TranscriptSegment> segments,
        double durationSeconds,
        string? templateId = null,
        Guid? scenarioId = null,
        string? audioFileName = null,
        CancellationToken ct = default)
    {
        // Checked before anything else so a call without a signed-in session fails without
        // touching the lists or the table.
        var session = _client.Session ?? throw new InvalidOperationException("Not signed in");

        int number;
        lock (_lock)
        {
            // Counts cached sessions sharing the scenario id, or the template id when there is no
            // scenario; a null templateId then matches sessions without a template. For example,
            // with two cached sessions under scenario X, the new one gets number 3.
            number = 1 + _sessions.Count(s => scenarioId is not null ? s.ScenarioId == scenarioId : s.TemplateId == templateId);
        }

        var rows = await _client.InsertAsync<RoleplaySession>("roleplay_sessions", new Dictionary<string, object?>
        {
            ["user_id"] = session.UserId,
            ["prompt"] = prompt,
            ["title"] = title,
            ["transcript"] = transcript,
            ["timestamped_transcript"] = segments,
            ["duration"] = durationSeconds,
            ["template_id"] = templateId,
            ["scenario_id"] = scenarioId,
            ["session_number"] = number,
            ["audio_file_name"] = audioFileName,
            ["session_kind"] = "live",
        }, ct).ConfigureAwait(false);

        var row = rows.FirstOrDefault() ?? throw new InvalidOperationException("roleplay_sessions insert returned no row");
        // Inserted at the front to match the newest-first order FetchAsync uses.
        lock (_lock) { _sessions.Insert(0, row); }
        Changed?.Invoke();

        // Practising a suggested scenario promotes it to active; a failure there is only reported,
        // since the session is already saved and is still returned.
        if (scenarioId is Guid sid)
        {
            RoleplayScenario? scenario;
            lock (_lock) { scenario = _scenarios.FirstOrDefault(s => s.Id == sid); }
            if (scenario?.Status == "suggested")
            {
                try { await UpdateScenarioStatusAsync(sid, "active", ct).ConfigureAwait(false); }
                catch (Exception ex) { ErrorReporter.Capture(ex, "RoleplayStore.CreateSessionAsync(activate)"); }
            }
        }

        return row;
    }

    // Runs AnalyzeSessionOnceAsync at most once per session id at a time: if an analysis is already
    // in flight for this session (re-Stop while one is still running), returns null immediately
    // instead of racing a second pass over the same row.
    public async Task<JsonElement?> AnalyzeSessionAsync(Guid sessionId, IReadOnlyList<string>? evaluationCriteria = null, CancellationToken ct = default)
    {
        lock (_lock)
        {
            // HashSet.Add returns false when the id is already present, which is how a second
            // concurrent call for the same session is detected.
            if (!_analyzingSessionIds.Add(sessionId)) return null;
        }
        try
        {
            return await AnalyzeSessionOnceAsync(sessionId, evaluationCriteria, ct).ConfigureAwait(false);
        }
        finally
        {
            // Removed in finally so a thrown or cancelled pass doesn't leave the id marked, which
            // would block later passes and shield the row from stale-marking.
            lock (_lock) { _analyzingSessionIds.Remove(sessionId); }
        }
    }

    /// <summary>
    /// Caller must hold _lock. A row is stale when it says analyzing, no pass for it runs here, and
    /// its last update (or creation, if never updated) is over five minutes old. For example, a row
    /// last updated six minutes ago becomes failed, while one updated four minutes ago stays
    /// analyzing. Rows with neither timestamp are left alone, and only the cached copy changes.
    /// </summary>
    private void MarkStaleAnalysesFailedLocked()
    {
        var staleBefore = DateTimeOffset.UtcNow - StaleAnalysisAfter;
        foreach (var session in _sessions)
        {
            if (session.AnalysisStatus == "analyzing"
                && !_analyzingSessionIds.Contains(session.Id)
                && (session.UpdatedAt ?? session.CreatedAt) is { } updated
                && updated < staleBefore)
                session.AnalysisStatus = "failed";
        }
    }

    /// <summary>
    /// Sets the status on the cached row if present and raises Changed either way.
    /// </summary>
    private void SetLocalAnalysisStatus(Guid sessionId, string status)
    {
        lock (_lock)
        {
            var row = _sessions.FirstOrDefault(s => s.Id == sessionId);
            if (row is not null) row.AnalysisStatus = status;
        }
        Changed?.Invoke();
    }

    /// <summary>
    /// Round-trip ISO 8601 UTC timestamp for the updated_at column.
    /// </summary>
    private static string Now() => DateTimeOffset.UtcNow.ToString("o");

    /// <summary>
    /// Falls back to reading one row from the table when the session isn't cached, and returns null
    /// when it isn't found there either.
    /// </summary>
    private async Task<JsonElement?> AnalyzeSessionOnceAsync(Guid sessionId, IReadOnlyList<string>? evaluationCriteria, CancellationToken ct)
    {
        RoleplaySession? row;
        lock (_lock) { row = _sessions.FirstOrDefault(s => s.Id == sessionId); }
        if (row is null)
        {
            var rows = await _client.SelectAsync<RoleplaySession>(
                "roleplay_sessions", $"?select=*&id=eq.{sessionId}&limit=1", ct).ConfigureAwait(false);
            row = rows.FirstOrDefault();
        }
        if (row is null) return null;

        // Marked analyzing locally and in the table before the long call, which also gives the
        // stale check a fresh updated_at. A failed table write is only reported, unless the token
        // was cancelled; then the exception propagates and the cached status stays analyzing.
        SetLocalAnalysisStatus(sessionId, "analyzing");
        try
        {
            await _client.UpdateAsync("roleplay_sessions", $"?id=eq.{sessionId}", new Dictionary<string, object?>
            {
                ["analysis_status"] = "analyzing",
                ["updated_at"] = Now(),
            }, ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (!ct.IsCancellationRequested)
        {
            ErrorReporter.Capture(ex, "RoleplayStore.AnalyzeSessionAsync(status)");
        }

        try
        {
            // Sends the stored transcript, prompt and duration with the criteria (an empty list
            // when none) to the analyze function; the result is both saved and returned.
            var analysis = await _client.InvokeAsync<object, JsonElement>(
                "roleplay-session-analyze",
                new Dictionary<string, object?>
                {
                    ["transcript"] = row.Transcript,
                    ["prompt"] = row.Prompt,
                    ["duration"] = row.Duration,
                    ["evaluationCriteria"] = evaluationCriteria ?? new List<string>(),
                }, ct).ConfigureAwait(false);

            var rows = await _client.UpdateAsync<RoleplaySession>("roleplay_sessions", $"?id=eq.{sessionId}", new Dictionary<string, object?>
            {
                ["analysis"] = analysis,
                ["analysis_status"] = "ready",
                ["updated_at"] = Now(),
            }, ct).ConfigureAwait(false);
            // The update must return the saved row; an empty result counts as a failure and takes
            // the catch path below.
            var updated = rows.FirstOrDefault() ?? throw new InvalidOperationException("The session's analysis was not saved.");
            ReplaceSession(updated);
            return analysis;
        }
        catch (Exception ex)
        {
            // Any failure in analysis or saving, cancellation included, lands here. The session is
            // marked failed locally and then, best effort, in the table, and the caller gets null.
            ErrorReporter.Capture(ex, "RoleplayStore.AnalyzeSessionAsync");
            SetLocalAnalysisStatus(sessionId, "failed");
            try
            {
                await _client.UpdateAsync("roleplay_sessions", $"?id=eq.{sessionId}", new Dictionary<string, object?>
                {
                    ["analysis_status"] = "failed",
                    ["updated_at"] = Now(),
                }, ct).ConfigureAwait(false);
            }
            catch { /* best-effort; the caller still sees the failure via the null result. */ }
            return null;
        }
    }

    public Task<ScenarioGenerationResult> GenerateScenariosFromMeetingAsync(
        Guid meetingId, CancellationToken ct = default) =>
        GenerateScenariosAsync(new Dictionary<string, object?> { ["meetingId"] = meetingId }, ct);

    public Task<ScenarioGenerationResult> GenerateScenariosFromJobAsync(
        Guid jobId, string? questionId = null, CancellationToken ct = default) =>
        GenerateScenariosAsync(new Dictionary<string, object?>
        {
            ["jobId"] = jobId,
            ["questionId"] = questionId,
        }, ct);

    /// <summary>
    /// The response body isn't read; on success the store refetches so new scenarios arrive through
    /// Scenarios and Changed. Cancellation by the caller's token returns a failure with no message
    /// and isn't reported. Any other exception, including an OperationCanceledException not caused
    /// by ct, is reported and mapped to a user-facing message.
    /// </summary>
    private async Task<ScenarioGenerationResult> GenerateScenariosAsync(
        Dictionary<string, object?> body, CancellationToken ct)
    {
        try
        {
            await _client.InvokeLongAsync<Dictionary<string, object?>>(
                "roleplay-scenarios-generate", body, GenerateTimeout, ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { return ScenarioGenerationResult.Failed(null); }
        catch (Exception ex)
        {
            ErrorReporter.Capture(ex, "RoleplayStore.GenerateScenariosAsync");
            return ScenarioGenerationResult.Failed(ScenarioGenerationResult.MessageFor(ex));
        }
        // A refetch failure doesn't turn the result into a failure, since the generation call
        // already completed.
        try { await FetchAsync(ct).ConfigureAwait(false); } catch { /* best-effort */ }
        return ScenarioGenerationResult.Succeeded;
    }

    /// <summary>
    /// Returns null instead of throwing for any failure, including no signed-in session, an empty
    /// insert result or cancellation. New scenarios default to suggested with priority 5 and go to
    /// the front of the cached list.
    /// </summary>
    public async Task<RoleplayScenario?> CreateScenarioAsync(
        string title, string? description, string? category, string? characterRole,
        string promptTemplate, IReadOnlyList<string>? evaluationCriteria,
        IReadOnlyDictionary<string, object> sourceContext, string status = "suggested", int priority = 5, CancellationToken ct = default)
    {
        try
        {
            var session = _client.Session ?? throw new InvalidOperationException("Not signed in");
            var rows = await _client.InsertAsync<RoleplayScenario>("roleplay_scenarios", new Dictionary<string, object?>
            {
                ["user_id"] = session.UserId,
                ["title"] = title,
                ["description"] = description,
                ["category"] = category,
                ["character_role"] = characterRole,
                ["prompt_template"] = promptTemplate,
                ["evaluation_criteria"] = evaluationCriteria,
                ["source_context"] = sourceContext,
                ["status"] = status,
                ["priority"] = priority,
                ["template_id"] = null,
            }, ct).ConfigureAwait(false);

            var scenario = rows.FirstOrDefault();
            if (scenario is null) return null;

            lock (_lock) { _scenarios.Insert(0, scenario); }
            Changed?.Invoke();
            return scenario;
        }
        catch (Exception ex)
        {
            ErrorReporter.Capture(ex, "RoleplayStore.CreateScenarioAsync");
            return null;
        }
    }

    /// <summary>
    /// Reads meeting_id from the scenario's source context. Yields null when the context is missing
    /// or not an object, the property is absent or not a string, or the string doesn't parse as a
    /// GUID.
    /// </summary>
    public static Guid? SourceMeetingId(RoleplayScenario scenario)
    {
        if (scenario.SourceContext is not { } ctx
            || ctx.ValueKind != JsonValueKind.Object
            || !ctx.TryGetProperty("meeting_id", out var prop)) return null;
        return prop.ValueKind == JsonValueKind.String && Guid.TryParse(prop.GetString(), out var id) ? id : null;
    }

    public Task DismissScenarioAsync(Guid scenarioId, CancellationToken ct = default) =>
        UpdateScenarioStatusAsync(scenarioId, "dismissed", ct);

    public Task CompleteScenarioAsync(Guid scenarioId, CancellationToken ct = default) =>
        UpdateScenarioStatusAsync(scenarioId, "completed", ct);

    /// <summary>
    /// The cached list changes only when the update returns a row for a scenario already cached;
    /// Changed is raised whenever a row comes back.
    /// </summary>
    public async Task UpdateScenarioStatusAsync(Guid scenarioId, string status, CancellationToken ct = default)
    {
        var rows = await _client.UpdateAsync<RoleplayScenario>("roleplay_scenarios",
            $"?id=eq.{scenarioId}", new Dictionary<string, object?> { ["status"] = status }, ct).ConfigureAwait(false);
        if (rows.FirstOrDefault() is { } row)
        {
            lock (_lock)
            {
                var idx = _scenarios.FindIndex(s => s.Id == row.Id);
                if (idx >= 0) _scenarios[idx] = row;
            }
            Changed?.Invoke();
        }
    }

    /// <summary>
    /// Local removal happens only after the server delete succeeds, so a throw leaves the cache as
    /// it was.
    /// </summary>
    public async Task DeleteScenarioAsync(Guid scenarioId, CancellationToken ct = default)
    {
        await _client.DeleteAsync("roleplay_scenarios", $"?id=eq.{scenarioId}", ct).ConfigureAwait(false);
        lock (_lock) { _scenarios.RemoveAll(s => s.Id == scenarioId); }
        Changed?.Invoke();
    }

    /// <summary>
    /// The audio hook runs before the server delete, and the row leaves the cached list only after
    /// that delete succeeds.
    /// </summary>
    public async Task DeleteSessionAsync(Guid sessionId, CancellationToken ct = default)
    {
        RoleplaySession? local;
        lock (_lock) { local = _sessions.FirstOrDefault(s => s.Id == sessionId); }
        if (local is not null)
        {
            try { DeleteLocalAudio?.Invoke(local); }
            catch (Exception ex) { ErrorReporter.Capture(ex, "RoleplayStore.DeleteLocalAudio"); }
        }
        await _client.DeleteAsync("roleplay_sessions", $"?id=eq.{sessionId}", ct).ConfigureAwait(false);
        lock (_lock) { _sessions.RemoveAll(s => s.Id == sessionId); }
        Changed?.Invoke();
    }

    /// <summary>
    /// Empties both lists but not the in-flight analysis set, so passes still running keep their
    /// guard.
    /// </summary>
    public void Clear()
    {
        lock (_lock)
        {
            _sessions = new();
            _scenarios = new();
        }
        Changed?.Invoke();
    }

    /// <summary>
    /// A row no longer in the list is not re-added, yet Changed is still raised.
    /// </summary>
    private void ReplaceSession(RoleplaySession row)
    {
        lock (_lock)
        {
            var idx = _sessions.FindIndex(s => s.Id == row.Id);
            if (idx >= 0) _sessions[idx] = row;
        }
        Changed?.Invoke();
    }
}
