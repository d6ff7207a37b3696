/*
 * Builds the meeting page's WPF sections (the notice for a meeting that has no analysis, the
 * summary, the transcript and the practice scenarios) as fresh element trees from analysis data
 * and the current page state. Clicks never change a tree in place, apart from the copy pill's
 * label. They call caller-supplied callbacks such as onToggle, setOpen, setCopied and onGenerate,
 * and the caller must rebuild the section to show the new state. The summary and transcript share
 * one clickable head with a copy pill and a chevron, and each section sits inside a top rule. The
 * transcript appends every turn and its row to the caller's rows list, and each line seeks
 * playback. Practice rows open a brief that can also be copied as plain text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using ValbeLix.Core.Models;

namespace ValbeLix.App.Views.MeetingPage;

/// <summary>
/// The meeting page's content sections: the notice for a meeting that could
/// not be analyzed, its summary, its transcript and its practice scenarios.
/// </summary>
internal static class PageSections
{
    // --- Shared head ------------------------------------------------------

    private static UIElement CollapsibleHead(
        string glyph, string title, string subtitle, bool isOpen, Action onCopy, Action onToggle)
    {
        // Four columns hold the icon tile, the title block, the copy pill and the chevron. The
        // star column takes the leftover width, so the pill and chevron stay at the right edge.
        var head = new Grid();
        head.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        head.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        head.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        head.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var tile = PageStyle.IconTile(glyph);
        tile.Margin = new Thickness(0, 0, 12, 0);
        head.Children.Add(tile);

        var text = PageStyle.Stack(2, [
            PageStyle.Text(title, 20, PageStyle.Fg0, weight: FontWeights.Bold),
            PageStyle.Text(subtitle, 13, PageStyle.Fg3),
        ]);
        text.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetColumn(text, 1);
        head.Children.Add(text);

        // copy starts as null so the click lambda can refer to the button it belongs to, which is
        // assigned by the time anyone clicks. The "Copied" text is set inside the pill's Border
        // only if the content has that shape, and it lasts only until the caller rebuilds the
        // head.
        Button? copy = null;
        copy = PageStyle.OutlinePill("Copy", () =>
        {
            onCopy();
            // Acknowledge in place.
            if (copy?.Content is Border { Child: TextBlock badge }) badge.Text = "Copied";
        });
        copy.Margin = new Thickness(12, 0, 12, 0);
        Grid.SetColumn(copy, 2);
        head.Children.Add(copy);

        // The chevron only reflects the isOpen value passed in. Toggling runs onToggle, and the
        // caller must rebuild for the chevron and the body to change.
        var chevron = PageStyle.Text(isOpen ? "▾" : "›", 13, PageStyle.Fg3, wrap: false);
        chevron.Width = 14;
        chevron.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetColumn(chevron, 3);
        head.Children.Add(chevron);

        // The whole card is one plain button that runs onToggle, with the copy pill nested inside
        // it. Its automation name is just the title, so assistive tools announce "Summary" or
        // "Transcript" rather than the composed contents.
        var button = PageStyle.Plain(
            PageStyle.Card(head, new Thickness(20, 16, 20, 16), 16,
                stroke: null, strokeWidth: 1),
            onToggle);
        AutomationProperties.SetName(button, title);
        return button;
    }

    // --- Unanalyzable meeting --------------------------------------------

    /// <summary>
    /// The one honest sentence about why there is no analysis, matching
    /// <see cref="Unanalyzable"/>. "It is too short" and "it is not a
    /// conversation" mean different things, and collapsing the second into
    /// the first is a false promise about the next recording.
    /// </summary>
    public static string UnanalyzableMessage(Unanalyzable info)
    {
        // Not-a-meeting is checked first, so it wins even when word and minute counts are present.
        if (info.IsNotAMeeting) return "It sounds like a video or audio clip, with no conversation to coach.";

        // A missing word count counts as zero, and zero or negative gives the no-speech sentence
        // before minutes are looked at.
        var words = info.Words ?? 0;
        if (words <= 0) return "There is no speech in it to coach.";

        // The singular is used only for exactly 1. For example, 37 words with Minutes 0.4 gives
        // "It has 37 words in under a minute, which is too little to coach."
        var count = words == 1 ? "1 word" : $"{words} words";
        switch (info.Minutes)
        {
            // Missing or non-positive minutes leave the duration out of the sentence entirely.
            case null or <= 0:
                return $"It has {count}, which is too little to coach.";
            case < 1:
                return $"It has {count} in under a minute, which is too little to coach.";
            default:
                // Math.Round defaults to rounding halves to even, so 1.4 gives "1 minute", 1.5
                // gives 2 and 2.5 also gives 2.
                var minutes = (int)Math.Round(info.Minutes.Value);
                return $"It has {count} over {(minutes == 1 ? "1 minute" : $"{minutes} minutes")}, which is too little to coach.";
        }
    }

    /// <summary>
    /// Delete and Keep are both left to the caller. This card only lays out the heading, the reason
    /// sentence, a note and the two pills, capped at 720 wide and aligned left.
    /// </summary>
    public static UIElement UnanalyzableCard(Unanalyzable info, Action onDelete, Action onKeep)
    {
        var delete = PageStyle.FilledPill("Delete meeting", onDelete,
            fill: PageStyle.FgSerious, hPad: 32);

        var keep = PageStyle.OutlinePill("Keep it", onKeep, hPad: 32);
        keep.Margin = new Thickness(10, 0, 0, 0);

        var actions = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Margin = new Thickness(0, 8, 0, 0),
        };
        actions.Children.Add(delete);
        actions.Children.Add(keep);

        var text = PageStyle.Stack(8, [
            PageStyle.Text("This looks like a test recording", 20, PageStyle.Fg0, weight: FontWeights.Bold),
            PageStyle.Text(UnanalyzableMessage(info), 15, PageStyle.Fg1),
            PageStyle.Text("You can delete it, or keep it to read the notes and transcript.",
                13, PageStyle.Fg3),
            actions,
        ]);

        // The tile glyph differs between the not-a-meeting case and the too-little-speech case.
        var tile = PageStyle.IconTile(info.IsNotAMeeting ? "\uE8B2" : "\uE9D9");
        tile.Margin = new Thickness(0, 0, 16, 0);
        tile.VerticalAlignment = VerticalAlignment.Top;

        // The tile is docked left and keeps its width. The text stack is added last, so it fills
        // the rest because a DockPanel's last child fills by default.
        var dock = new DockPanel();
        DockPanel.SetDock(tile, Dock.Left);
        dock.Children.Add(tile);
        dock.Children.Add(text);

        return new Border
        {
            Child = dock,
            Padding = new Thickness(20),
            CornerRadius = new CornerRadius(16),
            Background = PageStyle.BgCard,
            BorderBrush = PageStyle.Hairline,
            BorderThickness = new Thickness(1),
            MaxWidth = 720,
            HorizontalAlignment = HorizontalAlignment.Left,
            Margin = new Thickness(0, 8, 0, 0),
        };
    }

    // --- Summary ----------------------------------------------------------

    public static UIElement Summary(
        string summary, bool isOpen, Action onCopy, Action onToggle,
        Func<string, UIElement> renderMarkdown)
    {
        // Passing a null separator array splits on any whitespace, and empty entries are dropped.
        // So "a  b\n c" counts 3 words and an empty summary reports 0.
        var words = summary.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries).Length;
        var column = new StackPanel();
        column.Children.Add(CollapsibleHead(
            PageStyle.IconDocument, "Summary",
            $"Generated from the transcript · {words} words", isOpen, onCopy, onToggle));
        // When the section is closed only the head is built, and renderMarkdown is never called.
        if (isOpen)
        {
            var content = renderMarkdown(summary);
            // The margin is set only if the renderer returns a FrameworkElement; any other
            // UIElement is added as it is.
            if (content is FrameworkElement fe) fe.Margin = new Thickness(30, 18, 8, 4);
            column.Children.Add(content);
        }
        return PageStyle.TopRule(column);
    }

    // --- Transcript (scrollable, with jump-to-timestamp) ------------------

    public static UIElement Transcript(
        MeetingAnalysis analysis, MeetingPagePlayback playback, bool isOpen,
        Action onCopy, Action onToggle,
        List<(AnalysisTurn Turn, Border View)> rows,
        IReadOnlyDictionary<string, string>? renames = null)
    {
        // The label treats Duration as seconds, divided by 60 and rounded half to even. So 90
        // gives 2 min and 150 also gives 2 min.
        var column = new StackPanel();
        column.Children.Add(CollapsibleHead(
            PageStyle.IconDocument, "Transcript",
            $"{(int)Math.Round(analysis.Duration / 60)} min · {analysis.Turns.Count} turns",
            isOpen, onCopy, onToggle));
        if (isOpen)
        {
            // Transcripts with timed turns get seekable rows and fill the caller's rows list.
            // Otherwise a selectable text block is shown and rows is left untouched.
            var content = analysis.HasTimedTurns
                ? TimedTurns(analysis, playback, rows, renames)
                : PlainTranscript(analysis, renames);
            if (content is FrameworkElement fe) fe.Margin = new Thickness(0, 14, 0, 0);
            column.Children.Add(content);
        }
        return PageStyle.TopRule(column);
    }

    /// <summary>
    /// One (turn, view) pair is appended to rows for each turn, in turn order. The list is not
    /// cleared here, so pairs from earlier calls stay in it.
    /// </summary>
    private static UIElement TimedTurns(
        MeetingAnalysis analysis, MeetingPagePlayback playback,
        List<(AnalysisTurn Turn, Border View)> rows,
        IReadOnlyDictionary<string, string>? renames)
    {
        // The hint only reflects HasAudio. Clicking a line calls Seek either way.
        var hint = PageStyle.Text(
            "↳  " + (playback.HasAudio ? "Click a line to jump" : "No audio for this meeting on this PC"),
            11, PageStyle.Fg4);
        hint.Margin = new Thickness(8, 6, 8, 0);

        var lines = new StackPanel();
        foreach (var turn in analysis.Turns)
        {
            var view = TurnRow(analysis, turn, playback, renames);
            rows.Add((turn, view));
            // Each line seeks to its own turn's start, because foreach gives the lambda a fresh
            // turn variable on every pass.
            var line = PageStyle.Plain(view, () => playback.Seek(turn.Start));
            // The automation name spells out the time, speaker and text, so the button is
            // announced as the line it stands for.
            AutomationProperties.SetName(line,
                $"{PageStyle.Mmss(turn.Start)} {analysis.SpeakerName(turn, renames)}: {turn.Text}");
            lines.Children.Add(line);
        }

        // A scroller with its own wheel, which hands the gesture on to the
        // page once it reaches its top or bottom.
        var scroller = new ScrollViewer
        {
            Content = lines,
            MaxHeight = 300,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Padding = new Thickness(0, 6, 0, 6)
        };

        // A positive Delta means the wheel turned up. The gesture is passed on only when the
        // scroller is already at the edge in that direction: an upward turn at offset 0, or a
        // downward turn at ScrollableHeight. Anywhere in between, the scroller keeps the wheel and
        // scrolls itself.
        scroller.PreviewMouseWheel += (_, e) =>
        {
            bool atTop = scroller.VerticalOffset <= 0 && e.Delta > 0;
            bool atBottom = scroller.VerticalOffset >= scroller.ScrollableHeight && e.Delta < 0;
            if (!atTop && !atBottom) return;

            // Marking the preview as handled also suppresses the paired MouseWheel on the
            // scroller. If the visual parent is not a UIElement, the gesture is dropped rather
            // than passed on.
            e.Handled = true;
            // Re-raise from the parent itself, as a fresh event, so the
            // scroller does not receive it again and the page scrolls on
            // that one gesture.
            if (VisualTreeHelper.GetParent(scroller) is UIElement parent)
                parent.RaiseEvent(new MouseWheelEventArgs(e.MouseDevice, e.Timestamp, e.Delta)
                {
                    RoutedEvent = UIElement.MouseWheelEvent
                });
        };

        return PageStyle.Stack(0, [hint, scroller]);
    }

    private static Border TurnRow(
        MeetingAnalysis analysis, AnalysisTurn turn, MeetingPagePlayback playback,
        IReadOnlyDictionary<string, string>? renames)
    {
        // "Me" is matched exactly and case-sensitively against the raw speaker value, not against
        // the renamed display name.
        bool me = turn.Speaker == "Me";

        var row = new Grid();
        // Fixed widths of 36 for the time and 92 for the speaker keep every row's text starting at
        // the same place. Speaker names do not wrap, so a long name is held to its column.
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(36) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(92) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        var time = PageStyle.Mono(PageStyle.Text(PageStyle.Mmss(turn.Start), 12, PageStyle.Fg4, wrap: false));
        time.TextAlignment = TextAlignment.Right;
        time.Margin = new Thickness(0, 2, 0, 0);
        row.Children.Add(time);

        var who = PageStyle.Text(analysis.SpeakerName(turn, renames), 12,
            // The accent is what tells whose words these are.
            me ? PageStyle.FgAccent : PageStyle.Fg3, FontWeights.Bold, wrap: false);
        who.TextAlignment = TextAlignment.Right;
        who.Margin = new Thickness(8, 2, 8, 0);
        Grid.SetColumn(who, 1);
        row.Children.Add(who);

        var said = PageStyle.Text(turn.Text, 14, PageStyle.Fg0, lineHeight: 1.5);
        Grid.SetColumn(said, 2);
        row.Children.Add(said);

        // A transparent background is what makes the whole strip clickable,
        // not just the words in it.
        return new Border
        {
            Child = row,
            Padding = new Thickness(4, 3, 4, 3),
            CornerRadius = new CornerRadius(4),
            Background = Brushes.Transparent,
            // Seeking is the point of the transcript, and it needs to read
            // as a control rather than as static text.
            Cursor = System.Windows.Input.Cursors.Hand
        };
    }

    private static UIElement PlainTranscript(MeetingAnalysis analysis, IReadOnlyDictionary<string, string>? renames)
    {
        // A transcript that is empty or only whitespace counts as none.
        var transcript = analysis.PlainTranscript(renames);
        if (string.IsNullOrWhiteSpace(transcript))
        {
            var empty = PageStyle.Text("No transcript available.", 13, PageStyle.Fg3);
            empty.Margin = new Thickness(8);
            return empty;
        }

        // Selectable text, not a TextBlock: a transcript is text someone
        // quotes into their next meeting.
        var body = PageStyle.SelectableText(transcript, 14, PageStyle.Fg1, null, 1.55);
        body.Margin = new Thickness(8);
        // This uses the same 300 height cap as the timed list, but it has no wheel hand-off
        // handler of its own.
        return new ScrollViewer { Content = body, MaxHeight = 300,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
    }

    // --- Practice ---------------------------------------------------------

    public static UIElement Practice(
        MeetingAnalysis analysis,
        IReadOnlyList<PracticeScenario>? scenarios,
        bool isGenerating, string? errorText, bool isBlocked,
        int? open, int? copied, Action onGenerate,
        Action<int?> setOpen, Action<int> setCopied,
        Func<PracticeScenario, int> sessionCount,
        int? starting, int? failed, Action<int, PracticeScenario> onPractice,
        bool compact)
    {
        var column = new StackPanel();

        // The order matters in this DockPanel. The button docked right is added first, then the
        // icon and the title docked left. The subtitle is added last, so it fills the middle and
        // trims with an ellipsis when space runs short.
        var head = new DockPanel();
        // A null list means nothing has been generated yet, so the button offers Generate. Any
        // non-null list, even an empty one, switches the label to Regenerate.
        var generate = scenarios is null ? GenerateButton("Generate", "Generating…") : GenerateButton("Regenerate", "Regenerating…");
        DockPanel.SetDock(generate, Dock.Right);
        head.Children.Add(generate);

        var subtitle = PageStyle.Text(
            scenarios is null
                ? "Turn this meeting’s coaching into short role-plays"
                : "Built from this meeting’s coaching",
            13, PageStyle.Fg3, wrap: false);
        subtitle.TextTrimming = TextTrimming.CharacterEllipsis;
        subtitle.VerticalAlignment = VerticalAlignment.Center;
        subtitle.Margin = new Thickness(12, 0, 12, 0);

        var icon = PageStyle.Icon(PageStyle.IconMic, 17, PageStyle.FgAccent);
        icon.VerticalAlignment = VerticalAlignment.Center;
        var titleText = PageStyle.Text("Practice scenarios", 22, PageStyle.Fg0, weight: FontWeights.Bold, wrap: false);
        titleText.Margin = new Thickness(12, 0, 0, 0);
        titleText.VerticalAlignment = VerticalAlignment.Center;

        DockPanel.SetDock(icon, Dock.Left);
        DockPanel.SetDock(titleText, Dock.Left);
        head.Children.Add(icon);
        head.Children.Add(titleText);
        head.Children.Add(subtitle);
        column.Children.Add(head);

        // With no list, only an error row can follow the head.
        if (scenarios is null)
        {
            var errorRow = ErrorRow();
            if (errorRow is not null) column.Children.Add(errorRow);
            return PageStyle.TopRule(column);
        }

        // An empty list shows this note, and the loop below then adds no rows.
        if (scenarios.Count == 0)
        {
            var none = PageStyle.Text(
                "No coaching point in this meeting is worth a role-play right now.",
                13, PageStyle.Fg3);
            none.Margin = new Thickness(0, 20, 0, 6);
            column.Children.Add(none);
        }

        for (int i = 0; i < scenarios.Count; i++)
        {
            // open, copied and failed are single indexes, so at most one row at a time is opened,
            // marked as copied or marked as failed. starting is passed whole because every row
            // needs it to decide its Practice button.
            var row = ScenarioRow(analysis, i, scenarios[i],
                isOpen: open == i, copied: copied == i,
                setOpen, setCopied, sessionCount(scenarios[i]),
                starting, failed == i, onPractice, compact);
            // The first row sits 14 below the head, and each later row sits 10 below the one
            // before.
            row.Margin = new Thickness(0, i == 0 ? 14 : 10, 0, 0);
            column.Children.Add(row);
        }

        // The error row also appears under a non-null list, below the rows, so an error from a
        // later attempt does not replace the existing scenarios.
        var footer = ErrorRow();
        if (footer is not null) column.Children.Add(footer);
        return PageStyle.TopRule(column);

        // This local function reads isGenerating, isBlocked and onGenerate from the enclosing
        // call.
        Button GenerateButton(string idle, string running)
        {
            var title = isGenerating ? running : idle;
            var tooltip = isBlocked
                ? "A new analysis is running. Its scenarios can be made when it finishes."
                : "Make role-plays from this meeting’s coaching points";
            var button = PageStyle.OutlinePill(title, onGenerate, tooltip: tooltip);
            // While generating, the pill's inner content becomes an indeterminate bar next to the
            // same label. Child is cleared first because a TextBlock can have only one logical
            // parent, and adding it to the new row while it is still attached would throw.
            if (isGenerating && button.Content is Border { Child: TextBlock label } pill)
            {
                pill.Child = null;
                pill.Child = PageStyle.Row(6, [
                    new ProgressBar
                    {
                        IsIndeterminate = true, Width = 18, Height = 3,
                        Foreground = PageStyle.FgAccent, Background = PageStyle.Bg3,
                        BorderThickness = new Thickness(0), VerticalAlignment = VerticalAlignment.Center
                    },
                    label]);
            }
            // The button is disabled while generating or while blocked. The Try again link below
            // follows the same isBlocked rule.
            button.IsEnabled = !isGenerating && !isBlocked;
            // A disabled button shows no tooltip on its own, and the tooltip
            // is what says why it is disabled.
            ToolTipService.SetShowOnDisabled(button, true);
            return button;
        }

        UIElement? ErrorRow()
        {
            // The error is hidden while a generation runs, so the previous failure does not sit
            // beside the new attempt. A null result tells the caller to add nothing.
            if (string.IsNullOrEmpty(errorText) || isGenerating) return null;

            var retry = PageStyle.Plain(
                PageStyle.Text("Try again", 13, PageStyle.FgAccent, FontWeights.Medium, wrap: false),
                onGenerate, "Try again");
            retry.IsEnabled = !isBlocked;
            var row = PageStyle.Row(10, [
                PageStyle.Text(errorText, 13, PageStyle.Fg3, wrap: true),
                retry]);
            row.Margin = new Thickness(0, 10, 0, 0);
            return row;
        }
    }

    private static string? ChapterTitle(MeetingAnalysis analysis, PracticeScenario scenario)
    {
        // A Chapter value n is matched first against a chapter whose N is n - 1, and only then
        // against N == n. For example, Chapter 3 takes the chapter numbered 2 if there is one,
        // otherwise the one numbered 3. No match gives null and no "from" suffix.
        if (scenario.Chapter is not int n) return null;
        var found = analysis.Chapters.FirstOrDefault(c => c.N == n - 1)
                    ?? analysis.Chapters.FirstOrDefault(c => c.N == n);
        return found?.Title;
    }

    private static FrameworkElement ScenarioRow(
        MeetingAnalysis analysis, int index, PracticeScenario s,
        bool isOpen, bool copied, Action<int?> setOpen, Action<int> setCopied,
        int sessions, int? starting, bool failed,
        Action<int, PracticeScenario> onPractice, bool compact)
    {
        // The meta line grows part by part. For example, role "Manager", trait "impatient" and
        // chapter "Pricing" give "Role-play with: Manager · impatient · from Pricing".
        string character = s.CharacterRole ?? "Interviewer";
        var meta = $"Role-play with: {character}";
        if (!string.IsNullOrEmpty(s.CharacterTrait)) meta = $"{meta} · {s.CharacterTrait}";
        if (ChapterTitle(analysis, s) is { } chapter) meta = $"{meta} · from {chapter}";

        // Folded, the description is clipped to two lines so the list stays
        // short to scan; opened, it shows in full.
        var blurb = PageStyle.Text(s.Description ?? "", 14, PageStyle.Fg2, lineHeight: 1.5);
        if (!isOpen)
        {
            // 42 is two lines of 21, which is the size of 14 times the 1.5 line height.
            blurb.MaxHeight = 42;
            blurb.TextTrimming = TextTrimming.CharacterEllipsis;
        }

        // A failed launch leaves no trace anywhere else, so say so here, on
        // the row that failed.
        var text = PageStyle.Stack(4, [
            PageStyle.Text(s.Title, 15, PageStyle.Fg0, weight: FontWeights.Bold),
            blurb,
            PageStyle.Text(meta, 12, PageStyle.Fg3),
            failed ? PageStyle.Text("Could not open the practice. Try again.", 12, PageStyle.Fg3) : null,
        ]);
        text.Margin = new Thickness(0, 0, 14, 0);
        text.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetColumn(text, 1);

        var actions = new StackPanel { Orientation = Orientation.Horizontal };
        actions.VerticalAlignment = VerticalAlignment.Center;
        // The session count shows only when it is above zero, as "1 session" or "3 sessions".
        if (sessions > 0)
        {
            var played = PageStyle.Text(
                $"{sessions} session{(sessions == 1 ? "" : "s")}", 12, PageStyle.Fg3, wrap: false);
            played.VerticalAlignment = VerticalAlignment.Center;
            played.Margin = new Thickness(0, 0, 12, 0);
            actions.Children.Add(played);
        }

        // Details calls setOpen with null to close this row or with its index to open it. Because
        // open holds one index, opening one row closes any other row on rebuild.
        Button expand = PageStyle.Plain(
            PageStyle.Text(isOpen ? "Hide details" : "Details", 13, PageStyle.Fg2, FontWeights.Medium, wrap: false),
            () => setOpen(isOpen ? null : index),
            isOpen ? "Hide the brief" : "Show the brief");
        expand.VerticalAlignment = VerticalAlignment.Center;
        expand.Margin = new Thickness(0, 0, 12, 0);
        actions.Children.Add(expand);

        // Disabled while any scenario's session is being made, so only one
        // practice opens at a time.
        Button play = PageStyle.FilledPill(
            starting == index ? "Opening…" : "Practice ›", () => onPractice(index, s),
            PageStyle.Accent, 32, 14, 13, true, "Open this role-play in Practice");
        // Only the row whose index equals starting reads "Opening…", but every row's button stays
        // disabled until starting goes back to null.
        play.IsEnabled = starting is null;
        actions.Children.Add(play);

        // text and actions take columns 1 and 2, and the tile stays in the default column 0.
        Grid.SetColumn(actions, 2);

        var head = new Grid();
        head.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        head.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        head.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var tile = PageStyle.IconTile(PageStyle.IconMic);
        tile.Margin = new Thickness(0, 0, 14, 0);
        head.Children.Add(tile);
        head.Children.Add(text);
        head.Children.Add(actions);

        var column = new StackPanel();
        column.Children.Add(head);
        // The brief is built only for the open row.
        if (isOpen) column.Children.Add(Brief(index, s, copied, setCopied, compact));

        // The stroke marks which row the brief beneath belongs to. Without
        // it the brief reads as a dump hanging off the list rather than as
        // this row's own content.
        return PageStyle.Card(column, new Thickness(18, 16, 18, 16), 14,
            isOpen ? PageStyle.AccentDark : PageStyle.Hairline, 1);
    }

    /// <summary>The opened row's brief: where the practice starts and what it is judged on.</summary>
    private static UIElement Brief(int index, PracticeScenario s, bool copied, Action<int> setCopied, bool compact)
    {
        // This local helper puts an eyebrow label above its content.
        UIElement Column(string eyebrow, UIElement content) =>
            PageStyle.Stack(6, [PageStyle.Eyebrow(eyebrow), content]);

        // The role is lower-cased so the eyebrow reads, for example, "Brief for the manager".
        var role = (s.CharacterRole ?? "interviewer").ToLowerInvariant();
        // The three columns get equal weights, and compact is passed through to PageStyle.Columns
        // unchanged.
        var columns = PageStyle.Columns(
            [1, 1, 1], 16, compact, 16, [
                Column("They open with",
                    PageStyle.Text($"“{s.OpeningLine}”", 17, PageStyle.Fg1, weight: FontWeights.Bold, italic: true, lineHeight: 1.4)),
                Column($"Brief for the {role}",
                    PageStyle.Text(s.Brief ?? "", 14, PageStyle.Fg1, lineHeight: 1.5)),
                Column("You’re judged on",
                    PageStyle.Bullets(s.Criteria ?? [], size: 14, lineHeight: 1.5, color: PageStyle.Fg1)),
            ]);

        // The label comes from the copied flag, so after setCopied(index) the caller's rebuild
        // shows "Copied" on this row only. What goes to the clipboard is BriefText, not the
        // rendered columns.
        var copy = PageStyle.OutlinePill(copied ? "Copied" : "Copy brief",
            () =>
            {
                PageStyle.Copy(BriefText(s));
                setCopied(index);
            }, hPad: 32);

        var body = PageStyle.TopRule(PageStyle.Stack(16, [columns, copy]), 16);
        body.Margin = new Thickness(0, 20, 0, 0);
        return body;
    }

    /// <summary>
    /// The lines are joined with "\n". The empty strings become blank lines between sections, and
    /// each criterion becomes a "- " line, so with criteria A and B the text ends "Judged on:\n-
    /// A\n- B".
    /// </summary>
    private static string BriefText(PracticeScenario s)
    {
        var lines = new List<string>
        {
            s.Title,
            "",
            s.Description ?? "",
            "",
            "Role-play with: " + s.CharacterRole + (string.IsNullOrEmpty(s.CharacterTrait) ? "" : " · " + s.CharacterTrait),
            "They open with: " + s.OpeningLine,
            "",
            "Brief: " + s.Brief,
            "",
            "Judged on:",
        };
        lines.AddRange((s.Criteria ?? []).Select(c => "- " + c));
        return string.Join("\n", lines);
    }
}
