/*
 * Builds the WPF visuals for a case interview's analysis: a five-stage flow bar with a time axis
 * and stage cards, an issue-tree diagram with an answer strip, and a hypothesis track with outcome
 * boxes. Each public builder takes a ValbeLix.Core model, an onSeek callback and a compact flag.
 * Clickable parts pass their recorded time to onSeek, and parts without a time are disabled.
 * CaseStyle, StatusWord and StatusLabel map the same status strings to the same fills, outlines
 * and words in all three views. Brushes, text and layout primitives come from PageStyle.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Shapes;
using ValbeLix.Core.Models;

namespace ValbeLix.App.Views.MeetingPage
{
    // Case shapes: statuses, a proportional flow, issue trees, hypothesis tracks.
    internal static class CaseVisuals
    {
        /// <summary>
        /// Display names for case-type keys, used only by Tags; a key not listed here is dropped
        /// rather than shown raw.
        /// </summary>
        private static readonly Dictionary<string, string> Types = new()
        {
            ["profitability"] = "Profitability", ["market_entry"] = "Market entry", ["pricing"] = "Pricing",
            ["m_and_a"] = "M&A", ["operations"] = "Operations", ["growth"] = "Growth", ["market_sizing"] = "Market sizing",
            ["private_equity"] = "Private equity", ["public_sector"] = "Public sector",
            ["new_product"] = "New product", ["product_sense"] = "Product sense",
        };

        /// <summary>
        /// Display names for industry keys, used only by Tags; unlisted keys are dropped.
        /// </summary>
        private static readonly Dictionary<string, string> Industries = new()
        {
            ["restaurants_food"] = "Restaurants", ["consumer_retail"] = "Retail", ["cpg"] = "Consumer goods",
            ["healthcare"] = "Healthcare", ["financial_services"] = "Financial services", ["software_tech"] = "Software",
            ["telecom_media"] = "Telecom and media", ["transport_logistics"] = "Transport",
            ["industrial_manufacturing"] = "Manufacturing", ["energy_utilities"] = "Energy",
            ["hospitality_leisure"] = "Hospitality", ["public_nonprofit_education"] = "Public sector",
        };

        /// <summary>
        /// Display names for interview-format keys, used only by Tags; unlisted keys are dropped.
        /// </summary>
        private static readonly Dictionary<string, string> Formats = new()
        {
            ["interviewer_led"] = "Interviewer-led", ["candidate_led"] = "Candidate-led", ["mixed"] = "Mixed lead",
        };

        /// <summary>
        /// The five stage keys CaseFlow always draws. Framework parts whose keys are not here never
        /// appear in the flow.
        /// </summary>
        private static readonly string[] Stages = { "Clarify", "Structure", "Analyze", "Math", "Recommend" };

        /// <summary>
        /// Width in device-independent pixels for blocks that get no share of the proportional
        /// space: missing, not asked, or zero time.
        /// </summary>
        private const double FixedWidth = 80;

        /// <summary>
        /// Joins the recognized fields into one line, for example "Pricing case · Retail · Mixed
        /// lead". A null or unrecognized field yields null and is filtered out. With nothing
        /// recognized the result is an empty string, which CaseFlow checks by length.
        /// </summary>
        private static string Tags(Framework fw)
        {
            string[] parts =
            {
                fw.CaseType is not null && Types.TryGetValue(fw.CaseType, out var type) ? $"{type} case" : null,
                fw.Industry is not null && Industries.TryGetValue(fw.Industry, out var industry) ? industry : null,
                fw.Format is not null && Formats.TryGetValue(fw.Format, out var format) ? format : null,
            };
            return string.Join(" · ", parts.Where(s => s is not null));
        }

        // MARK: blocks and labels

        private readonly record struct CaseStyle(Brush Fill, Brush TextColor, Brush? Dash)
        {
            /// <summary>
            /// A null or unrecognized status falls into the default arm, which matches "missing": a
            /// transparent fill with a dashed outline in the serious color. A non-null Dash is what
            /// makes CaseBox draw the outline.
            /// </summary>
            public static CaseStyle For(string? status) => status switch
            {
                "clear" => new CaseStyle(PageStyle.BgSuccess, PageStyle.FgSuccess, null),
                "partial" => new CaseStyle(PageStyle.BgModerate, PageStyle.FgModerate, null),
                "missing" => new CaseStyle(Brushes.Transparent, PageStyle.FgSerious, PageStyle.FgSerious),
                "not_asked" => new CaseStyle(PageStyle.Bg1, PageStyle.Fg3, PageStyle.BorderStrong),
                "unknown" => new CaseStyle(PageStyle.Bg2, PageStyle.Fg2, null),
                _ => new CaseStyle(Brushes.Transparent, PageStyle.FgSerious, PageStyle.FgSerious),
            };
        }

        /// <summary>
        /// "unknown" maps to an empty word, so labels and accessible names show nothing for it. Any
        /// other unrecognized status is passed through PageStyle.Nice and Capitalized.
        /// </summary>
        private static string StatusWord(string? status) => status switch
        {
            "clear" => "Clear", "partial" => "Partial", "missing" => "Missing",
            "not_asked" => "Not asked", "unknown" => "", _ => PageStyle.Capitalized(PageStyle.Nice(status)),
        };

        private static TextBlock StatusLabel(string status)
        {
            var style = CaseStyle.For(status);
            // For "unknown" this yields an empty TextBlock, because StatusWord returns "".
            return PageStyle.Text(StatusWord(status).ToUpperInvariant(), 10, style.TextColor, FontWeights.Bold);
        }

        /// <summary>
        /// Layers a rounded background, an optional dashed outline and then the content, so the
        /// content draws on top.
        /// </summary>
        private static Grid CaseBox(UIElement child, CaseStyle style, double radius = 8)
        {
            var grid = new Grid();
            grid.Children.Add(new Border { CornerRadius = new CornerRadius(radius), Background = style.Fill });
            // WPF dash lengths scale with stroke thickness, so {8/3, 2} at 1.5 gives a 4px dash
            // and a 3px gap. The outline ignores hit testing so clicks reach the enclosing button.
            if (style.Dash is not null)
                grid.Children.Add(new Rectangle
                {
                    Stroke = style.Dash, StrokeThickness = 1.5,
                    StrokeDashArray = new DoubleCollection { 8.0 / 3, 2 },
                    RadiusX = radius, RadiusY = radius, IsHitTestVisible = false,
                });
            grid.Children.Add(child);
            return grid;
        }

        /// <summary>
        /// Wraps content in a plain button that calls onSeek with the given time. With no time, the
        /// button is disabled and kept at full opacity, so it does not seek and is not drawn
        /// fainter than its neighbours.
        /// </summary>
        private static FrameworkElement Seekable(UIElement content, double? at, Action<double> onSeek)
        {
            var button = PageStyle.Plain(content, () => { if (at is { } a) onSeek(a); });
            if (at is null) { button.IsEnabled = false; button.Opacity = 1; }
            return button;
        }

        /// <summary>
        /// A one-pixel hairline that separates a visual from its notes.
        /// </summary>
        private static Border Rule() => new() { Height = 1, Background = PageStyle.Hairline };

        /// <summary>
        /// Returns null for null or empty text; callers pass that null straight into
        /// PageStyle.Stack.
        /// </summary>
        private static TextBlock? Note(string? text) => string.IsNullOrEmpty(text)
            ? null : PageStyle.Text(text!, 12, PageStyle.Fg3, null, false, false, null, true);

        /// <summary>
        /// Under 60 s it shows whole seconds, at least 1: 0.3 gives "1 s" and 42.6 gives "43 s".
        /// Otherwise it shows rounded minutes, using Math.Round's default round-half-to-even: 90 s
        /// gives "2 min" and 150 s (2.5) also gives "2 min".
        /// </summary>
        private static string Minutes(double seconds) =>
            seconds < 60 ? $"{Math.Max(1, (int)Math.Round(seconds))} s"
            : $"{(int)Math.Round(seconds / 60)} min";

        // MARK: case flow

        public static UIElement CaseFlow(Framework fw, Action<double> onSeek, bool compact)
        {
            var parts = Stages
                .Select(key => fw.Parts.FirstOrDefault(p => string.Equals(p.Key, key, StringComparison.OrdinalIgnoreCase))
                    ?? new FrameworkPart { Key = key, Name = key, Seconds = 0, Share = 0, Status = "missing" })
                .ToList();

            // Elapsed is preferred over Seconds. A block is fixed-width when the stage was not
            // assessed or has no positive time.
            bool IsFixed(FrameworkPart p) => p.Status is "missing" or "not_asked" || (p.Elapsed ?? p.Seconds ?? 0) <= 0;

            // Sort key: an explicit Order sets the running key; a part without one gets the
            // previous key plus 0.01. Orders (null, 3, null, 1, null) give 0.01, 3, 3.01, 1, 1.01,
            // so the track reads Clarify, Math, Recommend, Structure, Analyze.
            var sortKey = new Dictionary<string, double>();
            double runningKey = 0;
            foreach (var part in parts)
            {
                if (part.Order is { } n) runningKey = n; else runningKey += 0.01;
                sortKey[part.Key] = runningKey;
            }
            // OrderBy is stable, so parts with equal keys keep their Stages order.
            var ordered = parts.OrderBy(p => sortKey[p.Key]).ToList();

            // Uses the recorded case span when both ends exist and end is after start; otherwise
            // it uses the summed part times. It only scales the axis, because the blocks size
            // relative to each other.
            double total = fw.CaseStart is { } start && fw.CaseEnd is { } end && end > start
                ? end - start
                : parts.Sum(p => p.Elapsed ?? p.Seconds ?? 0);

            // Columns alternate block, 4px gap, block, so block i sits in column i*2.
            var track = new Grid { Height = 46 };
            for (int i = 0; i < ordered.Count; i++)
            {
                var part = ordered[i];
                if (i > 0) track.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(4) });
                // Proportional blocks get a star weight equal to their seconds, at least 1, and a
                // 40px minimum. For example, Analyze at 300 s and Math at 100 s split the width
                // left after fixed blocks and gaps 3:1.
                track.ColumnDefinitions.Add(IsFixed(part)
                    ? new ColumnDefinition { Width = new GridLength(FixedWidth) }
                    : new ColumnDefinition { Width = new GridLength(Math.Max(1, part.Elapsed ?? part.Seconds ?? 0), GridUnitType.Star), MinWidth = 40 });
                var block = CaseBlock(part, IsFixed(part), onSeek);
                Grid.SetColumn(block, i * 2);
                track.Children.Add(block);
            }

            // The cards below the track stay in Stages order, not the sorted track order. Compact
            // mode uses two columns instead of five.
            var grid = new UniformGrid { Columns = compact ? 2 : 5 };
            foreach (var part in parts)
            {
                var body = PageStyle.Stack(4,
                    PageStyle.Text(part.Name ?? part.Key, 13, PageStyle.Fg0, FontWeights.Bold),
                    StatusLabel(part.Status),
                    PageStyle.Text(part.Snippet ?? "", 12, PageStyle.Fg2, null, false, false, 1.4, true));
                body.Margin = new Thickness(0, 0, 12, 12);
                grid.Children.Add(body);
            }

            string tags = Tags(fw);
            // The axis gets at least 1 second, so its t / length positioning never divides by
            // zero.
            return PageStyle.Stack(14,
                PageStyle.Stack(6, track, Axis(Math.Max(1, total))),
                grid,
                Rule(),
                PageStyle.Stack(4, Note(fw.Note), tags.Length == 0 ? null : PageStyle.Text(tags, 12, PageStyle.Fg3, null, false, false, null, true)));
        }

        /// <summary>
        /// A fixed block colours its name with the status colour; a proportional block uses the
        /// primary text colour. The second line shows "Not asked" or "Missing", otherwise the time,
        /// or the status word when no time is recorded.
        /// </summary>
        private static FrameworkElement CaseBlock(FrameworkPart part, bool isFixed, Action<double> onSeek)
        {
            var style = CaseStyle.For(part.Status);
            double elapsed = part.Elapsed ?? part.Seconds ?? 0;
            var name = PageStyle.Text(part.Name ?? part.Key, 12, isFixed ? style.TextColor : PageStyle.Fg0, FontWeights.Bold);
            string text = part.Status switch
            {
                "not_asked" => "Not asked",
                "missing" => "Missing",
                _ => elapsed > 0 ? Minutes(elapsed) : StatusWord(part.Status),
            };
            var inner = PageStyle.Stack(2, name, PageStyle.Text(text, 11, style.TextColor, FontWeights.Bold));
            inner.Margin = new Thickness(8, 0, 8, 0);
            inner.VerticalAlignment = VerticalAlignment.Center;
            var grid = CaseBox(inner, style);
            // A proportional block hides its name below 92px wide, leaving only the time. Fixed
            // blocks are 80px wide but always keep their name.
            if (!isFixed)
                grid.SizeChanged += (_, e) => name.Visibility = e.NewSize.Width >= 92 ? Visibility.Visible : Visibility.Collapsed;
            // Missing and not-asked stages are never seekable, even when a time is present.
            var seek = Seekable(grid, part.Status is "missing" or "not_asked" ? null : part.At, onSeek);
            string v = StatusWord(part.Status);
            // The accessible name reads like "Math: Partial", or just the name when the status
            // word is empty.
            AutomationProperties.SetName(seek, v.Length > 0 ? $"{part.Name ?? part.Key}: {v}" : (part.Name ?? part.Key));
            return seek;
        }

        /// <summary>
        /// Tick spacing: over 1200 s uses 300 s ticks, over 480 s uses 120 s, otherwise 60 s. The
        /// labels depend on the actual width, so they are rebuilt on every size change.
        /// </summary>
        private static FrameworkElement Axis(double length)
        {
            var canvas = new Canvas { Height = 14, ClipToBounds = false };
            int step = length > 1200 ? 300 : length > 480 ? 120 : 60;
            canvas.SizeChanged += (_, e) =>
            {
                canvas.Children.Clear();
                double width = e.NewSize.Width;
                // Ticks stop 0.4 step before the end so none crowd the total label. For 900 s with
                // 120 s steps the loop runs while t < 852, giving labels 0 through 840.
                for (double t = 0; t < length - step * 0.4; t += step)
                {
                    var label = PageStyle.Mono(PageStyle.Text(PageStyle.Mmss(t), 10, PageStyle.Fg3));
                    // Tick labels are clamped to 30px from the right edge so they stay inside the
                    // canvas.
                    Canvas.SetLeft(label, Math.Min(width - 30, t / length * width));
                    canvas.Children.Add(label);
                }
                var total = PageStyle.Mono(PageStyle.Text(PageStyle.Mmss(length), 10, PageStyle.Fg1, FontWeights.Bold));
                total.Width = 60;
                total.TextAlignment = TextAlignment.Right;
                Canvas.SetLeft(total, width - 60);
                canvas.Children.Add(total);
            };
            return canvas;
        }

        // MARK: issue tree

        public static UIElement IssueTree(IssueTree tree, Action<double> onSeek, bool compact)
        {
            // Root at the left, branches to its right, the answer below the diagram.
            const double indent = 12, spineInset = 20, stubWidth = 14;
            // The root box is dark with white text, 110px wide in compact mode and 150px
            // otherwise.
            var root = new Border
            {
                Width = compact ? 110 : 150, Padding = new Thickness(10), CornerRadius = new CornerRadius(8),
                Background = PageStyle.Fg0, VerticalAlignment = VerticalAlignment.Center,
                Child = PageStyle.Stack(4,
                    PageStyle.Text(tree.Root, 13, PageStyle.White, FontWeights.Bold, false, false, null, true),
                    PageStyle.Text("Your question", 11, PageStyle.WithOpacity(PageStyle.White, 0.75), null, false, false, null, true)),
            };
            // The 12px indent is the space that NodeRow's stub, with its -12 margin, reaches back
            // across to meet the spine.
            var branches = new StackPanel { Margin = new Thickness(indent, 0, 0, 0) };
            for (int i = 0; i < tree.Nodes.Count; i++)
            {
                var view = NodeRow(tree.Nodes[i], onSeek, compact);
                if (i > 0) view.Margin = new Thickness(0, 10, 0, 0);
                branches.Children.Add(view);
            }
            // The spine is drawn under the branches and stops 20px short of the top and bottom.
            var column = new Grid { VerticalAlignment = VerticalAlignment.Center };
            column.Children.Add(VerticalLine(spineInset));
            column.Children.Add(branches);

            // Root and stub dock left, and the column fills the rest as the last child.
            var diagram = new DockPanel();
            DockPanel.SetDock(root, Dock.Left);
            diagram.Children.Add(root);
            var stub = HorizontalLine(stubWidth);
            DockPanel.SetDock(stub, Dock.Left);
            diagram.Children.Add(stub);
            diagram.Children.Add(column);

            // The answer strip appears only when the tree has an answer.
            return PageStyle.Stack(16, diagram,
                tree.Answer is { } answer ? AnswerStrip(answer, onSeek) : null,
                Rule(), Note(tree.Note));
        }

        // A 1px line, vertically centered, that takes no clicks.
        private static Rectangle HorizontalLine(double width) => new()
        {
            Width = width, Height = 1, Fill = PageStyle.BorderStrong,
            VerticalAlignment = VerticalAlignment.Center, IsHitTestVisible = false,
        };

        /// <summary>
        /// With no Height, the line stretches the height of its container less the inset at each
        /// end.
        /// </summary>
        private static Rectangle VerticalLine(double inset) => new()
        {
            Width = 1, Fill = PageStyle.BorderStrong, HorizontalAlignment = HorizontalAlignment.Left,
            Margin = new Thickness(0, inset, 0, inset), IsHitTestVisible = false,
        };

        // A branch box at the left, its leaves to the right of a spine.
        private static FrameworkElement NodeRow(IssueTreeNode node, Action<double> onSeek, bool compact)
        {
            // Null children are treated as an empty list.
            var children = node.Children ?? new List<IssueTreeNode>();
            // In wide mode the last child does not fill, so the 260px box keeps its width. In
            // compact mode the box fills the row and leaves are not drawn at all.
            var row = new DockPanel { LastChildFill = false };
            var stub = HorizontalLine(12);
            stub.Margin = new Thickness(-12, 0, 0, 0);
            DockPanel.SetDock(stub, Dock.Left);
            row.Children.Add(stub);
            var box = NodeBox(node, onSeek);
            if (!compact) box.Width = 260;
            else row.LastChildFill = true;
            DockPanel.SetDock(box, Dock.Left);
            row.Children.Add(box);
            if (children.Count > 0 && !compact)
            {
                var tail = HorizontalLine(14);
                DockPanel.SetDock(tail, Dock.Left);
                row.Children.Add(tail);
                var stack = new StackPanel();
                foreach (var leaf in children)
                {
                    // The first leaf gets no top margin; later leaves are spaced 6px apart.
                    var leafRow = new DockPanel { Margin = new Thickness(0, stack.Children.Count == 0 ? 0 : 6, 0, 0) };
                    var leafStub = HorizontalLine(10);
                    DockPanel.SetDock(leafStub, Dock.Left);
                    leafRow.Children.Add(leafStub);
                    leafRow.Children.Add(LeafBox(leaf));
                    stack.Children.Add(leafRow);
                }
                // Leaves are 28px tall, so insetting the leaf spine by 14 runs it from the first
                // leaf's centre to the last leaf's centre.
                var span = new Grid { VerticalAlignment = VerticalAlignment.Center, MinWidth = 180 };
                span.Children.Add(VerticalLine(14));
                span.Children.Add(stack);
                DockPanel.SetDock(span, Dock.Left);
                row.Children.Add(span);
            }
            return row;
        }

        /// <summary>
        /// The node's note, when present, takes the status text colour. The whole box seeks to
        /// node.At.
        /// </summary>
        private static FrameworkElement NodeBox(IssueTreeNode node, Action<double> onSeek)
        {
            var style = CaseStyle.For(node.Status);
            var inner = PageStyle.Stack(3,
                PageStyle.Text(node.Label, 13, PageStyle.Fg0, FontWeights.Bold, false, false, null, true),
                string.IsNullOrEmpty(node.Note) ? null : PageStyle.Text(node.Note!, 11, style.TextColor, null, false, false, null, true));
            inner.Margin = new Thickness(10, 8, 10, 8);
            return Seekable(CaseBox(inner, style), node.At, onSeek);
        }

        /// <summary>
        /// The status label docks right and the leaf label fills the rest. Leaves are not seekable.
        /// </summary>
        private static FrameworkElement LeafBox(IssueTreeNode leaf)
        {
            var style = CaseStyle.For(leaf.Status);
            var label = StatusLabel(leaf.Status);
            label.Margin = new Thickness(8, 0, 0, 0);
            var dock = new DockPanel { Margin = new Thickness(10, 0, 10, 0), VerticalAlignment = VerticalAlignment.Center };
            DockPanel.SetDock(label, Dock.Right);
            dock.Children.Add(label);
            dock.Children.Add(PageStyle.Text(leaf.Label, 12, PageStyle.Fg0, FontWeights.SemiBold));
            var grid = CaseBox(dock, style, 6);
            grid.Height = 28;   // the tree's leaf row height
            return grid;
        }

        // A quiet strip under the diagram.
        private static FrameworkElement AnswerStrip(IssueTreeAnswer answer, Action<double> onSeek)
        {
            var text = new TextBlock
            {
                FontFamily = PageStyle.Sans, FontSize = 13, Foreground = PageStyle.Fg1, TextWrapping = TextWrapping.Wrap,
            };
            // A period is added unless the text already ends with one.
            text.Inlines.Add(new Run(answer.Text.EndsWith('.') ? answer.Text : answer.Text + "."));
            if (answer.Branch is { } branch)
            {
                text.Inlines.Add(new Run(" It sat under "));
                text.Inlines.Add(new Bold(new Run(branch)));
                // Only an explicit false reads as unopened; null or true reads as explored.
                text.Inlines.Add(new Run(answer.Opened == false ? ", the branch you didn’t open." : ", a branch you explored."));
            }
            var label = PageStyle.Eyebrow("The answer");
            label.Margin = new Thickness(0, 2, 12, 0);
            label.VerticalAlignment = VerticalAlignment.Top;
            var dock = new DockPanel();
            DockPanel.SetDock(label, Dock.Left);
            dock.Children.Add(label);
            dock.Children.Add(text);
            var row = new Border
            {
                Child = dock, Padding = new Thickness(14, 12, 14, 12), CornerRadius = new CornerRadius(8),
                Background = PageStyle.Bg1,
            };
            // The whole strip is one seek target at answer.At.
            return Seekable(row, answer.At, onSeek);
        }

        // MARK: hypothesis track

        public static UIElement Hypothesis(HypothesisTrack track, Action<double> onSeek, bool compact)
        {
            // One row with one column per step. The Max(1) keeps the column count valid for an
            // empty list.
            var steps = new UniformGrid { Columns = Math.Max(1, track.Steps.Count), Rows = 1 };
            foreach (var step in track.Steps) steps.Children.Add(StepView(step, onSeek));

            // The connector sits 13px down, the centre of a 26px mark. Its 40px side insets keep
            // it roughly between the outer marks. It is added before the steps, so it draws behind
            // them.
            var line = new Rectangle
            {
                Height = 1, Fill = PageStyle.BorderStrong, VerticalAlignment = VerticalAlignment.Top,
                Margin = new Thickness(40, 13, 40, 0), IsHitTestVisible = false,
            };
            var canvas = new Grid();
            canvas.Children.Add(line);
            canvas.Children.Add(steps);

            UIElement? boxes = null;
            if (track.Boxes.Count > 0)
                boxes = PageStyle.Columns(track.Boxes.Select(_ => 1.0).ToArray(), 12, compact, 12, track.Boxes.Select(BoxView).ToArray());

            return PageStyle.Stack(16, canvas, boxes, Rule(), Note(track.Note));
        }

        /// <summary>
        /// A 26px circle with a glyph per status. The default arm covers "missing", null and
        /// anything unrecognized with a dashed serious-coloured circle and ×. "unknown" gets no
        /// glyph.
        /// </summary>
        private static FrameworkElement Mark(string? status)
        {
            var grid = new Grid { Width = 26, Height = 26, HorizontalAlignment = HorizontalAlignment.Center };
            Brush color;
            string glyph;
            switch (status)
            {
                case "clear":
                    grid.Children.Add(new Ellipse { Fill = PageStyle.FgSuccess });
                    color = PageStyle.White; glyph = "✓";
                    break;
                case "partial":
                    grid.Children.Add(new Ellipse { Fill = PageStyle.BgCard, Stroke = PageStyle.FgModerate, StrokeThickness = 2 });
                    color = PageStyle.FgModerate; glyph = "!";
                    break;
                case "not_asked":
                    grid.Children.Add(new Ellipse
                    {
                        Fill = PageStyle.BgCard, Stroke = PageStyle.BorderStrong, StrokeThickness = 1.5,
                        StrokeDashArray = new DoubleCollection { 2, 2 },
                    });
                    color = PageStyle.Fg3; glyph = "–";
                    break;
                case "unknown":
                    grid.Children.Add(new Ellipse { Fill = PageStyle.Bg2, Stroke = PageStyle.BorderStrong, StrokeThickness = 1.5 });
                    color = PageStyle.Fg3; glyph = "";
                    break;
                default:
                    grid.Children.Add(new Ellipse
                    {
                        Fill = PageStyle.BgCard, Stroke = PageStyle.FgSerious, StrokeThickness = 1.5,
                        StrokeDashArray = new DoubleCollection { 2, 2 },
                    });
                    color = PageStyle.FgSerious; glyph = "×";
                    break;
            }
            var glyphText = PageStyle.Text(glyph, 12, color, FontWeights.Bold);
            glyphText.HorizontalAlignment = HorizontalAlignment.Center;
            glyphText.VerticalAlignment = VerticalAlignment.Center;
            grid.Children.Add(glyphText);
            return grid;
        }

        private static FrameworkElement StepView(HypothesisStep step, Action<double> onSeek)
        {
            TextBlock Centered(TextBlock tb)
            {
                tb.HorizontalAlignment = HorizontalAlignment.Center;
                tb.TextAlignment = TextAlignment.Center;
                return tb;
            }
            // Only a status of exactly "missing" turns the note the serious colour. A step with no
            // time shows a single space, which keeps a line of text in its place.
            var view = PageStyle.Stack(5,
                Mark(step.Status),
                Centered(PageStyle.Text(step.Name ?? step.Key, 13, PageStyle.Fg0, FontWeights.Bold)),
                Centered(PageStyle.Mono(PageStyle.Text(step.At is { } t ? PageStyle.Mmss(t) : " ", 11, PageStyle.Fg3))),
                Centered(PageStyle.Text(step.Note ?? "", 12, step.Status == "missing" ? PageStyle.FgSerious : PageStyle.Fg2,
                    null, false, false, null, true)));
            view.Margin = new Thickness(2, 0, 2, 0);
            return Seekable(view, step.At, onSeek);
        }

        private static UIElement BoxView(HypothesisBox box)
        {
            // Any tone other than "good", including null, gets the moderate colours.
            bool good = box.Tone == "good";
            return new Border
            {
                Padding = new Thickness(12), CornerRadius = new CornerRadius(8),
                Background = good ? PageStyle.BgSuccess : PageStyle.BgModerate,
                Child = PageStyle.Stack(6,
                    PageStyle.Text(box.Title, 12, good ? PageStyle.FgSuccess : PageStyle.FgModerate, FontWeights.Bold, false, false, null, true),
                    PageStyle.Text(box.Text, 13, PageStyle.Fg1, null, false, false, null, true)),
            };
        }
    }
}
