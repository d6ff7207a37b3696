/*
 * Builds a plain-text context for a local model from the signed-in user's profile prompt, active
 * goals and active playbook, keyed by the trimmed, lowercased current user id. Each non-empty
 * render is kept in memory and written to three files under the application data folder, with an
 * owner file recording which user wrote them. When the stores have nothing to render, the memory
 * copy and then the owned disk copy are returned instead. FullContextAsync loads missing goal and
 * playbook data before rendering, and Clear wipes both memory and disk copies.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ValbeLix.Core.Models;
using ValbeLix.Core.Stores;

namespace ValbeLix.Core.LocalAI;

/// <summary>
/// Renders the local-brain user context from persisted product state.
/// Profile is the stable substrate; compact active-goal APS, playbook focus,
/// and current commitments/next milestone are included when available. It is
/// account-scoped and disk-cached so a restart is personalized
/// before its asynchronous stores finish hydrating.
/// </summary>
public sealed class LocalUserContextProvider
{
    /// <summary>Rendered profile and full account context.</summary>
    public sealed record UserContext(string Profile, string Full);

    /// <summary>
    /// Returned when no user id is available, or when nothing renders and no snapshot belongs to
    /// the user.
    /// </summary>
    private static readonly UserContext Empty = new("", "");

    private readonly ProfileStore _profiles;
    private readonly AboutMeStore _aboutMe;
    private readonly PlaybookStore _playbooks;
    /// <summary>
    /// Invoked on every render, so a switch of account takes effect on the next call without
    /// rebuilding the provider.
    /// </summary>
    private readonly Func<string?> _currentUserId;
    /// <summary>
    /// Guards only _memory; file reads and writes happen outside the lock.
    /// </summary>
    private readonly object _gate = new();
    /// <summary>
    /// Last non-empty render with its owning user id, served when the stores currently render
    /// nothing.
    /// </summary>
    private Cached? _memory;

    public LocalUserContextProvider(ProfileStore profiles, AboutMeStore aboutMe,
                                    PlaybookStore playbooks, Func<string?> currentUserId)
    {
        _profiles = profiles;
        _aboutMe = aboutMe;
        _playbooks = playbooks;
        _currentUserId = currentUserId;
    }

    private static string CacheDirectory =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                     "ValbeLix");
    /// <summary>
    /// The profile and full cache files are reused only when this file's normalized id matches the
    /// current user.
    /// </summary>
    private static string OwnerPath => Path.Combine(CacheDirectory, "user-context-owner.txt");
    private static string ProfileCachePath => Path.Combine(CacheDirectory, "user-context-profile.txt");
    private static string FullCachePath => Path.Combine(CacheDirectory, "user-context.txt");

    public string ProfileContext() => Context().Profile;
    public string FullContext() => Context().Full;

    /// <summary>
    /// Ensure user-authored APS/playbook context is loaded, then return the
    /// rendered full context.
    /// </summary>
    public async Task<string> FullContextAsync(CancellationToken ct = default)
    {
        // Only stores not yet loaded are fetched, concurrently, with failures swallowed, so
        // rendering still runs on whatever state the stores hold.
        var tasks = new List<Task>();
        if (!_aboutMe.HasLoadedGoals)
            tasks.Add(IgnoreFailureAsync(() => _aboutMe.FetchGoalsAsync(ct)));
        if (!_playbooks.HasLoaded)
            tasks.Add(IgnoreFailureAsync(() => _playbooks.FetchAsync(false, ct)));
        if (tasks.Count > 0)
            await Task.WhenAll(tasks).ConfigureAwait(false);
        return Context().Full;
    }

    public void Clear()
    {
        lock (_gate) _memory = null;
        foreach (var path in new[] { OwnerPath, ProfileCachePath, FullCachePath })
        {
            // Each file is deleted independently, so an IO error on one does not stop the others.
            try { if (File.Exists(path)) File.Delete(path); } catch { }
        }
    }

    private UserContext Context()
    {
        // Normalized the same way as ReadOwner, so " Alice " and "alice" match one snapshot.
        var user = _currentUserId()?.Trim().ToLowerInvariant();
        if (string.IsNullOrEmpty(user)) return Empty;

        var profile = _profiles.Profile?.ComputedUserSystemPrompt?.Trim() ?? "";
        // The status comparison is exact and case-sensitive.
        var goals = RenderGoals(_aboutMe.Goals.Where(g => g.Status == "active"));
        var playbook = RenderPlaybook(_playbooks.ActivePlaybook);
        // Blank sections are dropped, so with only a profile the full text equals the profile.
        var full = string.Join("\n\n", new[] { profile, goals, playbook }
            .Where(s => !string.IsNullOrWhiteSpace(s)));

        // ReadOwner yields null for a missing or blank file, which never equals a non-empty user
        // id.
        var ownedCache = ReadOwner() == user;
        // A fetch failure must not erase the last account-owned snapshot.
        if ((_aboutMe.GoalsError != null || _playbooks.ErrorMessage != null) && ownedCache)
        {
            var cached = Read(FullCachePath);
            // An empty cache file leaves the freshly rendered text in place.
            if (cached.Length > 0) full = cached;
        }

        // Any non-empty render replaces both snapshots, including a restored cached full text,
        // which is written back unchanged.
        if (profile.Length > 0 || full.Length > 0)
        {
            var value = new UserContext(profile, full);
            lock (_gate) _memory = new Cached(user, value);
            try
            {
                // Write errors are swallowed, so the rendered value is still returned.
                Directory.CreateDirectory(CacheDirectory);
                File.WriteAllText(OwnerPath, user);
                File.WriteAllText(ProfileCachePath, profile);
                File.WriteAllText(FullCachePath, full);
            }
            catch { }
            return value;
        }

        lock (_gate)
        {
            // Memory is checked before disk, and a snapshot held for another user is ignored.
            if (_memory is { } cached && cached.UserId == user) return cached.Context;
            if (!ownedCache) return Empty;
            var value = new UserContext(Read(ProfileCachePath), Read(FullCachePath));
            // Stored in memory so later empty renders skip the file reads.
            _memory = new Cached(user, value);
            return value;
        }
    }

    private static string? ReadOwner()
    {
        var owner = Read(OwnerPath).Trim().ToLowerInvariant();
        return owner.Length == 0 ? null : owner;
    }

    private static string RenderGoals(IEnumerable<Goal> goals)
    {
        var list = goals.ToList();
        if (list.Count == 0) return "";
        var lines = list.Select(goal =>
        {
            // Underscores become spaces, and a missing path shows as "goal".
            var owning = (goal.Path ?? "goal").Replace('_', ' ');
            var summary = string.IsNullOrWhiteSpace(goal.Description)
                ? "" : " — " + goal.Description.Trim();
            // Every timed goal gets a progress frame, counting from created_at.
            int elapsed = goal.CreatedAt is { } created
                ? Math.Max(1, (int)(DateTimeOffset.UtcNow.Date - created.UtcDateTime.Date).TotalDays + 1)
                : 0;
            // Elapsed counts UTC calendar days inclusively and is at least 1, so a goal created
            // three UTC days ago with a 30-day timeframe shows " (day 4 of 30)".
            var day = elapsed > 0 && goal.TimeframeDays is > 0
                ? $" (day {elapsed} of {goal.TimeframeDays})"
                : "";
            return $"- {owning}: {goal.Title}{day}{summary}";
        });
        var noun = list.Count == 1 ? "goal" : "goals";
        // For two goals the header reads "The user has 2 active coaching goals:".
        return $"<active_goals>\nThe user has {list.Count} active coaching {noun}:\n"
             + string.Join("\n", lines) + "\n</active_goals>";
    }

    private static string RenderPlaybook(Playbook? playbook)
    {
        if (playbook is null) return "";
        var state = playbook.ProgramState;
        var phases = playbook.Program.Phases;
        // Without a primary phase the first active phase is used, and if no phase matches, no
        // focus line is added.
        var primaryId = state.PrimaryPhaseId ?? state.ActivePhaseIds.FirstOrDefault();
        var phase = phases.FirstOrDefault(p => p.Id == primaryId)?.Title;
        var lines = new List<string> { "<active_playbook>", "Title: " + playbook.Title,
                                       "Kind: " + playbook.Kind };
        if (!string.IsNullOrWhiteSpace(phase)) lines.Add("Current focus: " + phase);
        if (state.CurrentCommitments.Count > 0)
            lines.Add("Commitments:\n" + string.Join("\n",
                state.CurrentCommitments.Take(5).Select(c => "- " + c)));
        var next = state.NextMilestone;
        if (next is not null)
            lines.Add("Next milestone: " + next.Title
                + (string.IsNullOrWhiteSpace(next.DueAt) ? "" : " (" + next.DueAt + ")"));
        lines.Add("</active_playbook>");
        return string.Join("\n", lines);
    }

    private static string Read(string path)
    {
        // A missing file or read error yields "", which callers treat as no snapshot.
        try { return File.Exists(path) ? File.ReadAllText(path) : ""; }
        catch { return ""; }
    }

    private static async Task IgnoreFailureAsync(Func<Task> operation)
    {
        // Every exception, cancellation included, is swallowed, so Task.WhenAll never throws.
        try { await operation().ConfigureAwait(false); } catch { }
    }

    private sealed record Cached(string UserId, UserContext Context);
}
