/*
 * Takes a meeting recording from its start to a saved, analyzed meeting. Start builds a Session,
 * subscribes to the recorder's chunk events and writes an interruption marker. Each chunk feeds
 * either a cloud live client or a one-at-a-time local transcription chain, and PublishLive merges
 * both lanes into one live transcript. StopManualOrAuto hands off to FinishAsync on a pool thread,
 * which stops the recorder, waits for the lanes and builds a Job. ProcessAsync then transcribes
 * (reusing the live cloud transcript when it is usable), titles, summarizes, saves and analyzes,
 * and Done clears the marker, the recovery entry and the WAVs. Recordings recovered at launch take
 * the same ProcessAsync path, and the IsRecording and IsProcessing flags keep that work to one at
 * a time.
 */
using System.Globalization;
using System.IO;
using System.Text.Json;
using System.Windows.Threading;
using ValbeLix.Audio;
using ValbeLix.Core.Backend;
using ValbeLix.Core.Config;
using ValbeLix.Core.Diagnostics;
using ValbeLix.Core.LocalAI;
using ValbeLix.Core.Models;
using ValbeLix.Core.Services;
using ValbeLix.Core.Stores;
using ValbeLix.Core.Transcription;

namespace ValbeLix.App.Services;

/// <summary>
/// Records a meeting from the start button (or an accepted mic / calendar prompt) to the saved,
/// analyzed meeting: drives <see cref="RecordingManager"/>, feeds the live transcript, keeps the
/// drafts the session screen edits, and after the stop transcribes, titles, summarizes and saves.
/// Every event is raised on the UI thread.
/// </summary>
public sealed class RecordingCoordinator
{
    private readonly AppServices _services;
    /// <summary>
    /// SyncMonitors starts and stops it, and its ActiveChanged event is what raises the mic prompt.
    /// </summary>
    private readonly MicUsageDetector _micDetector = new();
    /// <summary>
    /// Fetches today's events through the calendar service, and its MeetingStarting event opens the
    /// prompt with the CalendarPrompt source.
    /// </summary>
    private readonly CalendarMeetingMonitor _calendarMonitor;
    /// <summary>
    /// Fires once after MaxDuration of recording. ShowCheckin stops it, and only a "keep recording"
    /// answer starts it again, so the check-in comes back after each further MaxDuration.
    /// </summary>
    private readonly DispatcherTimer _checkinTimer = new() { Interval = RecordingManager.MaxDuration };
    /// <summary>
    /// Holds the ids of meetings whose analysis is still running. It is locked on every use because
    /// AnalyzeAsync changes it from a pool thread while WaitsForAnalysis may read it from any
    /// thread.
    /// </summary>
    private readonly HashSet<Guid> _analysisPending = new();
    /// <summary>
    /// Holds the current or most recent recording and stays set after the stop until the next Start
    /// replaces it. Callbacks compare against it by reference, which drops events that belong to an
    /// older session.
    /// </summary>
    private Session? _session;
    /// <summary>
    /// Replaced as a whole list rather than changed in place, so a reader on another thread always
    /// sees a complete transcript.
    /// </summary>
    private IReadOnlyList<TranscriptSegment> _live = Array.Empty<TranscriptSegment>();
    /// <summary>
    /// Frozen at the stop, so ElapsedSeconds keeps showing the final length after the recorder has
    /// stopped.
    /// </summary>
    private double _finishedSeconds;
    /// <summary>
    /// At most one prompt is shown at a time. Its handlers compare the window against this field,
    /// so a window that was hidden or replaced does nothing.
    /// </summary>
    private MicPromptWindow? _prompt;
    private StillRecordingPromptWindow? _checkin;
    /// <summary>
    /// These are 0/1 flags switched with Interlocked.Exchange, so a second concurrent call to the
    /// matching launch method returns at once instead of running twice.
    /// </summary>
    private int _uploading, _recovering;

    public event Action? StateChanged;
    public event Action<Meeting>? RecordingFinished;
    public event Action<Guid>? AnalysisFinished;
    /// <summary>
    /// Carries a message meant for the user: the start error, the processing failure text or the
    /// queued-save notice.
    /// </summary>
    public event Action<string>? ProcessingFailed;
    /// <summary>
    /// Each step's status line. Finish sends "" to clear it.
    /// </summary>
    public event Action<string>? ProcessingStatus;
    public event Action<IReadOnlyList<TranscriptSegment>>? LiveTranscriptChanged;
    public event Action? CalendarContextResolved;
    /// <summary>
    /// Becomes true when ProcessAsync starts reading the drafts and false again in Finish.
    /// SetSaving only raises it when the value actually changes.
    /// </summary>
    public event Action<bool>? SavingMeetingChanged;

    public bool IsRecording { get; private set; }
    /// <summary>
    /// Stays true from the stop, or from the start of a recovered job, until Finish. While it is
    /// set, MayRecord refuses new recordings.
    /// </summary>
    public bool IsProcessing { get; private set; }
    public bool IsSavingMeeting { get; private set; }

    /// <summary>The calendar event this recording belongs to, once resolved.</summary>
    public CalendarEvent? ActiveCalendarEvent { get; private set; }
    public IReadOnlyList<TranscriptSegment> LiveTranscript => _live;
    /// <summary>
    /// Formatted again on every read from the last published segments.
    /// </summary>
    public string LiveTranscriptText => TranscriptAssembler.Format(_live);

    // Drafts the session screen edits; they are read when the meeting is saved.
    public string DraftTitle { get; set; } = "";
    public string DraftNotes { get; set; } = "";
    public List<string> DraftManualPersonEmails { get; } = new();
    /// <summary>
    /// The default HashSet comparer is ordinal, so an attendee is only removed when the text
    /// matches exactly, case included.
    /// </summary>
    public ICollection<string> DraftRemovedAttendees { get; } = new HashSet<string>();

    /// <summary>
    /// While recording this is the recorder's running value; afterwards it is the value captured at
    /// the stop.
    /// </summary>
    public double ElapsedSeconds => IsRecording ? _services.Recording.ElapsedSeconds : _finishedSeconds;

    /// <summary>
    /// Wires the detectors, the recorder and the auth and profile events to this coordinator, then
    /// brings the monitors in line with the current sign-in state.
    /// </summary>
    public RecordingCoordinator(AppServices services)
    {
        _services = services;
        // The monitor passes its own cancellation token, which goes through to today's calendar
        // fetch.
        _calendarMonitor = new CalendarMeetingMonitor(ct => _services.Calendar.FetchTodayAsync(ct: ct));
        // The event is handled through UiDispatch.Run because prompt windows must be made on the
        // UI thread. No app name is passed, so the prompt shows the calendar wording.
        _calendarMonitor.MeetingStarting += ev => UiDispatch.Run(() => ShowPrompt(null, ev, RecordingSource.CalendarPrompt));
        // The returned task is discarded. Its calendar lookup and app detection catch their own
        // failures.
        _micDetector.ActiveChanged += active => _ = OnMicActiveChangedAsync(active);
        _checkinTimer.Tick += (_, _) => ShowCheckin();
        // A recording the coordinator did not start (a roleplay call) is shown on the window too.
        _services.Recording.RecordingStateChanged += _ => RaiseStateChanged();
        // The private model's steps are the status line while a recording is processed.
        _services.LocalAI.Progress += message => { if (IsProcessing) Status(message); };
        // The detectors run only while recording is allowed: signed in and let in by the billing gate.
        _services.Auth.AuthStateChanged += _ => SyncMonitors();
        // A billing-gate change can allow or block recording, so the detectors are started or
        // stopped to match.
        _services.Profile.Changed += SyncMonitors;
        // Runs once here so that a user who is already signed in when the coordinator is built
        // gets the detectors running.
        SyncMonitors();
    }

    /// <summary>A recording may start only for a signed-in user the billing gate lets in, once the recording consent is given.</summary>
    private bool MayRecord => _services.Auth.IsAuthenticated && _services.Profile.CanUseApp && MainWindow.OnboardingComplete
        && !IsRecording && !IsProcessing && !_services.ExternalRecordingSessionActive && !_services.Recording.IsRecording;

    private void SyncMonitors()
    {
        // Only sign-in and the billing gate are checked here. Onboarding and any recording already
        // running are checked later by MayRecord, when a prompt would show or a start is asked
        // for.
        if (_services.Auth.IsAuthenticated && _services.Profile.CanUseApp) { _micDetector.Start(); _calendarMonitor.Start(); }
        else { _micDetector.Stop(); _calendarMonitor.Stop(); }
    }

    // MARK: - Start

    /// <summary>The start button and Ctrl+R (App.ToggleRecording).</summary>
    public void StartManual() => Start(RecordingSource.Manual);

    /// <summary>
    /// Used by every start: the button, an accepted mic prompt and an accepted calendar prompt. The
    /// calendar event is passed only when the prompt already knew it.
    /// </summary>
    private void Start(RecordingSource source, CalendarEvent? calendarEvent = null)
    {
        // When recording is not allowed this returns silently, including when a recording is
        // running or still being processed, so a second start does nothing.
        if (!MayRecord) return;
        // Any open mic prompt is hidden, so it cannot start a second recording after this one.
        ClosePrompt();
        // Read once and stored in the marker through ProcessingMode, so a recovered recording is
        // processed in the same mode it was recorded in.
        var isPrivate = LocalAISettings.IsOfflineMode;
        var session = new Session(LocalAISettings.UsesLocalFileTranscription(isPrivate));
        // Cloud live clients are made only when neither local transcription nor private mode
        // applies. With no clients and no local lane, OnChunk drops every chunk, and the
        // transcript comes from the WAVs after the stop.
        if (!session.Local && !isPrivate)
        {
            // Cloud live transcript: one client per lane, fed by the recorder's chunk events.
            session.MicClient = new LiveTranscriptionClient(_services.Http, _services.Supabase.TryGetValidAccessTokenAsync);
            // The token source is passed as a method rather than a token, so each send can ask for
            // a currently valid access token.
            session.SystemClient = new LiveTranscriptionClient(_services.Http, _services.Supabase.TryGetValidAccessTokenAsync);
            // These handlers capture this session, so PublishLive ignores a lane that belongs to
            // an earlier recording.
            session.MicClient.SegmentsChanged += () => PublishLive(session);
            session.SystemClient.SegmentsChanged += () => PublishLive(session);
        }

        // Set before the recorder starts, so chunk events that arrive straight after Start already
        // find the new session.
        _session = session;
        _live = Array.Empty<TranscriptSegment>();
        ActiveCalendarEvent = calendarEvent;
        // A calendar prompt fills in the title. Otherwise the title stays empty until the user
        // types one or ResolveCalendarAsync fills it.
        DraftTitle = calendarEvent?.Summary ?? "";
        DraftNotes = "";
        DraftManualPersonEmails.Clear();
        DraftRemovedAttendees.Clear();
        // Subscribed before Start so that no early chunk is missed. If Start throws, Unsubscribe
        // removes these handlers again.
        _services.Recording.MicChunkReady += OnMicChunk;
        _services.Recording.SystemChunkReady += OnSystemChunk;
        try
        {
            _services.Recording.Start(source);
        }
        catch (Exception ex)
        {
            // After a failed start IsRecording stays false and no marker is written, so the next
            // start is allowed.
            Unsubscribe();
            ErrorReporter.Capture(ex, "RecordingCoordinator.Start");
            Analytics.Capture(AnalyticsEvents.RecordingStartFailed);
            UiDispatch.Run(() => ProcessingFailed?.Invoke("The recording could not start: " + ex.Message));
            return;
        }
        // Called only after the recorder has started, and only when chunks will be transcribed on
        // this PC.
        if (session.Local) _services.LocalTranscription.Prewarm();

        // The marker stores bare file names, and Job joins them back with RecordingsDir. UserId
        // lets recovery hand the recording to the user who made it.
        session.Marker = WithCalendar(new InterruptedRecordings.Marker
        {
            MicFileName = Path.GetFileName(_services.Recording.CurrentMicWavPath!),
            SystemFileName = Path.GetFileName(_services.Recording.CurrentSystemWavPath!),
            StartedAt = DateTimeOffset.Now,
            MicBleedGated = !_services.Recording.DisableMicGating,
            ProcessingMode = isPrivate ? InterruptedRecordings.PrivateMode : InterruptedRecordings.CloudMode,
            UserId = _services.Auth.UserId,
        }, calendarEvent);
        // The path is kept so that Done can end the marker and recovery can skip the marker of the
        // recording still running.
        session.MarkerPath = InterruptedRecordings.Write(RecordingPaths.RecordingsDir, session.Marker);
        // Set only after the marker is on disk, so any recording reported as running can also be
        // recovered.
        IsRecording = true;
        Analytics.Capture(AnalyticsEvents.RecordingStarted, new Dictionary<string, object> { ["source"] = source.ToString() });
        _checkinTimer.Start();
        RaiseStateChanged();
        // When the prompt supplied the event, the screen is told at once. Otherwise the lookup
        // runs in the background.
        if (calendarEvent is not null) CalendarContextResolved?.Invoke();
        else _ = ResolveCalendarAsync(session);
    }

    /// <summary>
    /// Needs no try block, because EventInProgressAsync turns every failure into null.
    /// </summary>
    private async Task ResolveCalendarAsync(Session session)
    {
        var ev = await EventInProgressAsync();
        // When no event is in progress, the recording simply goes on without calendar context.
        if (ev is null) return;
        UiDispatch.Run(() =>
        {
            // A later recording must not take this one's event.
            if (_session != session || !IsRecording) return;
            // Only reached while the same session is still recording, which the check above makes
            // sure of.
            ActiveCalendarEvent = ev;
            // A title the user has already typed is kept; only an empty draft takes the event's
            // summary.
            if (DraftTitle.Length == 0) DraftTitle = ev.Summary ?? "";
            session.Marker = WithCalendar(session.Marker, ev);
            // The marker is written again so that a crash from here on recovers the recording with
            // its calendar title, attendees and scheduled times.
            InterruptedRecordings.Write(RecordingPaths.RecordingsDir, session.Marker);
            CalendarContextResolved?.Invoke();
        });
    }

    /// <summary>Today's timed event that started (or starts within five minutes) and has not ended.</summary>
    private async Task<CalendarEvent?> EventInProgressAsync()
    {
        // Keeps events whose start is at most -FireWindowStartSeconds seconds after now and whose
        // end (or start plus one hour when there is no end) is still ahead. Of those, the one
        // whose start is closest to now in either direction wins. For example, at 10:40 an event
        // that started at 10:00 with no end counts until 11:00.
        try
        {
            // Taken once so that the filter and the ordering measure from the same instant.
            var now = DateTimeOffset.Now;
            // Continues off the UI thread, so every caller that touches UI state goes through
            // UiDispatch.Run.
            var events = await _services.Calendar.FetchTodayAsync().ConfigureAwait(false);
            return events
                .Where(e => !e.IsAllDay && e.StartDate is { } s
                    && (s - now).TotalSeconds <= -CalendarMeetingMonitor.FireWindowStartSeconds
                    && (e.EndDate ?? s.AddHours(1)) > now)
                .OrderBy(e => Math.Abs((e.StartDate!.Value - now).TotalSeconds))
                .FirstOrDefault();
        }
        catch (NoCalendarAccessException) { return null; }
        catch (Exception ex)
        {
            // Any other failure is reported and treated as "no event", so a calendar error never
            // blocks a recording or a prompt.
            ErrorReporter.Capture(ex, "RecordingCoordinator.EventInProgress");
            return null;
        }
    }

    /// <summary>
    /// Returns the marker unchanged when there is no event. Otherwise `with` makes a new record,
    /// and the caller stores it in place of the old one.
    /// </summary>
    private static InterruptedRecordings.Marker WithCalendar(InterruptedRecordings.Marker marker, CalendarEvent? ev) =>
        ev is null ? marker : marker with
        {
            CalendarEventId = ev.Id,
            CalendarTitle = ev.Summary,
            CalendarAttendees = ev.AttendeeIdentifiers,
            ScheduledStart = ev.StartDate,
            ScheduledEnd = ev.EndDate,
        };

    // MARK: - Live transcript

    private void OnMicChunk(byte[] wav, double offset, int sampleRate, int channels) => OnChunk(wav, offset, sampleRate, channels, mic: true);

    /// <summary>
    /// Same path as the mic lane, with the lane flag turned off.
    /// </summary>
    private void OnSystemChunk(byte[] wav, double offset, int sampleRate, int channels) => OnChunk(wav, offset, sampleRate, channels, mic: false);

    /// <summary>
    /// Runs on whatever thread the recorder raises its chunk events on. The offset is the chunk's
    /// position on its own lane's timeline.
    /// </summary>
    private void OnChunk(byte[] wav, double offset, int sampleRate, int channels, bool mic)
    {
        // Read once into a local, so a Start on another thread cannot change the session partway
        // through this method.
        if (_session is not { } session) return;
        // The lowercase label goes to the service with the chunk. When the transcript is built,
        // Lines labels each cloud lane "Me" or "Them" by itself.
        if (!session.Local)
        {
            // The client swallows network errors and counts them as failed chunks.
            _ = (mic ? session.MicClient : session.SystemClient)?.SendChunkAsync(
                wav, mic ? "me" : "them", Locale, offset, sampleRate, channels);
            // The send task is not awaited. FinishAsync later waits for each client with
            // WhenIdleAsync.
            return;
        }

        // Local chunks are transcribed one at a time, in arrival order.
        lock (session.LocalSegments)
        {
            // Each chunk is chained onto the previous tail, and Unwrap makes the new tail finish
            // only when its transcription does, so chunks run one after another. The lock keeps
            // mic and system chunks from reading the same tail at once. FinishAsync awaits the
            // final tail.
            session.LocalQueue = session.LocalQueue.ContinueWith(async _ =>
            {
                // Every failure is caught inside the link, so the chain never faults and awaiting
                // it in FinishAsync does not throw.
                try
                {
                    // The offset places the returned segments on their lane's timeline. The system
                    // lane is moved onto the mic timeline later, by Shift.
                    var segments = await _services.LocalTranscription.TranscribeWavAsync(wav, mic ? "Me" : "Them", offset).ConfigureAwait(false);
                    // Both lists are guarded by the LocalSegments lock, the same lock
                    // Session.Transcript takes when it copies them.
                    lock (session.LocalSegments) (mic ? session.LocalSegments : session.LocalSystemSegments).AddRange(segments);
                    PublishLive(session);
                }
                catch (Exception ex) { ErrorReporter.Capture(ex, "RecordingCoordinator.LocalChunk"); }
            }, TaskScheduler.Default).Unwrap();
        }
    }

    /// <summary>
    /// Called from the cloud client events, from the local chain and once more by FinishAsync. It
    /// rebuilds the whole merged transcript each time.
    /// </summary>
    private void PublishLive(Session session)
    {
        if (_session != session) return;
        // While recording, SystemOffset is null and the recorder's running offset is used. After
        // the stop, the measured value is used.
        var live = session.Transcript(session.SystemOffset ?? _services.Recording.SystemStartOffsetSeconds);
        _live = live;
        // The list is captured in a local, so the UI gets the transcript that was built here even
        // if another publish replaces _live first.
        UiDispatch.Run(() => LiveTranscriptChanged?.Invoke(live));
    }

    /// <summary>
    /// Called both on a failed start and in FinishAsync's finally block, so the chunk handlers
    /// never outlive the recording.
    /// </summary>
    private void Unsubscribe()
    {
        _services.Recording.MicChunkReady -= OnMicChunk;
        _services.Recording.SystemChunkReady -= OnSystemChunk;
    }

    // MARK: - Prompts

    private async Task OnMicActiveChangedAsync(bool active)
    {
        // When the mic goes quiet before anyone answers, the prompt is hidden.
        if (!active)
        {
            // The call ended before anyone answered the prompt.
            UiDispatch.Run(ClosePrompt);
            return;
        }

        // No prompt is shown while recording is not allowed. Only the case of an existing
        // recording is counted as suppressed.
        if (!MayRecord)
        {
            if (IsRecording) Analytics.Capture(AnalyticsEvents.MicPromptSuppressed);
            return;
        }

        Analytics.Capture(AnalyticsEvents.MicActivityDetected);
        DetectedMeetingApp? app = null;
        // When detection fails the app stays null, and the prompt shows without an app name.
        try { app = MeetingAppDetector.Detect(_micDetector.QueryActiveCaptureSessions()); }
        catch (Exception ex) { ErrorReporter.Capture(ex, "RecordingCoordinator.DetectMeetingApp"); }
        // Looked up before the prompt is shown, so the prompt can name the meeting.
        var ev = await EventInProgressAsync();
        // MayRecord is checked again inside ShowPrompt, because things may have changed during the
        // awaited lookup.
        UiDispatch.Run(() => ShowPrompt(app?.DisplayName, ev, RecordingSource.MicActivated));
    }

    /// <summary>
    /// Shows the prompt, or reuses the one already open, and then adds the calendar details when an
    /// event is known.
    /// </summary>
    private void ShowPrompt(string? appName, CalendarEvent? ev, RecordingSource source)
    {
        if (!MayRecord) return;
        // A second call while a prompt is open makes no new window. Accepted still starts with the
        // source and event captured when the window was made; a later call only changes the text.
        if (_prompt is null)
        {
            var prompt = new MicPromptWindow(appName);
            // Clearing the field before Start stops a second Accepted from the same window from
            // starting twice.
            prompt.Accepted += () => { if (_prompt != prompt) return; _prompt = null; Start(source, ev); };
            prompt.Closed += (_, _) => { if (_prompt == prompt) _prompt = null; };
            _prompt = prompt;
            prompt.Show();
            // Counted only when a window is newly shown, not when an open one is updated.
            Analytics.Capture(AnalyticsEvents.NotificationShown, new Dictionary<string, object> { ["kind"] = source.ToString() });
        }

        if (ev is not null)
        {
            // Adds the start in the current culture's short-time format, for example " · 2:00 PM"
            // under en-US. It is empty when the event has no start.
            var at = ev.StartDate is { } s ? " · " + s.ToLocalTime().ToString("t", CultureInfo.CurrentCulture) : "";
            // With no app and no summary, the text reads "Meeting" and "Your calendar · … · Record
            // this meeting?".
            _prompt.UpdateWithCalendarEvent(ev.Summary ?? "Meeting", (appName ?? "Your calendar") + at + " · Record this meeting?");
        }
    }

    /// <summary>
    /// Hidden, not closed: the prompt's own timer closes it later, and a window must not be
    /// closed twice.
    /// </summary>
    private void ClosePrompt()
    {
        _prompt?.Hide();
        // Clearing the field makes the hidden window's Accepted and Closed handlers do nothing,
        // because both compare against _prompt.
        _prompt = null;
    }

    /// <summary>After <see cref="RecordingManager.MaxDuration"/> of recording, ask whether the meeting is still going.</summary>
    private void ShowCheckin()
    {
        // The timer is stopped straight away, so no second check-in fires while this one is
        // waiting for an answer.
        _checkinTimer.Stop();
        if (!IsRecording || _checkin is not null) return;
        Analytics.Capture(AnalyticsEvents.RecordingCheckinShown);
        // The elapsed time is passed to the window so that it can show how long the recording has
        // run.
        var checkin = new StillRecordingPromptWindow(TimeSpan.FromSeconds(ElapsedSeconds));
        checkin.KeptRecording += () =>
        {
            // Ignored when this window is no longer the current one. Otherwise the timer restarts,
            // and the next check-in comes after another MaxDuration.
            if (_checkin != checkin) return;
            Analytics.Capture(AnalyticsEvents.RecordingCheckinContinued);
            _checkinTimer.Start();
        };
        checkin.StopRequested += () => { if (_checkin == checkin) StopManualOrAuto(); };
        // Counted separately from a stop the user asked for, then handled the same way.
        checkin.TimedOut += () =>
        {
            if (_checkin != checkin) return;
            Analytics.Capture(AnalyticsEvents.RecordingAutoStopped);
            StopManualOrAuto();
        };
        // The field is cleared only if it still points to this window.
        checkin.Closed += (_, _) => { if (_checkin == checkin) _checkin = null; };
        _checkin = checkin;
        checkin.Show();
    }

    // MARK: - Stop

    public void StopManualOrAuto()
    {
        // Returns when nothing is recording, so a second stop, whether from the button, the
        // check-in or its timeout, does nothing.
        if (!IsRecording || _session is not { } session) return;
        _checkinTimer.Stop();
        // Hidden like the mic prompt; it closes itself.
        _checkin?.Hide();
        _checkin = null;
        // Captured before IsRecording turns false, so ElapsedSeconds does not jump to zero.
        _finishedSeconds = _services.Recording.ElapsedSeconds;
        // Both flags change before the state event, so the UI never sees a gap where a new
        // recording could start.
        IsRecording = false;
        IsProcessing = true;
        Analytics.Capture(AnalyticsEvents.RecordingStopped, new Dictionary<string, object> { ["duration_seconds"] = (int)_finishedSeconds });
        RaiseStateChanged();
        Status("Saving the recording…");
        // The stop and all processing run on a pool thread. The UI thread returns at once, and
        // results come back through UiDispatch.Run.
        _ = Task.Run(() => FinishAsync(session));
    }

    /// <summary>
    /// Stops the recorder, drains the live lanes, updates the marker with measured values and
    /// passes a Job to ProcessAsync.
    /// </summary>
    private async Task FinishAsync(Session session)
    {
        FinishedRecording finished;
        try
        {
            // The WAVs stay until the meeting is saved: the file routes and recovery read them.
            finished = _services.Recording.Stop(preserveSourceWavs: true);
        }
        catch (Exception ex)
        {
            // The marker from Start stays on disk, so the recording is picked up again at the next
            // launch.
            Fail(ex, "RecordingCoordinator.Stop");
            return;
        }
        finally
        {
            // Runs on both paths, so chunk handlers are removed even when Stop throws.
            Unsubscribe();
        }

        // Set before the final publish, so the last live transcript uses the measured offset
        // instead of the recorder's running value.
        session.SystemOffset = finished.SystemStartOffsetSeconds;
        // Each cloud client gets up to 15 seconds to finish its sends. The local chain is awaited
        // with no time limit.
        await Task.WhenAll(
            session.MicClient?.WhenIdleAsync(TimeSpan.FromSeconds(15)) ?? Task.CompletedTask,
            session.SystemClient?.WhenIdleAsync(TimeSpan.FromSeconds(15)) ?? Task.CompletedTask,
            session.LocalQueue).ConfigureAwait(false);
        // Updates the screen one last time with every chunk included.
        PublishLive(session);
        var live = session.Transcript(finished.SystemStartOffsetSeconds);

        // The marker is written with the measured offset and gating, so a crash during processing
        // recovers with the same values.
        var marker = session.Marker with
        {
            SystemOffsetSeconds = finished.SystemStartOffsetSeconds,
            MicBleedGated = finished.MicBleedGated,
        };
        InterruptedRecordings.Write(RecordingPaths.RecordingsDir, marker);
        // The live cloud transcript is the final one unless a lane failed throughout.
        var cloudWorked = session.MicClient is { } m && session.SystemClient is { } s && !m.AllChunksFailed && !s.AllChunksFailed;
        // The live transcript is reused only when both cloud lanes exist and neither failed every
        // chunk. A local session has no clients, so its live segments are not reused and its WAVs
        // are transcribed again.
        await ProcessAsync(new Job(marker, session.MarkerPath, finished.DurationSeconds, DateTimeOffset.Now,
            finished.MixedM4aPath, finished.MicOnlyM4aPath, cloudWorked ? live : null, FromSession: true, Note: null)).ConfigureAwait(false);
    }

    // MARK: - Processing (a stopped or a recovered recording)

    private sealed record Job(
        InterruptedRecordings.Marker Marker, string? MarkerPath, double Duration, DateTimeOffset FinishedAt,
        string? MixedM4aPath, string? MicOnlyM4aPath, IReadOnlyList<TranscriptSegment>? Live, bool FromSession, string? Note)
    {
        /// <summary>
        /// A new id is made for each Job. It keys the recovery entry that keeps this job's audio
        /// from being swept away.
        /// </summary>
        public Guid Id { get; } = Guid.NewGuid();
        /// <summary>
        /// Rebuilt from RecordingsDir and the marker's bare file names, which works for both a live
        /// session and a recovered one.
        /// </summary>
        public string MicWav => Path.Combine(RecordingPaths.RecordingsDir, Marker.MicFileName);
        public string SystemWav => Path.Combine(RecordingPaths.RecordingsDir, Marker.SystemFileName);
    }

    /// <summary>
    /// Shared by a stopped recording and a recovered one. FromSession decides whether the drafts
    /// and the live calendar event are used or only the marker.
    /// </summary>
    private async Task ProcessAsync(Job job)
    {
        var marker = job.Marker;
        // Set again here because recovery enters without going through StopManualOrAuto.
        IsProcessing = true;
        RaiseStateChanged();
        // Until the meeting is saved, the recovery store names its audio so nothing sweeps it away.
        ProcessingRecoveryStore.Set(job.Id, new ProcessingRecoveryStore.Entry
        {
            UserId = marker.UserId,
            Note = job.Note,
            SourceAudioFileNames = [marker.MicFileName, marker.SystemFileName],
            SystemOffsetSeconds = marker.SystemOffsetSeconds,
            MicBleedGated = marker.MicBleedGated,
        });
        try
        {
            // Any failure from here on, including RequireFileTranscriber, goes to the catch below,
            // which leaves the marker and WAVs for the next launch.
            Status("Transcribing…");
            var (segments, engine) = await TranscribeAsync(job).ConfigureAwait(false);
            var transcript = TranscriptAssembler.Format(segments);

            // From here on the drafts are read, so the session screen locks them.
            SetSaving(true);
            // A live session reads the current event, which may have been resolved after the
            // start. A recovered one reads the attendees stored in its marker.
            var calendarAttendees = job.FromSession ? ActiveCalendarEvent?.AttendeeIdentifiers : marker.CalendarAttendees;
            var attendees = (calendarAttendees ?? []).Where(a => !job.FromSession || !DraftRemovedAttendees.Contains(a)).ToList();
            var notes = job.FromSession ? DraftNotes.Trim() : "";
            // A recovered recording's title comes only from its marker's calendar title.
            var title = (job.FromSession ? DraftTitle : marker.CalendarTitle ?? "").Trim();
            // A title is generated only when none was given and there is a transcript. A failed
            // generation gives "", which falls through to the dated default below.
            if (title.Length == 0 && transcript.Length > 0)
            {
                Status("Generating title…");
                title = await GenerateTitleAsync(transcript, marker.IsPrivate).ConfigureAwait(false);
            }
            // The default uses the recording's start in the local time zone, in the current
            // culture's month-day-year form.
            if (title.Length == 0) title = "Meeting " + marker.StartedAt.ToLocalTime().ToString("MMM d, yyyy", CultureInfo.CurrentCulture);

            string? summary = null;
            // An empty transcript is never summarized, so the meeting is saved without a summary
            // and analysis is skipped.
            if (transcript.Length > 0)
            {
                Status("Summarizing…");
                summary = await SummarizeAsync(transcript, notes, title, attendees, job.Duration, marker.IsPrivate).ConfigureAwait(false);
            }

            Status("Saving meeting…");
            Meeting meeting;
            try
            {
                // The scheduled duration comes from the calendar times when both are set and end
                // after start; for example, 10:00–10:30 gives 1800 seconds. Otherwise the audio
                // length is used. Only bare file names are stored for the audio.
                meeting = await _services.Meetings.CreateMeetingAsync(
                    title: title,
                    transcript: transcript,
                    transcriptSegments: segments,
                    scheduledDurationSeconds: marker.ScheduledEnd - marker.ScheduledStart is { TotalSeconds: > 0 } scheduled ? scheduled.TotalSeconds : job.Duration,
                    provider: null,
                    model: null,
                    summary: summary,
                    notes: notes,
                    attendees: attendees.Count > 0 ? attendees : null,
                    finishedAt: job.FinishedAt,
                    scheduledStartedAt: marker.ScheduledStart,
                    googleEventId: marker.CalendarEventId,
                    source: marker.IsPrivate ? LocalMeetingRepository.LocalSource : ValbeLixConfig.MeetingSource,
                    isArchived: null,
                    transcriptionEngine: engine,
                    speakerLabels: null,
                    audioDurationSeconds: job.Duration,
                    audioUploadPending: null,
                    audioUploadLastError: null,
                    localAnalysisPendingAt: null,
                    audioFileName: job.MixedM4aPath is { } mixed ? Path.GetFileName(mixed) : null,
                    micAudioFileName: job.MicOnlyM4aPath is { } micOnly ? Path.GetFileName(micOnly) : null,
                    manualPersonEmails: job.FromSession && DraftManualPersonEmails.Count > 0 ? DraftManualPersonEmails.ToList() : null).ConfigureAwait(false);
            }
            catch (MeetingSaveQueuedException queued)
            {
                // The save is queued for UploadPendingMeetingsAsync: the recording is done with,
                // but the row is uncertain, so it is neither shown nor analyzed now.
                Done(job);
                // Finish clears the processing state and shows the queued message in place of
                // opening the meeting.
                Finish(() => ProcessingFailed?.Invoke(queued.Message));
                return;
            }

            // Counted only once the meeting row exists.
            Analytics.Capture(AnalyticsEvents.MeetingCreated, new Dictionary<string, object>
            {
                ["duration_seconds"] = (int)job.Duration,
                ["has_transcript"] = transcript.Length > 0,
                ["has_notes"] = notes.Length > 0,
            });
            // Runs before analysis, so the marker, the recovery entry and the encoded WAVs are
            // gone as soon as the meeting is saved.
            Done(job);
            if (job.Note is not null)
            {
                // The note a recovered recording carries is stored with the meeting, and the
                // recovery entry is now keyed by the meeting id rather than the job id.
                meeting.ProcessingNote = job.Note;
                ProcessingRecoveryStore.Set(meeting.Id, ProcessingRecoveryStore.Entry.From(meeting));
            }

            // Analysis needs a non-empty summary and the store's own check on the meeting.
            var analyze = !string.IsNullOrWhiteSpace(summary) && MeetingStore.CanRunChapterAnalysis(meeting);
            if (analyze)
            {
                // Added before RecordingFinished is raised, so the screen that opens the meeting
                // already sees WaitsForAnalysis as true.
                lock (_analysisPending) _analysisPending.Add(meeting.Id);
                _services.Meetings.SetPreparingStage(meeting.Id, "Building your coaching");
            }
            // A recovered recording is saved without taking the window to it.
            Finish(() => { if (job.FromSession) RecordingFinished?.Invoke(meeting); });
            // Runs after Finish, so IsProcessing is already false while the analysis runs. A new
            // recording, or the next recovered one, can go ahead in the meantime.
            if (analyze) await AnalyzeAsync(meeting.Id).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            // The marker and the WAVs stay, so the next launch recovers this recording.
            ProcessingRecoveryStore.Remove(job.Id);
            // Finish also turns IsSavingMeeting off, so a failure after the drafts were locked
            // unlocks them.
            Fail(ex, "RecordingCoordinator.Process");
        }
    }

    /// <summary>
    /// Returns the segments along with the engine name that is stored on the meeting.
    /// </summary>
    private async Task<(List<TranscriptSegment> Segments, string Engine)> TranscribeAsync(Job job)
    {
        var marker = job.Marker;
        // A non-empty live transcript is used as it is. An empty one falls through to file
        // transcription.
        if (job.Live is { Count: > 0 } live) return (live.ToList(), "cloud-live");

        // May throw when no file transcriber is available for this mode. ProcessAsync reports that
        // through Fail.
        LocalAISettings.RequireFileTranscriber(marker.IsPrivate);
        var local = LocalAISettings.UsesLocalFileTranscription(marker.IsPrivate);
        // System audio that bleeds into the mic is muted on the mic leg, on the mic's timeline.
        IReadOnlyList<TimeRange> muting = marker.MicBleedGated
            ? SystemAudioGate.Shifted(SystemAudioGate.ActiveIntervals(job.SystemWav), marker.SystemOffsetSeconds)
            : Array.Empty<TimeRange>();

        // A missing WAV gives an empty lane rather than an error, so a recording whose lane was
        // never written still saves.
        async Task<IReadOnlyList<TranscriptSegment>> Leg(string path, string speaker, IReadOnlyList<TimeRange> mute) =>
            !File.Exists(path) ? Array.Empty<TranscriptSegment>()
            : local ? await _services.LocalTranscription.TranscribeAsync(path, speaker, mute).ConfigureAwait(false)
            : await _services.RemoteFileTranscription.TranscribeAsync(path, speaker, mute).ConfigureAwait(false);

        // Only the mic leg is muted, at the times when system audio was active, already shifted
        // onto the mic timeline.
        var mic = await Leg(job.MicWav, "Me", muting).ConfigureAwait(false);
        var system = await Leg(job.SystemWav, "Them", Array.Empty<TimeRange>()).ConfigureAwait(false);
        // System segments are moved onto the mic timeline before merging. With an offset of 0.4, a
        // system segment at 12.0 s lands at 12.4 s.
        var segments = RecordingManager.BuildTranscript(mic, Shift(system, marker.SystemOffsetSeconds)).Segments;
        // The engine is the local engine's name, or "cloud-file" when the files were transcribed
        // remotely.
        return (segments, local ? LocalAISettings.LocalEngine.ToString() : "cloud-file");
    }

    /// <summary>Moves system-lane segments onto the mic timeline, keeping their ids.</summary>
    private static IEnumerable<TranscriptSegment> Shift(IEnumerable<TranscriptSegment> segments, double offset) =>
        segments.Select(s => new TranscriptSegment
        {
            Id = s.Id, Speaker = s.Speaker, Text = s.Text, StartTime = s.StartTime + offset,
            EndTime = s.EndTime + offset, Confidence = s.Confidence, SpeakerLabel = s.SpeakerLabel,
        });

    /// <summary>Cloud: the meeting-title function; private: the local model. "" on any failure.</summary>
    private async Task<string> GenerateTitleAsync(string transcript, bool isPrivate)
    {
        // Every failure, including the timeout, gives "", which ProcessAsync replaces with a dated
        // default title.
        try
        {
            // The local model gets 2 minutes and the cloud function 20 seconds. Cancellation
            // surfaces as an exception and lands in the catch.
            using var cts = new CancellationTokenSource(isPrivate ? TimeSpan.FromMinutes(2) : TimeSpan.FromSeconds(20));
            if (isPrivate) return (await _services.LocalAI.GenerateTitleAsync(transcript, cts.Token).ConfigureAwait(false)).Trim();
            var response = await _services.Supabase.InvokeAsync<object, JsonElement>(
                "meeting-title", new Dictionary<string, object?> { ["transcript"] = transcript }, cts.Token).ConfigureAwait(false);
            // Only a string "title" on a JSON object is accepted; any other response shape gives
            // "".
            return response.ValueKind == JsonValueKind.Object && response.TryGetProperty("title", out var t) && t.ValueKind == JsonValueKind.String
                ? t.GetString()?.Trim() ?? "" : "";
        }
        catch (Exception ex)
        {
            ErrorReporter.Capture(ex, "RecordingCoordinator.GenerateTitle");
            return "";
        }
    }

    /// <summary>Cloud: the meeting-summarize function; private: the local model. The summary is optional.</summary>
    private async Task<string?> SummarizeAsync(string transcript, string notes, string title, List<string> attendees, double durationSeconds, bool isPrivate)
    {
        try
        {
            // Rounded up to whole minutes, so 61 seconds becomes 2 and 0 stays 0.
            var minutes = (int)Math.Ceiling(durationSeconds / 60.0);
            // The local model gets 15 minutes and the cloud function 60 seconds.
            using var cts = new CancellationTokenSource(isPrivate ? TimeSpan.FromMinutes(15) : TimeSpan.FromSeconds(60));
            if (isPrivate)
                return await _services.LocalAI.SummarizeAsync(transcript, notes, title, attendees.Count > 0 ? attendees : null, minutes, cts.Token).ConfigureAwait(false);
            var response = await _services.Supabase.InvokeAsync<object, JsonElement>("meeting-summarize", new Dictionary<string, object?>
            {
                ["transcript"] = transcript,
                ["notes"] = notes,
                ["meetingTitle"] = title,
                ["attendees"] = attendees,
                ["scheduledDurationMinutes"] = minutes,
            }, cts.Token).ConfigureAwait(false);
            // A missing property gives null. A non-string value makes GetString throw, and the
            // catch turns that into null.
            return response.ValueKind == JsonValueKind.Object && response.TryGetProperty("summary", out var s) ? s.GetString() : null;
        }
        catch (Exception ex)
        {
            ErrorReporter.Capture(ex, "RecordingCoordinator.Summarize");
            return null;
        }
    }

    /// <summary>
    /// Runs the meeting's analysis. Failures are reported and never reach the caller.
    /// </summary>
    private async Task AnalyzeAsync(Guid meetingId)
    {
        try
        {
            await _services.Meetings.RunMeetingAnalysisAsync(meetingId, Locale).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            ErrorReporter.Capture(ex, "RecordingCoordinator.Analysis");
        }
        finally
        {
            // Runs whether or not the analysis worked: the preparing stage is cleared, the id
            // leaves the pending set and the screen is told.
            _services.Meetings.SetPreparingStage(meetingId, null);
            lock (_analysisPending) _analysisPending.Remove(meetingId);
            UiDispatch.Run(() => AnalysisFinished?.Invoke(meetingId));
        }
    }

    public bool WaitsForAnalysis(Guid meetingId)
    {
        // Locked because AnalyzeAsync removes ids from a pool thread.
        lock (_analysisPending) return _analysisPending.Contains(meetingId);
    }

    /// <summary>The recording is saved: its marker, recovery entry and each WAV whose m4a was made go.</summary>
    private static void Done(Job job)
    {
        // The marker is ended first, so recovery no longer picks up this recording.
        InterruptedRecordings.End(job.MarkerPath);
        // The mic WAV is paired with the mic-only m4a, and the system WAV with the mixed m4a.
        foreach (var (wav, m4a) in new[] { (job.MicWav, job.MicOnlyM4aPath), (job.SystemWav, job.MixedM4aPath) })
        {
            // A failed encode leaves the WAV as the only copy of that audio.
            if (m4a is null || !File.Exists(m4a)) continue;
            // A failed delete is only reported. The meeting is already saved, so processing goes
            // on.
            try { File.Delete(wav); }
            catch (Exception ex) { ErrorReporter.Capture(ex, "RecordingCoordinator.DeleteWav"); }
        }
        // Removing the entry lets the remaining audio be swept away in the usual way.
        ProcessingRecoveryStore.Remove(job.Id);
    }

    /// <summary>
    /// Reports the error and then ends processing with a message telling the user the audio is
    /// kept.
    /// </summary>
    private void Fail(Exception ex, string context)
    {
        ErrorReporter.Capture(ex, context);
        // A local model error shows its own message. Any other error shows a generic one.
        var message = (ex is LocalAIException ? ex.Message : "This meeting could not be processed.")
            + " The audio is kept on this PC and will be processed again the next time ValbeLix starts.";
        Finish(() => ProcessingFailed?.Invoke(message));
    }

    /// <summary>Ends processing, then raises the outcome.</summary>
    private void Finish(Action outcome)
    {
        // Everything is reset before the outcome event, so a handler that reads the state sees
        // processing already over.
        SetSaving(false);
        IsProcessing = false;
        Status("");
        RaiseStateChanged();
        UiDispatch.Run(outcome);
    }

    private void SetSaving(bool saving)
    {
        // Does nothing when the value is unchanged, so the event fires only on real changes.
        if (IsSavingMeeting == saving) return;
        IsSavingMeeting = saving;
        UiDispatch.Run(() => SavingMeetingChanged?.Invoke(saving));
    }

    /// <summary>
    /// Every status line goes through the UI thread.
    /// </summary>
    private void Status(string message) => UiDispatch.Run(() => ProcessingStatus?.Invoke(message));

    /// <summary>
    /// Internal so that other app code can ask the window to refresh.
    /// </summary>
    internal void RaiseStateChanged() => UiDispatch.Run(() => StateChanged?.Invoke());

    /// <summary>
    /// The invariant culture has an empty name, and "en-US" is sent in its place.
    /// </summary>
    private static string Locale => string.IsNullOrEmpty(CultureInfo.CurrentCulture.Name) ? "en-US" : CultureInfo.CurrentCulture.Name;

    // MARK: - Launch work

    /// <summary>Retries the saves queued in <see cref="PendingMeetingUploads"/> for the signed-in user.</summary>
    public async Task UploadPendingMeetingsAsync()
    {
        // A call made while another upload pass is running returns at once.
        if (Interlocked.Exchange(ref _uploading, 1) == 1) return;
        try
        {
            // Read once, so the whole pass uses one user id even if sign-in changes midway.
            var userId = _services.Auth.UserId;
            foreach (var meeting in PendingMeetingUploads.LoadAll())
            {
                // The queued meeting's Guid is compared as text with the signed-in id, ignoring
                // case. Saves queued by other users stay queued.
                if (!string.Equals(meeting.UserId.ToString(), userId, StringComparison.OrdinalIgnoreCase)) continue;
                // A confirmed save takes it off the queue; otherwise it stays for the next try.
                try { await _services.Meetings.SaveMeetingAsync(meeting).ConfigureAwait(false); }
                catch (Exception ex) { ErrorReporter.Capture(ex, "RecordingCoordinator.UploadPending"); }
            }
        }
        finally
        {
            Interlocked.Exchange(ref _uploading, 0);
        }
    }

    /// <summary>
    /// Finds recordings ValbeLix was torn away from (<see cref="InterruptedRecordings"/>) and
    /// processes each like a stopped recording, for the user who made it.
    /// </summary>
    public async Task RecoverInterruptedRecordingsAsync()
    {
        // A call made while a recovery pass is running returns at once.
        if (Interlocked.Exchange(ref _recovering, 1) == 1) return;
        try
        {
            var dir = RecordingPaths.RecordingsDir;
            // Maps each saved meeting's audio path to its duration, so FindAll can match audio
            // that is already saved. TryAdd keeps the first meeting when two share a file.
            var savedAudio = new Dictionary<string, double>();
            foreach (var m in _services.Meetings.Meetings)
                if (m.AudioFileName is { } name) savedAudio.TryAdd(Path.Combine(dir, name), m.Duration ?? 0);
            // Read before FindAll and marked done only after it has run, so the legacy sweep runs
            // once.
            var legacy = InterruptedRecordings.NeedsLegacySweep;
            var found = InterruptedRecordings.FindAll(dir, legacy, savedAudio,
                ProcessingRecoveryStore.AllSourceAudioFileNames().ToHashSet(StringComparer.OrdinalIgnoreCase),
                LocalAISettings.IsOfflineMode ? InterruptedRecordings.PrivateMode : InterruptedRecordings.CloudMode);
            if (legacy) InterruptedRecordings.MarkLegacySweepDone();

            // Items are processed one after another, each waiting for any recording or processing
            // to end.
            foreach (var item in found)
            {
                // The live recording's own marker is not interrupted.
                if (item.MarkerPath is not null && item.MarkerPath == _session?.MarkerPath) continue;
                // One thing at a time: wait while a recording runs or is being processed.
                while (IsRecording || IsProcessing) await Task.Delay(TimeSpan.FromSeconds(5)).ConfigureAwait(false);
                // Signing out stops the whole pass. The remaining items wait for the next launch.
                if (!_services.Auth.IsAuthenticated) return;
                // Markers made by a different user are skipped and left on disk.
                if (!InterruptedRecordings.ShouldRecoverFor(item.Marker, _services.Auth.UserId)) continue;
                // Saved in the meantime.
                if (!item.SourcePaths.Any(File.Exists)) continue;

                var marker = item.Marker;
                // The stamp is the mic file name with its extension and every "mic-" removed; for
                // example, "mic-abc.wav" gives "abc". It names the new m4a files.
                var stamp = Path.GetFileNameWithoutExtension(marker.MicFileName).Replace("mic-", "");
                AudioFinalizer.Result? audio = null;
                try
                {
                    // When encoding fails the m4a paths stay null. The job still runs, and Done
                    // then keeps the WAVs.
                    audio = AudioFinalizer.Finalize(Path.Combine(dir, marker.MicFileName), Path.Combine(dir, marker.SystemFileName),
                        RecordingPaths.MixedM4aPath(stamp), RecordingPaths.MicOnlyM4aPath(stamp), marker.SystemOffsetSeconds, false);
                }
                catch (Exception ex) { ErrorReporter.Capture(ex, "RecordingCoordinator.RecoverAudio"); }
                // Processed like a stopped recording, with no live transcript and no drafts. The
                // recovery note is carried onto the meeting.
                await ProcessAsync(new Job(marker, item.MarkerPath, item.Duration, item.EndedAt, audio?.MixedM4aPath,
                    audio?.MicOnlyM4aPath, Live: null, FromSession: false, Note: InterruptedRecordings.ProcessingNote)).ConfigureAwait(false);
            }
        }
        catch (Exception ex)
        {
            // Any failure outside a single job's processing ends the pass. The finally block still
            // releases the flag.
            ErrorReporter.Capture(ex, "RecordingCoordinator.Recover");
        }
        finally
        {
            // Released on every path, so a later call can run a new pass.
            Interlocked.Exchange(ref _recovering, 0);
        }
    }

    // MARK: - Ask

    /// <summary>Answers a question about the meeting so far from its live transcript, through the private model.</summary>
    public async Task<string> AskLiveTranscriptAsync(string question, CancellationToken ct)
    {
        // Reads the transcript last published, so the answer covers only what has been transcribed
        // so far.
        var transcript = LiveTranscriptText;
        // The most recent part of a long meeting is kept.
        if (transcript.Length > 100_000) transcript = transcript[^100_000..];
        // Always sent to the private model, whatever the recording's mode. Web search is off, and
        // the temperature is kept low.
        var answer = await PrivateInference.GenerateAsync(
            "You answer questions about a meeting that is still in progress, using only its live transcript. \"Me\" is the user; \"Them\" is everyone else. Answer briefly and concretely. If the transcript does not say, say so.",
            $"Meeting: {DraftTitle}\n\nTranscript so far:\n{(transcript.Length > 0 ? transcript : "(nothing transcribed yet)")}\n\nQuestion: {question}",
            maxOutputTokens: 1024,
            temperature: 0.3f,
            usesWebSearch: false,
            ct,
            operation: "live_ask").ConfigureAwait(false);
        // The trimmed answer is returned.
        return answer.Trim();
    }

    /// <summary>One recording while it runs: its live lanes and its marker.</summary>
    private sealed class Session(bool local)
    {
        /// <summary>The live transcript runs on this PC (LocalTranscriptionService) instead of the cloud.</summary>
        public bool Local { get; } = local;
        /// <summary>
        /// Null for a local session and for a private one. OnChunk's null-conditional call then
        /// drops those chunks.
        /// </summary>
        public LiveTranscriptionClient? MicClient { get; set; }
        public LiveTranscriptionClient? SystemClient { get; set; }
        /// <summary>
        /// Both local lists are guarded by the LocalSegments lock.
        /// </summary>
        public List<TranscriptSegment> LocalSegments { get; } = new();
        public List<TranscriptSegment> LocalSystemSegments { get; } = new();
        /// <summary>
        /// The tail of the local transcription chain. It begins already complete, so the first
        /// chunk starts at once.
        /// </summary>
        public Task LocalQueue { get; set; } = Task.CompletedTask;
        /// <summary>
        /// Replaced with a new record whenever calendar data or measured values are added.
        /// </summary>
        public InterruptedRecordings.Marker Marker { get; set; } = new();
        public string? MarkerPath { get; set; }
        /// <summary>The measured system-lane offset once stopped; while recording the recorder's live value is used.</summary>
        public double? SystemOffset { get; set; }

        /// <summary>
        /// Copies the lanes (under the lock for a local session), moves the system lane by the
        /// given offset and merges both into one timeline.
        /// </summary>
        public IReadOnlyList<TranscriptSegment> Transcript(double systemOffset)
        {
            List<TranscriptSegment> mic, system;
            if (Local)
                lock (LocalSegments) { mic = LocalSegments.ToList(); system = LocalSystemSegments.ToList(); }
            else { mic = Lines(MicClient, "Me"); system = Lines(SystemClient, "Them"); }
            return RecordingManager.BuildTranscript(mic, Shift(system, systemOffset)).Segments;
        }

        /// <summary>A cloud lane holds one segment per word; its words are grouped into lines at pauses.</summary>
        private static List<TranscriptSegment> Lines(LiveTranscriptionClient? lane, string speaker) =>
            TranscriptAssembler.GroupWords((lane?.Segments ?? []).OrderBy(w => w.StartTime)
                .Select(w => new WordSegment(w.Text, w.StartTime, w.EndTime - w.StartTime)).ToList(), speaker);
    }
}
