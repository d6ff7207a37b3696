/*
 * Builds the WPF visuals for a meeting page's framework and ledger results. There are three
 * layouts: a bar of parts sized by share with a legend, a three-zone past/present/future row of
 * sized circles, and a two-column ledger of raised and missed asks. Each public builder takes an
 * onSeek callback, and clickable parts and asks are wrapped with PageStyle.Plain so that a click
 * passes their At value to it. Elements without an At, and parts drawn with a dashed outline, are
 * disabled. Shared helpers map a status string to a label, a colour and a dashed outline, so one
 * status reads the same in every view.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Shapes;
using ValbeLix.Core.Models;

namespace ValbeLix.App.Views.MeetingPage;

/// <summary>
/// Stateless builders: each call creates new elements, and because a WPF element can have only one
/// parent, a returned tree can't be placed in two places.
/// </summary>
internal static class ChapterVisuals
{
    /// <summary>
    /// Maps status codes to display text. "unknown" yields an empty label so its status line is
    /// blank, and any unlisted code is passed through PageStyle.Capitalized.
    /// </summary>
    private static string StatusLabel(string status) => status switch
    {
        "clear" => "Clear",
        "partial" => "Partial",
        "missing" => "Missing",
        "folded" => "Folded in",
        "not_asked" => "Not asked",
        "dropped" => "Dropped",
        "unknown" => "",
        _ => PageStyle.Capitalized(status),
    };

    /// <summary>
    /// Only clear, partial, missing and dropped get distinct colours; folded, not_asked, unknown
    /// and any other code fall back to Fg3.
    /// </summary>
    private static SolidColorBrush StatusColor(string status) => status switch
    {
        "clear" => PageStyle.FgSuccess,
        "partial" => PageStyle.FgModerate,
        "missing" or "dropped" => PageStyle.FgSerious,
        _ => PageStyle.Fg3,
    };

    /// <summary>
    /// Labels are upper-cased, so "folded" renders as "FOLDED IN".
    /// </summary>
    private static TextBlock Status(string status) =>
        PageStyle.Text(StatusLabel(status).ToUpperInvariant(), 10, StatusColor(status),
            FontWeights.Bold);

    /// <summary>
    /// Returns null for null or empty text, so callers can hand an absent note straight to
    /// PageStyle.Stack.
    /// </summary>
    private static TextBlock? Note(string text) =>
        string.IsNullOrEmpty(text) ? null : PageStyle.Text(text, 12, PageStyle.Fg3, null, false, false, null, true);

    // A dashed rounded outline, used for "not done" states.
    private static Rectangle Dashed(Brush stroke, double radius) => new()
    {
        Stroke = stroke,
        StrokeThickness = 2,
        StrokeDashArray = new DoubleCollection { 2.5, 2 },
        RadiusX = radius,
        RadiusY = radius,
        IsHitTestVisible = false,
    };

    /// <summary>
    /// Part index i goes in grid column 2i: content columns sit at even indexes and 4-pixel gap
    /// columns at odd ones. The legend below holds one card per part in the same order.
    /// </summary>
    public static UIElement StarBar(Framework framework, Action<double> onSeek, bool compact)
    {
        var grid = new Grid { Height = 40 };

        for (var index = 0; index < framework.Parts.Count; index++)
        {
            var part = framework.Parts[index];
            var status = part.Status;
            // "folded" is treated like "missing" here, so it gets a fixed slot instead of a
            // share-based width.
            var missing = status == "missing" || status == "folded";
            // Adds a gap column only between parts, never before the first.
            if (index > 0) grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(4) });
            // The star weight is the share as a rounded percentage with a floor of 6. For example,
            // share 0.25 gives 25*, share 0.02 gives 2, raised to 6*, and a null share counts as
            // 0, giving 6*. Missing and folded parts take a fixed 64 px whatever their share.
            grid.ColumnDefinitions.Add(missing
                ? new ColumnDefinition { Width = new GridLength(64) }
                : new ColumnDefinition
                {
                    Width = new GridLength(Math.Max(6, (int)Math.Round((part.Share ?? 0) * 100)), GridUnitType.Star),
                    MinWidth = 34,
                });

            var cell = PartCell(part, onSeek);
            // Multiplying by 2 skips over the gap columns.
            Grid.SetColumn(cell, index * 2);
            grid.Children.Add(cell);
        }

        // Compact mode shows two legend cards per row instead of four.
        var legend = new UniformGrid { Columns = compact ? 2 : 4 };
        foreach (var part in framework.Parts)
        {
            // The card title falls back to Key when Name is null, and a null Seconds shows as
            // Mmss(0).
            var card = PageStyle.Stack(4,
                PageStyle.Row(4,
                    PageStyle.Text(part.Name ?? part.Key, 13, PageStyle.Fg0, FontWeights.Bold),
                    PageStyle.Mono(PageStyle.Text(PageStyle.Mmss(part.Seconds ?? 0), 13, PageStyle.Fg3))),
                Status(part.Status),
                PageStyle.Text(part.Snippet ?? "", 12, PageStyle.Fg2, null, false, false, 1.4, true));
            card.Margin = new Thickness(0, 0, 12, 12);
            legend.Children.Add(card);
        }

        return PageStyle.Stack(14, grid, legend, Note(framework.Note));
    }

    /// <summary>
    /// Layers a rounded tint, an optional dashed outline and the key/time text in one clipped Grid,
    /// then wraps it in a button that seeks to part.At.
    /// </summary>
    private static UIElement PartCell(FrameworkPart part, Action<double> onSeek)
    {
        var status = part.Status;
        var done = status == "clear";
        var missing = status == "missing" || status == "folded";
        // Clear parts sit on a solid success fill, so their text is white; other statuses draw
        // text in their status colour.
        var ink = done ? PageStyle.White : StatusColor(status);
        // Only clear, partial and unknown get a fill. Every other status is transparent, and
        // missing or folded cells rely on the dashed outline instead.
        var tint = status == "clear" ? PageStyle.FgSuccess
            : status == "partial" ? PageStyle.BgModerate
            : status == "unknown" ? PageStyle.Bg2
            : Brushes.Transparent;

        var content = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(10, 0, 10, 0) };
        content.Children.Add(PageStyle.Text(part.Key, 18, ink, null, true));
        // The time is shown only on clear parts.
        if (done)
        {
            var time = PageStyle.Mono(PageStyle.Text(
                PageStyle.Mmss(part.Seconds ?? 0), 13, ink, FontWeights.Bold));
            time.Margin = new Thickness(6, 0, 0, 0);
            time.VerticalAlignment = VerticalAlignment.Center;
            content.Children.Add(time);
        }

        var face = new Grid { ClipToBounds = true };
        face.Children.Add(new Border { CornerRadius = new CornerRadius(8), Background = tint });
        if (missing)
            face.Children.Add(Dashed(status == "missing" ? PageStyle.FgSerious : PageStyle.BorderStrong, 8));
        face.Children.Add(content);

        // Seeking needs the part to be neither missing nor folded and to have an At. The click
        // handler checks the same flag, so it never reads a null At.
        var seekable = !missing && part.At != null;
        var button = PageStyle.Plain(face, () => { if (seekable) onSeek(part.At!.Value); });
        button.IsEnabled = seekable;
        // Non-seekable cells are forced to full opacity, so their look comes only from the status
        // colours.
        if (!seekable) button.Opacity = 1;
        return button;
    }

    /// <summary>Past | Present | Future, three zones separated by hairlines.</summary>
    public static UIElement Ppf(Framework framework, Action<double> onSeek)
    {
        // The zones are always these three keys in this order; framework parts under any other key
        // are not shown here.
        var keys = new[] { "Past", "Present", "Future" };
        var children = new UIElement[keys.Length];
        for (var index = 0; index < keys.Length; index++)
        {
            // The first zone has no left padding, and every zone but the last draws a right
            // hairline, so separators appear only between zones.
            children[index] = new Border
            {
                Child = Zone(framework, keys[index], onSeek),
                Padding = new Thickness(index == 0 ? 0 : 14, 0, 14, 0),
                BorderBrush = PageStyle.Hairline,
                BorderThickness = new Thickness(0, 0, index < keys.Length - 1 ? 1 : 0, 0),
            };
        }

        // The Past column is weighted 1.2 against 1 and 1, making it slightly wider.
        return PageStyle.Stack(14,
            PageStyle.Columns(new[] { 1.2, 1, 1 }, 0, false, 0, children),
            Note(framework.Note));
    }

    // A circle per zone, its duration inside, then the label, the status and the
    // snippet underneath.
    private static UIElement Zone(Framework framework, string key, Action<double> onSeek)
    {
        // Matches Key first and then Name, both case-insensitively; with duplicates, the first
        // match wins.
        var part = framework.Parts.FirstOrDefault(p =>
                       string.Equals(p.Key, key, StringComparison.OrdinalIgnoreCase))
                       ?? framework.Parts.FirstOrDefault(p =>
                              string.Equals(p.Name, key, StringComparison.OrdinalIgnoreCase));

        var zone = new Grid { Height = 96 };
        // With no matching part, the zone keeps its 96 px height but stays empty, and the status
        // below reads "MISSING".
        if (part != null) zone.Children.Add(Circle(part, onSeek));

        return PageStyle.Stack(10,
            PageStyle.Eyebrow(key),
            zone,
            Status(part?.Status ?? "missing"),
            PageStyle.Text(part?.Snippet ?? "", 12, PageStyle.Fg2, null, false, false, 1.4, true));
    }

    // Sized by the part's share.
    private static UIElement Circle(FrameworkPart part, Action<double> onSeek)
    {
        var missing = part.Status == "missing";
        // The diameter is 40 + 70 × share, rounded and clamped to 40..96. For example, share 0.5
        // gives 75, and share 0.9 gives 103, clamped to 96. A missing part is fixed at 56.
        var diameter = missing ? 56 : Math.Max(40, Math.Min(96, (int)Math.Round(40 + 70 * (part.Share ?? 0))));
        var order = part.Order ?? 0;
        string[] rings = ["①", "②", "③", "④", "⑤", "⑥"];
        // Order values 1 to 6 get a circled numeral prefix; null, zero or out-of-range values get
        // none.
        var numeral = order >= 1 && order <= rings.Length ? rings[order - 1] + " " : "";
        var time = numeral + PageStyle.Mmss(part.Seconds ?? 0);

        var label = PageStyle.Text(time, 11,
            missing ? PageStyle.FgSerious : part.Status == "clear" ? PageStyle.White : PageStyle.FgModerate,
            FontWeights.Bold, false, false, null, true);
        label.TextAlignment = TextAlignment.Center;
        label.HorizontalAlignment = HorizontalAlignment.Center;
        label.VerticalAlignment = VerticalAlignment.Center;

        var circle = new Grid { Width = diameter, Height = diameter };
        circle.Children.Add(new Ellipse
        {
            Fill = part.Status == "clear" ? PageStyle.FgSuccess
                : part.Status == "partial" ? PageStyle.BgModerate
                : Brushes.Transparent,
        });
        // Only "missing" gets the dashed ring here; a folded part is drawn as a transparent circle
        // with no outline.
        if (missing)
        {
            circle.Children.Add(new Ellipse
            {
                Stroke = PageStyle.FgSerious,
                StrokeThickness = 2,
                StrokeDashArray = new DoubleCollection { 2.5, 2 },
            });
        }

        circle.Children.Add(label);

        // Unlike PartCell, only "missing" disables the circle, so a folded part with an At stays
        // clickable.
        var enabled = !missing && part.At != null;
        var button = PageStyle.Plain(circle, () => { if (enabled) onSeek(part.At!.Value); });
        button.IsEnabled = enabled;
        // Bottom-left alignment makes circles of different sizes share a baseline inside the 96 px
        // zone.
        button.HorizontalAlignment = HorizontalAlignment.Left;
        button.VerticalAlignment = VerticalAlignment.Bottom;
        return button;
    }

    // ---- Two-column ledger ----

    public static UIElement LedgerView(Ledger ledger, Action<double> onSeek, bool compact)
    {
        var raised = new StackPanel();
        // The header reads raised of total, for example "Raised · 3 of 5" with three raised and
        // two missed.
        raised.Children.Add(PageStyle.Eyebrow($"Raised · {ledger.Raised.Count} of {ledger.Raised.Count + ledger.Missed.Count}"));
        if (ledger.Raised.Count == 0)
            raised.Children.Add(Spaced(PageStyle.Text("Nothing raised", 13, PageStyle.Fg3, null, false, false, null, true)));
        foreach (var ask in ledger.Raised) raised.Children.Add(Spaced(AskRow(ask, onSeek)));

        var missed = new StackPanel();
        missed.Children.Add(PageStyle.Eyebrow($"Didn’t get to · {ledger.Missed.Count}"));
        // The empty message depends on FromNotes; a null value is treated as false.
        if (ledger.Missed.Count == 0)
        {
            missed.Children.Add(Spaced(PageStyle.Text(
                ledger.FromNotes == true
                    ? "Everything in your notes came up."
                    : "No notes before the meeting, so nothing to check against.",
                13, PageStyle.Fg3, null, false, false, null, true)));
        }

        // Missed items are plain strings drawn as dashed rows, not buttons, so they can't seek.
        foreach (var label in ledger.Missed)
        {
            var row = new Grid();
            row.Children.Add(Dashed(PageStyle.FgSerious, 12));

            var grid = new Grid { Margin = new Thickness(14, 12, 14, 12) };
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition());
            var dot = new Ellipse { Width = 20, Height = 20, Stroke = PageStyle.FgSerious, StrokeThickness = 2, StrokeDashArray = new DoubleCollection { 1.5, 1.5 }, Margin = new Thickness(0, 0, 12, 0), VerticalAlignment = VerticalAlignment.Center };
            grid.Children.Add(dot);
            var text = PageStyle.Text(label, 15, PageStyle.Fg0, FontWeights.SemiBold, false, false, null, true);
            text.VerticalAlignment = VerticalAlignment.Center;
            Grid.SetColumn(text, 1);
            grid.Children.Add(text);

            row.Children.Add(grid);
            missed.Children.Add(Spaced(row));
        }

        // The explanation mentions the notes only when FromNotes is true.
        var note = ledger.FromNotes == true
            ? "From the notes you wrote for the meeting. Partial means you raised it but left without an answer."
            : "Partial means you raised it but left without an answer.";

        return PageStyle.Stack(14,
            PageStyle.Columns(new[] { 1.4, 1 }, 24, compact, 20, raised, missed),
            Note(note));
    }

    /// <summary>
    /// Overwrites any existing margin and returns the same element, so calls can be nested inline.
    /// </summary>
    private static FrameworkElement Spaced(FrameworkElement element)
    {
        element.Margin = new Thickness(0, 10, 0, 0);
        return element;
    }

    private static FrameworkElement AskRow(LedgerAsk ask, Action<double> onSeek)
    {
        var status = ask.Status;
        var ink = StatusColor(status);
        // Any status other than clear or partial gets the serious tint, the × marker and the
        // "DROPPED" label.
        var tint = status == "clear" ? PageStyle.BgSuccess
            : status == "partial" ? PageStyle.BgModerate
            : PageStyle.BgSerious;
        var marker = status == "clear" ? "✓" : status == "partial" ? "–" : "×";

        // Docking order matters: the time is added first, so it sits at the far right, then the
        // status label, then the mark on the left. The ask label, added last, fills the remaining
        // space.
        var row = new DockPanel();
        if (ask.At != null)
        {
            var seconds = ask.At.Value;
            var time = PageStyle.Mono(PageStyle.Text(PageStyle.Mmss(seconds), 12, PageStyle.Fg3));
            time.Margin = new Thickness(10, 0, 0, 0);
            DockPanel.SetDock(time, Dock.Right);
            row.Children.Add(time);
        }

        var label = Status(status == "clear" || status == "partial" ? status : "dropped");
        label.Margin = new Thickness(10, 0, 0, 0);
        DockPanel.SetDock(label, Dock.Right);
        row.Children.Add(label);

        var badge = PageStyle.Text(marker, 12, PageStyle.White, FontWeights.Bold,
            false, false, null, false);
        badge.HorizontalAlignment = HorizontalAlignment.Center;
        badge.VerticalAlignment = VerticalAlignment.Center;
        var mark = new Border
        {
            Width = 20, Height = 20, CornerRadius = new CornerRadius(10), Background = ink,
            Child = badge,
        };
        mark.Margin = new Thickness(0, 0, 12, 0);
        DockPanel.SetDock(mark, Dock.Left);
        row.Children.Add(mark);

        row.Children.Add(PageStyle.Text(ask.Label, 15, PageStyle.Fg0, FontWeights.SemiBold, false, false, null, true));
        // Centres every child vertically, since the docked pieces differ in height.
        foreach (FrameworkElement child in row.Children) child.VerticalAlignment = VerticalAlignment.Center;

        var button = PageStyle.Plain(new Border
        {
            Child = row,
            Padding = new Thickness(14, 12, 14, 12),
            CornerRadius = new CornerRadius(12),
            Background = tint,
        }, () =>
        {
            // The handler reads At again at click time; the button is also disabled when At is
            // null.
            var seconds = ask.At;
            if (seconds != null) onSeek(seconds.Value);
        });
        button.IsEnabled = ask.At != null;
        return button;
    }
}
