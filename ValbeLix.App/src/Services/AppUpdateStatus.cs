using Velopack;
using ValbeLix.Core.Diagnostics;

namespace ValbeLix.App.Services;

/// <summary>
/// Whether a freshly published build has been downloaded and is waiting to be
/// applied, and when the feed was last asked.
/// </summary>
public sealed class AppUpdateStatus
{
    /// <summary>
    /// One process-wide instance, so every caller shares the same in-flight check and downloaded
    /// update.
    /// </summary>
    public static AppUpdateStatus Shared { get; } = new();
    private readonly object _gate = new();

    public event Action? Changed;

    public bool UpdateAvailable
    {
        get { lock (_gate) return _update is not null; }
    }

    /// <summary>
    /// Asks the feed. Safe to call from anywhere, as often as it is called:
    /// a single check is in flight at a time, a second caller joins it, and
    /// once an update has been found it is reported without asking again.
    /// </summary>
    public Task RefreshAsync(bool force = false) => CheckAsync(force);

    /// <summary>
    /// Asks the feed, and says what it found. <paramref name="force"/> bypasses
    /// the recheck window.
    /// </summary>
    public Task<UpdateCheckResult> CheckAsync(bool force)
    {
        // Order matters: a staged update wins, then a running check is joined, then the recheck
        // window is applied.
        lock (_gate)
        {
            if (_update is not null)
                return Task.FromResult(UpdateCheckResult.ReadyFor(_update));
            if (_inFlight is not null)
                return _inFlight;
            // Within 30 minutes of the last check this reports UpToDate without asking the feed,
            // even if that check failed.
            if (!force && _lastCheck is { } last &&
                DateTimeOffset.UtcNow - last < RecheckAfter)
                return Task.FromResult(new UpdateCheckResult(UpdateCheckOutcome.UpToDate, null));
            // The time is stamped when the check starts, so a failed check also holds off unforced
            // retries for the window.
            _lastCheck = DateTimeOffset.UtcNow;
            // Task.Run keeps the feed request and download off the caller's thread; the task is
            // stored under the lock so concurrent callers get the same one.
            return _inFlight = Task.Run(RunCheckAsync);
        }
    }

    private async Task<UpdateCheckResult> RunCheckAsync()
    {
        try
        {
            // Not a Velopack install (e.g. run from a build folder): there is
            // nothing to update.
            var manager = new UpdateManager("https://releases.example/feed");
            if (!manager.IsInstalled)
                return new UpdateCheckResult(UpdateCheckOutcome.NotInstalled, null);

            var update = await manager.CheckForUpdatesAsync().ConfigureAwait(false);
            if (update is null)
                return new UpdateCheckResult(UpdateCheckOutcome.UpToDate, null);

            // The update is only recorded once the download finishes, so UpdateAvailable never
            // reports one that cannot be applied yet.
            await manager.DownloadUpdatesAsync(update).ConfigureAwait(false);

            lock (_gate)
            {
                _manager = manager;
                _update = update;
            }
            // The caller decides where this is shown: subscribers react to
            // Changed on the UI thread.
            UiDispatch.Run(() => Changed?.Invoke());
            return UpdateCheckResult.ReadyFor(update);
        }
        catch (Exception ex)
        {
            ErrorReporter.Capture(ex, "AppUpdateStatus.Refresh");
            return new UpdateCheckResult(UpdateCheckOutcome.Failed, null);
        }
        finally
        {
            // Cleared in finally so a failed check never leaves callers joined to a finished task.
            lock (_gate) _inFlight = null;
        }
    }

    /// <summary>
    /// Applies the downloaded update once this process exits, then restarts
    /// the app.
    /// </summary>
    public void ApplyOnExit()
    {
        UpdateManager? manager;
        UpdateInfo? update;
        // Fields are copied under the lock and used outside it, so the apply call never runs while
        // holding the gate.
        lock (_gate) { manager = _manager; update = _update; }
        // Nothing is staged: both apply methods do nothing.
        if (manager is null || update is null) return;

        try
        {
            manager.WaitExitThenApplyUpdates(update, silent: false, restart: true);
        }
        catch (Exception ex)
        {
            ErrorReporter.Capture(ex, "AppUpdateStatus.ApplyOnExit");
        }
    }

    /// <summary>
    /// Applies the downloaded update and restarts now — the user chose to
    /// take the update.
    /// </summary>
    public void StartUpdate()
    {
        UpdateManager? manager;
        UpdateInfo? update;
        lock (_gate) { manager = _manager; update = _update; }
        if (manager is null || update is null) return;

        try
        {
            manager.ApplyUpdatesAndRestart(update);
        }
        catch (Exception ex)
        {
            ErrorReporter.Capture(ex, "AppUpdateStatus.StartUpdate");
        }
    }

    private static readonly TimeSpan RecheckAfter = TimeSpan.FromMinutes(30);
    private UpdateManager? _manager;
    private UpdateInfo? _update;
    private DateTimeOffset? _lastCheck;
    private Task<UpdateCheckResult>? _inFlight;
}

/// <summary>
/// What a feed check decided.
/// </summary>
public enum UpdateCheckOutcome
{
    /// <summary>A newer version is downloaded and staged.</summary>
    Ready,

    /// <summary>The feed has nothing newer than the running build.</summary>
    UpToDate,

    /// <summary>Could not reach the feed, or could not read it.</summary>
    Failed,

    /// <summary>
    /// Not a Velopack install — running from a build folder. There is nothing
    /// to update until the user installs a release.
    /// </summary>
    NotInstalled,
}

public sealed record UpdateCheckResult(UpdateCheckOutcome Outcome, string? Version)
{
    /// <summary>
    /// The version string shown to the user comes from the full release the update targets.
    /// </summary>
    public static UpdateCheckResult ReadyFor(Velopack.UpdateInfo update) =>
        new(UpdateCheckOutcome.Ready, update.TargetFullRelease.Version.ToString());
}
