/*
 * Builds the meeting page as one fixed stack of content hosts and refills each host from a
 * matching rebuild method. Update compares two string signatures of the incoming context to choose
 * between a full rebuild, a header-only rebuild or nothing. Page-local choices (open chapter,
 * voice selection, practice indices, summary and transcript toggles) live in fields, so every
 * rebuild redraws from them rather than resetting them. Playback changes arrive through Tick,
 * which forwards them to the timeline and voice section and tints the playing transcript row, or
 * rebuilds everything when audio availability flips. Each section rebuild takes
 * PageStyle.KeepFocus before it swaps content and calls the returned action afterwards.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using ValbeLix.Core.Models;

namespace ValbeLix.App.Views.MeetingPage;

/// <summary>
/// The meeting-detail page: header, chapter timeline, chapter card, voice moments, the practice
/// card, AI summary and transcript. <see cref="Update"/> rebuilds the page when its inputs
/// change, or only the header when just that changed, and keeps keyboard focus across the
/// rebuild.
/// </summary>
public sealed class MeetingPageView : UserControl
{
    /// <summary>
    /// Callbacks used for title commits, rerun, delete, person and job edits, voice retry, practice
    /// generation and practice starts.
    /// </summary>
    private readonly MeetingPageActions _actions;
    /// <summary>
    /// Wraps the player; its Changed event drives Tick, and its time and playing state feed the
    /// timeline, voice section and transcript tint.
    /// </summary>
    private readonly MeetingPagePlayback _playback;
    /// <summary>
    /// Replaced on every Update before any comparison, so later ticks and rebuilds read the newest
    /// context even when nothing is rebuilt.
    /// </summary>
    private MeetingPageContext _context;
    /// <summary>
    /// Expanded state of the summary and transcript sections; each section's toggle flips its own
    /// field and rebuilds only that section.
    /// </summary>
    private bool _summaryOpen;
    private bool _transcriptOpen;
    /// <summary>
    /// Index of the practice scenario shown open, or null; cleared when the set of scenario titles
    /// changes.
    /// </summary>
    private int? _practiceOpen;
    private int? _practiceCopied;
    /// <summary>
    /// Index of the scenario whose start is awaited; while it is set, any further start request is
    /// ignored.
    /// </summary>
    private int? _practiceStarting;
    /// <summary>
    /// Index of the last scenario whose start returned false or threw; cleared when a new start
    /// begins.
    /// </summary>
    private int? _practiceFailed;
    /// <summary>
    /// Scenario titles joined with newlines, as last rendered; null when the analysis has no
    /// practice list.
    /// </summary>
    private string? _practiceShownKey;
    /// <summary>
    /// True when the page width is below PageStyle.CompactWidth; only SizeChanged sets it, and only
    /// when it crosses that width.
    /// </summary>
    private bool _compact;
    /// <summary>
    /// Signatures of the context the page was last built from, compared in Update.
    /// </summary>
    private string _signature = "", _headerSignature = "";
    private readonly TextBox _titleBox;
    private readonly ChapterCardState _cardState = new();
    /// <summary>
    /// Hosts are made non-focusable, so only the controls inside them take focus.
    /// </summary>
    private readonly ContentControl _headerTrailing = new() { Focusable = false };
    private readonly ContentControl _pills = new() { Focusable = false };
    private readonly ContentControl _timelineHost = new() { Focusable = false };
    private readonly ContentControl _voiceHost = new() { Focusable = false };
    private readonly ContentControl _practiceHost = new() { Focusable = false };
    private readonly ContentControl _summaryHost = new() { Focusable = false };
    private readonly ContentControl _transcriptHost = new() { Focusable = false };
    private readonly ContentControl _costHost = new() { Focusable = false };
    /// <summary>
    /// Both are null while the unanalyzable or loading card is shown, which makes Tick skip them
    /// and leaves Transport null.
    /// </summary>
    private ChapterTimeline? _timeline;
    private VoiceMomentsSection? _voice;
    /// <summary>
    /// Row borders paired with their turn, built during a transcript rebuild and dropped when
    /// the rebuild replaces the host.
    /// </summary>
    private readonly List<(AnalysisTurn Turn, Border Row)> _transcriptRows = new();

    /// <summary>
    /// Chapter number (N) of the chapter whose card is open, or null when no card is open.
    /// </summary>
    private int? _openChapter;
    /// <summary>
    /// Index into Analysis.Voice.Markers of the selected voice moment, or null when there are no
    /// markers.
    /// </summary>
    private int? _voiceSelection;
    /// <summary>
    /// The details popover, built anew each time it opens. Clicking its own pill toggles it shut.
    /// </summary>
    private Popup? _detailsPopup;
    /// <summary>
    /// The pill border that the popover opens under; every header rebuild replaces it with a new
    /// border.
    /// </summary>
    private Border? _detailsPill;
    /// <summary>
    /// UTC time of the last popover close; at its default value, the first click always opens the
    /// popover.
    /// </summary>
    private DateTime _detailsClosedAt;
    /// <summary>The audio state the page was last built under.</summary>
    private bool? _lastHasAudio;
    /// <summary>
    /// One shared brush, the accent color at 10% opacity, for the transcript row under the
    /// playhead.
    /// </summary>
    private static readonly SolidColorBrush NowTint = PageStyle.WithOpacity(PageStyle.Accent, 0.10);
    /// <summary>
    /// The row that holds the tint now, compared by reference so the background is not reset on
    /// every tick.
    /// </summary>
    private Border? _tintedRow;

    private MeetingAnalysis Analysis => _context.Analysis;
    /// <summary>
    /// Exposes the timeline's transport control to the host window; it is null whenever no timeline
    /// is built.
    /// </summary>
    public FrameworkElement? Transport => _timeline?.Transport;

    public MeetingPageView(MeetingPageContext context, IMeetingPagePlayer player, MeetingPageActions actions)
    {
        _context = context;
        _actions = actions;
        _playback = new MeetingPagePlayback(player);
        // Subscribed once here; Loaded and Unloaded only attach and detach the playback, not this
        // handler.
        _playback.Changed += Tick;
        // Remember the audio state the page is built under; a change later rebuilds it.
        _lastHasAudio = _playback.HasAudio;
        // Leaving the tree detaches playback and closes the popover; coming back reattaches and
        // runs Tick so the page matches the current playback state.
        Unloaded += (_, _) => { _playback.Detach(); CloseDetails(); };
        Loaded += (_, _) => { _playback.Attach(); Tick(); };
        // A click on the page background removes keyboard focus from the title field. Without
        // this a click outside leaves the caret blinking, which reads as still editing.
        PreviewMouseDown += (_, _) =>
        {
            // Only a click outside the title box clears focus; a click inside keeps the caret
            // where the user put it.
            if (_titleBox.IsKeyboardFocusWithin && !_titleBox.IsMouseOver) Keyboard.ClearFocus();
        };

        // Default the open chapter to a coached one with that verdict, then any coached one, then
        // one with something to think about, then any at all.
        _openChapter = (Analysis.CoachedChapters.FirstOrDefault(c => c.Verdict == ChapterVerdict.CouldImprove)
                   ?? Analysis.CoachedChapters.FirstOrDefault()
                   ?? Analysis.Chapters.FirstOrDefault(c => c.HasReflect)
                   ?? Analysis.Chapters.FirstOrDefault())?.N;

        // A missing voice result or missing marker list counts as no markers.
        var markers = Analysis.Voice?.Markers ?? new List<VoiceMarker>();
        // FindIndex gives -1 when no marker is Undercut, and Math.Max then picks the first marker.
        // For example, markers with no Undercut verdict give 0, and an Undercut one at index 2 gives
        // 2.
        _voiceSelection = markers.Count == 0 ? null : Math.Max(0, markers.FindIndex(m => m.Verdict == MomentVerdict.Undercut));

        _titleBox = new TextBox
        {
            FontFamily = PageStyle.Display,
            FontSize = 32,
            Foreground = PageStyle.Fg0,
            BorderThickness = new Thickness(0),
            Background = Brushes.Transparent,
            Padding = new Thickness(0),
            TextWrapping = TextWrapping.Wrap,
            AcceptsReturn = false,
            MinLines = 1,
            MaxLines = 3,
            VerticalScrollBarVisibility = ScrollBarVisibility.Hidden,
            Text = context.Title,
        };
        // A name is one line. Newlines from paste collapse to spaces as they are typed.
        _titleBox.TextChanged += (_, _) =>
        {
            if (!_titleBox.Text.Contains('\n') && !_titleBox.Text.Contains('\r')) return;
            // Keep the caret position across the rewrite: "ab\r\ncd" with the caret at 6 becomes
            // "ab cd" of length 5, so the caret is clamped to 5. Setting Text raises TextChanged
            // again, but the new text has no line breaks and returns early.
            var at = _titleBox.CaretIndex;
            _titleBox.Text = _titleBox.Text.Replace("\r\n", " ").Replace('\n', ' ').Replace('\r', ' ');
            _titleBox.CaretIndex = Math.Min(at, _titleBox.Text.Length);
        };
        // Every commit goes through focus loss, trimmed; Enter, clicking the background and
        // leaving the page all end here.
        _titleBox.LostKeyboardFocus += (_, _) => _actions.CommitTitle(_titleBox.Text.Trim());
        _titleBox.KeyDown += (_, e) =>
        {
            // Enter is marked handled and clears focus, which raises LostKeyboardFocus and commits
            // the title.
            if (e.Key != Key.Enter) return;
            e.Handled = true;
            Keyboard.ClearFocus();
        };

        // The title takes the star column and wraps; the actions sit in an auto-sized column on
        // its right.
        var header = new Grid();
        header.ColumnDefinitions.Add(new ColumnDefinition());
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        header.Children.Add(_titleBox);
        _headerTrailing.Margin = new Thickness(12, 10, 0, 0);
        _headerTrailing.VerticalAlignment = VerticalAlignment.Top;
        Grid.SetColumn(_headerTrailing, 1);
        header.Children.Add(_headerTrailing);
        _pills.Margin = new Thickness(0, 12, 0, 0);

        var page = new StackPanel();
        page.Children.Add(header);
        page.Children.Add(_pills);
        _timelineHost.Margin = new Thickness(0, 12, 0, 0);
        page.Children.Add(_timelineHost);
        // All sections below the timeline get the same 26-pixel gap above them.
        foreach (var section in new[] { _voiceHost, _practiceHost, _summaryHost, _transcriptHost, _costHost })
        {
            section.Margin = new Thickness(0, 26, 0, 0);
            page.Children.Add(section);
        }
        Content = page;

        SizeChanged += (_, e) =>
        {
            // Only crossing the compact width does any work; resizes on one side of it return at
            // once.
            var compact = e.NewSize.Width < PageStyle.CompactWidth;
            if (compact == _compact) return;
            _compact = compact;
            RebuildHeader();
            // While the loading or unanalyzable card fills the timeline host, rebuilding the
            // timeline would replace that card, so only the header follows the width.
            if (_context.IsLoadingDocument || _context.Unanalyzable != null) return;
            RebuildTimeline();
            // The voice section switches layout in place; the summary and transcript are not
            // rebuilt for width.
            _voice?.SetCompact(compact);
            RebuildPractice();
        };

        // Fills every host and records both signatures, so the first Update has something to
        // compare against.
        RebuildAll();
    }

    public void Update(MeetingPageContext context)
    {
        _context = context;
        // Never overwrite the title while the user is typing in it; otherwise a context echo would
        // undo keystrokes.
        if (!_titleBox.IsKeyboardFocusWithin && _titleBox.Text != context.Title) _titleBox.Text = context.Title;
        var sig = Signature(context);
        var headerSig = HeaderSignature(context);
        // Same body signature: rebuild the header only if its own signature moved. A different
        // body signature goes to RebuildAll, which also rebuilds the header.
        if (sig == _signature)
        {
            if (headerSig != _headerSignature)
            {
                _headerSignature = headerSig;
                RebuildHeader();
            }
            return;
        }
        RebuildAll();
    }

    /// <summary>
    /// Any change in these values forces a full rebuild. Null parts join as empty text, and a
    /// missing practice list gives "-" while an empty one gives "", so those two states differ.
    /// </summary>
    private static string Signature(MeetingPageContext c) => string.Join("|",
        c.Analysis.RanAt, c.Analysis.Voice?.Available, c.Analysis.Voice?.Reason, c.Analysis.Voice?.Markers?.Count,
        c.IsAnalyzing, c.CanRerun, c.IsVoiceRunning, c.IsAnalysisStale, c.IsVoiceStale, c.IsLoadingDocument, c.Meeting.AnalysisStatus, c.ChapterError,
        c.Unanalyzable?.Reason, c.Unanalyzable?.Words,
        c.IsGeneratingPractice, c.PracticeError,
        string.Join(",", c.PracticeSessions.Select(p => p.Key + "=" + p.Value)),
        c.Analysis.Practice == null ? "-" : string.Join(",", c.Analysis.Practice.Select(p => p.Title)),
        c.SpeakerRenames == null ? "" : string.Join(",", c.SpeakerRenames.Select(p => p.Key + "=" + p.Value)));

    /// <summary>
    /// People join as Id followed by Removable, for example "p1True", so toggling removability
    /// alone changes it; candidates and jobs count only by their number.
    /// </summary>
    private static string HeaderSignature(MeetingPageContext c) => string.Join("|",
        c.JobName, c.Meeting.MeetingType, c.Date, c.Duration,
        string.Join(",", c.People.Select(p => p.Id + p.Removable)), string.Join(",", c.OtherAttendees),
        c.Candidates.Count, c.Jobs.Count, c.Meeting.JobId);

    // ---- Rebuild pipeline ----

    private void RebuildAll()
    {
        // Signatures are stored first, so an Update that arrives while these rebuilds run compares
        // against this build.
        _signature = Signature(_context);
        _headerSignature = HeaderSignature(_context);
        RebuildHeader();
        // An unanalyzable meeting shows only its card in the timeline host; every other section is
        // emptied and collapsed.
        if (_context.Unanalyzable is { } ua)
        {
            _timelineHost.Content = PageSections.UnanalyzableCard(ua, _actions.Delete, _actions.KeepMeeting);
            foreach (var s in new[] { _voiceHost, _practiceHost, _summaryHost, _transcriptHost, _costHost })
            {
                s.Content = null;
                s.Visibility = Visibility.Collapsed;
            }
            // Dropping the section references stops Tick from driving controls that are no longer
            // shown.
            _timeline = null;
            _voice = null;
            return;
        }
        // The loading state follows the same shape as the unanalyzable one, with a progress row in
        // place of the card.
        if (_context.IsLoadingDocument)
        {
            var spinner = new ProgressBar
            {
                IsIndeterminate = true, Width = 36, Height = 4,
                Foreground = PageStyle.FgAccent, Background = PageStyle.Bg3,
                BorderThickness = new Thickness(0), VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 8, 0)
            };
            var loading = PageStyle.Row(0, spinner, PageStyle.Text("Loading the analysis…", 14, PageStyle.Fg3));
            loading.Margin = new Thickness(0, 8, 0, 0);
            _timelineHost.Content = loading;
            foreach (var s in new[] { _voiceHost, _practiceHost, _summaryHost, _transcriptHost, _costHost })
            {
                s.Content = null;
                s.Visibility = Visibility.Collapsed;
            }
            _timeline = null;
            _voice = null;
            return;
        }
        // Sections hidden by an earlier loading or unanalyzable state are shown again; the summary
        // sets its own visibility.
        foreach (var s in new[] { _voiceHost, _practiceHost, _transcriptHost })
            s.Visibility = Visibility.Visible;
        RebuildTimeline();
        RebuildVoice();
        RebuildPractice();
        RebuildSummary();
        RebuildTranscript();
        // The cost section is collapsed on every full build.
        _costHost.Visibility = Visibility.Collapsed;
    }

    private void RebuildHeader()
    {
        // Right-side actions show at most one state, checked in this order: an unfinished analysis
        // that can rerun, then running, then failed with rerun allowed. Delete is always added
        // last.
        var actions = new StackPanel { Orientation = Orientation.Horizontal };
        // The last analysis did not finish: say so and offer to run it again.
        if (_context.IsAnalysisStale && _context.CanRerun)
        {
            var failed = PageStyle.Text("The last analysis did not finish.", 13, PageStyle.Fg3);
            failed.MaxWidth = 220;
            // In compact width the message hides but the Try again pill stays, and the tooltip
            // still carries the text.
            if (_compact) failed.Visibility = Visibility.Collapsed;
            failed.TextTrimming = TextTrimming.CharacterEllipsis;
            failed.ToolTip = "The last analysis did not finish.";
            actions.Children.Add(failed);
            var retry = PageStyle.OutlinePill("Try again", _actions.Rerun, tooltip: "Run the chaptered analysis");
            retry.Margin = new Thickness(10, 0, 0, 0);
            actions.Children.Add(retry);
        }
        else if (_context.IsAnalyzing)
        {
            actions.Children.Add(new ProgressBar
            {
                IsIndeterminate = true, Width = 36, Height = 4,
                Foreground = PageStyle.FgAccent, Background = PageStyle.Bg3,
                BorderThickness = new Thickness(0), VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 8, 0)
            });
            actions.Children.Add(PageStyle.Text("Analyzing…", 13, PageStyle.Fg3));
        }
        else if (_context.CanRerun && _context.Meeting.AnalysisStatus == "failed")
        {
            // The error text shows only when a chapter error message exists; the retry pill shows
            // either way.
            if (_context.ChapterError is { } message)
            {
                var error = PageStyle.Text(message, 13, PageStyle.FgSerious, wrap: true);
                error.MaxWidth = 260;
                error.TextAlignment = TextAlignment.Right;
                error.Margin = new Thickness(0, 0, 10, 0);
                if (_compact) error.Visibility = Visibility.Collapsed;
                actions.Children.Add(error);
            }
            actions.Children.Add(PageStyle.OutlinePill("Try again", _actions.Rerun, tooltip: "Run the chaptered analysis"));
        }
        var delete = PageStyle.Plain(PageStyle.Icon(PageStyle.IconDelete, 15, PageStyle.Fg3), _actions.Delete, "Delete meeting");
        delete.Margin = new Thickness(12, 0, 0, 0);
        delete.Padding = new Thickness(6);
        actions.Children.Add(delete);
        // Children differ in height (text, pills, progress bar), so all of them are centered in
        // the row.
        foreach (FrameworkElement child in actions.Children) child.VerticalAlignment = VerticalAlignment.Center;
        _headerTrailing.Content = actions;

        // The details pill always comes first; the two notes follow only when the analysis reports
        // those conditions.
        var pills = new List<UIElement> { DetailsPill() };
        // When diarization came back with one speaker for the whole file, the page says so once.
        if (Analysis.HasSingleSpeakerLabel)
        {
            var single = PageStyle.Text("speakers not separated", 13, PageStyle.Fg3);
            single.ToolTip = "This recording has one speaker label for everyone, so this page does not say who said what.";
            pills.Add(single);
        }
        // A transcript that arrived without timestamps has estimated times.
        if (Analysis.IsEstimated)
        {
            var estimated = PageStyle.Text("times estimated", 13, PageStyle.Fg3);
            estimated.ToolTip = "This transcript has no timestamps. Times are estimated from word counts and scaled to the meeting length.";
            pills.Add(estimated);
        }
        _pills.Content = PageStyle.Flow(8, 8, pills.ToArray());
        // DetailsPill just replaced the pill border, so an open popover must be pointed at the new
        // one.
        RefreshOpenDetails();
    }

    private UIElement DetailsPill()
    {
        // Linked people and other attendees are counted together; zero shows a dash instead of a
        // number.
        var attendees = _context.People.Count + _context.OtherAttendees.Count;
        var job = PageStyle.Text(_context.JobName ?? "No job", 13, PageStyle.Fg2, FontWeights.Medium);
        job.MaxWidth = 220;
        var content = PageStyle.Row(8,
            PageStyle.Icon(PageStyle.IconCalendar, 13), PageStyle.Text(_context.Date.LocalDateTime.ToString("MMM d"), 13, PageStyle.Fg2, FontWeights.Medium),
            PageStyle.Icon(PageStyle.IconPeople, 13), PageStyle.Text(attendees > 0 ? attendees.ToString() : "–", 13, PageStyle.Fg2, FontWeights.Medium),
            PageStyle.Icon(PageStyle.IconWork, 13), job);
        ((FrameworkElement)content.Children[2]).Margin = new Thickness(14, 0, 0, 0);
        ((FrameworkElement)content.Children[4]).Margin = new Thickness(14, 0, 0, 0);
        _detailsPill = new Border
        {
            Child = content,
            Height = 32,
            Padding = new Thickness(13, 0, 13, 0),
            CornerRadius = new CornerRadius(16),
            Background = Brushes.Transparent,
            BorderBrush = PageStyle.Hairline,
            BorderThickness = new Thickness(1),
        };
        // The whole pill is one click target that toggles the popover.
        return PageStyle.Plain(_detailsPill, ToggleDetails, "Date, type, people and job");
    }

    /// <summary>
    /// Opens the details popover, or closes it if it is already open. A mouse-down outside it
    /// closes it, and that mouse-down is the same click that lands on this pill, so without the
    /// toggle the click closed it and the very next click reopened it.
    /// </summary>
    private void ToggleDetails()
    {
        // A click on the pill while the popover is open closes it and goes no further.
        if (_detailsPopup is { IsOpen: true })
        {
            _detailsPopup.IsOpen = false;
            return;
        }
        // A click that only closed it belongs to that close, not to a reopen on release.
        if (DateTime.UtcNow - _detailsClosedAt < TimeSpan.FromMilliseconds(300)) return;
        // A new popup is made on every open, so its content always reflects the current context.
        _detailsPopup = PageStyle.PopupUnder(_detailsPill!, DetailsContent());
        // Remember when it closed, so the click that closed it does not reopen it.
        _detailsPopup.Closed += (_, _) =>
        {
            _detailsClosedAt = DateTime.UtcNow;
            if (_detailsPill != null) _detailsPill.Background = Brushes.Transparent;
        };
        // The pill stays highlighted while open; the Closed handler restores the transparent
        // background.
        if (_detailsPill != null) _detailsPill.Background = PageStyle.Bg2;
        _detailsPopup.IsOpen = true;
    }

    /// <summary>
    /// Passes CloseDetails in, so the popover can close itself after a choice.
    /// </summary>
    private FrameworkElement DetailsContent() => DetailsPopover.Build(
        DetailsPopover.WhenText(_context.Date, _context.Duration),
        _context.People, _context.OtherAttendees, _context.Candidates, _context.Jobs, _context.Meeting.JobId,
        _actions.AddPerson, _actions.RemovePerson, _actions.SelectJob, CloseDetails);

    /// <summary>
    /// Rebuilds an open details popover in place after the header rebuilds, keeping keyboard
    /// focus across the swap.
    /// </summary>
    private void RefreshOpenDetails()
    {
        var popup = _detailsPopup;
        if (popup is not { IsOpen: true } || _detailsPill == null) return;
        // The popup is re-anchored because the header rebuild detached the old pill.
        popup.PlacementTarget = _detailsPill;
        // Only the card's child is swapped, so the popup stays open and in place while its content
        // updates.
        if (popup.Child is Border card)
        {
            var keep = PageStyle.KeepFocus(card);
            card.Child = DetailsContent();
            keep();
        }
        // The new pill starts transparent, so the open highlight is applied again.
        _detailsPill.Background = PageStyle.Bg2;
    }

    private void CloseDetails()
    {
        if (_detailsPopup != null) _detailsPopup.IsOpen = false;
    }

    /// <summary>
    /// Redraws the timeline, then either the open chapter's card or a hint, then the legend;
    /// chapter clicks and card changes all come back here.
    /// </summary>
    private void RebuildTimeline()
    {
        Action restore = PageStyle.KeepFocus(_timelineHost);
        var coached = Analysis.CoachedChapters;
        var reflectCount = Analysis.ReflectCount;
        var hasAny = coached.Count > 0 || Analysis.PointCount > 0;
        var stack = new StackPanel();
        if (Analysis.IsListening)
        {
            // Compact width drops the 80-pixel inset that lines content up with the timeline
            // track.
            var heading = new DockPanel { Margin = new Thickness(_compact ? 0 : 80, 0, 0, 6) };
            var mark = PageStyle.Icon("\uE7F6", 14, PageStyle.Fg3);
            mark.Margin = new Thickness(0, 2, 8, 0);
            mark.VerticalAlignment = VerticalAlignment.Top;
            DockPanel.SetDock(mark, Dock.Left);
            heading.Children.Add(mark);
            heading.Children.Add(PageStyle.Text(reflectCount > 0
                    ? "You mostly listened in this meeting. Here are a few things worth thinking about."
                    : "You mostly listened in this meeting.", 15, PageStyle.Fg1, wrap: true));
            stack.Children.Add(heading);
        }
        // The timeline reads the open chapter through a getter; choosing a different chapter also
        // closes the card's notes.
        _timeline = new ChapterTimeline(Analysis, _playback, () => _openChapter, n =>
        {
            if (n != _openChapter) _cardState.NotesOpen = false;
            _openChapter = n;
            RebuildTimeline();
        });
        stack.Children.Add(_timeline);
        // An open number that matches no chapter shows no card and falls through to a hint.
        var open = Analysis.Chapters.FirstOrDefault(c => c.N == _openChapter);
        if (open != null)
        {
            // The card redraws through RebuildTimeline, closes by clearing the open chapter, and
            // plays moments through HearMoment.
            var card = ChapterCard.Build(Analysis, open, _playback, _compact, _cardState, RebuildTimeline,
                () => { _openChapter = null; RebuildTimeline(); }, HearMoment);
            card.Margin = new Thickness(_compact ? 0 : 80, 6, 0, 0);
            stack.Children.Add(card);
        }
        else if (!hasAny)
        {
            var hint = PageStyle.Text("Click a chapter to see that part of the notes.", 13, PageStyle.Fg3, wrap: true);
            hint.Margin = new Thickness(80, 14, 0, 0);
            stack.Children.Add(hint);
        }
        else
        {
            var hint = PageStyle.Text(ClosedHint(coached.Count, reflectCount), 13, PageStyle.Fg3, wrap: true);
            hint.Margin = new Thickness(80, 14, 0, 0);
            stack.Children.Add(hint);
        }

        // The neutral entry always shows; colored dots need a coached chapter and the ring needs
        // something to think about.
        var neutralSwatch = new Rectangle { Width = 14, Height = 8, Fill = PageStyle.Bg3, RadiusX = 3, RadiusY = 3 };
        var legend = new List<UIElement>
        {
            PageStyle.Row(6, neutralSwatch, PageStyle.Text("Context, no coaching", 12, PageStyle.Fg2)),
        };
        if (coached.Count > 0)
        {
            legend.Add(PageStyle.Row(6, PageStyle.Dot(PageStyle.FgSuccess), PageStyle.Text("Went well", 12, PageStyle.Fg2)));
            legend.Add(PageStyle.Row(6, PageStyle.Dot(PageStyle.FgModerate), PageStyle.Text("Could improve", 12, PageStyle.Fg2)));
        }
        if (reflectCount > 0)
        {
            var ring = new Ellipse { Width = 9, Height = 9, Stroke = PageStyle.Fg3, StrokeThickness = 1.5, VerticalAlignment = VerticalAlignment.Center };
            legend.Add(PageStyle.Row(6, ring, PageStyle.Text("To think about", 12, PageStyle.Fg2)));
        }
        var counts = new List<string>();
        // Example: 3 coached of 8 chapters with 2 to think about reads "3 coached of 8 chapters ·
        // 2 to think about".
        if (coached.Count > 0) counts.Add($"{coached.Count} coached of {Analysis.Chapters.Count} chapters");
        if (reflectCount > 0) counts.Add($"{reflectCount} to think about");
        if (counts.Count > 0) legend.Add(PageStyle.Text(string.Join(" · ", counts), 12, PageStyle.Fg3));
        var legendRow = PageStyle.Flow(18, 6, legend.ToArray());
        legendRow.Margin = new Thickness(80, 14, 0, 0);
        stack.Children.Add(legendRow);

        _timelineHost.Content = stack;

        restore();
    }

    /// <summary>The hint shown under the timeline when no chapter is open.</summary>
    private static string ClosedHint(int coached, int reflectCount)
    {
        // With no coaching only the ring is explained; with coaching, the gray case depends on
        // whether any reflect item exists.
        if (coached == 0) return "Click a chapter. Gray ones with a ring have something worth thinking about.";
        return reflectCount > 0
            ? "Click a chapter. Green and amber ones carry coaching; gray ones with a ring have something worth thinking about."
            : "Click a chapter. Green and amber ones carry coaching; gray ones show that part of the notes.";
    }

    private void HearMoment(int index)
    {
        // Selecting first makes the rebuilt section show this moment as selected.
        _voiceSelection = index;
        RebuildVoice();
        // Bring the voice section into view, so it shows what just started playing.
        Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Loaded,
            () => _voiceHost.BringIntoView(new Rect(0, 0, 1, 100000)));
        var markers = Analysis.Voice?.Markers;
        // Playback starts only for an index inside the marker list; other indices still select and
        // scroll.
        if (markers != null && index >= 0 && index < markers.Count)
            _playback.PlayMoment(index, markers[index].At, markers[index].End);
    }

    private void RebuildVoice()
    {
        Action restore = PageStyle.KeepFocus(_voiceHost);
        // Selection inside the section redraws through the section's own Rebuild, so the host
        // content is not replaced.
        _voice = new VoiceMomentsSection(Analysis, _playback, _context.IsVoiceRunning, _actions.RetryVoice,
            () => _voiceSelection, index => { _voiceSelection = index; _voice?.Rebuild(); }, _compact);
        _voiceHost.Content = _voice;
        restore();
    }

    private void RebuildPractice()
    {
        Action restore = PageStyle.KeepFocus(_practiceHost);
        // Scenario titles identify the list; a change closes any open or copied scenario. The
        // first list, replacing null, keeps them.
        var key = Analysis.Practice == null ? null : string.Join("\n", Analysis.Practice.Select(p => p.Title));
        if (key != _practiceShownKey)
        {
            if (_practiceShownKey != null) { _practiceOpen = null; _practiceCopied = null; }
            _practiceShownKey = key;
        }
        // Open and copy changes rebuild only this section; session lookups go by scenario title.
        _practiceHost.Content = PageSections.Practice(Analysis, Analysis.Practice,
            _context.IsGeneratingPractice, _context.PracticeError, _context.IsAnalyzing,
            _practiceOpen, _practiceCopied,
            _actions.GeneratePractice,
            i => { _practiceOpen = i; RebuildPractice(); },
            i => { _practiceCopied = i; RebuildPractice(); },
            sc => _context.PracticeSessions.GetValueOrDefault(sc.Title),
            _practiceStarting, _practiceFailed,
            async (index, scenario) =>
            {
                // One start at a time; a second request is ignored while one is awaited.
                if (_practiceStarting != null) return;
                _practiceStarting = index;
                _practiceFailed = null;
                // Rebuilt before the await so the starting state shows, and again after it with
                // the result.
                RebuildPractice();
                var started = false;
                try { started = await _actions.Practice(scenario); }
                catch { started = false; }
                // Code after the await resumes on the UI thread, because await captures the
                // dispatcher's context, so the fields and rebuild are touched from there.
                _practiceStarting = null;
                if (!started) _practiceFailed = index;
                RebuildPractice();
            }, _compact);
        restore();
    }

    private void RebuildSummary()
    {
        // An empty or missing summary hides the section entirely; there is no empty card.
        if (string.IsNullOrEmpty(Analysis.Summary))
        {
            _summaryHost.Content = null;
            _summaryHost.Visibility = Visibility.Collapsed;
            return;
        }
        _summaryHost.Visibility = Visibility.Visible;
        Action restore = PageStyle.KeepFocus(_summaryHost);
        _summaryHost.Content = PageSections.Summary(Analysis.Summary, _summaryOpen,
            () => PageStyle.Copy(Analysis.Summary),
            () => { _summaryOpen = !_summaryOpen; RebuildSummary(); },
            _actions.RenderMarkdown);
        restore();
    }

    private void RebuildTranscript()
    {
        Action restore = PageStyle.KeepFocus(_transcriptHost);
        // Cleared first, so Transcript refills the list with the rows of this build only.
        _transcriptRows.Clear();
        _transcriptHost.Content = PageSections.Transcript(Analysis, _playback, _transcriptOpen,
            () => PageStyle.Copy(Analysis.PlainTranscript(_context.SpeakerRenames)),
            () => { _transcriptOpen = !_transcriptOpen; RebuildTranscript(); },
            _transcriptRows, _context.SpeakerRenames);
        // The tinted row may belong to the replaced content; this call clears it and tints the
        // matching new row.
        TintPlayingTurn();
        restore();
    }

    private void Tick()
    {
        // When audio appears or disappears the page is rebuilt; other changes only forward the
        // tick.
        if (_lastHasAudio is { } was && was != _playback.HasAudio)
        {
            _lastHasAudio = _playback.HasAudio;
            RebuildAll();
            return;
        }
        _lastHasAudio = _playback.HasAudio;
        // Sections hidden by the loading or unanalyzable card are null here and skipped.
        _timeline?.Tick();
        _voice?.Tick();
        TintPlayingTurn();
    }

    /// <summary>
    /// Marks the transcript turn the playhead is inside, found through the rows built alongside
    /// the transcript.
    /// </summary>
    private void TintPlayingTurn()
    {
        Border? target = null;
        // When playback is stopped the target stays null, which clears any tint.
        if (_playback.IsPlaying)
        {
            var at = _playback.CurrentTime;
            foreach (var (turn, row) in _transcriptRows)
            {
                // Turns are half-open: a turn from 10 to 20 matches times 10 up to just under 20,
                // and 20 belongs to the next turn. Zero-length or reversed turns never match, and
                // the first match wins.
                if (turn.End <= turn.Start || at < turn.Start || at >= turn.End) continue;
                target = row;
                break;
            }
        }
        // Backgrounds change only when the playing row moves, not on every tick.
        if (ReferenceEquals(target, _tintedRow)) return;
        if (_tintedRow != null) _tintedRow.Background = Brushes.Transparent;
        if (target != null) target.Background = NowTint;
        _tintedRow = target;
    }
}
