/*
 * Drives the recording screen. The title and notes boxes are mirrored into the coordinator's
 * draft, and a people row is built from calendar attendees plus manually added people. It also
 * shows status chips, a searchable live transcript card, an ask card that sends questions about
 * the transcript, and an optional live brief pane. Coordinator and service events are subscribed
 * on Loaded and removed on Unloaded, and each handler calls one or more Render methods that clear
 * and rebuild their panel from the current state rather than patching it. The `_syncingDraft` flag
 * keeps programmatic text writes from echoing back into the coordinator. `BeginSession` must be
 * called once recording has actually started, so the clock and per-session state reset against the
 * coordinator's elapsed time.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using ValbeLix.App.Controls;
using ValbeLix.App.Services;
using ValbeLix.Core.LocalAI;
using ValbeLix.Core.Models;
using ValbeLix.Core.Services;

namespace ValbeLix.App.Views
{
    /// <summary>
    /// The recording window — the composition screen, shown full-size in the recording window.
    /// Layout + own transcript card and ask card. Bottom bar switches between recording
    /// controls and processing-progress. Both cards overlay so the page doesn't reflow.
    /// </summary>
    public partial class RecordingSessionView : System.Windows.Controls.UserControl
    {
        private readonly AppServices _services;
        private readonly RecordingCoordinator _coordinator;
        /// <summary>
        /// The handlers are stored as fields so that Unloaded can remove the exact delegate
        /// instances added in Loaded; removing a newly written lambda would match nothing and leave
        /// the subscription in place.
        /// </summary>
        private readonly System.Action<IReadOnlyList<TranscriptSegment>> _transcriptChanged;
        private readonly System.Action<string> _processingStatus;

        private readonly System.Action<float> _micLevel;
        private readonly System.Action _peopleChanged;
        private readonly System.Action<bool> _savingChanged;
        private readonly System.Action _stateChanged;
        /// <summary>
        /// Ticks once a second to refresh the elapsed-time label through RenderTimer; it runs only
        /// between Loaded and Unloaded.
        /// </summary>
        private readonly DispatcherTimer _timer = new() { Interval = System.TimeSpan.FromSeconds(1) };
        /// <summary>
        /// A single assign field is reused across every RenderPeople call and is moved back into
        /// the rebuilt row each time, so its typed text and wiring survive re-renders.
        /// </summary>
        private readonly PersonAssignField _assignField = new();

        /// <summary>
        /// Wall-clock start of the recording, derived from the coordinator's elapsed seconds; null
        /// until BeginSession or the first sync sets it. It feeds the date chip and the "Today at"
        /// divider.
        /// </summary>
        private DateTime? _startedAt;
        private IReadOnlyList<TranscriptSegment> _segments = Array.Empty<TranscriptSegment>();
        private string _status = "";
        private float _level;
        /// <summary>
        /// True while this view writes coordinator values into the text boxes, so the TextChanged
        /// handlers skip writing the same text straight back to the draft.
        /// </summary>
        private bool _syncingDraft;
        /// <summary>
        /// Ids of transcript segments containing the search query, in transcript order;
        /// `_matchIndex` selects the one that is highlighted and scrolled to.
        /// </summary>
        private List<System.Guid> _matches = new();
        private int _matchIndex;
        /// <summary>
        /// Whether new transcript content should auto-scroll to the bottom; OnTranscriptScrolled
        /// clears it when the user scrolls away from the end.
        /// </summary>
        private bool _followLatest = true;
        /// <summary>
        /// Maps segment id to its rendered element; rebuilt on each RenderTranscript so ScrollTo
        /// can find the current bubble.
        /// </summary>
        private readonly Dictionary<System.Guid, FrameworkElement> _bubbles = new();
        /// <summary>
        /// Non-null only while a question is in flight; it doubles as the busy flag that turns the
        /// send button into a stop button.
        /// </summary>
        private CancellationTokenSource? _askCts;
        private readonly LiveBriefModel _brief;
        /// <summary>
        /// The brief pane is shown only when the view is at least 960 units wide, leaving room for
        /// the split layout.
        /// </summary>
        private const double SplitMinWidth = 960;
        /// <summary>
        /// True between Loaded and Unloaded; one of the conditions for telling the brief model it
        /// is on screen.
        /// </summary>
        private bool _pageShown;
        /// <summary>
        /// Window whose visibility and minimize state are watched so the brief model knows whether
        /// it can be seen.
        /// </summary>
        private Window? _window;

        // --- Live brief visibility preference (device-level, persisted, default shown) ---

        private static string BriefHiddenFlagPath => System.IO.Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ValbeLix", "live-brief-hidden");

        /// <summary>
        /// Read once per view instance, so the pane is shown by default unless a previous hide left
        /// the flag file behind.
        /// </summary>
        private bool _briefPreferred = !System.IO.File.Exists(BriefHiddenFlagPath);

        /// <summary>
        /// Wiring happens in the constructor but subscriptions to long-lived services wait for
        /// Loaded, so a view that is never shown or is unloaded does not stay referenced by the
        /// coordinator.
        /// </summary>
        public RecordingSessionView(AppServices services, RecordingCoordinator coordinator)
        {
            _services = services;
            _coordinator = coordinator;
            InitializeComponent();
            // BriefInput is passed as a method group, so the model pulls a fresh snapshot of
            // transcript and draft each time it asks rather than receiving one fixed copy.
            _brief = new LiveBriefModel(services.Supabase, BriefInput);
            // The pane's close action goes through SetBriefPreferred, so closing from inside the
            // pane is persisted the same way as using the toggle button.
            BriefHost.Child = new LiveBriefPane(_brief, () => SetBriefPreferred(false));
            _brief.Changed += UpdateBriefPane;
            // Resizing can cross the 960 threshold in either direction, so pane visibility is
            // recomputed on every size change.
            SizeChanged += (_, _) => UpdateBriefPane();

            // Replaces the cached segments, rebuilds the transcript and chips (talk-time estimates
            // depend on the segments), and notifies the brief model that the transcript moved on.
            _transcriptChanged = segments => {
                _segments = segments;
                RenderTranscript();
                RenderChips();
                _brief.TranscriptChanged();
            };
            // Invoke waits until the UI has applied the status; the mic-level handler below uses
            // BeginInvoke, so its frequent updates are only queued.
            _processingStatus = message => Dispatcher.Invoke(() => {
                _status = message;
                RenderChips();
                RenderBottomBar();
            });
            _micLevel = level => Dispatcher.BeginInvoke(() => {
                _level = level;
                RenderWaves();
            });
            _peopleChanged = () => Dispatcher.BeginInvoke(RenderPeople);
            _savingChanged = _ => ApplySavingLock();
            // On any recording-state change the chips and bottom bar are rebuilt. Once recording
            // has ended the brief model is stopped before the pane decides whether it still has a
            // brief to show.
            _stateChanged = () => {
                RenderChips();
                RenderBottomBar();
                if (!_coordinator.IsRecording) _brief.Stop();
                UpdateBriefPane();
            };
            _timer.Tick += (_, _) => RenderTimer();
            // The picker offers all known people but excludes those already in the row, compared
            // by CanonicalId without regard to case.
            _assignField.PeopleSource = () => _services.People.People;
            _assignField.ExcludedIds = () => PeopleHere()
                .Select(entry => entry.person.CanonicalId)
                .ToHashSet(StringComparer.OrdinalIgnoreCase);
            _assignField.Selected += OnPersonAdded;

            // Order matters: subscriptions come first so no change is missed. The sync then pulls
            // whatever changed while unloaded, and the page is marked shown and its window
            // attached before UpdateBriefPane evaluates visibility.
            Loaded += (_, _) => {
                _coordinator.LiveTranscriptChanged += _transcriptChanged;
                _coordinator.ProcessingStatus += _processingStatus;
                _coordinator.CalendarContextResolved += OnCalendarContextResolved;
                _coordinator.SavingMeetingChanged += _savingChanged;
                _coordinator.StateChanged += _stateChanged;
                _services.People.Changed += _peopleChanged;
                _services.Recording.MicLevel += _micLevel;
                _timer.Start();
                SyncFromCoordinator();
                // The people fetch is started without awaiting; when it completes, the
                // People.Changed subscription re-renders the row.
                _ = _services.People.FetchPeopleAsync().ContinueWith(_ => { }, TaskScheduler.Default);
                // If the title is already filled, for example from a calendar event, focus goes
                // straight to the empty notes box.
                if (NotesBox.Text.Length == 0 && TitleBox.Text.Length > 0) NotesBox.Focus();
                _pageShown = true;
                AttachWindow(Window.GetWindow(this));
                if (!_coordinator.IsRecording) _brief.Stop();
                UpdateBriefPane();
            };
            // The page is marked hidden and the window detached before UpdateBriefPane, so the
            // brief model is told it is off screen; every Loaded subscription is then removed in
            // turn.
            Unloaded += (_, _) => {
                _pageShown = false;
                AttachWindow(null);
                UpdateBriefPane();
                _coordinator.LiveTranscriptChanged -= _transcriptChanged;
                _coordinator.ProcessingStatus -= _processingStatus;
                _coordinator.CalendarContextResolved -= OnCalendarContextResolved;
                _coordinator.SavingMeetingChanged -= _savingChanged;
                _coordinator.StateChanged -= _stateChanged;
                _services.People.Changed -= _peopleChanged;
                _services.Recording.MicLevel -= _micLevel;
                _timer.Stop();
            };

            // Each wave gets its fixed bars once; RenderWave only changes their heights
            // afterwards.
            BuildWave(BarWave);
            BuildWave(CardWave);
        }

        private void OnCalendarContextResolved()
        {
            // A calendar title only fills an empty title box, so anything the user already typed
            // is kept.
            if (TitleBox.Text.Length == 0 && _coordinator.DraftTitle.Length > 0) {
                _syncingDraft = true;
                TitleBox.Text = _coordinator.DraftTitle;
                _syncingDraft = false;
            }
            RenderPeople();
        }

        /// <summary>
        /// While the coordinator saves the meeting, the title, notes and people row are disabled so
        /// the draft cannot change mid-save.
        /// </summary>
        private void ApplySavingLock()
        {
            var editable = !_coordinator.IsSavingMeeting;
            TitleBox.IsEnabled = editable;
            NotesBox.IsEnabled = editable;
            PeopleRow.IsEnabled = editable;
        }

        // MARK: - Session

        /// <summary>
        /// Called once after recording really starts. Sets the local clock's base from
        /// <c>ElapsedSeconds</c> and clears any per-session state.
        /// </summary>
        public void BeginSession()
        {
            // Back-dating by the coordinator's elapsed time keeps this clock aligned with it; for
            // example, 5 elapsed seconds at 10:00:05 gives a start of 10:00:00.
            _startedAt = DateTime.Now - System.TimeSpan.FromSeconds(_coordinator.ElapsedSeconds);
            _segments = Array.Empty<TranscriptSegment>();
            _status = "";
            _followLatest = true;
            SearchBox.Text = "";
            AnswersPanel.Children.Clear();
            // Cancelling the previous session's question ends its request; clearing the field lets
            // the send button return to its idle state.
            _askCts?.Cancel();
            _askCts = null;
            TranscriptCard.Visibility = Visibility.Collapsed;
            AskCard.Visibility = Visibility.Collapsed;
            // The brief is reset before the sync, so the pane is recomputed against a fresh model.
            _brief.Reset();
            SyncFromCoordinator();
            UpdateBriefPane();
        }

        private LiveBriefInput BriefInput()
        {
            var ev = _coordinator.ActiveCalendarEvent;
            // Attendee count is null when there is no event or no attendees, rather than zero.
            int? attendeeCount = ev?.AttendeeIdentifiers.Count is int count && count > 0 ? count : null;
            // Duration is null unless both dates exist and the end is after the start; for
            // example, 10:00 to 10:45 gives 45.
            int? durationMinutes =
                ev?.StartDate is { } s && ev.EndDate is { } e && e > s ? (int)(e - s).TotalMinutes : null;
            return new LiveBriefInput(
                _coordinator.LiveTranscript,
                _coordinator.IsRecording,
                _coordinator.DraftTitle,
                _coordinator.DraftNotes,
                attendeeCount,
                durationMinutes,
                (int)_coordinator.ElapsedSeconds);
        }

        private void UpdateBriefPane()
        {
            // The pane needs room for the split. It shows while recording, or once
            // a brief exists, as long as the user hasn't hidden it.
            bool available = _brief.IsAvailable;
            // All four conditions must hold: the user prefers the pane, the model is available,
            // the width reaches SplitMinWidth, and either recording is live or a brief already
            // exists to show afterwards.
            bool showPane = _briefPreferred && available && ActualWidth >= SplitMinWidth
                && (_coordinator.IsRecording || _brief.Brief is not null);
            BriefHost.Visibility = showPane ? Visibility.Visible : Visibility.Collapsed;
            BriefToggleButton.Visibility = available ? Visibility.Visible : Visibility.Collapsed;
            BriefToggleButton.Foreground = Brush(_briefPreferred ? "FgAccent" : "Fg2");
            BriefToggleButton.ToolTip = _briefPreferred ? "Hide the live brief" : "Show the live brief";
            // The model is told it is visible only when the pane would show and the page is loaded
            // in a window that is visible and not minimized.
            bool windowShown = _window is { IsVisible: true, WindowState: not WindowState.Minimized };
            _brief.SetVisible(showPane && _pageShown && windowShown);
        }

        private void AttachWindow(Window? window)
        {
            // Re-attaching the same window is a no-op, which avoids subscribing its handlers
            // twice.
            if (ReferenceEquals(_window, window)) return;
            if (_window is not null) {
                _window.IsVisibleChanged -= OnWindowVisibilityChanged;
                _window.StateChanged -= OnWindowStateChanged;
            }
            _window = window;
            if (_window is not null) {
                _window.IsVisibleChanged += OnWindowVisibilityChanged;
                _window.StateChanged += OnWindowStateChanged;
            }
        }

        private void OnWindowVisibilityChanged(object? sender, DependencyPropertyChangedEventArgs e) => UpdateBriefPane();

        private void OnWindowStateChanged(object? sender, System.EventArgs e) => UpdateBriefPane();

        private void OnToggleBrief(object sender, RoutedEventArgs e) => SetBriefPreferred(!_briefPreferred);

        private void SetBriefPreferred(bool visible)
        {
            // The in-memory preference changes first, so even if persisting fails the pane follows
            // the user's choice for the rest of this view's life.
            _briefPreferred = visible;
            // The preference is per-device, not synced. Failures to persist it are ignored.
            try {
                if (visible) {
                    if (System.IO.File.Exists(BriefHiddenFlagPath)) System.IO.File.Delete(BriefHiddenFlagPath);
                } else {
                    // The application-data folder may not exist yet on the first hide, so it is
                    // created before the empty flag file is written.
                    System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(BriefHiddenFlagPath)!);
                    System.IO.File.WriteAllText(BriefHiddenFlagPath, "");
                }
            } catch { }
            UpdateBriefPane();
        }

        /// <summary>Copy the coordinator's draft and transcript into the UI, and lock controls if saving.</summary>
        private void SyncFromCoordinator()
        {
            // The flag stays set across both text assignments so neither TextChanged handler
            // writes the values back to the coordinator.
            _syncingDraft = true;
            TitleBox.Text = _coordinator.DraftTitle;
            NotesBox.Text = _coordinator.DraftNotes;
            _syncingDraft = false;
            _segments = _coordinator.LiveTranscript;
            // `??=` keeps an existing start, so re-loading the view mid-recording does not move
            // the clock that BeginSession set.
            _startedAt ??= DateTime.Now - System.TimeSpan.FromSeconds(_coordinator.ElapsedSeconds);
            RenderTranscript();
            RenderChips();
            RenderPeople();
            ApplySavingLock();
            RenderBottomBar();
            RenderTimer();
            RenderAskEmptyState();
        }

        // MARK: - Header card

        /// <remarks>
        /// Each person paired with whether the calendar event lists them; manually added people
        /// follow the calendar's and are never marked as coming from the calendar.
        /// </remarks>
        private List<(Person person, bool fromCalendar)> PeopleHere()
        {
            IReadOnlyList<Person> people = _services.People.People;
            var entries = new List<(Person person, bool fromCalendar)>();
            foreach (Person p in PeopleMatcher.Match(CalendarAttendees(), people))
                entries.Add((p, true));
            foreach (string email in _coordinator.DraftManualPersonEmails) {
                Person? person = people.FirstOrDefault(
                    p => string.Equals(p.CanonicalId, email, StringComparison.OrdinalIgnoreCase));
                if (person is not null && entries.All(entry => entry.person.Id != person.Id))
                    entries.Add((person, false));
            }
            return entries;
        }

        private List<string> CalendarAttendees()
        {
            // With no active event the list is empty; attendee entries the user removed are
            // filtered out by exact lookup in DraftRemovedAttendees.
            var ev = _coordinator.ActiveCalendarEvent;
            var attendees = ev?.AttendeeIdentifiers ?? new List<string>();
            return attendees.Where(id => !_coordinator.DraftRemovedAttendees.Contains(id)).ToList();
        }

        /// <summary>
        /// Rebuilds the row from scratch: a label, one chip per person, then the assign field. With
        /// demo data and nobody to show, the row is hidden; with demo data the assign field is left
        /// out.
        /// </summary>
        private void RenderPeople()
        {
            var people = PeopleHere();
            bool demo = _services.People.IsShowingDemoData;
            PeopleRow.Children.Clear();
            if (demo && people.Count == 0) { PeopleRow.Visibility = Visibility.Collapsed; return; }
            PeopleRow.Visibility = Visibility.Visible;

            var label = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new Thickness(0, 0, 8, 4) };
            label.Children.Add(Icon("\uE716"));
            label.Children.Add(Label("People", "Fg2", size: 12));
            PeopleRow.Children.Add(label);

            foreach (var (person, fromCalendar) in people) PeopleRow.Children.Add(LivePersonChip(person, fromCalendar));
            if (!demo) {
                _assignField.Margin = new Thickness(0, 0, 8, 4);
                // detach from any previous parent before adding it again
                (_assignField.Parent as System.Windows.Controls.Panel)?.Children.Remove(_assignField);
                PeopleRow.Children.Add(_assignField);
            }
        }

        private UIElement LivePersonChip(Person person, bool fromCalendar)
        {
            // Falls back to CanonicalId when the person has no display name, so both the initials
            // and the label always have text.
            string name = person.DisplayName ?? person.CanonicalId;
            var row = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
            row.Children.Add(new Border {
                Width = 18, Height = 18, CornerRadius = new CornerRadius(9),
                Background = Brush("BgAccent"), VerticalAlignment = System.Windows.VerticalAlignment.Center,
                Child = new TextBlock {
                    Text = Initials(name), FontSize = 9, FontWeight = FontWeights.SemiBold,
                    Foreground = Brush("FgAccent"), HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                    VerticalAlignment = System.Windows.VerticalAlignment.Center            }
            });
            row.Children.Add(Label(name, "Fg1", size: 12, margin: 6));
            var remove = new Button {
                Style = (Style)FindResource("IconButton"), Content = "\uE711", FontSize = 9,
                ToolTip = fromCalendar ? "Not in this meeting" : "Remove",
                Margin = new Thickness(4, 0, 0, 0), Padding = new Thickness(2),
            };
            // A manual person is removed by deleting their email from the draft list. A calendar
            // person cannot be deleted from the event, so every attendee entry whose extracted
            // email matches is added to the removed set, covering a person listed under several
            // entry formats.
            remove.Click += (_, _) => {
                if (!fromCalendar) {
                    _coordinator.DraftManualPersonEmails.RemoveAll(
                        email => string.Equals(email, person.CanonicalId, StringComparison.OrdinalIgnoreCase));
                    RenderPeople();
                    return;
                }
                // Hide every calendar attendee entry whose address belongs to this person.
                foreach (string attendee in CalendarAttendees()) {
                    if (string.Equals(PeopleMatcher.ExtractEmail(attendee), person.CanonicalId, StringComparison.OrdinalIgnoreCase))
                        _coordinator.DraftRemovedAttendees.Add(attendee);
                }
                RenderPeople();
            };
            row.Children.Add(remove);
            return new Border {
                Background = Brush("Bg2"), CornerRadius = new CornerRadius(11),
                BorderBrush = new SolidColorBrush(System.Windows.Media.Color.FromArgb(0x26, 0x1E, 0x6B, 0x42)),
                BorderThickness = new Thickness(1), Padding = new Thickness(4, 3, 6, 3), Margin = new Thickness(0, 0, 6, 4),
                Child = row
            };
        }

        private void OnPersonAdded(Person person)
        {
            // People whose CanonicalId yields no email are ignored, since the manual list stores
            // emails only; a duplicate email is not added twice, though the row is still
            // re-rendered.
            string? email = PeopleMatcher.ExtractEmail(person.CanonicalId);
            if (email is null) return;
            if (!_coordinator.DraftManualPersonEmails.Any(existing => string.Equals(existing, email, StringComparison.OrdinalIgnoreCase)))
                _coordinator.DraftManualPersonEmails.Add(email);
            RenderPeople();
        }

        private static string Initials(string name)
        {
            // Splits on spaces, dots, @ and underscores: "red fox" gives "RF", "blue.sky@host"
            // gives "BS" from its first two parts, a single part "bob" gives its first two letters
            // "BO", "x" gives "X", and a name with no letters between separators gives "?".
            var parts = name.Split(new[] { ' ', '.', '@', '_' }, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length == 0) return "?";
            if (parts.Length == 1) return parts[0][..System.Math.Min(2, parts[0].Length)].ToUpperInvariant();
            return $"{char.ToUpperInvariant(parts[0][0])}{char.ToUpperInvariant(parts[1][0])}";
        }

        private void OnTitleChanged(object sender, TextChangedEventArgs e)
        {
            // The placeholder tracks the raw text on every change, including programmatic syncs;
            // only user edits reach the coordinator.
            TitlePlaceholder.Visibility = TitleBox.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
            if (!_syncingDraft) _coordinator.DraftTitle = TitleBox.Text;
        }

        private void OnNotesChanged(object sender, TextChangedEventArgs e)
        {
            NotesPlaceholder.Visibility = NotesBox.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
            if (!_syncingDraft) _coordinator.DraftNotes = NotesBox.Text;
        }

        // MARK: - Chips

        private void RenderChips()
        {
            // Chip order is the processing spinner (only while processing), then the date, then
            // one talk-time chip per speaker that has at least one segment.
            ChipRow.Children.Clear();
            if (_coordinator.IsProcessing) {
                var spinner = new System.Windows.Controls.ProgressBar {
                    IsIndeterminate = true, Width = 14, Height = 14,
                    BorderThickness = new Thickness(0), Background = System.Windows.Media.Brushes.Transparent,
                    Foreground = Brush("FgAccent"),
                    VerticalAlignment = System.Windows.VerticalAlignment.Center, Margin = new Thickness(0, 0, 8, 0)
                };
                ChipRow.Children.Add(Chip(spinner, Label(FinishingStep(_status), "Fg1")));
            }
            // Uses the session start when known and today's date otherwise, formatted for the
            // current culture.
            string date = (_startedAt ?? DateTime.Now).ToString("MMM d, yyyy", System.Globalization.CultureInfo.CurrentCulture);
            ChipRow.Children.Add(Chip(Icon("\uE787"), Label(date, "Fg2")));

            double me = TalkSeconds("Me"), them = TalkSeconds("Them");
            if (_segments.Any(s => s.Speaker == "Me")) ChipRow.Children.Add(SpeakerChip("Y", "You", me, accent: true));
            if (_segments.Any(s => s.Speaker == "Them")) ChipRow.Children.Add(SpeakerChip("T", "Them", them, accent: false));
        }

        /// <summary>
        /// Talk time is estimated from word count at 2.5 words per second, not from audio timing;
        /// for example, 25 words count as 10 seconds.
        /// </summary>
        private double TalkSeconds(string speaker) =>
            _segments.Where(s => s.Speaker == speaker).Sum(s => s.Text.Split(' ', StringSplitOptions.RemoveEmptyEntries).Length / 2.5);

        private Border SpeakerChip(string initial, string name, double seconds, bool accent)
        {
            var avatar = new Border {
                Width = 18, Height = 18, CornerRadius = new CornerRadius(9),
                Background = Brush(accent ? "FgAccent" : "Fg3"), Margin = new Thickness(0, 0, 6, 0),
                Child = new TextBlock {
                    Text = initial, FontSize = 9, FontWeight = FontWeights.Bold, Foreground = System.Windows.Media.Brushes.White,
                    HorizontalAlignment = System.Windows.HorizontalAlignment.Center, VerticalAlignment = System.Windows.VerticalAlignment.Center
                }
            };
            // Below a minute shows truncated seconds (59.9 gives "59s"); otherwise whole minutes,
            // truncated (150 seconds gives "2 min").
            string stats = seconds < 60 ? $"{(int)seconds}s" : $"{(int)(seconds / 60)} min";
            return Chip(avatar, Label(name, "Fg1"), Label(stats, "Fg3", size: 11, margin: 6));
        }

        private static Border Chip(params UIElement[] parts)
        {
            var row = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
            foreach (var part in parts) row.Children.Add(part);
            return new Border {
                Background = Brush("Bg2"), CornerRadius = new CornerRadius(12),
                Padding = new Thickness(10, 5, 10, 5), Margin = new Thickness(0, 0, 8, 0),
                Child = row
            };
        }

        private static TextBlock Icon(string glyph) => new() {
            Text = glyph, FontFamily = new FontFamily("Segoe Fluent Icons"), FontSize = 12,
            Foreground = Brush("Fg2"), VerticalAlignment = System.Windows.VerticalAlignment.Center, Margin = new Thickness(0, 0, 6, 0)
        };

        private static TextBlock Label(string text, string brush, double size = 13, double margin = 0) => new() {
            Text = text, FontSize = size, Foreground = Brush(brush),
            VerticalAlignment = System.Windows.VerticalAlignment.Center, Margin = new Thickness(margin, 0, 0, 0)
        };

        // MARK: - Bottom bar

        private void RenderBottomBar()
        {
            // Recording and processing controls are mutually exclusive; the bar itself is hidden
            // while the transcript card is open, since the card carries its own stop button and
            // wave.
            bool recording = _coordinator.IsRecording;
            RecordingControls.Visibility = recording ? Visibility.Visible : Visibility.Collapsed;
            ProcessingControls.Visibility = recording ? Visibility.Collapsed : Visibility.Visible;
            StatusText.Text = FinishingStep(_status);
            CardStopButton.Visibility = recording ? Visibility.Visible : Visibility.Collapsed;
            BottomBar.Visibility = TranscriptCard.Visibility == Visibility.Visible ? Visibility.Collapsed : Visibility.Visible;
            // Both toggle buttons get the same glyph, which reflects whether the transcript card
            // is currently open.
            string transcriptSymbol = TranscriptCard.Visibility == Visibility.Visible ? "\uE70D" : "\uE70E";
            BarToggleButton.Content = transcriptSymbol;
            ProcessingToggleButton.Content = transcriptSymbol;
            RenderSearchAccessory();
        }

        private static string FinishingStep(string status)
        {
            // Maps free-form coordinator status text to a fixed label by case-insensitive
            // substring. "saving meeting" is tested before the plain "saving" so it is not
            // swallowed by the recording label; for example, "Finalizing audio" gives "Saving the
            // recording…", and empty or unknown text gives "Finishing…".
            var s = status.ToLowerInvariant();
            if (s.Contains("saving meeting")) return "Saving the meeting…";
            if (s.Contains("saving") || s.Contains("finaliz")) return "Saving the recording…";
            if (s.Contains("transcrib")) return "Transcribing…";
            return "Finishing…";
        }

        /// <summary>
        /// Updates only the elapsed label instead of rebuilding the accessory. It relies on the
        /// recording layout from RenderSearchAccessory, where the dot sits at index 0 and the
        /// TextBlock label at index 1; in other layouts that slot is not a TextBlock, or a query is
        /// present, so nothing changes.
        /// </summary>
        private void RenderTimer()
        {
            // only the recording state shows a timer; re-render cheaply
            if (SearchAccessory.Children.Count > 1 && SearchAccessory.Children[1] is TextBlock tb && SearchBox.Text.Length == 0)
                tb.Text = Elapsed();
        }

        private string Elapsed()
        {
            // Minutes are not capped at 59; for example, 125 seconds gives "2:05" and 3725 gives
            // "62:05".
            int total = (int)_coordinator.ElapsedSeconds;
            return $"{total / 60}:{total % 60:00}";
        }

        private void OnStop(object sender, RoutedEventArgs e) => _coordinator.StopManualOrAuto();

        private void OnToggleTranscript(object sender, RoutedEventArgs e)
        {
            // The two cards overlay each other, so opening the transcript always closes the ask
            // card; on open, the transcript is rebuilt and scrolled to the newest segment.
            bool show = TranscriptCard.Visibility != Visibility.Visible;
            AskCard.Visibility = Visibility.Collapsed;
            TranscriptCard.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
            RenderBottomBar();
            if (show) { RenderTranscript(); TranscriptScroll.ScrollToEnd(); }
        }

        private void OnHideTranscript(object sender, RoutedEventArgs e) { TranscriptCard.Visibility = Visibility.Collapsed; RenderBottomBar(); }

        private void OnShowAsk(object sender, RoutedEventArgs e)
        {
            // Opening the ask card closes the transcript, which also brings the bottom bar back
            // through RenderBottomBar.
            TranscriptCard.Visibility = Visibility.Collapsed;
            AskCard.Visibility = Visibility.Visible;
            RenderBottomBar();
            RenderAskEmptyState();
            QuestionBox.Focus();
        }

        private void OnHideAsk(object sender, RoutedEventArgs e) { AskCard.Visibility = Visibility.Collapsed; RenderBottomBar(); }

        protected override void OnPreviewKeyDown(System.Windows.Input.KeyEventArgs e)
        {
            // Handled in the preview phase so Escape closes the card even when focus is in a child
            // such as the search box; it is marked handled only when the card was actually open.
            if (e.Key == System.Windows.Input.Key.Escape && TranscriptCard.Visibility == Visibility.Visible) {
                OnHideTranscript(this, e);
                e.Handled = true;
            }
            base.OnPreviewKeyDown(e);
        }

        // MARK: - Waves

        private static void BuildWave(StackPanel host)
        {
            host.Children.Clear();
            // Three 4-unit bars; the first has no left margin so the group stays aligned with its
            // container.
            for (int i = 0; i < 3; i++) {
                host.Children.Add(new Rectangle {
                    Width = 3, Height = 4, RadiusX = 1.5, RadiusY = 1.5,
                    Fill = Brush("FgSerious"), Margin = new Thickness(i == 0 ? 0 : 3, 0, 0, 0),
                    VerticalAlignment = System.Windows.VerticalAlignment.Center
                });
            }
        }

        private void RenderWaves()
        {
            RenderWave(BarWave);
            RenderWave(CardWave);
        }

        private void RenderWave(StackPanel host)
        {
            // Height is 4 plus up to 14 scaled by level and a per-bar weight; for example, level
            // 0.5 makes the middle bar 11 tall and the first 8.2, and out-of-range levels are
            // clamped to 0–1.
            float level = System.Math.Clamp(_level, 0f, 1f);
            double[] weights = { 0.6, 1.0, 0.75 };
            for (int i = 0; i < host.Children.Count && i < weights.Length; i++) {
                if (host.Children[i] is Rectangle bar)
                    bar.Height = 4 + 14 * level * weights[i];
            }
        }

        // MARK: - Transcript card

        private void RenderTranscript()
        {
            // A full rebuild: matches are recomputed with a trimmed, case-insensitive,
            // culture-aware contains, and the bubble map starts empty so stale elements are never
            // targeted.
            TranscriptPanel.Children.Clear();
            _bubbles.Clear();
            string query = SearchBox.Text.Trim();
            _matches = query.Length == 0
                ? new List<System.Guid>()
                : _segments.Where(s => s.Text.Contains(query, StringComparison.CurrentCultureIgnoreCase)).Select(s => s.Id).ToList();
            // Keeps the index valid when a new query or transcript yields fewer matches; for
            // example, index 2 with a single remaining match resets to 0.
            if (_matchIndex >= _matches.Count) _matchIndex = 0;
            System.Guid? scrollTarget = _matches.Count > 0 ? _matches[_matchIndex] : null;

            // "Today" divider
            if (_startedAt is { } started) {
                // Three columns with the label in the middle auto column, so the two flanking
                // lines share the remaining width equally.
                var divider = new Grid { Margin = new Thickness(0, 6, 0, 6) };
                divider.ColumnDefinitions.Add(new ColumnDefinition());
                divider.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                divider.ColumnDefinitions.Add(new ColumnDefinition());
                var left = new Rectangle { Height = 1, Fill = Line(), VerticalAlignment = System.Windows.VerticalAlignment.Center };
                var right = new Rectangle { Height = 1, Fill = Line(), VerticalAlignment = System.Windows.VerticalAlignment.Center };
                var label = new TextBlock {
                    Text = "Today at " + started.ToString("t", System.Globalization.CultureInfo.CurrentCulture),
                    FontSize = 11, Foreground = Brush("Fg4"), Margin = new Thickness(10, 0, 10, 0)
                };
                Grid.SetColumn(right, 2); Grid.SetColumn(label, 1);
                divider.Children.Add(left); divider.Children.Add(label); divider.Children.Add(right);
                TranscriptPanel.Children.Add(divider);
            }

            // The placeholder is added alongside, not instead of, the loop below, which simply
            // adds nothing when the list is empty.
            if (_segments.Count == 0) {
                TranscriptPanel.Children.Add(new TextBlock {
                    Text = "Listening…", FontSize = 13, Foreground = Brush("Fg4"),
                    HorizontalAlignment = System.Windows.HorizontalAlignment.Center, Margin = new Thickness(0, 30, 0, 0)
                });
            }

            string? last = null;
            foreach (var segment in _segments) {
                bool mine = segment.Speaker == "Me";
                // A non-"Me" segment gets the "Them" label unless the previous segment's speaker
                // was "Them", so consecutive lines from the other side share one label.
                bool showLabel = !mine && last != "Them";
                last = segment.Speaker;
                // Only the current match is highlighted; while any matches exist, every
                // non-matching bubble is dimmed.
                var bubble = Bubble(segment.Text, mine, showLabel ? "Them" : null, highlighted: scrollTarget == segment.Id, dimmed: _matches.Count > 0 && !_matches.Contains(segment.Id), segment.IsTentative);
                _bubbles[segment.Id] = bubble;
                TranscriptPanel.Children.Add(bubble);
            }
            RenderSearchAccessory();
            // Jump-to-latest appears only while a search query is active, since a search suspends
            // auto-follow.
            JumpToLatest.Visibility = query.Length > 0 ? Visibility.Visible : Visibility.Collapsed;

            // The current match wins; otherwise the view follows the newest segment only when the
            // user was at the bottom and no query is entered.
            if (scrollTarget is { } target) ScrollTo(target);
            else if (_followLatest && query.Length == 0) TranscriptScroll.ScrollToEnd();
        }

        private static FrameworkElement Bubble(string text, bool mine, string? label, bool highlighted, bool dimmed, bool tentative = false)
        {
            // Own speech aligns right and other speech left. Tentative text is italic and greyer,
            // and when a bubble is both dimmed and tentative, the 0.45 dim opacity takes
            // precedence over 0.8.
            var stack = new StackPanel { HorizontalAlignment = mine ? System.Windows.HorizontalAlignment.Right : System.Windows.HorizontalAlignment.Left };
            if (label is not null) {
                var tag = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new Thickness(4, 0, 4, 4) };
                tag.Children.Add(new Ellipse { Width = 6, Height = 6, Fill = Brush("FgAccent"), Margin = new Thickness(0, 0, 5, 0), VerticalAlignment = System.Windows.VerticalAlignment.Center });
                tag.Children.Add(new TextBlock { Text = label, FontSize = 11, Foreground = Brush("Fg3") });
                stack.Children.Add(tag);
            }
            stack.Children.Add(new Border {
                Background = Brush(mine ? "Bg3" : "BgAccent"), CornerRadius = new CornerRadius(16), Padding = new Thickness(14, 10, 14, 10),
                MaxWidth = 640, HorizontalAlignment = mine ? System.Windows.HorizontalAlignment.Right : System.Windows.HorizontalAlignment.Left,
                Child = new TextBlock { Text = text, FontSize = 14, Foreground = Brush(tentative ? "Fg2" : "Fg0"), FontStyle = tentative ? FontStyles.Italic : FontStyles.Normal, TextWrapping = TextWrapping.Wrap }
            });
            var highlight = new SolidColorBrush((System.Windows.Media.Color)System.Windows.Application.Current.FindResource("FgModerateColor")) { Opacity = 0.18 };
            return new Border {
                Child = stack, Padding = new Thickness(6, 4, 6, 4), CornerRadius = new CornerRadius(10),
                Background = highlighted ? highlight : System.Windows.Media.Brushes.Transparent,
                Opacity = dimmed ? 0.45 : tentative ? 0.8 : 1, HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch
            };
        }

        // MARK: - Search accessory

        private void RenderSearchAccessory()
        {
            // Three layouts: with matches, a 1-based counter plus previous, next and clear
            // buttons; with no query, a status (recording dot and elapsed time, or "Ended" while
            // processing) plus a copy button; with a query but no matches, "0/0" plus clear.
            SearchAccessory.Children.Clear();
            string query = SearchBox.Text.Trim();
            SearchPlaceholder.Visibility = SearchBox.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;

            if (_matches.Count > 0) {
                SearchAccessory.Children.Add(Label($"{_matchIndex + 1}/{_matches.Count}", "Fg2"));
                SearchAccessory.Children.Add(IconButton("\uE70E", "Previous match", (_, _) => Step(-1)));
                SearchAccessory.Children.Add(IconButton("\uE70D", "Next match", (_, _) => Step(1)));
                // Clearing the box raises OnSearchChanged, which resets the index and rebuilds the
                // transcript.
                SearchAccessory.Children.Add(IconButton("\uE711", "Clear search", (_, _) => SearchBox.Text = ""));
                return;
            }
            if (query.Length == 0) {
                if (_coordinator.IsRecording) {
                    SearchAccessory.Children.Add(new System.Windows.Shapes.Ellipse { Width = 6, Height = 6, Fill = Brush("FgSerious"), VerticalAlignment = System.Windows.VerticalAlignment.Center, Margin = new Thickness(0, 0, 6, 0) });
                    SearchAccessory.Children.Add(Label(Elapsed(), "Fg2"));
                } else if (_coordinator.IsProcessing) {
                    SearchAccessory.Children.Add(Label("Ended", "Fg3"));
                }
                SearchAccessory.Children.Add(IconButton("\uE8C8", "Copy transcript", (_, _) => {
                    var text = _coordinator.LiveTranscriptText;
                    // Copies only when there is transcript text, so an empty or null transcript
                    // leaves the clipboard unchanged.
                    if (text is { Length: > 0 }) System.Windows.Clipboard.SetText(text);
                }));
                return;
            }
            SearchAccessory.Children.Add(Label("0/0", "Fg3"));
            SearchAccessory.Children.Add(IconButton("\uE711", "Clear search", (_, _) => SearchBox.Text = ""));
        }

        private Button IconButton(string glyph, string tooltip, RoutedEventHandler onClick)
        {
            var button = new Button { Style = (Style)FindResource("IconButton"), Content = glyph, ToolTip = tooltip, Margin = new Thickness(6, 0, 0, 0) };
            button.Click += onClick;
            return button;
        }

        /// <summary>
        /// A new query always starts from its first match.
        /// </summary>
        private void OnSearchChanged(object sender, TextChangedEventArgs e) { _matchIndex = 0; RenderTranscript(); }

        private void OnSearchKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (e.Key != System.Windows.Input.Key.Enter) return;
            Step(1);
            e.Handled = true;
        }

        private void Step(int delta)
        {
            if (_matches.Count == 0) return;
            // Adding the count before the modulo keeps the result non-negative when stepping back;
            // for example, 3 matches at index 0 with delta -1 gives 2.
            _matchIndex = (_matchIndex + delta + _matches.Count) % _matches.Count;
            RenderTranscript();
        }

        private void ScrollTo(System.Guid id)
        {
            if (!_bubbles.TryGetValue(id, out var bubble)) return;
            // Deferred to Loaded priority so the freshly built bubbles have been laid out and
            // their offsets and heights are real.
            Dispatcher.BeginInvoke(DispatcherPriority.Loaded, () => {
                // a later render may have replaced this bubble before this runs
                if (!bubble.IsDescendantOf(TranscriptPanel)) return;
                var offset = bubble.TransformToAncestor(TranscriptPanel).Transform(new Point(0, 0));
                // Centres the bubble in the viewport: offset 1000, viewport 400 and height 60 give
                // a scroll position of 830.
                TranscriptScroll.ScrollToVerticalOffset(offset.Y - TranscriptScroll.ViewportHeight / 2 + bubble.ActualHeight / 2);
            });
        }

        private void OnTranscriptScrolled(object sender, ScrollChangedEventArgs e)
        {
            // Changes caused by content growth are ignored, so only scroll movement updates the
            // follow flag; being within 8 units of the bottom still counts as following.
            if (e.ExtentHeightChange != 0) return;
            _followLatest = TranscriptScroll.VerticalOffset >= TranscriptScroll.ScrollableHeight - 8;
        }

        private void OnJumpToLatest(object sender, RoutedEventArgs e)
        {
            // Clearing the query rebuilds the transcript through OnSearchChanged before following
            // is re-enabled and the view scrolls to the end.
            SearchBox.Text = "";
            _followLatest = true;
            TranscriptScroll.ScrollToEnd();
        }

        // MARK: - Ask

        private bool CanAsk => PrivateInference.IsReady;

        private void RenderAskEmptyState()
        {
            // The placeholder is added only to an empty panel and tagged "empty" so OnAsk can
            // recognise and remove it; the enabled states are refreshed alongside it.
            if (AnswersPanel.Children.Count > 0) return;
            AnswersPanel.Children.Add(new TextBlock {
                Text = CanAsk ? "Ask about anything said so far." : "Add an API key in Settings to ask questions.",
                FontSize = 13, Foreground = Brush("Fg4"), TextWrapping = TextWrapping.Wrap,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center, Margin = new Thickness(0, 30, 0, 0), Tag = "empty"
            });
            QuestionBox.IsEnabled = CanAsk;
            SendButton.Background = Brush(CanAsk ? "FgAccent" : "Fg4");
            UpdateSendButton();
        }

        private void OnQuestionChanged(object sender, TextChangedEventArgs e)
        {
            QuestionPlaceholder.Visibility = QuestionBox.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
            UpdateSendButton();
        }

        private void UpdateSendButton()
        {
            bool busy = _askCts is not null;
            SendButton.Content = busy ? "\uE71A" : "\uE74A"; // stop square : arrow up
            // While busy the button stays enabled even with an empty box, because pressing it then
            // cancels the pending question.
            SendButton.IsEnabled = CanAsk && (busy || QuestionBox.Text.Trim().Length > 0);
        }

        private void OnNewConversation(object sender, RoutedEventArgs e)
        {
            // Cancelling ends any pending answer before the panel is emptied and the placeholder
            // restored.
            _askCts?.Cancel();
            _askCts = null;
            AnswersPanel.Children.Clear();
            RenderAskEmptyState();
        }

        private async void OnAsk(object sender, RoutedEventArgs e)
        {
            // A press while a question is pending acts as stop: it only cancels, and the awaiting
            // call below finishes the cleanup.
            if (_askCts is not null) { _askCts.Cancel(); return; }
            string question = QuestionBox.Text.Trim();
            if (question.Length == 0 || !CanAsk) return;
            QuestionBox.Clear();

            // The placeholder is removed only when it is the panel's sole child, leaving earlier
            // question-and-answer blocks in place.
            if (AnswersPanel.Children.Count == 1 && AnswersPanel.Children[0] is TextBlock t && t.Tag as string == "empty")
                AnswersPanel.Children.Clear();

            var block = new StackPanel { Margin = new Thickness(0, 0, 0, 14) };
            block.Children.Add(new Border {
                Background = Brush("Bg3"), CornerRadius = new CornerRadius(16), Padding = new Thickness(14, 10, 14, 10),
                HorizontalAlignment = System.Windows.HorizontalAlignment.Right, MaxWidth = 640, Margin = new Thickness(0, 0, 0, 10),
                Child = new TextBlock { Text = question, FontSize = 14, Foreground = Brush("Fg0"), TextWrapping = TextWrapping.Wrap }
            });
            // The answer line starts as a muted placeholder and is replaced in place, so the
            // question bubble and its reply stay grouped in one block.
            var answer = new TextBlock { Text = "…  Thinking…", FontSize = 13, Foreground = Brush("Fg3"), TextWrapping = TextWrapping.Wrap };
            block.Children.Add(answer);
            AnswersPanel.Children.Add(block);
            AnswersScroll.ScrollToEnd();

            // Set before UpdateSendButton so the button switches to its stop state while the
            // request runs.
            _askCts = new CancellationTokenSource();
            UpdateSendButton();
            try {
                answer.Text = await _coordinator.AskLiveTranscriptAsync(question, _askCts.Token);
                answer.FontSize = 14;
                answer.Foreground = Brush("Fg0");
            } catch (OperationCanceledException) {
                answer.Text = "Stopped.";
            } catch (LocalAIException ex) {
                answer.Text = "Couldn't answer: " + ex.Message;
            } catch {
                answer.Text = "That question could not be answered right now.";
            } finally {
                _askCts?.Dispose();
                _askCts = null;
                UpdateSendButton();
                AnswersScroll.ScrollToEnd();
                QuestionBox.Focus();
            }
        }

        private void OnQuestionKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (e.Key != System.Windows.Input.Key.Enter) return;
            // Marked handled before delegating, and because OnAsk checks for a pending request
            // first, Enter during a request cancels it just like the button.
            e.Handled = true;
            OnAsk(sender, e);
        }

        // MARK: - Brushes

        private static System.Windows.Media.Brush Brush(string key) => (System.Windows.Media.Brush)System.Windows.Application.Current.FindResource(key);
        /// <summary>
        /// Builds a fresh 25%-opacity brush from the Fg4Color color resource on each call, so each
        /// divider line gets its own brush.
        /// </summary>
        private static System.Windows.Media.Brush Line()
        {
            var b = new SolidColorBrush((System.Windows.Media.Color)System.Windows.Application.Current.FindResource("Fg4Color"));
            b.Opacity = 0.25;
            return b;
        }
    }
}
