using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using ValbeLix.Audio;

namespace ValbeLix.App;

public partial class RecorderHudWindow : Window
{
    private readonly RecordingManager _recording;

    private Point _dragStart;
    /// <summary>
    /// Set once the pointer moves more than 2 px vertically during a press, which separates a drag
    /// from a click.
    /// </summary>
    private bool _dragged;

    public event Action? TranscriptRequested;

    public RecorderHudWindow(RecordingManager recording)
    {
        _recording = recording;
        InitializeComponent();
        // Anchor to right edge, vertically centered
        var area = SystemParameters.WorkArea;
        Left = area.Right - Width - 10;
        Top = area.Top + (area.Height - Height) / 2;

        // Load icon from local file
        LoadIcon();

        // Mic levels are marshalled to the UI thread; the handler is removed
        // when the window closes.
        Action<float> onLevel = level => Dispatcher.BeginInvoke(() => UpdateBars(level));
        _recording.MicLevel += onLevel;
        Closed += (_, _) => _recording.MicLevel -= onLevel;
    }

    private void LoadIcon()
    {
        try
        {
            var icoPath = System.IO.Path.Combine(AppContext.BaseDirectory, "Resources", "valbelix.ico");
            if (File.Exists(icoPath))
                IconImage.Source = new BitmapImage(new Uri(icoPath));
        }
        catch { }
    }

    private void UpdateBars(float level)
    {
        // Perceptual lift: the 0.45 power curve makes low and mid levels read
        // clearly on the meter.
        var smooth = level > 0.01f ? Math.Pow(level, 0.45) : 0.0;
        // Bars are 2 px at minimum plus up to 18 px scaled by 0.6, 1.0 and 0.5. For example, level
        // 0.25 gives 0.25^0.45 ≈ 0.536, so Bar2 ≈ 11.6 px; levels at or below 0.01 leave every bar
        // at 2 px.
        Bar1.Height = smooth * 0.6 * 18 + 2;
        Bar2.Height = smooth * 1.0 * 18 + 2;
        Bar3.Height = smooth * 0.5 * 18 + 2;

        // Bar color by recording length: green, amber from 60 min, red from 90 min
        var mins = _recording.ElapsedSeconds / 60.0;
        var brush = new SolidColorBrush(
            mins >= 90 ? Color.FromArgb(217, 0xC9, 0x4A, 0x4A) :
            mins >= 60 ? Color.FromArgb(217, 0xC4, 0x89, 0x1A) :
                         Color.FromArgb(217, 0x1E, 0x6B, 0x42));
        Bar1.Fill = brush;
        Bar2.Fill = brush;
        Bar3.Fill = brush;
    }

    private void OnDrag(object sender, MouseButtonEventArgs e)
    {
        _dragStart = e.GetPosition(this);
        _dragged = false;
        // These handlers are attached per press and removed in OnUp, and mouse capture keeps
        // events arriving when the pointer leaves the window.
        MouseMove += OnMove;
        MouseLeftButtonUp += OnUp;
        CaptureMouse();
    }

    private void OnMove(object sender, MouseEventArgs e)
    {
        if (e.LeftButton != MouseButtonState.Pressed) return;
        var pos = e.GetPosition(this);
        // Because the window follows the pointer, the pointer's position within the window returns
        // near _dragStart after each move, so dy is only the latest movement.
        var dy = pos.Y - _dragStart.Y;
        if (Math.Abs(dy) > 2) _dragged = true;
        var area = SystemParameters.WorkArea;
        Top = Math.Clamp(Top + dy, area.Top, area.Bottom - Height);
        Left = area.Right - Width - 10; // lock X to right edge
    }

    private void OnUp(object sender, MouseButtonEventArgs e)
    {
        ReleaseMouseCapture();
        MouseMove -= OnMove;
        MouseLeftButtonUp -= OnUp;

        // A release after a drag does nothing more.
        if (!_dragged && Application.Current is App app)
            app.HandleDeepLink("valbelix://main");
    }

    private void OnTranscript(object sender, RoutedEventArgs e)
    {
        TranscriptRequested?.Invoke();
    }
}
