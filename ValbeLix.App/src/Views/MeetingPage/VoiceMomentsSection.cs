/*
 * Renders a meeting's voice analysis as a waveform card with a pin and tint per moment, a
 * clickable row per moment, and an expanded card for the selected moment. When no analysis is
 * available, it shows a status card over placeholder bars instead. Rebuild throws away and
 * recreates the whole visual tree from the analysis and the owner's current selection, and records
 * the play controls and playhead it creates along the way. Tick then restyles only those recorded
 * pieces from the shared playback state, so it can run often without rebuilding anything.
 * Selection lives with the owner and is read and changed only through the two callbacks.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using ValbeLix.Core.Models;
using static ValbeLix.App.Views.MeetingPage.PageStyle;

namespace ValbeLix.App.Views.MeetingPage;

/// <summary>
/// The voice section of the meeting page: a waveform with a pin per moment,
/// a row per moment you can hear again, and the selected moment's card.
/// Drives the shared playback, hosts none of it.
/// </summary>
internal sealed class VoiceMomentsSection : ContentControl
{
    private readonly MeetingAnalysis _analysis;
    private readonly MeetingPagePlayback _playback;
    private readonly bool _isRunning;
    private readonly Action? _onRetry;
    /// <summary>
    /// Selection is owned outside this class. Rebuild and Tick read it through this callback each
    /// time, and a null result means no moment is open.
    /// </summary>
    private readonly Func<int?> _selected;
    private readonly Action<int?> _select;
    /// <summary>
    /// Chooses between stacked and side-by-side voice panels and sets the width of the row
    /// timestamps. Changing it goes through SetCompact.
    /// </summary>
    private bool _compact;
    /// <summary>
    /// A single flag shared by every moment. The listener disclosure therefore stays open or closed
    /// when another moment is selected, and survives rebuilds.
    /// </summary>
    private bool _heardOpen;

    private VoiceAnalysisDoc? Voice => _analysis.Voice;
    /// <summary>
    /// An empty list when there is no voice document, so the loops and the pin layout simply do
    /// nothing.
    /// </summary>
    private List<VoiceMarker> Markers => Voice?.Markers ?? [];
    private double Total => _analysis.TimelineDuration;

    // Row play controls, keyed by moment index, plus the selected card's.
    private readonly List<(int Index, TextBlock Icon, Border Disc, Border Ring)> _rowButtons = [];
    private (TextBlock Icon, TextBlock Label, Border Disc)? _cardButton;
    /// <summary>
    /// The waveform canvas and the playhead placed on it. Both are set only once the canvas has
    /// been drawn at a real width, so Tick skips the playhead until then.
    /// </summary>
    private Canvas? _playheadHost;
    private FrameworkElement? _playhead;

    public VoiceMomentsSection(MeetingAnalysis analysis, MeetingPagePlayback playback, bool isRunning, Action onRetry,
        Func<int?> selected, Action<int?> select, bool compact)
    {
        _analysis = analysis; _playback = playback; _isRunning = isRunning; _onRetry = onRetry;
        _selected = selected; _select = select; _compact = compact;
        Focusable = false;
        // Builds the content at once, so the control is usable before any call to SetCompact or
        // Tick.
        Rebuild();
    }

    public void SetCompact(bool compact)
    {
        // Skipping an unchanged value avoids a full rebuild on every layout pass that reports the
        // same mode.
        if (compact == _compact) return;
        _compact = compact;
        Rebuild();
    }

    public void Rebuild()
    {
        // The returned action is captured before the old tree is discarded and is invoked after
        // the new content is in place.
        var keep = KeepFocus(this);
        // The old controls are about to be detached. Without this clear, Tick would keep restyling
        // controls that are no longer shown, and new rows would be appended after stale ones.
        _rowButtons.Clear(); _cardButton = null; _playheadHost = null; _playhead = null;
        var stack = new StackPanel();
        if (Voice is { Available: true } voice)
        {
            stack.Children.Add(Head(Markers.Count));
            stack.Children.Add(Spaced(WaveCard(voice), 14));
            for (var i = 0; i < Markers.Count; i++)
                stack.Children.Add(_selected() == i ? Spaced(MomentCard(voice, i, Markers[i]), 12, 4) : Spaced(MomentRow(i, Markers[i]), 8));
        }
        else
        {
            stack.Children.Add(Head(null));
            stack.Children.Add(Spaced(OffCard(), 14));
        }
        Content = TopRule(stack);
        // Brings the new play buttons in line with the current playback right away, instead of
        // waiting for the owner's next Tick.
        Tick();
        keep();
    }

    public void Tick()
    {
        if (_playheadHost is not null && _playhead is not null)
            Canvas.SetLeft(_playhead, _playheadHost.ActualWidth * Math.Min(1, _playback.CurrentTime / Total) - 5);

        foreach (var (i, icon, disc, ring) in _rowButtons)
        {
            var playing = _playback.IsMomentPlaying(i);
            icon.Text = playing ? IconPause : IconPlay;
            // Without audio, the controls fall back to muted colours whatever the playing state
            // is. With audio, a playing moment gets the filled accent look.
            icon.Foreground = !_playback.HasAudio ? Fg3 : playing ? White : FgAccent;
            disc.Background = !_playback.HasAudio ? Bg3 : playing ? FgAccent : BgCard;
            disc.BorderBrush = playing ? FgAccent : BorderStrong;
            ring.Background = playing ? BgAccent : BgCard;
            ring.BorderBrush = playing ? AccentDark : Hairline;
        }
        // The card button is updated only while a moment is selected. It tracks that moment's own
        // playing state, not any row's.
        if (_cardButton is (var ci, var cl, var cd) && _selected() is { } sel)
        {
            var playing = _playback.IsMomentPlaying(sel);
            ci.Text = playing ? IconPause : IconPlay;
            cl.Text = playing ? "Pause" : "Play this moment";
            cd.Background = playing ? Fg0 : FgAccent;
        }
    }

    private static FrameworkElement Spaced(FrameworkElement element, double top, double bottom = 0)
    {
        // Keeps the element's own left and right margins and replaces only the top and bottom.
        element.Margin = new Thickness(element.Margin.Left, top, element.Margin.Right, bottom);
        return element;
    }

    private static UIElement Head(int? count)
    {
        string[] words = ["One", "Two", "Three", "Four", "Five", "Six"];
        // Null means no analysis to count. Counts from 2 to 6 are spelled out from the word table,
        // so 3 reads words[2], "Three". Counts of 7 or more fall back to digits.
        var phrase = count switch
        {
            null => "Moments worth hearing again",
            0 => "Nothing stood out in the audio",
            1 => "One moment worth hearing again",
            <= 6 => $"{words[count.Value - 1]} moments worth hearing again",
            _ => $"{count} moments worth hearing again"
        };
        var sub = Text("What the transcript can’t show: where you sounded confident, excited or defensive, " +
                       "and how it probably came across.", 15, Fg2, wrap: true);
        sub.MaxWidth = 720; sub.HorizontalAlignment = HorizontalAlignment.Left;
        return Stack(6, Text(phrase, 30, Fg0, display: true, wrap: true), sub);
    }

    // The waveform with a pin per moment above it, a tint behind each moment,
    // and the playhead walking along it.
    private FrameworkElement WaveCard(VoiceAnalysisDoc voice)
    {
        var pins = PinLayout();
        var hasSecondRow = pins.Any(p => p.Row == 1); // a second row of pins pushes the waveform down
        // Pins sit at y = Row × 24, so a second row needs 24 more pixels above the 84-pixel
        // waveform. The canvas height is the pin area plus the waveform.
        var top = hasSecondRow ? 68.0 : 44.0;
        var wave = new Canvas { Height = top + 84, ClipToBounds = false };

        // Runs on every size change, because the x positions depend on the canvas's actual width.
        // Each run clears the canvas and lays out tints, waveform, playhead and pins again.
        void Draw()
        {
            wave.Children.Clear();
            var w = wave.ActualWidth;
            // The first layout passes can report zero width, and nothing can be placed until a
            // real width arrives.
            if (w <= 0) return;

            void Put(UIElement e, double x, double y) { Canvas.SetLeft(e, x); Canvas.SetTop(e, y); wave.Children.Add(e); }

            // Tints first, so the waveform sits on top of them.
            for (var i = 0; i < Markers.Count; i++)
            {
                var m = Markers[i];
                // Each tint is 96 tall from top − 6, so it overhangs the 84-pixel waveform by 6
                // above and below. Its width is the moment's share of the timeline, but at least
                // 0.6% of the width, so very short moments stay visible.
                var bg = new Rectangle { Width = Math.Max(0.006 * w, w * ((m.End - m.At) / Total)), Height = 96, RadiusX = 4, RadiusY = 4,
                    Fill = ColorFor(m.Verdict).WithOpacity(_selected() == i ? 0.16 : 0.08), IsHitTestVisible = false };
                Put(bg, w * (m.At / Total), top - 6);
            }
            var wf = new WaveformElement(voice, Markers, Total, 0, Total, null, null) { Width = w, Height = 84, Cursor = Cursors.Hand, Background = Brushes.Transparent };
            // Converts the click's x back to seconds. For example, a click at 150 on a 600-wide
            // waveform with Total 1200 seeks to 300. The Math.Max guards the division.
            wf.MouseLeftButtonUp += (_, e) => _playback.Seek(e.GetPosition(wf).X / Math.Max(1, w) * Total);
            Put(wf, 0, top);

            var head = new Canvas { Width = 10, Height = 84, IsHitTestVisible = false };
            var line = new Rectangle { Width = 2, Height = 84, Fill = Fg0 };
            Canvas.SetLeft(line, 4);
            head.Children.Add(line);
            var cap = new Rectangle { Width = 10, Height = 10, RadiusX = 2, RadiusY = 2, Fill = Fg0,
                RenderTransformOrigin = new Point(0.5, 0.5), RenderTransform = new RotateTransform(45) };
            Canvas.SetTop(cap, -1);
            head.Children.Add(cap);
            Put(head, w * Math.Min(1, _playback.CurrentTime / Total) - 5, top);
            // Stored so that Tick can slide this playhead without redrawing the canvas.
            _playheadHost = wave; _playhead = head;

            foreach (var pin in pins)
            {
                var m = Markers[pin.Index];
                var color = ColorFor(m.Verdict);
                var selected = _selected() == pin.Index;
                var label = new Border
                {
                    CornerRadius = new CornerRadius(11), Padding = new Thickness(10, 4, 10, 4),
                    Background = selected ? color : TintFor(m.Verdict), BorderBrush = color, BorderThickness = new Thickness(1),
                    Child = Text(m.Name, 12, selected ? White : color, FontWeights.Bold),
                };
                // Row 0 stems are 24 pixels longer. Row 1 starts 24 lower, so the pins of both
                // rows end at the same depth.
                var stem = new Rectangle { Width = 2, Height = 14 + (1 - pin.Row) * 24, Fill = color, HorizontalAlignment = HorizontalAlignment.Center };
                var all = new StackPanel();
                all.Children.Add(label);
                all.Children.Add(stem);
                var hit = Plain(all, () => _select(pin.Index));
                // Measuring with unlimited space gives the pin's natural width before layout, so
                // the pin can be centred on its time by subtracting half of it.
                hit.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
                Put(hit, w * (pin.Center / 100) - hit.DesiredSize.Width / 2, pin.Row * 24);
            }
        }

        // The draw also reads the current selection, but it is not repeated here when the
        // selection changes. A selection change reaches the pins only through a Rebuild.
        wave.SizeChanged += (_, _) => Draw();
        var column = Stack(12, wave, Ruler(), Legend(voice));
        return Card(column, new Thickness(24, 20, 24, 16), 16);
    }

    /// <summary>
    /// Positions are in percent of the timeline. Each pin goes on row 0 unless it overlaps the last
    /// pin on row 0 and still fits after the last pin on row 1. If it overlaps on both rows, it
    /// stays on row 0.
    /// </summary>
    private List<Pin> PinLayout()
    {
        // Holds the right edge of the last pin placed on each row. The starting value of −100 lets
        // the first pin on each row fit.
        double[] lastEnd = [-100, -100];
        return Markers.Select((m, index) =>
        {
            // Caps the moment's length at 40 seconds, so long moments get a pin near their start.
            // With At 60, End 80 and Total 600, the centre is 11.67%.
            var center = 100 * (m.At + Math.Min(m.End - m.At, 40) / 2) / Total;
            // A rough label width in percent. A 9-letter name gives 8.75, so the pin spans 7.29 to
            // 16.04. A next pin starting at 10.5 would then go to row 1.
            var width = 2 + m.Name.Length * 0.75;
            var start = center - width / 2;
            var row = !(start >= lastEnd[0]) && start >= lastEnd[1] ? 1 : 0;
            lastEnd[row] = start + width;
            // The lambda writes to lastEnd, so the pins must be placed in order, once. ToList
            // enumerates them exactly once, straight away.
            return new Pin(index, center, row);
        }).ToList();
    }

    private UIElement Ruler()
    {
        // Picks the label spacing from the length. Above 40 minutes it is 10 minutes, above 20
        // minutes it is 5 minutes, above 400 seconds it is 2 minutes, and otherwise 1 minute.
        int step = Total > 2400 ? 600 : Total > 1200 ? 300 : Total > 400 ? 120 : 60;
        var canvas = new Canvas { Height = 16, Margin = new Thickness(0, 4, 0, 0) };
        canvas.SizeChanged += (_, _) =>
        {
            canvas.Children.Clear();
            double w = canvas.ActualWidth;
            // Stops 0.4 of a step short of the end, so no tick crowds the bold end label. For
            // Total 1000 with a step of 120, the ticks run 0, 120 and so on to 840.
            for (double t = 0; t < Total - step * 0.4; t += step)
            {
                var tick = Mono(Text(Mmss(t), 10, Fg3)); tick.Width = 60;
                tick.TextAlignment = t == 0 ? TextAlignment.Left : TextAlignment.Center;
                // Interior labels are 60 wide and shifted by 30 to centre on their time. The zero
                // label is left-aligned at 0, so it does not spill past the edge.
                Canvas.SetLeft(tick, t == 0 ? 0 : w * (t / Total) - 30);
                canvas.Children.Add(tick);
            }
            var end = Mono(Text(Mmss(Total), 10, Fg2, FontWeights.Bold)); end.Width = 60;
            end.TextAlignment = TextAlignment.Right; Canvas.SetLeft(end, w - 60);
            canvas.Children.Add(end);
        };
        return canvas;
    }

    private static UIElement Legend(VoiceAnalysisDoc voice)
    {
        UIElement Item(UIElement swatch, string text) => Row(6, swatch, Text(text, 12, Fg2));
        return Flow(16, 6,
            Item(new Rectangle { Width = 12, Height = 10, RadiusX = 2, RadiusY = 2, Fill = Fg4 }, "Your voice"),
            Item(new Rectangle { Width = 12, Height = 10, RadiusX = 2, RadiusY = 2, Fill = Bg3 },
                voice.HasThemTrack == true ? "Them" : "Them (from the mix)"),
            Item(Dot(FgSuccess, 8), "Worked for you"),
            Item(Dot(FgModerate, 8), "Undercut you"),
            Item(Dot(FgSerious, 8), "Worked against you"));
    }

    // The list of moments: scannable, and each row plays its moment in place.
    private FrameworkElement MomentRow(int index, VoiceMarker m)
    {
        var color = ColorFor(m.Verdict);
        var where = _analysis.ChapterAt(m.At)?.Title;
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        // Fixed name width keeps the quotes lined up from row to row. The star column gives the
        // quote whatever space is left.
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(144) });
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var pip = Dot(color, 8);
        pip.Margin = new Thickness(0, 0, 14, 0);
        grid.Children.Add(pip);

        var name = Text(m.Name, 13, color, FontWeights.Bold);
        name.Margin = new Thickness(0, 0, 14, 0);
        Grid.SetColumn(name, 1);
        grid.Children.Add(name);

        // Uses the one-liner, then the headline, then an empty string.
        var quote = Text(m.OneLiner ?? m.Headline ?? "", 14, Fg1);
        quote.Margin = new Thickness(0, 0, 14, 0);
        Grid.SetColumn(quote, 2);
        grid.Children.Add(quote);

        var stamp = Mono(Text(Mmss(m.At) + (where != null ? " · " + where : ""), 12, Fg3));
        // The narrower cap in compact mode leaves the quote column room on small windows.
        stamp.MaxWidth = _compact ? 120 : 220; stamp.TextAlignment = TextAlignment.Right;
        stamp.Margin = new Thickness(0, 0, 14, 0);
        Grid.SetColumn(stamp, 3);
        grid.Children.Add(stamp);

        var (button, icon, disc) = RoundPlay(false, () =>
        {
            // Selects this moment before toggling it, so the selection changes before playback
            // starts.
            if (_selected() != index) _select(index);
            _playback.ToggleMoment(index, m.At, m.End);
        }, 30, 11, BgCard, FgAccent, BorderStrong, !_playback.HasAudio);
        button.ToolTip = "Play this moment";
        button.Margin = new Thickness(0, 0, 14, 0);
        Grid.SetColumn(button, 4);
        grid.Children.Add(button);

        var chevron = Text("›", 14, Fg4);
        chevron.Width = 12; Grid.SetColumn(chevron, 5);
        grid.Children.Add(chevron);

        foreach (FrameworkElement child in grid.Children) child.VerticalAlignment = VerticalAlignment.Center;

        var row = new Border
        {
            Child = grid, Padding = new Thickness(18, 14, 18, 14), CornerRadius = new CornerRadius(12),
            Background = BgCard, BorderBrush = Hairline, BorderThickness = new Thickness(1),
            Cursor = Cursors.Hand,
        };
        // The row's border is registered as the ring, so Tick can tint the whole row while its
        // moment plays.
        _rowButtons.Add((index, icon, disc, row));

        // Clicking anywhere on the row only selects it. Playing needs the round button.
        var hit = Plain(row, () => _select(index));
        AutomationProperties.SetName(hit, m.Name + ": " + (m.OneLiner ?? m.Headline ?? ""));
        return hit;
    }

    // The opened moment: circle, name, headline, the play pill, the two voice panels.
    private FrameworkElement MomentCard(VoiceAnalysisDoc voice, int index, VoiceMarker marker)
    {
        var color = ColorFor(marker.Verdict);
        // Optional parts may be null. A missing Heard yields no disclosure, and an empty NextTime
        // yields no advice box.
        var children = new UIElement?[]
        {
            Meta(index, marker, color),
            Text(marker.Headline ?? "", 30, Fg0, display: true, wrap: true),
            Sides(marker, color),
            Picked(voice, marker),
            HeardDisclosure(marker),
            string.IsNullOrEmpty(marker.NextTime) ? null : TryBox(marker.Verdict == MomentVerdict.For ? "Keep doing" : "Next time", marker.NextTime, 16, new Thickness(22, 18, 22, 18)),
        };
        var body = Stack(20, children);

        var timeline = new Grid();
        timeline.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(56) });
        timeline.ColumnDefinitions.Add(new ColumnDefinition());
        // A 32-pixel rail with a dot in its first 32-pixel row and a faint stem filling the rest.
        // It sits in the first, 56-pixel column next to the body.
        var rail = new Grid { Width = 32, HorizontalAlignment = HorizontalAlignment.Left };
        rail.RowDefinitions.Add(new RowDefinition { Height = new GridLength(32) });
        rail.RowDefinitions.Add(new RowDefinition());
        rail.Children.Add(new Ellipse { Width = 12, Height = 12, Fill = color, Margin = new Thickness(0, 10, 0, 0), VerticalAlignment = VerticalAlignment.Top });
        var stem = new Rectangle { Width = 2, Fill = color, Opacity = 0.3, HorizontalAlignment = HorizontalAlignment.Center };
        Grid.SetRow(stem, 1); rail.Children.Add(stem);
        timeline.Children.Add(rail);
        Grid.SetColumn(body, 1); timeline.Children.Add(body);

        return Card(timeline, new Thickness(32, 28, 32, 28), 16, color, 1.5);
    }

    private UIElement Meta(int index, VoiceMarker marker, SolidColorBrush color)
    {
        var range = $"{Mmss(marker.At)}–{Mmss(marker.End)}";
        var where = _analysis.ChapterAt(marker.At)?.Title;

        var row = new DockPanel();
        // Closing passes −1 to the selection callback, not null.
        var close = RoundClose(() => _select(-1));
        // Right-docked children are added first, so the close button ends up at the far right with
        // the play pill to its left. The text added last fills what remains.
        close.Margin = new Thickness(12, 0, 0, 0); DockPanel.SetDock(close, Dock.Right);
        row.Children.Add(close);

        var glyph = Icon(IconPlay, 12, White);
        var label = Text("Play this moment", 14, White, FontWeights.Bold);
        var times = Mono(Text(range, 12, White, FontWeights.Medium)); times.Opacity = 0.8;
        var content = Row(8, glyph, label, times);
        var cta = new Border { Height = 38, CornerRadius = new CornerRadius(19), Padding = new Thickness(12, 0, 16, 0), Background = FgAccent, Child = content };
        var play = Plain(cta, () => _playback.ToggleMoment(index, marker.At, marker.End));
        // Disabled when the playback has no audio.
        play.IsEnabled = _playback.HasAudio;
        play.Margin = new Thickness(12, 0, 0, 0); DockPanel.SetDock(play, Dock.Right);
        row.Children.Add(play);
        // Stored so Tick can swap the pill's glyph, label and colour while this moment plays.
        _cardButton = (glyph, label, cta);

        var chip = new Border { CornerRadius = new CornerRadius(14), Padding = new Thickness(13, 4, 13, 4), Background = color, Child = Text(marker.Name, 13, White, FontWeights.Bold), Margin = new Thickness(0, 0, 12, 0) };
        DockPanel.SetDock(chip, Dock.Left); row.Children.Add(chip);
        var whereText = Text(range + (where != null ? " · in " + where : "") +
            (string.IsNullOrEmpty(marker.QuoteThem) ? "" : "   after “" + marker.QuoteThem + "”"), 14, Fg2);
        row.Children.Add(whereText);

        foreach (FrameworkElement child in row.Children) child.VerticalAlignment = VerticalAlignment.Center;
        return row;
    }

    private UIElement Sides(VoiceMarker marker, SolidColorBrush color)
    {
        Border Side(string eyebrow, Brush eyebrowColor, string text, Brush textColor, FontWeight weight, Brush background) =>
            new()
            {
                CornerRadius = new CornerRadius(12), Background = background, Padding = new Thickness(20, 18, 20, 18),
                Child = Stack(8, Eyebrow(eyebrow, eyebrowColor), Text(text, 16, textColor, weight, wrap: true)),
            };

        // Falls back from the model's description to the heard evidence, then to an empty string.
        var youText = marker.HowYouSounded ?? marker.Heard?.Evidence ?? "";
        var they = marker.HowTheyHeard ??
            (marker.Heard is { } h ? $"{Capitalized(h.Emotion ?? "")}. {h.Sounded}." : "");
        var youSide = Side("How you sounded", Fg3, youText, Fg1, FontWeights.Normal, Bg1);
        var themSide = Side("How they likely heard it", color, they, Fg0, FontWeights.Medium, TintFor(marker.Verdict));

        // Compact mode stacks the panels with a down arrow, and the wide layout puts them in two
        // equal columns around a 48-pixel arrow.
        if (_compact)
        {
            var down = Text("↓", 18, Fg4);
            down.Width = 24;
            return Stack(8, youSide, down, themSide);
        }

        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(48) });
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        grid.Children.Add(youSide);
        var arrow = Text("→", 18, Fg4); arrow.HorizontalAlignment = HorizontalAlignment.Center; arrow.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetColumn(arrow, 1); grid.Children.Add(arrow);
        Grid.SetColumn(themSide, 2); grid.Children.Add(themSide);
        return grid;
    }

    // What the recording gave the speech: a zoomed waveform and its numbers, each with a note.
    private UIElement Picked(VoiceAnalysisDoc voice, VoiceMarker marker)
    {
        // Zooms to 30 seconds either side of the moment, clamped to the timeline. For example, At
        // 100 and End 110 give 70 to 140.
        var start = Math.Max(0, marker.At - 30);
        var end = Math.Min(Total, marker.End + 30);
        const double minCell = 0.01;
        // Uses the analysis frame length, 0.5 seconds when it is missing, and never less than
        // 0.01.
        var cell = Math.Max(minCell, voice.Frame ?? 0.5);
        var length = Math.Max(1, (int)Math.Ceiling((end - start) / cell));
        var zoom = new WaveformElement(voice, [], Total, start, end,
            Math.Max(1, (int)Math.Ceiling(length / 160.0)), marker) { Height = 48 };

        var axis = new DockPanel();
        var endLabel = Mono(Text(Mmss(end), 10, Fg3));
        DockPanel.SetDock(endLabel, Dock.Right); axis.Children.Add(endLabel);
        axis.Children.Add(Mono(Text(Mmss(start), 10, Fg3)));

        var panel = new Border
        {
            CornerRadius = new CornerRadius(10), Background = Bg1, Padding = new Thickness(12, 10, 12, 10),
            Child = Stack(4, zoom, axis),
        };

        UIElement? chips = null;
        // The chips are built only when the list has entries. Otherwise chips stays null and only
        // the eyebrow and panel carry content.
        if (marker.Chips is { Count: > 0 } c) chips = Flow(8, 8, c.Select(chip =>
        {
            var chipContent = new StackPanel { Orientation = Orientation.Horizontal };
            chipContent.Children.Add(Text(chip.Label, 12, Fg2));
            var value = Text(chip.Value, 13, Fg0, FontWeights.Bold);
            value.Margin = new Thickness(6, 0, 0, 0);
            chipContent.Children.Add(value);
            // Each chip shows a label and a value, plus a note only when it has one.
            if (!string.IsNullOrEmpty(chip.Note))
            {
                var note = Text(chip.Note, 12, Fg3);
                note.Margin = new Thickness(6, 0, 0, 0);
                chipContent.Children.Add(note);
            }
            return (UIElement)new Border { CornerRadius = new CornerRadius(8), Background = Bg2, Padding = new Thickness(10, 6, 10, 6), Child = chipContent };
        }).ToArray());

        return Stack(10, Eyebrow("What the audio picked up"), panel, chips);
    }

    private UIElement? HeardDisclosure(VoiceMarker marker)
    {
        // Moments with no listener result get no disclosure.
        if (marker.Heard is not { } heard) return null;
        var emotion = Capitalized(heard.Emotion ?? "");
        // A missing confidence is shown as 0/5.
        return Disclosure($"What the listener heard · {emotion} · confidence {heard.Confidence ?? 0}/5", _heardOpen,
            () => { _heardOpen = !_heardOpen; Rebuild(); },
            () => Text(heard.Sounded + ". " + heard.Evidence, 13, Fg3, wrap: true));
    }

    // The callout floating over the ghost lanes while there is nothing to play.
    private FrameworkElement OffCard()
    {
        var reason = Voice?.Reason ?? "";
        // Treated as stale only when nothing is running now and the document reports a stale
        // analysis.
        var stale = !_isRunning && Voice?.IsStaleAnalyzing() == true;
        // Running takes precedence over every other state. An "analyzing" reason counts as running
        // unless it is stale.
        var running = _isRunning || (reason == "analyzing" && !stale);

        string headline;
        string? detail;
        Action? retry = null;
        if (running)
        {
            headline = "Listening to the recording…";
            detail = null;
        }
        else if (stale)
        {
            headline = "Voice analysis did not finish.";
            retry = _onRetry;
            detail = null;
        }
        else if (Voice is null || reason == "imported")
        {
            headline = "Audio can’t be analyzed for this meeting.";
            detail = "This meeting was imported, so there is no recording to listen to.";
        }
        else if (reason == "no_audio")
        {
            headline = "Audio can’t be analyzed for this meeting.";
            detail = "The recording for this meeting is not on this PC.";
        }
        else
        {
            headline = "Voice analysis did not run.";
            // Any other reason ends here, and only this case and the stale case offer Retry.
            retry = _onRetry;
            detail = null;
        }

        var column = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center };
        var line = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center };
        // The indeterminate bar appears only while analysis is running.
        if (running)
            line.Children.Add(new ProgressBar { IsIndeterminate = true, Width = 40, Height = 4, Margin = new Thickness(0, 0, 10, 0),
                Foreground = FgAccent, Background = Bg3, BorderThickness = new Thickness(0), VerticalAlignment = VerticalAlignment.Center });
        line.Children.Add(Text(headline, 14, Fg0, FontWeights.Bold));
        column.Children.Add(line);
        if (detail != null)
        {
            var d = Text(detail, 14, Fg2, wrap: true);
            d.TextAlignment = TextAlignment.Center; d.Margin = new Thickness(0, 6, 0, 0);
            column.Children.Add(d);
        }
        if (retry is not null)
        {
            var button = OutlinePill("Retry", retry);
            button.HorizontalAlignment = HorizontalAlignment.Center;
            button.Margin = new Thickness(0, 10, 0, 0);
            column.Children.Add(button);
        }
        var puck = new Border
        {
            Child = column, Padding = new Thickness(22, 16, 22, 16), CornerRadius = new CornerRadius(12),
            Background = BgCard.WithOpacity(0.92), BorderBrush = Hairline, BorderThickness = new Thickness(1),
            HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
        };

        // The minimum height keeps room for the placeholder bars behind the centred status card.
        var over = new Grid { MinHeight = 150 };
        over.Children.Add(new GhostLanes { Opacity = 0.35, Margin = new Thickness(16, 14, 16, 14) });
        over.Children.Add(puck);
        return Card(over, default, 16);
    }

    // Hatched placeholder bars where the waveform would be.
    private sealed class GhostLanes : FrameworkElement
    {
        protected override void OnRender(DrawingContext dc)
        {
            // Centres 84-pixel bars, the waveform's height, vertically. The 3-pixel bars repeat
            // every 7 pixels across the full width.
            double topY = (ActualHeight - 84) / 2;
            for (double x = 0; x < ActualWidth; x += 7)
                dc.DrawRectangle(Bg3, null, new Rect(x, topY, 3, 84));
        }
    }

    /// <summary>
    /// Index points into Markers, Center is in percent of the timeline, and Row is 0 or 1, as
    /// chosen by PinLayout.
    /// </summary>
    private sealed record Pin(int Index, double Center, int Row);
}
