/*
 * Supplies the meeting page's shared look and a set of factory methods that build WPF elements in
 * code rather than markup. Frozen brushes, font families and glyph constants are static fields,
 * initialised once and shared by every caller, and the factories fall back to them when a colour
 * or font argument is omitted. Leaf factories (text, icons, dots) feed layout helpers such as Row,
 * Stack and Columns, which adjust child margins and alignment as they add them. Every button
 * builder ends in Plain, so all buttons share one sealed template. The rest measures text, copies
 * to the clipboard, opens keyboard-aware popups and restores focus around a rebuild, which needs
 * KeepFocus called before the rebuild and its returned action run after.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using ValbeLix.Core.Models;

namespace ValbeLix.App.Views.MeetingPage;

/// <summary>
/// Colours, fonts and reusable building blocks for the meeting page.
/// </summary>
internal static class PageStyle
{
    // Semantic tokens (light).
    public static readonly SolidColorBrush Fg0 = Hex("#1A2E22");
    public static readonly SolidColorBrush Fg1 = Hex("#2A3F32");
    public static readonly SolidColorBrush Fg2 = Hex("#4A5E52");
    public static readonly SolidColorBrush Fg3 = Hex("#6B7A6E");
    public static readonly SolidColorBrush Fg4 = Hex("#8A9990");
    public static readonly SolidColorBrush Bg0 = Hex("#FBF8F2");
    public static readonly SolidColorBrush BgCard = Hex("#FFFDF8");
    public static readonly SolidColorBrush Bg1 = Hex("#F5F0E8");
    public static readonly SolidColorBrush Bg2 = Hex("#EBE5DA");
    public static readonly SolidColorBrush Bg3 = Hex("#DFD8CB");
    public static readonly SolidColorBrush Hairline = Hex("#D6D0C4");
    public static readonly SolidColorBrush BorderStrong = Hex("#C7C0B1");
    public static readonly SolidColorBrush Accent = Hex("#31C178");
    public static readonly SolidColorBrush AccentDark = Hex("#28A366");
    public static readonly SolidColorBrush FgAccent = Hex("#1E6B42");
    public static readonly SolidColorBrush BgAccent = Hex("#E0F5EB");
    /// <summary>
    /// Eight hex digits are read by ColorConverter as alpha first, then red, green and blue; the
    /// six-digit tokens are fully opaque.
    /// </summary>
    public static readonly SolidColorBrush BgAccentSoft = Hex("#1A31C178");
    public static readonly SolidColorBrush FgSuccess = Hex("#1E8A50");
    public static readonly SolidColorBrush BgSuccess = Hex("#E0F5EB");
    public static readonly SolidColorBrush FgModerate = Hex("#C4891A");
    public static readonly SolidColorBrush BgModerate = Hex("#FDF3E0");
    public static readonly SolidColorBrush FgSerious = Hex("#C94A4A");
    public static readonly SolidColorBrush BgSerious = Hex("#FDE8E8");
    public static readonly SolidColorBrush BgAgainst = Hex("#F6E3E1");
    public static readonly SolidColorBrush White = Hex("#FFFFFF");
    public static readonly SolidColorBrush Clear = Hex("#00000000");

    /// <summary>
    /// Each family string is a fallback list: WPF looks for the first face in the application's
    /// embedded Fonts folder, resolved against the pack base URI, and uses the installed face after
    /// the comma if it isn't found.
    /// </summary>
    public static readonly FontFamily Sans = new(new Uri("pack://application:,,,/"), "./Fonts/#Source Sans 3, Segoe UI");
    public static readonly FontFamily Display = new(new Uri("pack://application:,,,/"), "./Fonts/#Playfair Display, Georgia");
    /// <summary>
    /// Fluent Icons is tried first, and MDL2 Assets is used where it is not installed; the Icon
    /// constants below are code points in these faces.
    /// </summary>
    public static readonly FontFamily Icons = new("Segoe Fluent Icons, Segoe MDL2 Assets");

    // Icon glyphs (Segoe Fluent Icons code points).
    public const string IconCalendar = "\uE787";
    public const string IconPeople = "\uE716";
    public const string IconWork = "\uE821";
    public const string IconTag = "\uE8EC";
    public const string IconDocument = "\uE8A5";
    public const string IconMic = "\uE720";
    public const string IconPlay = "\uE768";
    public const string IconPause = "\uE769";
    public const string IconDelete = "\uE74D";
    public const string IconCancel = "\uE711";
    public const string IconChevronRight = "\uE76C";
    public const string IconUpDown = "\uE8CB";
    public const string IconDownload = "\uE896";
    public const double CompactWidth = 700;
    /// <summary>
    /// Built once while the class initialises and sealed, so every Plain button shares the same
    /// immutable template instead of building its own.
    /// </summary>
    private static readonly ControlTemplate PlainTemplate = BuildPlainTemplate();

    // -- Colour helpers ---------------------------------------------------------------------------------------------

    public static SolidColorBrush Hex(string hex)
    {
        // ColorConverter accepts the #RRGGBB and #AARRGGBB forms. Freezing makes the brush
        // immutable, so these static brushes can be shared by any number of elements and no caller
        // can recolour the whole page by mutating one.
        SolidColorBrush brush = new((Color)ColorConverter.ConvertFromString(hex));
        brush.Freeze();
        return brush;
    }

    public static SolidColorBrush WithOpacity(this SolidColorBrush brush, double opacity)
    {
        Color color = brush.Color;
        // Scales the colour's alpha channel instead of setting Brush.Opacity, so the result stays
        // a plain frozen colour. Example: alpha 255 at opacity 0.5 gives 127.5, which Math.Round's
        // default to-even rounding turns into 128. Opacity is expected to lie between 0 and 1.
        SolidColorBrush result = new(Color.FromArgb((byte)Math.Round(color.A * opacity), color.R, color.G, color.B));
        result.Freeze();
        return result;
    }

    /// <summary>
    /// Any verdict other than WentWell or CouldImprove falls through to the neutral colour.
    /// </summary>
    public static SolidColorBrush ColorFor(ChapterVerdict verdict) => verdict switch
    {
        ChapterVerdict.WentWell => FgSuccess,
        ChapterVerdict.CouldImprove => FgModerate,
        _ => Fg3,
    };

    /// <summary>
    /// Background tint paired with ColorFor(ChapterVerdict). It uses the same cases, and anything
    /// else falls to Bg3.
    /// </summary>
    public static SolidColorBrush TintFor(ChapterVerdict verdict) => verdict switch
    {
        ChapterVerdict.WentWell => BgSuccess,
        ChapterVerdict.CouldImprove => BgModerate,
        _ => Bg3,
    };

    /// <summary>
    /// Any verdict other than For or Against falls to the serious colour.
    /// </summary>
    public static SolidColorBrush ColorFor(MomentVerdict verdict) => verdict switch
    {
        MomentVerdict.For => FgSuccess,
        MomentVerdict.Against => FgModerate,
        _ => FgSerious,
    };

    /// <summary>
    /// Background tint paired with ColorFor(MomentVerdict). It uses the same two cases, and the
    /// fallthrough uses BgAgainst.
    /// </summary>
    public static SolidColorBrush TintFor(MomentVerdict verdict) => verdict switch
    {
        MomentVerdict.For => BgSuccess,
        MomentVerdict.Against => BgModerate,
        _ => BgAgainst,
    };

    public static string Mmss(double seconds)
    {
        // NaN and infinities become 0, the value is rounded to whole seconds and negatives clamp
        // to 0. Example: 125.6 rounds to 126, which gives "2:06". Minutes are never folded into
        // hours, so 3600 gives "60:00".
        int total = Math.Max(0, (int)Math.Round(double.IsFinite(seconds) ? seconds : 0));
        return $"{total / 60}:{total % 60:00}";
    }

    /// <summary>
    /// A null input gives an empty string. Example: "went_well" becomes "went well".
    /// </summary>
    public static string Nice(string text) => (text ?? "").Replace("_", " ");

    /// <summary>Upper-cases the first character: "positive outcome" → "Positive outcome".</summary>
    public static string Capitalized(string text)
        => string.IsNullOrEmpty(text) ? text : char.ToUpper(text[0], CultureInfo.CurrentCulture) + text[1..];

    /// <summary>
    /// Display label for a chapter verdict. Any value other than the two named ones reads
    /// "Context".
    /// </summary>
    public static string VerdictText(ChapterVerdict verdict) => verdict switch
    {
        ChapterVerdict.WentWell => "Went well",
        ChapterVerdict.CouldImprove => "Could improve",
        _ => "Context",
    };

    // -- Leaf factories ---------------------------------------------------------------------------------------------

    public static TextBlock Text(string text, double size, Brush? color = null, FontWeight? weight = null,
                                 bool display = false, bool italic = false, double? lineHeight = null, bool wrap = true)
    {
        // Uses Display only when asked, otherwise Sans, and falls back to Fg0 and normal weight
        // when color or weight are omitted.
        TextBlock tb = new()
        {
            Text = text,
            FontSize = size,
            FontFamily = display ? Display : Sans,
            Foreground = color ?? Fg0,
            FontWeight = weight ?? FontWeights.Normal,
            FontStyle = italic ? FontStyles.Italic : FontStyles.Normal,
            TextWrapping = wrap ? TextWrapping.Wrap : TextWrapping.NoWrap,
        };
        // A non-wrapping text cuts off with an ellipsis instead of overflowing its slot.
        if (!wrap)
        {
            tb.TextTrimming = TextTrimming.CharacterEllipsis;
        }
        if (lineHeight is { } lh)
        {
            // lineHeight is a multiplier of the font size, not pixels. Example: size 15 with 1.5
            // gives 22.5 px, and BlockLineHeight makes every line exactly that tall whatever the
            // glyphs are.
            tb.LineHeight = size * lh;
            tb.LineStackingStrategy = LineStackingStrategy.BlockLineHeight;
        }
        return tb;
    }

    /// <summary>A read-only TextBox that looks like Text but lets the user select and copy it.</summary>
    public static TextBox SelectableText(string text, double size, Brush color, FontWeight? weight = null, double? lineHeight = null)
    {
        // Zero border, zero padding and a transparent background make the box render like a
        // TextBlock. IsReadOnly still allows selection and copying.
        TextBox tb = new()
        {
            Text = text,
            IsReadOnly = true,
            BorderThickness = new Thickness(0),
            Background = Brushes.Transparent,
            Padding = new Thickness(0),
            TextWrapping = TextWrapping.Wrap,
            FontSize = size,
            FontFamily = Sans,
            Foreground = color,
            FontWeight = weight ?? FontWeights.Normal,
            Cursor = Cursors.IBeam,
        };
        // TextBox has no LineHeight of its own, so the TextBlock attached properties are set on it
        // with the same size-times-multiplier rule as Text.
        if (lineHeight is { } lh)
        {
            TextBlock.SetLineHeight(tb, size * lh);
            TextBlock.SetLineStackingStrategy(tb, LineStackingStrategy.BlockLineHeight);
        }
        return tb;
    }

    /// <summary>
    /// Centred vertically so a glyph lines up with text when it sits in a Row; the colour defaults
    /// to Fg2.
    /// </summary>
    public static TextBlock Icon(string glyph, double size, Brush? color = null) => new()
    {
        Text = glyph,
        FontFamily = Icons,
        FontSize = size,
        Foreground = color ?? Fg2,
        VerticalAlignment = VerticalAlignment.Center,
    };

    /// <summary>
    /// Upper-cased with the current culture, bold, and in Fg3 unless a colour is given.
    /// </summary>
    public static TextBlock Eyebrow(string text, Brush? color = null, double size = 11) => new()
    {
        Text = text.ToUpper(CultureInfo.CurrentCulture),
        FontFamily = Sans,
        FontSize = size,
        FontWeight = FontWeights.Bold,
        Foreground = color ?? Fg3,
    };

    /// <summary>
    /// Tabular numerals give every digit the same width, so a time label doesn't shift sideways as
    /// its digits change. The same TextBlock is returned so the call can wrap a Text(...) inline.
    /// </summary>
    public static TextBlock Mono(TextBlock tb)
    {
        Typography.SetNumeralAlignment(tb, FontNumeralAlignment.Tabular);
        return tb;
    }

    /// <summary>
    /// Rounded container with BgCard fill and a Hairline stroke unless fill or stroke are passed.
    /// </summary>
    public static Border Card(UIElement child, Thickness padding, double radius = 16,
                              Brush? stroke = null, double strokeWidth = 1, Brush? fill = null) => new()
    {
        Child = child,
        Padding = padding,
        CornerRadius = new CornerRadius(radius),
        Background = fill ?? BgCard,
        BorderBrush = stroke ?? Hairline,
        BorderThickness = new Thickness(strokeWidth),
    };

    /// <summary>
    /// Direction 270 casts the shadow straight down, with no sideways offset.
    /// </summary>
    public static DropShadowEffect Shadow(double opacity = 0.07, double blur = 30, double depth = 10) => new()
    {
        Color = Colors.Black,
        Opacity = opacity,
        BlurRadius = blur,
        ShadowDepth = depth,
        Direction = 270,
    };

    /// <summary>Wraps <paramref name="content"/> in a Grid whose extra Border (a copy of the content's
    /// shape, filled with a card colour) carries the drop shadow. Returns the wrapper (place it where the
    /// content was) and the shadow-casting border, which the caller can fade via its effect's Opacity to
    /// sync with a hover animation.</summary>
    public static (Grid Wrapper, Border Shadow) ShadowBehind(Border content, DropShadowEffect shadow)
    {
        // The wrapper takes the content's margin and alignment so it lands where the content would
        // have been laid out.
        Grid wrapper = new()
        {
            Margin = content.Margin,
            HorizontalAlignment = content.HorizontalAlignment,
            VerticalAlignment = content.VerticalAlignment,
        };
        // The content's margin is zeroed so the content and the shadow border fill the same grid
        // cell and overlap exactly.
        content.Margin = new Thickness(0);
        // Copies the content's shape and size. If Width or Height are unset (NaN), both stretch in
        // the same cell, and hit testing is off so clicks pass to the content. Keeping the effect
        // on this sibling leaves the content itself rendered without the effect.
        Border casting = new()
        {
            CornerRadius = content.CornerRadius,
            Background = content.Background ?? BgCard,
            Effect = shadow,
            Width = content.Width,
            Height = content.Height,
            IsHitTestVisible = false,
        };
        // Added first, so it is drawn underneath the content. The content must have no parent yet,
        // or the Add throws.
        wrapper.Children.Add(casting);
        wrapper.Children.Add(content);
        return (wrapper, casting);
    }

    /// <summary>
    /// Draws only a one-pixel top edge, used as a hairline separator, with padding between the rule
    /// and the child.
    /// </summary>
    public static Border TopRule(UIElement child, double paddingTop = 24, Brush? color = null) => new()
    {
        Child = child,
        BorderBrush = color ?? Hairline,
        BorderThickness = new Thickness(0, 1, 0, 0),
        Padding = new Thickness(0, paddingTop, 0, 0),
    };

    /// <summary>
    /// Filled circle, centred vertically for use inside a Row.
    /// </summary>
    public static Ellipse Dot(Brush color, double size = 8) => new()
    {
        Width = size,
        Height = size,
        Fill = color,
        VerticalAlignment = VerticalAlignment.Center,
    };

    /// <summary>
    /// Unlike Stack, Row does not skip null children.
    /// </summary>
    public static StackPanel Row(double spacing, params UIElement[] children)
    {
        StackPanel panel = new() { Orientation = Orientation.Horizontal };
        for (int i = 0; i < children.Length; i++)
        {
            // Every child after the first gets its left margin replaced by spacing; the other
            // sides are kept. Example: spacing 6 over three children gives gaps of 6 before the
            // second and third.
            if (children[i] is FrameworkElement fe && i > 0)
            {
                fe.Margin = new Thickness(spacing, fe.Margin.Top, fe.Margin.Right, fe.Margin.Bottom);
            }
            // All element children are centred vertically, including the first.
            if (children[i] is FrameworkElement aligned)
            {
                aligned.VerticalAlignment = VerticalAlignment.Center;
            }
            panel.Children.Add(children[i]);
        }
        return panel;
    }

    /// <summary>
    /// Vertical counterpart of Row, except the spacing is added to a child's existing top margin
    /// instead of replacing it.
    /// </summary>
    public static StackPanel Stack(double spacing, params UIElement[] children)
    {
        StackPanel panel = new();
        bool first = true;
        foreach (UIElement child in children)
        {
            // Null children are skipped and don't count as the first, so callers can pass
            // conditional elements. Example: [null, A, B] with spacing 12 leaves A untouched and
            // adds 12 above B.
            if (child == null)
            {
                continue;
            }
            if (!first && child is FrameworkElement fe)
            {
                fe.Margin = new Thickness(fe.Margin.Left, fe.Margin.Top + spacing, fe.Margin.Right, fe.Margin.Bottom);
            }
            panel.Children.Add(child);
            first = false;
        }
        return panel;
    }

    /// <summary>
    /// Items wrap onto new lines when the row runs out of width.
    /// </summary>
    public static WrapPanel Flow(double spacing, double lineSpacing, params UIElement[] items)
    {
        WrapPanel panel = new() { Orientation = Orientation.Horizontal };
        foreach (UIElement item in items)
        {
            if (item is FrameworkElement fe)
            {
                // Each item's margin is overwritten with right and bottom spacing only, so a gap
                // also follows the last item on each line and the last line.
                fe.Margin = new Thickness(0, 0, spacing, lineSpacing);
                fe.VerticalAlignment = VerticalAlignment.Center;
            }
            panel.Children.Add(item);
        }
        return panel;
    }

    /// <summary>Star-sized columns separated by <paramref name="spacing"/> that collapse to a vertical <see cref="Stack"/> when
    /// <paramref name="stacked"/>.</summary>
    public static Panel Columns(double[] fractions, double spacing, bool stacked, double stackSpacing, params UIElement[] children)
    {
        // In stacked mode the fractions and spacing are ignored, and nulls are skipped as in
        // Stack.
        if (stacked)
        {
            return Stack(stackSpacing, children);
        }
        Grid grid = new();
        for (int i = 0; i < children.Length; i++)
        {
            // Each child after the first is preceded by a fixed-width gutter column, so children
            // sit in the even columns.
            if (i > 0)
            {
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(spacing) });
            }
            // Missing fractions default to 1*. Example: three children with fractions [2, 1] and
            // spacing 16 give columns 2*, 16, 1*, 16, 1*, with the children at columns 0, 2 and 4.
            double f = i < fractions.Length ? fractions[i] : 1;
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(f, GridUnitType.Star) });
            if (children[i] is FrameworkElement fe)
            {
                fe.VerticalAlignment = VerticalAlignment.Top;
            }
            // Column index i*2 skips the gutter columns added before each child.
            Grid.SetColumn(children[i], i * 2);
            grid.Children.Add(children[i]);
        }
        return grid;
    }

    // -- Buttons ----------------------------------------------------------------------------------------------------

    /// <summary>Borderless clickable container — content + hand cursor + no chrome. The template keeps no press
    /// effect and dims the control while it is disabled. The click is marked handled before <paramref name="onClick"/> runs.</summary>
    public static Button Plain(UIElement content, Action onClick, string? tooltip = null)
    {
        // Content alignment stretches so the content fills the button. The shared template ignores
        // Button.Background, so the transparent value here has no visual effect.
        Button b = new()
        {
            Content = content,
            Cursor = Cursors.Hand,
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            Padding = new Thickness(0),
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            VerticalContentAlignment = VerticalAlignment.Stretch,
            Template = PlainTemplate,
        };
        // The tooltip also becomes the automation name, so screen readers announce the same label.
        if (tooltip != null)
        {
            b.ToolTip = tooltip;
            AutomationProperties.SetName(b, tooltip);
        }
        // Click is a bubbling routed event. Marking it handled first keeps an enclosing Plain
        // button from also running its own action for the same click.
        b.Click += (_, e) => { e.Handled = true; onClick(); };
        return b;
    }

    /// <summary>
    /// Builds the chrome-free template: a Border holding a ContentPresenter, with padding and
    /// content alignment bound to the templated Button.
    /// </summary>
    private static ControlTemplate BuildPlainTemplate()
    {
        ControlTemplate t = new(typeof(Button));
        FrameworkElementFactory presenter = new(typeof(ContentPresenter));
        presenter.SetValue(FrameworkElement.HorizontalAlignmentProperty, new TemplateBindingExtension(Control.HorizontalContentAlignmentProperty));
        presenter.SetValue(FrameworkElement.VerticalAlignmentProperty, new TemplateBindingExtension(Control.VerticalContentAlignmentProperty));
        FrameworkElementFactory surface = new(typeof(Border));
        // A transparent (not null) background makes the whole surface, gaps included,
        // hit-testable, so clicks between child elements still reach the button.
        surface.SetValue(Border.BackgroundProperty, Brushes.Transparent);
        surface.SetValue(Border.PaddingProperty, new TemplateBindingExtension(Control.PaddingProperty));
        surface.AppendChild(presenter);
        t.VisualTree = surface;
        // The only trigger. While IsEnabled is false the whole button drops to 45% opacity; there
        // are no hover or pressed states.
        Trigger disabled = new() { Property = UIElement.IsEnabledProperty, Value = false };
        disabled.Setters.Add(new Setter(UIElement.OpacityProperty, 0.45));
        t.Triggers.Add(disabled);
        // Sealing makes the template immutable so one instance can serve every button.
        t.Seal();
        return t;
    }

    /// <summary>
    /// Neutral outlined pill. It gets a hover stroke from Pill because a stroke is always passed,
    /// Hairline by default.
    /// </summary>
    public static Button OutlinePill(string label, Action onClick, double height = 32, double hPad = 14,
                                     double fontSize = 13, FontWeight? weight = null, Brush? foreground = null, Brush? stroke = null,
                                     string? tooltip = null)
    {
        TextBlock inner = Text(label, fontSize, foreground ?? Fg2, weight ?? FontWeights.SemiBold, wrap: false);
        inner.VerticalAlignment = VerticalAlignment.Center;
        return Pill(inner, onClick, height, hPad, BgCard, stroke ?? Hairline, null, tooltip);
    }

    /// <summary>
    /// Solid pill with white bold text and no stroke, so Pill adds no hover handlers.
    /// </summary>
    public static Button FilledPill(string label, Action onClick, Brush? fill = null, double height = 32, double hPad = 14,
                                    double fontSize = 13, bool shadow = true, string? tooltip = null)
    {
        TextBlock inner = Text(label, fontSize, White, FontWeights.Bold, wrap: false);
        inner.VerticalAlignment = VerticalAlignment.Center;
        Button pill = Pill(inner, onClick, height, hPad, fill ?? Accent, null, null, tooltip);
        // The shadow is always tinted with the Accent colour, even when a different fill is
        // passed.
        if (shadow && pill.Content is Border border)
        {
            pill.Content = null;   // detach before a shadow wrapper takes ownership of it
            // Shadow behind the fill, tinted accent:
            pill.Content = ShadowBehind(border, new DropShadowEffect
            {
                Color = Accent.Color, Opacity = 0.28, BlurRadius = 26, ShadowDepth = 10, Direction = 270,
            }).Wrapper;
        }
        return pill;
    }

    /// <summary>Pill = a clickable capsule with the given height, padding, fill and optional stroke; a stroked pill
    /// switches its stroke to <paramref name="hoverStroke"/> (or BorderStrong) while the mouse is over it.</summary>
    public static Button Pill(UIElement content, Action onClick, double height, double hPad,
                              Brush fill, Brush? stroke, Brush? hoverStroke, string? tooltip = null)
    {
        // Horizontal padding only; a corner radius of half the height gives fully round ends.
        // Example: height 32 gives radius 16.
        Border surface = new()
        {
            Child = content,
            Height = height,
            Padding = new Thickness(hPad, 0, hPad, 0),
            CornerRadius = new CornerRadius(height / 2),
            Background = fill,
            BorderBrush = stroke ?? Brushes.Transparent,
            BorderThickness = new Thickness(stroke != null ? 1 : 0),
        };
        // Left alignment lets the button size to its content instead of stretching across its
        // parent.
        Button button = Plain(surface, onClick, tooltip);
        button.HorizontalAlignment = HorizontalAlignment.Left;
        button.VerticalAlignment = VerticalAlignment.Center;
        // Hover handlers are attached only for stroked pills. MouseLeave restores the original
        // stroke, not the hover one.
        if (stroke != null)
        {
            button.MouseEnter += (_, _) => surface.BorderBrush = hoverStroke ?? BorderStrong;
            button.MouseLeave += (_, _) => surface.BorderBrush = stroke;
        }
        return button;
    }

    /// <summary>Outlined action pill reading "Listen at" followed by the mm:ss time in tabular digits.</summary>
    public static Button ListenAt(double time, Action onClick) => Pill(
        Row(6, Text("Listen at", 13, Fg0, FontWeights.Bold, wrap: false), Mono(Text(Mmss(time), 13, Fg0, FontWeights.Bold, wrap: false))),
        onClick, 32, 14, BgCard, BorderStrong, Fg3);

    /// <summary>A 30px round button with a ×, labelled "Collapse".</summary>
    public static Button RoundClose(Action onClick)
    {
        // Fixed 30 px circle: a radius of 15 on a 30 px square makes it round.
        Border surface = new()
        {
            Width = 30,
            Height = 30,
            CornerRadius = new CornerRadius(15),
            Background = BgCard,
            BorderBrush = Hairline,
            BorderThickness = new Thickness(1),
            Child = new TextBlock
            {
                Text = "×",
                FontFamily = Sans,
                FontSize = 17,
                Foreground = Fg2,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, -2, 0, 0),
            },
        };
        // The "Collapse" label becomes both tooltip and automation name through Plain.
        return Plain(surface, onClick, "Collapse");
    }

    /// <summary>Circular play/pause button — the icon follows <paramref name="playing"/>;
    /// <paramref name="disabled"/> renders the inert standby look and disables the button.</summary>
    public static (Button button, TextBlock icon, Border surface) RoundPlay(
        bool playing, Action onClick, double size = 36, double iconSize = 14,
        Brush? fill = null, Brush? foreground = null, Brush? stroke = null, bool disabled = false)
    {
        // When disabled, the icon colour and background ignore the caller's foreground and fill in
        // favour of Fg3 on Bg3; the stroke is still applied.
        TextBlock icon = Icon(playing ? IconPause : IconPlay, iconSize, disabled ? Fg3 : (foreground ?? White));
        icon.HorizontalAlignment = HorizontalAlignment.Center;
        // The icon and surface are returned with the button so a caller can swap the glyph or
        // colours later without rebuilding it.
        Border surface = new()
        {
            Width = size,
            Height = size,
            CornerRadius = new CornerRadius(size / 2),
            Background = disabled ? Bg3 : (fill ?? Fg0),
            Child = icon,
            BorderBrush = stroke ?? Brushes.Transparent,
            BorderThickness = new Thickness(stroke != null ? 1 : 0),
        };
        Button button = Plain(surface, onClick);
        // Disabling also triggers the template's 45% opacity on top of the standby colours.
        button.IsEnabled = !disabled;
        button.HorizontalAlignment = HorizontalAlignment.Center;
        return (button, icon, surface);
    }

    /// <summary>Small verdict-toned capsule ("Went well").</summary>
    public static Border VerdictPill(string text, Brush fill, Brush? foreground = null) => new()
    {
        Height = 28,
        Padding = new Thickness(13, 0, 13, 0),
        CornerRadius = new CornerRadius(14),
        Background = fill,
        VerticalAlignment = VerticalAlignment.Center,
        Child = new TextBlock
        {
            Text = text,
            FontFamily = Sans,
            FontSize = 13,
            FontWeight = FontWeights.Bold,
            Foreground = foreground ?? White,
            VerticalAlignment = VerticalAlignment.Center,
        },
    };

    /// <summary>"▸ summary" disclosure: a header button that toggles its content, shown below it when open.
    /// With <paramref name="topRule"/> false there's no hairline rule above the header; with
    /// <paramref name="indent"/> the content lines up under the summary text rather than the arrow.</summary>
    public static Border Disclosure(string summary, bool isOpen, Action onToggle, Func<UIElement> content, bool topRule = true, bool indent = false)
    {
        // The arrow glyph reflects isOpen as passed in. The header does not flip itself; onToggle
        // has to cause a rebuild with the new state.
        StackPanel head = Row(6,
            Text(isOpen ? "▾" : "▸", 11, Fg3, wrap: false),
            Text(summary, 13, Fg3, wrap: false));
        StackPanel block = new();
        Button toggle = Plain(head, onToggle);
        toggle.HorizontalAlignment = HorizontalAlignment.Left;
        block.Children.Add(toggle);
        // content is a factory and runs only when the disclosure is open, so a closed one never
        // builds its body.
        if (isOpen)
        {
            UIElement body = content();
            if (body is FrameworkElement fe)
            {
                // Any margin the body already had is replaced: 6 px above and, with indent, 17 px
                // on the left.
                fe.Margin = new Thickness(indent ? 17 : 0, 6, 0, 0);
            }
            block.Children.Add(body);
        }
        // Without the rule, a plain Border still wraps the block so the return type is the same
        // either way.
        return topRule ? TopRule(block, 6) : new Border { Child = block };
    }

    /// <summary>
    /// Accent-tinted callout with an eyebrow label above wrapped text at 1.5 line height.
    /// </summary>
    public static Border TryBox(string eyebrow, string text, double textSize = 18, Thickness? padding = null, double radius = 14) => new()
    {
        Background = BgAccent,
        CornerRadius = new CornerRadius(radius),
        Padding = padding ?? new Thickness(26, 22, 26, 22),
        Child = Stack(12, Eyebrow(eyebrow, FgAccent, 12), Text(text, textSize, Fg0, FontWeights.Medium, lineHeight: 1.5, wrap: true)),
    };

    /// <summary>
    /// The whole list is inset 10 px from the left, and an empty sequence yields an empty panel.
    /// </summary>
    public static StackPanel Bullets(IEnumerable<string> items, double size = 15, double lineHeight = 1.55, Brush? color = null, double gap = 6)
    {
        StackPanel panel = new() { Margin = new Thickness(10, 0, 0, 0) };
        bool first = true;
        foreach (string item in items)
        {
            // Each row after the first is pushed down by gap.
            Grid row = new()
            {
                Margin = new Thickness(0, first ? 0 : gap, 0, 0),
            };
            // An auto-width bullet column and a star-width body column make wrapped lines hang
            // under the text, not under the bullet.
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            row.ColumnDefinitions.Add(new ColumnDefinition());
            TextBlock dot = Text("•", size, Fg3);
            dot.Margin = new Thickness(0, 0, 8, 0);
            row.Children.Add(dot);
            TextBlock body = Text(item, size, color ?? Fg1, lineHeight: lineHeight);
            Grid.SetColumn(body, 1);
            row.Children.Add(body);
            panel.Children.Add(row);
            first = false;
        }
        return panel;
    }

    /// <summary>Tinted rounded square with an icon glyph.</summary>
    public static Border IconTile(string glyph, double size = 36, double iconSize = 17) => new()
    {
        Width = size,
        Height = size,
        CornerRadius = new CornerRadius(10),
        Background = BgAccent,
        VerticalAlignment = VerticalAlignment.Center,
        Child = new TextBlock
        {
            Text = glyph,
            FontFamily = Icons,
            FontSize = iconSize,
            Foreground = FgAccent,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        },
    };

    /// <summary>Places <paramref name="content"/> right of a spine: a 32px circle in <paramref name="color"/> holding
    /// <paramref name="marker"/>, over a thin vertical line of the same colour faded to <paramref name="lineOpacity"/>.</summary>
    public static Grid WithSpine(UIElement content, Brush color, UIElement marker, double lineOpacity = 0.35)
    {
        // The grid's height comes from the content column, and the spine stretches to match it.
        Grid grid = new();
        // A 56 px first column holds the 32 px spine aligned left, leaving the rest as a gap
        // before the content.
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(56) });
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        // Two rows: a fixed 40 px row for the marker circle, then a star row whose line fills
        // whatever height the content adds.
        Grid spine = new()
        {
            Width = 32,
            HorizontalAlignment = HorizontalAlignment.Left,
            RowDefinitions =
            {
                new RowDefinition { Height = new GridLength(40) },
                new RowDefinition(),
            },
            Children =
            {
                new Border
                {
                    // A radius of half the 32 px size makes the marker round; it sits at the top
                    // of its 40 px row.
                    Width = 32, Height = 32, CornerRadius = new CornerRadius(16), Background = color,
                    VerticalAlignment = VerticalAlignment.Top,
                    Child = marker,
                },
                new Rectangle
                {
                    Width = 2, Fill = color, RadiusX = 1, RadiusY = 1, Opacity = lineOpacity,
                    HorizontalAlignment = HorizontalAlignment.Center,
                },
            },
        };
        Grid.SetRow(spine.Children[1], 1);   // line filler spans the card's height
        grid.Children.Add(spine);
        Grid.SetColumn(content, 1);
        grid.Children.Add(content);
        return grid;
    }

    // -- Clipboard + overflow ---------------------------------------------------------------------------------------

    public static void Copy(string text)
    {
        // Every exception is swallowed, so a failed copy does nothing and nothing is reported to
        // the caller.
        try { Clipboard.SetText(text); } catch { /* ignore a busy clipboard */ }
    }

    /// <summary>Width of <paramref name="text"/> on one line in the Sans face at the given size and weight.</summary>
    public static double TextWidth(string text, double size, FontWeight weight, Visual? visual = null)
    {
        // Without a visual, one pixel per DIP is assumed, so measurements match 100% scaling.
        double ppd = visual != null ? VisualTreeHelper.GetDpi(visual).PixelsPerDip : 1;
        FormattedText run = new(text, CultureInfo.CurrentCulture, FlowDirection.LeftToRight,
                                new Typeface(Sans, FontStyles.Normal, weight, FontStretches.Normal), size, Fg0, ppd);
        // Trailing spaces count toward the width. The Fg0 brush only satisfies FormattedText's
        // constructor; colour does not affect measurement.
        return run.WidthIncludingTrailingWhitespace;
    }

    /// <summary>True if <paramref name="text"/> wraps within <paramref name="width"/> px: its longest single word fits
    /// and the wrapped text is no taller than 38 px.</summary>
    public static bool Fits(string text, double width, FontWeight weight, double size = 13, Visual? visual = null)
    {
        // A zero or negative width, or null or empty text, never fits.
        if (width <= 0 || string.IsNullOrEmpty(text))
        {
            return false;
        }
        // First the widest space-separated word must fit, with 0.5 px of slack for rounding. Text
        // made only of spaces has no words, so DefaultIfEmpty(0) lets it pass this step. Example:
        // a 120 px word in a 100 px width fails here.
        if (text.Split(' ', StringSplitOptions.RemoveEmptyEntries).Select(w => TextWidth(w, size, weight, visual)).DefaultIfEmpty(0).Max() > width + 0.5)
        {
            return false;
        }
        // Then the whole text is laid out with wrapping at the given width and its total height is
        // measured.
        double ppd = visual != null ? VisualTreeHelper.GetDpi(visual).PixelsPerDip : 1;
        FormattedText check = new(text, CultureInfo.CurrentCulture, FlowDirection.LeftToRight,
                                  new Typeface(Sans, FontStyles.Normal, weight, FontStretches.Normal), size, Fg0, ppd) { MaxTextWidth = width };
        return check.Height <= 38;
    }

    // -- Popup behaviour --------------------------------------------------------------------------------------------

    /// <summary>Popup placed below <paramref name="target"/> with a padded host around <paramref name="child"/>.
    /// It closes on an outside click or on Escape (which hands focus back to the target), Tab cycles inside it,
    /// and focus moves to its first control once it has opened.</summary>
    public static Popup PopupUnder(UIElement target, UIElement child)
    {
        // The 12 px padding keeps the child off the popup's edges.
        Border host = new() { Child = child, Padding = new Thickness(12) };
        // Cycle mode keeps Tab and Ctrl+Tab moving within the popup instead of leaving it for the
        // page underneath.
        KeyboardNavigation.SetTabNavigation(host, KeyboardNavigationMode.Cycle);
        KeyboardNavigation.SetControlTabNavigation(host, KeyboardNavigationMode.Cycle);
        // StaysOpen false lets an outside click close the popup. AllowsTransparency is required
        // for the Fade animation to take effect.
        Popup popup = new()
        {
            PlacementTarget = target,
            Placement = PlacementMode.Bottom,
            StaysOpen = false,
            AllowsTransparency = true,
            PopupAnimation = PopupAnimation.Fade,
            VerticalOffset = 6,
            Child = host,
        };
        // The Preview event is tunnelling, so the host sees Escape before any child control inside
        // it.
        host.PreviewKeyDown += (_, e) =>
        {
            if (e.Key != Key.Escape)
            {
                return;
            }
            // Marked handled so the key doesn't also reach other handlers after the popup closes.
            e.Handled = true;
            popup.IsOpen = false;
            // Null-conditional because PlacementTarget is a public property that may be cleared
            // after creation.
            popup.PlacementTarget?.Focus();
        };
        // Deferred to Loaded priority so the popup's content is laid out and focusable before
        // focus moves. The IsOpen check covers a popup that closed before the callback ran.
        popup.Opened += (_, _) => host.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Loaded, () =>
        {
            if (popup.IsOpen)
            {
                // Moves focus to the first focusable element inside the host.
                host.MoveFocus(new TraversalRequest(FocusNavigationDirection.First));
            }
        });
        return popup;
    }

    /// <summary>Rebuilding part of the page can drop keyboard focus from a button under <paramref name="root"/>.
    /// Call this before the rebuild and run the returned action after it: when focus was on a button, it refocuses
    /// the button at the same position on a later Loaded-priority turn, unless focus is already back inside the root
    /// or a text box holds it. No-op when focus wasn't on a button.</summary>
    public static Action KeepFocus(UIElement root)
    {
        // Must run before the rebuild: once the old elements are removed, the focused element can
        // no longer be located by position.
        if (!root.IsKeyboardFocusWithin || Keyboard.FocusedElement is not DependencyObject focused)
        {
            return () => { };
        }
        // The index is a position in the list of focusable, visible buttons and text boxes, not
        // among buttons alone, so a focused text box also gets one.
        int index = Buttons(root).FindIndex(b => ReferenceEquals(b, focused));
        if (index < 0)
        {
            return () => { };
        }
        // Restoration waits for a Loaded-priority dispatcher turn so the rebuilt controls exist
        // and report IsVisible before the list is gathered again.
        return () => root.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Loaded, () =>
        {
            // Focus is already back inside the root: nothing to restore.
            if (root.IsKeyboardFocusWithin)
            {
                return;
            }
            // The list is rebuilt from the new tree; the old controls have been removed.
            List<Control> live = Buttons(root);
            if (live.Count > 0 && Keyboard.FocusedElement is not TextBox)
            {
                // The index is clamped to the last control. Example: focus was at index 4 and the
                // rebuild leaves 3 controls, so index 2 gets focus.
                live[Math.Min(index, live.Count - 1)].Focus();
            }
        });
    }

    /// <summary>Focusable, visible buttons and text boxes under <paramref name="root"/> in logical-tree order.</summary>
    private static List<Control> Buttons(DependencyObject root)
    {
        // Depth-first pre-order walk, so a control comes before anything nested inside it.
        List<Control> result = [];
        void Walk(DependencyObject node)
        {
            foreach (object child in LogicalTreeHelper.GetChildren(node))
            {
                // GetChildren can yield plain objects such as string content, which have no
                // children to visit.
                if (child is not DependencyObject d)
                {
                    continue;
                }
                // IsVisible is false for collapsed or not-yet-rendered elements, so hidden
                // controls never become focus targets.
                if (d is ButtonBase { Focusable: true, IsVisible: true } or TextBox { Focusable: true, IsVisible: true })
                {
                    result.Add((Control)d);
                }
                // The walk descends into matched controls too and covers only the logical tree;
                // elements created by templates are not visited.
                Walk(d);
            }
        }
        Walk(root);
        return result;
    }
}
