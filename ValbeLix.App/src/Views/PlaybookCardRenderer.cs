/*
 * Builds WPF element trees for a playbook snapshot in two layouts: a wide home-page card and a
 * narrow chat bubble. Both layouts read the same snapshot fields (title, timing, phases, primary
 * focus, commitments, milestone or up-next text, metrics) and share the private helpers below for
 * text blocks, phase-status mapping, metric formatting and tinted brushes. Status and kind values
 * are matched against fixed string literals, and any other value falls to each switch's default
 * branch. The class keeps no per-call state; its only shared state is the palette of frozen
 * brushes created at type initialisation.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Shapes;
using ValbeLix.Core.Models;
using PageStyle = ValbeLix.App.Views.MeetingPage.PageStyle;

namespace ValbeLix.App.Views;

public static class PlaybookCardRenderer
{
    /// <summary>
    /// Builds the home card from top to bottom: title, optional timing, phase rail, a "This week"
    /// block of focus, commitments and optional button, then a footer with one milestone or up-next
    /// row and a metrics band. The result is wrapped by PageCard.
    /// </summary>
    public static UIElement Home(PlaybookCardSnapshot snapshot, Action? onOpen)
    {
        var stack = new StackPanel();

        var title = new TextBlock
        {
            Text = snapshot.Title,
            FontFamily = PageStyle.Display,
            FontSize = 22,
            Foreground = Fg0,
            TextWrapping = TextWrapping.Wrap,
            TextTrimming = TextTrimming.CharacterEllipsis,
        };
        // Each line is held to 30 pixels and the height is capped at two lines (60), so a long
        // title ends in an ellipsis.
        TwoLines(title, 30);
        stack.Children.Add(title);

        if (!string.IsNullOrWhiteSpace(snapshot.Timing))
        {
            var timing = Text(snapshot.Timing!, 13, Fg3);
            timing.Margin = new Thickness(0, 4, 0, 0);
            stack.Children.Add(timing);
        }

        // The rail is skipped when there are no phases, because HomePhaseRail needs at least one
        // column.
        if (snapshot.Phases.Count > 0)
            stack.Children.Add(HomePhaseRail(snapshot));

        stack.Children.Add(Divider());
        var up = new StackPanel { Margin = new Thickness(0, 22, 0, 22) };
        up.Children.Add(PageStyle.Eyebrow("This week"));
        // Picks the phase whose label equals PrimaryFocus, or else the first active phase. The
        // focus line shows that phase's summary when it is non-blank, and otherwise shows
        // PrimaryFocus itself.
        var activePhase = snapshot.Phases.FirstOrDefault(p => p.Label == snapshot.PrimaryFocus)
            ?? snapshot.Phases.FirstOrDefault(p => IsActive(p.Status));
        var focus = Text(!string.IsNullOrWhiteSpace(activePhase?.Summary) ? activePhase!.Summary! : snapshot.PrimaryFocus,
            17, Fg0, FontWeights.SemiBold, wrap: true);
        focus.LineHeight = 22.95;
        focus.Margin = new Thickness(0, 8, 0, 0);
        up.Children.Add(focus);

        // At most three commitments are shown. The first row sits 14 pixels below the focus line
        // and each later row sits 10 pixels below the one before.
        var commitments = snapshot.Commitments.Take(3).ToList();
        for (var i = 0; i < commitments.Count; i++)
        {
            var row = new DockPanel { Margin = new Thickness(0, i == 0 ? 14 : 10, 0, 0) };
            // The dot is top-aligned with a 5-pixel top margin so that it lines up with the first
            // line of a wrapped commitment.
            var dot = new Ellipse { Width = 11, Height = 11, Stroke = Accent, StrokeThickness = 1.4, Opacity = 0.55, Margin = new Thickness(1, 5, 10, 0), VerticalAlignment = VerticalAlignment.Top };
            DockPanel.SetDock(dot, Dock.Left);
            row.Children.Add(dot);
            var item = Text(commitments[i], 15, Fg1, wrap: true);
            TwoLines(item, 21);
            item.TextTrimming = TextTrimming.CharacterEllipsis;
            row.Children.Add(item);
            up.Children.Add(row);
        }

        // With a null callback there is no button, so a card built this way cannot be opened.
        if (onOpen is not null)
        {
            var action = PrimaryButton("Open coaching", onOpen, arrow: true);
            action.ToolTip = "Open the playbook conversation";
            action.Margin = new Thickness(0, 18, 0, 0);
            up.Children.Add(action);
        }

        stack.Children.Add(up);
        stack.Children.Add(Divider());

        var footer = new StackPanel { Margin = new Thickness(0, 16, 0, 0) };
        // A milestone takes priority over up-next text, so the footer holds at most one of these
        // rows.
        if (!string.IsNullOrWhiteSpace(snapshot.NextMilestone))
            footer.Children.Add(FooterRow("Next milestone:", snapshot.NextMilestone!));
        else if (!string.IsNullOrWhiteSpace(snapshot.UpNext))
            footer.Children.Add(FooterRow("Up next:", snapshot.UpNext!));

        // Only metrics with an actual value or a target are kept, and at most two of them, each
        // placed in an equal-width grid column.
        var metrics = snapshot.Metrics
            .Where(m => m.Actual is not null || m.Target is not null)
            .Take(2)
            .ToList();
        if (metrics.Count > 0)
        {
            // The band gets a 14-pixel gap when a footer row sits above it and 4 pixels when it is
            // first in the footer.
            var band = new Grid { Margin = new Thickness(0, footer.Children.Count > 0 ? 14 : 4, 0, 0) };
            band.ToolTip = "Reported in weekly check-ins";
            for (var i = 0; i < metrics.Count; i++)
            {
                band.ColumnDefinitions.Add(new ColumnDefinition());
                var cell = EditorialMetric(metrics[i]);
                // Outer edges stay flush and inner edges get 12 pixels each. With two metrics this
                // leaves a 24-pixel gutter, and a single metric gets no side margins.
                cell.Margin = new Thickness(i == 0 ? 0 : 12, 0, i == metrics.Count - 1 ? 0 : 12, 0);
                Grid.SetColumn(cell, i);
                band.Children.Add(cell);
            }
            footer.Children.Add(band);
        }
        else if (snapshot.Metrics.Count > 0)
        {
            var targets = snapshot.Metrics
                .Take(2)
                .Where(m => m.Target is not null)
                .Select(m => Number(m.Target!.Value) + " " + (m.Unit ?? m.Label.ToLowerInvariant()))
                .ToList();
            if (targets.Count > 0)
            {
                var targetRow = FooterRow("Targets this week:", string.Join(" · ", targets));
                targetRow.ToolTip = "Reported in weekly check-ins";
                if (footer.Children.Count > 0) targetRow.Margin = new Thickness(0, 10, 0, 0);
                footer.Children.Add(targetRow);
            }
        }

        stack.Children.Add(footer);
        return PageCard(stack);
    }

    /// <summary>
    /// Uses BlockLineHeight so every line is exactly lineHeight tall, which makes MaxHeight = 2 ×
    /// lineHeight clip cleanly after the second line. For example, 19 gives a 38-pixel cap.
    /// </summary>
    private static void TwoLines(TextBlock text, double lineHeight)
    {
        text.LineHeight = lineHeight;
        text.LineStackingStrategy = LineStackingStrategy.BlockLineHeight;
        text.MaxHeight = lineHeight * 2;
        text.TextTrimming = TextTrimming.CharacterEllipsis;
    }

    /// <summary>
    /// Wraps content in the standard page card: 24-pixel padding, card background, 1-pixel hairline
    /// border and 14-pixel corner radius.
    /// </summary>
    public static Border PageCard(UIElement child)
    {
        return new Border
        {
            Child = child,
            Padding = new Thickness(24),
            Background = PageStyle.BgCard,
            BorderBrush = PageStyle.Hairline,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(14),
        };
    }

    /// <summary>
    /// Builds the compact chat-bubble form: a header with avatar, title and kind, a pill for each
    /// phase, the current focus, up to four metrics, up to three commitments, then milestone and
    /// up-next lines.
    /// </summary>
    public static UIElement Chat(PlaybookCardSnapshot snapshot)
    {
        var stack = new StackPanel();
        var head = new DockPanel { LastChildFill = true };
        // Timing is docked to the right before the avatar and identity are added, so the identity
        // stack, as the last child, fills the width left between the two.
        if (!string.IsNullOrWhiteSpace(snapshot.Timing))
        {
            var timing = Text(snapshot.Timing!, 12, Fg3);
            timing.Margin = new Thickness(10, 2, 0, 0);
            DockPanel.SetDock(timing, Dock.Right);
            head.Children.Add(timing);
        }

        // The avatar shows a glyph for the snapshot kind on a light (alpha 46 of 255) tint of the
        // accent colour.
        var avatar = new Border
        {
            Width = 34,
            Height = 34,
            Background = Tint(Accent, 46),
            CornerRadius = new CornerRadius(8),
            Child = new TextBlock
            {
                Text = KindGlyph(snapshot.Kind),
                FontSize = 16,
                FontWeight = FontWeights.SemiBold,
                Foreground = Accent,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                TextAlignment = TextAlignment.Center,
            },
        };
        DockPanel.SetDock(avatar, Dock.Left);
        head.Children.Add(avatar);

        var identity = new StackPanel { Margin = new Thickness(10, 0, 0, 0) };
        identity.Children.Add(Text(snapshot.Title, 16, Fg0, FontWeights.SemiBold, true));
        if (!string.IsNullOrWhiteSpace(snapshot.Kind))
        {
            var kind = Text(KindLabel(snapshot.Kind), 12, Fg3);
            kind.Margin = new Thickness(0, 2, 0, 0);
            identity.Children.Add(kind);
        }
        head.Children.Add(identity);
        stack.Children.Add(head);

        if (snapshot.Phases.Count > 0)
        {
            var rail = new WrapPanel { Margin = new Thickness(0, 12, 0, 0) };
            // Every phase becomes a pill that wraps onto new rows as needed. Active phases get
            // bold text and a stronger tint (alpha 40 instead of 22).
            foreach (var phase in snapshot.Phases)
            {
                var color = PhaseColor(phase.Status);
                rail.Children.Add(new Border
                {
                    Child = Text($"{PhaseGlyph(phase.Status)} {phase.Label}", 11, color, IsActive(phase.Status) ? FontWeights.SemiBold : FontWeights.Normal),
                    Background = Tint(color, IsActive(phase.Status) ? (byte)40 : (byte)22),
                    CornerRadius = new CornerRadius(12),
                    Padding = new Thickness(8, 4, 8, 4),
                    Margin = new Thickness(0, 0, 6, 6),
                });
            }
            stack.Children.Add(rail);
        }

        var current = new StackPanel { Margin = new Thickness(0, 8, 0, 0) };
        current.Children.Add(UpperLabel("Current focus"));
        var focus = Text(snapshot.PrimaryFocus, 15, Fg0, FontWeights.SemiBold, wrap: true);
        focus.Margin = new Thickness(0, 4, 0, 0);
        current.Children.Add(focus);
        // Parallel focuses are joined with commas into a single wrapped line under the primary
        // focus.
        if (snapshot.ParallelFocuses.Count > 0)
        {
            var parallel = Text("Parallel track: " + string.Join(", ", snapshot.ParallelFocuses), 12, Fg2, wrap: true);
            parallel.Margin = new Thickness(0, 3, 0, 0);
            current.Children.Add(parallel);
        }
        stack.Children.Add(current);

        if (snapshot.Metrics.Count > 0)
        {
            var block = new StackPanel { Margin = new Thickness(0, 12, 0, 0) };
            block.Children.Add(UpperLabel("Latest progress"));
            // Shows up to the first four metrics, including ones with neither an actual value nor
            // a target. ChatMetricValue shows those as "0".
            foreach (var metric in snapshot.Metrics.Take(4)) block.Children.Add(ChatMetric(metric));
            stack.Children.Add(block);
        }

        if (snapshot.Commitments.Count > 0)
        {
            var block = new StackPanel { Margin = new Thickness(0, 12, 0, 0) };
            block.Children.Add(UpperLabel("Now"));
            foreach (var item in snapshot.Commitments.Take(3))
            {
                var line = Text("○  " + item, 12, Fg1, wrap: true);
                line.Margin = new Thickness(0, 4, 0, 0);
                block.Children.Add(line);
            }
            stack.Children.Add(block);
        }

        // The closing block appears when either a milestone or up-next text exists. It starts with
        // a divider, and the up-next line is indented 18 pixels to sit under the text after the
        // arrow.
        if (!string.IsNullOrWhiteSpace(snapshot.NextMilestone) || !string.IsNullOrWhiteSpace(snapshot.UpNext))
        {
            var block = new StackPanel { Margin = new Thickness(0, 12, 0, 0) };
            block.Children.Add(Divider());
            if (!string.IsNullOrWhiteSpace(snapshot.NextMilestone))
            {
                var milestone = Text("→  " + snapshot.NextMilestone, 12, Fg1, FontWeights.Medium, true);
                milestone.Margin = new Thickness(0, 9, 0, 0);
                block.Children.Add(milestone);
            }
            if (!string.IsNullOrWhiteSpace(snapshot.UpNext))
            {
                var next = Text("Coming next: " + snapshot.UpNext, 11, Fg3, wrap: true);
                next.Margin = new Thickness(18, 2, 0, 0);
                block.Children.Add(next);
            }
            stack.Children.Add(block);
        }

        // The 41 alpha tint of Accent borders the chat bubble. MaxWidth plus left alignment keeps
        // it from stretching across the conversation.
        var card = Surface(stack, new Thickness(14), 12, Bg2, Tint(Accent, 41));
        card.MaxWidth = 460;
        card.HorizontalAlignment = HorizontalAlignment.Left;
        card.Margin = new Thickness(0, 3, 0, 3);
        return card;
    }

    /// <summary>
    /// Creates a left-aligned button using the application's "PrimaryButton" style. FindResource
    /// throws if that key cannot be resolved, and Application.Current must exist.
    /// </summary>
    public static Button PrimaryButton(string label, Action onClick, bool arrow = false)
    {
        object content = label;
        // With arrow set, the label and a small icon-font glyph are laid out side by side in a
        // horizontal row.
        if (arrow)
        {
            var row = new StackPanel { Orientation = Orientation.Horizontal };
            row.Children.Add(new TextBlock { Text = label, VerticalAlignment = VerticalAlignment.Center });
            row.Children.Add(new TextBlock
            {
                Text = "\uE72A",
                FontFamily = PageStyle.Icons,
                FontSize = 11,
                FontWeight = FontWeights.Bold,
                Margin = new Thickness(6, 1, 0, 0),
                VerticalAlignment = VerticalAlignment.Center,
            });
            content = row;
        }

        var button = new Button
        {
            Content = content,
            Style = (Style)Application.Current.FindResource("PrimaryButton"),
            HorizontalAlignment = HorizontalAlignment.Left,
        };
        // The handler ignores the sender and event args and just invokes the callback on each
        // click.
        button.Click += (_, _) => onClick();
        return button;
    }

    /// <summary>
    /// Lays out one equal-width column per phase, with a thin track across all of them and an
    /// accent segment covering the phases before the primary one.
    /// </summary>
    private static UIElement HomePhaseRail(PlaybookCardSnapshot snapshot)
    {
        // The primary phase is chosen by the same rule as the focus line in Home: a label match
        // with PrimaryFocus first, then the first active status.
        var primaryId = snapshot.Phases.FirstOrDefault(p => p.Label == snapshot.PrimaryFocus)?.Id
            ?? snapshot.Phases.FirstOrDefault(p => IsActive(p.Status))?.Id;
        // FindIndex returns -1 when no phase has that id, and Math.Max turns this into 0, so no
        // covered segment is drawn.
        var primaryIndex = Math.Max(0, snapshot.Phases.FindIndex(p => p.Id == primaryId));
        var grid = new Grid { Margin = new Thickness(0, 22, 0, 22) };
        foreach (var _ in snapshot.Phases) grid.ColumnDefinitions.Add(new ColumnDefinition());

        // The top margin of 5.5 plus the 1.5 height puts the track through the middle of the
        // 13-pixel dots. The 6-pixel side margins keep it from running past the outer columns.
        var track = new Border
        {
            Height = 1.5,
            Background = Bg3,
            Margin = new Thickness(6, 5.5, 6, 0),
            VerticalAlignment = VerticalAlignment.Top,
        };
        Grid.SetColumnSpan(track, snapshot.Phases.Count);
        grid.Children.Add(track);
        // For example, with four phases and a primary at index 2, the covered segment spans
        // columns 0 and 1 and stops where column 2 begins, which is where the primary dot sits.
        if (primaryIndex > 0)
        {
            var covered = new Border
            {
                Height = 1.5,
                Background = Tint(Accent, 179),
                Margin = new Thickness(6, 5.5, 0, 0),
                VerticalAlignment = VerticalAlignment.Top,
            };
            Grid.SetColumnSpan(covered, primaryIndex);
            grid.Children.Add(covered);
        }

        // The columns are added after the track lines so they draw on top of them. Each dot's
        // card-coloured base therefore hides the line behind it.
        for (var i = 0; i < snapshot.Phases.Count; i++)
        {
            var phase = snapshot.Phases[i];
            var isPrimary = phase.Id == primaryId;
            var column = new StackPanel { Margin = new Thickness(i == 0 ? 0 : 6, 0, i == snapshot.Phases.Count - 1 ? 0 : 6, 0) };
            var color = PhaseColor(phase.Status);
            column.Children.Add(HomePhaseDot(phase.Status, isPrimary, color));
            // The primary phase uses the darkest text. Pending, skipped and unrecognised phases
            // are dimmed, and active, complete and blocked phases use the normal colour.
            var name = Text(phase.Label, 14, isPrimary ? Fg0 : IsDimmed(phase.Status) ? Fg3 : Fg1,
                isPrimary ? FontWeights.SemiBold : FontWeights.Medium, true);
            TwoLines(name, 19);
            name.TextTrimming = TextTrimming.CharacterEllipsis;
            name.Margin = new Thickness(0, 9, 0, 0);
            column.Children.Add(name);
            // The status line is left out when EditorialStatus returns null, which happens for a
            // pending phase that is not the up-next one.
            var status = EditorialStatus(phase, primaryId, snapshot.UpNext);
            if (status is not null)
            {
                // Status text is accent for the primary phase, warning for "blocked" and muted
                // otherwise.
                var statusText = Text(status, 12, isPrimary ? Accent : phase.Status == "blocked" ? Warning : Fg3, FontWeights.Medium);
                statusText.Margin = new Thickness(0, 2, 0, 0);
                column.Children.Add(statusText);
            }
            Grid.SetColumn(column, i);
            grid.Children.Add(column);
        }
        return grid;
    }

    /// <summary>
    /// Builds one home-footer metric: the label on the left, the value docked right, and a progress
    /// bar below only when MetricFraction can be computed.
    /// </summary>
    private static StackPanel EditorialMetric(PlaybookMetricSnapshot metric)
    {
        var stack = new StackPanel();
        var head = new DockPanel();
        var value = Text(MetricValue(metric), 14, Fg1, FontWeights.SemiBold);
        value.Margin = new Thickness(8, 0, 0, 0);
        // The value is added first and docked right, so the label after it fills the remaining
        // space.
        DockPanel.SetDock(value, Dock.Right);
        head.Children.Add(value);
        head.Children.Add(Text(metric.Label, 14, Fg1));
        stack.Children.Add(head);
        if (MetricFraction(metric) is { } fraction)
        {
            stack.Children.Add(new ProgressBar
            {
                Minimum = 0,
                Maximum = 1,
                Value = fraction,
                Height = 5,
                Margin = new Thickness(0, 8, 0, 0),
                Foreground = fraction >= 1 ? Positive : Accent,
                Background = Bg3,
                BorderThickness = new Thickness(0),
            });
        }
        return stack;
    }

    /// <summary>
    /// Builds one chat metric row with three columns: the label in the stretching column, a
    /// 72-pixel progress bar, and the value sized to its content.
    /// </summary>
    private static UIElement ChatMetric(PlaybookMetricSnapshot metric)
    {
        var grid = new Grid { Margin = new Thickness(0, 6, 0, 0) };
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(72) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.Children.Add(Text(metric.Label, 12, Fg1));
        if (MetricFraction(metric) is { } fraction)
        {
            var bar = new ProgressBar
            {
                Minimum = 0,
                Maximum = 1,
                Value = fraction,
                Height = 6,
                Margin = new Thickness(8, 5, 8, 0),
                VerticalAlignment = VerticalAlignment.Top,
                Foreground = fraction >= 1 ? Positive : Accent,
                Background = Bg3,
                BorderThickness = new Thickness(0),
            };
            Grid.SetColumn(bar, 1);
            grid.Children.Add(bar);
        }
        // The `is >= 1` pattern is false for a null fraction, so metrics without a target stay in
        // the normal colour.
        var value = Text(ChatMetricValue(metric), 12, MetricFraction(metric) is >= 1 ? Positive : Fg1, FontWeights.Medium);
        value.MinWidth = 42;
        value.TextAlignment = TextAlignment.Right;
        Grid.SetColumn(value, 2);
        grid.Children.Add(value);
        return grid;
    }

    /// <summary>
    /// Builds a footer row with a muted label docked left and a bold, wrapping value that fills the
    /// rest of the row.
    /// </summary>
    private static DockPanel FooterRow(string label, string value)
    {
        var row = new DockPanel();
        var tag = Text(label, 14, Fg3);
        tag.Margin = new Thickness(0, 0, 6, 0);
        DockPanel.SetDock(tag, Dock.Left);
        row.Children.Add(tag);
        row.Children.Add(Text(value, 14, Fg1, FontWeights.SemiBold, true));
        return row;
    }

    private static Border Divider() => new() { Height = 1, Background = PageStyle.Hairline };

    /// <summary>
    /// Draws the 13-pixel phase marker. The card-coloured base ellipse masks the rail track behind
    /// it, so hollow rings do not show the line through them.
    /// </summary>
    private static UIElement HomePhaseDot(string status, bool isPrimary, Brush color)
    {
        var outer = new Grid { Width = 13, Height = 13, HorizontalAlignment = HorizontalAlignment.Left };
        outer.Children.Add(new Ellipse { Fill = PageStyle.BgCard });
        if (isPrimary)
        {
            outer.Children.Add(new Ellipse { Fill = color });
            // The halo is 19 pixels: 13 plus the -3 margin on each side, which lets it spill
            // outside the grid around the filled dot.
            outer.Children.Add(new Ellipse { Width = 19, Height = 19, Stroke = color, StrokeThickness = 3, Opacity = 0.25, Margin = new Thickness(-3) });
        }
        else if (IsComplete(status))
        {
            outer.Children.Add(new Ellipse { Fill = color });
        }
        else
        {
            // Phases that are neither primary nor complete get a ring, and an active but
            // non-primary phase also gets a 5-pixel centre dot.
            outer.Children.Add(new Ellipse { Stroke = color, StrokeThickness = 1.5 });
            if (IsActive(status))
                outer.Children.Add(new Ellipse { Width = 5, Height = 5, Fill = color, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center });
        }
        return outer;
    }

    private static TextBlock UpperLabel(string value) => new()
    {
        Text = value.ToUpperInvariant(),
        FontSize = 10,
        FontWeight = FontWeights.SemiBold,
        Foreground = Fg3,
    };

    /// <summary>
    /// Wrapping and ellipsis trimming are mutually exclusive here. Callers that need both, through
    /// TwoLines, set the trimming again afterwards.
    /// </summary>
    private static TextBlock Text(string value, double size, Brush color, FontWeight? weight = null, bool wrap = false)
    {
        return new TextBlock
        {
            Text = value,
            FontSize = size,
            Foreground = color,
            FontWeight = weight ?? FontWeights.Normal,
            TextWrapping = wrap ? TextWrapping.Wrap : TextWrapping.NoWrap,
            TextTrimming = wrap ? TextTrimming.None : TextTrimming.CharacterEllipsis,
        };
    }

    private static Border Surface(UIElement child, Thickness padding, double radius, Brush background, Brush border) => new()
    {
        Child = child,
        Padding = padding,
        Background = background,
        BorderBrush = border,
        BorderThickness = new Thickness(1),
        CornerRadius = new CornerRadius(radius),
    };

    /// <summary>
    /// An active phase reads "Now" only when it is the primary one, and other active phases read
    /// "Active track". Any unrecognised status reads "Next" only for the phase whose label equals
    /// upNext, and otherwise returns null.
    /// </summary>
    private static string? EditorialStatus(PlaybookPhaseSnapshot phase, string? primaryId, string? upNext) => phase.Status switch
    {
        "active" or "in_progress" => phase.Id == primaryId ? "Now" : "Active track",
        "complete" or "completed" => "Done",
        "skipped" => "Skipped",
        "blocked" => "Blocked",
        _ => phase.Label == upNext ? "Next" : null,
    };

    private static string PhaseGlyph(string status) => status switch
    {
        "complete" or "completed" => "✓",
        "active" or "in_progress" => "●",
        "skipped" => "»",
        "blocked" => "!",
        _ => "○",
    };

    /// <summary>
    /// Maps a status to its colour. Skipped phases are the faintest, and unrecognised statuses
    /// share the muted default.
    /// </summary>
    private static Brush PhaseColor(string status) => status switch
    {
        "complete" or "completed" => Positive,
        "active" or "in_progress" => Accent,
        "blocked" => Warning,
        "skipped" => Fg4,
        _ => Fg3,
    };

    /// <summary>
    /// Known kinds get fixed labels. Any other kind has underscores replaced by spaces and is
    /// title-cased in the current culture, so "side_project" becomes "Side Project".
    /// </summary>
    private static string KindLabel(string kind) => kind switch
    {
        "job_search" => "Job search",
        "onboarding" or "new_job_onboarding" => "New-job onboarding",
        "new_boss" => "Working with a new boss",
        "performance_review" or "performance_review_season" => "Performance review",
        "first_time_manager" => "First-time manager",
        "promotion" => "Promotion",
        "pip_response" => "Performance plan response",
        _ => System.Globalization.CultureInfo.CurrentCulture.TextInfo.ToTitleCase(kind.Replace('_', ' ')),
    };

    private static string KindGlyph(string kind) => kind switch
    {
        "job_search" => "▣",
        "onboarding" or "new_job_onboarding" => "⌂",
        "new_boss" => "?",
        "performance_review" or "performance_review_season" => "⌕",
        "first_time_manager" => "●",
        "promotion" => "↑",
        "pip_response" => "!",
        _ => "◇",
    };

    private static bool IsActive(string status) => status is "active" or "in_progress";
    private static bool IsComplete(string status) => status is "complete" or "completed";
    /// <summary>
    /// Dimmed covers every status except active, complete and blocked, including skipped and any
    /// unrecognised value.
    /// </summary>
    private static bool IsDimmed(string status) => !IsActive(status) && !IsComplete(status) && status != "blocked";

    /// <summary>
    /// Returns actual divided by target, clamped to the range 0 to 1, when an actual value exists
    /// and the target is positive. Otherwise it returns null, which avoids dividing by zero. For
    /// example, 3 of 4 gives 0.75, 6 of 4 gives 1 and -2 of 4 gives 0.
    /// </summary>
    private static double? MetricFraction(PlaybookMetricSnapshot metric)
    {
        return metric.Actual is { } actual && metric.Target is > 0
            ? Math.Clamp(actual / metric.Target.Value, 0, 1)
            : null;
    }

    /// <summary>
    /// Shows "actual / target" when both exist, and otherwise whichever one is present. It falls
    /// back to "0" when neither exists.
    /// </summary>
    private static string MetricValue(PlaybookMetricSnapshot metric)
    {
        return metric.Actual is { } actual && metric.Target is { } target
            ? $"{Number(actual)} / {Number(target)}"
            : Number(metric.Actual ?? metric.Target ?? 0);
    }

    /// <summary>
    /// Uses the same rule without spaces around the slash and appends the unit when one is set. For
    /// example, 3 of 4 with unit "hours" gives "3/4 hours".
    /// </summary>
    private static string ChatMetricValue(PlaybookMetricSnapshot metric)
    {
        var number = metric.Actual is { } actual && metric.Target is { } target
            ? $"{Number(actual)}/{Number(target)}"
            : Number(metric.Actual ?? metric.Target ?? 0);
        return !string.IsNullOrWhiteSpace(metric.Unit) ? number + " " + metric.Unit : number;
    }

    /// <summary>
    /// Formats with at most two decimals and no trailing zeros, using the current culture's
    /// separator. For example, 4.0 gives "4", 2.5 gives "2.5" and 3.456 gives "3.46".
    /// </summary>
    private static string Number(double value) => value.ToString("0.##", System.Globalization.CultureInfo.CurrentCulture);

    /// <summary>
    /// Keeps the RGB of a solid brush and replaces its alpha, so 179 gives about 70 percent
    /// opacity. The cast requires a SolidColorBrush. The new brush is frozen so it can be shared
    /// the same way as the palette.
    /// </summary>
    private static Brush Tint(Brush brush, byte alpha)
    {
        var color = ((SolidColorBrush)brush).Color;
        var tinted = new SolidColorBrush(Color.FromArgb(alpha, color.R, color.G, color.B));
        tinted.Freeze();
        return tinted;
    }

    /// <summary>
    /// Freezing makes the brush immutable, which lets one instance be reused by every element built
    /// here.
    /// </summary>
    private static SolidColorBrush Frozen(byte r, byte g, byte b)
    {
        var brush = new SolidColorBrush(Color.FromRgb(r, g, b));
        brush.Freeze();
        return brush;
    }

    /// <summary>
    /// Text shades run from Fg0, the darkest, used for titles and primary items, to Fg4, the
    /// faintest. Bg1 to Bg3 grow slightly darker and are used for the bubble fill, tracks and
    /// unfilled bar backgrounds.
    /// </summary>
    private static readonly Brush Fg0 = Frozen(0x1a, 0x2e, 0x22);
    private static readonly Brush Fg1 = Frozen(0x2a, 0x3f, 0x32);
    private static readonly Brush Fg2 = Frozen(0x4a, 0x5e, 0x52);
    private static readonly Brush Fg3 = Frozen(0x6b, 0x7a, 0x6e);
    private static readonly Brush Fg4 = Frozen(0x8a, 0x99, 0x90);
    private static readonly Brush Bg1 = Frozen(0xf5, 0xf0, 0xe8);
    private static readonly Brush Bg2 = Frozen(0xeb, 0xe5, 0xda);
    private static readonly Brush Bg3 = Frozen(0xdf, 0xd8, 0xcb);
    private static readonly Brush Accent = Frozen(0x1e, 0x6b, 0x42);
    private static readonly Brush Positive = Frozen(0x1e, 0x8a, 0x50);
    private static readonly Brush Warning = Frozen(0xc4, 0x89, 0x1a);
}
