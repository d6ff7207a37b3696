using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using ValbeLix.App.Services;
using ValbeLix.App.Views.MeetingPage;
using ValbeLix.Core.Models;

namespace ValbeLix.App.Views;

/// <summary>
/// The people the coach knows: the list on the left, the selected person's summary and insights
/// on the right.
/// </summary>
public partial class PeopleView : UserControl
{
    private readonly AppServices _services;
    private readonly Action _changed;
    private Guid? _selectedId;
    private bool _loading = true;

    public PeopleView(AppServices services)
    {
        _services = services;
        InitializeComponent();

        // Changed may fire off the UI thread.
        _changed = () => Dispatcher.Invoke(Render);
        // Subscribing on Loaded rather than in the constructor pairs with the Unloaded removal, so
        // a view that is shown again subscribes again.
        Loaded += (_, _) =>
        {
            _services.People.Changed += _changed;
            Render();
            // The task is discarded on purpose, because Fetch catches its own failures and always
            // ends with a render.
            _ = Fetch();
        };
        Unloaded += (_, _) => _services.People.Changed -= _changed;
    }

    private async Task Fetch()
    {
        // While this is set, an empty list reads "Loading people…" instead of "No people yet.".
        _loading = true;
        try
        {
            await _services.People.FetchPeopleAsync();
        }
        catch
        {
            // keep what we have
        }
        finally
        {
            // A failed fetch also clears the flag, so an empty list then reads "No people yet.".
            _loading = false;
            Dispatcher.Invoke(Render);
        }
    }

    private void Render()
    {
        var people = _services.People.People;
        CountText.Text = people.Count > 0 ? $"{people.Count} people" : "";
        DemoNotice.Visibility = _services.People.IsShowingDemoData ? Visibility.Visible : Visibility.Collapsed;

        PeopleList.Children.Clear();
        if (people.Count == 0)
        {
            PeopleList.Children.Add(PageStyle.Text(_loading ? "Loading people…" : "No people yet.", 14, PageStyle.Fg3));
        }
        // The first person is shown until another is picked, or when the picked one is gone.
        var selected = people.FirstOrDefault(p => p.Id == _selectedId) ?? people.FirstOrDefault();
        // Writing the fallback back keeps the highlighted row and the detail pane in step. Later
        // renders keep that person even if the list order changes.
        _selectedId = selected?.Id;
        foreach (var person in people) PeopleList.Children.Add(PersonRow(person, person.Id == _selectedId));

        RenderDetail(selected);
    }

    private static string NameOf(Person person) =>
        string.IsNullOrWhiteSpace(person.DisplayName) ? person.CanonicalId : person.DisplayName;

    private UIElement PersonRow(Person person, bool selected)
    {
        var stack = new StackPanel();
        stack.Children.Add(PageStyle.Text(NameOf(person), 15, PageStyle.Fg0, FontWeights.SemiBold, wrap: false));
        var meta = PageStyle.Text(person.CanonicalId, 12, PageStyle.Fg3, wrap: false);
        meta.Margin = new Thickness(0, 2, 0, 0);
        stack.Children.Add(meta);

        var row = new Border
        {
            Child = stack,
            Padding = new Thickness(12, 9, 12, 9),
            CornerRadius = new CornerRadius(8),
            Background = selected ? PageStyle.Bg2 : Brushes.Transparent,
            Cursor = Cursors.Hand
        };
        // Only unselected rows get hover colours, so leaving the selected row never resets its Bg2
        // background to transparent.
        if (!selected)
        {
            row.MouseEnter += (_, _) => row.Background = PageStyle.Bg1;
            row.MouseLeave += (_, _) => row.Background = Brushes.Transparent;
        }
        row.MouseLeftButtonUp += (_, _) =>
        {
            _selectedId = person.Id;
            Render();
        };
        return row;
    }

    private void RenderDetail(Person? person)
    {
        Detail.Children.Clear();
        if (person is null) return;

        Detail.Children.Add(PageStyle.Text(NameOf(person), 24, PageStyle.Fg0, display: true));
        // A null alias list counts as empty. Aliases equal to the display name or id are left out
        // because those are already shown.
        var aliases = (person.Aliases ?? []).Where(a => a != person.DisplayName && a != person.CanonicalId).ToList();
        var meta = PageStyle.Text(aliases.Count > 0
            ? $"{person.CanonicalId} · also {string.Join(", ", aliases)}"
            : person.CanonicalId, 13, PageStyle.Fg3);
        meta.Margin = new Thickness(0, 4, 0, 16);
        Detail.Children.Add(meta);

        Detail.Children.Add(PageStyle.Eyebrow("Summary"));
        var summary = PageStyle.Text(string.IsNullOrWhiteSpace(person.Summary)
            ? "No summary yet. It is written as you meet with this person."
            : person.Summary, 14, string.IsNullOrWhiteSpace(person.Summary) ? PageStyle.Fg3 : PageStyle.Fg1);
        summary.Margin = new Thickness(0, 6, 0, 18);
        Detail.Children.Add(summary);

        Detail.Children.Add(PageStyle.Eyebrow("Insights"));
        var insights = new StackPanel { Margin = new Thickness(0, 6, 0, 0) };
        if (string.IsNullOrWhiteSpace(person.InsightsMarkdown))
            insights.Children.Add(PageStyle.Text("No insights yet.", 14, PageStyle.Fg3));
        else
            MarkdownRenderer.Render(insights, person.InsightsMarkdown);
        Detail.Children.Add(insights);
    }

    private void OnAddPerson(object sender, RoutedEventArgs e)
    {
        var window = new AddPersonWindow(_services.People) { Owner = Window.GetWindow(this) };
        window.ShowDialog();
        // The store raises Changed for the new row; selecting it shows its page.
        if (window.Result is { } added)
        {
            // This is set after the dialog closes. If the store does not hold the new id yet,
            // Render falls back to the first person.
            _selectedId = added.Id;
            Render();
        }
    }
}
