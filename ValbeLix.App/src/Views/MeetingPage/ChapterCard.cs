/*
 * Builds the WPF element tree for one chapter's card and returns it wrapped in a drop shadow.
 * Build stacks the header, the chapter's ordered coaching or reflect sections and, for a quiet
 * chapter, a closing context section, then adds an optional voice summary under them. Each section
 * helper makes its own eyebrow row, headline, quote and detail columns, and attaches a left spine
 * through PageStyle.WithSpine. The "Hear it" links call playback.Seek directly, while voice
 * markers report their index through onHearMoment. The notes disclosure reads and flips the shared
 * ChapterCardState.NotesOpen flag, then calls the rebuild callback, so that flag outlives the
 * elements built here.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using ValbeLix.Core.Models;

namespace ValbeLix.App.Views.MeetingPage;

// The ordered sections of one chapter's data card: header,
// then either its coaching points (went-well / could-improve) or, for a quiet text-only chapter,
// one context entry plus anything its notes say. Sections are separated by hairline rules.
internal static class ChapterCard
{
    /// <summary>
    /// Every call builds new elements from the analysis. Only the ChapterCardState instance carries
    /// anything between builds, and the rebuild callback is passed down to whichever section holds
    /// the notes disclosure.
    /// </summary>
    public static FrameworkElement Build(MeetingAnalysis analysis, AnalysisChapter chapter,
        MeetingPagePlayback playback, bool compact, ChapterCardState state, Action rebuild,
        Action onClose, Action<int> onHearMoment)
    {
        // The chapter verdict colour is used only as the card's accent, and only when the chapter
        // isn't quiet.
        var verdict = PageStyle.ColorFor(chapter.Verdict);
        var inner = new StackPanel();
        inner.Children.Add(Header(analysis, chapter, onClose));

        // Sections in order (point or reflect), then the voice line as the final section.
        // A quiet chapter without coaching points shows just its reflect points.
        bool reflectOnly = chapter.IsQuiet && !chapter.HasCoachingPoints;
        // Without the reflect-only filter, every point from OrderedPoints is kept in its given
        // order, and each becomes a point or reflect section according to IsReflect.
        var sections = reflectOnly
            ? chapter.OrderedPoints().Where(p => p.IsReflect).ToList()
            : chapter.OrderedPoints();
        var sectionElements = new List<UIElement>();
        for (int i = 0; i < sections.Count; i++)
        {
            // With three sections in a non-quiet chapter, only index 2 gets isLast and so the
            // notes disclosure. In a quiet chapter no section gets it, because QuietPoint already
            // lists the notes and they would otherwise appear twice.
            bool isLast = i == sections.Count - 1 && !chapter.IsQuiet; // quiet point carries its own note disclosure
            sectionElements.Add(sections[i].IsReflect
                ? ReflectSection(chapter, sections[i], isLast, playback, compact, state, rebuild)
                : PointSection(chapter, sections[i], isLast, playback, compact, state, rebuild));
        }
        // QuietPoint is appended after the loop, so it is the last section and falls under the
        // same hairline wrapping as the others.
        if (chapter.IsQuiet) sectionElements.Add(QuietPoint(chapter, playback, state, rebuild));

        for (int i = 0; i < sectionElements.Count; i++)
        {
            var el = sectionElements[i];
            Border wrap;
            // The first section sits directly under the header's bottom rule, so it gets only a
            // 28px top margin and no rule of its own.
            if (i == 0)
            {
                wrap = Wrap(el, new Thickness(0, 28, 0, 0));
            }
            else
            {
                // Later sections get a 28px margin above a 1px rule and 28px padding below it,
                // which centres the rule in a 56px gap between sections.
                wrap = new Border
                {
                    Child = el,
                    BorderBrush = PageStyle.Hairline,
                    BorderThickness = new Thickness(0, 1, 0, 0), // hairline above subsequent sections
                    Padding = new Thickness(0, 28, 0, 0),
                    Margin = new Thickness(0, 28, 0, 0),
                };
            }
            inner.Children.Add(wrap);
        }

        // The voice line is added outside the hairline wrapping, so it never gets a section rule.
        // VoiceLine returns null when voice data is unavailable or there is nothing for this
        // chapter.
        var voice = VoiceLine(analysis, chapter, onHearMoment);
        if (voice != null) { voice.Margin = new Thickness(0, 28, 0, 0); inner.Children.Add(voice); }

        var accent = chapter.IsQuiet ? PageStyle.BorderStrong : verdict; // a text-only chapter isn't tinted by the overall verdict

        // The 5px top border gives the card a thicker accent band across its top edge, with 2px on
        // the other sides.
        var card = new Border
        {
            Child = inner,
            Background = PageStyle.BgCard,
            CornerRadius = new CornerRadius(16),
            BorderBrush = accent,
            BorderThickness = new Thickness(2, 5, 2, 2),
            Padding = new Thickness(26, 19, 26, 24),
        };
        // The shadow wrapper is returned instead of the bordered card, so callers place the
        // wrapper in the layout.
        return PageStyle.ShadowBehind(card, PageStyle.Shadow(0.07, 30, 10)).Wrapper;
    }

    private static Border Wrap(UIElement child, Thickness margin) => new Border { Child = child, Margin = margin };

    /// <summary>
    /// Header puts the title and subtitle in a star-width column and the close button in an
    /// auto-width column, so a long title wraps instead of pushing the button off the card.
    /// </summary>
    private static UIElement Header(MeetingAnalysis analysis, AnalysisChapter chapter, Action onClose)
    {
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        // chapter.N is zero-based in the subtitle, so N = 0 in an analysis with 5 chapters reads
        // "Chapter 1 of 5".
        var left = PageStyle.Stack(4,
            PageStyle.Text(chapter.Title, 22, PageStyle.Fg0, null, true, wrap: true),
            PageStyle.Text($"Chapter {chapter.N + 1} of {analysis.Chapters.Count} · {PageStyle.Mmss(chapter.Start)}–{PageStyle.Mmss(chapter.End)}", 13, PageStyle.Fg3, wrap: true));
        left.Margin = new Thickness(0, 0, 14, 0);
        grid.Children.Add(left);

        var close = PageStyle.RoundClose(onClose);
        close.VerticalAlignment = VerticalAlignment.Top;
        // The -2 top margin shifts the close button up by two pixels against the title's first
        // line.
        close.Margin = new Thickness(0, -2, 0, 0);
        Grid.SetColumn(close, 1);
        grid.Children.Add(close);

        return new Border { Child = grid, BorderBrush = PageStyle.Hairline, BorderThickness = new Thickness(0, 0, 0, 1), Padding = new Thickness(0, 0, 0, 14) };
    }

    // One coaching point: spine + verdict pill + time; headline; quote; the moment's framework / ledger visual;
    // then "what happened" beside the tinted keep/next-time box.
    private static UIElement PointSection(AnalysisChapter chapter, CoachingPoint point, bool isLast,
        MeetingPagePlayback playback, bool compact, ChapterCardState state, Action rebuild)
    {
        // The pill and spine colour come from the point's own IsWentWell, not from the chapter
        // verdict, so a single chapter can mix green and amber points.
        var baseV = point.IsWentWell ? ChapterVerdict.WentWell : ChapterVerdict.CouldImprove;
        var verdict = PageStyle.ColorFor(baseV);
        // A point without its own time falls back to the chapter start for both the listen link
        // and the time window.
        var at = point.At ?? chapter.Start;
        // The text is trimmed, then stripped of straight and curly double quotes, then trimmed
        // again, so `  “ Pause first ”  ` becomes `Pause first`. An empty result drops the
        // keep/next-time box.
        var note = (point.TryText ?? "").Trim().Trim('"', '“', '”').Trim();

        // eyebrow row: verdict pill (+ case-method framework tag) + framework time window (left); the "Hear it ›" link (right)
        var eyebrowRow = new DockPanel();
        // In a DockPanel the docked children are laid out in the order they are added, and the
        // last child fills the rest. The listen link is therefore added first, docked right, and
        // the time text goes last so it takes the leftover width.
        var listen = PageStyle.ListenAt(at, () => playback.Seek(at));
        listen.Margin = new Thickness(8, 0, 0, 0);
        DockPanel.SetDock(listen, Dock.Right);
        eyebrowRow.Children.Add(listen);

        var verdictPill = PageStyle.VerdictPill(point.IsWentWell ? "Went well" : "Could improve", verdict);
        DockPanel.SetDock(verdictPill, Dock.Left);
        eyebrowRow.Children.Add(verdictPill);

        // When CaseTag returns a pair, the eyebrow shows a scheme pill plus the time part.
        // Otherwise it falls back to the "label · start–end" window in the else branch.
        var tag = CaseTag(chapter, point); // e.g. "Issue Tree · Decompose"
        if (tag != null)
        {
            var tagPill = new Border
            {
                Height = 24,
                Padding = new Thickness(10, 0, 10, 0),
                CornerRadius = new CornerRadius(12),
                Background = PageStyle.BgAccent,
                Margin = new Thickness(12, 0, 0, 0),
                VerticalAlignment = VerticalAlignment.Center,
                Child = PageStyle.Text(tag.Value.Scheme, 12, PageStyle.FgAccent, FontWeights.Bold),
            };
            (tagPill.Child as TextBlock)!.VerticalAlignment = VerticalAlignment.Center;
            DockPanel.SetDock(tagPill, Dock.Left);
            eyebrowRow.Children.Add(tagPill);
            var timeText = PageStyle.Text(tag.Value.Time, 14, PageStyle.Fg2);
            timeText.Margin = new Thickness(12, 0, 0, 0);
            timeText.VerticalAlignment = VerticalAlignment.Center;
            eyebrowRow.Children.Add(timeText);
        }
        else
        {
            // The window runs from the point's time, not the chapter start, to the chapter end.
            var window = PageStyle.Text($"{point.Label} · {PageStyle.Mmss(at)}–{PageStyle.Mmss(chapter.End)}", 15, PageStyle.Fg2);
            window.Margin = new Thickness(12, 0, 0, 0);
            window.VerticalAlignment = VerticalAlignment.Center;
            eyebrowRow.Children.Add(window);
        }

        var heading = PageStyle.Stack(22,
            eyebrowRow,
            PageStyle.Text(point.Headline ?? chapter.Title, 28, PageStyle.Fg0, null, true, lineHeight: 1.2, wrap: true),
            string.IsNullOrEmpty(point.Quote) ? null : PageStyle.Text("“" + point.Quote + "”", 19, PageStyle.Fg2, null, true, italic: true, lineHeight: 1.45, wrap: true),
            Visual(chapter, point, playback, compact), // framework / ledger / case-method visual
            CoachGrid(chapter, point, note, isLast, compact, state, rebuild));

        // The spine shows the point's N value as given, with no +1, unlike the chapter number in
        // the header.
        var num = PageStyle.Text(point.N.ToString(), 14, PageStyle.White, FontWeights.Bold);
        num.HorizontalAlignment = HorizontalAlignment.Center;
        num.VerticalAlignment = VerticalAlignment.Center;
        return PageStyle.WithSpine(heading, verdict, num, 0.35);
    }

    // The point's matching visual: a mini framework (PPF / STAR / case method),
    // the ledger view, the issue tree or the hypothesis track — or null for plain words.
    private static UIElement? Visual(AnalysisChapter chapter, CoachingPoint point, MeetingPagePlayback playback, bool compact)
    {
        // A visual needs both the matching Kind string, compared exactly, and the matching data on
        // the chapter. A framework point whose scheme isn't "ppf", "star" or "case" gets no
        // visual.
        if (point.Kind == "framework" && chapter.Framework is { } fw)
        {
            var seek = (Action<double>)playback.Seek;
            return fw.Scheme switch
            {
                "ppf" => ChapterVisuals.Ppf(fw, seek),
                "star" => ChapterVisuals.StarBar(fw, seek, compact),
                "case" => CaseVisuals.CaseFlow(fw, seek, compact),
                _ => null,
            };
        }
        if (point.Kind == "ledger" && chapter.Ledger is { } ledger)
            return ChapterVisuals.LedgerView(ledger, playback.Seek, compact);
        if (point.Kind == "issue_tree" && chapter.IssueTree is { } tree)
            return CaseVisuals.IssueTree(tree, playback.Seek, compact);
        if (point.Kind == "hypothesis" && chapter.Hypothesis is { } track)
            return CaseVisuals.Hypothesis(track, playback.Seek, compact);
        return null;
    }

    // The eyebrow tag for a case-method framework point — "Issue Tree · Decompose" from a "<scheme> · <time>" label,
    // or null when there isn't one.
    private static (string Scheme, string Time)? CaseTag(AnalysisChapter chapter, CoachingPoint point)
    {
        // A tag applies only to issue_tree and hypothesis points and to framework points whose
        // chapter framework scheme is "case". Every other point returns null here.
        if (point.Kind != "issue_tree" && point.Kind != "hypothesis" &&
            !(point.Kind == "framework" && chapter.Framework?.Scheme == "case")) return null;
        if (!(point.Label is { } label)) return null;
        // The search is ordinal and splits at the first " · " only, skipping its three characters.
        // "Issue Tree · Decompose" gives ("Issue Tree", "Decompose"), "A · B · C" gives ("A", "B ·
        // C"), and a label without the separator returns null.
        int sep = label.IndexOf(" · ", StringComparison.Ordinal);
        return sep >= 0 ? (label[..sep], label[(sep + 3)..]) : null;
    }

    // "What happened" flow paragraph, then the tinted keep/next-time box — side by side on a wide panel, stacked on a narrow one.
    // Returns null when there's nothing to show.
    private static UIElement? CoachGrid(AnalysisChapter chapter, CoachingPoint point, string tryText,
        bool isLast, bool compact, ChapterCardState state, Action rebuild)
    {
        var body = (point.Body ?? "").Trim();
        bool hasNotes = (chapter.Notes?.Count ?? 0) > 0;
        // The left column exists when the point has body text, or when this is the last section
        // and the chapter has at least one note. The right column exists when tryText is
        // non-empty.
        bool hasNoteStack = body.Length > 0 || isLast && hasNotes;
        if (!hasNoteStack && tryText.Length == 0) return null;

        var columns = new List<UIElement>();
        // If body is empty but the note stack exists, the column holds only the disclosure.
        if (hasNoteStack) columns.Add(PageStyle.Stack(10,
            body.Length > 0 ? PageStyle.Eyebrow("What happened", PageStyle.FgAccent, 11) : null,
            body.Length > 0 ? PageStyle.Text(body, 17, PageStyle.Fg1, lineHeight: 1.6, wrap: true) : null,
            isLast ? NotesDisclosure(chapter, state, rebuild) : null));
        if (tryText.Length > 0) columns.Add(PageStyle.TryBox(point.IsWentWell ? "Keep doing" : "Next time", tryText, 18, null, 14));
        // With both columns, the weights 1.5 and 1.0 favour the "what happened" text. A single
        // column gets the full weight. The compact flag is passed on to Columns.
        var row = PageStyle.Columns(columns.Count == 2 ? new[] { 1.5, 1.0 } : new[] { 1.0 }, 32, compact, 20, columns.ToArray());
        return PageStyle.TopRule(row, 24);
    }

    // An unevidenced reflect point: a cool left spine (reflection ≠ verdict) and a layer pill in place of the verdict pill;
    // below the headline and quote, the why and the "act on it" box.
    private static UIElement ReflectSection(AnalysisChapter chapter, CoachingPoint point, bool showsDisclosures,
        MeetingPagePlayback playback, bool compact, ChapterCardState state, Action rebuild)
    {
        // ReflectSection repeats the time fallback and quote-stripped note text of PointSection,
        // but its columns are labelled as reflection, not coaching.
        var at = point.At ?? chapter.Start;
        var note = (point.TryText ?? "").Trim().Trim('"', '“', '”').Trim();
        var body = (point.Body ?? "").Trim();
        bool hasNotes = (chapter.Notes?.Count ?? 0) > 0;
        // The "why" column follows the same rule as CoachGrid's note stack: body text, or the
        // disclosure section of a chapter that has notes.
        bool hasWhy = body.Length > 0 || showsDisclosures && hasNotes;

        var kindTag = (chapter.Label ?? "").Trim();
        // The chapter's own label wins when it is non-blank. Otherwise the chapter kind is run
        // through Nice and Capitalized.
        var kindText = kindTag.Length == 0 ? PageStyle.Capitalized(PageStyle.Nice(chapter.Kind)) : kindTag;

        // eyebrow row: reflect-layer pill + framework time window (left); the "Hear it ›" link (right) — no verdict pill
        var eyebrowRow = new DockPanel();
        var listen = PageStyle.ListenAt(at, () => playback.Seek(at));
        listen.Margin = new Thickness(8, 0, 0, 0);
        DockPanel.SetDock(listen, Dock.Right);
        eyebrowRow.Children.Add(listen);

        // The pill reuses the verdict-pill shape with neutral Bg2/Fg1 colours, so no went-well or
        // could-improve colour appears on a reflect point.
        var layerPill = PageStyle.VerdictPill(ReflectEyebrow(point.Reflect), PageStyle.Bg2, PageStyle.Fg1);
        DockPanel.SetDock(layerPill, Dock.Left);
        eyebrowRow.Children.Add(layerPill);

        // With kindText "Discussion" the range reads "Discussion · start–end". With an empty
        // kindText the prefix and its separator are left out entirely.
        var range = (kindText.Length == 0 ? "" : kindText + " · ") + PageStyle.Mmss(at) + "–" + PageStyle.Mmss(chapter.End);
        var window = PageStyle.Text(range, 15, PageStyle.Fg2);
        window.Margin = new Thickness(12, 0, 0, 0);
        window.VerticalAlignment = VerticalAlignment.Center;
        eyebrowRow.Children.Add(window);

        UIElement? extras = null;
        if (hasWhy || note.Length > 0)
        {
            var columns = new List<UIElement>();
            if (hasWhy) columns.Add(PageStyle.Stack(10,
                body.Length > 0 ? PageStyle.Eyebrow("Why it's worth thinking about", PageStyle.Fg3, 11) : null,
                body.Length > 0 ? PageStyle.Text(body, 17, PageStyle.Fg1, lineHeight: 1.6, wrap: true) : null,
                showsDisclosures ? NotesDisclosure(chapter, state, rebuild) : null));
            if (note.Length > 0)
            {
                var noteBox = PageStyle.TryBox("If you want to act on it", note, 16, null, 14);
                noteBox.Background = PageStyle.Bg1;
                noteBox.BorderBrush = PageStyle.Hairline;
                noteBox.BorderThickness = new Thickness(1);
                // cool the label off to Fg3 so the box reads as neutral
                if (noteBox.Child is StackPanel inner && inner.Children is { Count: > 0 } && inner.Children[0] is TextBlock lbl)
                    lbl.Foreground = PageStyle.Fg3;
                columns.Add(noteBox);
            }
            // The column weights are the same 1.5 : 1.0 split as in CoachGrid, and the result sits
            // under a top rule.
            extras = PageStyle.TopRule(PageStyle.Columns(columns.Count == 2 ? new[] { 1.5, 1.0 } : new[] { 1.0 }, 32, compact, 20, columns.ToArray()), 24);
        }

        var heading = PageStyle.Stack(22,
            eyebrowRow,
            PageStyle.Text(point.Headline ?? chapter.Title, 28, PageStyle.Fg0, null, true, lineHeight: 1.2, wrap: true),
            string.IsNullOrEmpty(point.Quote) ? null : PageStyle.Text("“" + point.Quote + "”", 19, PageStyle.Fg2, null, true, italic: true, lineHeight: 1.45, wrap: true),
            extras);

        // A reflect spine shows a glyph chosen by reflect kind instead of a point number, drawn in
        // the neutral Bg3 colour.
        var num = PageStyle.Icon(ReflectGlyph(point.Reflect), 13, PageStyle.Fg2);
        num.FontWeight = FontWeights.Bold;
        num.HorizontalAlignment = HorizontalAlignment.Center;
        return PageStyle.WithSpine(heading, PageStyle.Bg3, num, 1.0);
    }

    // The reflect point's section eyebrow — a title for the "question worth asking" space.
    internal static string ReflectEyebrow(string? kind) => kind switch
    {
        "poke" => "Worth poking at",
        "contribute" => "If you want to add something",
        _ => "A question worth asking",
    };

    /// <summary>
    /// The keys here are the same three cases as ReflectEyebrow, so each title keeps its own icon.
    /// </summary>
    private static string ReflectGlyph(string? kind) => kind switch
    {
        "poke" => "\uE721",
        "contribute" => "\uE710",
        _ => "\uE9CE",
    };

    // A quiet text-only chapter: one context entry instead of a verdict, the chapter gist as a lead-in,
    // and the matching notes as an accent list.
    private static FrameworkElement QuietPoint(AnalysisChapter chapter, MeetingPagePlayback playback, ChapterCardState state, Action rebuild)
    {
        var kindLabel = PageStyle.Capitalized(PageStyle.Nice(chapter.Kind));
        // Null notes become an empty list, which leads to the placeholder sentence below and not
        // an empty bullet list.
        var details = (chapter.Notes ?? new List<ChapterNote>()).Select(n => n.Text).ToList();

        var heading = new DockPanel();
        // A quiet chapter has no point time, so its listen link seeks to the chapter start.
        var listen = PageStyle.ListenAt(chapter.Start, () => playback.Seek(chapter.Start));
        DockPanel.SetDock(listen, Dock.Right);
        heading.Children.Add(listen);

        var contextPill = PageStyle.VerdictPill("Context", PageStyle.Bg3, PageStyle.Fg2);
        DockPanel.SetDock(contextPill, Dock.Left);
        heading.Children.Add(contextPill);

        var rangeText = $"{kindLabel} · {PageStyle.Mmss(chapter.Start)}–{PageStyle.Mmss(chapter.End)}";
        var window = PageStyle.Text(rangeText, 15, PageStyle.Fg2);
        window.Margin = new Thickness(12, 0, 8, 0);
        window.VerticalAlignment = VerticalAlignment.Center;
        heading.Children.Add(window);

        // The placeholder states that no notes apply, so the "In the notes" heading always has
        // something under it.
        UIElement detailsEl = details.Count > 0
            ? PageStyle.Bullets(details, 16, 1.55, PageStyle.Fg1, gap: 6)
            : PageStyle.Text("Nothing in the notes maps to this chapter.", 13, PageStyle.Fg3, wrap: true);

        var inner = PageStyle.Stack(22,
            heading,
            string.IsNullOrEmpty(chapter.Gist) ? null : PageStyle.Text(chapter.Gist, 16, PageStyle.Fg2, lineHeight: 1.55, wrap: true),
            PageStyle.TopRule(PageStyle.Stack(10,
                PageStyle.Eyebrow("In the notes", PageStyle.FgAccent, 11),
                detailsEl), 24));

        // A middle dot takes the place of a point number on this spine.
        var num = PageStyle.Text("·", 18, PageStyle.Fg2);
        num.HorizontalAlignment = HorizontalAlignment.Center;
        num.VerticalAlignment = VerticalAlignment.Center;
        return PageStyle.WithSpine(inner, PageStyle.BorderStrong, num, 0.8);
    }

    // "In the notes · N" disclosure holding the chapter's raw uploaded-note lines.
    private static UIElement? NotesDisclosure(AnalysisChapter chapter, ChapterCardState state, Action rebuild)
    {
        // Returning null when there are no notes lets callers pass the result straight into a
        // Stack.
        var notes = (chapter.Notes ?? new List<ChapterNote>()).Select(n => n.Text).ToList();
        if (notes.Count == 0) return null;
        // The header shows the note count, for example "In the notes · 3". Clicking it flips
        // state.NotesOpen and calls rebuild, so the open state only shows up once the card is
        // rebuilt. The bullets are passed as a factory, not as a built element.
        return PageStyle.Disclosure($"In the notes · {notes.Count}", state.NotesOpen, () => { state.NotesOpen = !state.NotesOpen; rebuild(); },
            () => PageStyle.Bullets(notes, 14, 1.45, PageStyle.Fg1, gap: 4), indent: true);
    }

    // The per-chapter voice summary: a short observation (your behavior here) and any deliberate delivery
    // moments in this chapter (each seekable). Scoping is by moment time, not by array index.
    private static FrameworkElement? VoiceLine(MeetingAnalysis analysis, AnalysisChapter chapter, Action<int> onHearMoment)
    {
        // VoiceLine returns null unless the analysis has a voice object with Available set to
        // true.
        var voice = analysis.Voice;
        if (voice is not { Available: true }) return null;
        // ChapterLines is matched on chapter.N, and the first match wins. When nothing matches,
        // FirstOrDefault yields a default tuple whose Line is null.
        var line = (voice.ChapterLines ?? new List<(int, string)>()).FirstOrDefault(l => l.Chapter == chapter.N).Line;
        // Each marker is paired with its index in the full Markers list before filtering. That way
        // onHearMoment receives an index into voice.Markers, not into this chapter's subset.
        var marked = (voice.Markers ?? new List<VoiceMarker>())
            .Select((m, i) => (m, i))
            .Where(x => x.m.At >= chapter.Start && x.m.At < chapter.End)
            .ToList();
        if (line == null && marked.Count == 0) return null;

        var box = new StackPanel();
        box.Children.Add(PageStyle.Eyebrow("How you sounded", null, 11));
        if (line != null)
        {
            var lineText = PageStyle.Text(line, 15, PageStyle.Fg1, lineHeight: 1.5, wrap: true);
            lineText.Margin = new Thickness(0, 8, 0, 0);
            box.Children.Add(lineText);
        }
        foreach (var (marker, index) in marked)
        {
            var rowColor = PageStyle.ColorFor(marker.Verdict);
            var row = new DockPanel();

            // The right-hand "Hear it ›" affordance, with the marker's time beside it.
            var hearIt = PageStyle.Text("Hear it ›", 13, PageStyle.FgAccent, FontWeights.Bold);
            hearIt.Margin = new Thickness(10, 0, 0, 0);
            DockPanel.SetDock(hearIt, Dock.Right);
            row.Children.Add(hearIt);
            var mmss = PageStyle.Mono(PageStyle.Text(PageStyle.Mmss(marker.At), 13, PageStyle.Fg3));
            mmss.Margin = new Thickness(10, 0, 0, 0);
            DockPanel.SetDock(mmss, Dock.Right);
            row.Children.Add(mmss);
            var dot = PageStyle.Dot(rowColor, 8);
            dot.Margin = new Thickness(0, 0, 10, 0);
            DockPanel.SetDock(dot, Dock.Left);
            row.Children.Add(dot);
            var name = PageStyle.Text(marker.Name, 13, rowColor, FontWeights.Bold);
            name.Margin = new Thickness(0, 0, 10, 0);
            DockPanel.SetDock(name, Dock.Left);
            row.Children.Add(name);
            // The row's filling text uses OneLiner, then Headline, then an empty string.
            row.Children.Add(PageStyle.Text(marker.OneLiner ?? marker.Headline ?? "", 13, PageStyle.Fg1));
            // Vertical centring is applied after all five children are added, so the dot, name,
            // text, time and label share one baseline band.
            foreach (var child in row.Children) ((FrameworkElement)child).VerticalAlignment = VerticalAlignment.Center;

            var pill = new Border
            {
                Child = row,
                Padding = new Thickness(14, 10, 14, 10),
                CornerRadius = new CornerRadius(10),
                Background = PageStyle.Bg1,
                BorderBrush = PageStyle.Hairline,
                BorderThickness = new Thickness(1),
            };
            // The foreach deconstruction gives a new index variable on each pass, so every
            // button's closure reports its own marker.
            var btn = PageStyle.Plain(pill, () => onHearMoment(index));
            btn.Margin = new Thickness(0, 8, 0, 0);
            box.Children.Add(btn);
        }
        // The voice block gets its own top rule, with a spacing argument of 18 instead of the 24
        // used by the sections.
        return PageStyle.TopRule(box, 18);
    }
}
