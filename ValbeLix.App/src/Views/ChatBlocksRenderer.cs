using System.Diagnostics;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using ValbeLix.Core.Models;

namespace ValbeLix.App.Views;

/// <summary>
/// Renders the content blocks of a chat message into WPF elements:
/// - text blocks as markdown bubbles
/// - thinking and tool activity as muted status rows
/// - meetings / roleplays / jobs / resources / playbook as compact cards
///
/// This renderer does not own inline markdown parsing; that is done by
/// ChatMarkdownInlineParser.
/// </summary>
public static class ChatBlocksRenderer
{
    // ============================================================
    // MARK: - Public entry point
    // ============================================================

    /// <summary>
    /// Renders every known block of <paramref name="message"/>; unknown block
    /// types are skipped.
    /// </summary>
    public static IEnumerable<UIElement> Render(
        Message message,
        Action<string> navigate)
    {
        if (message.ContentBlocks is not { } node)
            yield break;

        if (node.ValueKind != JsonValueKind.Array)
            yield break;

        foreach (var block in node.EnumerateArray())
        {
            if (block.ValueKind != JsonValueKind.Object)
                continue;

            var element = Str(block, "type") switch
            {
                "text" => TextBubble(Str(block, "text"), navigate),

                // Model reasoning shown as a muted "Thought" row.
                "thinking" => ThoughtRow(),

                // Tool activity as a status row.
                "tool_use" => ToolUseRow(block),
                // The result is the payload of the tool_use above — shown there.
                "tool_result" => null,

                // Compact research/recommendation/generation blocks.
                "meetings" => ReferenceCard(block, "meeting_id", "meeting", navigate),
                "roleplays" => ReferenceCard(block, "id", "roleplay", navigate),
                "jobs" => ReferenceCard(block, "id", "job", navigate),
                "resources" => ResourcesCard(block),
                "playbook" => PlaybookCard(block),
                _ => null
            };

            if (element is not null)
                yield return element;
        }
    }

    // ============================================================
    // MARK: - Markdown text bubble
    // ============================================================
    /// <summary>Shared chat text bubble: runs BuildMarkdown, then wraps the result
    /// in a rounded, translucent left-aligned container.</summary>
    public static UIElement? TextBubble(string? text, Action<string> navigate)
    {
        if (string.IsNullOrWhiteSpace(text)) return null;

        var stack = new StackPanel();
        BuildMarkdown(stack, text, navigate);
        if (stack.Children.Count == 0) return null;

        return new Border
        {
            Background = new SolidColorBrush(Color.FromArgb(209, 235, 229, 218)),
            CornerRadius = new CornerRadius(10),
            Padding = new Thickness(12, 8, 12, 8),
            Margin = new Thickness(0, 3, 60, 3),
            HorizontalAlignment = HorizontalAlignment.Left,
            Child = stack
        };
    }

    /// <summary>Block-by-block markdown rendering (headers / quotes / bullets /
    /// pipe tables) into <paramref name="target"/>.</summary>
    public static void BuildMarkdown(Panel target, string text, Action<string> navigate, double baseSize = 13)
    {
        var lines = text.Replace("\r\n", "\n").Split('\n');
        for (var li = 0; li < lines.Length; li++)
        {
            var trimmed = lines[li].TrimEnd();

            // Pipe table: header line followed by a |---| separator.
            if (trimmed.Contains('|') && li + 1 < lines.Length && IsTableSeparator(lines[li + 1]))
            {
                li = RenderTable(target, lines, li, navigate, baseSize);
                continue;
            }

            if (trimmed.Trim().Length == 0)
            {
                target.Children.Add(new Border { Height = 5 });
                continue;
            }

            var heading = Regex.Match(trimmed, @"^(#{1,6})\s+(.*)$");
            if (heading.Success)
            {
                var level = Math.Min(heading.Groups[1].Value.Length, 3);
                var size = baseSize + (level == 1 ? 5 : level == 2 ? 3 : 1);
                var para = Para(size, Fg0, FontWeights.SemiBold);
                para.Margin = new Thickness(0, 6, 0, 2);
                AppendInline(para.Inlines, heading.Groups[2].Value, size, Fg0, navigate);
                target.Children.Add(para);
                continue;
            }

            if (trimmed.TrimStart().StartsWith(">"))
            {
                var quote = trimmed.TrimStart().TrimStart('>').Trim();
                var para = Para(baseSize, Fg2, FontWeights.Normal);
                para.FontStyle = FontStyles.Italic;
                AppendInline(para.Inlines, quote, baseSize, Fg2, navigate);
                target.Children.Add(new Border
                {
                    BorderBrush = Accent,
                    BorderThickness = new Thickness(3, 0, 0, 0),
                    Padding = new Thickness(10, 2, 0, 2),
                    Margin = new Thickness(0, 2, 0, 4),
                    Child = para
                });
                continue;
            }

            var bullet = Regex.Match(trimmed, @"^(\s*)[-*]\s+(.*)$");
            if (bullet.Success)
            {
                var indent = bullet.Groups[1].Value.Length;
                var para = Para(baseSize, Fg1, FontWeights.Normal);
                para.Margin = new Thickness(6 + (indent * 12), 1, 0, 1);
                para.Inlines.Add(new Run("•  ") { Foreground = Fg2 });
                AppendInline(para.Inlines, bullet.Groups[2].Value, baseSize, Fg1, navigate);
                target.Children.Add(para);
                continue;
            }

            var plain = Para(baseSize, Fg0, FontWeights.Normal);
            AppendInline(plain.Inlines, trimmed, baseSize, Fg0, navigate);
            target.Children.Add(plain);
        }
    }

    // ------------------------------------------------------------
    // MARK: - Table rendering
    // ------------------------------------------------------------

    private static bool IsTableSeparator(string line)
    {
        var t = line.Trim();
        return t.Contains('|') && Regex.IsMatch(t, @"^\|?\s*:?-+:?\s*(\|\s*:?-+:?\s*)*\|?$");
    }

    private static List<string> ParseRow(string line)
    {
        var t = line.Trim();
        if (t.StartsWith("|")) t = t[1..];
        if (t.EndsWith("|")) t = t[..^1];
        return t.Split('|').Select(c => c.Trim()).ToList();
    }

    /// <summary>Renders a pipe table; returns the index of the last row consumed.</summary>
    private static int RenderTable(Panel target, string[] lines, int start, Action<string> navigate, double baseSize)
    {
        var header = ParseRow(lines[start]);
        var columns = header.Count;
        var rows = new List<List<string>> { header };
        var i = start + 2;
        for (; i < lines.Length; i++)
        {
            var t = lines[i].Trim();
            if (t.Length == 0 || !t.Contains('|')) break;
            rows.Add(ParseRow(lines[i]));
        }

        var grid = new Grid();
        for (var c = 0; c < columns; c++)
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        for (var r = 0; r < rows.Count; r++)
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

        for (var r = 0; r < rows.Count; r++)
        {
            var isHeader = r == 0;
            for (var c = 0; c < columns; c++)
            {
                var value = c < rows[r].Count ? rows[r][c] : "";
                var cellFg = isHeader ? Fg0 : Fg1;
                var para = Para(baseSize, cellFg, isHeader ? FontWeights.SemiBold : FontWeights.Normal);
                para.MaxWidth = 260;
                AppendInline(para.Inlines, value, baseSize, cellFg, navigate);

                var cell = new Border
                {
                    Child = para,
                    Padding = new Thickness(9, 5, 9, 5),
                    Background = isHeader ? Bg2 : Brushes.Transparent,
                    BorderBrush = Bg3,
                    BorderThickness = new Thickness(0, 0, c < columns - 1 ? 1 : 0, r < rows.Count - 1 ? 1 : 0)
                };
                Grid.SetRow(cell, r);
                Grid.SetColumn(cell, c);
                grid.Children.Add(cell);
            }
        }

        target.Children.Add(new Border
        {
            Child = grid,
            BorderBrush = Bg3,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(6),
            Margin = new Thickness(0, 4, 0, 4),
            HorizontalAlignment = HorizontalAlignment.Left
        });

        return i - 1;
    }

    // ------------------------------------------------------------
    // MARK: - Inline paragraph helpers
    // ------------------------------------------------------------

    private static TextBlock Para(double size, Brush color, FontWeight weight) => new()
    {
        FontSize = size,
        Foreground = color,
        FontWeight = weight,
        TextWrapping = TextWrapping.Wrap,
        LineHeight = size + 6
    };

    /// <summary>
    /// Inline markdown: **bold**, *italic*, `code`, and [Label](url) references.
    /// Web-like assistant responses already use these markers.
    /// </summary>
    private static void AppendInline(
        InlineCollection inlines,
        string line,
        double size,
        Brush baseColor,
        Action<string> navigate)
    {
        foreach (var fragment in ValbeLix.Core.Rendering.ChatMarkdownInlineParser.Parse(line))
        {
            if (fragment.Kind == ValbeLix.Core.Rendering.ChatInlineKind.Reference)
            {
                inlines.Add(ReferenceInline(fragment.Text, fragment.Url!, baseColor, navigate));
            }
            else if (fragment.Kind == ValbeLix.Core.Rendering.ChatInlineKind.Code)
            {
                inlines.Add(new Run($" {fragment.Text} ")
                {
                    Background = CodeBg,
                    Foreground = Fg1,
                    FontFamily = new FontFamily("Consolas"),
                    FontWeight = fragment.Bold ? FontWeights.SemiBold : FontWeights.Normal,
                    FontStyle = fragment.Italic ? FontStyles.Italic : FontStyles.Normal
                });
            }
            else
            {
                inlines.Add(new Run(fragment.Text)
                {
                    Foreground = baseColor,
                    FontWeight = fragment.Bold ? FontWeights.SemiBold : FontWeights.Normal,
                    FontStyle = fragment.Italic ? FontStyles.Italic : FontStyles.Normal
                });
            }
        }
    }

    // ------------------------------------------------------------
    // MARK: - Reference links (in-app deep links and external URLs)
    // ------------------------------------------------------------

    /// <summary>
    /// A markdown link where in-app references become chips and generic web links open the browser.
    ///
    /// Example:
    ///   [DS Jun 19](valbelix://meeting/abc-123)  ->  pill chip (click -> native view)
    ///   [website](https://example.com)          ->  accent-coloured link
    /// </summary>
    private static Inline ReferenceInline(
        string label,
        string url,
        Brush baseColor,
        Action<string> navigate)
    {
        var route = MainWindow.DeepLinkRoute(url);

        if (route is not null && ChipStyle(url) is var chip && chip.HasValue)
        {
            var pill = ChipPill(label, chip.Value.icon, chip.Value.fg, chip.Value.bg);
            pill.MouseLeftButtonUp += (_, _) =>
            {
                try { navigate(route); } catch { /* missing record type — ignore */ }
            };

            return new InlineUIContainer(pill)
            {
                BaselineAlignment = BaselineAlignment.Center
            };
        }

        var isExternalUrl = Uri.TryCreate(url, UriKind.Absolute, out var uri)
            && (uri.Scheme == "http" || uri.Scheme == "https");

        if (route is null && !isExternalUrl)
            return new Run(label) { Foreground = baseColor };

        var link = new Hyperlink(new Run(label))
        {
            Foreground = Accent,
            FontWeight = FontWeights.SemiBold,
            TextDecorations = null,
            Cursor = System.Windows.Input.Cursors.Hand
        };

        link.Click += (_, _) =>
        {
            try
            {
                if (route is not null)
                    navigate(route);
                else
                    Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
            }
            catch
            {
                /* missing record type — ignore */
            }
        };

        return link;
    }

    private static Border ChipPill(string label, string icon, Brush fg, Brush bg)
    {
        var row = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
        row.Children.Add(icon == "dumbbell"
            ? Icons.Dumbbell(12, fg, new Thickness(0, 0, 3, 0))
            : new TextBlock { Text = icon, FontSize = 10, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 3, 0) });
        row.Children.Add(new TextBlock
        {
            Text = label,
            FontSize = 12,
            FontWeight = FontWeights.SemiBold,
            Foreground = fg,
            VerticalAlignment = VerticalAlignment.Center
        });
        var c = ((SolidColorBrush)fg).Color;
        return new Border
        {
            Background = bg,
            CornerRadius = new CornerRadius(9),
            BorderBrush = new SolidColorBrush(Color.FromArgb(46, c.R, c.G, c.B)),
            BorderThickness = new Thickness(1),
            Padding = new Thickness(6, 0, 7, 1),
            Cursor = System.Windows.Input.Cursors.Hand,
            Margin = new Thickness(1, 0, 1, 0),
            Child = row
        };
    }

    // ── Pill chips — chat reference markers ────────────────────────
    // Inline markdown links to owned records become little icon + label capsules,
    // styled per deep-link kind: meetings and jobs green, people and feedback
    // charcoal, insights amber.
    private static (string icon, Brush fg, Brush bg)? ChipStyle(string url)
    {
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri) || uri.Scheme != "valbelix")
            return null;

        return uri.Host switch
        {
            "meeting" or "meetings" => ("🗓", Accent, BgAccent),
            "person" or "people" => ("👤", Fg1, Bg2),
            "insight" or "insights" => ("💡", Moderate, ModerateBg),
            "job" or "jobs" => ("💼", Accent, BgAccent),
            "feedback" => ("👥", Fg1, Bg2),
            "roleplay" => ("dumbbell", Fg1, Bg2),
            _ => ("🔗", Fg2, Bg2)
        };
    }
    private static readonly Brush Fg0 = Frozen(0x1a, 0x2e, 0x22);
    private static readonly Brush Fg1 = Frozen(0x2a, 0x3f, 0x32);
    private static readonly Brush Fg2 = Frozen(0x4a, 0x5e, 0x52);
    private static readonly Brush Fg3 = Frozen(0x6b, 0x7a, 0x6e);
    private static readonly Brush Fg4 = Frozen(0x8a, 0x99, 0x90);
    private static readonly Brush Bg2 = Frozen(0xeb, 0xe5, 0xda);
    private static readonly Brush Bg3 = Frozen(0xdf, 0xd8, 0xcb);
    private static readonly Brush Accent = Frozen(0x1e, 0x6b, 0x42);
    private static readonly Brush BgAccent = Frozen(0xe0, 0xf5, 0xeb);
    private static readonly Brush Positive = Frozen(0x1e, 0x8a, 0x50);
    private static readonly Brush Moderate = Frozen(0xc4, 0x89, 0x1a);
    private static readonly Brush ModerateBg = Frozen(0xf7, 0xee, 0xda);
    private static readonly Brush Error = Frozen(0xc9, 0x4a, 0x4a);
    private static readonly Brush CodeBg = Frozen(0xdf, 0xd8, 0xcb); // inline `code`: softer than a full link pill.

    private static SolidColorBrush Frozen(byte r, byte g, byte b)
    {
        var brush = new SolidColorBrush(Color.FromRgb(r, g, b));
        brush.Freeze();
        return brush;
    }

    // ============================================================
    // MARK: - Model reasoning ("Thinking")
    // ============================================================

    /// <summary>
    /// A single muted, non-interactive row shown for a "thinking" block the
    /// model produced.
    /// </summary>
    public static UIElement ThoughtRow()
    {
        var row = new StackPanel
        {
            Orientation = System.Windows.Controls.Orientation.Horizontal,
            Margin = new Thickness(4, 2, 0, 2)
        };
        row.Children.Add(new TextBlock { Text = "🧠", FontSize = 11, Margin = new Thickness(0, 0, 4, 0) });
        row.Children.Add(new TextBlock
        {
            Text = "Thought",
            FontSize = 11,
            FontWeight = FontWeights.SemiBold,
            FontStyle = FontStyles.Italic,
            Foreground = Fg4,
            VerticalAlignment = VerticalAlignment.Center
        });
        return row;
    }

    // ============================================================
    // MARK: - Tool activity row
    // ============================================================

    private static UIElement ToolUseRow(JsonElement block)
    {
        var toolName = Str(block, "name") ?? "tool";
        var status = Str(block, "status") ?? "done";
        return ToolRow(toolName, status);
    }

    /// <summary>
    /// Single tool status row.
    ///
    /// Example:
    ///   create_meeting with status "running"
    ///   renders: translucent fill, "⏳ ⚙ Calling Create meeting…"
    ///   and once finished: "✓ ⚙ Called Create meeting" (11pt).
    /// </summary>
    public static UIElement ToolRow(string toolName, string status)
    {
        var human = HumanName(toolName);
        status = status.ToLowerInvariant();
        (string glyph, Brush color, string copy) = status switch
        {
            "pending_input" or "pending" => ("⏳", Fg3, $"Preparing {human}"),
            "running" or "in_progress" => ("⏳", Fg3, $"Calling {human}…"),
            "error" or "failed" => ("⚠", Error, $"{human} failed"),
            _ => ("✓", Positive, $"Called {human}")
        };

        var row = new StackPanel
        {
            Orientation = System.Windows.Controls.Orientation.Horizontal
        };
        row.Children.Add(new TextBlock
        {
            Text = glyph,
            FontSize = 11,
            Foreground = color,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 5, 0)
        });
        row.Children.Add(new TextBlock
        {
            Text = $"⚙ {copy}",
            FontSize = 11,
            FontWeight = FontWeights.SemiBold,
            Foreground = Fg2,
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis
        });

        return new Border
        {
            Background = new SolidColorBrush(Color.FromArgb(192, 235, 229, 218)),
            CornerRadius = new CornerRadius(6),
            Padding = new Thickness(8, 4, 10, 4),
            Margin = new Thickness(0, 2, 0, 2),
            HorizontalAlignment = HorizontalAlignment.Left,
            MaxWidth = 520,
            Child = row
        };
    }

    private static string HumanName(string raw) =>
        string.Join(" ", raw.Split('_', StringSplitOptions.RemoveEmptyEntries)
                            .Select(w => char.ToUpperInvariant(w[0]) + w[1..]));

    // ============================================================
    // MARK: - Activity indicator (streaming presence)
    // ============================================================

    /// <summary>The "Concierge is thinking" dots: three accent dots pulsing out of
    /// phase. Pure decoration — callers decide visibility and disposal.</summary>
    public static FrameworkElement PulsingDots(double dot = 7)
    {
        var dots = new StackPanel
        {
            Orientation = System.Windows.Controls.Orientation.Horizontal,
            VerticalAlignment = VerticalAlignment.Center
        };
        for (var i = 0; i < 3; i++)
        {
            var d = new Ellipse { Width = dot, Height = dot, Fill = Accent, Opacity = 0.3 };
            d.Margin = new Thickness(i == 0 ? 0 : 3, 0, 0, 0);
            d.VerticalAlignment = VerticalAlignment.Center;
            var pulse = new System.Windows.Media.Animation.DoubleAnimation
            {
                From = 0.25,
                To = 1.0,
                Duration = TimeSpan.FromSeconds(0.55),
                AutoReverse = true,
                RepeatBehavior = System.Windows.Media.Animation.RepeatBehavior.Forever,
                BeginTime = TimeSpan.FromSeconds(i * 0.18)
            };
            d.Loaded += (_, _) => d.BeginAnimation(UIElement.OpacityProperty, pulse);
            dots.Children.Add(d);
        }
        return dots;
    }

    // ============================================================
    // MARK: - Compact assistant blocks
    // ============================================================

    /// <summary>
    /// `meetings` / `roleplays` / `jobs`: rendered as a single card
    /// with one row per element, click navigates into the native
    /// record detail view in MainWindow.
    ///
    /// Example expected JSON:
    /// {
    ///   "type": "meetings",
    ///   "elements": [
    ///     { "meeting_id": 17, "label": "DS Jun 19", "detail": "Direct Support" },
    ///     { "meeting_id": 18, "label": "FC Jun 21" }
    ///   ]
    /// }
    /// Expected UI:
    /// one rounded card with rows "DS Jun 19" ... "Direct Support"
    /// and "FC Jun 21" with no subtitle.
    /// Clicking a row should navigate with route like:
    /// meeting/17
    /// </summary>
    private static UIElement? ReferenceCard(
        JsonElement block,
        string idKey,
        string routePrefix,
        Action<string> navigate)
    {
        var stack = new StackPanel { Orientation = System.Windows.Controls.Orientation.Vertical };
        foreach (var element in Elements(block))
        {
            var label = Str(element, "label");
            var detail = Str(element, "detail") ?? Str(element, "excerpt");
            var id = Str(element, idKey) ?? Raw(element, idKey);
            if (label is null && detail is null) continue;

            var route = id is { Length: > 0 }
                ? $"{routePrefix}/{id}"
                : null;

            stack.Children.Add(CardRow(label ?? "Untitled", detail, accentTitle: route is not null,
                onClick: route is null ? null : () => navigate(route)));
        }

        return stack.Children.Count == 0 ? null : Card(stack);
    }

    /// <summary>
    /// `resources` blocks: one card with a row per item.
    ///
    /// Example expected JSON:
    /// {
    ///   "type": "resources",
    ///   "elements": [
    ///     { "title": "Setting boundaries at work/home", "description": "10:43", "url": "https://example.com/boundaries" }
    ///   ]
    /// }
    /// Expected UI:
    /// a row with the title and optional description; the title is clickable when the item has an http(s) URL
    /// (YouTube items build it from their video id).
    /// </summary>
    private static UIElement? ResourcesCard(JsonElement block)
    {
        var stack = new StackPanel { Orientation = System.Windows.Controls.Orientation.Vertical };
        foreach (var element in Elements(block))
        {
            var type = Str(element, "type") ?? "";
            var videoId = type.Contains("youtube", StringComparison.OrdinalIgnoreCase)
                ? Str(element, "youtube_video_id") ?? Str(element, "youtubeVideoId")
                : null;
            var url = videoId is { Length: > 0 }
                ? $"https://youtube.com/watch?v={videoId}"
                : Str(element, "url");
            var title = Str(element, "title") ?? url;
            if (title is null) continue;

            var link = IsWebUrl(url) ? url : null;
            stack.Children.Add(CardRow(title, Str(element, "description"), accentTitle: link is not null,
                onClick: link is null ? null : () =>
                {
                    try { Process.Start(new ProcessStartInfo(link) { UseShellExecute = true }); }
                    catch { /* invalid URL — ignore */ }
                }));
        }

        return stack.Children.Count == 0 ? null : Card(stack);
    }

    private static bool IsWebUrl(string? url) =>
        Uri.TryCreate(url, UriKind.Absolute, out var uri)
        && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps);

    /// <summary>Renders the Concierge's outgoing-plan card — the `playbook` object
    /// of a {"type":"playbook"} block — through PlaybookCardRenderer, with an optional
    /// heading above it.</summary>
    private static UIElement? PlaybookCard(JsonElement block)
    {
        if (!block.TryGetProperty("playbook", out var snapshotElement))
            return null;

        var snapshot = PlaybookCardSnapshot.FromJson(snapshotElement);
        if (snapshot is null)
            return null;

        var card = PlaybookCardRenderer.Chat(snapshot);
        var subtitle = Str(block, "heading");
        if (string.IsNullOrWhiteSpace(subtitle))
            return card;

        var stack = new StackPanel();
        // Outgoing-plan heading: a bold 14px title directly above the card.
        stack.Children.Add(new TextBlock
        {
            Text = subtitle,
            FontSize = 14,
            FontWeight = FontWeights.SemiBold,
            Foreground = Fg1,
            Margin = new Thickness(0, 2, 0, 5)
        });
        stack.Children.Add(card);
        return stack;
    }

    // ============================================================
    // MARK: - JSON helpers
    // ============================================================

    private static IEnumerable<JsonElement> Elements(JsonElement block)
    {
        if (!block.TryGetProperty("elements", out var els) || els.ValueKind != JsonValueKind.Array)
            yield break;

        foreach (var el in els.EnumerateArray())
        {
            if (el.ValueKind == JsonValueKind.Object)
                yield return el;
        }
    }

    private static Border Card(UIElement child) => new()
    {
        Background = Bg2,
        BorderBrush = Bg3,
        BorderThickness = new Thickness(1),
        CornerRadius = new CornerRadius(10),
        Padding = new Thickness(6),
        Margin = new Thickness(0, 3, 0, 3),
        MaxWidth = 460,
        HorizontalAlignment = HorizontalAlignment.Left,
        Child = child
    };

    /// <summary>
    /// When <paramref name="onClick"/> is set, renders the whole row as a button —
    /// hand cursor, a hover highlight, and <paramref name="onClick"/> fires on a
    /// left mouse-up anywhere on the row. Reference kinds route to a native record
    /// view; resources open their URL in the default handler.
    /// </summary>
    private static UIElement CardRow(string title, string? detail, bool accentTitle, Action? onClick)
    {
        var stack = new StackPanel();
        stack.Children.Add(new TextBlock
        {
            Text = title,
            FontSize = 13,
            FontWeight = FontWeights.SemiBold,
            Foreground = accentTitle ? Accent : Fg0,
            TextWrapping = TextWrapping.Wrap
        });
        if (!string.IsNullOrWhiteSpace(detail))
        {
            stack.Children.Add(new TextBlock
            {
                Text = detail,
                FontSize = 12,
                Foreground = Fg3,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 2, 0, 0)
            });
        }

        var row = new Border
        {
            Child = stack,
            Background = Brushes.Transparent,
            CornerRadius = new CornerRadius(6),
            Padding = new Thickness(8, 6, 8, 6)
        };

        if (onClick is not null)
        {
            row.Cursor = System.Windows.Input.Cursors.Hand;
            row.MouseLeftButtonUp += (_, _) => onClick();
            row.MouseEnter += (_, _) => row.Background = new SolidColorBrush(Color.FromArgb(0x60, 0xDF, 0xD8, 0xCB));
            row.MouseLeave += (_, _) => row.Background = Brushes.Transparent;
        }

        return row;
    }

    private static string? Str(JsonElement el, string name)
    {
        if (el.ValueKind != JsonValueKind.Object) return null;
        if (!el.TryGetProperty(name, out var p)) return null;
        return p.ValueKind == JsonValueKind.String ? p.GetString() : null;
    }

    /// <summary>Returns a numeric JSON field as a string id (`meeting_id` is an INTEGER, not a quoted string).</summary>
    private static string? Raw(JsonElement el, string name)
    {
        if (el.ValueKind != JsonValueKind.Object) return null;
        if (!el.TryGetProperty(name, out var p)) return null;
        return p.ValueKind == JsonValueKind.Number ? p.ToString() : null;
    }
}
