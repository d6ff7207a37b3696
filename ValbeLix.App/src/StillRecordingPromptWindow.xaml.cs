using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;

namespace ValbeLix.App;

public partial class StillRecordingPromptWindow : Window
{
    /// <summary>
    /// Seconds without a response before the prompt resolves as
    /// <see cref="TimedOut"/>, the fallback stop.
    /// </summary>
    public const int AutoStopSeconds = 300;

    /// <summary>The user chose to stop the recording.</summary>
    public event Action? StopRequested;
    /// <summary>The user chose to keep recording.</summary>
    public event Action? KeptRecording;
    /// <summary>No response within <see cref="AutoStopSeconds"/> — fallback stop.</summary>
    public event Action? TimedOut;

    private readonly DispatcherTimer _timer;
    private int _elapsed;
    private bool _resolved;

    public StillRecordingPromptWindow(TimeSpan recordingElapsed)
    {
        InitializeComponent();
        SubtitleText.Text =
            $"Recording for {FormatElapsed(recordingElapsed)} · auto-stops if you don't respond";
        PositionBottomRight();
        // Top depends on ActualHeight, which is zero until layout, so the window is repositioned
        // on every size change.
        SizeChanged += (_, _) => PositionBottomRight();
        _timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        _timer.Tick += (_, _) =>
        {
            Countdown.Value = ++_elapsed;
            // After 300 ticks (five minutes) the prompt resolves as TimedOut unless a button has
            // already resolved it.
            if (_elapsed >= AutoStopSeconds) Resolve(TimedOut);
        };
        _timer.Start();
        // Closing the window any other way also ends the countdown without raising an outcome.
        Closed += (_, _) =>
        {
            _resolved = true;
            _timer.Stop();
        };
    }

    private void PositionBottomRight()
    {
        var area = SystemParameters.WorkArea;
        Left = area.Right - Width - 16;
        Top = area.Bottom - ActualHeight - 16;
    }

    private static string FormatElapsed(TimeSpan t) =>
        t.TotalHours >= 1
            ? $"{(int)t.TotalHours} hr {t.Minutes} min"
            : $"{Math.Max(1, (int)t.TotalMinutes)} min";

    private void OnStop(object sender, RoutedEventArgs e) => Resolve(StopRequested);
    private void OnKeep(object sender, RoutedEventArgs e) => Resolve(KeptRecording);

    /// <summary>Either button or the auto-stop timeout wins, exactly once —
    /// whichever fires first stops the timer and closes the window.</summary>
    private void Resolve(Action? outcome)
    {
        // This guard ensures that a queued tick, a second click or a re-entrant close can never
        // raise a second outcome.
        if (_resolved) return;
        _resolved = true;
        // The timer is stopped before the outcome runs, so a handler that takes time cannot race
        // another tick.
        _timer.Stop();
        outcome?.Invoke();
        Close();
    }

    private void OnDragMove(object sender, MouseButtonEventArgs e)
    {
        if (e.ButtonState == MouseButtonState.Pressed) DragMove();
    }
}
