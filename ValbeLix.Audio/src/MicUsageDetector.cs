using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using NAudio.CoreAudioApi;
using NAudio.CoreAudioApi.Interfaces;

namespace ValbeLix.Audio;

/// <summary>See <see cref="MicUsageDetector"/>.</summary>
public sealed record CaptureSessionInfo(uint ProcessId, string ProcessName, string DeviceName);

/// <summary>One completed recording, all file paths the mix/patch/transcribe stages need.</summary>
/// <param name="Source">Why this recording needs a per-speaker attribution default;
/// see <see cref="RecordingSource"/>.</param>
/// <param name="MicBleedGated">True when a meeting-app call was active anywhere during this
/// recording, so an extra bleed-gated transcription pass is run. Distinct from Source: Source
/// drives speaker attribution defaults; this drives an independent pass.</param>
public sealed record FinishedRecording(
    string MixedM4aPath,
    string MicOnlyM4aPath,
    string MicWavPath,
    string SystemWavPath,
    double DurationSeconds,
    double SystemStartOffsetSeconds,
    RecordingSource Source,
    bool MicBleedGated = true);

/// <summary>
/// Detects the moment another app's session gains or loses the microphone endpoint — the
/// "call just started/ended" signal.
///
/// Polls the active capture sessions and treats each idle→active / active→idle transition as a
/// discrete event, never as session-resume logic.
/// </summary>
public sealed class MicUsageDetector : IDisposable
{
    private readonly TimeSpan _pollInterval;
    private Timer _timer;
    /// <summary>
    /// Our own pid is skipped, along with pid 0, so this app's own recording never reports itself
    /// as another app using the mic.
    /// </summary>
    private readonly uint _selfPid = (uint)Environment.ProcessId;
    private readonly object _lock = new();
    /// <summary>
    /// Starts false, so the first poll that sees any session raises ActiveChanged(true); a first
    /// poll with none raises nothing.
    /// </summary>
    private bool _lastActive;

    /// <summary>Fires on every idle→active and active→idle transition, whichever other process
    /// owns the session(s) — i.e. "another app is using the mic", full stop. Our own process and
    /// the system-sounds session never count.</summary>
    public event Action<bool> ActiveChanged;

    /// <summary>Every poll tick's full session snapshot, BEFORE the active→active dedupe that
    /// gates <see cref="ActiveChanged"/> — same data, different job: a subscriber may need to see a
    /// meeting app's process handing a capture session off to another process WITHIN one
    /// continuous call, where the global "anyone active?" answer stays "yes" the whole time and
    /// no transition event fires. Passes the same list to every subscriber; raised on the poll
    /// timer's thread — subscribers must hand off quickly and never block the poll.</summary>
    public event Action<IReadOnlyList<CaptureSessionInfo>> SessionsSampled;

    public MicUsageDetector(TimeSpan? pollInterval = null)
    {
        _pollInterval = pollInterval ?? TimeSpan.FromSeconds(1.5);
    }

    public void Start()
    {
        if (_timer != null) return;
        // Due time zero runs the first poll immediately; the guard above keeps a second Start from
        // creating a second timer.
        _timer = new Timer(_ => Poll(), null, TimeSpan.Zero, _pollInterval);
    }

    public void Stop()
    {
        _timer?.Dispose();
        _timer = null;
    }

    /// <summary>Same active-non-System-sounds/non-self session snapshot <see cref="Poll"/> uses —
    /// exposed so the recorder can run <see cref="MeetingAppDetector"/> against exactly what this
    /// class considers "capturing right now", rather than implementing a second, possibly
    /// divergent enumeration.</summary>
    public IReadOnlyList<CaptureSessionInfo> QueryActiveCaptureSessions()
    {
        var result = new List<CaptureSessionInfo>();
        using var enumerator = new MMDeviceEnumerator();
        foreach (var device in enumerator.EnumerateAudioEndPoints(DataFlow.Capture, DeviceState.Active))
        {
            try
            {
                var sessions = device.AudioSessionManager.Sessions;
                if (sessions == null)
                    continue;

                for (int i = 0; i < sessions.Count; i++)
                {
                    var session = sessions[i];
                    if (session.State != AudioSessionState.AudioSessionStateActive) continue;
                    if (session.IsSystemSoundsSession) continue;

                    uint pid = session.GetProcessID;
                    if (pid == 0 || pid == _selfPid) continue;
                    result.Add(new CaptureSessionInfo(pid, TryGetProcessName(pid), device.FriendlyName));
                }
            }
            catch
            {
                // A device/session can disappear between enumeration and the per-session read
                // (endpoint unplugged mid-poll) — skip this device this tick, recheck next tick.
            }
            finally
            {
                // Each enumerated endpoint is disposed whether or not its sessions could be read.
                device.Dispose();
            }
        }

        return result;
    }

    private void Poll()
    {
        List<CaptureSessionInfo> active;
        try
        {
            active = QueryActiveCaptureSessions().ToList();
        }
        catch
        {
            // A failed enumeration skips the tick entirely: no SessionsSampled, and _lastActive is
            // left as it was, so no transition fires.
            return;
        }

        SessionsSampled?.Invoke(active);
        bool anyActive = active.Count > 0;

        // Timer callbacks run on thread-pool threads and can overlap, so the compare-and-set of
        // _lastActive is done under the lock.
        lock (_lock)
        {
            if (anyActive == _lastActive) return;
            _lastActive = anyActive;
        }

        ActiveChanged?.Invoke(anyActive);
    }

    /// <summary>Best-effort process name for a pid — may have exited by the time we look.</summary>
    internal static string TryGetProcessName(uint pid)
    {
        try
        {
            return Process.GetProcessById((int)pid).ProcessName;
        }
        catch
        {
            // The fallback keeps the pid visible but holds no process name, so it matches none of
            // the detector's tables.
            return $"pid-{pid}";
        }
    }

    public void Dispose() => Stop();
}
