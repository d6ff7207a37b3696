using System;

namespace ValbeLix.App.Views.MeetingPage;

/// <summary>
/// The public surface the page and its tile talk to — the concrete WebView2 bridge stays out of either file.
/// </summary>
public interface IMeetingPagePlayer
{
    bool HasMedia { get; }
    bool HasFailed { get; }
    bool IsPlaying { get; }
    double CurrentSeconds { get; }

    /// <summary>
    /// Seek sets the position in seconds, in the same units CurrentSeconds reports.
    /// </summary>
    void Seek(double seconds);
    void TogglePlayback();
    void PlayFromCurrent();
    void PausePlayback();

    /// <summary>
    /// Raised when IsPlaying changes, so the page and the tile can both redraw.
    /// </summary>
    event Action PlaybackChanged;
}
