using System;
using System.Threading;
using NAudio.CoreAudioApi;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;

namespace ValbeLix.Audio;

/// <summary>
/// Captures the default microphone (or a given device) via WASAPI, converts whatever format the
/// device delivers to 48kHz mono float32 and writes it into a .wav on disk.
/// Any exception here must BLOCK recording start — never fall back to a placeholder
/// capture.
/// </summary>
public sealed class MicCapture : IDisposable
{
    public const int TargetSampleRate = 48000;
    /// <summary>
    /// 32-bit float mono at 48 kHz: one second is 48000 samples, or 192000 bytes.
    /// </summary>
    public static readonly WaveFormat TargetFormat = WaveFormat.CreateIeeeFloatWaveFormat(TargetSampleRate, 1);

    private WasapiCapture _capture;
    private BufferedWaveProvider _buffered;
    private ISampleProvider _pipeline;
    private WaveFileWriter _writer;
    private readonly string _wavPath;
    private volatile bool _stopped;
    /// <summary>
    /// One second of target-format samples per pull. A 10 ms device buffer converts to about 480
    /// samples, far below this.
    /// </summary>
    private readonly float[] _pullBuffer = new float[TargetSampleRate];
    private readonly object _lifecycleLock = new();

    /// <summary>Fired on the audio thread with each chunk of finished 48kHz mono float32 samples
    /// (after capture-format conversion, as they are written to disk) — lets a caller reuse this
    /// already-configured, 48kHz normalized stream without reconfiguring the device itself. The
    /// buffer is owned by this class and reused across calls — subscribers MUST copy
    /// synchronously and return fast (same rule as <see cref="LevelUpdated"/>: no device I/O,
    /// no blocking beyond a cheap array copy).</summary>
    public event Action<float[], int> SamplesAvailable;

    /// <summary>Fired on the audio thread with a meter level for each captured buffer.
    /// Subscribing here never disturbs the file output.</summary>
    public event Action<float> LevelUpdated;

    /// <summary>Fired ONLY for an ABNORMAL stop (device loss, backend error) — a clean
    /// <c>Stop()</c> never reaches it. The capture IS dead at that point; the caller must
    /// finalize the file instead of trusting a live-looking level.</summary>
    public event Action<Exception> CaptureFailed;

    /// <summary>Endpoint ID currently feeding this file (null before <see cref="Start"/>).</summary>
    public string CurrentDeviceId { get; private set; }

    /// <summary>Stopwatch ticks at the FIRST captured buffer, 0 until one arrives.
    /// Written once on the audio thread (interlocked CAS), read from whichever thread later
    /// finalizes the recording — a Stopwatch timestamp rather than a UTC <see cref="DateTime"/>
    /// because it's monotonic and immune to clock changes during a long recording.</summary>
    private long _firstBufferTicks = 0;
    /// <summary>
    /// Not reset by SwitchDevice, so it stays at the first buffer of the first device.
    /// </summary>
    public long FirstBufferTicks => Interlocked.Read(ref _firstBufferTicks);

    /// <summary>Total seconds of audio written so far, computed from the actual samples
    /// that made it through the converter — NOT wall-clock elapsed, so it reflects
    /// what's really on disk. Same Interlocked/Read pattern as <see cref="FirstBufferTicks"/>.</summary>
    private long _samplesWritten = 0;
    /// <summary>
    /// Not reset on a device switch, so it keeps counting across devices; 144000 samples read back
    /// as 3.0 seconds.
    /// </summary>
    public double RecordedSeconds => Interlocked.Read(ref _samplesWritten) / (double)TargetSampleRate;

    public string WavPath => _wavPath;

    /// <summary>3s of NO buffers at all isn't silence — that's a dead/yanked device.</summary>
    public readonly AudioDataWatchdog DataWatchdog = new(TimeSpan.FromSeconds(3));

    /// <summary>Sustained near-silence on what the chosen device actually delivers.</summary>
    public readonly MicSilenceWatchdog SilenceWatchdog = new();

    public MicCapture(string wavPath)
    {
        _wavPath = wavPath;
    }

    public void Start(MMDevice device = null)
    {
        // If neither default role resolves, the exception propagates and Start fails with no
        // capture running.
        device ??= PickDefaultDevice();
        CurrentDeviceId = device.ID;

        _capture = new WasapiCapture(device); // event callback mode (NOT event-sync)
        // The pipeline must exist before the capture starts, since the first DataAvailable reads
        // _buffered and _pipeline.
        BuildPipeline(_capture.WaveFormat);

        _capture.DataAvailable += OnData;
        _capture.RecordingStopped += OnRecordingStopped;
        _capture.StartRecording();
    }

    /// <summary>
    /// Swap to a different device WITHOUT ending the file: the writer, pull buffer and sample
    /// counter keep running, so resume-by-offset math is undisturbed — no new session on a mic
    /// reset. A change costs only a format rebuild (a 44.1k laptop mic and a 48k USB
    /// headset are treated identically here).
    /// Runs on the caller's thread; the old capture object is torn down first so no DataAvailable
    /// can interleave with the new device's pipeline.
    /// </summary>
    public void SwitchDevice(MMDevice device)
    {
        lock (_lifecycleLock)
        {
            // After Stop, a switch must not bring a capture back to life.
            if (_stopped)
                return;

            var old = _capture;
            if (old is not null)
            {
                // Handlers come off before StopRecording so the old device's stop cannot surface
                // as CaptureFailed or feed OnData.
                old.DataAvailable -= OnData;
                old.RecordingStopped -= OnRecordingStopped;
                try { old.StopRecording(); } catch { }
                old.Dispose();
            }

            CurrentDeviceId = device.ID;
            _capture = new WasapiCapture(device);
            BuildPipeline(_capture.WaveFormat); // format-change → fresh resampler, same output stream

            _capture.DataAvailable += OnData;
            _capture.RecordingStopped += OnRecordingStopped;
            _capture.StartRecording();
        }
    }

    private void OnRecordingStopped(object sender, StoppedEventArgs e)
    {
        if (_stopped) return; // our own Stop() — clean, not an abnormal failure.
        // A null exception without our own Stop is a normal end and raises nothing.
        if (e.Exception is { } ex)
            CaptureFailed?.Invoke(ex);
    }

    /// <summary>Default capture endpoint via WASAPI shared mode: try the communications role
    /// first, fall back to console.</summary>
    public static MMDevice PickDefaultDevice()
    {
        var enumerator = new MMDeviceEnumerator();
        try
        {
            return enumerator.GetDefaultAudioEndpoint(DataFlow.Capture, Role.Communications);
        }
        catch
        {
            return enumerator.GetDefaultAudioEndpoint(DataFlow.Capture, Role.Console);
        }
    }

    /// <summary>All active capture endpoints, busiest first (most audio sessions), the system
    /// default ALWAYS first — the fallback list when a device refuses shared activation:
    /// a microphone taken EXCLUSIVE by some other app can't be used, so the next one
    /// is tried. <paramref name="excludeDeviceId"/> drops the known-dead device entirely,
    /// so a failed candidate is never re-probed within the same recovery round.</summary>
    public static System.Collections.Generic.List<MMDevice> FallbackDevices(string excludeDeviceId = null)
    {
        var enumerator = new MMDeviceEnumerator();
        var all = enumerator.EnumerateAudioEndPoints(DataFlow.Capture, DeviceState.Active);

        System.Collections.Generic.List<MMDevice> ranked = System.Linq.Enumerable.ToList(
            System.Linq.Enumerable.OrderByDescending(all, d =>
            {
                try { return d.AudioSessionManager.Sessions?.Count ?? 0; }
                catch { return 0; } // another app holds exclusivity — can't read its sessions
            }));

        try
        {
            var def = enumerator.GetDefaultAudioEndpoint(DataFlow.Capture, Role.Communications);
            // Removing the default before inserting it keeps it from appearing twice. The
            // exclusion runs afterwards, so an excluded default is dropped too.
            ranked.RemoveAll(d => d.ID == def.ID);
            ranked.Insert(0, def);
        }
        catch
        {
            // No default capture device at all — proceed with session-ranked enumeration alone.
        }

        if (excludeDeviceId is not null)
            ranked.RemoveAll(d => d.ID == excludeDeviceId);

        return ranked;
    }

    private void BuildPipeline(WaveFormat sourceFormat)
    {
        // ReadFully=false makes Read return only what is buffered and 0 once empty, which ends the
        // pull loop in OnData; zero-padded full reads would never end it. On overflow, incoming
        // bytes are dropped instead of throwing.
        _buffered = new BufferedWaveProvider(sourceFormat)
        {
            DiscardOnBufferOverflow = true,
            // ReadFully=false pulls never leave audio stranded in the buffer;
            // 5s dwarfs any processing delay so nothing is cut off.
            BufferDuration = TimeSpan.FromSeconds(5),
            ReadFully = false,
        };

        ISampleProvider pipeline = _buffered.ToSampleProvider();
        // Stereo is mixed down to one channel. With more than two channels, the multiplexer's
        // single output keeps only the first input channel.
        if (sourceFormat.Channels == 2)
            pipeline = new StereoToMonoSampleProvider(pipeline);
        else if (sourceFormat.Channels > 2)
            pipeline = new MultiplexingSampleProvider(new[] { pipeline }, 1);

        // Resampling is added only when rates differ, for example 44100 Hz to 48000 Hz; a 48 kHz
        // device passes through unconverted.
        if (pipeline.WaveFormat.SampleRate != TargetSampleRate)
            pipeline = new WdlResamplingSampleProvider(pipeline, TargetSampleRate);

        _pipeline = pipeline;
    }

    private void OnData(object sender, WaveInEventArgs e)
    {
        if (_stopped || e.BytesRecorded == 0)
            return;

        // First real buffer only — later calls lose the CAS and skip. Baselined to THIS mic
        // capture's start (not recording start).
        Interlocked.CompareExchange(ref _firstBufferTicks, System.Diagnostics.Stopwatch.GetTimestamp(), 0);

        DataWatchdog.NoteData(); // ANY buffer counts.

        // Levels are measured on the raw device buffer in its own format, read from the capture
        // that raised the event.
        WaveFormat srcFormat = ((WasapiCapture)sender).WaveFormat;
        (float rms, float max) = AudioLevels.Measure(e.Buffer, e.BytesRecorded, srcFormat);
        SilenceWatchdog.Check(max); // peak-based.

        LevelUpdated?.Invoke(AudioLevels.MeterLevel(rms));

        _buffered.AddSamples(e.Buffer, 0, e.BytesRecorded);
        int read;
        while ((read = _pipeline.Read(_pullBuffer, 0, _pullBuffer.Length)) > 0)
        {
            // The file is created on the first converted samples, so a capture that never delivers
            // data leaves no file. It is not recreated on a device switch, so one file spans every
            // device.
            _writer ??= new WaveFileWriter(_wavPath, TargetFormat);
            _writer.WriteSamples(_pullBuffer, 0, read);
            Interlocked.Add(ref _samplesWritten, read);
            // _pullBuffer is overwritten by the next pull, which is why subscribers must copy
            // before returning.
            SamplesAvailable?.Invoke(_pullBuffer, read);

            // A short read means the converter is drained. A full read may leave more behind, so
            // the loop pulls again.
            if (read < _pullBuffer.Length)
                break;
        }
    }

    public void Stop()
    {
        _stopped = true; // checked first on the audio thread (belt-and-suspenders for a
                         // callback already in flight when the lock below is contended).
        lock (_lifecycleLock) // never dispose mid-SwitchDevice — see _lifecycleLock.
        {
            if (_capture is not null)
            {
                _capture.DataAvailable -= OnData;
                _capture.RecordingStopped -= OnRecordingStopped;
                try { _capture.StopRecording(); } catch { }
                try { _capture.Dispose(); } catch { }
                _capture = null;
            }

            // Disposing the writer is what writes the final WAV header lengths. OnData's _stopped
            // check keeps a late callback from reopening it.
            _writer?.Flush();
            _writer?.Dispose();
            _writer = null;
        }
    }

    public void Dispose()
    {
        Stop();
        DataWatchdog.Dispose();
    }
}
