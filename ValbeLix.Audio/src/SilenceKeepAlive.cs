using NAudio.CoreAudioApi;
using NAudio.Wave;

namespace ValbeLix.Audio;

/// <summary>
/// Keeps the default render endpoint active by playing silence, so WASAPI's loopback
/// capture keeps receiving buffers while nothing else is playing.
/// </summary>
public sealed class SilenceKeepAlive : IDisposable
{
    private WasapiOut? _out;

    public void Start()
    {
        // shared mode, event-driven, 200 ms latency
        _out = new WasapiOut(AudioClientShareMode.Shared, useEventSync: true, latency: 200);
        // The silence stream is fixed at 48 kHz stereo float. Shared mode mixes it with whatever
        // else is playing.
        _out.Init(new SilenceProvider(WaveFormat.CreateIeeeFloatWaveFormat(48000, 2)));
        _out.Play();
    }

    /// <summary>
    /// Rebind to the current default output device, e.g. after the system output changed.
    /// </summary>
    public void Restart()
    {
        // Dispose tolerates not having been started. Start then opens the current default device.
        Dispose();
        Start();
    }

    public void Dispose()
    {
        try { _out?.Stop(); } catch { }
        _out?.Dispose();
        _out = null;
    }
}
