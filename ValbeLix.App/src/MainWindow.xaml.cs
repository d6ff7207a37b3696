/*
 * The main window shows one full-window gate at a time (sign-in, billing loading or retry,
 * paywall, coaching onboarding, onboarding) or the main grid, and EvaluateGate re-picks it
 * whenever auth, profile or an onboarding view changes. Once the main grid is reachable, string
 * routes such as "meeting/<id>" from sidebar buttons, deep links and the Services.Navigate hook go
 * through Navigate. Navigate highlights the sidebar and puts a cached or freshly built view into
 * Detail. Recording coordinator events drive the record button, the status text, a floating HUD
 * window and the move from the live session to a preparing or meeting screen. Launch sync runs
 * once per authenticated session, and sign-out resets the flags and caches.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using ValbeLix.App.Services;

namespace ValbeLix.App;

public partial class MainWindow : Window
{
    private readonly App _app;
    /// <summary>
    /// Exists only while the coordinator is recording; SyncHud creates it on start and closes it on
    /// stop.
    /// </summary>
    private RecorderHudWindow? _hud;
    /// <summary>
    /// Last IsRecording value seen by RefreshRecordingUi, so the session view opens only on the
    /// change from not recording to recording.
    /// </summary>
    private bool _wasRecording;
    private bool _onboardingDone;
    /// <summary>
    /// Set when the coaching view completes, so the gate can move on without waiting on the profile
    /// flag; reset on sign-out, unlike _onboardingDone.
    /// </summary>
    private bool _coachingOnboardingDone;
    private Views.DemoVideoWindow? _demoWindow;
    /// <summary>
    /// EvaluateGate runs many times, so this keeps the demo from opening more than once per
    /// process.
    /// </summary>
    private bool _demoTriggered;
    /// <summary>
    /// Cleared on sign-out or loss of auth so the next sign-in reruns launch work; it also keeps
    /// OnActivated from retrying uploads before the gates clear.
    /// </summary>
    private bool _launchWorkStarted;

    private AppServices Services => _app.Services;

    public MainWindow(App app)
    {
        _app = app;
        InitializeComponent();

        // RelayCommand.CanExecute is always true, so Ctrl+R calls ToggleRecording even while
        // RecordButton is disabled.
        InputBindings.Add(new KeyBinding(new RelayCommand(_app.ToggleRecording), Key.R, ModifierKeys.Control));

        // Dispatcher.Invoke runs these handlers on the UI thread, whichever thread raises the
        // event, because they touch controls.
        Services.Auth.AuthStateChanged += _ => Dispatcher.Invoke(OnAuthChanged);
        Services.Profile.Changed += () => Dispatcher.Invoke(EvaluateGate);
        Services.Navigate = route => Dispatcher.Invoke(() => Navigate(route));
        TrialBanner.Initialize(Services);

        // Button text and status are refreshed before the HUD is synced; both read the
        // coordinator's current state.
        _app.Coordinator.StateChanged += () => { RefreshRecordingUi(); SyncHud(); };
        // The meeting list refresh is fire-and-forget. A meeting still awaiting analysis replaces
        // the live session screen with the preparing screen; otherwise the window jumps straight
        // to the meeting detail.
        _app.Coordinator.RecordingFinished += meeting =>
        {
            _ = RefreshMeetingsAsync();
            if (_app.Coordinator.WaitsForAnalysis(meeting.Id) && Detail.Content is Views.RecordingSessionView)
            {
                Detail.Content = Views.MeetingPreparingView.AfterRecording(Services, meeting.Id);
            }
            else
            {
                Navigate($"meeting/{meeting.Id}");
            }
        };
        // Navigates only while the preparing screen shows this same meeting and no new recording
        // or processing has started, so it never pulls the user off another screen or session.
        _app.Coordinator.AnalysisFinished += meetingId =>
        {
            if (Detail.Content is Views.MeetingPreparingView preparing && preparing.MeetingId == meetingId
                && !_app.Coordinator.IsRecording && !_app.Coordinator.IsProcessing)
            {
                Navigate($"meeting/{meetingId}");
            }
        };
        // Leaves the live session screen first, then shows a modal warning owned by this window.
        _app.Coordinator.ProcessingFailed += message =>
        {
            if (Detail.Content is Views.RecordingSessionView)
            {
                Navigate("meetings");
            }

            MessageBox.Show(this, message, "ValbeLix", MessageBoxButton.OK, MessageBoxImage.Warning);
        };
        // While recording or during an external session, RefreshRecordingUi owns the status text,
        // so progress messages are dropped.
        _app.Coordinator.ProcessingStatus += message =>
        {
            if (_app.Coordinator.IsRecording || Services.ExternalRecordingSessionActive)
            {
                return;
            }

            // An empty message during processing shows "Finishing…", while an empty message when
            // idle clears the text.
            RecordingStatus.Text = message.Length > 0 || !_app.Coordinator.IsProcessing ? message : "Finishing…";
        };

        // Runs once at construction so a gate is visible before any event arrives.
        EvaluateGate();

        // If we're already authenticated, load right away instead of waiting for an auth
        // event that may have fired before this window existed.
        if (Services.Auth.IsAuthenticated)
        {
            OnAuthChanged();
        }
    }

    private void OnAuthChanged()
    {
        // A signed-out user must redo launch work on the next sign-in.
        if (!Services.Auth.IsAuthenticated)
        {
            _launchWorkStarted = false;
        }

        EvaluateGate();
        if (!Services.Auth.IsAuthenticated)
        {
            return; // EvaluateGate() shows AuthGate — do not start uploads or API calls
        }

        // The profile loads on a background task so EvaluateGate() is never blocked while
        // it is pending. Launch IO runs after the gate clears.
        Task.Run(async () =>
        {
            try
            {
                await Services.Profile.EnsureProfileExistsAsync();
                await Services.Profile.FetchProfileAsync();
            }
            catch (Exception ex)
            {
                Core.Diagnostics.ErrorReporter.Capture(ex, "MainWindow.OnAuthChanged");
            }
        });
    }

    /// <summary>
    /// Checks run in a fixed order and the first failing one picks the gate: auth, billing fetched,
    /// CanUseApp, coaching onboarding, onboarding, then the main grid.
    /// </summary>
    private void EvaluateGate()
    {
        if (!Services.Auth.IsAuthenticated)
        {
            ShowGate(AuthGate);
            Core.Services.Analytics.Screen("Auth");
            return;
        }

        if (!Services.Profile.HasFetchedBilling)
        {
            // The retry button appears only after a failed fetch; while the fetch is pending the
            // gate just says "Loading…".
            BillingGateText.Text = Services.Profile.BillingFetchFailed
                ? "Unable to connect. Check your internet connection and try again."
                : "Loading…";
            BillingGateRetry.Visibility = Services.Profile.BillingFetchFailed ? Visibility.Visible : Visibility.Collapsed;
            ShowGate(BillingGate);
            return;
        }

        if (!Services.Profile.CanUseApp && Services.Profile.HasFetchedBilling)
        {
            ShowPaywallGate();
            return;
        }

        // Either the in-memory flag or the profile's flag clears this gate.
        if (!_coachingOnboardingDone && !Services.Profile.HasCompletedCoachingOnboarding)
        {
            ShowCoachingOnboardingGate();
            return;
        }

        // Completion comes from the in-memory flag or the existence of the onboarding flag file.
        if (!_onboardingDone && !OnboardingComplete)
        {
            ShowOnboardingGate();
            return;
        }

        ShowGate(MainGrid);
        // Home is chosen only when nothing is shown yet, so leaving a gate keeps the current
        // screen.
        if (Detail.Content is null)
        {
            Navigate("home");
        }

        // Both calls repeat on every pass through here and rely on their own guards.
        MaybeShowDemoOnboarding();
        StartLaunchWork();
    }

    /// <summary>Non-critical sync — runs once per authenticated launch, after onboarding gates.</summary>
    private void StartLaunchWork()
    {
        // Guarded so repeated EvaluateGate passes start the sync only once per authenticated
        // session.
        if (_launchWorkStarted)
        {
            return;
        }

        _launchWorkStarted = true;
        _ = Task.Run(async () =>
        {
            try
            {
                // A failed meeting fetch is swallowed so uploading and recovery still run; those
                // two run in sequence after it.
                await Services.Meetings.FetchMeetingsAsync();
            }
            catch
            {
            }

            await _app.Coordinator.UploadPendingMeetingsAsync();
            await _app.Coordinator.RecoverInterruptedRecordingsAsync();
        });
    }

    protected override void OnActivated(EventArgs e)
    {
        base.OnActivated(e);
        // Skipped until launch work has started and while signed out, so activation never triggers
        // uploads behind a gate.
        if (!_launchWorkStarted || !Services.Auth.IsAuthenticated)
        {
            return;
        }

        // Retry pending uploads whenever the window is activated.
        _ = Task.Run(_app.Coordinator.UploadPendingMeetingsAsync);
    }

    /// <summary>
    /// Lives under the roaming ApplicationData folder in "ValbeLix". Only the file's existence is
    /// checked; its content is never read.
    /// </summary>
    private static string OnboardingFlagPath => System.IO.Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ValbeLix", "onboarding-complete");

    internal static bool OnboardingComplete => System.IO.File.Exists(OnboardingFlagPath);

    private static string DemoOnboardingFlagPath => System.IO.Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ValbeLix", "demo-onboarding-complete");

    /// <summary>
    /// async void, because it is called from EvaluateGate without awaiting. The demo is skipped
    /// once the flag file exists or it has already been triggered in this process.
    /// </summary>
    private async void MaybeShowDemoOnboarding()
    {
        if (_demoTriggered || System.IO.File.Exists(DemoOnboardingFlagPath))
        {
            return;
        }

        _demoTriggered = true;
        Core.Services.Analytics.Screen("Demo Onboarding");
        Core.Services.Analytics.Capture("demo_onboarding_started");

        // Defer one beat so the user sees the app before the demo opens
        await Task.Delay(500);

        // The window gets OnDemoEnded as its end callback, which writes the flag.
        _demoWindow = new Views.DemoVideoWindow(OnDemoEnded);
        _demoWindow.ShowRelativeTo(this);
    }

    private void OnDemoEnded()
    {
        _demoWindow = null;
        Core.Services.Analytics.Capture("demo_onboarding_completed");

        try
        {
            // Creates the folder first, since WriteAllText does not. If writing fails, the error
            // is only reported and the missing file lets the demo show again on the next launch.
            System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(DemoOnboardingFlagPath)!);
            System.IO.File.WriteAllText(DemoOnboardingFlagPath, DateTimeOffset.UtcNow.ToString("O"));
        }
        catch (Exception ex)
        {
            Core.Diagnostics.ErrorReporter.Capture(ex, "MainWindow.OnDemoEnded");
        }
    }

    private void ShowPaywallGate()
    {
        // The paywall view is built once and reused; it gets OnSignOut so the user can switch
        // accounts from it.
        if (PaywallGate.Children.Count == 0)
        {
            PaywallGate.Children.Add(new Views.PaywallView(Services, OnSignOut));
        }

        ShowGate(PaywallGate);
    }

    private void ShowCoachingOnboardingGate()
    {
        if (CoachingOnboardingGate.Children.Count == 0)
        {
            var view = new Views.CoachingOnboardingView(Services);
            // Sets the local flag and applies the returned profile markdown before re-evaluating,
            // so the gate moves on at once.
            view.Completed += profileMarkdown => Dispatcher.Invoke(() =>
            {
                _coachingOnboardingDone = true;
                Services.Profile.ApplyCompletedCoachingOnboarding(profileMarkdown);
                EvaluateGate();
            });
            // Cleared on sign-out, so the next account gets a fresh coaching view.
            CoachingOnboardingGate.Children.Add(view);
        }

        ShowGate(CoachingOnboardingGate);
    }

    private void ShowOnboardingGate()
    {
        if (OnboardingGate.Children.Count == 0)
        {
            // Built once; unlike the coaching gate, this view is not cleared on sign-out.
            var onboarding = new Views.OnboardingView();
            onboarding.Completed += () => Dispatcher.Invoke(() =>
            {
                _onboardingDone = true;
                EvaluateGate();
            });
            OnboardingGate.Children.Add(onboarding);
        }

        ShowGate(OnboardingGate);
    }

    /// <summary>
    /// Exactly one of the six panels is made visible; passing any other element collapses all of
    /// them.
    /// </summary>
    private void ShowGate(UIElement active)
    {
        AuthGate.Visibility = ReferenceEquals(active, AuthGate) ? Visibility.Visible : Visibility.Collapsed;
        BillingGate.Visibility = ReferenceEquals(active, BillingGate) ? Visibility.Visible : Visibility.Collapsed;
        PaywallGate.Visibility = ReferenceEquals(active, PaywallGate) ? Visibility.Visible : Visibility.Collapsed;
        CoachingOnboardingGate.Visibility = ReferenceEquals(active, CoachingOnboardingGate) ? Visibility.Visible : Visibility.Collapsed;
        OnboardingGate.Visibility = ReferenceEquals(active, OnboardingGate) ? Visibility.Visible : Visibility.Collapsed;
        MainGrid.Visibility = ReferenceEquals(active, MainGrid) ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Resets the gate to loading, swallows fetch errors, then lets EvaluateGate show whatever
    /// state the profile now reports.
    /// </summary>
    private async void OnBillingRetry(object sender, RoutedEventArgs e)
    {
        BillingGateText.Text = "Loading…";
        BillingGateRetry.Visibility = Visibility.Collapsed;
        try
        {
            await Services.Profile.FetchProfileAsync();
        }
        catch
        {
        }

        EvaluateGate();
    }

    private void OnSignIn(object sender, RoutedEventArgs e)
    {
        try
        {
            Core.Services.Analytics.Capture("signin_started");
            // The string returned by BeginSignIn is opened through the shell, so a URL opens in
            // the default browser.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(Services.Auth.BeginSignIn()) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            Core.Diagnostics.ErrorReporter.Capture(ex, "MainWindow.OnSignIn");
            AuthError.Text = "Could not open the sign-in page. Check your connection and try again.";
        }
    }

    private void OnSignOut(object sender, RoutedEventArgs e)
    {
        // Order matters: auth is cleared and analytics reset before cached stores, the coaching
        // view and cached screens are dropped. EvaluateGate then sees no content and rebuilds
        // views for the next account.
        Services.Auth.SignOut();
        Core.Services.Analytics.Capture("signed_out");
        Core.Services.Analytics.Reset();
        // Cached data belongs to the previous user — never let it survive into the next account.
        _app.Services.ClearAllStores();
        _coachingOnboardingDone = false;
        _launchWorkStarted = false;
        CoachingOnboardingGate.Children.Clear();
        _viewCache.Clear();
        Detail.Content = null;
        EvaluateGate();
    }

    public void RefreshRecordingUi()
    {
        // An external roleplay session owns recording, so the button stays disabled and the live
        // transcript button stays hidden.
        if (Services.ExternalRecordingSessionActive)
        {
            RecordButton.IsEnabled = false;
            RecordingStatus.Text = "● Roleplay in progress";
            LiveTranscriptButton.Visibility = Visibility.Collapsed;
            return;
        }

        var busy = _app.Coordinator.IsProcessing;
        RecordButton.IsEnabled = !busy;
        var recording = _app.Coordinator.IsRecording;
        // Recording shows "Stop Recording" on the FgSerious brush. Processing without recording
        // shows a disabled "Finishing…". Idle shows "Start Recording" and empty status.
        RecordButton.Content = recording ? "Stop Recording" : busy ? "Finishing…" : "Start Recording";
        RecordButton.Background = (System.Windows.Media.Brush)FindResource(recording ? "FgSerious" : "FgAccent");
        RecordingStatus.Text = recording ? "● Recording" : busy ? "Finishing…" : "";
        LiveTranscriptButton.Visibility = recording || busy ? Visibility.Visible : Visibility.Collapsed;

        if (recording && !_wasRecording)
        {
            // BeginInvoke defers opening the session screen until the current handler has
            // finished.
            Dispatcher.BeginInvoke(new Action(() => ShowRecordingSession(fresh: true)));
        }

        _wasRecording = recording;
    }

    private void SyncHud()
    {
        if (Services.ExternalRecordingSessionActive)
        {
            return;
        }

        // The HUD's transcript request reopens the session without resetting it, restores a
        // minimized window and brings it to front.
        if (_app.Coordinator.IsRecording && _hud is null)
        {
            _hud = new RecorderHudWindow(Services.Recording);
            _hud.TranscriptRequested += () =>
            {
                ShowRecordingSession(fresh: false);
                if (WindowState == WindowState.Minimized)
                {
                    WindowState = WindowState.Normal;
                }
                Activate();
            };
            _hud.Show();
        }
        else if (!_app.Coordinator.IsRecording && _hud is not null)
        {
            _hud.Close();
            _hud = null;
        }
    }

    private void OnShowLiveTranscript(object sender, RoutedEventArgs e) => ShowRecordingSession(fresh: false);

    private void ShowRecordingSession(bool fresh)
    {
        // Does nothing when the coordinator is neither recording nor processing.
        if (!_app.Coordinator.IsRecording && !_app.Coordinator.IsProcessing)
        {
            return;
        }

        Navigate("recording");
        // Only a newly started recording calls BeginSession; reopening from the HUD or button
        // keeps the running session.
        if (fresh && Detail.Content is Views.RecordingSessionView session)
        {
            session.BeginSession();
        }
    }

    private void OnToggleRecording(object sender, RoutedEventArgs e) => _app.ToggleRecording();

    /// <summary>
    /// Refresh failures are ignored; the list keeps its previous data.
    /// </summary>
    private async Task RefreshMeetingsAsync()
    {
        try
        {
            await Services.Meetings.FetchMeetingsAsync();
        }
        catch
        {
            // ignore
        }
    }

    private void OnNav(object sender, RoutedEventArgs e)
    {
        // Sidebar buttons carry their route string in Tag.
        if (sender is Button { Tag: string route })
        {
            Navigate(route);
        }
    }

    /// <summary>valbelix:// links route straight to the matching screen.</summary>
    public void NavigateToDeepLink(string uri)
    {
        var route = DeepLinkRoute(uri);
        if (route is not null)
        {
            Navigate(route);
        }
    }

    internal static string? DeepLinkRoute(string uri)
    {
        if (!Uri.TryCreate(uri, UriKind.Absolute, out var parsed) || parsed.Scheme != "valbelix")
        {
            return null;
        }

        var segment = parsed.AbsolutePath.Trim('/');
        return parsed.Host switch
        {
            "home" => "home",
            "meeting" or "meetings" when segment.Length > 0 => $"meeting/{segment}",
            "meetings" => "meetings",
            "conversation" or "chat" when segment.Length > 0 => $"conversation/{segment}",
            "chat" => "chat",
            "person" when segment.Length > 0 => "person/" + Uri.UnescapeDataString(segment),
            "people" => "people",
            "job" or "jobs" when segment.Length > 0 => $"job/{segment}",
            "jobs" => "jobs",
            "feedback" => segment.Length > 0 ? "feedback/" + segment : "feedback",
            "roleplay" => segment.Length > 0 ? "roleplay/" + segment : "roleplay",
            "insight" or "insights" => "chat",
            "aboutme" or "about-me" or "about" => "about-me",
            "settings" => segment.Length > 0 ? "settings/" + segment : "settings",
            _ => "home",
        };
    }

    private void HighlightSidebar(string viewKey)
    {
        // Maps detail keys to their sidebar entry; for example "person" highlights the "people"
        // button.
        var key = viewKey switch
        {
            "meeting" or "recording" => "meetings",
            "conversation" => "chat",
            "person" => "people",
            "job" => "jobs",
            _ => viewKey,
        };
        var normal = (Style)FindResource("SidebarButton");
        var selected = (Style)FindResource("SidebarButtonSelected");
        foreach (var button in SidebarNav.Children.OfType<Button>().Concat(SidebarFooter.Children.OfType<Button>()))
        {
            var tag = button.Tag as string;
            // Compares only the first segment of each button's Tag, so a Tag like "settings/x"
            // still matches "settings".
            button.Style = tag is not null && tag.Split('/')[0] == key ? selected : normal;
        }
    }

    private void Navigate(string route)
    {
        // Parse "view/<arg>" route into a viewKey + optional argument.
        string viewKey;
        string? arg;
        // Requires slash > 0, so a route starting with "/" is treated as a whole key and falls to
        // home.
        var slash = route.IndexOf('/');
        if (slash > 0)
        {
            viewKey = route[..slash];
            arg = route[(slash + 1)..];
        }
        else
        {
            viewKey = route;
            arg = null;
        }
        Guid? sessionId = null;
        Guid? scenarioId = null;
        if (viewKey == "roleplay" && arg is not null)
        {
            // "roleplay/scenario/<guid>" opens a scenario. "roleplay/session/<guid>" or a bare
            // "roleplay/<guid>" opens a session. Anything unparseable shows the roleplay list.
            if (arg.StartsWith("scenario/", StringComparison.Ordinal) && Guid.TryParse(arg["scenario/".Length..], out var parsedScenario))
            {
                scenarioId = parsedScenario;
            }
            else if (Guid.TryParse(arg.StartsWith("session/", StringComparison.Ordinal) ? arg["session/".Length..] : arg, out var parsedSession))
            {
                sessionId = parsedSession;
            }
        }

        HighlightSidebar(viewKey);
        // List screens come from the cache and keep their state. Detail screens are rebuilt on
        // every call, with an unparseable id becoming Guid.Empty, or null for conversations.
        UserControl next = viewKey switch
        {
            "home" => Cached("home", () => new Views.HomeView(Services)),
            "recording" => Cached("recording", () => new Views.RecordingSessionView(Services, _app.Coordinator)),
            "meetings" => Cached("meetings", () => new Views.MeetingsView(Services)),
            "meeting" => new Views.MeetingDetailView(Services, Guid.TryParse(arg, out var id) ? id : Guid.Empty),
            "chat" => Cached("chat", () => new Views.ChatView(Services, null)),
            "conversation" => new Views.ChatView(Services, Guid.TryParse(arg, out var cid) ? cid : null),
            "people" or "person" => Cached("people", () => new Views.PeopleView(Services)),
            "jobs" => Cached("jobs", () => new Views.JobsView(Services)),
            "job" => new Views.JobDetailView(Services, Guid.TryParse(arg, out var jid) ? jid : Guid.Empty),
            "roleplay" => scenarioId is { } sid
                ? new Views.RoleplayScenarioDetailView(Services, sid)
                : sessionId is { } sessionGuid
                    ? new Views.RoleplaySessionDetailView(Services, sessionGuid)
                    : Cached("roleplay", () => new Views.RoleplayView(Services, _app)),
            "about-me" => Cached("about-me", () => new Views.AboutMeView(Services)),
            "feedback" => Cached("feedback", () => new Views.FeedbackView(Services)),
            "support" => Cached("support", () => new Views.SupportView(Services)),
            "settings" => Cached("settings", () => new Views.SettingsView(Services, OnSignOut)),
            _ => Cached("home", () => new Views.HomeView(Services)),
        };
        // For example "settings/account" calls SelectSection("account") on the cached settings
        // view.
        if (next is Views.SettingsView settings && arg is { Length: > 0 })
        {
            settings.SelectSection(arg);
        }
        Detail.Content = next;
    }

    /// <summary>
    /// Keyed by route name and cleared on sign-out, so views never outlive the account that built
    /// them.
    /// </summary>
    private readonly Dictionary<string, UserControl> _viewCache = new();
    private UserControl Cached(string key, Func<UserControl> factory)
    {
        if (!_viewCache.TryGetValue(key, out var view))
        {
            view = factory();
            _viewCache[key] = view;
        }

        return view;
    }
}

/// <summary>
/// Wraps one action as a command that is always executable; CanExecuteChanged has empty accessors
/// because that state never changes.
/// </summary>
internal sealed class RelayCommand : ICommand
{
    private readonly Action _execute;
    public RelayCommand(Action execute) => _execute = execute;
    public bool CanExecute(object? parameter) => true;
    public void Execute(object? parameter) => _execute();
#pragma warning disable CS0067 // CanExecuteChanged is part of the ICommand contract
    public event EventHandler? CanExecuteChanged { add { } remove { } }
#pragma warning restore CS0067
}
