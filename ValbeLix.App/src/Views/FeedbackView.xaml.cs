/*
 * Builds the 360-feedback screen in code from the feedback service's cached cycles, and clears and
 * rebuilds the whole card list on every render instead of updating elements in place. On load it
 * subscribes to the service's Changed event, which is marshalled to the UI thread, then starts a
 * fetch; on unload it unsubscribes. Per-cycle view state is kept in id-keyed collections so it
 * survives each rebuild: which cards are expanded, which cycles are sending reminders, and the
 * last reminder result. Card actions call the service without calling Render themselves, so their
 * effect appears when Changed fires or another render runs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using ValbeLix.App.Services;
using ValbeLix.Core.Models;
using ValbeLix.Core.Services;

namespace ValbeLix.App.Views;

public partial class FeedbackView : UserControl
{
    private readonly AppServices _services;
    /// <summary>
    /// Stored as one delegate instance so that Unloaded removes exactly the handler that Loaded
    /// added. A fresh lambda would not match, and the subscription would remain.
    /// </summary>
    private readonly Action _changed;
    /// <summary>
    /// True only while the first fetch runs with nothing cached. It decides whether an empty list
    /// shows loading text or the empty state.
    /// </summary>
    private bool _loading;
    /// <summary>
    /// Ids of expanded cards. Cards are rebuilt on every Render, so expansion must live here rather
    /// than on the elements.
    /// </summary>
    private readonly HashSet<Guid> _expanded = new();
    /// <summary>
    /// Cycles with a reminder request in flight. While a cycle is in this set, its button is
    /// relabelled and disabled.
    /// </summary>
    private readonly HashSet<Guid> _sendingReminders = new();
    /// <summary>
    /// Last reminder outcome per cycle. It is shown under the actions until the next send for that
    /// cycle clears it.
    /// </summary>
    private readonly Dictionary<Guid, string> _reminderMessages = new();

    public FeedbackView(AppServices services)
    {
        _services = services;
        InitializeComponent();
        // Invoke runs Render on the UI thread, so Changed can be raised from any thread.
        _changed = () => Dispatcher.Invoke(Render);
        Loaded += (_, _) =>
        {
            // Subscribing on Loaded and removing on Unloaded pairs the handler with the view's
            // time in the visual tree. A reload subscribes again.
            _services.Feedback.Changed += _changed;
            Analytics.Screen("360 Feedback");
            Render();
            // The task is discarded. Fetch handles its own errors and redraws when it finishes.
            _ = Fetch();
        };
        Unloaded += (_, _) => _services.Feedback.Changed -= _changed;
    }

    private async Task Fetch()
    {
        // The loading text appears only when no cycles are cached. A refresh over existing cycles
        // keeps the old cards visible.
        _loading = _services.Feedback.Cycles.Count == 0;
        Render();
        try
        {
            await _services.Feedback.FetchCyclesAsync();
        }
        catch
        {
        }
        finally
        {
            // Cleared whether the fetch succeeded or failed. If there are still no cycles, the
            // next render shows the empty state instead of loading text.
            _loading = false;
            // Marshals the final redraw to the UI thread, whichever thread the continuation
            // resumes on.
            Dispatcher.Invoke(Render);
        }
    }

    // ---- Render ----

    private void Render()
    {
        // Every call discards all cards, including any text typed into an add-participant form,
        // because those boxes are recreated below.
        CyclesList.Children.Clear();
        var cycles = _services.Feedback.Cycles;
        if (cycles.Count == 0)
        {
            CyclesList.Children.Add(_loading
                ? new TextBlock { Text = "Loading feedback cycles…", FontSize = 13, Foreground = Fg3, Margin = new Thickness(0, 8, 0, 0) }
                : EmptyState());
            return;
        }
        // Cards follow the order of the service's Cycles collection.
        foreach (var c in cycles) CyclesList.Children.Add(CycleCard(c));
    }

    private UIElement EmptyState()
    {
        var panel = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 48, 0, 0) };
        panel.Children.Add(new TextBlock { Text = "🔄", FontSize = 40, HorizontalAlignment = HorizontalAlignment.Center });
        panel.Children.Add(new TextBlock { Text = "No feedback cycles yet", FontSize = 16, FontWeight = FontWeights.SemiBold, Foreground = Fg1, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 10, 0, 0) });
        panel.Children.Add(new TextBlock { Text = "Create a cycle and invite colleagues. Their feedback is anonymous unless they're your manager or an exec above you.", FontSize = 12, Foreground = Fg3, TextWrapping = TextWrapping.Wrap, TextAlignment = TextAlignment.Center, MaxWidth = 380, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 4, 0, 12) });
        // FindResource throws if no PrimaryButton style can be found up the resource chain.
        var create = new Button { Content = "Create cycle", Style = (Style)FindResource("PrimaryButton"), HorizontalAlignment = HorizontalAlignment.Center };
        // Only reveals the new-cycle form; creation happens in OnCreateCycle.
        create.Click += OnNewCycle;
        panel.Children.Add(create);
        return panel;
    }

    // ---- Cycle card ----

    private UIElement CycleCard(Feedback360Cycle cycle)
    {
        // A null participant list is treated as empty, so the counts below need no null checks.
        var participants = cycle.Participants ?? new List<Feedback360Participant>();
        var submitted = participants.Count(p => p.Status == "submitted");
        var total = participants.Count;
        // Share of submitted participants; for example, 3 of 4 gives 0.75. The zero check avoids
        // 0/0, which would be NaN as a double.
        var rate = total == 0 ? 0 : (double)submitted / total;

        var stack = new StackPanel();

        // Header row
        var header = new DockPanel();
        var statusBadge = StatusBadge(CycleStatusLabel(cycle.Status), CycleStatusColor(cycle.Status));
        // The right-docked badge is added before the title. The title, as the last child, then
        // fills the remaining width.
        DockPanel.SetDock(statusBadge, Dock.Right);
        statusBadge.VerticalAlignment = VerticalAlignment.Center;
        header.Children.Add(statusBadge);
        header.Children.Add(new TextBlock
        {
            Text = string.IsNullOrWhiteSpace(cycle.Title) ? "Feedback cycle" : cycle.Title,
            FontSize = 15, FontWeight = FontWeights.SemiBold, Foreground = Fg0,
            VerticalAlignment = VerticalAlignment.Center
        });
        stack.Children.Add(header);

        // Completion + due line
        var meta = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 3, 0, 6) };
        meta.Children.Add(new TextBlock { Text = CompletionLabel(participants), FontSize = 11, Foreground = Fg3, VerticalAlignment = VerticalAlignment.Center });
        // Null when the cycle has no due date; the separator and label are then omitted.
        var due = DueLabel(cycle);
        if (due != null)
        {
            meta.Children.Add(new TextBlock
            {
                Text = "  ·  " + due.Value.Label, FontSize = 11,
                Foreground = due.Value.Overdue ? Error : Fg3,
                FontWeight = due.Value.Overdue ? FontWeights.SemiBold : FontWeights.Normal,
                VerticalAlignment = VerticalAlignment.Center
            });
        }
        stack.Children.Add(meta);

        // When expanded, the same rate drives a second bar in the body.
        stack.Children.Add(ProgressBar(rate, total));

        // Expanded detail
        if (_expanded.Contains(cycle.Id))
            stack.Children.Add(ExpandedBody(cycle, participants, submitted, total, rate));

        var card = new Border
        {
            Background = new SolidColorBrush(Color.FromArgb(209, 235, 229, 218)),
            BorderBrush = Bg3, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(10),
            Padding = new Thickness(14), Margin = new Thickness(0, 0, 0, 8),
            Child = stack
        };
        // A click anywhere on the card toggles expansion.
        card.MouseLeftButtonUp += (_, args) =>
        {
            // Clicks that start on inputs or buttons inside the expanded body are ignored, so
            // using the form does not collapse the card.
            if (args.OriginalSource is TextBox or Button or ButtonBase or ComboBox) return;
            // Remove returns false when the id was absent. One call therefore collapses an
            // expanded card or detects that it should expand, and analytics fires only on expand.
            if (!_expanded.Remove(cycle.Id))
            {
                _expanded.Add(cycle.Id);
                Analytics.Capture("feedback360-cycle-viewed");
            }
            Render();
        };
        return card;
    }

    // ---- Expanded detail ----

    private UIElement ExpandedBody(Feedback360Cycle cycle, List<Feedback360Participant> participants,
        int submitted, int total, double rate)
    {
        // Counts and rate come from CycleCard, so the header line and this body always agree.
        var panel = new StackPanel { Margin = new Thickness(0, 12, 0, 0) };

        if (!string.IsNullOrWhiteSpace(cycle.Description))
        {
            panel.Children.Add(new TextBlock
            {
                Text = cycle.Description, FontSize = 12, Foreground = Fg2,
                TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 10)
            });
        }

        // Aggregate progress card
        var progressCard = new StackPanel();
        var progressHeader = new DockPanel { Margin = new Thickness(0, 0, 0, 8) };
        var completionText = new TextBlock
        {
            Text = CompletionLabel(participants), FontSize = 12, Foreground = Fg2, VerticalAlignment = VerticalAlignment.Center
        };
        DockPanel.SetDock(completionText, Dock.Right);
        progressHeader.Children.Add(completionText);
        progressHeader.Children.Add(new TextBlock { Text = "Progress", FontSize = 13, FontWeight = FontWeights.SemiBold, Foreground = Fg1 });
        progressCard.Children.Add(progressHeader);
        progressCard.Children.Add(ProgressBar(rate, total));

        var statusRow = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 10, 0, 0) };
        statusRow.Children.Add(StatusCount("Submitted", submitted, Success));
        // Invited includes reminder_sent. Skipped and unknown statuses fall in no column, so the
        // four numbers can sum to less than total.
        statusRow.Children.Add(StatusCount("Invited", participants.Count(p => p.Status is "invited" or "reminder_sent"), Accent));
        statusRow.Children.Add(StatusCount("In Progress", participants.Count(p => p.Status == "in_progress"), Moderate));
        // A null status counts as not sent, matching the default in ParticipantStatusLabel.
        statusRow.Children.Add(StatusCount("Not Sent", participants.Count(p => p.Status is null or "not_sent"), Fg4));
        progressCard.Children.Add(statusRow);

        panel.Children.Add(new Border
        {
            Background = Bg2, CornerRadius = new CornerRadius(10), Padding = new Thickness(12),
            Margin = new Thickness(0, 0, 0, 12), Child = progressCard
        });

        panel.Children.Add(AnonymityCallout());

        panel.Children.Add(new TextBlock
        {
            Text = $"Participants ({total})", FontSize = 13, FontWeight = FontWeights.SemiBold,
            Foreground = Fg1, Margin = new Thickness(0, 4, 0, 8)
        });

        // The hint appears only for an empty list; the add form below is added either way.
        if (total == 0)
            panel.Children.Add(new TextBlock
            {
                Text = "No participants yet — add people below to collect feedback from.",
                FontSize = 12, Foreground = Fg3, Margin = new Thickness(0, 0, 0, 8)
            });
        foreach (var p in participants) panel.Children.Add(ParticipantRow(p));
        panel.Children.Add(AddParticipantForm(cycle.Id));

        var actions = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 10, 0, 0) };
        // A draft cycle can start collecting only once it has at least one participant.
        if (cycle.Status == "draft" && total > 0)
            actions.Children.Add(ActionButton("Start Collecting", async () =>
                await _services.Feedback.UpdateStatusAsync(cycle.Id, "collecting")));
        if (cycle.Status == "collecting")
        {
            // Read from the set because the button is recreated on each render.
            var sending = _sendingReminders.Contains(cycle.Id);
            actions.Children.Add(ActionButton(sending ? "Sending…" : "Send Reminders", () => SendRemindersAsync(cycle.Id)));
            ((Button)actions.Children[^1]).IsEnabled = !sending;
        }
        // rate >= 1 holds only when submitted equals total, so Mark Complete needs every
        // participant to have submitted.
        if (cycle.Status == "collecting" && total > 0 && rate >= 1)
            actions.Children.Add(ActionButton("Mark Complete", async () =>
                await _services.Feedback.UpdateStatusAsync(cycle.Id, "completed"), primary: true));
        actions.Children.Add(ActionButton("Delete Cycle", async () =>
        {
            // Answering No returns before any service call.
            if (MessageBox.Show("Delete this cycle?", "ValbeLix", MessageBoxButton.YesNo) != MessageBoxResult.Yes) return;
            await _services.Feedback.DeleteCycleAsync(cycle.Id);
            Analytics.Capture("feedback360-cycle-deleted");
        }, destructive: true));
        panel.Children.Add(actions);

        // Shown on every render until the next send for this cycle removes it.
        if (_reminderMessages.TryGetValue(cycle.Id, out var msg))
            panel.Children.Add(new TextBlock { Text = msg, FontSize = 11, Foreground = Fg3, Margin = new Thickness(0, 6, 0, 0) });

        return panel;
    }

    private async Task SendRemindersAsync(Guid cycleId)
    {
        // The flag is set and the old message cleared, then Render runs, so the button reads
        // "Sending…" before the request is awaited.
        _sendingReminders.Add(cycleId);
        _reminderMessages.Remove(cycleId);
        Render();
        try
        {
            // Calls the remote email function with a reminders action and the cycle id as a
            // string.
            await _services.Supabase.InvokeAsync(
                "email-send-feedback360", new { action = "reminders", cycleId = cycleId.ToString() });
            _reminderMessages[cycleId] = "Reminders sent";
            // Refreshes after a successful send so new participant statuses appear. A failed
            // refresh has its own catch, so the message still reads "Reminders sent".
            try { await _services.Feedback.FetchCyclesAsync(); } catch { }
        }
        catch
        {
            // Reached only when the invoke itself throws.
            _reminderMessages[cycleId] = "Failed to send reminders";
        }
        finally
        {
            // Runs on success and failure alike: the flag is cleared and the redraw re-enables the
            // button.
            _sendingReminders.Remove(cycleId);
            Dispatcher.Invoke(Render);
        }
    }

    private UIElement ParticipantRow(Feedback360Participant participant)
    {
        // Display name falls back from full name, to email, to "Participant".
        var name = !string.IsNullOrWhiteSpace(participant.FullName) ? participant.FullName! : participant.Email ?? "Participant";
        var row = new DockPanel { Margin = new Thickness(0, 0, 0, 6) };
        // Both right-docked items are added first: the badge sits at the far right and the remove
        // button to its left.
        var status = StatusBadge(ParticipantStatusLabel(participant.Status), ParticipantStatusColor(participant.Status));
        status.VerticalAlignment = VerticalAlignment.Center;
        DockPanel.SetDock(status, Dock.Right);
        row.Children.Add(status);

        var remove = new Button
        {
            Content = "✕", Background = System.Windows.Media.Brushes.Transparent, BorderThickness = new Thickness(0),
            Foreground = Fg4, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(6, 0, 0, 0), Cursor = System.Windows.Input.Cursors.Hand
        };
        // The id is copied to a local so the click closure holds this participant's id.
        var pid = participant.Id;
        // No Render here: the row disappears only when Changed or another render runs. Failures
        // are dropped silently.
        remove.Click += async (_, _) => { try { await _services.Feedback.RemoveParticipantAsync(pid); } catch { } };
        DockPanel.SetDock(remove, Dock.Right);
        row.Children.Add(remove);

        var avatar = new Border
        {
            Width = 32, Height = 32, CornerRadius = new CornerRadius(16), Background = Bg3,
            VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 10, 0),
            Child = new TextBlock { Text = Initials(name), FontSize = 11, FontWeight = FontWeights.Bold, Foreground = Fg2, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center }
        };
        row.Children.Add(avatar);

        var info = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        info.Children.Add(new TextBlock { Text = name, FontSize = 13, FontWeight = FontWeights.SemiBold, Foreground = Fg1, TextTrimming = TextTrimming.CharacterEllipsis });
        var sub = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 1, 0, 0) };
        sub.Children.Add(new TextBlock { Text = RoleLabel(participant.Role), FontSize = 11, Foreground = Fg3 });
        sub.Children.Add(new TextBlock { Text = " · ", FontSize = 11, Foreground = Fg4 });
        // A null visibility counts as anonymous; any value other than null or "anonymous" shows
        // "Name visible".
        var anon = IsAnonymous(participant.VisibilityBucket);
        sub.Children.Add(new TextBlock { Text = anon ? "Anonymous to you" : "Name visible", FontSize = 11, Foreground = anon ? Fg3 : Moderate });
        info.Children.Add(sub);
        row.Children.Add(info);

        return new Border
        {
            Background = Bg2, CornerRadius = new CornerRadius(8), Padding = new Thickness(10),
            Margin = new Thickness(0, 0, 0, 6), Child = row
        };
    }

    // ---- Add participant ----

    private UIElement AddParticipantForm(Guid cycleId)
    {
        // Each render builds a new form whose local controls are shared by the closures below.
        var name = new TextBox { Width = 130, Padding = new Thickness(4), Margin = new Thickness(0, 0, 6, 0) };
        var email = new TextBox { Width = 170, Padding = new Thickness(4), Margin = new Thickness(0, 0, 6, 0) };
        var role = new ComboBox { Width = 130, Margin = new Thickness(0, 0, 6, 0) };
        // Raw role values are sent to AddParticipantAsync; RoleLabel maps them for display
        // elsewhere.
        foreach (var r in new[] { "coworker", "peer", "friend", "direct_report", "manager_exec" }) role.Items.Add(r);
        // Selecting the first role up front gives the cast at the Add click a value.
        role.SelectedIndex = 0;
        // Starts disabled; UpdateEnabled turns it on once the input is valid.
        var add = new Button
        {
            Content = "Add & Invite", Padding = new Thickness(10, 4, 10, 4), Background = Accent,
            Foreground = System.Windows.Media.Brushes.White, BorderThickness = new Thickness(0), IsEnabled = false
        };

        // Anonymity preview
        var previewGlyph = new TextBlock { FontSize = 11, VerticalAlignment = VerticalAlignment.Center };
        var previewText = new TextBlock { FontSize = 11, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(4, 0, 0, 0) };
        var previewRow = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(2, 6, 0, 0) };
        previewRow.Children.Add(previewGlyph);
        previewRow.Children.Add(previewText);

        void UpdatePreview()
        {
            // Only manager_exec previews as named, matching the wording of the anonymity callout.
            var willBeNamed = (string?)role.SelectedItem == "manager_exec";
            previewGlyph.Text = willBeNamed ? "👁" : "🔒";
            previewText.Text = willBeNamed ? "Name visible" : "Anonymous to you";
            previewText.Foreground = willBeNamed ? Moderate : Fg3;
            previewGlyph.Foreground = willBeNamed ? Moderate : Fg3;
        }

        // Needs a non-empty trimmed name and an email containing '@'. For example, name "Jo" with
        // email " a@b " enables the button.
        void UpdateEnabled() =>
            add.IsEnabled = name.Text.Trim().Length > 0 && email.Text.Trim().Contains('@');

        role.SelectionChanged += (_, _) => UpdatePreview();
        name.TextChanged += (_, _) => UpdateEnabled();
        email.TextChanged += (_, _) => UpdateEnabled();
        // Sets the initial preview. UpdateEnabled is not needed yet because both boxes are empty
        // and the button starts disabled.
        UpdatePreview();

        add.Click += async (_, _) =>
        {
            var e = email.Text.Trim();
            var n = name.Text.Trim();
            // Re-checks the same rule at click time before calling the service.
            if (n.Length == 0 || !e.Contains('@')) return;
            try
            {
                await _services.Feedback.AddParticipantAsync(cycleId, e, n, (string)role.SelectedItem);
                Analytics.Capture("feedback360-participant-added");
                // Clearing the boxes fires TextChanged, which disables the button again. On
                // failure the inputs are kept.
                name.Text = "";
                email.Text = "";
            }
            catch
            {
                MessageBox.Show("Could not add participant.", "ValbeLix");
            }
        };

        var card = new StackPanel();
        var inputsRow = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 8, 0, 0) };
        inputsRow.Children.Add(name);
        inputsRow.Children.Add(email);
        inputsRow.Children.Add(role);
        inputsRow.Children.Add(add);
        card.Children.Add(inputsRow);
        card.Children.Add(previewRow);
        return card;
    }

    // ---- Anonymity callout ----

    private UIElement AnonymityCallout()
    {
        var texts = new StackPanel { Margin = new Thickness(8, 0, 0, 0) };
        texts.Children.Add(new TextBlock { Text = "Anonymity Policy", FontSize = 11, FontWeight = FontWeights.Bold, Foreground = Fg2 });
        texts.Children.Add(new TextBlock
        {
            Text = "Peers, coworkers, friends, and direct reports are anonymous. Managers and executives above you may be named.",
            FontSize = 11, Foreground = Fg3, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 2, 0, 0)
        });
        var row = new StackPanel { Orientation = Orientation.Horizontal };
        row.Children.Add(new TextBlock { Text = "🔒", FontSize = 13, Foreground = Fg3, VerticalAlignment = VerticalAlignment.Top });
        row.Children.Add(texts);
        return new Border { Background = Bg2, CornerRadius = new CornerRadius(8), Padding = new Thickness(10), Margin = new Thickness(0, 0, 0, 12), Child = row };
    }

    // ---- Progress bar ----

    private static UIElement ProgressBar(double rate, int total)
    {
        // Clamping keeps both star widths non-negative.
        rate = Math.Clamp(rate, 0, 1);
        // Grey when there are no participants or no submissions, accent while partial, success
        // when everyone has submitted.
        var fill = total == 0 ? Fg4 : rate >= 1 ? Success : rate > 0 ? Accent : Fg4;
        var grid = new Grid();
        // Star columns split the bar by rate; for example, 0.75 gives widths 0.75* and 0.25*, so
        // the fill covers three quarters. At 0 the fill gets no width.
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(rate, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1 - rate, GridUnitType.Star) });
        var fillEl = new Border { CornerRadius = new CornerRadius(4), Background = fill };
        Grid.SetColumn(fillEl, 0);
        grid.Children.Add(fillEl);
        return new Border { Height = 8, CornerRadius = new CornerRadius(4), Background = Bg3, Child = grid, Margin = new Thickness(0) };
    }

    private static UIElement StatusCount(string label, int count, System.Windows.Media.Brush color)
    {
        var panel = new StackPanel { Margin = new Thickness(0, 0, 20, 0) };
        panel.Children.Add(new TextBlock { Text = count.ToString(), FontSize = 18, FontWeight = FontWeights.Bold, Foreground = color });
        panel.Children.Add(new TextBlock { Text = label, FontSize = 10, Foreground = Fg3 });
        return panel;
    }

    /// <summary>
    /// Draws a pill with a faint tint of the label colour: alpha 38 of 255 over the same RGB.
    /// </summary>
    private static Border StatusBadge(string label, System.Windows.Media.Brush color)
    {
        // The cast throws InvalidCastException for a brush that is not solid; every brush passed
        // here comes from Frozen.
        var c = ((System.Windows.Media.SolidColorBrush)color).Color;
        return new Border
        {
            Background = new SolidColorBrush(Color.FromArgb(38, c.R, c.G, c.B)),
            CornerRadius = new CornerRadius(9), Padding = new Thickness(8, 2, 8, 2),
            HorizontalAlignment = HorizontalAlignment.Left,
            Child = new TextBlock { Text = label, FontSize = 10, FontWeight = FontWeights.Bold, Foreground = color }
        };
    }

    /// <summary>
    /// When both flags are set, primary wins over destructive.
    /// </summary>
    private Button ActionButton(string label, Func<Task> action, bool destructive = false, bool primary = false)
    {
        var button = new Button
        {
            Content = label, Padding = new Thickness(10, 5, 10, 5), Margin = new Thickness(0, 0, 8, 0),
            BorderThickness = new Thickness(0)
        };
        if (primary) { button.Background = Accent; button.Foreground = System.Windows.Media.Brushes.White; }
        else if (destructive) { button.Background = Frozen(253, 232, 232); button.Foreground = Error; }
        else { button.Background = Bg2; button.Foreground = Fg1; }
        // The action is awaited inside a catch, so a failing call leaves the card as it was
        // without a message.
        button.Click += async (_, _) => { try { await action(); } catch { } };
        return button;
    }

    // ---- Due-date + status helpers ----

    private (string Label, bool Overdue)? DueLabel(Feedback360Cycle cycle)
    {
        // Returns null when the cycle has no due date.
        if (cycle.FeedbackDueAt is not DateTimeOffset due) return null;
        // Floor rounds toward earlier days. Due in 36 hours gives 1.5, so 1, "Due tomorrow"; due
        // in 10 hours gives 0, "Due today".
        var days = (int)Math.Floor((due.ToUniversalTime() - DateTimeOffset.UtcNow).TotalDays);
        // Past times are checked first so they never reach "Due today". Five hours late gives
        // floor(-0.2) = -1, "1d overdue"; Max keeps the count at least 1.
        if (due < DateTimeOffset.UtcNow) { var n = Math.Max(1, -days); return ($"{n}d overdue", true); }
        if (days == 0) return ("Due today", false);
        if (days == 1) return ("Due tomorrow", false);
        return ($"Due in {days}d", false);
    }

    /// <summary>
    /// Returns "Awaiting invites" only when nobody has submitted and every status is null or
    /// not_sent; otherwise it returns a count such as "2/5 submitted".
    /// </summary>
    private static string CompletionLabel(List<Feedback360Participant> participants)
    {
        if (participants.Count == 0) return "No participants";
        var submitted = participants.Count(p => p.Status == "submitted");
        if (submitted == 0 && participants.All(p => p.Status is null or "not_sent")) return "Awaiting invites";
        return $"{submitted}/{participants.Count} submitted";
    }

    /// <summary>
    /// Unknown or null statuses display as Draft.
    /// </summary>
    private static string CycleStatusLabel(string status) => status switch
    {
        "collecting" => "Collecting", "reviewing" => "Reviewing", "completed" => "Completed", "archived" => "Archived", _ => "Draft"
    };

    private static System.Windows.Media.Brush CycleStatusColor(string status) => status switch
    {
        "collecting" => Accent, "reviewing" => Moderate, "completed" => Success, "archived" => Fg4, _ => Fg3
    };

    /// <summary>
    /// reminder_sent shares the in-progress colour, although ExpandedBody counts it under Invited.
    /// </summary>
    private static System.Windows.Media.Brush ParticipantStatusColor(string status) => status switch
    {
        "invited" => Accent, "in_progress" => Moderate, "submitted" => Success,
        "skipped" => Fg3, "reminder_sent" => Moderate, _ => Fg4
    };

    private static string ParticipantStatusLabel(string status) => status switch
    {
        "invited" => "Invited", "in_progress" => "In Progress", "submitted" => "Submitted",
        "skipped" => "Skipped", "reminder_sent" => "Reminder Sent", _ => "Not Sent"
    };

    /// <summary>
    /// An unmapped role is shown as its raw value, and a null role as an empty string.
    /// </summary>
    private static string RoleLabel(string? role) => role switch
    {
        "coworker" => "Coworker", "friend" => "Friend", "peer" => "Peer",
        "direct_report" => "Direct Report", "manager_exec" => "Manager / Exec", _ => role ?? ""
    };

    /// <summary>
    /// Only null or "anonymous" count as anonymous.
    /// </summary>
    private static bool IsAnonymous(string? visibility) => visibility is null or "anonymous";

    /// <summary>
    /// "team.lead@host" splits into team, lead and host, giving "TL". A single word such as "admin"
    /// gives its first two letters, "AD". A name made only of separators gives "?".
    /// </summary>
    private static string Initials(string name)
    {
        var words = name.Split(new[] { ' ', '.', '@', '_' }, StringSplitOptions.RemoveEmptyEntries);
        if (words.Length == 0) return "?";
        if (words.Length == 1) return words[0][..Math.Min(2, words[0].Length)].ToUpperInvariant();
        return $"{char.ToUpperInvariant(words[0][0])}{char.ToUpperInvariant(words[1][0])}";
    }

    /// <summary>
    /// The static brushes are shared by all instances. Freezing makes them read-only and usable
    /// from any thread.
    /// </summary>
    private static readonly System.Windows.Media.Brush Fg0 = Frozen(26, 46, 34);
    private static readonly System.Windows.Media.Brush Fg1 = Frozen(42, 63, 50);
    private static readonly System.Windows.Media.Brush Fg2 = Frozen(74, 94, 82);
    private static readonly System.Windows.Media.Brush Fg3 = Frozen(107, 122, 110);
    private static readonly System.Windows.Media.Brush Fg4 = Frozen(138, 153, 144);
    private static readonly System.Windows.Media.Brush Bg2 = Frozen(235, 229, 218);
    private static readonly System.Windows.Media.Brush Bg3 = Frozen(223, 216, 203);
    private static readonly System.Windows.Media.Brush Accent = Frozen(30, 107, 66);
    private static readonly System.Windows.Media.Brush Success = Frozen(30, 138, 80);
    private static readonly System.Windows.Media.Brush Moderate = Frozen(196, 137, 26);
    private static readonly System.Windows.Media.Brush Error = Frozen(201, 74, 74);
    private static System.Windows.Media.SolidColorBrush Frozen(byte r, byte g, byte b)
    {
        var brush = new System.Windows.Media.SolidColorBrush(Color.FromRgb(r, g, b));
        brush.Freeze();
        return brush;
    }

    private void OnNewCycle(object sender, RoutedEventArgs e) => NewCycleForm.Visibility = Visibility.Visible;
    private void OnCancelCycle(object sender, RoutedEventArgs e) => NewCycleForm.Visibility = Visibility.Collapsed;
    /// <summary>
    /// Enabling the picker with no date chosen seeds it one week from today.
    /// </summary>
    private void OnDueDateToggle(object sender, RoutedEventArgs e)
    {
        DueDatePicker.IsEnabled = DueDateToggle.IsChecked == true;
        if (DueDatePicker.IsEnabled && DueDatePicker.SelectedDate is null)
            DueDatePicker.SelectedDate = DateTime.Today.AddDays(7);
    }
    /// <summary>
    /// An async void event handler; every failure from the create call is caught inside, so none
    /// escape to the dispatcher.
    /// </summary>
    private async void OnCreateCycle(object sender, RoutedEventArgs e)
    {
        var title = CycleTitleBox.Text.Trim();
        // An empty title returns without any message.
        if (title.Length == 0) return;
        DateTimeOffset? due = null;
        if (DueDateToggle.IsChecked == true && DueDatePicker.SelectedDate is DateTime d)
        {
            // The due time is 23:59 on the chosen date, using the local offset for that date so
            // daylight-saving changes are respected.
            var endOfDay = d.Date.AddHours(23).AddMinutes(59);
            due = new DateTimeOffset(endOfDay, TimeZoneInfo.Local.GetUtcOffset(d.Date));
        }
        try
        {
            // The form is reset and hidden only after a successful create, so the input survives a
            // failure.
            await _services.Feedback.CreateCycleAsync(title, CycleDescBox.Text.Trim(), due);
            Analytics.Capture("feedback360-cycle-created");
            CycleTitleBox.Text = "";
            CycleDescBox.Text = "";
            DueDateToggle.IsChecked = false;
            DueDatePicker.SelectedDate = null;
            NewCycleForm.Visibility = Visibility.Collapsed;
        }
        catch
        {
            MessageBox.Show("Could not create the cycle.", "ValbeLix");
        }
    }
}
