using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using ValbeLix.Core.Backend;
using ValbeLix.Core.Demo;
using ValbeLix.Core.Diagnostics;
using ValbeLix.Core.Models;
using ValbeLix.Core.Services;

namespace ValbeLix.Core.Stores
{
    // Observable job list plus the full create -> analyze -> poll flow.
    // The view model observes Changed and re-renders on its thread; all UI
    // work stays there.
    public sealed class JobsStore
    {
        private static readonly TimeSpan PollInterval = TimeSpan.FromSeconds(3);

        // A job still "analyzing" past this is treated as dead and marked
        // failed by the client.
        internal static readonly TimeSpan AnalysisStaleAfter = TimeSpan.FromMinutes(7);

        // Attempts for UpdateBriefAsync's version-conflict retry.
        private const int BriefUpdateRetries = 3;

        // Poll budget derived from the stale cutoff.
        private static readonly TimeSpan PollTimeout = AnalysisStaleAfter + TimeSpan.FromSeconds(60);

        private readonly SupabaseClient _client;
        private readonly object _lock = new object();
        private List<Job> _jobs = new List<Job>();
        private bool _isShowingDemoData;

        public JobsStore(SupabaseClient client)
        {
            _client = client;
        }

        public IReadOnlyList<Job> Jobs
        {
            get
            {
                lock (_lock)
                {
                    // This copies under the lock so callers can enumerate without holding it while
                    // writers replace or mutate the list.
                    return _jobs.ToList();
                }
            }
        }

        public bool IsShowingDemoData
        {
            get
            {
                lock (_lock)
                {
                    return _isShowingDemoData;
                }
            }
        }

        // UI subscribes, core never touches UI.
        public event Action Changed;

        // Raised when a job reaches a terminal status (ready / failed), so the
        // view model can reconcile an open detail or result. Called on the
        // poll thread; the subscriber marshals to its own thread.
        public event Action<Job> JobUpdated;

        // ---- Fetch ----

        public async Task FetchJobsAsync(CancellationToken ct = default)
        {
            try
            {
                List<Job> rows = await _client.SelectAsync<Job>(
                    "jobs",
                    "?select=*&order=created_at.desc",
                    ct).ConfigureAwait(false);

                lock (_lock)
                {
                    // After Clear the flag is false, so the next empty fetch rebuilds the full
                    // demo list.
                    if (rows.Count == 0)
                    {
                        // Show the demo roles in a clean account, but keep
                        // the existing demo list if it is already showing so
                        // an archived demo role isn't resurrected.
                        if (!_isShowingDemoData)
                        {
                            _jobs = DemoData.Jobs();
                        }
                        _isShowingDemoData = true;
                    }
                    else
                    {
                        _jobs = rows.ToList();
                        _isShowingDemoData = false;
                    }
                }
                // Changed is raised after the lock is released, so a handler reading Jobs from
                // another thread is not blocked.
                Changed?.Invoke();

                // Rows stuck in analyzing past the stale window are marked failed.
                foreach (Job job in rows.Where(j => IsStale(j, DateTimeOffset.UtcNow)))
                {
                    await MarkStalledAsync(job.Id, ct).ConfigureAwait(false);
                }
            }
            catch (Exception ex)
            {
                ErrorReporter.Capture(ex, "JobsStore.FetchJobsAsync");
                // The bare throw rethrows with the original stack after reporting.
                throw;
            }
        }

        // ---- Create ----

        public async Task<Job> CreateJobAsync(string title, string company, string jdText, CancellationToken ct = default)
        {
            // This throws before any network call when signed out.
            SupabaseSession session = _client.Session
                ?? throw new InvalidOperationException("Not signed in");

            // Only the columns the client sets; the rest take server defaults.
            var row = new Dictionary<string, object>
            {
                ["user_id"] = session.UserId,
                ["title"] = title,
                ["company"] = company,
                ["jd_text"] = jdText,
                ["status"] = "analyzing"
            };

            List<Job> inserted = await _client.InsertAsync<Job>(
                "jobs",
                row,
                ct).ConfigureAwait(false);

            Job job = inserted.FirstOrDefault()
                ?? throw new InvalidOperationException("jobs insert returned no row");

            lock (_lock)
            {
                // The first real job drops the whole demo list, not just one entry.
                if (_isShowingDemoData)
                {
                    // The user added a job for real: the templates go, and
                    // the account starts clean from here.
                    _jobs = new List<Job>();
                    _isShowingDemoData = false;
                }
                // The new row goes at the front to match the created_at.desc order of a fetch.
                _jobs.Insert(0, job);
            }
            Changed?.Invoke();

            // The analysis runs server-side; one invoke starts it.
            try
            {
                await _client.InvokeAsync<Dictionary<string, object>>(
                    "job-analyze",
                    new Dictionary<string, object> { ["jobId"] = job.Id },
                    ct).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                ErrorReporter.Capture(ex, "JobsStore.CreateJobAsync(job-analyze)");
                // Mark it failed locally and server-side so the row never
                // hangs at "analyzing".
                SetLocalStatus(job.Id, "failed");
                await WriteFailedStatusAsync(job.Id).ConfigureAwait(false);
                Analytics.Capture("job_analysis_failed", new Dictionary<string, object>
                {
                    ["error"] = ex.Message
                });
                // Return the store's current row, falling back to the
                // inserted snapshot only if it was removed meanwhile.
                return JobWithId(job.Id) ?? job;
            }

            // A null from PollAsync (row gone or stalled) falls back to the inserted instance,
            // which is the one placed in _jobs.
            return await PollAsync(job.Id, ct).ConfigureAwait(false) ?? job;
        }

        // ---- Brief ----

        // Saves the brief with optimistic locking on the job row's integer
        // version column, so a concurrent edit from another device isn't
        // silently overwritten.
        public async Task UpdateBriefAsync(Guid jobId, string briefMarkdown, CancellationToken ct = default)
        {
            if (DemoData.IsDemo(jobId))
            {
                // Sample jobs have no server row to version-check.
                lock (_lock)
                {
                    Job local = _jobs.FirstOrDefault(j => j.Id == jobId);
                    if (local == null)
                    {
                        return;
                    }
                    local.BriefMarkdown = briefMarkdown;
                    // This mirrors the server-side version bump so demo and real jobs count
                    // versions the same way.
                    local.Version++;
                }
                Changed?.Invoke();
                return;
            }

            // The first attempt uses the cached row's version, and later attempts re-read it. With
            // version 4 the update filters on eq.4 and writes 5. If another writer already made it
            // 5, zero rows match and the next attempt reads 5 and writes 6.
            for (int attempt = 0; attempt < BriefUpdateRetries; attempt++)
            {
                Job current;
                lock (_lock)
                {
                    current = _jobs.FirstOrDefault(j => j.Id == jobId);
                }
                // A fetched row is not put into the list; only a successful update reaches
                // ReplaceLocal.
                if (current == null || attempt > 0)
                {
                    List<Job> fetched = await _client.SelectAsync<Job>(
                        "jobs",
                        $"?select=*&id=eq.{jobId}&limit=1",
                        ct).ConfigureAwait(false);
                    current = fetched.FirstOrDefault()
                        ?? throw new InvalidOperationException($"job {jobId} not found");
                }

                List<Job> rows = await _client.UpdateAsync<Job>(
                    "jobs",
                    $"?id=eq.{jobId}&version=eq.{current.Version}",
                    new Dictionary<string, object>
                    {
                        ["brief_markdown"] = briefMarkdown,
                        ["version"] = current.Version + 1
                    },
                    ct).ConfigureAwait(false);

                if (rows.FirstOrDefault() is Job updated)
                {
                    ReplaceLocal(updated);
                    return;
                }
                // 0 rows affected: another writer bumped the version first.
            }

            // This is reached only after three updates that each matched zero rows.
            throw new InvalidOperationException("UpdateBriefAsync: version conflict persisted after retries");
        }

        // Last-writer-wins: notes are not version-checked.
        public async Task UpdateNotesAsync(Guid jobId, string notes, CancellationToken ct = default)
        {
            if (DemoData.IsDemo(jobId))
            {
                lock (_lock)
                {
                    Job local = _jobs.FirstOrDefault(j => j.Id == jobId);
                    if (local == null)
                    {
                        return;
                    }
                    local.Notes = notes;
                }
                Changed?.Invoke();
                return;
            }

            List<Job> rows = await _client.UpdateAsync<Job>(
                "jobs",
                $"?id=eq.{jobId}",
                new Dictionary<string, object> { ["notes"] = notes },
                ct).ConfigureAwait(false);

            // Zero rows (row gone) leaves the local copy untouched and raises nothing.
            if (rows.FirstOrDefault() is Job updated)
            {
                ReplaceLocal(updated);
            }
        }

        // Reversible soft archive server-side (status=archived); removed
        // locally.
        public async Task ArchiveJobAsync(Guid jobId, CancellationToken ct = default)
        {
            if (DemoData.IsDemo(jobId))
            {
                lock (_lock)
                {
                    _jobs.RemoveAll(j => j.Id == jobId);
                }
                Changed?.Invoke();
                return;
            }

            await _client.UpdateAsync(
                "jobs",
                $"?id=eq.{jobId}",
                new Dictionary<string, object> { ["status"] = "archived" },
                ct).ConfigureAwait(false);

            lock (_lock)
            {
                // Local removal waits for the server update, so a thrown update leaves the job
                // listed.
                _jobs.RemoveAll(j => j.Id == jobId);
            }
            Changed?.Invoke();
        }

        // Retry a failed analysis: flips the server row back to analyzing,
        // re-invokes analysis, and polls to ready/failed. Returns the
        // reconciled job, or null on failure or for a demo job.
        public async Task<Job> ReanalyzeJobAsync(Guid jobId, CancellationToken ct = default)
        {
            // Sample jobs have no server row.
            if (DemoData.IsDemo(jobId))
            {
                return null;
            }

            bool flipped = false;
            try
            {
                await _client.UpdateAsync(
                    "jobs",
                    $"?id=eq.{jobId}",
                    new Dictionary<string, object> { ["status"] = "analyzing" },
                    ct).ConfigureAwait(false);
                // The local flip to analyzing happens only after the server write succeeded.
                SetLocalStatus(jobId, "analyzing");
                flipped = true;

                await _client.InvokeAsync<Dictionary<string, object>>(
                    "job-analyze",
                    new Dictionary<string, object> { ["jobId"] = jobId },
                    ct).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                ErrorReporter.Capture(ex, "JobsStore.ReanalyzeJobAsync");
                if (flipped)
                {
                    SetLocalStatus(jobId, "failed");
                    await WriteFailedStatusAsync(jobId).ConfigureAwait(false);
                }
                return null;
            }

            return await PollAsync(jobId, ct).ConfigureAwait(false);
        }

        // ---- Lookup & context ----

        public Job JobWithId(Guid? id)
        {
            if (id == null)
            {
                return null;
            }
            lock (_lock)
            {
                return _jobs.FirstOrDefault(j => j.Id == id);
            }
        }

        // Per-job insight context (questions + brief) for other surfaces.
        // Null unless the job is loaded and ready.
        public object InsightsContext(Guid? jobId)
        {
            Job job = JobWithId(jobId);
            if (job == null || job.Status != "ready")
            {
                return null;
            }

            var questionList = new List<object>();
            // An Analysis that is not a JsonElement object with a "questions" array yields an
            // empty list, not null.
            if (job.Analysis is JsonElement analysis
                && analysis.ValueKind == JsonValueKind.Object
                && analysis.TryGetProperty("questions", out JsonElement questions)
                && questions.ValueKind == JsonValueKind.Array)
            {
                // index counts kept questions only, so fallback ids run q0, q1... among kept
                // entries. For example, [non-object, {text:"A"}] gives "q0".
                int index = 0;
                foreach (JsonElement q in questions.EnumerateArray())
                {
                    // At most 10 questions are kept. Skipped entries do not count toward the cap.
                    if (questionList.Count >= 10)
                    {
                        break;
                    }
                    if (q.ValueKind != JsonValueKind.Object)
                    {
                        continue;
                    }
                    // "text" wins, and "question" is read only when "text" is absent or not a
                    // string.
                    string text = StrProp(q, "text") ?? StrProp(q, "question");
                    if (string.IsNullOrWhiteSpace(text))
                    {
                        continue;
                    }
                    questionList.Add(new Dictionary<string, object>
                    {
                        ["id"] = StrProp(q, "id") ?? ("q" + index),
                        ["theme"] = StrProp(q, "theme") ?? "general",
                        ["likelihood"] = StrProp(q, "likelihood") ?? "medium",
                        ["text"] = text,
                        ["jd_anchor"] = StrProp(q, "jd_anchor")
                    });
                    index++;
                }
            }

            string brief = job.BriefMarkdown ?? "";
            return new Dictionary<string, object>
            {
                ["job_id"] = job.Id.ToString(),
                ["title"] = string.IsNullOrWhiteSpace(job.Title) ? "Untitled role" : job.Title.Trim(),
                ["company"] = string.IsNullOrWhiteSpace(job.Company) ? "Unknown company" : job.Company.Trim(),
                ["brief_markdown"] = brief.Length > 7000 ? brief.Substring(0, 7000) : brief,
                ["questions"] = questionList
            };
        }

        private static string StrProp(JsonElement el, string name)
        {
            // el must be an object, since TryGetProperty throws on other kinds. Numbers, null and
            // missing values all give null.
            if (!el.TryGetProperty(name, out JsonElement v) || v.ValueKind != JsonValueKind.String)
            {
                return null;
            }
            return v.GetString();
        }

        // Waits on a job's terminal status: instant when it's already
        // ready (or a demo job), null when it already failed or was
        // archived, otherwise polls and returns the job only if it ends
        // up ready.
        public async Task<Job> WaitUntilReadyAsync(Guid jobId, CancellationToken ct = default)
        {
            Job local = JobWithId(jobId);
            // Demo jobs return at once whatever their status. A job not loaded locally falls
            // through to polling.
            if (local != null && (DemoData.IsDemo(jobId) || local.Status == "ready"))
            {
                return local;
            }
            if (local != null && (local.Status == "failed" || local.Status == "archived"))
            {
                return null;
            }
            Job polled = await PollAsync(jobId, ct).ConfigureAwait(false);
            // A poll that ends failed or archived, or returns null, gives null.
            return polled?.Status == "ready" ? polled : null;
        }

        public void Clear()
        {
            lock (_lock)
            {
                _jobs = new List<Job>();
                _isShowingDemoData = false;
            }
            Changed?.Invoke();
        }

        // ---- Private ----

        private async Task<Job> PollAsync(Guid jobId, CancellationToken ct)
        {
            // The budget is 7 min stale cutoff + 60 s = 8 min, so at one select per 3 s tick this
            // makes at most about 160 requests before the loop gives up.
            var deadline = DateTimeOffset.UtcNow + PollTimeout;
            while (DateTimeOffset.UtcNow < deadline)
            {
                // The delay comes before the first select, so the earliest check is 3 s in. A
                // cancelled token throws here and ends the poll, because only the select below is
                // wrapped.
                await Task.Delay(PollInterval, ct).ConfigureAwait(false);

                List<Job> rows;
                try
                {
                    rows = await _client.SelectAsync<Job>(
                        "jobs",
                        $"?select=*&id=eq.{jobId}&limit=1",
                        ct).ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    // Transient network errors during poll are swallowed so
                    // we retry on the next tick.
                    ErrorReporter.Capture(ex, "JobsStore.PollAsync");
                    continue;
                }

                // A zero-row result means the row no longer exists, and there is no retry.
                if (!(rows.FirstOrDefault() is Job job))
                {
                    return null; // deleted externally
                }

                // Any status other than analyzing ends the poll, including archived. ReplaceLocal
                // adds the row at the top if it is not in the list.
                if (job.Status != "analyzing")
                {
                    ReplaceLocal(job);
                    JobUpdated?.Invoke(job);
                    return job;
                }

                // Client-side stall cutoff: never spin past the stale window.
                if (IsStale(job, DateTimeOffset.UtcNow))
                {
                    // MarkStalledAsync always returns null, so a stalled poll reports null the
                    // same as a deleted row.
                    return await MarkStalledAsync(jobId, ct).ConfigureAwait(false);
                }
            }

            // Guard tripped: mark failed server-side, don't let it spin.
            return await MarkStalledAsync(jobId, ct).ConfigureAwait(false);
        }

        internal static bool IsStale(Job job, DateTimeOffset now)
        {
            // A job with no UpdatedAt is never stale, and demo jobs never are. The comparison is
            // strict: updated at 10:00:00, it is stale at 10:07:01 but not at exactly 10:07:00.
            return job.Status == "analyzing"
                && !DemoData.IsDemo(job.Id)
                && job.UpdatedAt is DateTimeOffset updatedAt
                && now - updatedAt > AnalysisStaleAfter;
        }

        private async Task<Job> MarkStalledAsync(Guid jobId, CancellationToken ct)
        {
            Job current = JobWithId(jobId);
            // Only a job held locally as analyzing is stalled. A row missing from the list gets no
            // server write and no event, and the result is always null either way.
            if (current == null || current.Status != "analyzing")
            {
                // Terminal already (ready/failed/archived): nothing to stall.
                return null;
            }
            Job failed = SetLocalStatus(jobId, "failed");
            // Persist the failed status and announce it, so an open detail
            // surface learns the job stalled without re-fetching the row.
            await WriteFailedStatusAsync(jobId).ConfigureAwait(false);
            Analytics.Capture("job_analysis_failed", new Dictionary<string, object>
            {
                ["error"] = "stalled"
            });
            if (failed != null)
            {
                JobUpdated?.Invoke(failed);
            }
            return null;
        }

        private async Task WriteFailedStatusAsync(Guid jobId)
        {
            try
            {
                // Compare-and-swap on "analyzing": never clobber a
                // concurrently-completed row with a spurious failed.
                await _client.UpdateAsync(
                    "jobs",
                    $"?id=eq.{jobId}&status=eq.analyzing",
                    new Dictionary<string, object> { ["status"] = "failed" }).ConfigureAwait(false);
            }
            catch (Exception)
            {
                // Best effort: the local failed status is already in place.
            }
        }

        private Job SetLocalStatus(Guid jobId, string status)
        {
            Job job;
            lock (_lock)
            {
                job = _jobs.FirstOrDefault(j => j.Id == jobId);
                if (job != null)
                {
                    job.Status = status;
                }
            }
            // Changed fires even when no job matched.
            Changed?.Invoke();
            return job;
        }

        private void ReplaceLocal(Job row)
        {
            lock (_lock)
            {
                int index = _jobs.FindIndex(j => j.Id == row.Id);
                if (index >= 0)
                {
                    _jobs[index] = row;
                }
                else
                {
                    // A row not yet held is added at the front, the same as a new job.
                    _jobs.Insert(0, row);
                }
            }
            Changed?.Invoke();
        }
    }
}
