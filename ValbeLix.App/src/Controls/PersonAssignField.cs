/*
 * A type-ahead box for picking one Person from a list the host supplies. PeopleSource and
 * ExcludedIds are delegates that are read again on each Refresh, which runs on every text change
 * and whenever the box gains focus. Refresh filters and ranks the people and rebuilds the popup
 * rows. Clicking a row or pressing Enter goes through Choose, which clears the box, drops focus
 * and raises Selected. Losing focus closes the popup after a short delay, unless focus or the
 * mouse has come back to it.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using ValbeLix.Core.Models;
using ValbeLix.Core.Services;

namespace ValbeLix.App.Controls;

/// <summary>
/// &quot;Add person…&quot; type-ahead for assigning a roster person to a speaker:
/// type a few letters, pick a roster member, no drop-down to page through.
/// </summary>
public sealed class PersonAssignField : Grid
{
    private readonly TextBox _query = new();
    private readonly TextBlock _placeholder = new();
    private readonly Popup _popup = new();
    private readonly StackPanel _results = new();
    /// <summary>
    /// The last Refresh result, so Enter picks from exactly the rows being shown.
    /// </summary>
    private List<Person> _candidates = [];

    public event Action<Person>? Selected;
    /// <summary>
    /// Both delegates default to empty results, so the field works before a host sets them.
    /// </summary>
    public Func<IReadOnlyList<Person>> PeopleSource { get; set; } = () => Array.Empty<Person>();
    public Func<ISet<string>> ExcludedIds { get; set; } = () => new HashSet<string>();

    public PersonAssignField()
    {
        Width = 150;

        var pill = new Border
        {
            Background = Brush("Bg2"),
            CornerRadius = new CornerRadius(12),
            BorderBrush = new SolidColorBrush(Color.FromArgb(0x26, 0x1E, 0x6B, 0x42)),
            BorderThickness = new Thickness(1),
            Padding = new Thickness(8, 3, 8, 3),
        };

        var content = new Grid();
        _query.BorderThickness = new Thickness(0);
        _query.Background = Brushes.Transparent;
        _query.Padding = new Thickness(0);
        _query.FontSize = 12;
        _query.Foreground = Brush("Fg1");
        _query.CaretBrush = Brush("Fg0");
        _query.VerticalContentAlignment = VerticalAlignment.Center;
        _query.TextChanged += (_, _) => Refresh();
        // Refresh runs before the popup opens, so the popup never shows stale rows.
        _query.GotKeyboardFocus += (_, _) => { Refresh(); _popup.IsOpen = true; };
        _query.LostKeyboardFocus += (_, _) => CloseSoon();
        _query.PreviewKeyDown += OnKeyDown;

        _placeholder.Text = "Add person…";
        _placeholder.FontSize = 12;
        _placeholder.Foreground = Brush("Fg4");
        // Hit testing is off so clicks on the placeholder text reach the TextBox underneath.
        _placeholder.IsHitTestVisible = false;
        _placeholder.VerticalAlignment = VerticalAlignment.Center;

        content.Children.Add(_query);
        content.Children.Add(_placeholder);
        pill.Child = content;
        Children.Add(pill);

        _popup.PlacementTarget = this;
        _popup.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;
        // StaysOpen is true, so the popup does not close itself on outside clicks. CloseSoon,
        // Reset and Choose close it instead.
        _popup.StaysOpen = true;
        _popup.AllowsTransparency = true;
        _popup.VerticalOffset = 4;
        _popup.Child = new Border
        {
            Background = Brush("Bg1"),
            CornerRadius = new CornerRadius(10),
            Width = 260,
            BorderBrush = Brush("Bg3"),
            BorderThickness = new Thickness(1),
            Padding = new Thickness(0, 4, 0, 4),
            Effect = new System.Windows.Media.Effects.DropShadowEffect { Color = Colors.Black, Opacity = 0.15, BlurRadius = 14, ShadowDepth = 4, Direction = 270 },
            Child = _results,
        };
    }

    /// <summary>
    /// Clearing the text raises TextChanged, so Refresh also resets the rows and the placeholder.
    /// </summary>
    public void Reset()
    {
        _query.Text = "";
        _popup.IsOpen = false;
    }

    private void Refresh()
    {
        // Uses the untrimmed text, so typing only spaces hides the placeholder while still
        // matching everyone.
        _placeholder.Visibility = _query.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;

        var excluded = ExcludedIds();
        var q = _query.Text.Trim();
        // A person is listed only if their id is not excluded and PeopleMatcher.ExtractEmail finds
        // an email in it. An empty query matches all. Names and aliases are matched with
        // current-culture case-insensitive comparison, and the id with ordinal case-insensitive
        // comparison. Results are sorted by name, or by id when there is no name, and capped at
        // eight.
        _candidates = PeopleSource()
            .Where(p => !excluded.Contains(p.CanonicalId) && PeopleMatcher.ExtractEmail(p.CanonicalId) != null)
            .Where(p => q.Length == 0
                || (p.DisplayName?.Contains(q, StringComparison.CurrentCultureIgnoreCase) ?? false)
                || p.CanonicalId.Contains(q, StringComparison.OrdinalIgnoreCase)
                || (p.Aliases?.Any(a => a.Contains(q, StringComparison.CurrentCultureIgnoreCase)) ?? false))
            .OrderBy(p => p.DisplayName ?? p.CanonicalId, StringComparer.CurrentCultureIgnoreCase)
            .Take(8)
            .ToList();

        _results.Children.Clear();
        if (_candidates.Count == 0)
        {
            // The message tells "everyone already excluded" apart from "query matched nobody".
            _results.Children.Add(new TextBlock
            {
                Text = q.Length == 0 ? "No more people to add" : "No matches",
                FontSize = 12,
                Foreground = Brush("Fg3"),
                Margin = new Thickness(10, 6, 10, 6),
            });
            return;
        }

        foreach (var person in _candidates)
        {
            _results.Children.Add(Row(person));
        }
    }

    /// <summary>
    /// Each row is a flat button with an initials badge, the name, and the canonical id beneath it.
    /// </summary>
    private UIElement Row(Person person)
    {
        var name = person.DisplayName ?? person.CanonicalId;
        var icon = new Border
        {
            Width = 20,
            Height = 20,
            CornerRadius = new CornerRadius(10),
            Background = Brush("BgAccent"),
            VerticalAlignment = VerticalAlignment.Center,
            Child = new TextBlock
            {
                Text = Initials(name),
                FontSize = 9,
                FontWeight = FontWeights.SemiBold,
                Foreground = Brush("FgAccent"),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
            },
        };
        var text = new StackPanel
        {
            Margin = new Thickness(8, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center,
            Children =
            {
                new TextBlock { Text = name, FontSize = 12, Foreground = Brush("Fg1") },
                new TextBlock { Text = person.CanonicalId, FontSize = 10, Foreground = Brush("Fg3") },
            },
        };
        var row = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Children = { icon, text },
        };
        var button = new Button
        {
            Content = row,
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            Padding = new Thickness(10, 6, 10, 6),
            HorizontalContentAlignment = HorizontalAlignment.Left,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            Cursor = System.Windows.Input.Cursors.Hand,
            Template = PlainTemplate(),
        };
        button.Click += (_, _) => Choose(person);
        return button;
    }

    /// <summary>
    /// Swaps the default button chrome for a Border that takes Background and Padding from the
    /// button. The hover trigger sets the button's Background, which reaches the Border through the
    /// template binding. A new template is built for every row.
    /// </summary>
    private static ControlTemplate PlainTemplate()
    {
        var template = new ControlTemplate(typeof(Button));
        var factory = new FrameworkElementFactory(typeof(Border));
        factory.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(Control.BackgroundProperty));
        factory.SetValue(Border.PaddingProperty, new TemplateBindingExtension(Control.PaddingProperty));
        var presenter = new FrameworkElementFactory(typeof(ContentPresenter));
        presenter.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Left);
        factory.AppendChild(presenter);
        template.VisualTree = factory;
        var hover = new Trigger { Property = IsMouseOverProperty, Value = true };
        hover.Setters.Add(new Setter(Control.BackgroundProperty, Brush("Bg2")));
        template.Triggers.Add(hover);
        return template;
    }

    private void OnKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            // Exact name wins, otherwise the top candidate; only listed
            // people can be assigned, so a non-match simply does nothing.
            var q = _query.Text.Trim();
            var pick = _candidates.FirstOrDefault(
                p => string.Equals(p.DisplayName, q, StringComparison.CurrentCultureIgnoreCase)) ?? _candidates.FirstOrDefault();
            if (pick is not null) Choose(pick);
            // Marked handled so Enter and Escape do not also reach the TextBox.
            e.Handled = true;
        }
        else if (e.Key == Key.Escape)
        {
            Reset();
            // Clearing focus raises LostKeyboardFocus, whose delayed close finds the popup already
            // shut.
            Keyboard.ClearFocus();
            e.Handled = true;
        }
    }

    private void Choose(Person person)
    {
        // Resets before raising Selected, so the box is empty and closed by the time handlers run.
        Reset();
        Keyboard.ClearFocus();
        Selected?.Invoke(person);
    }

    private async void CloseSoon()
    {
        // Give a row click a beat to land before the popup goes away.
        await System.Threading.Tasks.Task.Delay(150);
        // After the delay, the popup stays open if focus returned to the box or the pointer is
        // over the popup.
        if (!_query.IsKeyboardFocusWithin && !_popup.IsMouseOver)
        {
            _popup.IsOpen = false;
        }
    }

    private static string Initials(string name)
    {
        // Splits on spaces, dots, @ and underscores. "first.last@host" gives "FL". A single part
        // keeps up to its first two letters, so "alice" gives "AL". Empty input or only separators
        // gives "?".
        var parts = name.Split([' ', '.', '@', '_'], StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length == 0) return "?";
        if (parts.Length == 1) return parts[0][..Math.Min(2, parts[0].Length)].ToUpperInvariant();
        return $"{char.ToUpperInvariant(parts[0][0])}{char.ToUpperInvariant(parts[1][0])}";
    }

    /// <summary>
    /// Looks up the brush in the application resources; FindResource throws if the key is missing.
    /// </summary>
    private static Brush Brush(string key) => (Brush)Application.Current.FindResource(key);
}
