/*
 * Turns a small markdown subset into WPF elements, one source line at a time. Each line is checked
 * in a fixed order: blank, heading of up to three hashes, quote, bullet, and otherwise a plain
 * paragraph. Render adds TextBlocks and Borders straight to the panel. RenderSelectable builds the
 * same layout as a FlowDocument inside a read-only RichTextBox so the text can be selected. Both
 * send line text through AppendInlines for bold, italic and code spans, and they share frozen
 * static brushes.
 */
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;

namespace ValbeLix.App.Views;

public static class MarkdownRenderer
{
    private static readonly Brush Fg0 = Frozen(0x1A, 0x2E, 0x22);
    private static readonly Brush Fg1 = Frozen(0x2A, 0x3F, 0x32);
    private static readonly Brush Fg2 = Frozen(0x4A, 0x5E, 0x52);
    private static readonly Brush Accent = Frozen(0x1E, 0x6B, 0x42);
    private static readonly Brush CodeBg = Frozen(0xEB, 0xE5, 0xDA);
    /// <summary>
    /// "**" comes before "*" in the alternation, so "**b**" is read as bold, not as italic wrapped
    /// in stars. Every group is lazy and needs at least one character, so an unclosed marker stays
    /// literal text.
    /// </summary>
    private static readonly Regex Inline = new(
        @"\*\*(?<b>.+?)\*\*|__(?<b2>.+?)__|\*(?<i>.+?)\*|`(?<c>.+?)`",
        RegexOptions.Compiled);

    public static void Render(Panel target, string markdown, double baseSize = 14)
    {
        // The panel is cleared before the empty check, so blank input leaves the panel empty.
        target.Children.Clear();
        if (string.IsNullOrWhiteSpace(markdown))
        {
            return;
        }

        var lines = markdown.Replace("\r\n", "\n").Split('\n');

        foreach (var raw in lines)
        {
            // Only the end is trimmed, so leading whitespace survives for the bullet indent count.
            var line = raw.TrimEnd();
            if (line.Trim().Length == 0)
            {
                // Each blank line adds its own 6-unit spacer, so three blank lines leave an
                // 18-unit gap.
                target.Children.Add(new TextBlock { Height = 6 });
                continue;
            }

            // Headings.
            var h = Regex.Match(line, @"^(#{1,3})\s+(.*)$");
            if (h.Success)
            {
                // One hash adds 4, two add 2 and three add 1; with baseSize 14 that gives 18, 16
                // and 15.
                var size = baseSize + (h.Groups[1].Value.Length == 2 ? 2 : h.Groups[1].Value.Length == 1 ? 4 : 1);
                var tb = Para(size, Fg0, FontWeights.SemiBold);
                AppendInlines(tb.Inlines, h.Groups[2].Value, size, Fg0);
                tb.Margin = new Thickness(0, 8, 0, 2);
                target.Children.Add(tb);
                continue;
            }

            // Block quote.
            if (line.TrimStart().StartsWith(">"))
            {
                // All leading ">" characters are removed, so ">> nested" is drawn as a single
                // quote level.
                var content = line.TrimStart().TrimStart('>').Trim();
                var tb = Para(baseSize, Fg2, FontWeights.Normal);
                tb.FontStyle = FontStyles.Italic;
                AppendInlines(tb.Inlines, content, baseSize, Fg2);
                var quote = new Border
                {
                    BorderBrush = Accent,
                    BorderThickness = new Thickness(3, 0, 0, 0),
                    Padding = new Thickness(10, 2, 0, 2),
                    Margin = new Thickness(0, 2, 0, 2),
                    Child = tb
                };
                target.Children.Add(quote);
                continue;
            }

            // Bullet.
            var bullet = Regex.Match(line, @"^(\s*)[-*]\s+(.*)$");
            if (bullet.Success)
            {
                // Counts leading whitespace characters, and a tab counts as one: two spaces give a
                // left margin of 8 + 2 * 12 = 32.
                var indent = bullet.Groups[1].Value.Length;
                var tb = Para(baseSize, Fg1, FontWeights.Normal);
                tb.Margin = new Thickness(8 + indent * 12, 1, 0, 1);
                // The bullet glyph and two spaces go in as a plain run before the inline content.
                tb.Inlines.Add(new Run("•  "));
                AppendInlines(tb.Inlines, bullet.Groups[2].Value, baseSize, Fg1);
                target.Children.Add(tb);
                continue;
            }

            // Plain paragraph.
            var plain = Para(baseSize, Fg1, FontWeights.Normal);
            AppendInlines(plain.Inlines, line, baseSize, Fg1);
            target.Children.Add(plain);
        }
    }

    public static void RenderSelectable(Panel target, string markdown, double baseSize = 14)
    {
        target.Children.Clear();
        if (string.IsNullOrWhiteSpace(markdown))
        {
            return;
        }

        // An infinite column width keeps the FlowDocument in one column across the full width
        // instead of splitting it into columns.
        var document = new FlowDocument
        {
            PagePadding = new Thickness(0),
            ColumnWidth = double.PositiveInfinity,
            FontFamily = SystemFonts.MessageFontFamily,
            FontSize = baseSize,
            Foreground = Fg1
        };

        var lines = markdown.Replace("\r\n", "\n").Split('\n');

        foreach (var raw in lines)
        {
            var line = raw.TrimEnd();
            if (line.Trim().Length == 0)
            {
                // A tiny 3-point paragraph with no margin serves as the blank-line spacer, like
                // the 6-unit TextBlock in Render.
                document.Blocks.Add(new Paragraph { FontSize = 3, LineHeight = 3, Margin = new Thickness(0) });
                continue;
            }

            var h = Regex.Match(line, @"^(#{1,3})\s+(.*)$");
            if (h.Success)
            {
                var size = baseSize + (h.Groups[1].Value.Length == 2 ? 2 : h.Groups[1].Value.Length == 1 ? 4 : 1);
                var paragraph = SelectablePara(size, Fg0, FontWeights.SemiBold);
                paragraph.Margin = new Thickness(0, 8, 0, 2);
                AppendInlines(paragraph.Inlines, h.Groups[2].Value, size, Fg0);
                document.Blocks.Add(paragraph);
                continue;
            }

            if (line.TrimStart().StartsWith(">"))
            {
                var content = line.TrimStart().TrimStart('>').Trim();
                var paragraph = SelectablePara(baseSize, Fg2, FontWeights.Normal);
                paragraph.FontStyle = FontStyles.Italic;
                // A Paragraph can draw its own left border, so quotes need no wrapping Border
                // here.
                paragraph.BorderBrush = Accent;
                paragraph.BorderThickness = new Thickness(3, 0, 0, 0);
                paragraph.Padding = new Thickness(10, 2, 0, 2);
                paragraph.Margin = new Thickness(0, 2, 0, 2);
                AppendInlines(paragraph.Inlines, content, baseSize, Fg2);
                document.Blocks.Add(paragraph);
                continue;
            }

            var bullet = Regex.Match(line, @"^(\s*)[-*]\s+(.*)$");
            if (bullet.Success)
            {
                var indent = bullet.Groups[1].Value.Length;
                var paragraph = SelectablePara(baseSize, Fg1, FontWeights.Normal);
                paragraph.Margin = new Thickness(8 + indent * 12, 1, 0, 1);
                paragraph.Inlines.Add(new Run("•  "));
                AppendInlines(paragraph.Inlines, bullet.Groups[2].Value, baseSize, Fg1);
                document.Blocks.Add(paragraph);
                continue;
            }

            var plain = SelectablePara(baseSize, Fg1, FontWeights.Normal);
            AppendInlines(plain.Inlines, line, baseSize, Fg1);
            document.Blocks.Add(plain);
        }

        // Scrollbars are turned off so the box shows no scrollbars of its own.
        target.Children.Add(new RichTextBox(document)
        {
            IsReadOnly = true,
            IsReadOnlyCaretVisible = false,
            IsDocumentEnabled = true,
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            Padding = new Thickness(0),
            VerticalScrollBarVisibility = ScrollBarVisibility.Disabled,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            ToolTip = "Select text and press Ctrl+C to copy"
        });
    }

    private static Paragraph SelectablePara(double size, Brush color, FontWeight weight) => new()
    {
        FontSize = size,
        Foreground = color,
        FontWeight = weight,
        LineHeight = size + 6,
        Margin = new Thickness(0)
    };

    /// <summary>
    /// Margin starts at zero; headings and bullets override it after creation.
    /// </summary>
    private static TextBlock Para(double size, Brush color, FontWeight weight) => new()
    {
        FontSize = size,
        Foreground = color,
        FontWeight = weight,
        TextWrapping = TextWrapping.Wrap,
        LineHeight = size + 6,
        Margin = new Thickness(0, 0, 0, 0)
    };

    private static void AppendInlines(InlineCollection inlines, string text, double size, Brush color)
    {
        // last marks where the previous match ended; the text between matches is added as plain
        // runs. Example: "run `ls` **now**" gives "run ", a Consolas run " ls " on CodeBg, a
        // space, then a SemiBold "now".
        var last = 0;
        foreach (Match m in Inline.Matches(text))
        {
            if (m.Index > last)
            {
                inlines.Add(new Run(text[last..m.Index]));
            }

            if (m.Groups["b"].Success || m.Groups["b2"].Success)
            {
                // "**" and "__" fill different groups, so whichever one matched gives the bold
                // text.
                inlines.Add(new Run(m.Groups["b"].Success ? m.Groups["b"].Value : m.Groups["b2"].Value)
                {
                    FontWeight = FontWeights.SemiBold
                });
            }
            else if (m.Groups["i"].Success)
            {
                inlines.Add(new Run(m.Groups["i"].Value) { FontStyle = FontStyles.Italic });
            }
            else if (m.Groups["c"].Success)
            {
                // Code text is padded with a space on each side so the background reaches a little
                // past the characters.
                inlines.Add(new Run(" " + m.Groups["c"].Value + " ")
                {
                    Background = CodeBg,
                    FontFamily = new FontFamily("Consolas")
                });
            }

            last = m.Index + m.Length;
        }

        // Any text after the final match, or the whole string when nothing matched, becomes one
        // trailing run.
        if (last < text.Length)
        {
            inlines.Add(new Run(text[last..]));
        }
    }
    /// <summary>
    /// A frozen brush cannot be changed and can be shared across threads, which suits these static
    /// fields that every render reuses.
    /// </summary>
    private static SolidColorBrush Frozen(byte r, byte g, byte b)
    {
        var brush = new SolidColorBrush(Color.FromRgb(r, g, b));
        brush.Freeze();
        return brush;
    }
}
