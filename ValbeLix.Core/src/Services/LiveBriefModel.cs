using System.Net;
using ValbeLix.Core.Backend;
using ValbeLix.Core.Diagnostics;
using ValbeLix.Core.LocalAI;
using ValbeLix.Core.Models;

namespace ValbeLix.Core.Services;

/// <summary>Everything the live brief needs, read fresh each time.</summary>
public sealed record LiveBriefInput(
    IReadOnlyList<TranscriptSegment> Transcript,
    bool IsRecording,
    string Title,
    string Notes,
    int? AttendeeCount,
    int? ScheduledMinutes,
    int ElapsedSeconds);

/// <summary>
/// Drives the NowPage brief: decides when to update, calls the server, and decides when to settle.
/// Has no UI dependency.
/// </summary>
public sealed class LiveBriefModel
{
    /// <summary>
    /// Refreshes start at least this far apart unless forced by a user correction; a request inside
    /// the window becomes one trailing refresh at the window's end.
    /// </summary>
    public static readonly TimeSpan MinInterval = TimeSpan.FromSeconds(30);

    /// <summary>The model must be at least this sure, twice in a row, for the brief to settle.</summary>
    const double SettleProbability = 0.75;

    /// <summary>After this long, a weaker lead is enough to settle.</summary>
    const double SettleAfterSeconds = 720;

    /// <summary>Past twelve minutes, even a weaker lead is kept.</summary>
    const double LaterProbability = 0.60;

    /// <summary>At twenty-five minutes the most-held answer is taken and the brief closes.</summary>
    const double SettleLatestSeconds = 1500;

    /// <summary>Nothing identifiable is said in fewer characters than this, so no call is worth making.</summary>
    const int MinTranscriptChars = 200;

    /// <summary>
    /// Read on every use so each decision sees the current transcript and recording state, not a
    /// snapshot.
    /// </summary>
    readonly Func<LiveBriefInput> _input;

    /// <summary>
    /// Sent with each request so the server can tell meetings apart; replaced only by Reset.
    /// </summary>
    Guid _sessionId = Guid.NewGuid();
    TranscriptFingerprint _sentFingerprint;
    DateTimeOffset? _lastRefreshStart;
    CancellationTokenSource? _inFlight;
    CancellationTokenSource? _trailing;
    /// <summary>
    /// Set when a refresh is asked for while one is in flight; RunAsync replays it once that call
    /// finishes, so several requests collapse into one follow-up.
    /// </summary>
    bool _pendingRefresh;

    /// <summary>For settling: how often each (type, role) pair has been the answer this meeting.</summary>
    readonly Dictionary<string, (int Count, LiveBriefClassification Answer)> _answerCounts = new();
    /// <summary>
    /// Consecutive identical (type, role) answers; settling needs two in a row at or above the
    /// settle probability.
    /// </summary>
    int _sameAnswerStreak;
    (string? Type, string? Role) _lastAnswer;

    // Injection points: production uses the system clock and the real edge function call;
    // tests substitute them.
    internal Func<DateTimeOffset> UtcNow { get; set; } = () => DateTimeOffset.UtcNow;
    internal Func<TimeSpan, CancellationToken, Task> Delay { get; set; } = Task.Delay;
    internal Func<LiveBriefRequest, CancellationToken, Task<LiveBriefResponse>> Invoke { get; set; }
    internal Func<bool> Availability { get; set; } = () => !LocalAISettings.IsOfflineMode;

    // ─── State ───

    public LiveBrief? Brief { get; private set; }
    public LiveBriefClassification? Classification { get; private set; }
    public bool Locked { get; private set; }

    /// <summary>The user picked the type themselves — the server may refine the role, but not the type.</summary>
    public bool UserSetType { get; private set; }

    public bool IsRefreshing { get; private set; }
    public DateTimeOffset? LastUpdated { get; private set; }
    public string? LastError { get; private set; }
    public int RefreshCount { get; private set; }
    public bool IsVisible { get; private set; }

    public bool IsAvailable => Availability();

    public event Action? Changed;

    public LiveBriefModel(SupabaseClient client, Func<LiveBriefInput> input)
    {
        _input = input;
        Invoke = (req, ct) => client.InvokeAsync<LiveBriefRequest, LiveBriefResponse>("live-brief", req, ct);
    }

    /// <summary>A new meeting.</summary>
    public void Reset()
    {
        _inFlight?.Cancel();
        _trailing?.Cancel();
        _inFlight = null;
        _trailing = null;

        Brief = null;
        Classification = null;
        Locked = false;
        UserSetType = false;
        IsRefreshing = false;
        LastUpdated = null;
        LastError = null;
        RefreshCount = 0;

        _sessionId = Guid.NewGuid();
        _sentFingerprint = default;
        _lastRefreshStart = null;
        _pendingRefresh = false;

        _sameAnswerStreak = 0;
        _lastAnswer = (null, null);
        _answerCounts.Clear();

        Changed?.Invoke();
    }

    /// <summary>Recording stopped. Nothing more should be sent or shown as loading.</summary>
    public void Stop()
    {
        _inFlight?.Cancel();
        _trailing?.Cancel();
        _inFlight = null;
        _trailing = null;
        _pendingRefresh = false;

        if (!IsRefreshing) return;
        IsRefreshing = false;
        Changed?.Invoke();
    }

    /// <summary>The transcript grew. Only refreshes if something new was said.</summary>
    public void TranscriptChanged()
    {
        if (!IsAvailable || !IsVisible) return;

        var input = _input();
        if (!input.IsRecording) return;

        // Tentative lines are partial sentences; counting them would refresh on every half-word.
        if (new TranscriptFingerprint(input.Transcript) == _sentFingerprint) return;

        RequestRefresh();
    }

    public void SetVisible(bool visible)
    {
        if (visible == IsVisible) return;
        IsVisible = visible;

        if (visible)
        {
            TranscriptChanged();
        }
        else
        {
            // Off the screen there is nothing to update; the next view brings it up to date.
            _trailing?.Cancel();
            _trailing = null;
        }
    }

    /// <summary>The user picked a type (and maybe a role). This is a correction, so it lands now and locks.</summary>
    public void SetClassification(string? type, string? role)
    {
        // The user has taken over, so whatever is in flight no longer matters.
        _inFlight?.Cancel();
        _inFlight = null;
        IsRefreshing = false;
        _pendingRefresh = false;

        Classification = new LiveBriefClassification
        {
            MeetingType = type,
            TypeProbability = 1,
            MeetingRole = role,
            RoleProbability = role is null ? 0 : 1,
        };
        UserSetType = true;
        // Roles("") cannot match, but a null type reaches Roles(null!), which returns an empty
        // list, so the brief locks at once. With a role given, or a type that has no roles,
        // nothing is left for the model to decide.
        Locked = role is not null || LiveBriefTaxonomy.Roles(type!).Count == 0;

        _sameAnswerStreak = 0;
        _lastAnswer = (null, null);
        _answerCounts.Clear();

        Changed?.Invoke();
        // Forced so a correction is sent at once, even inside the thirty-second window.
        RequestRefresh(force: true);
    }

    // ─── Scheduling ───

    void RequestRefresh(bool force = false)
    {
        if (!IsVisible) return;

        // Only one call at a time; a request now is remembered and replayed after the current call
        // completes.
        if (_inFlight is not null)
        {
            _pendingRefresh = true;
            return;
        }

        // MaxValue on the first refresh, so it never waits.
        var since = _lastRefreshStart is { } last ? UtcNow() - last : TimeSpan.MaxValue;

        if (!force && since < MinInterval)
        {
            // A trailing refresh is already scheduled and will read the newest transcript, so one
            // timer is enough.
            if (_trailing is not null) return;

            // Example: last start 12 seconds ago, so the trailing refresh waits 18 seconds.
            var wait = MinInterval - since;
            var cts = new CancellationTokenSource();
            _trailing = cts;
            _ = TrailingAsync(wait, cts);
            return;
        }

        // An immediate refresh makes any scheduled trailing one redundant.
        _trailing?.Cancel();
        _trailing = null;
        Refresh();
    }

    async Task TrailingAsync(TimeSpan wait, CancellationTokenSource cts)
    {
        try { await Delay(wait, cts.Token); }
        catch (OperationCanceledException) { return; }

        // Guards a delay that finished just as it was cancelled, so a replaced or stopped timer
        // never refreshes.
        if (cts.IsCancellationRequested) return;
        _trailing = null;
        RequestRefresh();
    }

    void Refresh()
    {
        var input = _input();

        // Tentative lines are seconds old and will be re-heard; sending them makes the model
        // react to sentences that get rewritten a moment later.
        var kept = input.Transcript.Where(s => !s.IsTentative).ToList();
        // Any speaker other than "Me" is sent as "Them", so the server sees only two sides.
        var transcript = string.Join("\n", kept.Select(s => (s.Speaker == "Me" ? "Me" : "Them") + ": " + s.Text));

        // Below this there is nothing identifiable, so calling the model is wasted money.
        if (transcript.Length < MinTranscriptChars) return;

        var request = new LiveBriefRequest
        {
            Transcript = transcript,
            Title = input.Title,
            Notes = input.Notes,
            AttendeeCount = input.AttendeeCount is > 0 ? input.AttendeeCount : null,
            ScheduledMinutes = input.ScheduledMinutes is > 0 ? input.ScheduledMinutes : null,
            ElapsedSeconds = input.ElapsedSeconds,
            MeetingType = Classification?.MeetingType,
            MeetingRole = Classification?.MeetingRole,
            Locked = Locked,
            LockType = UserSetType,
            Previous = Brief,
            SessionId = _sessionId.ToString().ToUpperInvariant(),
        };

        // Recorded when the request is made: if the call fails the same transcript is not retried until something new is said.
        _sentFingerprint = new TranscriptFingerprint(kept);
        // Taken before the call so the interval runs from the start of a request, not its end.
        _lastRefreshStart = UtcNow();
        IsRefreshing = true;

        var cts = new CancellationTokenSource();
        _inFlight = cts;
        Changed?.Invoke();

        _ = RunAsync(request, cts);
    }

    async Task RunAsync(LiveBriefRequest request, CancellationTokenSource cts)
    {
        LiveBriefResponse? response = null;
        string? failure = null;

        try
        {
            response = await Invoke(request, cts.Token);
        }
        catch (OperationCanceledException) when (cts.IsCancellationRequested)
        {
            // Cancelled on purpose by Reset, Stop or a user correction; state was already cleared
            // there, so nothing is applied.
            return;
        }
        catch (Exception ex)
        {
            failure = FriendlyError(ex);
            if (!IsExpected(ex)) ErrorReporter.Capture(ex, "LiveBriefModel.Refresh");
        }

        // A call that completed after cancellation must not overwrite the state of a reset or
        // corrected brief.
        if (cts.IsCancellationRequested) return;

        Apply(response, failure, request.ElapsedSeconds);

        _inFlight = null;
        IsRefreshing = false;
        Changed?.Invoke();

        if (_pendingRefresh)
        {
            _pendingRefresh = false;
            // Goes through scheduling again, so the replay still respects the minimum interval.
            RequestRefresh();
        }
    }

    static bool IsExpected(Exception ex) => ex is HttpRequestException or OperationCanceledException;

    static string FriendlyError(Exception ex) => ex switch
    {
        SupabaseHttpException { HttpStatusCode: HttpStatusCode.Unauthorized } => "Sign in again to get the live brief.",
        HttpRequestException or OperationCanceledException => "The brief could not update. It tries again as the conversation moves.",
        _ => "The brief could not be read. It tries again as the conversation moves.",
    };

    // ─── Applying a response ───

    void Apply(LiveBriefResponse? response, string? failure, double elapsed)
    {
        if (response is null)
        {
            // On failure the previous brief and classification stay on screen; only the message
            // changes.
            LastError = failure;
            return;
        }

        var warnings = response.Warnings ?? [];
        // A response without warnings clears the previous error.
        LastError = warnings.FirstOrDefault();

        RefreshCount++;

        var incomingBrief = response.Brief;

        // Brief and classification are independent: a thin classification never blanks the brief on screen.
        if (incomingBrief is not null)
        {
            Brief = incomingBrief;
            LastUpdated = UtcNow();
        }

        // Once locked, only the brief updates; the classification is final.
        if (Locked) return;

        var answer = response.Classification ?? new LiveBriefClassification();

        // The user's type always wins; the model only refines the role underneath it.
        if (UserSetType && Classification?.MeetingType is { } userType && answer.MeetingType != userType)
        {
            answer = new LiveBriefClassification
            {
                MeetingType = userType,
                TypeProbability = 1,
                MeetingRole = null,
                RoleProbability = 0,
            };
        }

        // An answer with no type is ignored, so it never clears a classification already shown.
        if (answer.MeetingType is null) return;

        Classification = answer;

        // Example: answers A, A, B give streaks 1, 2, 1.
        _sameAnswerStreak = answer.MeetingType == _lastAnswer.Type && answer.MeetingRole == _lastAnswer.Role
            ? _sameAnswerStreak + 1
            : 1;
        _lastAnswer = (answer.MeetingType, answer.MeetingRole);

        // A null role gives a key like "standup:", counted apart from any answer with a role.
        var key = answer.MeetingType + ":" + answer.MeetingRole;
        // Keeps the most recent answer for each key, so the 25-minute fallback uses its latest
        // probabilities.
        _answerCounts[key] = ((_answerCounts.TryGetValue(key, out var held) ? held.Count : 0) + 1, answer);

        var roleNeeded = LiveBriefTaxonomy.Roles(answer.MeetingType).Count > 0;

        // When the type has no roles, only the type probability is checked.
        bool Over(double p) => answer.TypeProbability >= p && (!roleNeeded || answer.RoleProbability >= p);

        // Settle once the model is sure and has said the same thing before.
        if (Over(SettleProbability) && _sameAnswerStreak >= 2)
        {
            Locked = true;
            return;
        }

        // Later, keep a weaker lead rather than flipping the whole layout near the end.
        if (elapsed >= SettleAfterSeconds && Over(LaterProbability))
        {
            Locked = true;
            return;
        }

        // At 25 min it still hasn't settled - take what it has been saying most.
        if (elapsed >= SettleLatestSeconds && _answerCounts.Count > 0)
        {
            // On a tie, the entry enumerated first wins; the order for equal counts is not
            // defined.
            Classification = _answerCounts.Values.OrderByDescending(v => v.Count).First().Answer;
            Locked = true;
        }
    }
}
