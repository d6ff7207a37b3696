/*
 * Runs one voice roleplay call in a window. It fetches a server URL and token, serves an embedded
 * HTML page through a WebView2 virtual host, and calls the page's start function once the page
 * loads so it joins the room with the microphone on. After the join it starts the shared recording
 * and sends mic and system audio chunks to two live transcription clients, labelled "me" and
 * "them". ConnectAsync hands the URL and token to OnPageLoaded through two pending fields, and the
 * _connecting and _ending flags keep attempts from overlapping. Ending the call, by button or by
 * closing the window, stops the recording, waits for both transcription lanes and merges their
 * segments onto one timeline. It then saves the session, requests analysis and closes. A Phase
 * value controls which panel is visible and whether the animations run, and mic level events drive
 * a five-bar meter.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using Microsoft.Web.WebView2.Core;
using ValbeLix.App.Services;
using ValbeLix.Audio;
using ValbeLix.Core.Backend;
using ValbeLix.Core.Diagnostics;
using ValbeLix.Core.Models;
using ValbeLix.Core.Services;
using Rectangle = System.Windows.Shapes.Rectangle;

namespace ValbeLix.App.Views;

/// <summary>
/// Voice roleplay — a native WPF surface that hosts a headless WebView2 for
/// the realtime call. Both sides are transcribed (speakers "me" and "them");
/// on end the recording is saved as a roleplay session and sent for analysis.
/// </summary>
public partial class RoleplayCallWindow : Window
{
    // VU meter: 5 bars, height = max(ratio * level^0.45 * 14, 3px).
    private static readonly double[] MeterRatios = { 0.4, 0.7, 1.0, 0.7, 0.4 };
    /// <summary>
    /// Freezing makes each brush immutable, so one instance can be shared by every bar and reused
    /// on every meter update.
    /// </summary>
    private static readonly Brush MeterActive = Frozen(30, 107, 66);
    private static readonly Brush MeterIdle = Frozen(138, 153, 144);
    private static readonly Brush MicIdleGlyph = Frozen(138, 153, 144);
    private static readonly Brush MicActiveGlyph = Frozen(30, 107, 66);

    /// <summary>
    /// Each phase shows exactly one of the four panels; only Active also shows the top and bottom
    /// bars and runs the animations.
    /// </summary>
    private enum Phase { Connecting, Active, Processing, Error }

    private readonly AppServices _services;
    private readonly string _prompt;
    private readonly string _title;
    private readonly string? _templateId;
    private readonly Guid? _scenarioId;
    private readonly IReadOnlyList<string> _criteria;
    /// <summary>
    /// Created once per window and sent as the first argument of every token request, so a Try
    /// again asks for the same session id.
    /// </summary>
    private readonly Guid _sessionUuid = Guid.NewGuid();

    /// <summary>
    /// Assigned only in OnPageLoaded when recording starts; until then they hold null despite the
    /// annotation, which is why OnEnd reaches them through ?. operators.
    /// </summary>
    private LiveTranscriptionClient _micClient = null!;
    private LiveTranscriptionClient _systemClient = null!;
    /// <summary>
    /// A non-null mic handler also means the recording has already started: OnPageLoaded starts it
    /// only while this is null, so a rejoin after a page error does not start a second recording.
    /// </summary>
    private Action<byte[], double, int, int>? _micHandler;
    private Action<byte[], double, int, int>? _systemHandler;
    private Action<float>? _micLevelHandler;
    private DispatcherTimer _timer = null!;
    private DateTimeOffset _startedAt;
    private bool _ending;
    private bool _connecting;
    private bool _webHooked; // WebView event wiring happens once
    /// <summary>
    /// Written just before Navigate and consumed by the next NavigationCompleted; a join happens
    /// only when both values are present.
    /// </summary>
    private string? _pendingServerUrl;
    private string? _pendingToken;
    private Rectangle[] _meterBars = Array.Empty<Rectangle>();

    // Virtual host the local call page is served from.
    private const string VirtualHost = "roleplay.valbelix";
    /// <summary>
    /// Besides joining, the page reports every failure by setting document.title to text that
    /// begins with "error:", and the DocumentTitleChanged handler in ConnectAsync turns that into
    /// the error phase.
    /// </summary>
    private const string HostPageHtml = """
<!doctype html><html><body><script
  src="https://cdn.jsdelivr.net/npm/livekit-client@2/dist/livekit-client.umd.min.js"></script>
<script>
  async function start(url, token) {
    try {
      const room = new LivekitClient.Room();
      // Register BEFORE connect — the agent's track can be subscribed during
      // connect, and a late handler would never hear about it (no audio out).
      room.on(LivekitClient.RoomEvent.TrackSubscribed, (track) => {
        if (track.kind === 'audio') track.attach(); // plays through speakers
      });
      // Belt-and-braces for autoplay: if the browser still blocks playback,
      // retry via LiveKit's startAudio and surface a failure in the title.
      room.on(LivekitClient.RoomEvent.AudioPlaybackStatusChanged, () => {
        if (!room.canPlaybackAudio)
          room.startAudio().catch(e => document.title = 'error: audio blocked: ' + e.message);
      });
      await room.connect(url, token);
      // Attach anything subscribed before our handler could observe it.
      for (const p of room.remoteParticipants.values())
        for (const pub of p.audioTrackPublications.values())
          if (pub.track) pub.track.attach();
      await room.localParticipant.setMicrophoneEnabled(true, {
        echoCancellation: true, autoGainControl: true, noiseSuppression: true });
    } catch (e) { document.title = 'error: ' + e.message; }
  }
</script></body></html>
""";

    public RoleplayCallWindow(AppServices services, string prompt, string title, string? templateId, Guid? scenarioId, IReadOnlyList<string> criteria)
    {
        _services = services; _prompt = prompt; _title = title; _templateId = templateId; _scenarioId = scenarioId; _criteria = criteria;
        InitializeComponent();
        // Without a known template the header falls back to "Coach" and the reminder shows the raw
        // prompt.
        var template = templateId != null ? RoleplayTemplates.Find(templateId) : null;
        IdentityTitle.Text = template?.CharacterRole ?? "Coach";
        ReminderText.Text = template?.Title ?? prompt;
        BuildMeter();
        SetPhase(Phase.Connecting);

        Loaded += async (_, _) =>
        {
            // Dispatcher.Invoke runs each level update on the UI thread, where the meter bars can
            // be changed.
            _micLevelHandler = level => Dispatcher.Invoke(() => UpdateMeter(level));
            _services.Recording.MicLevel += _micLevelHandler;
            await ConnectAsync();
        };
        Closing += (_, args) =>
        {
            // A window close is cancelled and sent through OnEnd so the recording is still saved;
            // OnEnd's own Close() gets through because _ending is already true by then.
            if (!_ending) { args.Cancel = true; OnEnd(this, new RoutedEventArgs()); }
        };
        // OnEnd's finally also unsubscribes; calling UnsubscribeMic twice does no harm because it
        // nulls the handler after removing it.
        Closed += (_, _) => UnsubscribeMic();
    }

    /// <summary>
    /// The task is discarded because ConnectAsync catches its own exceptions and ignores clicks
    /// while an attempt is already running.
    /// </summary>
    private void OnTryAgain(object sender, RoutedEventArgs e) => _ = ConnectAsync();

    /// <summary>
    /// Asks the token endpoint for the room's server URL and token, then loads the call page;
    /// OnPageLoaded joins the room with them. Any failure shows the error phase with Try again.
    /// </summary>
    private async Task ConnectAsync()
    {
        // _connecting is cleared only when the join succeeds in OnPageLoaded or a failure reaches
        // ShowError, so a double click on Try again starts only one attempt.
        if (_connecting || _ending) return;
        _connecting = true;
        SetPhase(Phase.Connecting);
        try
        {
            var (serverUrl, token) = await _services.RoleplayTokens.GetTokenAsync(_sessionUuid.ToString(), _prompt);
            await Web.EnsureCoreWebView2Async();
            var webView = Web.CoreWebView2;
            // The page file, host mapping and event handlers are set up once per window; a retry
            // only navigates again, so NavigationCompleted never gets a second handler and never
            // joins twice.
            if (!_webHooked)
            {
                _webHooked = true;
                var folder = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ValbeLix", "webhost");
                Directory.CreateDirectory(folder);
                File.WriteAllText(Path.Combine(folder, "roleplay.html"), HostPageHtml);
                // Serving the page from an https origin makes it a secure context, which browsers
                // require before granting microphone capture.
                webView.SetVirtualHostNameToFolderMapping(VirtualHost, folder, CoreWebView2HostResourceAccessKind.Allow);
                // The page joins the room with the microphone on.
                webView.PermissionRequested += (_, args) =>
                {
                    // Only microphone requests are allowed automatically; every other permission
                    // kind keeps its default state.
                    if (args.PermissionKind == CoreWebView2PermissionKind.Microphone) args.State = CoreWebView2PermissionState.Allow;
                };
                webView.DocumentTitleChanged += (_, _) =>
                {
                    var title = webView.DocumentTitle;
                    // The text after the prefix becomes the message: the title "error: audio
                    // blocked: X" shows "audio blocked: X". Titles that arrive after ending are
                    // ignored.
                    if (title.StartsWith("error:", StringComparison.Ordinal) && !_ending)
                        ShowError(new InvalidOperationException(title["error:".Length..].Trim()), "RoleplayCallWindow.WebPage");
                };
                webView.NavigationCompleted += OnPageLoaded;
            }
            // Set right before Navigate so that the NavigationCompleted for this navigation finds
            // them.
            _pendingServerUrl = serverUrl;
            _pendingToken = token;
            webView.Navigate($"https://{VirtualHost}/roleplay.html");
        }
        catch (Exception ex) { ShowError(ex, "RoleplayCallWindow.ConnectAsync"); }
    }

    /// <summary>
    /// Joins the room with the pending URL and token, then starts the recording with both lanes
    /// transcribed (once per window) and shows the active phase. The about:blank load at the end
    /// has nothing pending and starts nothing.
    /// </summary>
    private async void OnPageLoaded(object? sender, CoreWebView2NavigationCompletedEventArgs args)
    {
        // The pattern match copies both values into locals and does nothing unless both are
        // non-null.
        if (_pendingServerUrl is not { } serverUrl || _pendingToken is not { } token) return;
        // Cleared before any await, so another NavigationCompleted that fires while the script
        // runs cannot join a second time.
        _pendingServerUrl = null; _pendingToken = null;
        try
        {
            // A failed load goes to ShowError, and Try again then fetches a fresh token and
            // navigates again.
            if (!args.IsSuccess) throw new InvalidOperationException($"The call page did not load ({args.WebErrorStatus}).");
            // JsonString turns each value into a quoted string literal that JavaScript also
            // accepts, so a token containing a"b arrives intact as "a\"b". start is async, so this
            // call returns without waiting for the join, and join failures come back later through
            // the title.
            await Web.CoreWebView2.ExecuteScriptAsync($"start({JsonString(serverUrl)}, {JsonString(token)})");
            // If End was pressed while the script ran, the recording is never started.
            if (_ending) return;
            if (_micHandler is null)
            {
                // The partner's voice plays through the speakers, so the mic lane must not be
                // silenced while system audio is active.
                _services.Recording.DisableMicGating = true;
                // Set first, so the main window's refresh on the recording's start shows the call.
                _services.ExternalRecordingSessionActive = true;
                _services.Recording.Start(RecordingSource.Manual);
                var locale = CultureInfo.CurrentCulture.Name;
                // The invariant culture has an empty name, and in that case the locale falls back
                // to en-US.
                if (string.IsNullOrEmpty(locale)) locale = "en-US";
                // Each lane has its own client, so the segments and idle state of each are kept
                // apart and read separately in OnEnd.
                _micClient = new LiveTranscriptionClient(_services.Http, _services.Supabase.TryGetValidAccessTokenAsync);
                _systemClient = new LiveTranscriptionClient(_services.Http, _services.Supabase.TryGetValidAccessTokenAsync);
                // Each send is fire-and-forget; the chunk's offset, rate and channel count are
                // passed through unchanged.
                _micHandler = (wav, offset, rate, channels) => _ = _micClient.SendChunkAsync(wav, "me", locale, offset, rate, channels);
                _systemHandler = (wav, offset, rate, channels) => _ = _systemClient.SendChunkAsync(wav, "them", locale, offset, rate, channels);
                _services.Recording.MicChunkReady += _micHandler;
                _services.Recording.SystemChunkReady += _systemHandler;
                // The clock starts once recording begins, so the timer and the ended event measure
                // from the join; after 75 s the timer reads 01:15.
                _startedAt = DateTimeOffset.UtcNow;
                _timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
                _timer.Tick += (_, _) => TimerText.Text = (DateTimeOffset.UtcNow - _startedAt).ToString(@"mm\:ss");
                _timer.Start();
            }
            SetPhase(Phase.Active);
            // Cleared only after the whole join succeeds, so Try again stays ignored until then.
            _connecting = false;
        }
        catch (Exception ex) { ShowError(ex, "RoleplayCallWindow.OnPageLoaded"); }
    }

    /// <summary>
    /// Every failure is reported, but the view switches to the error phase only while the call is
    /// not ending.
    /// </summary>
    private void ShowError(Exception ex, string where)
    {
        ErrorReporter.Capture(ex, where);
        _connecting = false;
        // Once the call is ending, the processing phase stays.
        if (_ending) return;
        ErrorText.Text = ex.Message;
        SetPhase(Phase.Error);
    }

    private static string JsonString(string value) => JsonSerializer.Serialize(value);

    /// <summary>
    /// Runs at most once, from the End button or from a window close.
    /// </summary>
    private async void OnEnd(object sender, RoutedEventArgs e)
    {
        if (_ending) return;
        // _ending is set before anything else, so the Closing handler, ShowError, page titles and
        // OnPageLoaded all stop acting on the call.
        _ending = true; _timer?.Stop(); EndButton.IsEnabled = false;
        SetPhase(Phase.Processing);
        // Navigating away unloads the call page, which ends its room connection and audio
        // playback.
        try { Web.CoreWebView2?.Navigate("about:blank"); } catch { /* no WebView yet (error or connecting phase) */ }
        try
        {
            var elapsed = DateTimeOffset.UtcNow - _startedAt;
            // The cast truncates, so a call of 89.7 s is logged as 89.
            Analytics.Capture("roleplay_call_ended", new Dictionary<string, object> { ["duration_seconds"] = (int)elapsed.TotalSeconds });
            FinishedRecording finished;
            try
            {
                // Stop runs on a pool thread so the UI can keep drawing the processing phase while
                // it finishes.
                finished = await Task.Run(() => _services.Recording.Stop());
            }
            finally
            {
                // These steps sit in a finally block, so the chunk handlers are removed and mic
                // gating is restored even if Stop throws.
                if (_micHandler != null) _services.Recording.MicChunkReady -= _micHandler;
                if (_systemHandler != null) _services.Recording.SystemChunkReady -= _systemHandler;
                _services.Recording.DisableMicGating = false;
            }
            // Let both transcription lanes go idle before building the transcript.
            await Task.WhenAll(
                _micClient?.WhenIdleAsync(TimeSpan.FromSeconds(15)) ?? Task.CompletedTask,
                _systemClient?.WhenIdleAsync(TimeSpan.FromSeconds(15)) ?? Task.CompletedTask);
            // Each lane gets up to 15 s to go idle, and a lane that was never created counts as
            // done. Mic times are used as they are, while system times are shifted by the system
            // lane's start offset: a segment at 2.0 s with an offset of 1.5 s becomes 3.5 s.
            var systemOffset = finished.SystemStartOffsetSeconds;
            var systemSegments = _systemClient?.Segments.Select(s => new TranscriptSegment
            {
                Id = s.Id, Speaker = s.Speaker, Text = s.Text,
                StartTime = s.StartTime + systemOffset, EndTime = s.EndTime + systemOffset, Confidence = s.Confidence,
            }).ToList() ?? new List<TranscriptSegment>();
            // Merges the mic segments and the shifted system segments into full text and lines; a
            // lane whose client was never created adds an empty list.
            var (full, lines) = RecordingManager.BuildTranscript(_micClient?.Segments ?? System.Array.Empty<TranscriptSegment>(), systemSegments);
            var session = await _services.Roleplay.CreateSessionAsync(
                _prompt, _title, full, lines, finished.DurationSeconds,
                _templateId, _scenarioId,
                finished.MixedM4aPath is { } mixedPath ? Path.GetFileName(mixedPath) : null);
            Analytics.Capture("roleplay_session_created", new Dictionary<string, object> { ["duration_seconds"] = (int)finished.DurationSeconds, ["has_transcript"] = full.Length > 0, ["has_scenario"] = _scenarioId.HasValue });
            Analytics.Capture("roleplay_analysis_requested");
            // An empty result or an exception from analysis is only logged as failed; the session
            // is already saved and the window still closes.
            try { var analysis = await _services.Roleplay.AnalyzeSessionAsync(session.Id, _criteria); Analytics.Capture(analysis.HasValue ? "roleplay_analysis_completed" : "roleplay_analysis_failed"); }
            catch { Analytics.Capture("roleplay_analysis_failed"); }
        }
        catch (Exception ex) { ErrorReporter.Capture(ex, "RoleplayCallWindow.OnEnd"); }
        // The main window leaves its roleplay state once the flag is cleared.
        finally { _services.ExternalRecordingSessionActive = false; UnsubscribeMic(); (Application.Current as App)?.Coordinator.RaiseStateChanged(); }
        // Reached even when saving fails, because the outer catch only reports the error.
        Close();
    }

    private void SetPhase(Phase phase)
    {
        ConnectingPanel.Visibility = phase == Phase.Connecting ? Visibility.Visible : Visibility.Collapsed;
        ActivePanel.Visibility = phase == Phase.Active ? Visibility.Visible : Visibility.Collapsed;
        ProcessingPanel.Visibility = phase == Phase.Processing ? Visibility.Visible : Visibility.Collapsed;
        ErrorPanel.Visibility = phase == Phase.Error ? Visibility.Visible : Visibility.Collapsed;
        TopBar.Visibility = phase == Phase.Active ? Visibility.Visible : Visibility.Collapsed;
        BottomBar.Visibility = phase == Phase.Active ? Visibility.Visible : Visibility.Collapsed;
        // Entering Active restarts the animations from the beginning; any other phase passes null,
        // which drops them and returns the properties to their base values.
        if (phase == Phase.Active) StartActiveAnimations();
        else StopActiveAnimations();
    }

    // Rings breathe (2s, auto-reversing, sine ease-in-out); the rec dot pulses every 0.9s.
    private void StartActiveAnimations()
    {
        var ease = new SineEase { EasingMode = EasingMode.EaseInOut };
        // One animation drives both ScaleX and ScaleY, so each ring grows and shrinks evenly, from
        // 0.95 to 1.1 and back.
        var ring1 = new DoubleAnimation(0.95, 1.1, new Duration(TimeSpan.FromSeconds(2)))
        { AutoReverse = true, RepeatBehavior = RepeatBehavior.Forever, EasingFunction = ease };
        Ring1Scale.BeginAnimation(ScaleTransform.ScaleXProperty, ring1);
        Ring1Scale.BeginAnimation(ScaleTransform.ScaleYProperty, ring1);
        var ring2 = new DoubleAnimation(0.97, 1.05, new Duration(TimeSpan.FromSeconds(2)))
        { AutoReverse = true, RepeatBehavior = RepeatBehavior.Forever, EasingFunction = ease };
        Ring2Scale.BeginAnimation(ScaleTransform.ScaleXProperty, ring2);
        Ring2Scale.BeginAnimation(ScaleTransform.ScaleYProperty, ring2);

        // Opacity goes from 1.0 to 0.3 over 0.9 s and back again, without end.
        var pulse = new DoubleAnimation(1.0, 0.3, new Duration(TimeSpan.FromSeconds(0.9)))
        { AutoReverse = true, RepeatBehavior = RepeatBehavior.Forever };
        RecDot.BeginAnimation(OpacityProperty, pulse);
    }

    private void StopActiveAnimations()
    {
        Ring1Scale.BeginAnimation(ScaleTransform.ScaleXProperty, null);
        Ring1Scale.BeginAnimation(ScaleTransform.ScaleYProperty, null);
        Ring2Scale.BeginAnimation(ScaleTransform.ScaleXProperty, null);
        Ring2Scale.BeginAnimation(ScaleTransform.ScaleYProperty, null);
        RecDot.BeginAnimation(OpacityProperty, null);
    }

    /// <summary>
    /// Called once from the constructor; there is one bar per entry in MeterRatios, and each starts
    /// idle at 3 px.
    /// </summary>
    private void BuildMeter()
    {
        _meterBars = new Rectangle[MeterRatios.Length];
        for (var i = 0; i < MeterRatios.Length; i++)
        {
            var bar = new Rectangle
            {
                Width = 2.5, Height = 3, RadiusX = 1, RadiusY = 1,
                Fill = MeterIdle, VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 2, 0)
            };
            _meterBars[i] = bar;
            MeterHost.Children.Add(bar);
        }
    }

    private void UpdateMeter(float level)
    {
        // Any level above 0.01 colours the bars and the mic glyph as active.
        var active = level > 0.01f;
        // The exponent lifts quiet levels: 0.5 gives about 0.732, so the centre bar is about 10.2
        // px and the outer bars about 4.1 px. A level of 0 leaves every bar at the 3 px floor, and
        // a level of 1 gives the centre bar 14 px.
        var energy = Math.Pow(Math.Clamp(level, 0f, 1f), 0.45);
        for (var i = 0; i < _meterBars.Length; i++)
        {
            _meterBars[i].Height = Math.Max(3, MeterRatios[i] * energy * 14);
            _meterBars[i].Fill = active ? MeterActive : MeterIdle;
        }
        MicGlyph.Foreground = active ? MicActiveGlyph : MicIdleGlyph;
    }

    private void UnsubscribeMic()
    {
        // Nulling the field after removal makes repeat calls from OnEnd and Closed harmless.
        if (_micLevelHandler != null) { _services.Recording.MicLevel -= _micLevelHandler; _micLevelHandler = null; }
    }

    /// <summary>
    /// A frozen brush can no longer change and can be shared freely between elements.
    /// </summary>
    private static Brush Frozen(byte r, byte g, byte b)
    { var brush = new SolidColorBrush(Color.FromRgb(r, g, b)); brush.Freeze(); return brush; }
}
