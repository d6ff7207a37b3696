using System;

namespace ValbeLix.App.Views.MeetingPage;

/// <summary>
/// Controla a reprodução do áudio no player da página de reunião: seek livre e
/// reprodução de um moment com parada automática no fim e estado expostos ao
/// template (<see cref="MomentPlaying"/>, <see cref="HasAudio"/>,
/// <see cref="IsPlaying"/>, <see cref="CurrentTime"/>).
/// </summary>
internal sealed class MeetingPagePlayback
{
    private readonly IMeetingPagePlayer _player;
    private double? _stopAt;
    private double _momentStart;

    public MeetingPagePlayback(IMeetingPagePlayer player) => _player = player;

    /// <summary>Inscreve o tick de atualização no evento do player.</summary>
    public void Attach()
    {
        if (_player is null) return;
        // Unsubscribing first keeps repeated Attach calls from subscribing Tick twice.
        _player.PlaybackChanged -= Tick;
        _player.PlaybackChanged += Tick;
    }

    /// <summary>Desfaz a inscrição do tick.</summary>
    public void Detach()
    {
        if (_player is not null) _player.PlaybackChanged -= Tick;
    }

    /// <summary>
    /// Notificado em todo tick do player.
    /// </summary>
    public event Action? Changed;
    public int? MomentPlaying { get; private set; }
    public bool HasAudio => _player is { HasFailed: false };
    public bool IsPlaying => _player?.IsPlaying ?? false;
    public double CurrentTime => _player?.CurrentSeconds ?? 0;

    public void Seek(double time)
    {
        if (_player is null) return;
        // A free seek drops the moment state, so Tick will not pause playback at the old moment's
        // end.
        _stopAt = null;
        MomentPlaying = null;
        _player.Seek(time);
        _player.PlayFromCurrent();
    }

    public void TogglePlayback()
    {
        if (_player is null) return;
        _stopAt = null;
        MomentPlaying = null;
        _player.TogglePlayback();
    }

    public void PlayMoment(int index, double start, double end)
    {
        if (_player is null) return;
        // Playback stops 0.8 s after the moment ends. For example, end 12.0 gives a stop at 12.8.
        _stopAt = end + 0.8;
        _momentStart = start;
        MomentPlaying = index;
        _player.Seek(start);
        _player.PlayFromCurrent();
    }

    public void ToggleMoment(int index, double start, double end)
    {
        if (_player is null) return;
        // A paused moment resumes in place only while its stop point is still set. Once Tick has
        // cleared it, the moment restarts from its start.
        if (MomentPlaying == index && _player.IsPlaying) _player.PausePlayback();
        else if (MomentPlaying == index && !_player.IsPlaying && _stopAt is not null) _player.PlayFromCurrent();
        else PlayMoment(index, start, end);
    }

    public bool IsMomentPlaying(int index) => MomentPlaying == index && IsPlaying && _stopAt is not null;

    private void Tick()
    {
        // With start 10 and stop 12.8, positions from 9.5 to 14.3 count as inside the moment.
        if (_player is { } player && _stopAt is { } stop)
        {
            var position = player.CurrentSeconds;
            // Se a posição saiu da janela do moment (o player saltou para fora dela),
            // o estado do moment é descartado sem pausar a reprodução.
            if (position < _momentStart - 0.5 || position > stop + 1.5)
            {
                _stopAt = null;
                MomentPlaying = null;
            }
            else if (position >= stop)
            {
                _stopAt = null;
                MomentPlaying = null;
                if (player.IsPlaying) player.PausePlayback();
            }
        }
        // Changed fires on every player tick, even when no moment is active.
        Changed?.Invoke();
    }
}
