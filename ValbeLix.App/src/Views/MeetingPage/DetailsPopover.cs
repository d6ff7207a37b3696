/*
 * Builds the meeting details popover as a WPF element tree and formats its When line. Build stacks
 * a header (When text plus a Done button), a People section and a Job section inside a card with a
 * shadow. The People section lists assigned people with remove buttons, then muted extra
 * attendees, then a search field. All changes leave through the caller's callbacks. AddField keeps
 * its highlight index and its current suggestions in locals that its TextChanged, key, focus and
 * mouse handlers share, and each handler ends by calling Refresh to rebuild the suggestion list
 * from Suggestions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;

namespace ValbeLix.App.Views.MeetingPage;

/// <summary>
/// The meeting details popover: the When, then People (existing, removable, plus an add field)
/// and Job (single, pick or none). Attendees outside People show muted.
/// </summary>
internal static class DetailsPopover
{
    /// <summary>“Mon, Mar 2 · 10:00 · 30 min” in the local zone.</summary>
    public static string WhenText(DateTimeOffset start, double duration)
    {
        var local = start.LocalDateTime;
        var parts = new List<string> { local.ToString("ddd, MMM d"), local.ToString("t") };
        // Duration is in seconds and is rounded to whole minutes: 1800 gives "30 min", while 20
        // gives 0, so the minutes part is left out. Math.Round rounds halves to even, so 150
        // seconds (2.5) gives 2.
        var minutes = (int)Math.Round(duration / 60.0);
        if (minutes > 0)
        {
            parts.Add($"{minutes} min");
        }

        return string.Join(" · ", parts);
    }

    public static FrameworkElement Build(string when, IReadOnlyList<PopoverPerson> people,
        IReadOnlyList<string> otherAttendees, IReadOnlyList<PopoverPerson> candidates,
        IReadOnlyList<PopoverJob> jobs, Guid? linkedJob,
        Action<PopoverPerson> onAddPerson, Action<PopoverPerson> onRemovePerson,
        Action<PopoverJob?> onSelectJob, Action onDone)
    {
        var header = new DockPanel();
        // Done is docked right and added before the When text, so the text, as the last child,
        // fills the space that is left.
        var done = PageStyle.Plain(PageStyle.Text("Done", 13, PageStyle.FgAccent, FontWeights.Bold), onDone);
        DockPanel.SetDock(done, Dock.Right);
        header.Children.Add(done);
        header.Children.Add(PageStyle.Text(when, 13, PageStyle.Fg0, FontWeights.SemiBold));

        var peopleList = new StackPanel();
        // Removable people come first, then attendees who are not in People, then the add field,
        // all in one vertical list.
        foreach (var person in people) { peopleList.Children.Add(PersonRow(person, onRemovePerson)); }
        foreach (var other in otherAttendees) { peopleList.Children.Add(AttendeeRow(other)); }
        var field = AddField(people, candidates, onAddPerson);
        field.Margin = new Thickness(0, 6, 0, 0);
        peopleList.Children.Add(field);

        // When no job's Id equals linkedJob, selected is null and the field shows "No job".
        var selected = jobs.FirstOrDefault(j => j.Id == linkedJob);
        // "No job" is always the first menu entry and reports null. Each job after it gets a
        // closure that captures that job.
        var jobItems = new List<(string Name, Action Run)> { ("No job", () => onSelectJob(null)) };
        jobItems.AddRange(jobs.Select(j => (j.Name, (Action)(() => onSelectJob(j)))));

        UIElement Section(string eyebrow, UIElement content) => PageStyle.Stack(8, PageStyle.Eyebrow(eyebrow), content);

        // The separator is only drawn when at least one real job follows the "No job" row.
        var job = Select(selected?.Name ?? "No job", jobItems, separatorAfterFirst: jobs.Count > 0);

        var card = new Border
        {
            Child = PageStyle.Stack(18, header, Section("People", peopleList), Section("Job", job)),
            Width = 320,
            Padding = new Thickness(18),
            CornerRadius = new CornerRadius(14),
            Background = PageStyle.BgCard,
            BorderBrush = PageStyle.Hairline,
            BorderThickness = new Thickness(1),
        };

        // The shadow wrapper is returned, not the card, so callers place the card together with
        // its shadow.
        return PageStyle.ShadowBehind(card, PageStyle.Shadow(0.12, 24, 6)).Wrapper;
    }

    /// <summary>
    /// Single-select field: its labelled value with a chevron, opening a <see cref="ContextMenu"/> of
    /// <paramref name="items"/> (name + action) on click.
    /// </summary>
    private static Button Select(string label, List<(string Name, Action Run)> items, bool separatorAfterFirst = false)
    {
        var content = new DockPanel();
        var chevron = PageStyle.Icon(PageStyle.IconUpDown, 10, PageStyle.Fg3);
        DockPanel.SetDock(chevron, Dock.Right);
        content.Children.Add(chevron);
        content.Children.Add(PageStyle.Text(label, 14, PageStyle.Fg0));

        // The button is declared before it is assigned so the click lambda can use it as the
        // menu's PlacementTarget. It is assigned before any click can run that lambda.
        Button? button = null;
        button = PageStyle.Plain(new Border
        {
            Child = content,
            Height = 34,
            Padding = new Thickness(12, 0, 12, 0),
            CornerRadius = new CornerRadius(10),
            Background = PageStyle.BgCard,
            BorderBrush = PageStyle.Hairline,
            BorderThickness = new Thickness(1),
        }, () =>
        {
            // A new ContextMenu is built on every click from the same items list, and setting
            // IsOpen shows it under the button.
            var menu = new ContextMenu { PlacementTarget = button, Placement = PlacementMode.Bottom };
            for (var index = 0; index < items.Count; index++)
            {
                // item is declared inside the loop body, so each Click handler captures its own
                // entry and not the last one.
                var item = items[index];
                var menuItem = new MenuItem { Header = item.Name, FontFamily = PageStyle.Sans, FontSize = 13 };
                menuItem.Click += (_, _) => item.Run();
                // Split the no-job row off the picks below it.
                menu.Items.Add(menuItem);
                if (index == 0 && separatorAfterFirst)
                {
                    menu.Items.Add(new Separator());
                }
            }

            menu.IsOpen = true;
        }, null);
        // Stretching lets the select fill the section's width instead of sizing to its label.
        button.HorizontalAlignment = HorizontalAlignment.Stretch;
        return button;
    }

    /// <summary>
    /// The name is split on spaces, dots and @, empty pieces are dropped, and the first letter of
    /// each of the first two pieces is upper-cased. For example, "alpha beta gamma" gives "AB", and
    /// a name with no pieces gives an empty string.
    /// </summary>
    private static string Initials(string name) =>
        string.Concat(name.Split(new[] { ' ', '.', '@' }, StringSplitOptions.RemoveEmptyEntries)
            .Take(2).Select(word => char.ToUpperInvariant(word[0])));

    private static Border Avatar(string initials, Brush tint, Brush ink)
    {
        var text = PageStyle.Text(initials, 10, ink, FontWeights.SemiBold);
        text.HorizontalAlignment = HorizontalAlignment.Center;
        text.VerticalAlignment = VerticalAlignment.Center;
        return new Border
        {
            Width = 24,
            Height = 24,
            CornerRadius = new CornerRadius(12),
            Background = tint,
            Child = text,
            Margin = new Thickness(0, 0, 10, 0),
        };
    }

    /// <summary>
    /// Builds a 28-high row with an avatar, a trimmed name and, only for removable people, a remove
    /// button that passes this person to onRemove.
    /// </summary>
    private static UIElement PersonRow(PopoverPerson person, Action<PopoverPerson> onRemove)
    {
        var row = new DockPanel { Height = 28 };
        if (person.Removable)
        {
            var remove = PageStyle.Plain(
                new Border { Width = 22, Height = 22, Background = Brushes.Transparent, Child = PageStyle.Icon(PageStyle.IconCancel, 9, PageStyle.Fg3) },
                () => onRemove(person), "Remove from meeting");
            ((TextBlock)((Border)remove.Content).Child).HorizontalAlignment = HorizontalAlignment.Center;
            DockPanel.SetDock(remove, Dock.Right);
            // The remove button is added before the avatar and name so it keeps its space on the
            // right and the name trims instead.
            row.Children.Add(remove);
        }

        var avatar = Avatar(Initials(person.Name), PageStyle.BgAccent, PageStyle.FgAccent);
        DockPanel.SetDock(avatar, Dock.Left);
        row.Children.Add(avatar);
        var name = PageStyle.Text(person.Name, 14, PageStyle.Fg0);
        name.TextTrimming = TextTrimming.CharacterEllipsis;
        row.Children.Add(name);
        // Each child is centred vertically so the icon, avatar and text line up in the
        // fixed-height row.
        foreach (var child in row.Children.OfType<FrameworkElement>()) { child.VerticalAlignment = VerticalAlignment.Center; }
        return row;
    }

    /// <summary>
    /// Attendees have only a name string, so this row has no remove action. A muted avatar and a
    /// "Not in People" label on the right set it apart.
    /// </summary>
    private static UIElement AttendeeRow(string name)
    {
        var row = new DockPanel { Height = 28 };
        var label = PageStyle.Text("Not in People", 11, PageStyle.Fg3);
        label.Margin = new Thickness(8, 0, 0, 0);
        DockPanel.SetDock(label, Dock.Right);
        row.Children.Add(label);

        var avatar = Avatar(Initials(name), PageStyle.Bg2, PageStyle.Fg2);
        DockPanel.SetDock(avatar, Dock.Left);
        row.Children.Add(avatar);
        var text = PageStyle.Text(name, 14, PageStyle.Fg0);
        text.TextTrimming = TextTrimming.CharacterEllipsis;
        row.Children.Add(text);
        foreach (var child in row.Children.OfType<FrameworkElement>()) { child.VerticalAlignment = VerticalAlignment.Center; }
        return row;
    }

    /// <summary>
    /// Matches name, Id or an alias, case-insensitively. Already-assigned people are excluded;
    /// an exact name match comes first, then by name; at most 6.
    /// </summary>
    internal static List<PopoverPerson> Suggestions(string query, IReadOnlyList<PopoverPerson> people,
        IReadOnlyList<PopoverPerson> candidates)
    {
        // Trimming and lowercasing here, and lowercasing every field below, makes the match ignore
        // case and surrounding spaces.
        var q = query.Trim().ToLowerInvariant();
        // Assigned people are keyed by lowercased Id, so a candidate whose Id differs only in case
        // is still excluded.
        var assigned = people.Select(p => p.Id.ToLowerInvariant()).ToHashSet();
        IEnumerable<PopoverPerson> pool = candidates.Where(p => !assigned.Contains(p.Id.ToLowerInvariant()));
        // An empty query returns the whole remaining pool. Otherwise a candidate matches when the
        // query is a substring of its name, its Id or any alias, and null Aliases count as none.
        // For example, the query "ann" against Joanna, Annabel and Ann gives Ann first (exact
        // match), then Annabel and Joanna by ordinal lowercased name, and at most 6 are kept.
        return (q.Length == 0
                ? pool
                : pool.Where(p => p.Name.ToLowerInvariant().Contains(q)
                    || p.Id.ToLowerInvariant().Contains(q)
                    || (p.Aliases ?? Array.Empty<string>()).Any(a => a.ToLowerInvariant().Contains(q))))
            .OrderBy(p => p.Name.ToLowerInvariant() == q ? 0 : 1)
            .ThenBy(p => p.Name.ToLowerInvariant(), StringComparer.Ordinal)
            .Take(6)
            .ToList();
    }

    private static FrameworkElement AddField(IReadOnlyList<PopoverPerson> people, IReadOnlyList<PopoverPerson> candidates,
        Action<PopoverPerson> onAdd)
    {
        TextBox field = new()
        {
            BorderThickness = new Thickness(0),
            Background = Brushes.Transparent,
            FontFamily = PageStyle.Sans,
            FontSize = 14,
            Foreground = PageStyle.Fg0,
            VerticalContentAlignment = VerticalAlignment.Center,
        };
        AutomationProperties.SetName(field, "Add a person");
        var placeholder = PageStyle.Text("Add a person", 14, PageStyle.Fg4);
        // The placeholder sits over the TextBox in the same Grid cell and ignores hits, so clicks
        // reach the TextBox underneath.
        placeholder.IsHitTestVisible = false;
        placeholder.Margin = new Thickness(2, 0, 0, 0);
        placeholder.VerticalAlignment = VerticalAlignment.Center;
        var layers = new Grid();
        layers.Children.Add(field);
        layers.Children.Add(placeholder);
        var box = new Border
        {
            Child = layers,
            Height = 36,
            Padding = new Thickness(12, 0, 12, 0),
            CornerRadius = new CornerRadius(10),
            Background = PageStyle.BgCard,
            BorderBrush = PageStyle.Hairline,
            BorderThickness = new Thickness(1),
            Cursor = Cursors.IBeam,
        };
        // A click on the border's padding, outside the TextBox, still moves focus into the field.
        box.MouseLeftButtonDown += (_, _) => field.Focus();

        // The list holds either a hint text or the suggestion rows. It starts collapsed and is not
        // focusable, so it never takes focus from the field.
        var list = new ContentControl { Focusable = false, Margin = new Thickness(0, 6, 0, 0), Visibility = Visibility.Collapsed };
        var highlighted = 0;
        var current = new List<PopoverPerson>();

        // Clearing the text raises TextChanged, which resets the highlight and refreshes the list.
        // Focus goes back to the field so the next name can be typed at once.
        void Choose(PopoverPerson person)
        {
            onAdd(person);
            field.Text = "";
            highlighted = 0;
            field.Focus();
        }

        void Refresh()
        {
            placeholder.Visibility = field.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
            // The list stays open after focus leaves as long as text remains, and it closes only
            // when the field is both empty and unfocused.
            var open = field.IsKeyboardFocusWithin || field.Text.Length > 0;
            list.Visibility = open ? Visibility.Visible : Visibility.Collapsed;
            if (!open)
            {
                return;
            }

            current = Suggestions(field.Text, people, candidates);
            if (current.Count == 0)
            {
                // With blank text, an empty result means every candidate is already assigned.
                // Otherwise nothing matched the typed text.
                var hint = field.Text.Trim().Length == 0
                    ? "Everyone in People is already in this meeting."
                    : $"No one in People matches “{field.Text.Trim()}”.";
                var none = PageStyle.Text(hint, 12, PageStyle.Fg3, null, false, false, null, true);
                none.Margin = new Thickness(4, 0, 4, 0);
                list.Content = none;
                return;
            }

            // The list may have shrunk since the last refresh, so the highlight is clamped into
            // range. For example, 4 falls back to 1 when only 2 suggestions remain.
            highlighted = Math.Clamp(highlighted, 0, current.Count - 1);
            var rows = new StackPanel();
            for (var index = 0; index < current.Count; index++)
            {
                // position is copied per iteration so the MouseEnter closure keeps this row's
                // index.
                var position = index;
                var person = current[index];
                var name = PageStyle.Text(person.Name, 13, PageStyle.Fg0, FontWeights.SemiBold);
                name.TextTrimming = TextTrimming.CharacterEllipsis;
                var id = PageStyle.Text(person.Id, 11, PageStyle.Fg3);
                id.TextTrimming = TextTrimming.CharacterEllipsis;
                var row = new DockPanel();
                var avatar = Avatar(Initials(person.Name), PageStyle.BgAccent, PageStyle.FgAccent);
                avatar.VerticalAlignment = VerticalAlignment.Center;
                DockPanel.SetDock(avatar, Dock.Left);
                row.Children.Add(avatar);
                row.Children.Add(PageStyle.Stack(1, name, id));
                var item = new Border
                {
                    Child = row,
                    Padding = new Thickness(8, 5, 8, 5),
                    CornerRadius = new CornerRadius(8),
                    Background = position == highlighted ? PageStyle.Bg2 : Brushes.Transparent,
                };
                var pick = PageStyle.Plain(item, () => Choose(person));
                // A non-focusable pick does not take keyboard focus when clicked, so the field
                // keeps focus and LostKeyboardFocus does not collapse the list.
                pick.Focusable = false;
                // Hovering moves the highlight and rebuilds the rows. The early return skips the
                // rebuild when this row is already highlighted.
                pick.MouseEnter += (_, _) =>
                {
                    if (highlighted == position) { return; }
                    highlighted = position;
                    Refresh();
                };
                rows.Children.Add(pick);
            }

            list.Content = new Border
            {
                Child = rows,
                Padding = new Thickness(4),
                CornerRadius = new CornerRadius(10),
                Background = PageStyle.BgCard,
                BorderBrush = PageStyle.Hairline,
                BorderThickness = new Thickness(1),
            };
        }

        // Any edit sends the highlight back to the top suggestion, which is the exact-name match
        // when there is one.
        field.TextChanged += (_, _) => { highlighted = 0; Refresh(); };
        field.PreviewKeyDown += (_, key) =>
        {
            switch (key.Key)
            {
                case Key.Down when current.Count > 0:
                    // Down wraps around: with 3 suggestions it goes 0, 1, 2, then back to 0.
                    // Marking the key handled keeps the caret where it is.
                    highlighted = (highlighted + 1) % current.Count;
                    Refresh();
                    key.Handled = true;
                    break;
                case Key.Up when current.Count > 0:
                    // Adding Count before the modulo keeps the index from going negative, so Up
                    // from 0 with 3 suggestions goes to 2.
                    highlighted = (highlighted - 1 + current.Count) % current.Count;
                    Refresh();
                    key.Handled = true;
                    break;
                case Key.Enter:
                    // Enter is always handled. It only adds someone when text has been typed and
                    // there is at least one match, so Enter on an empty field with the full list
                    // showing adds no one.
                    key.Handled = true;
                    if (field.Text.Trim().Length > 0 && current.Count > 0)
                    {
                        Choose(current[Math.Min(highlighted, current.Count - 1)]);
                    }

                    break;
            }
        };
        // Focus changes recolor the border and call Refresh, which opens or closes the list by the
        // rule in Refresh.
        field.GotKeyboardFocus += (_, _) => { box.BorderBrush = PageStyle.BorderStrong; Refresh(); };
        field.LostKeyboardFocus += (_, _) => { box.BorderBrush = PageStyle.Hairline; Refresh(); };
        // The suggestion list is stacked directly under the input box with no spacing between
        // them.
        return PageStyle.Stack(0, box, list);
    }
}
