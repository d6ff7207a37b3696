/*
 * Plays one audio file through a WPF MediaPlayer and keeps a play/pause button, a position slider,
 * time labels, a rate menu and volume controls in step with it. Opening a file is asynchronous, so
 * seek and play requests made before MediaOpened are stored as a pending seek and a pending-play
 * flag, and OnMediaOpened applies them once. A 250 ms timer runs only while playing and calls
 * SyncFromPlayer, which raises PlaybackChanged and copies the player position into the slider.
 * After an open or play error sets _failed, most public playback methods return early until Load
 * is called again.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using ValbeLix.App.Views.MeetingPage;

namespace ValbeLix.App.Controls;

/// <summary>
/// Minimal player for a single meeting audio track. <see cref="PlayMoment"/>
/// seeks to just before a moment and starts playback.
/// </summary>
public partial class AudioPlayerControl : UserControl, IMeetingPagePlayer
{
    private readonly MediaPlayer _player = new();
    private readonly System.Windows.Threading.DispatcherTimer _timer;
    private bool _isPlaying;
    private bool _isDragging;
    /// <summary>
    /// Set only while SyncFromPlayer writes the slider, so OnSliderValueChanged does not treat that
    /// write as a user seek.
    /// </summary>
    private bool _updatingSlider;
    private bool _mediaReady;
    private bool _failed;
    /// <summary>
    /// Requests made before the media opened; OnMediaOpened applies them and then clears them.
    /// </summary>
    private double? _pendingSeekSeconds;
    private bool _pendingPlay;
    private double _rate = 1.0;
    /// <summary>
    /// The volume to restore on unmute. OnMuteToggle saves it before setting the slider to zero.
    /// </summary>
    private double _volumeBeforeMute = 1.0;

    public AudioPlayerControl()
    {
        InitializeComponent();
        _player.Volume = 1.0;
        _timer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(250) };
        _timer.Tick += (_, _) => SyncFromPlayer();
        _player.MediaOpened += OnMediaOpened;
        _player.MediaFailed += OnMediaFailed;
        _player.MediaEnded += OnMediaEnded;
        // Stops the timer and closes the player when the control leaves the tree. Errors from an
        // already closed player are ignored.
        Unloaded += (_, _) =>
        {
            _timer.Stop();
            try { _player.Stop(); _player.Close(); } catch { }
        };
    }

    /// <summary>
    /// Clears every state flag first, so a pending seek or an error from the previous track does
    /// not carry over. The stored rate is reapplied so the chosen speed survives a track change.
    /// Open only throws for synchronous errors; later failures arrive through MediaFailed.
    /// </summary>
    public void Load(string path)
    {
        _mediaReady = false;
        _failed = false;
        _pendingSeekSeconds = null;
        _pendingPlay = false;
        SetPlaying(false);
        ErrorLabel.Visibility = Visibility.Collapsed;
        try
        {
            _player.Open(new Uri(Path.GetFullPath(path), UriKind.Absolute));
            _player.SpeedRatio = _rate;
        }
        catch
        {
            ShowError();
        }
    }

    public void PlayMoment(double seconds)
    {
        if (_failed) return;

        // ~1s pre-roll (clamped at 0) so playback starts just before the moment.
        var target = Math.Max(0, seconds - 1.0);
        if (!_mediaReady)
        {
            // Defer the seek and play until the source has opened.
            _pendingSeekSeconds = target;
            _pendingPlay = true;
            return;
        }

        _player.Position = TimeSpan.FromSeconds(target);
        Play();
        SyncFromPlayer();
    }

    public event Action? PlaybackChanged;

    public bool IsPlaying => _isPlaying;
    public bool HasMedia => _mediaReady && !_failed;
    public bool HasFailed => _failed;
    /// <summary>
    /// Before the media opens, this reports the pending seek, so callers see where playback will
    /// start.
    /// </summary>
    public double CurrentSeconds => _mediaReady ? _player.Position.TotalSeconds : (_pendingSeekSeconds ?? 0);
    public double TotalSeconds => DurationSeconds();

    public void Seek(double seconds)
    {
        if (_failed) return;
        var target = Math.Max(0, seconds);
        if (!_mediaReady)
        {
            _pendingSeekSeconds = target;
            return;
        }

        _player.Position = TimeSpan.FromSeconds(target);
        SyncFromPlayer();
    }

    public void TogglePlayback()
    {
        if (_failed) return;
        if (!_mediaReady)
        {
            // Before the media opens, each call flips the pending play, so two toggles cancel out.
            _pendingPlay = !_pendingPlay;
            return;
        }

        if (_isPlaying)
        {
            Pause();
        }
        else
        {
            Play();
        }

        SyncFromPlayer();
    }

    public void PlayFromCurrent()
    {
        if (_failed) return;
        if (!_mediaReady)
        {
            _pendingPlay = true;
            return;
        }

        if (!_isPlaying) Play();
        SyncFromPlayer();
    }

    /// <summary>
    /// Unlike the other commands this does not check _failed; Pause ignores player exceptions.
    /// </summary>
    public void PausePlayback()
    {
        if (_isPlaying) Pause();
        SyncFromPlayer();
    }

    private void OnMediaOpened(object? sender, EventArgs e)
    {
        _mediaReady = true;
        var dur = DurationSeconds();
        // An unknown duration reads as 0, so the slider falls back to a range of 1 rather than an
        // empty range.
        PositionSlider.Maximum = dur > 0 ? dur : 1;
        // Four outcomes: seek then play, seek and stay paused, play from the start, or stay paused
        // at the start. Pause is called explicitly so the button and timer match the player.
        if (_pendingSeekSeconds is { } seek)
        {
            _player.Position = TimeSpan.FromSeconds(seek);
            _pendingSeekSeconds = null;
            if (_pendingPlay)
            {
                _pendingPlay = false;
                Play();
            }
            else
            {
                Pause();
            }
        }
        else if (_pendingPlay)
        {
            _pendingPlay = false;
            _player.Position = TimeSpan.Zero;
            Play();
        }
        else
        {
            Pause();
            _player.Position = TimeSpan.Zero;
        }

        SyncFromPlayer();
    }

    private void OnMediaFailed(object? sender, ExceptionEventArgs e)
    {
        ShowError();
    }

    private void OnMediaEnded(object? sender, EventArgs e)
    {
        // At the end, playback rewinds to 0 and is left paused, ready to play again.
        Pause();
        try { _player.Position = TimeSpan.Zero; } catch { }
        SyncFromPlayer();
    }

    private void ShowError()
    {
        _failed = true;
        // Clearing _mediaReady makes HasMedia false and makes Skip and SeekTo ignore input.
        _mediaReady = false;
        Pause();
        ErrorLabel.Visibility = Visibility.Visible;
    }

    private void OnPlayPause(object sender, RoutedEventArgs e)
    {
        if (_failed) return;
        if (_isPlaying) Pause();
        else Play();
    }

    private void Play()
    {
        // If Play throws, the control goes to the error state and returns, so neither the button
        // nor the timer shows playing.
        try { _player.Play(); } catch { ShowError(); return; }
        SetPlaying(true);
        _timer.Start();
    }

    private void Pause()
    {
        try { _player.Pause(); } catch { }
        SetPlaying(false);
        _timer.Stop();
    }

    private void SetPlaying(bool playing)
    {
        _isPlaying = playing;
        PlayPauseButton.Content = playing ? "❚❚" : "▶";
        PlaybackChanged?.Invoke();
    }

    private void OnBack15(object sender, RoutedEventArgs e) => Skip(-15);
    private void OnForward15(object sender, RoutedEventArgs e) => Skip(15);

    private void Skip(double deltaSeconds)
    {
        if (_failed || !_mediaReady) return;
        var dur = DurationSeconds();
        var target = _player.Position.TotalSeconds + deltaSeconds;
        // Clamped to 0 at the low end, and to the duration when it is known. At 10 s, skipping -15
        // gives -5, which becomes 0. At 95 s of 100, skipping +15 gives 110, which becomes 100.
        target = Math.Max(0, dur > 0 ? Math.Min(target, dur) : target);
        _player.Position = TimeSpan.FromSeconds(target);
        SyncFromPlayer();
    }

    private static readonly double[] Rates = { 0.5, 0.75, 1.0, 1.25, 1.5, 2.0 };

    private void OnRateClick(object sender, RoutedEventArgs e)
    {
        var menu = new ContextMenu { PlacementTarget = RateButton };
        foreach (var rate in Rates)
        {
            // Compares with a tolerance rather than with == to tick the current rate.
            var item = new MenuItem { Header = FormatRate(rate), IsCheckable = true, IsChecked = Math.Abs(rate - _rate) < 0.001 };
            item.Click += (_, _) => SetRate(rate);
            menu.Items.Add(item);
        }

        menu.IsOpen = true;
    }

    private void SetRate(double rate)
    {
        _rate = rate;
        try { _player.SpeedRatio = rate; } catch { }
        RateButton.Content = FormatRate(rate);
        // The button switches to the accent colour whenever the speed is not normal.
        RateButton.Foreground = rate == 1.0 ? (System.Windows.Media.Brush)FindResource("Fg3") : (System.Windows.Media.Brush)FindResource("FgAccent");
    }

    /// <summary>
    /// Whole rates show no decimals, so 2.0 gives "2×". Others keep up to two places, so 0.75 gives
    /// "0.75×" and 1.5 gives "1.5×".
    /// </summary>
    private static string FormatRate(double rate) =>
        rate == Math.Floor(rate) ? $"{rate:0}×" : $"{rate:0.##}×";

    private void OnVolumeChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        try { _player.Volume = e.NewValue; } catch { }
        // The null check lets this handler run while MuteButton is still unassigned.
        if (MuteButton is not null) MuteButton.Content = e.NewValue == 0 ? "🔇" : "🔊";
    }

    private void OnMuteToggle(object sender, RoutedEventArgs e)
    {
        if (VolumeSlider.Value > 0)
        {
            _volumeBeforeMute = VolumeSlider.Value;
            VolumeSlider.Value = 0;
        }
        else
        {
            // Setting the slider raises OnVolumeChanged, which applies the volume to the player.
            // If no positive volume was saved, it falls back to full volume.
            VolumeSlider.Value = _volumeBeforeMute > 0 ? _volumeBeforeMute : 1.0;
        }
    }

    private void OnSliderDragStarted(object sender, System.Windows.Controls.Primitives.DragStartedEventArgs e)
    {
        _isDragging = true;
    }

    private void OnSliderDragCompleted(object sender, System.Windows.Controls.Primitives.DragCompletedEventArgs e)
    {
        _isDragging = false;
        SeekTo(PositionSlider.Value);
    }

    /// <summary>
    /// During a drag, only the labels follow the thumb and the seek waits for DragCompleted. Other
    /// changes, such as a track click or a key, seek at once.
    /// </summary>
    private void OnSliderValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (_updatingSlider) return;
        if (_isDragging)
        {
            UpdateTimeLabel(e.NewValue);
            return;
        }

        SeekTo(e.NewValue);
    }

    /// <summary>
    /// This does not write the slider back. The caller's value already is the slider value.
    /// </summary>
    private void SeekTo(double seconds)
    {
        if (_failed || !_mediaReady) return;
        try { _player.Position = TimeSpan.FromSeconds(seconds); } catch { }
        UpdateTimeLabel(seconds);
        PlaybackChanged?.Invoke();
    }

    private void SyncFromPlayer()
    {
        // PlaybackChanged is raised before the early return, so listeners hear about it even
        // before the media opens or while dragging.
        PlaybackChanged?.Invoke();
        if (_isDragging || !_mediaReady) return;
        var pos = _player.Position.TotalSeconds;
        _updatingSlider = true;
        // Clamped to Maximum so a position just past the reported duration still fits the slider.
        PositionSlider.Value = Math.Min(pos, PositionSlider.Maximum);
        _updatingSlider = false;
        UpdateTimeLabel(pos);
    }

    private void UpdateTimeLabel(double positionSeconds)
    {
        CurrentTimeLabel.Text = Format(positionSeconds);
        RemainingLabel.Text = "-" + Format(Math.Max(DurationSeconds() - positionSeconds, 0));
    }

    /// <summary>
    /// Returns 0 until the player reports a NaturalDuration with a TimeSpan.
    /// </summary>
    private double DurationSeconds() =>
        _player.NaturalDuration.HasTimeSpan ? _player.NaturalDuration.TimeSpan.TotalSeconds : 0;

    private static string Format(double seconds)
    {
        if (double.IsNaN(seconds) || seconds < 0) seconds = 0;
        var ts = TimeSpan.FromSeconds(seconds);
        // Minutes are not wrapped into hours, so 75.4 s gives "1:15" and 3725 s gives "62:05". NaN
        // and negative values print as "0:00".
        return $"{(int)ts.TotalMinutes}:{ts.Seconds:00}";
    }
}
