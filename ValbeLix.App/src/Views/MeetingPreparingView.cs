using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using ValbeLix.App.Services;
using ValbeLix.App.Views.MeetingPage;
using ValbeLix.Core.Models;

namespace ValbeLix.App.Views;

/// <summary>The calm holding screen shown while a meeting is being made ready — coaching still being sent after
/// the meeting, or a freshly-imported recording catching up — with one button to open it early. It follows the
/// chosen meeting's own bookkeeping, so it shows whichever stage is underway and refreshes whenever the meetings
/// change.</summary>
public sealed class MeetingPreparingView : UserControl
{
    private readonly AppServices _services;
    private readonly TextBlock _title;
    private readonly TextBlock _stage;
    private readonly Action _changed;

    public Guid MeetingId { get; }

    public MeetingPreparingView(AppServices services, Guid meetingId, string note, string buttonTitle, Action onButton)
    {
        _services = services;
        MeetingId = meetingId;

        var spinner = new ProgressBar { IsIndeterminate = true, Width = 120, Height = 4, Foreground = PageStyle.FgAccent, Background = PageStyle.Bg3, BorderThickness = new Thickness(0), HorizontalAlignment = HorizontalAlignment.Center };
        _title = PageStyle.Text("", 26, PageStyle.Fg0, null, true, false, null, true);
        _title.TextAlignment = TextAlignment.Center;
        _title.HorizontalAlignment = HorizontalAlignment.Center;
        _stage = PageStyle.Text("", 15, PageStyle.Fg2);
        _stage.HorizontalAlignment = HorizontalAlignment.Center;
        var explanation = PageStyle.Text(note, 13, PageStyle.Fg3, null, false, false, null, true);
        explanation.TextAlignment = TextAlignment.Center;
        explanation.HorizontalAlignment = HorizontalAlignment.Center;
        var button = new Button { Content = buttonTitle, Style = (Style)Application.Current.FindResource("PillSecondary"), HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 6, 0, 0) };
        button.Click += (_, _) => onButton();

        Content = new StackPanel
        {
            MaxWidth = 520,
            Margin = new Thickness(32),
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Center,
            Children = { spinner, Spaced(_title), Spaced(_stage), Spaced(explanation), button },
        };

        // Changed may fire off the UI thread, so Refresh is marshalled through UiDispatch before
        // it touches the text blocks. The delegate is kept in a field so the same instance can be
        // unsubscribed on Unload.
        _changed = () => UiDispatch.Run(Refresh);
        // Subscribing on Loaded rather than in the constructor, paired with removal on Unloaded,
        // keeps the long-lived meetings service from holding this view after it leaves the tree.
        // Refresh runs at once because no Changed event may arrive before the first paint.
        Loaded += (_, _) => { _services.Meetings.Changed += _changed; Refresh(); };
        Unloaded += (_, _) => _services.Meetings.Changed -= _changed;
    }

    /// <summary>Shown for a recording the visitor has just finished — it usually still needs a short while to be
    /// written up, and the visitor can open it at once regardless.</summary>
    public static MeetingPreparingView AfterRecording(AppServices services, Guid meetingId) =>
        new(services, meetingId,
            "This takes a minute or two. The meeting opens when it is ready.",
            "Open the meeting now",
            () => services.Navigate?.Invoke($"meeting/{meetingId}")) { Background = PageStyle.Bg1 };

    /// <summary>
    /// Gives every middle element the same top gap; it overwrites any margin the element already
    /// had.
    /// </summary>
    private static FrameworkElement Spaced(FrameworkElement element)
    {
        element.Margin = new Thickness(0, 14, 0, 0);
        return element;
    }

    private void Refresh()
    {
        // The meeting may not be in the list yet, or may have been removed; the title then falls
        // back to a generic label instead of showing blank.
        var title = _services.Meetings.Meetings.FirstOrDefault(m => m.Id == MeetingId)?.Title;
        _title.Text = string.IsNullOrWhiteSpace(title) ? "Your meeting" : title;
        // With no reported stage, a default stage is shown, so the line is never empty. The
        // ellipsis is appended in both cases.
        _stage.Text = (_services.Meetings.PreparingStage(MeetingId) ?? "Building your coaching") + "…";
    }
}
