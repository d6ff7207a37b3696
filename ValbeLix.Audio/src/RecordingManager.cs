using System.Diagnostics;
using NAudio.Wave;
using ValbeLix.Core.Diagnostics;
using ValbeLix.Core.Models;
using ValbeLix.Core.Transcription;

namespace ValbeLix.Audio;

/// <summary>
/// Coordinates mic + system-audio capture and writes them as two raw WAV "sidecars".
/// The M4A encoding + mix is done by AudioFinalizer.Finalize afterwards.
/// </summary>
public sealed class RecordingManager : IDisposable
{
    public static readonly TimeSpan ChunkFlushInterval = TimeSpan.FromSeconds(5);
    public static readonly TimeSpan UtterancePollInterval = TimeSpan.FromMilliseconds(250);
    public static readonly TimeSpan MaxDuration = TimeSpan.FromHours(2);

    private MicCapture? _mic;
    private SystemAudioCapture? _system;
    private readonly SystemAudioGate _gate = new();
    private AudioDeviceNotifier? _deviceNotifier;
    private WavChunkBuffer? _micChunks, _systemChunks;
    // Utterance-chunking mode holds one segmenter per source instead of the
    // fixed-window buffers. The capture callbacks feed the segmenters as audio
    // arrives; the poll timer publishes what they have produced.
    private UtteranceSegmenter? _micUtterances, _systemUtterances;
    private System.Threading.Timer? _flushTimer;
    private int _flushing;

    /// <summary>Disables suppressing the mic chunk path while system audio is active.</summary>
    public bool DisableMicGating { get; set; }
    /// <summary>Utterance-isolation chunking instead of fixed-window chunks.</summary>
    public bool UseUtteranceChunking { get; set; }

    public event Action<float>? MicLevel;
    public event Action<float>? SystemLevel;
    public event Action<bool>? RecordingStateChanged;
    public event Action<byte[], double, int, int>? MicChunkReady;      // WAV-framed mic chunk
    public event Action<byte[], double, int, int>? SystemChunkReady;   // WAV-framed system chunk
    public event Action<byte[], double, int, int>? MicInterimReady;    // tentative mic utterance
    public event Action<byte[], double, int, int>? SystemInterimReady; // tentative system utterance

    public bool IsRecording { get; private set; }

    /// <summary>Paths of the currently recording session's sidecar WAVs; null when not recording.</summary>
    public string? CurrentMicWavPath => IsRecording && _timestamp != null ? RecordingPaths.MicWavPath(_timestamp) : null;
    public string? CurrentSystemWavPath => IsRecording && _timestamp != null ? RecordingPaths.SystemWavPath(_timestamp) : null;
    public double ElapsedSeconds => _elapsed?.Elapsed.TotalSeconds ?? 0;
    private Stopwatch? _elapsed;
    private string? _timestamp;
    private RecordingSource _source;

    public void Start(RecordingSource source)
    {
        // Sampling the flag once keeps a mid-session change of UseUtteranceChunking from mixing
        // buffer and segmenter modes; exactly one pair of the four fields is non-null.
        if (IsRecording) return;
        _source = source;
        _timestamp = RecordingPaths.NewTimestamp();
        bool chunking = UseUtteranceChunking;
        // The mic is buffered as mono and system audio as stereo, both at 48000 Hz; these values
        // are reported with every chunk.
        _micChunks = chunking ? null : new WavChunkBuffer(MicCapture.TargetSampleRate, 1);
        _systemChunks = chunking ? null : new WavChunkBuffer(SystemAudioCapture.TargetSampleRate, 2);
        _micUtterances = chunking ? new UtteranceSegmenter(MicCapture.TargetSampleRate, 1) : null;
        _systemUtterances = chunking ? new UtteranceSegmenter(SystemAudioCapture.TargetSampleRate, 2) : null;

        _system = new SystemAudioCapture(RecordingPaths.SystemWavPath(_timestamp));
        _system.RmsUpdated += _gate.Update;
        _system.LevelUpdated += l => SystemLevel?.Invoke(l);
        _system.SamplesAvailable += (s, n) =>
        {
            _systemChunks?.Append(s, n);
            _systemUtterances?.Append(s, n);
        };

        _mic = new MicCapture(RecordingPaths.MicWavPath(_timestamp));
        _mic.LevelUpdated += l => MicLevel?.Invoke(l);
        _mic.SamplesAvailable += (s, n) =>
        {
            // Silence is appended rather than skipped so the chunk timeline keeps its length and
            // chunk offsets still line up with the WAV.
            if (!DisableMicGating && _gate.IsActive)
            {
                // The WAV keeps everything; only the chunk path is silenced
                // while system audio is active.
                _micChunks?.AppendSilence(n);
                _micUtterances?.AppendSilence(n);
            }
            else
            {
                _micChunks?.Append(s, n);
                _micUtterances?.Append(s, n);
            }
        };
        _mic.SilenceWatchdog.Tripped += TrySwitchMicDevice;
        _mic.DataWatchdog.TimedOut += TrySwitchMicDevice;
        _mic.CaptureFailed += ex =>
        {
            ErrorReporter.Capture(ex, "MicCapture.RecordingStopped");
            TrySwitchMicDevice();
        };

        // Follow changes of the default capture and render endpoints while recording.
        _deviceNotifier = new AudioDeviceNotifier();
        // The handler ignores events while not recording and skips the switch when the mic is
        // already on the new default device.
        _deviceNotifier.DefaultCaptureChanged += id =>
        {
            if (!IsRecording) return;
            if (_mic?.CurrentDeviceId != id) TrySwitchMicDevice();
        };
        _deviceNotifier.DefaultRenderChanged += _ =>
        {
            if (!IsRecording) return;
            _system?.RestartOnNewDevice();
        };

        // The notifier handlers return early until IsRecording is set below, so a device change
        // during startup does nothing.
        try
        {
            _system.Start();
            _mic.Start();
        }
        catch
        {
            // A partial start must not leave the working source recording into
            // a WAV that nobody will ever collect.
            try { _system.Stop(); } catch { }
            // The mic is disposed without Stop, since it is the source that may have thrown from
            // Start.
            _system.Dispose(); _system = null;
            _mic.Dispose(); _mic = null;
            _deviceNotifier?.Dispose(); _deviceNotifier = null;
            throw;
        }
        _elapsed = Stopwatch.StartNew();
        var interval = chunking ? UtterancePollInterval : ChunkFlushInterval;
        _flushTimer = new System.Threading.Timer(_ => FlushChunks(), null, interval, interval);
        // This is set only after both captures and the timer are running, so a failed start leaves
        // IsRecording false.
        IsRecording = true;
        RecordingStateChanged?.Invoke(true);
    }

    /// <param name="final">Shutdown path: waits out any in-progress flush instead of
    /// skipping. Timer callers just skip when one is already running.</param>
    private void FlushChunks(bool final = false)
    {
        if (final)
        {
            // Disposing the timer does not wait for a callback that is already running. Spinning
            // here makes sure the last drain runs after that callback, so no tail chunk is
            // skipped.
            while (Interlocked.Exchange(ref _flushing, 1) == 1)
                Thread.Sleep(5);
        }
        else if (Interlocked.Exchange(ref _flushing, 1) == 1)
            return;

        try
        {
            if (_micChunks?.Drain() is var (wav, off))
                MicChunkReady?.Invoke(wav, off, _micChunks.SampleRate, _micChunks.Channels);
            if (_systemChunks?.Drain() is var (wav2, off2))
                SystemChunkReady?.Invoke(wav2, off2, _systemChunks.SampleRate, _systemChunks.Channels);

            // Utterance mode: on `final` the segmenters are polled with flush.
            if (_micUtterances != null) Publish(_micUtterances, final, MicChunkReady, MicInterimReady);
            if (_systemUtterances != null) Publish(_systemUtterances, final, SystemChunkReady, SystemInterimReady);
        }
        finally
        {
            // The flag is cleared in finally, so a throwing subscriber cannot block every later
            // flush.
            Interlocked.Exchange(ref _flushing, 0);
        }
    }

    // Encodes each polled utterance and routes it to the right callback
    // (final → onFinal; tentative → onInterim).
    private static void Publish(UtteranceSegmenter segmenter, bool flush, Action<byte[], double, int, int>? onFinal, Action<byte[], double, int, int>? onInterim)
    {
        // Tentative utterances go to the interim callback and final ones to the chunk callback,
        // both with the same offset and format.
        foreach (var u in segmenter.Poll(flush))
        {
            byte[] wav = WavChunkBuffer.Encode(u.Samples, segmenter.SampleRate, segmenter.Channels);
            (u.IsTentative ? onInterim : onFinal)?.Invoke(wav, u.OffsetSeconds, segmenter.SampleRate, segmenter.Channels);
        }
    }

    /// <summary>Switches the mic to the first available fallback device.</summary>
    private int _switchingMic;
    private void TrySwitchMicDevice()
    {
        // Silence, data timeouts, failures and device changes can all fire together. Only one
        // switch runs at a time, and later triggers are dropped until it ends.
        if (Interlocked.Exchange(ref _switchingMic, 1) == 1) return;
        // The switch runs off the capture or notifier thread that raised it.
        Task.Run(() =>
        {
            try
            {
                var candidate = MicCapture.FallbackDevices(_mic?.CurrentDeviceId).FirstOrDefault();
                // IsRecording is checked again because Stop may have begun while the task was
                // queued.
                if (candidate != null && IsRecording) _mic?.SwitchDevice(candidate);
            }
            catch (Exception ex) { ErrorReporter.Capture(ex, "RecordingManager.TrySwitchMicDevice"); }
            finally { Interlocked.Exchange(ref _switchingMic, 0); }
        });
    }

    /// <summary>
    /// Seconds to skew the system sidecar by when merging — measured from the
    /// two captures' first-buffer tick counters, never negative.
    /// </summary>
    public double SystemStartOffsetSeconds
    {
        get
        {
            long micFirst = _mic?.FirstBufferTicks ?? 0;
            long sysFirst = _system?.FirstBufferTicks ?? 0;
            // It returns 0 until both captures have delivered a first buffer.
            if (micFirst == 0 || sysFirst == 0) return 0;
            // Example: if system audio's first buffer came 0.12 s after the mic's, the result is
            // 0.12. If system audio came first, the result is clamped to 0.
            return Math.Max(0, Stopwatch.GetElapsedTime(micFirst, sysFirst).TotalSeconds);
        }
    }

    public FinishedRecording Stop(bool preserveSourceWavs = false)
    {
        if (!IsRecording) throw new InvalidOperationException("not recording");
        // This is cleared first so device-change handlers and pending mic switches stop acting
        // during teardown.
        IsRecording = false;
        _deviceNotifier?.Dispose();
        _deviceNotifier = null;
        _flushTimer?.Dispose();
        _flushTimer = null;
        // This runs after the timer is gone, so the final flush is the last publish and it flushes
        // the segmenters.
        FlushChunks(final: true);
        double duration = _elapsed!.Elapsed.TotalSeconds;
        // The offset is read before the captures are stopped and disposed, because it reads their
        // first-buffer ticks.
        double offsetWallClock = SystemStartOffsetSeconds;
        _mic!.Stop();
        _system!.Stop();
        RecordingStateChanged?.Invoke(false);

        var ts = _timestamp!;
        // When deleteSourceWavs is true, the sidecars may be removed here. That is why the result below
        // reports each WAV path only if the file still exists.
        var result = AudioFinalizer.Finalize(_mic.WavPath, _system.WavPath, RecordingPaths.MixedM4aPath(ts), RecordingPaths.MicOnlyM4aPath(ts), offsetWallClock, deleteSourceWavs: !preserveSourceWavs);

        // Disposal comes after Finalize because Finalize reads the WAV paths from the captures.
        _mic.Dispose(); _system.Dispose();
        _mic = null; _system = null;

        return new FinishedRecording(
            result.MixedM4aPath, result.MicOnlyM4aPath,
            File.Exists(RecordingPaths.MicWavPath(ts)) ? RecordingPaths.MicWavPath(ts) : null,
            File.Exists(RecordingPaths.SystemWavPath(ts)) ? RecordingPaths.SystemWavPath(ts) : null,
            duration, offsetWallClock, _source, !DisableMicGating);
    }

    /// <summary>
    /// Merges both sources ordered by start time, deduplicated and formatted by
    /// TranscriptAssembler. Returns the joined transcript text and the segments.
    /// </summary>
    public static (string Text, List<TranscriptSegment> Segments) BuildTranscript(
        IEnumerable<TranscriptSegment> micSegments, IEnumerable<TranscriptSegment> systemSegments)
    {
        var all = TranscriptAssembler.Deduplicate(
            micSegments.Concat(systemSegments).OrderBy(s => s.StartTime));
        return (TranscriptAssembler.Format(all), all);
    }

    /// <summary>App termination — stops and releases the captures without finalizing.</summary>
    public void Abandon()
    {
        if (!IsRecording) return;
        IsRecording = false;
        _deviceNotifier?.Dispose();
        _deviceNotifier = null;
        _flushTimer?.Dispose();
        _flushTimer = null;
        // Each Stop is guarded separately so one failing source still lets the other stop and both
        // get disposed.
        try { _mic?.Stop(); } catch (Exception ex) { ErrorReporter.Capture(ex, "RecordingManager.Abandon(mic)"); }
        try { _system?.Stop(); } catch (Exception ex) { ErrorReporter.Capture(ex, "RecordingManager.Abandon(system)"); }
        RecordingStateChanged?.Invoke(false);
        _mic?.Dispose(); _system?.Dispose();
        _mic = null; _system = null;
    }

    public void Dispose()
    {
        // Abandon returns early when not recording. The disposes below cover captures or a
        // notifier that remain in that state, and calling them again is harmless.
        Abandon();
        _mic?.Dispose();
        _system?.Dispose();
        _deviceNotifier?.Dispose();
    }
}

public static class RecordingPaths
{
    public const int RetentionDays = 30;

    public static string RecordingsDir
    {
        get
        {
            string path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ValbeLix", "Recordings");
            // The folder is created on every access, so callers can rely on it existing.
            Directory.CreateDirectory(path);
            return path;
        }
    }

    /// <summary>
    /// The timestamp has one-second resolution and names all four files of a session.
    /// </summary>
    public static string NewTimestamp() => DateTime.Now.ToString("yyyyMMdd-HHmmss");
    public static string MicWavPath(string ts) => Path.Combine(RecordingsDir, $"mic-{ts}.wav");
    public static string SystemWavPath(string ts) => Path.Combine(RecordingsDir, $"system-{ts}.wav");
    public static string MixedM4aPath(string ts) => Path.Combine(RecordingsDir, $"recording-{ts}.m4a");
    public static string MicOnlyM4aPath(string ts) => Path.Combine(RecordingsDir, $"mic-only-{ts}.m4a");
    public static void DeleteOldRecordings()
    {
        // With RetentionDays at 30, a file created 31 days ago is deleted and one created 29 days
        // ago is kept.
        DateTime cutoff = DateTime.Now.AddDays(-RetentionDays);
        foreach (var path in Directory.EnumerateFiles(RecordingsDir))
        {
            // The age check uses creation time, not last write time. Files that cannot be read or
            // deleted, for example ones still in use, are skipped silently.
            try { if (File.GetCreationTime(path) < cutoff) File.Delete(path); } catch { }
        }
    }
}
