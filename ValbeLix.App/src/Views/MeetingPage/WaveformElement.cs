using System.Windows;
using System.Windows.Media;

using ValbeLix.Core.Models;

namespace ValbeLix.App.Views.MeetingPage;

/// <summary>
/// One visual element for an entire recording's waveform, so the timeline
/// costs one element instead of one row per list item. This is what keeps a
/// multi-hour recording's page the same weight as a 20-minute one.
/// </summary>
internal sealed class WaveformElement : FrameworkElement
{
    private readonly VoiceAnalysisDoc _voice;
    private readonly List<VoiceMarker> _markers;
    private readonly double _from;
    private readonly double _to;
    private readonly int? _step;
    private readonly VoiceMarker? _highlight;

    public Brush? Background { get; set; }

    public WaveformElement(VoiceAnalysisDoc voice, List<VoiceMarker> markers, double total,
        double from, double to, int? step, VoiceMarker? highlight)
    {
        _voice = voice;
        _markers = markers;
        _from = from;
        _to = to;
        _step = step;
        _highlight = highlight;
    }

    protected override void OnRender(DrawingContext dc)
    {
        // Background is drawn before the empty-data check, so a recording with no mic frames still
        // paints its row colour.
        var size = new Size(ActualWidth, ActualHeight);
        if (Background is not null)
            dc.DrawRectangle(Background, null, new Rect(size));

        var mic = _voice.YouDb;
        var them = _voice.ThemDb;
        if (mic.Count == 0 || size.Width <= 0) return;
        // Frame is seconds per level sample; the 0.01 floor keeps the index maths below from
        // dividing by zero or a negative.
        double frame = Math.Max(0.01, _voice.Frame ?? 0.5);
        double floor = _voice.Floor ?? -60;
        double seconds = Math.Max(0.01, _to - _from);
        // Visible window in sample indices: with a 0.5 s frame, 10 s to 70 s maps to samples 20 to
        // 140, clipped to the mic list.
        int first = Math.Max(0, (int)Math.Floor(_from / frame));
        int last = Math.Min(mic.Count, (int)Math.Ceiling(_to / frame));
        if (last <= first) return;
        // Samples merged per bar, aiming at about 700 bars: 7,200 visible samples give a span of
        // 11, 300 give 1.
        int span = _step ?? Math.Max(1, (int)Math.Ceiling((last - first) / 700.0));

        for (int i = first; i < last; i += span)
        {
            var youWindow = Slice(mic, i, Math.Min(last, i + span));
            // The other track may be shorter than the mic track; past its end it counts as silent.
            var themWindow = i < them.Count
                ? Slice(them, i, Math.Min(them.Count, i + span))
                : new List<double>();
            // Loudest sample in the span, mapped from floor to floor+38 dB onto 0..1; with a -60
            // floor, -41 dB gives 0.5.
            double you = youWindow.Count == 0
                ? 0 : Math.Clamp((youWindow.Max() - floor) / 38, 0, 1);
            // The other track needs 4 dB more than the mic to reach the same level.
            double themLevel = themWindow.Count == 0
                ? 0 : Math.Clamp((themWindow.Max() - floor - 4) / 38, 0, 1);
            double t = i * frame;

            // A detail row always draws the mic track; otherwise the louder
            // track wins
            bool youLoudest = _highlight is not null || you >= themLevel * 0.9;
            double level = youLoudest ? you : themLevel;
            // Bars under 5% of full height are skipped, leaving a gap instead of a sliver.
            if (level < 0.05) continue;

            // Thin rounded bars: ~700 spans over a long recording, and
            // square-edged fragments under gaps of contrasting colour read as
            // glitching squares rather than a continuous line.
            if (_highlight is not null && youWindow.Count == 0) continue;
            double barHeight = Math.Max(2, level * (size.Height - 6));
            // Bar position is the span's start time mapped linearly across the visible seconds.
            double x = (t - _from) / seconds * size.Width;
            // Width fills the span's share of the width minus a small gap, never narrower than 1.4
            // or 1.6 px.
            double w = Math.Max(_highlight is not null ? 1.6 : 1.4,
                span * frame / seconds * size.Width - (_highlight is not null ? 0.8 : 0.6));
            Brush fill;
            if (_highlight is not null)
                fill = t >= _highlight.At && t < _highlight.End
                    ? PageStyle.ColorFor(_highlight.Verdict) : PageStyle.Bg3;
            else if (youLoudest &&
                     _markers.FirstOrDefault(m => m.At <= t && t < m.End) is { } marker)
                fill = PageStyle.ColorFor(marker.Verdict);
            else
                fill = youLoudest ? PageStyle.Fg4 : PageStyle.Bg3;
            dc.DrawRoundedRectangle(
                fill, null,
                new Rect(x, (size.Height - barHeight) / 2, w, barHeight), 1, 1);
        }
    }

    /// <summary>
    /// Null samples are dropped, so an all-null span comes back empty and counts as silent.
    /// </summary>
    private static List<double> Slice(List<double?> values, int from, int to)
    {
        var result = new List<double>();
        for (int i = from; i < to; i++)
            if (values[i] is { } v) result.Add(v);
        return result;
    }
}
