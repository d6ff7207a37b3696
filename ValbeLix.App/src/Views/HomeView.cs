/*
 * Shows the home page: a playbook card, up to three insights and up to five upcoming calendar
 * events. The layout is built once in the constructor, and only the three section contents are
 * replaced on each Render. Every Loaded subscribes to the playbook and insight stores, draws what
 * is cached at once, then fetches fresh data; Unloaded removes the subscriptions. Calendar results
 * are not held in a store, so they live in _events and _calendarNote here.
 */
using System.Windows;
using System.Windows.Controls;
using ValbeLix.App.Controls;
using ValbeLix.App.Services;
using ValbeLix.App.Views.MeetingPage;
using ValbeLix.Core.Models;
using ValbeLix.Core.Services;

namespace ValbeLix.App.Views;

/// <summary>
/// The home screen: the active coaching playbook, the latest coaching insights and what is coming
/// up on the calendar. It is kept alive across navigation, so every time it is shown again it
/// refreshes from the stores.
/// </summary>
public sealed class HomeView : UserControl
{
    private readonly AppServices _services;
    private readonly PrivateModeNotice _notice = new();
    private readonly ContentControl _playbookHost = new() { Focusable = false };
    private readonly StackPanel _insights = new();
    private readonly StackPanel _upcoming = new();
    private readonly Action _changed;
    /// <summary>
    /// A null _events means the calendar has not loaded yet. When _calendarNote is set,
    /// RenderUpcoming shows it in place of any events.
    /// </summary>
    private List<CalendarEvent>? _events;
    private string? _calendarNote;

    public HomeView(AppServices services)
    {
        _services = services;
        _notice.Text = "Private mode is on. Meetings are transcribed and analyzed on this PC.";

        var title = PageStyle.Text("Home", 32, PageStyle.Fg0, display: true);
        title.Margin = new Thickness(0, 0, 0, 22);

        var page = new StackPanel { Margin = new Thickness(32, 28, 32, 40), MaxWidth = 760 };
        page.Children.Add(_notice);
        page.Children.Add(title);
        page.Children.Add(_playbookHost);
        page.Children.Add(Section("Coaching insights", _insights));
        page.Children.Add(Section("Coming up", _upcoming));
        Content = new ScrollViewer { Content = page, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Background = PageStyle.Bg0 };

        // The stores raise Changed off the UI thread, so every redraw goes through UiDispatch.
        _changed = () => UiDispatch.Run(Render);
        Loaded += (_, _) =>
        {
            _services.Playbooks.Changed += _changed;
            _services.Insights.Changed += _changed;
            // Drawing before the fetch shows the cached data right away instead of a blank page.
            Render();
            _ = LoadAsync();
        };
        Unloaded += (_, _) =>
        {
            _services.Playbooks.Changed -= _changed;
            _services.Insights.Changed -= _changed;
        };
    }

    /// <summary>Each fetch fails on its own and leaves what is cached on screen.</summary>
    private async Task LoadAsync()
    {
        // The playbook fetch starts without an await, so it runs while insights and the calendar
        // load; it is awaited only at the end.
        var playbook = _services.Playbooks.FetchAsync();
        try { await _services.Insights.FetchInsightsAsync(); } catch { }
        try
        {
            _events = await _services.Calendar.FetchUpcomingAsync(3);
            _calendarNote = null;
        }
        catch (NoCalendarAccessException)
        {
            // Missing calendar access gets a note that links to Settings instead of an error.
            _calendarNote = "Connect your calendar in Settings to see what is coming up.";
        }
        catch
        {
            // Other failures show a note only if no events were loaded before; otherwise the
            // earlier events stay on screen.
            _calendarNote = _events is null ? "Could not load your calendar." : null;
        }
        // This redraw goes through UiDispatch, the same as the Changed handler.
        UiDispatch.Run(Render);
        await playbook;
    }

    private void Render()
    {
        _notice.Refresh();
        RenderPlaybook();
        RenderInsights();
        RenderUpcoming();
    }

    private void RenderPlaybook()
    {
        var store = _services.Playbooks;
        // The order of checks decides the card: an active playbook first, then a loading line,
        // then the empty or error text with a Set a goal button.
        if (store.ActivePlaybook is { } playbook)
        {
            // The card opens the playbook's own conversation, or a new chat for the playbook when it
            // has none (its id goes with the first message).
            _playbookHost.Content = PlaybookCardRenderer.Home(PlaybookCardSnapshot.FromPlaybook(playbook), () =>
            {
                // Without its own conversation, the playbook starts a new chat tied to its id and
                // opens "chat"; otherwise the click opens "conversation/{id}".
                if (playbook.CanonicalConversationId is null) _services.Chat.StartNewChat(playbook.Id);
                _services.Navigate?.Invoke(playbook.CanonicalConversationId is { } conversation ? $"conversation/{conversation}" : "chat");
            });
            return;
        }
        // The loading line also shows before the first load has finished, so the empty-state text
        // never flashes on a fresh start.
        if (store.IsLoading || !store.HasLoaded)
        {
            _playbookHost.Content = PageStyle.Text("Loading your coaching…", 14, PageStyle.Fg3);
            return;
        }
        var start = PlaybookCardRenderer.PrimaryButton("Set a goal", () =>
        {
            // The SetGoal intent is what makes ChatView prefill "Help me set a new goal." in the
            // input box.
            _services.Chat.StartNewChat(intent: Core.Stores.ChatEntryIntent.SetGoal());
            _services.Navigate?.Invoke("chat");
        }, arrow: true);
        start.HorizontalAlignment = HorizontalAlignment.Left;
        start.Margin = new Thickness(0, 14, 0, 0);
        var text = store.ErrorMessage is null
            ? "No active coaching plan yet. Set a goal with your coach to get one."
            : "Could not load your coaching plan. It will load again the next time you open Home.";
        _playbookHost.Content = PlaybookCardRenderer.PageCard(PageStyle.Stack(0, PageStyle.Text(text, 15, PageStyle.Fg1), start));
    }

    private void RenderInsights()
    {
        _insights.Children.Clear();
        // The first three insights are shown, in the order the store holds them.
        var insights = _services.Insights.Insights.Take(3).ToList();
        if (insights.Count == 0)
        {
            _insights.Children.Add(PageStyle.Text("Insights from your meetings show up here.", 14, PageStyle.Fg3));
            return;
        }
        foreach (var insight in insights)
        {
            var body = new StackPanel();
            MarkdownRenderer.Render(body, insight.Content ?? "");
            var card = PageStyle.Stack(6, PageStyle.Text(insight.Title ?? "Insight", 16, PageStyle.Fg0, FontWeights.SemiBold), body);
            var border = PlaybookCardRenderer.PageCard(card);
            border.Margin = new Thickness(0, 0, 0, 10);
            _insights.Children.Add(border);
        }
    }

    private void RenderUpcoming()
    {
        _upcoming.Children.Clear();
        if (_calendarNote is { } note)
        {
            var settings = PageStyle.Plain(PageStyle.Text(note, 14, PageStyle.FgAccent), () => _services.Navigate?.Invoke("settings"));
            settings.HorizontalAlignment = HorizontalAlignment.Left;
            _upcoming.Children.Add(settings);
            return;
        }
        if (_events is null)
        {
            _upcoming.Children.Add(PageStyle.Text("Loading your calendar…", 14, PageStyle.Fg3));
            return;
        }
        // An event is kept if it has neither an end nor a start, or if its end, or its start when
        // it has no end, is still in the future. An event already under way therefore stays
        // listed. Only the first five are shown.
        var events = _events.Where(e => (e.EndDate ?? e.StartDate) is not { } end || end > DateTimeOffset.Now).Take(5).ToList();
        if (events.Count == 0)
        {
            _upcoming.Children.Add(PageStyle.Text("Nothing on your calendar for the next few days.", 14, PageStyle.Fg3));
            return;
        }
        foreach (var calendarEvent in events)
        {
            // With no start date the line under the title is empty; all-day events show the day
            // with "· all day"; others show the day and short time.
            var when = calendarEvent.StartDate is not { } start ? ""
                : calendarEvent.IsAllDay ? start.LocalDateTime.ToString("ddd, MMM d") + " · all day"
                : start.LocalDateTime.ToString("ddd, MMM d · t");
            _upcoming.Children.Add(Row(calendarEvent.Summary ?? "Untitled event", when));
        }
    }

    /// <summary>A title with its date under it.</summary>
    private static UIElement Row(string title, string meta)
    {
        var name = PageStyle.Text(title, 15, PageStyle.Fg0, FontWeights.Medium, wrap: false);
        // Titles stay on one line and are cut with an ellipsis.
        name.TextTrimming = TextTrimming.CharacterEllipsis;
        return new Border
        {
            Child = PageStyle.Stack(2, name, PageStyle.Text(meta, 12, PageStyle.Fg3)),
            Padding = new Thickness(0, 8, 0, 8),
            BorderBrush = PageStyle.Hairline,
            BorderThickness = new Thickness(0, 0, 0, 1),
        };
    }

    private static UIElement Section(string heading, UIElement content)
    {
        var eyebrow = PageStyle.Eyebrow(heading);
        eyebrow.Margin = new Thickness(0, 0, 0, 10);
        var section = PageStyle.Stack(0, eyebrow, content);
        section.Margin = new Thickness(0, 28, 0, 0);
        return section;
    }
}
