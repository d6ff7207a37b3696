/*
 * Lists recorded meetings in a WPF user control and rebuilds the whole list from the meetings
 * service whenever meeting data, recording state or the search text changes. On load it subscribes
 * to the service events, renders at once from whatever is cached, then starts a fetch and a
 * calendar-access check without awaiting them; unload removes the handlers. Render filters with a
 * case-insensitive search over title, transcript and notes, puts a live recording row first, and
 * sorts the rest into date buckets drawn as rounded cards of rows. Each row opens its meeting on
 * click and offers a confirmed delete in its context menu.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using ValbeLix.App.Services;
using ValbeLix.App.Views.MeetingPage;
using ValbeLix.Core.Models;
using ValbeLix.Core.Services;

namespace ValbeLix.App.Views;

public partial class MeetingsView : UserControl
{
    private readonly AppServices _services;
    /// <summary>
    /// The handlers are kept in fields so that Unloaded removes the same delegate instances Loaded
    /// added; a fresh lambda there would not unsubscribe anything.
    /// </summary>
    private readonly Action _changed;
    private readonly Action<bool> _recordingChanged;
    /// <summary>
    /// Starts true so a render before the first fetch finishes shows "Loading meetings…" instead of
    /// the empty state; Fetch clears it in finally whether the fetch succeeds or not.
    /// </summary>
    private bool _loading = true;

    private static readonly Brush Fg0 = Frozen(26, 46, 34);       // title
    private static readonly Brush Fg2 = Frozen(74, 94, 82);
    private static readonly Brush Fg3 = Frozen(107, 122, 110);    // meta
    private static readonly Brush Fg4 = Frozen(138, 153, 144);    // chevron
    private static readonly Brush Bg2 = Frozen(235, 229, 218);
    private static readonly Brush Accent = Frozen(30, 107, 66);   // highlight bold
    private static readonly Brush Error = Frozen(201, 74, 74);    // recording dot

    public MeetingsView(AppServices services)
    {
        _services = services;
        InitializeComponent();

        // Render touches UI elements, so both handlers go through Dispatcher.Invoke, which lets
        // the services raise these events from any thread.
        _changed = () => Dispatcher.Invoke(Render);
        _recordingChanged = _ => Dispatcher.Invoke(Render);
        // Subscribing in Loaded and unsubscribing in Unloaded stops the services from holding this
        // view after it leaves the visual tree; a view loaded again re-subscribes and fetches
        // again.
        Loaded += (_, _) =>
        {
            _services.Meetings.Changed += _changed;
            _services.Recording.RecordingStateChanged += _recordingChanged;
            // Cached meetings appear immediately; the two async calls run fire-and-forget and
            // update the view when they finish.
            Render();
            _ = Fetch();
            _ = CheckCalendarAsync();
        };
        Unloaded += (_, _) =>
        {
            _services.Meetings.Changed -= _changed;
            _services.Recording.RecordingStateChanged -= _recordingChanged;
        };
    }

    private async Task Fetch()
    {
        // The flag is set again on each fetch, so an empty list reads as loading while a refresh
        // is in flight.
        _loading = true;
        try
        {
            await _services.Meetings.FetchMeetingsAsync();
        }
        catch
        {
            // keep what we have
        }
        finally
        {
            _loading = false;
            // Render runs even after a failed fetch, so the loading message gives way to the
            // cached list or the empty state.
            Dispatcher.Invoke(Render);
        }
    }

    // Show the calendar banner only when the calendar can't be accessed.
    private async Task CheckCalendarAsync()
    {
        try
        {
            // With force false the calendar service may answer from its cache; any success, even
            // with no events, hides the banner.
            await _services.Calendar.FetchTodayAsync(force: false);
            Dispatcher.Invoke(() => CalendarBanner.Visibility = Visibility.Collapsed);
        }
        catch (NoCalendarAccessException)
        {
            Dispatcher.Invoke(() =>
            {
                CalendarBanner.Visibility = Visibility.Visible;
                // Recorded each time the banner is shown, so repeated loads of this view each log
                // it.
                Analytics.Capture("calendar_cta_shown", new Dictionary<string, object?> { ["source"] = "meetings" });
            });
        }
        catch
        {
            // ignore
        }
    }

    private void OnSearchChanged(object sender, TextChangedEventArgs e)
    {
        // The clear button and the placeholder are opposite states of the same empty-text check.
        ClearSearchButton.Visibility = string.IsNullOrEmpty(SearchBox.Text) ? Visibility.Collapsed : Visibility.Visible;
        SearchPlaceholder.Visibility = string.IsNullOrEmpty(SearchBox.Text) ? Visibility.Visible : Visibility.Collapsed;
        Render();
    }

    /// <summary>
    /// Setting Text raises TextChanged, so OnSearchChanged updates both controls and re-renders.
    /// </summary>
    private void OnClearSearch(object sender, RoutedEventArgs e) => SearchBox.Text = "";

    private void Render()
    {
        // Trimmed so a query of only spaces counts as empty and shows every meeting.
        string query = SearchBox.Text?.Trim() ?? "";
        var all = _services.Meetings.Meetings;
        // A null title, transcript or notes simply fails to match; for example query "plan"
        // matches a title "Q3 Planning" regardless of case.
        var filtered = all.Where(m => query.Length == 0 ||
            (m.Title?.Contains(query, StringComparison.OrdinalIgnoreCase) ?? false) ||
            (m.Transcript?.Contains(query, StringComparison.OrdinalIgnoreCase) ?? false) ||
            (m.Notes?.Contains(query, StringComparison.OrdinalIgnoreCase) ?? false)).ToList();

        // The list is rebuilt from scratch on every render, so no row state such as hover survives
        // it.
        List.Children.Clear();
        // The count reflects all meetings, not just those matching the search.
        CountText.Text = all.Count > 0 ? $"{all.Count} recorded" : "";

        bool recording = _services.Recording.IsRecording;
        // The recording row is added before the checks below, so it shows whatever the search text
        // is.
        if (recording) List.Children.Add(RowCard([InProgressRow()]));

        // These checks run in order: loading only with nothing cached and no recording, then the
        // empty state, then "No results" for a search with no matches; with a recording and no
        // meetings and no query, only the recording row remains.
        if (_loading && all.Count == 0 && !recording) { List.Children.Add(Centered("Loading meetings…")); return; }
        if (all.Count == 0 && !recording) { List.Children.Add(EmptyState()); return; }
        if (filtered.Count == 0 && query.Length > 0) { List.Children.Add(Centered("No results")); return; }

        // Group into Today / Last 7 Days / Last Month / Older.
        var now = DateTimeOffset.Now;
        // Today compares calendar dates while the others use exact offsets from now, so each
        // meeting fits one bucket: 3 days ago is Last 7 Days, 10 days ago Last Month, exactly 30
        // days ago Older.
        var buckets = new (string Title, Func<DateTimeOffset, bool> Match)[]
        {
            ("Today", d => d.Date == now.Date),
            ("Last 7 Days", d => d.Date != now.Date && d > now.AddDays(-7)),
            ("Last Month", d => d <= now.AddDays(-7) && d > now.AddDays(-30)),
            ("Older", d => d <= now.AddDays(-30))
        };
        foreach (var (title, match) in buckets)
        {
            // A meeting without CreatedAt is treated as now and lands in Today.
            var group = filtered.Where(m => match(m.CreatedAt ?? now)).ToList();
            if (group.Count == 0) continue;

            var header = PageStyle.Eyebrow(title, size: 11);
            // The first element gets a 12 top margin; if the recording card is already in the
            // list, the first header gets 22 like the rest.
            header.Margin = new Thickness(0, List.Children.Count == 0 ? 12 : 22, 0, 10);
            List.Children.Add(header);
            List.Children.Add(RowCard(group.Select(m => MeetingRow(m, query)).ToList()));
        }
    }

    // A white card wrapping stacked rows separated by hairlines, clipped to its rounded corners.
    private static UIElement RowCard(List<UIElement> rows)
    {
        var stack = new StackPanel();
        for (int i = 0; i < rows.Count; i++)
        {
            // Hairlines go between rows only, never before the first.
            if (i > 0) stack.Children.Add(new Border { Height = 1, Background = PageStyle.Hairline });
            stack.Children.Add(rows[i]);
        }
        var card = new Border
        {
            Child = stack,
            CornerRadius = new CornerRadius(14),
            Background = PageStyle.BgCard,
            BorderBrush = PageStyle.Hairline,
            BorderThickness = new Thickness(1)
        };
        // The clip is recomputed on every size change so row hover backgrounds stay inside the
        // card's rounded corners; radius 13 sits inside the 14 corner less the 1-pixel border.
        stack.SizeChanged += (_, _) => stack.Clip = new System.Windows.Media.RectangleGeometry(new Rect(stack.RenderSize), 13, 13);
        return card;
    }

    // The live "Recording…" row the moment capture starts.
    private UIElement InProgressRow()
    {
        // The start time is derived back from elapsed seconds: 90 elapsed at 10:05:00 gives
        // 10:03:30, formatted to hours and minutes in the current culture.
        var started = DateTimeOffset.Now.AddSeconds(-_services.Recording.ElapsedSeconds);
        var top = new StackPanel { Orientation = Orientation.Horizontal };
        top.Children.Add(new Border { Width = 8, Height = 8, CornerRadius = new CornerRadius(4), Background = Error,
            VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 8, 0) });
        top.Children.Add(PageStyle.Text("Recording…", 15, Fg0, FontWeights.SemiBold));

        var stack = new StackPanel { Children = { top,
            PageStyle.Text("Started " + started.LocalDateTime.ToString("h:mm tt", CultureInfo.CurrentCulture),
                13, Fg3, italic: true) } };
        ((FrameworkElement)stack.Children[1]).Margin = new Thickness(16, 4, 0, 0);

        return new Border { Child = stack, Padding = new Thickness(18, 14, 18, 14) };
    }

    // One meeting row: title + search highlight, date/time/duration meta, meeting-type
    // badge, could-improve/went-well count cluster, and a chevron.
    private UIElement MeetingRow(Meeting meeting, string query)
    {
        DateTime? local = meeting.CreatedAt?.LocalDateTime;
        var meta = new List<string>();
        if (local is { } d)
        {
            meta.Add(d.ToString("ddd, MMM d", CultureInfo.CurrentCulture));
            meta.Add(d.ToString("t", CultureInfo.CurrentCulture));
        }
        // Duration is treated as seconds and cut to whole minutes, so 119 shows "1 min" and
        // anything from 1 to 59 shows "0 min"; missing date or duration parts just drop out of the
        // " · " join.
        if (meeting.Duration is { } secs && secs > 0) meta.Add($"{(int)(secs / 60)} min");

        var content = new DockPanel();

        // Right side: chevron, then the meeting type as a green rounded pill — e.g. "Team Meeting".
        var chev = PageStyle.Icon(PageStyle.IconChevronRight, 10, Fg4);
        chev.Margin = new Thickness(14, 0, 0, 0);
        // Right-docked items stack from the right edge in the order added, so the chevron is
        // rightmost, then the pill, then the counts; the middle stack, added last, fills the
        // remaining width.
        DockPanel.SetDock(chev, Dock.Right);
        content.Children.Add(chev);
        if (!string.IsNullOrEmpty(meeting.MeetingType))
        {
            var pill = new Border { Height = 24, Padding = new Thickness(10, 0, 10, 0), CornerRadius = new CornerRadius(12), Background = PageStyle.BgAccent, Margin = new Thickness(14, 0, 0, 0) };
            pill.Child = PageStyle.Text(PageStyle.Nice(meeting.MeetingType), 12, Accent, FontWeights.Medium);
            ((TextBlock)pill.Child).VerticalAlignment = VerticalAlignment.Center;
            DockPanel.SetDock(pill, Dock.Right);
            content.Children.Add(pill);
        }

        // Chapter-level coaching counts: could improve, went well.
        var (bad, good) = meeting.CoachingCounts;
        if (bad + good > 0)
        {
            var cluster = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(12, 0, 0, 0),
                ToolTip = "Chapters with coaching: could improve and went well" };
            // Each zero count is left out on its own; the cluster exists only when at least one
            // count is nonzero.
            if (bad > 0) cluster.Children.Add(Count(bad, PageStyle.FgModerate));
            if (good > 0) cluster.Children.Add(Count(good, PageStyle.FgSuccess));
            DockPanel.SetDock(cluster, Dock.Right);
            content.Children.Add(cluster);
        }

        // Middle: title + meta.
        var middle = new StackPanel();
        // A blank or whitespace title falls back to "Meeting", and the search highlight then runs
        // against that fallback.
        string title = string.IsNullOrWhiteSpace(meeting.Title) ? "Meeting" : meeting.Title;
        middle.Children.Add(HighlightedTitle(title, query));
        var metaText = PageStyle.Text(string.Join(" · ", meta), 13, Fg3);
        metaText.Margin = new Thickness(0, 3, 0, 0);
        middle.Children.Add(metaText);
        content.Children.Add(middle);

        // Vertically center the row's parts against the title.
        foreach (FrameworkElement part in content.Children) part.VerticalAlignment = VerticalAlignment.Center;

        var border = new Border
        {
            Child = content,
            Padding = new Thickness(18, 13, 18, 13),
            Background = Brushes.Transparent,
            Cursor = Cursors.Hand
        };
        border.MouseEnter += (_, _) => border.Background = PageStyle.Bg1;
        border.MouseLeave += (_, _) => border.Background = Brushes.Transparent;
        // Nothing happens on click when no Navigate handler is set.
        border.MouseLeftButtonUp += (_, _) => _services.Navigate?.Invoke($"meeting/{meeting.Id}");

        var menu = new ContextMenu();
        var del = new MenuItem { Header = "Delete" };
        del.Click += async (_, _) =>
        {
            // Only an explicit Yes goes on to delete.
            if (MessageBox.Show("This will permanently remove the recording and all data.", "Delete meeting?",
                    MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
            try
            {
                // Any exception from the delete shows a generic message; the analytics event fires
                // only after the delete completes.
                await _services.Meetings.DeleteMeetingAsync(meeting.Id);
                Analytics.Capture("meeting_deleted");
            }
            catch
            {
                MessageBox.Show("Could not delete the meeting.", "ValbeLix");
            }
        };
        menu.Items.Add(del);
        border.ContextMenu = menu;

        return border;
    }

    // The coaching-count control: a small colored dot + the count.
    private static UIElement Count(int n, Brush color)
    {
        // The left margin spaces each count from the previous one as well as from the title side.
        var panel = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(10, 0, 0, 0) };
        panel.Children.Add(new Border { Width = 7, Height = 7, CornerRadius = new CornerRadius(3.5),
            Background = color, VerticalAlignment = VerticalAlignment.Center });
        var text = PageStyle.Text(n.ToString(), 12, color, FontWeights.Bold);
        text.Margin = new Thickness(5, 0, 0, 0);
        panel.Children.Add(text);
        return panel;
    }

    // Title with the search query highlighted in the accent color.
    private static TextBlock HighlightedTitle(string title, string query)
    {
        var tb = new TextBlock
        {
            FontFamily = PageStyle.Sans, FontSize = 15, FontWeight = FontWeights.SemiBold, Foreground = Fg0,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        // An empty query returns plain text; it also has to be handled here because IndexOf with
        // an empty string returns start, so the loop below would never advance.
        if (query.Length == 0) { tb.Text = title; return tb; }

        int start = 0;
        while (start < title.Length)
        {
            // Example: title "Sync notes sync" with query "sync" yields bold "Sync", plain " notes
            // ", bold "sync"; start then equals the length and the loop ends.
            int idx = title.IndexOf(query, start, StringComparison.OrdinalIgnoreCase);
            if (idx < 0) { tb.Inlines.Add(new System.Windows.Documents.Run(title[start..])); break; }
            if (idx > start) tb.Inlines.Add(new System.Windows.Documents.Run(title[start..idx]));
            // The highlighted text is taken from the title, not the query, so the title's own
            // casing is shown.
            var run = new System.Windows.Documents.Run(title.Substring(idx, query.Length))
            { Foreground = Accent, FontWeight = FontWeights.Bold };
            tb.Inlines.Add(run);
            start = idx + query.Length;
        }
        return tb;
    }

    private UIElement EmptyState()
    {
        var panel = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 60, 0, 0) };
        var heading = PageStyle.Text("No meetings yet", 24, Fg0, display: true);
        heading.HorizontalAlignment = HorizontalAlignment.Center;
        panel.Children.Add(heading);
        var hint = PageStyle.Text("Start a recording or import a transcript.", 14, Fg3);
        hint.HorizontalAlignment = HorizontalAlignment.Center;
        hint.Margin = new Thickness(0, 6, 0, 14);
        panel.Children.Add(hint);
        // FindResource searches this control's resources upward to the application's and throws if
        // PrimaryButton is not found.
        var btn = new Button { Content = "Import transcript", Style = (Style)FindResource("PrimaryButton"), HorizontalAlignment = HorizontalAlignment.Center };
        btn.Click += OnImport;
        panel.Children.Add(btn);
        return panel;
    }

    private static UIElement Centered(string text) => new TextBlock
    {
        Text = text, FontFamily = PageStyle.Sans, FontSize = 14, Foreground = Fg3,
        HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 60, 0, 0)
    };

    private void OnConnectCalendar(object sender, RoutedEventArgs e)
    {
        Analytics.Capture("calendar_cta_tapped", new Dictionary<string, object?> { ["source"] = "meetings" });
        // BeginSignIn supplies the address; UseShellExecute lets the shell open it with the
        // default handler instead of starting it as an executable.
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(_services.Auth.BeginSignIn())
        { UseShellExecute = true });
        // The calendar cache is cleared right after launching sign-in; the banner is not
        // re-checked here, only on the next load.
        _services.Calendar.ClearCache();
    }

    private void OnImport(object sender, RoutedEventArgs e)
    {
        var window = new ImportTranscriptWindow(_services) { Owner = Window.GetWindow(this) };
        // ShowDialog blocks this view until the import window closes, and its owner keeps it
        // centred and above the main window.
        window.ShowDialog();
    }

    // Builds a frozen solid brush from RGB bytes.
    private static System.Windows.Media.SolidColorBrush Frozen(byte r, byte g, byte b)
    {
        var brush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(r, g, b));
        // Frozen brushes cannot change and can be shared across threads, which lets every instance
        // of this view use these static fields.
        brush.Freeze();
        return brush;
    }
}
