using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using ValbeLix.Core.Models;

namespace ValbeLix.App.Views.MeetingPage;

/// <summary>Strip and ruler share one coordinate system, scaled by the
/// audio — block left/width are FRACTIONS of the timeline scaled to the track width. Coached
/// blocks are widened to a readable minimum by taking room from quiet neighbours, which keep a
/// 28 px sliver. The play chip lives next to the time label at the start, as the reference
/// shows; ticks above, labels below.</summary>
internal sealed class ChapterTimeline : Grid
{
    /// <summary>
    /// Built once per page; Redraw rebuilds all blocks against it and Tick only refreshes the clock
    /// and progress fill.
    /// </summary>
    private readonly MeetingAnalysis _analysis;
    private readonly MeetingPagePlayback _playback;
    private readonly Func<int?> _openChapter;
    private readonly Action<int?> _select;
    private readonly Canvas _track = new() { Height = 108, ClipToBounds = false };
    private readonly TextBlock _playGlyph;
    private readonly TextBlock _timeLabel;
    private Rectangle? _progress;
    private int? _hovered;
    private readonly List<BlockView> _views = [];
    private readonly List<UIElement> _hoverLayer = [];
    private List<Block> _blocks = [];

    /// <summary>The transport button; the page keeps it in the hero so folding never leaves a
    /// second play button visible.</summary>
    public FrameworkElement Transport { get; }

    /// <summary>
    /// openChapter is read fresh on each redraw, hover pass and click, so the open state always
    /// follows the page rather than a cached copy here.
    /// </summary>
    public ChapterTimeline(MeetingAnalysis analysis, MeetingPagePlayback playback,
        Func<int?> openChapter, Action<int?> select)
    {
        _analysis = analysis;
        _playback = playback;
        _openChapter = openChapter;
        _select = select;
        // Column 0 holds the transport, column 1 is a fixed spacer and column 2 the track, so the
        // track's x = 0 is the timeline's time zero.
        ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(64) });
        ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(16) });
        ColumnDefinitions.Add(new ColumnDefinition());

        (Button play, TextBlock glyph, _) = PageStyle.RoundPlay(
            playback.IsPlaying, playback.TogglePlayback, size: 36, iconSize: 14, disabled: !playback.HasAudio);
        // A disabled button gets no tooltip unless this flag is set, so the "no recording" reason
        // would otherwise never show.
        if (!playback.HasAudio) ToolTipService.SetShowOnDisabled(play, true);
        play.ToolTip = playback.HasAudio ? null : "No local recording for this meeting";
        _playGlyph = glyph;
        _timeLabel = PageStyle.Mono(PageStyle.Text("", 11, PageStyle.Fg0));
        _timeLabel.HorizontalAlignment = HorizontalAlignment.Center;
        // The time reads right under the play button, not floating at the column bottom.
        StackPanel panel = new() { Margin = new Thickness(0, CaptionLane, 0, 0) };
        panel.Children.Add(play);
        _timeLabel.Margin = new Thickness(0, 4, 0, 0);
        panel.Children.Add(_timeLabel);
        Transport = play;
        Children.Add(panel);

        Grid.SetColumn(_track, 2);
        Children.Add(_track);
        _track.SizeChanged += (_, _) => Redraw();
        // Called once here so the clock and glyph show the player's state before the first tick
        // arrives.
        Tick();
    }

    private double Total => _analysis.TimelineDuration;

    public void Tick()
    {
        // The glyph swaps with the playing state. Playing and paused use the two icon codes here.
        _playGlyph.Text = _playback.IsPlaying ? PageStyle.IconPause : PageStyle.IconPlay;
        // The clock stays number-bold with the total quieter — a persistent wayfinding anchor
        // next to the button (the reference proposes both as provisional).
        _timeLabel.Inlines.Clear();
        _timeLabel.Inlines.Add(new Run(PageStyle.Mmss(_playback.CurrentTime)) { FontWeight = FontWeights.Bold });
        _timeLabel.Inlines.Add(new Run(" / " + PageStyle.Mmss(Total)) { Foreground = PageStyle.Fg3 });
        // The progress fill grows over the completed stretch of the ruler.
        if (_progress is not null)
            _progress.Width = Math.Max(0, _track.ActualWidth
                * Math.Clamp(_playback.CurrentTime / Total, 0, 1));
    }

    public void Redraw()
    {
        // Everything on the canvas is rebuilt from scratch. The view and hover lists are cleared
        // too, so ApplyHover never touches elements from an earlier layout.
        _track.Children.Clear();
        _views.Clear();
        _hoverLayer.Clear();
        double width = _track.ActualWidth;
        // Before the first measure pass the width is 0. Nothing is drawn, and SizeChanged calls
        // back once a real width exists.
        if (width <= 0) return;
        _blocks = Layout(width);
        // Match by chapter number. When no chapter is open, or the number is not in the layout, no
        // wash or lit span is drawn.
        Block? open = _blocks.FirstOrDefault(b => b.Chapter.N == _openChapter());
        // The open stretch's own backdrop: the whole audible span reads as "you are listening
        // to all of it" (reference). A faint tint behind the ruler under the open stretch.
        if (open is not null)
        {
            Rectangle wash = new()
            {
                Width = open.Width, Height = 48,
                Fill = open.Chapter.IsQuiet ? PageStyle.Bg2 : PageStyle.TintFor(open.Chapter.Verdict),
                Opacity = 0.55, IsHitTestVisible = false,
            };
            Place(wash, open.Left, 70);
        }
        foreach (Block block in _blocks)
        {
            // The caption above follows the cursor — the block stays put.
            BlockView view = ChapterBlock(block);
            _views.Add(view);
            // Every block shares the caption lane as its top, so strips line up with the top of
            // the play button.
            Place(view.Button, block.Left, CaptionLane);
        }
        // A chapter segment only becomes a chapter when clicked — no eager
        // per-chapter seek pins beside the playhead; the playhead is the whole position story.
        DrawRuler(width, open);
        // Re-applied after the rebuild so a chapter still under the cursor keeps its lift and
        // caption across a resize.
        ApplyHover();
    }

    /// <summary>Top of the strip blocks, level with the top of the play button.</summary>
    private const double CaptionLane = 26;

    private const double StripHeight = 46;
    private const double RulerGap = 6;
    private const double RulerHeight = 30;
    private const double MinCoached = 104; // shows “coached” without a sliver-floor shove into the next label
    /// <summary>
    /// Each box is drawn this much narrower than its block, which leaves a visible seam between
    /// neighbours that share an edge.
    /// </summary>
    private const double BlockGap = 5; // space left between neighbouring blocks

    /// <summary>The ruler's top edge, one gap below the strip.</summary>
    private const double RulerTop = CaptionLane + StripHeight + RulerGap;

    private void Place(UIElement element, double x, double y)
    {
        Canvas.SetLeft(element, x);
        Canvas.SetTop(element, y);
        _track.Children.Add(element);
    }

    private BlockView ChapterBlock(Block block)
    {
        AnalysisChapter c = block.Chapter;
        DockPanel layout = new() { LastChildFill = true, Margin = new Thickness(11, 0, 10, 0) };
        List<TextBlock> texts = [];
        // A trailing “›” means “click through to the chapter” (reference); it is dropped when
        // the label had to be shortened to fit.
        if (block.Prominent && block.ShowsChevron)
        {
            TextBlock chevron = PageStyle.Text("›", 13, PageStyle.Fg0);
            chevron.Opacity = 0.75;
            chevron.Margin = new Thickness(4, 0, 0, 0);
            chevron.VerticalAlignment = VerticalAlignment.Center;
            DockPanel.SetDock(chevron, Dock.Right);
            layout.Children.Add(chevron);
            texts.Add(chevron);
        }
        StackPanel content = new() { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        // A verdict dot on coached chapters, a hollow ring on quiet chapters with a reflection.
        Ellipse? dot = null;
        Ellipse? ring = null;
        if (!c.IsQuiet)
        {
            dot = PageStyle.Dot(PageStyle.ColorFor(c.Verdict), 8);
            dot.Margin = new Thickness(0, 0, 8, 0);
            content.Children.Add(dot);
        }
        else if (c.HasReflect)
        {
            ring = new Ellipse { Width = 9, Height = 9, StrokeThickness = 1.5, Stroke = PageStyle.Fg3,
                Margin = new Thickness(0, 0, 8, 0), VerticalAlignment = VerticalAlignment.Center };
            content.Children.Add(ring);
        }
        if (block.Label.Length > 0)
        {
            // 13px+ supporting UI, ellipsis-clipped (13px is the floor).
            TextBlock label = PageStyle.Text(block.Label, 13, PageStyle.Fg0, LabelWeight(c), false, false, null, true);
            // Example: a prominent 120 px block with a chevron gives 120 − 5 − 54 = 61 px. Without
            // the chevron it gives 78 px. The floor of 1 keeps MaxWidth positive on very narrow
            // blocks.
            label.MaxWidth = Math.Max(1, block.Width - BlockGap
                - (block.Prominent ? 54 : 24) // chip padding + chevron, or a quiet label's padding
                + (block.ShowsChevron ? 0 : 17)); // the room a dropped chevron frees up
            label.MaxHeight = 36; // two lines at most — widened blocks reclaim height
            label.VerticalAlignment = VerticalAlignment.Center;
            content.Children.Add(label);
            texts.Add(label);
        }
        layout.Children.Add(content);
        // The chapter panel is a continuous blue strip (reference) with a hairline edge — no
        // white chip halo behind separate elements.
        Border box = new()
        {
            Width = Math.Max(8, block.Width - BlockGap),
            Height = StripHeight,
            CornerRadius = new CornerRadius(9),
            Child = layout,
            BorderThickness = new Thickness(1),
        };
        box.ClipToBounds = true;
        (Grid wrapper, Border shadowSlab) = PageStyle.ShadowBehind(box, PageStyle.Shadow());
        // A click on the open chapter closes it by passing null. A click on any other chapter
        // opens that one.
        Button button = PageStyle.Plain(wrapper,
            () => _select(_openChapter() == c.N ? null : c.N));
        string kind = c.IsQuiet ? c.HasReflect ? "to think about" : "context"
            : c.Verdict == ChapterVerdict.WentWell ? "went well" : "could improve";
        AutomationProperties.SetName(button,
            $"Chapter {c.N + 1}, {(string.IsNullOrEmpty(c.Title) ? ShortLabel(c) : c.Title)}, {kind}");
        // The guards skip a rebuild when the pointer re-enters the same chapter. On leave, they
        // only clear hover still owned by this chapter, so an enter on a neighbour that fires
        // first is not undone.
        button.MouseEnter += (_, _) => { if (_hovered != c.N) { _hovered = c.N; ApplyHover(); } };
        button.MouseLeave += (_, _) => { if (_hovered == c.N) { _hovered = null; ApplyHover(); } };
        return new BlockView { Block = block, Button = button, Box = box,
            Shadow = shadowSlab, Texts = texts, Dot = dot, Ring = ring };
    }

    /// <summary>Hovering previews your own range — a verdict segment mirrored
    /// on the ruler plus a caption above pointing at it — and opening a chapter keeps its strip
    /// panel reading on the timeline's coordinates.</summary>
    private void ApplyHover()
    {
        // Only the previous caption and ruler strip are removed. Blocks stay in place and are only
        // restyled below.
        foreach (UIElement previous in _hoverLayer) _track.Children.Remove(previous);
        _hoverLayer.Clear();
        foreach (BlockView view in _views)
        {
            AnalysisChapter c = view.Block.Chapter;
            bool open = _openChapter() == c.N;
            bool hover = _hovered == c.N;
            SolidColorBrush v = PageStyle.ColorFor(c.Verdict);
            // Open = verdict fill with white text and dot; otherwise a verdict tint with
            // verdict-coloured text. Quiet blocks step up in grey when hovered or open.
            view.Box.Background = c.IsQuiet
                ? open ? PageStyle.BorderStrong : hover ? PageStyle.Hairline : PageStyle.Bg3
                : open ? v : PageStyle.TintFor(c.Verdict);
            Brush foreground = c.IsQuiet ? (open ? PageStyle.Fg0 : hover ? PageStyle.Fg2 : PageStyle.Fg3)
                : (open ? PageStyle.White : v);
            foreach (TextBlock text in view.Texts) text.Foreground = foreground;
            if (view.Dot is not null) view.Dot.Fill = open ? PageStyle.White : v;
            if (view.Ring is not null) view.Ring.Stroke = open ? PageStyle.Fg0 : PageStyle.Fg3;
            view.Box.BorderBrush = c.IsQuiet ? Brushes.Transparent : open ? v : PageStyle.WithOpacity(v, 0.55);
            view.Shadow.Effect = hover ? PageStyle.Shadow(0.10, 16, 6) : null;
            // Hover lifts the block slightly, keeping its left edge.
            ((FrameworkElement)view.Button.Content).RenderTransform =
                hover ? new TranslateTransform(0, -2) : null;
            // A hovered block sits above its neighbours so its lift and shadow aren't covered. The
            // caption at z 5 sits above both.
            view.Button.SetValue(Panel.ZIndexProperty, hover ? 2 : 1);
        }
        // Hovering previews YOUR OWN range: faint caption above the strip
        // and a ruler segment while the player still shows where you actually are.
        Block? block = _blocks.FirstOrDefault(b => b.Chapter.N == _hovered);
        if (block is null) return;
        // The ruler strip mirrors the hovered range in the verdict colour.
        Brush tint = block.Chapter.IsQuiet
            ? PageStyle.WithOpacity(PageStyle.BorderStrong, 0.9)
            : PageStyle.WithOpacity(PageStyle.ColorFor(block.Chapter.Verdict), 0.45);
        Rectangle strip = new()
        {
            Width = Math.Max(8, block.Width - BlockGap), Height = 8,
            RadiusX = 4, RadiusY = 4, Fill = tint, IsHitTestVisible = false,
        };
        Place(strip, block.Left, RulerTop - 2);
        _hoverLayer.Add(strip);
        _hoverLayer.Add(DrawCaption(block, _track.ActualWidth));
    }

    private void DrawRuler(double width, Block? open)
    {
        // The tick spacing picks up from the length: over an hour ticks every 10 min, over 25 min
        // every 5 min, otherwise every minute.
        int step = Total > 3600 ? 600 : Total > 1500 ? 300 : 60;
        // Whole-ruler hit region: a click seeks playback to that point of the timeline.
        Rectangle hit = new() { Width = width, Height = RulerHeight, Fill = Brushes.Transparent, Cursor = Cursors.Hand };
        // The click x maps linearly onto the timeline. For example, a click at 300 px on a 600 px
        // track seeks to half of Total. The Max(1, …) guards the division when width is tiny.
        hit.MouseLeftButtonUp += (_, e) => _playback.Seek(e.GetPosition(hit).X / Math.Max(1, width) * Total);
        Place(hit, 0, RulerTop - 4);
        // The ruler spans the whole track as a thin rule.
        Rectangle track = new() { Width = width, Height = 3, RadiusX = 1.5, RadiusY = 1.5, Fill = PageStyle.Bg3, IsHitTestVisible = false };
        Place(track, 0, RulerTop);
        // Progress is a faint fill sitting ON that track, growing over the completed stretch.
        _progress = new Rectangle { Height = 3, RadiusX = 1.5, RadiusY = 1.5,
            Fill = PageStyle.WithOpacity(PageStyle.Fg0, 0.35), IsHitTestVisible = false,
            Width = Math.Max(0, width * Math.Clamp(_playback.CurrentTime / Total, 0, 1)) };
        Place(_progress, 0, RulerTop);
        // The open chapter's own span lit on the ruler — the reference's mark under the
        // opened block, so the ties between strip, caption and panel are all legible.
        if (open is not null)
        {
            Rectangle lit = new()
            {
                Width = Math.Max(8, open.Width - BlockGap), Height = 5,
                RadiusX = 2.5, RadiusY = 2.5, Fill = PageStyle.Fg0, IsHitTestVisible = false,
            };
            Place(lit, open.Left, RulerTop - 1);
        }

        // Periodic ticks with their times, stopping short of the end mark.
        for (double t = 0; t + step * 0.6 < Total; t += step)
        {
            double x = width * (t / Total);
            Rectangle tick = new() { Width = 1, Height = 7, Fill = PageStyle.BorderStrong, IsHitTestVisible = false };
            Place(tick, x, RulerTop + 7);
            // The time reads BELOW the ruler.
            TextBlock label = PageStyle.Mono(PageStyle.Text(PageStyle.Mmss(t), 11, PageStyle.Fg3));
            label.Width = RulerHeight * 2;
            label.TextAlignment = TextAlignment.Center;
            label.IsHitTestVisible = false;
            // The label is centred on its tick: it is 60 px wide and starts 30 px to the left of
            // the tick.
            Place(label, x - RulerHeight, RulerTop + RulerHeight / 2);
        }
        // The end of the track caps it with an explicit mark + total, bold.
        Rectangle endTick = new() { Width = 1, Height = 7, Fill = PageStyle.BorderStrong, IsHitTestVisible = false };
        // Drawn at width − 1 so the 1 px mark stays inside the track.
        Place(endTick, width - 1, RulerTop + 7);
        TextBlock end = PageStyle.Mono(PageStyle.Text(PageStyle.Mmss(Total), 11.0, PageStyle.Fg0, FontWeights.Bold));
        end.Width = 80; end.TextAlignment = TextAlignment.Right; end.IsHitTestVisible = false;
        Place(end, width - 80, RulerTop + RulerHeight / 2);
    }

    /// <summary>The chapter-start label mirrored above a strip block — same
    /// grain as the ruler's time marks, so a chapter's beginning reads in the timeline's own
    /// language; hover additionally mirrors the title, time range and verdict. A pill
    /// whose position is clamped to the track's own coordinates, so it can never run past a
    /// window edge.</summary>
    private UIElement DrawCaption(Block block, double stripWidth)
    {
        AnalysisChapter chapter = block.Chapter;
        string time = PageStyle.Mmss(chapter.Start) + "–" + PageStyle.Mmss(chapter.End);
        string kind = chapter.IsQuiet ? chapter.HasReflect ? "to think about" : "context"
            : chapter.Verdict == ChapterVerdict.WentWell ? "went well" : "could improve";
        SolidColorBrush tone = chapter.IsQuiet ? PageStyle.White
            : chapter.Verdict == ChapterVerdict.WentWell ? PageStyle.Hex("#9FE3BD") : PageStyle.Hex("#F2CB7A");
        TextBlock timeText = PageStyle.Mono(PageStyle.Text(time, 12, PageStyle.BgCard, FontWeights.Bold));
        TextBlock titleText = PageStyle.Text(chapter.Title, 12, PageStyle.BgCard, FontWeights.Medium);
        // The kind shares the caption's own UI face (stylebook — display
        // type is body text never, eyebrows included); uppercase + tracking keeps it a
        // quiet eyebrow without the mono/sans seam type lint rejects.
        TextBlock kindText = PageStyle.Text(kind.ToUpperInvariant(), 10.5, tone,
            FontWeights.Bold);
        kindText.Opacity = 0.80;
        // DockPanel takes the panel width the fixed padding/font estimate cannot: at
        // 1024 every chapter's caption overflowed its 24px-high pill onto the content
        // column and the next block.
        double estimated = PageStyle.TextWidth(time, 12, FontWeights.Bold, this)
            + PageStyle.TextWidth(chapter.Title, 12, FontWeights.Medium, this)
            + PageStyle.TextWidth(kind.ToUpperInvariant(), 10.5, FontWeights.Bold, this) * 1.06
            + 16 /* padding */ + 20 /* gap + metric slack */;
        // Centring a wide caption on a 28px sliver over the next block's sweep reads as the bar
        // mirroring itself; ANCHOR it to the block instead — left edge under the block start,
        // clamped only at the track's own edges.
        double width = Math.Min(stripWidth - 8, Math.Ceiling(estimated));

        DockPanel content = new() { LastChildFill = true };
        timeText.Margin = new Thickness(0, 0, 8, 0);
        DockPanel.SetDock(timeText, Dock.Left);
        content.Children.Add(timeText);
        kindText.Margin = new Thickness(8, 0, 0, 0);
        DockPanel.SetDock(kindText, Dock.Right);
        content.Children.Add(kindText);
        content.Children.Add(titleText);
        foreach (UIElement child in content.Children)
            ((FrameworkElement)child).VerticalAlignment = VerticalAlignment.Center;
        Border pill = new()
        {
            Width = width, Height = 24, CornerRadius = new CornerRadius(12),
            Background = PageStyle.Fg0, Child = content,
            Padding = new Thickness(10, 0, 10, 0), IsHitTestVisible = false,
        };
        (Grid host, _) = PageStyle.ShadowBehind(pill, PageStyle.Shadow(0.18, 16, 6));
        host.IsHitTestVisible = false;
        host.SetValue(Panel.ZIndexProperty, 5);
        // Anchored to the block's left edge and pulled back only when it would pass the right
        // edge. For example, a 200 px caption on a 600 px track over a block at 500 px lands at
        // 400.
        Place(host, Math.Max(0, Math.Min(block.Left, stripWidth - width)), 2);
        return host;
    }

    private static FontWeight LabelWeight(AnalysisChapter c) =>
        c.IsQuiet ? c.HasReflect ? FontWeights.SemiBold : FontWeights.Medium : FontWeights.Bold;

    /// <summary>The authored label is what the strip means; the sentence title is what it is
    /// called ("Gaps as we picked it up"). Prefer the label, and when there is none keep the
    /// title's first three words rather than ellipsizing one.</summary>
    private static string ShortLabel(AnalysisChapter c) => (string.IsNullOrEmpty(c.Label)
        ? string.Join(' ', c.Title.Split(' ', StringSplitOptions.RemoveEmptyEntries).Take(3))
        : c.Label).TrimEnd(',', '.', ';', ':');

    /// <summary>What fits the block — NEVER "COMEBACK" (or any authored word) half-drawn mid-letter
    /// on a narrow coached block; a shortened word with an ellipsis instead.</summary>
    private string? WordStart(string label, double width, FontWeight weight)
    {
        // Only the first word is tried. Labels made only of spaces give null.
        string first = label.Split(' ', StringSplitOptions.RemoveEmptyEntries).FirstOrDefault() ?? "";
        if (string.IsNullOrEmpty(first)) return null;
        if (PageStyle.Fits(first, width, weight, 13, this)) return first;
        // Prefixes shorter than 5 letters are never offered. If none fits, the caller falls back
        // to the chapter number.
        for (int n = first.Length - 1; n >= 5; n--)
        {
            string prefix = first[..n] + "…";
            if (PageStyle.Fits(prefix, width, weight, 13, this)) return prefix;
        }
        return null;
    }

    /// <summary>Proportional positioning, then coached blocks narrower than MinCoached take room
    /// from their quiet neighbours (left first, then right), each neighbour keeping a 28px
    /// sliver. Labels then shrink to what fits: the full label, its first two words, a word
    /// start, or the chapter number.</summary>
    private List<Block> Layout(double width)
    {
        // Sorted by start so that i − 1 and i + 1 below are the time neighbours.
        List<Block> blocks = _analysis.Chapters.OrderBy(c => c.Start).Select(c => new Block
        {
            Chapter = c,
            Left = width * (c.Start / Total),
            Width = width * Math.Max(.006, (c.End - c.Start) / Total),
        }).ToList();

        for (int i = 0; i < blocks.Count; i++)
        {
            // Prominent includes quiet chapters with a reflection. These get widened like coached
            // ones and never give up room.
            if (!blocks[i].Prominent || blocks[i].Width >= MinCoached) continue; // quiet blocks stay proportional
            double need = MinCoached - blocks[i].Width;
            // need is shared between both calls, so room taken on the left lowers what the right
            // neighbour is asked for.
            void Take(int j, bool fromLeft)
            {
                if (j < 0 || j >= blocks.Count || blocks[j].Prominent) return;
                // Example: a 60 px block needs 44 px. A 50 px quiet neighbour can give 50 − 28 =
                // 22, leaving 22 to ask from the other side.
                double bite = Math.Min(need, Math.Max(0, blocks[j].Width - 28)); // keep a sliver, no seam crossing
                if (bite <= 0) return;
                blocks[j].Width -= bite; need -= bite;
                // Taking from the left moves this block's left edge back. Taking from the right
                // pushes the neighbour's left edge forward. Either way the two still meet edge to
                // edge.
                if (fromLeft) { blocks[i].Left -= bite; blocks[i].Width += bite; }
                else { blocks[j].Left += bite; blocks[i].Width += bite; }
            }
            Take(i - 1, true);
            // A block can stay below MinCoached when both neighbours are prominent or already down
            // to their sliver.
            if (need > 0) Take(i + 1, false);
        }

        foreach (Block block in blocks)
        {
            string full = ShortLabel(block.Chapter);
            string words = string.Join(' ', full.Split(' ', StringSplitOptions.RemoveEmptyEntries).Take(2));
            // Same room arithmetic as ChapterBlock's MaxWidth, so a label judged to fit here is
            // not clipped there.
            double room = Math.Max(8, block.Width - BlockGap)
                - (block.Prominent ? 54 : 24); // chip padding + chevron, or a quiet label's padding
            FontWeight weight = LabelWeight(block.Chapter);
            // The order of tries is full label, then its first two words, then a shortened first
            // word, then the chapter number, then nothing.
            if (PageStyle.Fits(full, room, weight, 13.0, this)) block.Label = full;
            else if (PageStyle.Fits(words, room, weight, 13.0, this)) block.Label = words;
            else
            {
                block.ShowsChevron = false; // no chevron beside an ellipsized word
                double roomLeafless = room + 17; // the dropped chevron's room goes to the label
                if (!block.Prominent) block.Label = ""; // no ellipsized first word on a quiet block
                else if (WordStart(full, roomLeafless, weight) is { } word) block.Label = word;
                else block.Label = PageStyle.Fits((block.Chapter.N + 1).ToString(), roomLeafless, weight, 13.0, this)
                    ? (block.Chapter.N + 1).ToString() : ""; // the chapter number, when even that fits
            }
        }
        return blocks;
    }

    private sealed class BlockView
    {
        public required Block Block { get; init; }
        public required Button Button { get; init; }
        public required Border Box { get; init; }
        public required Border Shadow { get; init; }
        public required List<TextBlock> Texts { get; init; }
        /// <summary>The verdict dot on a coached block's chip; null on quiet blocks.</summary>
        public Ellipse? Dot { get; init; }
        public Ellipse? Ring { get; init; }
    }

    private sealed class Block
    {
        public required AnalysisChapter Chapter { get; init; }
        public double Left { get; set; }
        public double Width { get; set; }
        /// <summary>Coached by definition even when the model said "quiet" (reference classes).</summary>
        public bool Prominent => !Chapter.IsQuiet || Chapter.HasReflect;
        public string Label { get; set; } = "";
        /// <summary>A trailing “›” reads as “opens chapter detail”; cleared when the label had
        /// to be shortened to fit.</summary>
        public bool ShowsChevron { get; set; } = true;
    }
}
