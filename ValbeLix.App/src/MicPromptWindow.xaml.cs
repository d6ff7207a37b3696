using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;

namespace ValbeLix.App;

/// <summary>
/// Passive reminder that something is using the mic and ValbeLix isn't
/// recording. Accepting raises <see cref="Accepted"/>; no response within
/// <see cref="AutoDismissSeconds"/> dismisses the prompt.
/// </summary>
public partial class MicPromptWindow : Window
{
    public event Action? Accepted;
    public event Action? Dismissed;

    public const int AutoDismissSeconds = 180;
    private readonly DispatcherTimer _timer;
    private int _elapsed;

    public MicPromptWindow(string? appName)
    {
        InitializeComponent();
        // The default subtitle from the XAML stays when appName is null.
        if (appName != null) SubtitleText.Text = $"{appName} is using your microphone";
        PositionBottomRight();
        // Top depends on ActualHeight, which is zero before layout, so the window is repositioned
        // whenever its size changes.
        SizeChanged += (_, _) => PositionBottomRight();
        _timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        _timer.Tick += (_, _) =>
        {
            // Countdown advances once per second; after 180 ticks (three minutes) the prompt
            // dismisses itself through the same path as the dismiss button.
            Countdown.Value = ++_elapsed;
            if (_elapsed >= AutoDismissSeconds) OnDismiss(this, new RoutedEventArgs());
        };
        _timer.Start();
        // Closing the window any other way also ends the countdown.
        Closed += (_, _) => _timer.Stop();
    }

    private void PositionBottomRight()
    {
        var area = SystemParameters.WorkArea;
        Left = area.Right - Width - 16;
        Top = area.Bottom - ActualHeight - 16;
    }

    /// <summary>Replaces the prompt's title and subtitle, e.g. with the details
    /// of a calendar event that was just joined.</summary>
    public void UpdateWithCalendarEvent(string title, string subtitle)
    {
        TitleText.Text = title;
        SubtitleText.Text = subtitle;
    }

    private void OnAccept(object sender, RoutedEventArgs e)
    {
        // The timer is stopped before the handlers run so no later tick can raise Dismissed after
        // the prompt was accepted.
        _timer.Stop();
        Accepted?.Invoke();
        Close();
    }

    private void OnDismiss(object sender, RoutedEventArgs e)
    {
        _timer.Stop();
        Dismissed?.Invoke();
        Close();
    }

    private void OnDragMove(object sender, MouseButtonEventArgs e)
    {
        if (e.ButtonState == MouseButtonState.Pressed) DragMove();
    }
}
