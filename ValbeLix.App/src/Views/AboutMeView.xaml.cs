/*
 * A WPF user control that shows and edits the user's goals, resume, profile fields and
 * instructions, all held by the AboutMe and Profile services of AppServices. While the control is
 * loaded it listens to both services' Changed events, and each event re-renders the whole view.
 * Render rebuilds the goal form and goal list in code on every call. Typed goal titles, per-goal
 * drafts and the set of expanded inactive goals therefore live in fields so they survive each
 * rebuild. Profile boxes are refilled from the server only when no box has focus and FillField
 * sees no unsaved user edit. The instructions box stays server-driven until the user types in it.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using ValbeLix.App.Services;
using ValbeLix.Core.Extraction;
using ValbeLix.Core.Models;
using ValbeLix.Core.Services;

namespace ValbeLix.App.Views;

/// <summary>
/// About Me: goals, resume, background, instructions.
/// </summary>
public partial class AboutMeView : UserControl
{
    // Frozen brushes (avoid new Brush allocations in bindings / per-render).
    private static readonly Brush Fg1 = Frozen(42, 63, 50), Fg2 = Frozen(74, 94, 82),
        Fg3 = Frozen(107, 122, 110), Bg2 = Frozen(235, 229, 218), Bg3 = Frozen(223, 216, 203),
        Accent = Frozen(30, 107, 66);

    // Focus area options.
    private static readonly (string Path, string Label)[] GoalPaths =
    {
        ("ahead", "Get ahead at work"), ("job", "Land my next role"),
        ("manager", "Become a better manager"), ("skill", "Sharpen a specific skill"),
        ("confidence", "Build my confidence")
    };
    /// <summary>
    /// Day counts offered as timeframe pills; the default _newGoalTimeframe of 30 matches the first
    /// entry, so that pill starts selected.
    /// </summary>
    private static readonly int[] Timeframes = { 30, 60, 90 };

    private readonly AppServices _services;
    /// <summary>
    /// Kept as one delegate instance so Unloaded can remove exactly the handler Loaded added.
    /// Dispatcher.Invoke runs Render on the control's UI thread whichever thread raises Changed.
    /// </summary>
    private readonly Action _changed;
    /// <summary>
    /// Set by OnInstructionsChanged when the user types. While true, Render leaves InstructionsBox
    /// alone, and OnSave copies and sends the instructions. It is cleared only after a successful
    /// save.
    /// </summary>
    private bool _instructionsEdited;
    /// <summary>
    /// True while Render writes profile boxes, so the programmatic InstructionsBox.Text change is
    /// not mistaken for a user edit.
    /// </summary>
    private bool _loadingFields;
    /// <summary>
    /// True only during a fetch that started with no cached goals; RenderGoals then shows a
    /// progress bar instead of the empty-state text.
    /// </summary>
    private bool _loadingGoals;
    /// <summary>
    /// While true, Render shows the spinner and disables both resume buttons so a second upload or
    /// a delete cannot start mid-upload.
    /// </summary>
    private bool _uploadingResume;

    // Create-goal form state
    private bool _isAddingGoal;
    /// <summary>
    /// Must equal one of the GoalPaths keys for a pill to render as selected; it is sent as the
    /// goal's path on create.
    /// </summary>
    private string _newGoalPath = "ahead";
    /// <summary>
    /// The title box of the open create form, or null while the form is collapsed.
    /// RenderGoalCreatePanel reads its text before clearing, so rebuilding on a pill click keeps
    /// what was typed.
    /// </summary>
    private TextBox? _newGoalTitle;
    private int _newGoalTimeframe = 30;
    // Inline editing drafts (preserved across re-renders)
    private readonly Dictionary<Guid, string> _goalDrafts = new();
    /// <summary>
    /// Ids of non-active goals the user expanded; these render as full cards, and all others as
    /// compact pills.
    /// </summary>
    private readonly HashSet<Guid> _expandedCompleted = new();
    // Last server value written into each profile box, used to tell user edits apart.
    private readonly Dictionary<TextBox, string> _filledText = new();

    /// <summary>
    /// Service subscriptions are tied to Loaded and Unloaded rather than to construction, so a view
    /// removed from the visual tree stops re-rendering on service changes.
    /// </summary>
    public AboutMeView(AppServices services)
    {
        _services = services;
        InitializeComponent();
        _changed = () => Dispatcher.Invoke(Render);
        Loaded += (_, _) =>
        {
            _services.AboutMe.Changed += _changed;
            _services.Profile.Changed += _changed;
            Analytics.Screen("About Me");
            Render();
            // Started without awaiting; Fetch catches its own errors, so nothing escapes the
            // Loaded handler.
            _ = Fetch();
        };
        Unloaded += (_, _) =>
        {
            _services.AboutMe.Changed -= _changed;
            _services.Profile.Changed -= _changed;
        };
    }

    /// <summary>
    /// Loads goals and profile together. The loading flag is raised only when no goals are cached,
    /// so a refresh over existing data keeps the list visible instead of flashing a spinner.
    /// </summary>
    private async Task Fetch()
    {
        _loadingGoals = _services.AboutMe.Goals.Count == 0;
        Render();

        try
        {
            // Both requests start at once and WhenAll waits for both. A failure of either is
            // swallowed by the empty catch, so the view simply shows whatever the services hold.
            await Task.WhenAll(
                _services.AboutMe.FetchAsync(),
                _services.Profile.FetchProfileAsync());
        }
        catch
        {
        }
        finally
        {
            // Runs on success and failure alike, so the progress bar never stays up after a failed
            // fetch.
            _loadingGoals = false;
            Dispatcher.Invoke(Render);
        }
    }

    // ---------- Collapsible sections ----------

    private static void Toggle(UIElement content, TextBlock chevron)
    {
        // Anything not Visible, whether Collapsed or Hidden, counts as closed, so the click opens
        // it.
        bool open = content.Visibility != Visibility.Visible;
        content.Visibility = open ? Visibility.Visible : Visibility.Collapsed;
        chevron.Text = open ? "▾" : "▸";
    }

    private void OnToggleGoals(object sender, RoutedEventArgs e) => Toggle(GoalsContent, GoalsChevron);
    private void OnToggleResume(object sender, RoutedEventArgs e) => Toggle(ResumeContent, ResumeChevron);
    private void OnToggleProfile(object sender, RoutedEventArgs e) => Toggle(ProfileContent, ProfileChevron);
    private void OnToggleBackground(object sender, RoutedEventArgs e) => Toggle(BackgroundContent, BackgroundChevron);
    private void OnToggleInstructions(object sender, RoutedEventArgs e) => Toggle(InstructionsContent, InstructionsChevron);

    // ---------- Render ----------

    private void Render()
    {
        IReadOnlyList<Goal> goals = _services.AboutMe.Goals;

        // Status is compared with the literal "active"; any other value, including null, counts as
        // inactive. With zero active goals the chip is hidden.
        int activeCount = goals.Count(g => g.Status == "active");
        GoalsCountText.Text = $"{activeCount} active";
        GoalsCountChip.Visibility = activeCount > 0 ? Visibility.Visible : Visibility.Collapsed;

        RenderGoalCreatePanel();
        RenderGoals(goals);

        Profile? profile = _services.Profile.Profile;
        // The whole profile refresh is skipped while any of the five boxes has focus, so a Changed
        // event never rewrites text under the caret; the next Render after focus leaves catches
        // up.
        if (profile is not null && !FullNameBox.IsFocused && !JobTitleBox.IsFocused &&
            !CompanyBox.IsFocused && !BackgroundBox.IsFocused && !InstructionsBox.IsFocused)
        {
            _loadingFields = true;
            FillField(FullNameBox, profile.FullName ?? "");
            FillField(JobTitleBox, profile.JobTitle ?? "");
            FillField(CompanyBox, profile.CompanyName ?? "");
            FillField(BackgroundBox, profile.BackgroundMarkdown ?? "");
            // Instructions bypass FillField: once the user has typed, the computed server prompt
            // is no longer written until a save clears the flag.
            if (!_instructionsEdited)
            {
                InstructionsBox.Text = profile.ComputedUserSystemPrompt ?? "";
            }
            _loadingFields = false;
        }

        DocRow? resume = _services.AboutMe.Resume;
        if (resume is not null)
        {
            ResumeStatus.Text = "Resume on file";
            // N0 adds group separators in the current culture, e.g. 12345 characters reads "12,345
            // characters extracted" in en-US. Null content shows 0.
            ResumeSubStatus.Text = $"{resume.Content?.Length ?? 0:N0} characters extracted";
            UploadResumeButton.Content = "Replace";
            DeleteResumeButton.Visibility = Visibility.Visible;
        }
        else
        {
            ResumeStatus.Text = "No resume uploaded";
            ResumeSubStatus.Text = "PDF, DOCX, TXT, or MD";
            UploadResumeButton.Content = "Upload";
            DeleteResumeButton.Visibility = Visibility.Collapsed;
        }

        ResumeSpinner.Visibility = _uploadingResume ? Visibility.Visible : Visibility.Collapsed;
        UploadResumeButton.IsEnabled = !_uploadingResume;
        DeleteResumeButton.IsEnabled = !_uploadingResume;
    }

    // ---------- Create goal (collapse/expand) ----------

    private void RenderGoalCreatePanel()
    {
        // Captured before Clear discards the old TextBox, so the rebuilt form starts with the same
        // title.
        string savedTitle = _newGoalTitle?.Text ?? "";
        GoalCreatePanel.Children.Clear();

        if (!_isAddingGoal)
        {
            // Dropping the reference means the next open reads an empty savedTitle, so Cancel and
            // a successful create both start the next form blank.
            _newGoalTitle = null;
            Button addButton = new()
            {
                Content = "＋  New goal",
                FontSize = 13,
                Padding = new Thickness(0, 7, 0, 7),
                Background = Bg2,
                Foreground = Fg1,
                BorderBrush = Bg3,
                BorderThickness = new Thickness(1),
                HorizontalAlignment = HorizontalAlignment.Stretch,
                Cursor = Cursors.Hand
            };
            addButton.Click += (_, _) =>
            {
                _isAddingGoal = true;
                RenderGoalCreatePanel();
            };
            GoalCreatePanel.Children.Add(addButton);
            return;
        }

        StackPanel inner = new();

        inner.Children.Add(new TextBlock
        {
            Text = "Focus area",
            FontSize = 11,
            FontWeight = FontWeights.Medium,
            Foreground = Fg3,
            Margin = new Thickness(0, 0, 0, 6)
        });

        WrapPanel pillRow = new();
        foreach ((string path, string label) in GoalPaths)
        {
            string capturedPath = path;
            // Choosing a pill only records its key and rebuilds the form, which repaints the
            // selection; the typed title survives through savedTitle.
            pillRow.Children.Add(Pill(label, path == _newGoalPath, () =>
            {
                _newGoalPath = capturedPath;
                RenderGoalCreatePanel();
            }));
        }
        inner.Children.Add(pillRow);

        // The field and the local name the same box; the local is what the TextChanged handler
        // below closes over.
        TextBox titleBox = _newGoalTitle = new TextBox
        {
            Text = savedTitle,
            Padding = new Thickness(8, 6, 8, 6),
            MinHeight = 56,
            TextWrapping = TextWrapping.Wrap,
            AcceptsReturn = true,
            Background = Bg3,
            BorderThickness = new Thickness(0)
        };
        // Shares the Grid cell with the box and ignores hit tests, so clicks fall through to the
        // TextBox beneath it.
        TextBlock placeholder = new()
        {
            Text = "What do you want to achieve?",
            FontSize = 13,
            Foreground = Fg3,
            Margin = new Thickness(10, 8, 0, 0),
            IsHitTestVisible = false,
            VerticalAlignment = VerticalAlignment.Top,
            Visibility = savedTitle.Length == 0 ? Visibility.Visible : Visibility.Collapsed
        };
        Grid titleHost = new() { Margin = new Thickness(0, 10, 0, 10) };
        titleHost.Children.Add(_newGoalTitle);
        titleHost.Children.Add(placeholder);
        inner.Children.Add(titleHost);

        inner.Children.Add(new TextBlock
        {
            Text = "Timeframe",
            FontSize = 11,
            FontWeight = FontWeights.Medium,
            Foreground = Fg3,
            Margin = new Thickness(0, 0, 0, 6)
        });
        StackPanel tfRow = new() { Orientation = Orientation.Horizontal };
        foreach (int days in Timeframes)
        {
            int capturedDays = days;
            tfRow.Children.Add(Pill($"{days} days", days == _newGoalTimeframe, () =>
            {
                _newGoalTimeframe = capturedDays;
                RenderGoalCreatePanel();
            }));
        }
        inner.Children.Add(tfRow);

        StackPanel actionRow = new() { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 12, 0, 0) };
        // Enabled from the trimmed title, so a title of only spaces, e.g. "   ", leaves Create
        // disabled.
        Button createButton = new()
        {
            Content = "Create goal",
            Style = (Style)FindResource("PrimaryButton"),
            IsEnabled = savedTitle.Trim().Length > 0
        };
        createButton.Click += OnAddGoal;
        actionRow.Children.Add(createButton);
        Button cancelButton = new()
        {
            Content = "Cancel",
            Padding = new Thickness(10, 4, 10, 4),
            Margin = new Thickness(8, 0, 0, 0),
            Background = Bg2,
            Foreground = Fg1,
            BorderThickness = new Thickness(0),
            Cursor = Cursors.Hand
        };
        cancelButton.Click += (_, _) =>
        {
            _isAddingGoal = false;
            RenderGoalCreatePanel();
        };
        actionRow.Children.Add(cancelButton);
        inner.Children.Add(actionRow);

        // Attached after createButton exists because it toggles that button; it also hides the
        // placeholder once any character, even a space, is typed.
        titleBox.TextChanged += (_, _) =>
        {
            placeholder.Visibility = titleBox.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
            createButton.IsEnabled = titleBox.Text.Trim().Length > 0;
        };

        Border formCard = new()
        {
            Child = inner,
            Background = AccentBgTint(),
            BorderBrush = AccentBorder(),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(10),
            Padding = new Thickness(14)
        };
        GoalCreatePanel.Children.Add(formCard);
    }

    /// <summary>
    /// Builds a toggle-look button whose selected state is fixed at creation. Callers rebuild the
    /// whole row on click rather than restyling the pill.
    /// </summary>
    private UIElement Pill(string label, bool selected, Action onClick)
    {
        Button button = new()
        {
            Content = label,
            FontSize = 12,
            BorderThickness = new Thickness(selected ? 0 : 1),
            BorderBrush = Bg3,
            Padding = new Thickness(12, 5, 12, 5),
            Margin = new Thickness(0, 0, 6, 6),
            Background = selected ? Accent : Bg3,
            Foreground = selected ? Brushes.White : Fg2,
            FontWeight = selected ? FontWeights.SemiBold : FontWeights.Normal,
            Cursor = Cursors.Hand
        };
        button.Click += (_, _) => onClick();
        return button;
    }

    /// <summary>
    /// Re-reads and trims the title, because Enter in a multi-line box or stale state could leave
    /// it empty. On failure the form stays open with its text and a message box is shown. The
    /// description argument is always null.
    /// </summary>
    private async void OnAddGoal(object sender, RoutedEventArgs e)
    {
        string title = _newGoalTitle?.Text.Trim() ?? "";
        if (title.Length == 0)
        {
            return;
        }

        try
        {
            await _services.AboutMe.CreateGoalAsync(_newGoalPath, title, null, _newGoalTimeframe);
            Analytics.Capture("goal_created");
            if (_newGoalTitle is not null)
            {
                _newGoalTitle.Text = "";
            }

            _isAddingGoal = false;
            RenderGoalCreatePanel();
        }
        catch
        {
            MessageBox.Show("Could not create the goal.", "ValbeLix");
        }
    }

    // ---------- Goal list (active / completed split) ----------

    private void RenderGoals(IReadOnlyList<Goal> goals)
    {
        GoalsList.Children.Clear();

        // The spinner appears only while loading with nothing cached; once any goal is known, the
        // list renders even mid-fetch.
        if (_loadingGoals && goals.Count == 0)
        {
            GoalsList.Children.Add(new ProgressBar
            {
                IsIndeterminate = true,
                Width = 120,
                Height = 4,
                HorizontalAlignment = HorizontalAlignment.Left,
                Foreground = Accent,
                Background = Brushes.Transparent,
                BorderThickness = new Thickness(0),
                Margin = new Thickness(0, 6, 0, 0)
            });
            return;
        }

        if (goals.Count == 0)
        {
            GoalsList.Children.Add(new TextBlock
            {
                Text = "No goals yet. Add one above, or set one with your coach.",
                FontSize = 13,
                Foreground = Fg3
            });
            return;
        }

        // Descending on a bool puts active goals first, then newest first within each group. A
        // goal with no CreatedAt is treated as MinValue, so it sinks to the end of its group.
        IOrderedEnumerable<Goal> ordered = goals
            .OrderByDescending(g => g.Status == "active")
            .ThenByDescending(g => g.CreatedAt ?? DateTimeOffset.MinValue);

        foreach (Goal goal in ordered)
        {
            bool active = goal.Status == "active";
            // Inactive + collapsed → compact pill row (expandable on tap).
            if (!active && !_expandedCompleted.Contains(goal.Id))
            {
                GoalsList.Children.Add(CompletedPill(goal));
                continue;
            }
            GoalsList.Children.Add(GoalCard(goal, active));
        }
    }

    /// <summary>
    /// One-line summary for a collapsed non-active goal. The badge docks left, the chevron docks
    /// right, and the title is added last so the DockPanel gives it the remaining width and trims
    /// it with an ellipsis.
    /// </summary>
    private UIElement CompletedPill(Goal goal)
    {
        DockPanel card = new();

        Border statusBadge = new()
        {
            CornerRadius = new CornerRadius(9),
            BorderBrush = Fg3,
            BorderThickness = new Thickness(1),
            Padding = new Thickness(8, 1, 8, 1),
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 8, 0),
            Child = new TextBlock { Text = Capitalize(goal.Status ?? "completed"), FontSize = 11, Foreground = Fg3 }
        };
        DockPanel.SetDock(statusBadge, Dock.Left);

        TextBlock chevron = new()
        {
            Text = "▾",
            FontSize = 11,
            Foreground = Fg3,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(8, 0, 0, 0)
        };
        DockPanel.SetDock(chevron, Dock.Right);

        card.Children.Add(statusBadge);
        card.Children.Add(chevron);
        card.Children.Add(new TextBlock
        {
            Text = goal.Title ?? "",
            FontSize = 13,
            Foreground = Fg2,
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis
        });

        Border wrapper = new()
        {
            Child = card,
            Background = Frozen(140, 235, 229, 218),
            CornerRadius = new CornerRadius(10),
            Padding = new Thickness(12, 8, 12, 8),
            Margin = new Thickness(0, 0, 0, 6),
            Cursor = Cursors.Hand
        };
        Guid goalId = goal.Id;
        // Clicking adds the id and re-renders the whole view, so the goal is rebuilt as a full
        // card by GoalCard.
        wrapper.MouseLeftButtonUp += (_, _) =>
        {
            _expandedCompleted.Add(goalId);
            Render();
        };
        return wrapper;
    }

    private UIElement GoalCard(Goal goal, bool active)
    {
        Guid goalId = goal.Id;
        StackPanel card = new();

        // Header
        DockPanel header = new() { Margin = new Thickness(0, 0, 0, 8) };
        StackPanel tags = new() { Orientation = Orientation.Horizontal };

        // FirstOrDefault on the tuple array yields (null, null) when no key matches, so Label is
        // null and the raw goal.Path is shown instead, or "" if that is null too.
        string pathLabel = GoalPaths.FirstOrDefault(p => p.Path == goal.Path).Label ?? goal.Path ?? "";
        tags.Children.Add(new Border
        {
            CornerRadius = new CornerRadius(9),
            Background = Bg3,
            Padding = new Thickness(8, 1, 8, 1),
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 8, 0),
            Child = new TextBlock { Text = pathLabel, FontSize = 11, FontWeight = FontWeights.SemiBold, Foreground = Fg2 }
        });
        // Uses local time; with no CreatedAt the text ends in "started " with nothing after it.
        string startedOn = goal.CreatedAt?.LocalDateTime.ToString("MMM d, yyyy", CultureInfo.CurrentCulture) ?? "";
        tags.Children.Add(new TextBlock
        {
            Text = $"{goal.TimeframeDays ?? 90}-day goal · started {startedOn}",
            FontSize = 11,
            Foreground = Fg3,
            VerticalAlignment = VerticalAlignment.Center
        });

        if (!active)
        {
            tags.Children.Add(new Border
            {
                CornerRadius = new CornerRadius(9),
                BorderBrush = Fg3,
                BorderThickness = new Thickness(1),
                Padding = new Thickness(8, 1, 8, 1),
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(8, 0, 0, 0),
                Child = new TextBlock { Text = Capitalize(goal.Status ?? "completed"), FontSize = 11, Foreground = Fg3 }
            });
        }

        if (!active)
        {
            TextBlock collapse = new()
            {
                Text = "▴",
                FontSize = 11,
                Foreground = Fg3,
                VerticalAlignment = VerticalAlignment.Center,
                Cursor = Cursors.Hand,
                ToolTip = "Collapse"
            };
            // Removing the id returns the goal to its compact pill on the next Render.
            collapse.MouseLeftButtonUp += (_, _) =>
            {
                _expandedCompleted.Remove(goalId);
                Render();
            };
            // Docked right and added before tags, because the DockPanel's last child fills the
            // leftover space.
            DockPanel.SetDock(collapse, Dock.Right);
            header.Children.Add(collapse);
        }

        header.Children.Add(tags);
        card.Children.Add(header);

        if (active)
        {
            // An unsaved draft wins over the server title, so edits survive re-renders triggered
            // by unrelated changes.
            string draft = _goalDrafts.TryGetValue(goalId, out string? existing) ? existing : goal.Title ?? "";
            TextBox editor = new()
            {
                Text = draft,
                AcceptsReturn = true,
                TextWrapping = TextWrapping.Wrap,
                MinHeight = 40,
                Padding = new Thickness(8, 6, 8, 6),
                Background = Bg3,
                BorderThickness = new Thickness(0)
            };

            Button saveButton = new()
            {
                Content = "Save",
                Style = (Style)FindResource("PillSmallPrimary"),
                HorizontalAlignment = HorizontalAlignment.Left,
                Margin = new Thickness(0, 8, 0, 0),
                Visibility = draft.Trim() != (goal.Title ?? "") ? Visibility.Visible : Visibility.Collapsed
            };
            editor.TextChanged += (_, _) =>
            {
                // Every keystroke stores the draft. Save is visible only when the trimmed text is
                // non-empty and differs from the current title.
                _goalDrafts[goalId] = editor.Text;
                saveButton.Visibility = editor.Text.Trim() != (goal.Title ?? "") &&
                                        editor.Text.Trim().Length > 0
                    ? Visibility.Visible
                    : Visibility.Collapsed;
            };
            // The button is disabled during the call to block double saves. Errors are swallowed
            // and the draft is kept, so the typed text stays in the editor.
            saveButton.Click += async (_, _) =>
            {
                string saveText = editor.Text.Trim();
                if (saveText.Length == 0)
                {
                    return;
                }

                saveButton.IsEnabled = false;
                try
                {
                    await _services.AboutMe.UpdateGoalAsync(goalId, title: saveText);
                    _goalDrafts.Remove(goalId);
                    // Goals list refreshes via AboutMe.Changed → Render.
                }
                catch
                {
                }
                finally
                {
                    saveButton.IsEnabled = true;
                }
            };

            card.Children.Add(editor);

            StackPanel actionRow = new() { Orientation = Orientation.Horizontal };
            actionRow.Children.Add(saveButton);

            Button completeButton = new()
            {
                Content = "Mark complete",
                Padding = new Thickness(10, 4, 10, 4),
                Margin = new Thickness(saveButton.Visibility == Visibility.Visible ? 8 : 0, 8, 0, 0),
                Background = Bg2,
                Foreground = Fg1,
                BorderThickness = new Thickness(0)
            };
            // Completion errors are ignored, and the button stays enabled.
            completeButton.Click += async (_, _) =>
            {
                try
                {
                    await _services.AboutMe.CompleteGoalAsync(goalId);
                    Analytics.Capture("goal_completed");
                }
                catch
                {
                }
            };
            actionRow.Children.Add(completeButton);
            card.Children.Add(actionRow);
        }
        else
        {
            card.Children.Add(new TextBlock
            {
                Text = goal.Title ?? "",
                FontSize = 13,
                Foreground = Fg2,
                TextWrapping = TextWrapping.Wrap
            });
            Button reactivateButton = new()
            {
                Content = "Reactivate",
                Padding = new Thickness(10, 4, 10, 4),
                Margin = new Thickness(0, 8, 0, 0),
                Background = Bg2,
                Foreground = Fg1,
                BorderThickness = new Thickness(0),
                HorizontalAlignment = HorizontalAlignment.Left
            };
            // Like completion, a failed reactivation is silently ignored.
            reactivateButton.Click += async (_, _) =>
            {
                try
                {
                    await _services.AboutMe.ReactivateGoalAsync(goalId);
                    Analytics.Capture("goal_reactivated");
                }
                catch
                {
                }
            };
            card.Children.Add(reactivateButton);
        }

        // Active cards get the accent tint and border; inactive cards get the faded background and
        // no border.
        return new Border
        {
            Child = card,
            Background = active ? AccentBgTint() : Frozen(140, 235, 229, 218),
            BorderBrush = active ? AccentBorder() : Brushes.Transparent,
            BorderThickness = new Thickness(active ? 1 : 0),
            CornerRadius = new CornerRadius(10),
            Padding = new Thickness(14),
            Margin = new Thickness(0, 0, 0, 8)
        };
    }

    /// <summary>
    /// Accent's colour at alpha 20 for card fill and 77 for borders.
    /// </summary>
    private static Brush AccentBgTint() => Frozen(20, 30, 107, 66);
    private static Brush AccentBorder() => Frozen(77, 30, 107, 66);

    // ---------- Profile ----------

    private void OnInstructionsChanged(object sender, TextChangedEventArgs e)
    {
        // Only user typing counts; changes made by Render under _loadingFields are ignored.
        if (!_loadingFields)
        {
            _instructionsEdited = true;
        }
    }

    /// <summary>
    /// Writes the box values into the service's current profile object and then saves that object.
    /// Name, title and company are trimmed; background and instructions are kept verbatim.
    /// </summary>
    private async void OnSave(object sender, RoutedEventArgs e)
    {
        Profile? profile = _services.Profile.Profile;
        if (profile is null)
        {
            return;
        }

        profile.FullName = FullNameBox.Text.Trim();
        profile.JobTitle = JobTitleBox.Text.Trim();
        profile.CompanyName = CompanyBox.Text.Trim();
        profile.BackgroundMarkdown = BackgroundBox.Text;
        // Instructions are copied only when edited, and the same flag goes to SaveProfileAsync so
        // an untouched computed prompt is not sent as the user's own.
        if (_instructionsEdited)
        {
            profile.ComputedUserSystemPrompt = InstructionsBox.Text;
        }

        try
        {
            await _services.Profile.SaveProfileAsync(profile, _instructionsEdited);
            Analytics.Capture("profile_saved");
            SaveStatus.Text = "Saved";
            // Cleared after success so Render resumes showing the server's computed instructions.
            _instructionsEdited = false;
        }
        catch (Exception ex)
        {
            // The exception message goes into the analytics event, and the status line reports the
            // failure.
            Analytics.Capture("profile_save_failed", new Dictionary<string, object?> { ["error"] = ex.Message });
            SaveStatus.Text = "Save failed";
        }
    }

    // ---------- Resume ----------

    private async void OnUploadResume(object sender, RoutedEventArgs e)
    {
        // The filter matches the formats listed in ResumeSubStatus.
        Microsoft.Win32.OpenFileDialog dialog = new()
        {
            Filter = "Resume|*.pdf;*.docx;*.txt;*.md"
        };
        if (dialog.ShowDialog() != true)
        {
            return;
        }

        _uploadingResume = true;
        Render();
        try
        {
            string text = ResumeTextExtractor.Extract(dialog.FileName);
            await _services.AboutMe.SaveResumeAsync(text);
            Analytics.Capture("resume_uploaded");
        }
        catch (System.IO.InvalidDataException)
        {
            Analytics.Capture("resume_upload_failed");
            MessageBox.Show("No text could be extracted from that file (is it a scanned PDF?).", "ValbeLix");
        }
        catch
        {
            Analytics.Capture("resume_upload_failed");
            MessageBox.Show("Could not upload the resume.", "ValbeLix");
        }
        finally
        {
            // Runs on every path, so the buttons are re-enabled and the spinner hidden even after
            // an error.
            _uploadingResume = false;
            Render();
        }
    }

    private async void OnDeleteResume(object sender, RoutedEventArgs e)
    {
        // Failures are swallowed with no message to the user.
        try
        {
            await _services.AboutMe.DeleteResumeAsync();
            Analytics.Capture("resume_deleted");
        }
        catch
        {
        }
    }

    // ---------- Helpers ----------

    private static string Capitalize(string s)
        => s.Length == 0 ? s : char.ToUpperInvariant(s[0]) + s[1..];

    // Writes the server value only when the box still holds what was last written (no user edit).
    private void FillField(TextBox box, string value)
    {
        // Writes when the box has never been filled, still holds the last written value, or
        // already equals the new value. Example: last written "Acme", user typed "Acme Inc",
        // server still says "Acme", so nothing is written and the edit stays. A later fill resumes
        // once the box text matches again.
        if (!_filledText.TryGetValue(box, out string? last) || box.Text == last || box.Text == value)
        {
            box.Text = value;
            _filledText[box] = value;
        }
    }

    // Frozen brushes (default alpha, RGB ctor)
    private static SolidColorBrush Frozen(byte r, byte g, byte b)
    {
        SolidColorBrush brush = new(Color.FromRgb(r, g, b));
        // Freezing makes the brush immutable, so the static instances can be shared by every
        // control and across threads.
        brush.Freeze();
        return brush;
    }

    // Frozen brushes with explicit alpha
    private static SolidColorBrush Frozen(byte a, byte r, byte g, byte b)
    {
        // Same as the RGB overload but with explicit alpha, used for the translucent card fills
        // and borders.
        SolidColorBrush brush = new(Color.FromArgb(a, r, g, b));
        brush.Freeze();
        return brush;
    }
}
