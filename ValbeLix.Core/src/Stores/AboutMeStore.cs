using ValbeLix.Core.Backend;
using ValbeLix.Core.Diagnostics;
using ValbeLix.Core.Models;

namespace ValbeLix.Core.Stores;

/// <summary>"About Me" data: goals (the <c>goals</c> table) and resume (a
/// <c>docs</c> row with doc_type/title = the constants).
/// I/O is async on a caller-supplied <see cref="SupabaseClient"/>; the
/// InvalidOperation* errors are wrapped at the callers' catch sites.
///
/// Changed fires on every mutation and after every fetch, so the view
/// re-reads the synchronous properties.</summary>
public sealed class AboutMeStore
{
    /// <summary>The constants backing the singleton resume — the
    /// doc_type/title pair the resume row is stored under.</summary>
    public const string ResumeDocType = "custom";
    public const string ResumeTitle = "Resume";

    private readonly SupabaseClient _client;
    private readonly object _lock = new();
    private List<Goal> _goals = new();

    public AboutMeStore(SupabaseClient client)
    {
        _client = client;
    }

    /// <summary>All goals, newest first, active and completed alike — the view
    /// separates them. A copy is returned so none escape the lock. Empty until
    /// the first fetch.</summary>
    public IReadOnlyList<Goal> Goals
    {
        get { lock (_lock) { return _goals.ToList(); } }
    }

    /// <summary>The user's resume doc, or null if there is none.</summary>
    public DocRow? Resume { get; private set; }

    /// <summary>True once any FetchGoalsAsync (or FetchAsync) completed, success
    /// or failure — the view's gate for an empty/"Couldn't load goals"
    /// table. Cleared by Clear.</summary>
    public bool HasLoadedGoals { get; private set; }

    /// <summary>Message of the last goals-fetch failure, for the goals
    /// section's "Couldn't load goals" empty state. Cleared at fetch start.</summary>
    public string? GoalsError { get; private set; }

    /// <summary>
    /// Raised on whichever thread finishes the request (ConfigureAwait(false) throughout), so
    /// handlers must marshal to the UI themselves.
    /// </summary>
    public event Action? Changed;

    /// <summary>Loads goals and resume. Both run even when the first throws,
    /// and the first failure rethrows, so the view's error path still
    /// engages; the goals attempt also sets GoalsError (and raises Changed)
    /// from inside FetchGoalsAsync.</summary>
    public async Task FetchAsync(CancellationToken ct = default)
    {
        // Started before the resume query so both requests run at once. Any exception is kept in
        // the task and only observed at the await below, so a goals failure can't skip the resume
        // attempt.
        var goalsTask = FetchGoalsAsync(ct);
        Exception? resumeError = null;
        try
        {
            // The filter repeats ResumeDocType and ResumeTitle as literals, so it must change with
            // them. Newest-first with limit=1 means the latest copy wins if an older duplicate
            // survived SaveResumeAsync.
            var resumes = await _client.SelectAsync<DocRow>(
                "docs", "?select=*&doc_type=eq.custom&title=eq.Resume&order=created_at.desc&limit=1", ct
            ).ConfigureAwait(false);
            // With no matching row this sets Resume to null, so a resume deleted elsewhere
            // disappears here too.
            Resume = resumes.FirstOrDefault();
            Changed?.Invoke();
        }
        catch (Exception ex)
        {
            ErrorReporter.Capture(ex, "AboutMeStore.FetchAsync");
            resumeError = ex;
        }
        Exception? goalsError = null;
        try { await goalsTask.ConfigureAwait(false); }
        catch (Exception ex) { goalsError = ex; }
        // Both attempts failed (e.g. transport down): rethrowing just one
        // would hide the other.
        if (resumeError != null && goalsError != null)
            throw new AggregateException(resumeError, goalsError);
        if (resumeError != null) throw resumeError;
        if (goalsError != null) throw goalsError;
    }

    /// <summary>Loads the goals; newest first. Throws on failure with GoalsError set.</summary>
    public async Task FetchGoalsAsync(CancellationToken ct = default)
    {
        // Cleared up front so a retry that succeeds doesn't keep the previous failure's message.
        GoalsError = null;
        try
        {
            var rows = await _client.SelectAsync<Goal>(
                "goals", "?select=*&order=created_at.desc", ct
            ).ConfigureAwait(false);
            // The whole list is swapped under the lock. Goals hands out copies, so earlier readers
            // keep their old snapshot.
            lock (_lock) { _goals = rows; }
        }
        catch (Exception ex)
        {
            GoalsError = ex.Message;
            ErrorReporter.Capture(ex, "AboutMeStore.FetchGoalsAsync");
            throw;
        }
        finally
        {
            // Runs on success and failure alike, so the view always leaves its loading state, and
            // Changed fires even when the fetch throws.
            HasLoadedGoals = true;
            Changed?.Invoke();
        }
    }

    // ── goals mutations ──

    /// <summary>Inserts a goal row and returns it — the row the server
    /// returns. Throws InvalidOperationException when not signed in; network
    /// errors propagate (callers wrap them).</summary>
    public async Task<Goal> CreateGoalAsync(
        string path, string title, string description, int timeframeDays,
        CancellationToken ct = default)
    {
        var session = _client.Session ?? throw new InvalidOperationException("Not signed in");
        var body = new Dictionary<string, object?>
        {
            ["user_id"] = session.UserId,
            ["path"] = path,
            ["title"] = title,
            ["description"] = description,
            ["timeframe_days"] = timeframeDays,
            ["status"] = "active",
            ["source"] = "user",
        };
        var rows = await _client.InsertAsync<Goal>("goals", body, ct).ConfigureAwait(false);
        // The list is only touched once the server echoes the row, so a failed insert leaves the
        // cache as it was.
        var goal = rows.FirstOrDefault() ?? throw new InvalidOperationException("goals insert returned no row");
        // Putting it at the front keeps the newest-first order without a refetch.
        lock (_lock) { _goals.Insert(0, goal); }
        Changed?.Invoke();
        return goal;
    }

    /// <summary>PATCHes just the non-null fields — null leaves a column alone.
    /// No round trip when nothing is set; network errors propagate (callers
    /// wrap them).</summary>
    public async Task UpdateGoalAsync(
        Guid goalId, string? path = null, string? title = null,
        string? description = null, int? timeframeDays = null, CancellationToken ct = default)
    {
        var patch = new Dictionary<string, object?>();
        if (path != null) patch["path"] = path;
        if (title != null) patch["title"] = title;
        if (description != null) patch["description"] = description;
        if (timeframeDays != null) patch["timeframe_days"] = timeframeDays;
        // Only null counts as unset. An empty string is still sent and overwrites the column.
        if (patch.Count == 0) return;
        await PatchGoalAsync(goalId, patch, ct).ConfigureAwait(false);
    }

    /// <summary>Marks a goal completed. Network errors propagate; callers
    /// wrap them.</summary>
    public Task CompleteGoalAsync(Guid goalId, CancellationToken ct = default) =>
        PatchGoalAsync(goalId, new Dictionary<string, object?> { ["status"] = "completed" }, ct);

    /// <summary>Flips a completed goal back to active. Network errors
    /// propagate; callers wrap them.</summary>
    public Task ReactivateGoalAsync(Guid goalId, CancellationToken ct = default) =>
        PatchGoalAsync(goalId, new Dictionary<string, object?> { ["status"] = "active" }, ct);

    /// <summary>Deletes a goal row and mirrors it out of the list. Network
    /// errors propagate; callers wrap them.</summary>
    public async Task DeleteGoalAsync(Guid goalId, CancellationToken ct = default)
    {
        await _client.DeleteAsync("goals", $"?id=eq.{goalId}", ct).ConfigureAwait(false);
        // A no-op if the id isn't cached (e.g. after Clear), but Changed still fires.
        lock (_lock) { _goals.RemoveAll(g => g.Id == goalId); }
        Changed?.Invoke();
    }

    private async Task PatchGoalAsync(Guid goalId, Dictionary<string, object?> patch, CancellationToken ct)
    {
        var rows = await _client.UpdateAsync<Goal>("goals", $"?id=eq.{goalId}", patch, ct).ConfigureAwait(false);
        // Only touch the list for an ack that echoes the row; otherwise the
        // next fetch reconciles.
        if (rows.FirstOrDefault() is { } updated)
        {
            lock (_lock)
            {
                var index = _goals.FindIndex(g => g.Id == updated.Id);
                // A goal missing from the cache is not added back; the next fetch picks it up.
                if (index >= 0) _goals[index] = updated;
            }
            Changed?.Invoke();
        }
    }

    /// <summary>Creates or replaces the single resume doc: INSERT the new row,
    /// then DELETE the other copies under the same doc_type/title. A failed
    /// delete is only reported. Network errors on the insert propagate;
    /// callers wrap them.</summary>
    public async Task<DocRow> SaveResumeAsync(string plainText, string? summary = null, CancellationToken ct = default)
    {
        var session = _client.Session ?? throw new InvalidOperationException("Not signed in");
        // Insert comes before delete, so there is never a moment with no resume row. If the insert
        // fails, the old row and Resume stay untouched.
        var inserted = await _client.InsertAsync<DocRow>("docs", new Dictionary<string, object?>
        {
            ["user_id"] = session.UserId,
            ["doc_type"] = ResumeDocType,
            ["title"] = ResumeTitle,
            ["summary"] = summary,
            ["content"] = plainText,
        }, ct).ConfigureAwait(false);
        var doc = inserted.FirstOrDefault() ?? throw new InvalidOperationException("docs insert returned no row");
        try
        {
            // neq on the new id keeps the row just written. If this fails, older copies remain,
            // and FetchAsync's newest-first limit=1 still picks the new one.
            await _client.DeleteAsync("docs", $"?doc_type=eq.{ResumeDocType}&title=eq.{ResumeTitle}&id=neq.{doc.Id}", ct).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            ErrorReporter.Capture(ex, "AboutMeStore.SaveResumeAsync(delete-old)");
        }
        Resume = doc;
        Changed?.Invoke();
        return doc;
    }

    /// <summary>Deletes the resume row, if any. Network errors propagate;
    /// callers wrap them.</summary>
    public async Task DeleteResumeAsync(CancellationToken ct = default)
    {
        // Only the cached row is deleted. Before the first fetch Resume is null, so nothing is
        // sent.
        if (Resume is not { } doc) return;
        await _client.DeleteAsync("docs", $"?id=eq.{doc.Id}", ct).ConfigureAwait(false);
        // Cleared only after the delete succeeds; on failure Resume still points at the row.
        Resume = null;
        Changed?.Invoke();
    }

    /// <summary>Cleared on sign-out. HasLoadedGoals/GoalsError are cleared too:
    /// both gate the goals section's empty/"Couldn't load goals" states, so the
    /// next account must start from an empty cache rather than the previous
    /// account's data and error.</summary>
    public void Clear()
    {
        lock (_lock) { _goals = new(); }
        Resume = null;
        HasLoadedGoals = false;
        GoalsError = null;
        Changed?.Invoke();
    }
}
