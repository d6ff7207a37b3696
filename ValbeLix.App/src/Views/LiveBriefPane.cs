/*
 * Builds a WPF card that shows a LiveBriefModel: a header with a clickable meeting-type chip and a
 * close button, a scrolling body, and a footer status line. Nothing is patched in place. Render
 * rebuilds the chip, body and footer from the model whenever the model raises Changed and each
 * time the pane loads. A one-second DispatcherTimer runs only while the pane is loaded and redraws
 * just the footer, so the relative update time keeps counting. Choices in the chip's menu go to
 * the model's SetClassification and draw nothing here themselves. The expand state of the tracked
 * section is the only view state kept between redraws.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using ValbeLix.App.Views.MeetingPage;
using ValbeLix.Core.Services;

namespace ValbeLix.App.Views;

/// <summary>
/// Live brief pane: a headline, what is happening now, a running summary and the tracked items,
/// with a meeting-type chip in the header and the time of the last update in the footer.
/// </summary>
public sealed class LiveBriefPane : UserControl
{
    /// <summary>
    /// Source of every value shown; each render reads it fresh instead of caching anything from it.
    /// </summary>
    private readonly LiveBriefModel _model;
    /// <summary>
    /// Fixed slot in the header; RenderChip replaces its child with a new button on every render.
    /// </summary>
    private readonly Border _chipHost;
    private readonly StackPanel _body;
    private readonly StackPanel _footer;
    private readonly System.Windows.Threading.DispatcherTimer _tick;
    /// <summary>
    /// Whether the tracked lists are expanded. It starts expanded, and because RenderBody only
    /// reads it, the choice survives model updates.
    /// </summary>
    private bool _showTracked = true;

    private static readonly FontFamily IconFont = PageStyle.Icons;

    public LiveBriefPane(LiveBriefModel model, Action onClose)
    {
        _model = model;

        // A whisper label, not a wordmark. The brief is a tool, and a pane that announced its own
        // name was doing marketing work from inside the product.
        var label = PageStyle.Eyebrow("Live brief", PageStyle.Fg3, 11);
        label.VerticalAlignment = VerticalAlignment.Center;

        var close = new Border
        {
            Width = 22,
            Height = 22,
            Background = Brushes.Transparent,
            Child = new TextBlock
            {
                Text = PageStyle.IconCancel,
                FontFamily = IconFont,
                FontSize = 10,
                FontWeight = FontWeights.Bold,
                Foreground = PageStyle.Fg3,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
            },
        };
        var closeButton = PageStyle.Plain(close, onClose, "Hide the brief");
        closeButton.Margin = new Thickness(8, 0, 0, 0);
        closeButton.VerticalAlignment = VerticalAlignment.Center;

        _chipHost = new Border { VerticalAlignment = VerticalAlignment.Center };

        var header = new DockPanel
        {
            Margin = new Thickness(16, 12, 16, 12),
            LastChildFill = false,
        };
        DockPanel.SetDock(label, Dock.Left);
        // Right-docked children line up inward in the order they are added, so the close button,
        // added before the chip host, sits at the far right with the chip just to its left.
        DockPanel.SetDock(closeButton, Dock.Right);
        DockPanel.SetDock(_chipHost, Dock.Right);
        header.Children.Add(label);
        header.Children.Add(closeButton);
        header.Children.Add(_chipHost);

        _body = new StackPanel { Margin = new Thickness(18, 16, 18, 16) };
        var scroller = new ScrollViewer
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Content = _body,
        };

        _footer = new StackPanel { Orientation = Orientation.Horizontal };
        var footerBar = new Border
        {
            Padding = new Thickness(16, 9, 16, 9),
            Child = _footer,
        };

        // Add order matters here. The header and its divider dock to the top. The footer docks to
        // the bottom first, so its divider lands above it. The scroller, added last, fills
        // whatever space remains.
        var root = new DockPanel();
        DockPanel.SetDock(header, Dock.Top);
        var headerDivider = RowDivider();
        DockPanel.SetDock(headerDivider, Dock.Top);
        DockPanel.SetDock(footerBar, Dock.Bottom);
        var footerDivider = RowDivider();
        DockPanel.SetDock(footerDivider, Dock.Bottom);
        root.Children.Add(header);
        root.Children.Add(headerDivider);
        root.Children.Add(footerBar);
        root.Children.Add(footerDivider);
        root.Children.Add(scroller);

        Content = new Border
        {
            Background = PageStyle.BgCard,
            CornerRadius = new CornerRadius(14),
            BorderBrush = PageStyle.Hairline,
            BorderThickness = new Thickness(1),
            Child = root,
            ClipToBounds = true,
        };

        // Only the footer is redrawn on each tick, so the "Updated … ago" text advances without
        // rebuilding the body.
        _tick = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        _tick.Tick += (_, _) => RenderFooter();
        _model.Changed += Render;

        // Starting the timer on Loaded and stopping it on Unloaded keeps the tick tied to the pane
        // being in the visual tree. The Render call brings the content up to date each time it is
        // attached.
        Loaded += (_, _) => { _tick.Start(); Render(); };
        Unloaded += (_, _) => _tick.Stop();

        // Renders once here so the pane already has content before it is first loaded.
        Render();
    }

    // --- Render ---

    private void Render()
    {
        RenderChip();
        RenderBody();
        RenderFooter();
    }

    private void RenderChip()
    {
        // With no meeting type yet, the chip text is drawn in the dimmer Fg4 colour next to the
        // "Listening" label.
        var hasType = _model.Classification?.MeetingType is not null;
        var text = PageStyle.Text(ClassificationLabel(), 12,
            hasType ? PageStyle.Fg1 : PageStyle.Fg4, FontWeights.Medium);
        text.VerticalAlignment = VerticalAlignment.Center;
        // Caps the label width so that a long type and role pair cannot widen the header without
        // limit.
        text.MaxWidth = 170;

        var chevron = new TextBlock
        {
            Text = "\uE70D",
            FontFamily = IconFont,
            FontSize = 8,
            FontWeight = FontWeights.Bold,
            Foreground = PageStyle.Fg4,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(5, 1, 0, 0),
        };

        var row = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(9, 0, 9, 0) };
        row.Children.Add(text);
        row.Children.Add(chevron);

        // The outline is dashed only while a type has been guessed but is not locked. It is solid
        // once locked, and also solid when there is no type at all.
        var dashed = !_model.Locked && _model.Classification?.MeetingType is not null;
        var chip = new Grid { Height = 24 };
        chip.Children.Add(new Border { Background = PageStyle.Bg1, CornerRadius = new CornerRadius(12) });
        chip.Children.Add(row);
        // The outline is the top layer of the grid, over the background and the text. Turning off
        // hit testing lets clicks pass through to the button.
        chip.Children.Add(new System.Windows.Shapes.Rectangle
        {
            Stroke = PageStyle.Hairline,
            StrokeThickness = 1,
            RadiusX = 12,
            RadiusY = 12,
            StrokeDashArray = dashed ? [3, 2] : null,
            IsHitTestVisible = false,
        });

        // Declared before it is assigned so that the click lambda can refer to the button it
        // belongs to when it opens the menu beneath it.
        Button? button = null;
        button = PageStyle.Plain(chip, () => OpenMenu(button!),
            _model.Locked
                ? "Meeting type. Click to change it."
                : "Still deciding the meeting type. Click to set it.");
        _chipHost.Child = button;
    }

    private string ClassificationLabel()
    {
        var classification = _model.Classification;
        var type = classification?.MeetingType;
        // A missing classification and a classification without a type both read as "Listening".
        if (type is null)
        {
            return "Listening";
        }
        var typeLabel = LiveBriefTaxonomy.TypeLabel(type);
        var roleLabel = LiveBriefTaxonomy.RoleLabel(classification!.MeetingRole, type);
        // An empty role label shows the type alone. Otherwise the result reads as "Type · Role".
        return roleLabel.Length == 0 ? typeLabel : $"{typeLabel} · {roleLabel}";
    }

    private void OpenMenu(Button target)
    {
        var currentType = _model.Classification?.MeetingType;
        var currentRole = _model.Classification?.MeetingRole;

        var menu = new ContextMenu { PlacementTarget = target, Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom };
        // Every taxonomy type is listed, and the current one is marked checked.
        foreach (var (id, label) in LiveBriefTaxonomy.Types)
        {
            var item = MenuEntry(label, id == currentType);
            // Picking the current type again keeps the chosen role. Picking a different type
            // passes null, which drops a role that may not belong to the new type.
            item.Click += (_, _) => _model.SetClassification(id, id == currentType ? currentRole : null);
            menu.Items.Add(item);
        }

        var roles = LiveBriefTaxonomy.Roles(currentType);
        // The role section appears only once a type is known and the taxonomy lists roles for it.
        // The disabled "Your role" item serves purely as a heading.
        if (currentType is not null && roles.Count > 0)
        {
            menu.Items.Add(new Separator());
            menu.Items.Add(new MenuItem
            {
                Header = "Your role",
                FontFamily = PageStyle.Sans,
                FontSize = 11,
                FontWeight = FontWeights.SemiBold,
                IsEnabled = false,
            });
            foreach (var (id, label) in roles)
            {
                var item = MenuEntry(label, id == currentRole);
                // Role choices always go with the type that was current when the menu opened.
                item.Click += (_, _) => _model.SetClassification(currentType, id);
                menu.Items.Add(item);
            }
        }

        menu.IsOpen = true;
    }

    /// <summary>
    /// IsChecked is set without making the item checkable, so clicking it only runs the Click
    /// handler and the check mark simply flags the current value.
    /// </summary>
    private static MenuItem MenuEntry(string label, bool current) => new()
    {
        Header = label,
        FontFamily = PageStyle.Sans,
        FontSize = 13,
        IsCheckable = false,
        IsChecked = current,
    };

    private void RenderBody()
    {
        // The body is cleared first because each render builds it again from scratch.
        _body.Children.Clear();
        var brief = _model.Brief;
        if (brief is not null)
        {
            RenderBrief(brief);
            return;
        }
        EmptyState();
    }

    private void RenderBrief(LiveBrief brief)
    {
        var blocks = new List<UIElement>();
        if (!string.IsNullOrEmpty(brief.Headline))
        {
            blocks.Add(PageStyle.Text(brief.Headline, 17, PageStyle.Fg0, null, true, lineHeight: 1.35, wrap: true));
        }

        // Null lists are treated as empty, and an empty section is left out entirely rather than
        // shown with no rows.
        var now = brief.Now ?? [];
        if (now.Count > 0)
        {
            blocks.Add(PageStyle.Stack(10,
                [SectionLabel("Now"), .. now.Select(NowRow)]));
        }

        var summary = brief.Summary ?? [];
        if (summary.Count > 0)
        {
            blocks.Add(PageStyle.Stack(6, [SectionLabel("So far"), .. summary.Select(Bullet)]));
        }

        // A missing tracked object counts as empty, so the whole Tracked section, toggle included,
        // is skipped.
        var tracked = brief.Tracked ?? new LiveBriefTracked();
        if (!tracked.IsEmpty)
        {
            var toggle = PageStyle.Plain(PageStyle.Row(5, [
                SectionLabel("Tracked"),
                new TextBlock
                {
                    Text = _showTracked ? "\uE70D" : PageStyle.IconChevronRight,
                    FontFamily = IconFont,
                    FontSize = 8,
                    FontWeight = FontWeights.Bold,
                    Foreground = PageStyle.Fg4,
                },
            ]), () =>
            {
                // Flipping the flag redraws only the body. The chip and footer do not depend on
                // it.
                _showTracked = !_showTracked;
                RenderBody();
            }, null);
            toggle.HorizontalAlignment = HorizontalAlignment.Left;

            var trackedBlocks = new List<UIElement> { toggle };
            // When collapsed, only the toggle row is shown. Each group below comes from
            // TrackedGroup, which returns null for a null or empty list.
            if (_showTracked)
            {
                trackedBlocks.Add(TrackedGroup("To do", tracked.Todos));
                trackedBlocks.Add(TrackedGroup("Open questions", tracked.Questions));
                trackedBlocks.Add(TrackedGroup("Decided", tracked.Decisions));
                trackedBlocks.Add(TrackedGroup("Dates", tracked.Deadlines));
            }
            blocks.Add(PageStyle.Stack(8, trackedBlocks.ToArray()));
        }

        _body.Children.Add(PageStyle.Stack(18, blocks.ToArray()));
    }

    private UIElement NowRow(LiveBriefNowItem item)
    {
        var icon = new TextBlock
        {
            Text = Glyph(item.Kind),
            FontFamily = IconFont,
            FontSize = 12,
            Foreground = PageStyle.FgAccent,
            Width = 16,
            Margin = new Thickness(0, 3, 9, 0),
            TextAlignment = TextAlignment.Center,
            VerticalAlignment = VerticalAlignment.Top,
        };
        var body = new StackPanel();
        // A null item text renders as an empty line rather than leaving the row without its main
        // text.
        body.Children.Add(PageStyle.Text(item.Text ?? "", 14, PageStyle.Fg0, FontWeights.Medium,
            lineHeight: 1.3, wrap: true));
        // Why on its own line, which is what keeps the two readable next to each other.
        if (!string.IsNullOrEmpty(item.Why))
        {
            var why = PageStyle.Text(item.Why, 12, PageStyle.Fg3, wrap: true);
            why.Margin = new Thickness(0, 2, 0, 0);
            body.Children.Add(why);
        }

        var wrap = new DockPanel();
        DockPanel.SetDock(icon, Dock.Left);
        wrap.Children.Add(icon);
        wrap.Children.Add(body);

        return new Border
        {
            Child = wrap,
            Padding = new Thickness(10, 8, 10, 8),
            CornerRadius = new CornerRadius(10),
            // The reading stream gets a whisper of accent.
            Background = PageStyle.WithOpacity(PageStyle.BgAccent, 0.55),
        };
    }

    private UIElement? TrackedGroup(string title, List<string> items)
    {
        // Yields null instead of an empty heading when the list is null or has no entries.
        if (items is null || items.Count <= 0)
        {
            return null;
        }
        var stack = PageStyle.Stack(4, [
            PageStyle.Text(title, 12, PageStyle.Fg3, FontWeights.SemiBold, wrap: true),
            ..items.Select(Bullet)
        ]);
        stack.Margin = new Thickness(0, 2, 0, 0);
        return stack;
    }

    /// <summary>A small dot as the bullet, with the line wrapping beside it.</summary>
    private static UIElement Bullet(string text)
    {
        // The dot docks left and aligns to the top, so wrapped lines of the text continue beside
        // it rather than under it.
        var dot = PageStyle.Text("·", 14, PageStyle.Fg4, FontWeights.Bold);
        dot.Margin = new Thickness(0, -1, 7, 0);
        dot.VerticalAlignment = VerticalAlignment.Top;
        var row = new DockPanel();
        DockPanel.SetDock(dot, Dock.Left);
        row.Children.Add(dot);
        row.Children.Add(PageStyle.Text(text, 13, PageStyle.Fg2, wrap: true, lineHeight: 1.35));
        return row;
    }

    private static TextBlock SectionLabel(string text) => PageStyle.Eyebrow(text, PageStyle.Fg4, 11);

    /// <summary>Shown before the first brief: listening or reading, with the last error if there was one.</summary>
    private void EmptyState()
    {
        // Until the first brief arrives, the lead line switches between reading and listening
        // according to IsRefreshing.
        var lead = PageStyle.Text(
            _model.IsRefreshing ? "Reading the conversation…" : "Listening.",
            14, PageStyle.Fg2, wrap: true);
        var detail = PageStyle.Text("The brief appears after the first exchange and updates as the conversation moves.", 13, PageStyle.Fg3,
            wrap: true);
        TextBlock? error = null;
        // The last error is added only when the model reports one. Otherwise a null takes its
        // place in the stack.
        if (_model.LastError is { } message)
        {
            error = PageStyle.Text(message, 12, PageStyle.FgModerate, wrap: true);
            error.Margin = new Thickness(0, 4, 0, 0);
        }
        var block = PageStyle.Stack(8, [lead, detail, error]);
        block.Margin = new Thickness(0, 6, 0, 0);
        _body.Children.Add(block);
    }

    private void RenderFooter()
    {
        _footer.Children.Clear();
        // A refresh in progress takes precedence over the last update time. After it the footer
        // shows elapsed time, and before any update it shows a placeholder.
        if (_model.IsRefreshing)
        {
            _footer.Children.Add(new ProgressBar
            {
                IsIndeterminate = true,
                Width = 12,
                Height = 12,
                BorderThickness = new Thickness(0),
                Background = Brushes.Transparent,
                Foreground = PageStyle.FgAccent,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 6, 0),
            });
            _footer.Children.Add(FooterText("Updating"));
            return;
        }
        if (_model.LastUpdated is { } last)
        {
            _footer.Children.Add(PageStyle.Mono(FooterText($"Updated {Ago(last)}")));
            return;
        }
        _footer.Children.Add(FooterText("No update yet"));
    }

    private static TextBlock FooterText(string text)
    {
        var block = PageStyle.Text(text, 11, PageStyle.Fg4);
        block.VerticalAlignment = VerticalAlignment.Center;
        return block;
    }

    private static string Ago(DateTimeOffset since)
    {
        // Times in the future clamp to zero. For example, 45 s gives "45s ago", and 125 s gives
        // 125 / 60 = 2, which reads "2 min ago" because integer division drops the rest.
        var seconds = Math.Max(0, (int)(DateTimeOffset.UtcNow - since).TotalSeconds);
        return seconds >= 60 ? $"{seconds / 60} min ago" : $"{seconds}s ago";
    }

    private static System.Windows.Shapes.Rectangle RowDivider() => new()
    {
        Height = 1,
        Fill = PageStyle.Hairline,
    };

    /// <summary>The brief's own vocabulary for its reading rows - one glyph per kind.</summary>
    public static string Glyph(string kind) => kind switch
    {
        "probe" => "\uE8BD",
        "todo" => "\uE930",
        "decision" => "\uE8AB",
        "deadline" => "\uE787",
        "check" => "\uE721",
        "gap" => "\uEA3A",
        _ => "\uE9CE",
    };
}
