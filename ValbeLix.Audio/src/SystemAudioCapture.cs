using System.Diagnostics;
using NAudio.CoreAudioApi;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;
using ValbeLix.Core.Diagnostics;

namespace ValbeLix.Audio;

/// <summary>
/// Captures system audio (loopback of default output) and resamples to 48kHz stereo float.
/// Frames are pushed via the SamplesAvailable event in interleaved form.
/// </summary>
public sealed class SystemAudioCapture : IDisposable
{
    public const int TargetSampleRate = 48000;

    public static readonly WaveFormat TargetFormat =
        WaveFormat.CreateIeeeFloatWaveFormat(TargetSampleRate, 2);

    private WasapiLoopbackCapture? _capture;
    private SilenceKeepAlive? _keepAlive;
    private BufferedWaveProvider? _buffered;
    private ISampleProvider? _pipeline;
    private WaveFileWriter? _writer;
    private readonly string _wavPath;
    private long _firstBufferTicks;
    private int _restartAttempts;
    private volatile bool _stopped;
    public const int MaxRestartAttempts = 3;
    private int _rebuilding;

    public event Action<float[], int>? SamplesAvailable;
    public event Action<float>? LevelUpdated;
    public event Action<float>? RmsUpdated;

    /// <summary>Stopwatch value of the first captured buffer (0 if none yet), for clock alignment.</summary>
    public long FirstBufferTicks => Interlocked.Read(ref _firstBufferTicks);

    public string WavPath => _wavPath;

    /// <summary>
    /// 96,000 floats are 48,000 stereo frames, one second per pull.
    /// </summary>
    private readonly float[] _pullBuffer = new float[TargetSampleRate * 2]; // 1 second at 48kHz stereo
    private readonly object _lifecycleLock = new();

    /// <summary>Hard backstop for a loopback session that stops producing bytes.</summary>
    public readonly AudioDataWatchdog DataWatchdog = new(TimeSpan.FromSeconds(5));

    public SystemAudioCapture(string wavPath)
    {
        _wavPath = wavPath;
        DataWatchdog.TimedOut += OnDataTimeout;
    }

    public void Start()
    {
        // The keep-alive starts before capture so loopback keeps receiving buffers even when
        // nothing is playing.
        _keepAlive = new SilenceKeepAlive();
        _keepAlive.Start();
        _capture = new WasapiLoopbackCapture();
        BuildPipeline(_capture.WaveFormat);
        _capture.DataAvailable += OnData;
        _capture.RecordingStopped += OnRecordingStopped;
        _capture.StartRecording();
    }

    private void OnDataTimeout()
    {
        // After three timeouts in a row, later timeouts do nothing until OnData or
        // RestartOnNewDevice resets the count.
        if (Interlocked.Increment(ref _restartAttempts) > MaxRestartAttempts) return;
        Rebuild();
    }

    /// <summary>
    /// Called when the output device changes: refills the restart budget and rebuilds
    /// the loopback capture against the new default device on a worker thread, so the
    /// caller's thread is not blocked.
    /// </summary>
    public void RestartOnNewDevice()
    {
        if (_stopped) return;
        Interlocked.Exchange(ref _restartAttempts, 0);
        _ = Task.Run(Rebuild);
    }

    private void OnRecordingStopped(object? sender, StoppedEventArgs e)
    {
        // A normal Dispose-triggered stop is not a failure.
        if (_stopped || e.Exception is not { } exception) return;
        ErrorReporter.Capture(exception, "SystemAudioCapture.RecordingStopped");
        RestartOnNewDevice();
    }

    /// <summary>
    /// Tear the WASAPI loopback down and rebuild it and its pipeline against the current
    /// default output device. The writer is kept, so the bytes are appended to the same
    /// file. The keep-alive is restarted first so it is bound to the new device.
    /// </summary>
    private void Rebuild()
    {
        // Only one rebuild runs at a time. A request that arrives during a rebuild is dropped, not
        // queued.
        if (Interlocked.Exchange(ref _rebuilding, 1) == 1) return;
        try
        {
            lock (_lifecycleLock)
            {
                if (_stopped) return;

                var previous = _capture;
                if (previous is not null)
                {
                    // The old capture is unhooked before it is stopped, so its own
                    // RecordingStopped cannot start another restart.
                    previous.DataAvailable -= OnData;
                    previous.RecordingStopped -= OnRecordingStopped;
                    try { previous.StopRecording(); } catch { }
                    previous.Dispose();
                }

                _keepAlive?.Restart();
                _capture = new WasapiLoopbackCapture();
                // The new device may use a different format, so the pipeline is rebuilt. Samples
                // still buffered from the old device are dropped.
                BuildPipeline(_capture.WaveFormat);
                _capture.DataAvailable += OnData;
                _capture.RecordingStopped += OnRecordingStopped;
                _capture.StartRecording();
            }
        }
        catch (Exception exception)
        {
            ErrorReporter.Capture(exception, "SystemAudioCapture.Rebuild");
            // Deliberately no further retry here: a device that will not reopen would
            // otherwise spin.
        }
        finally
        {
            Interlocked.Exchange(ref _rebuilding, 0);
        }
    }

    private void BuildPipeline(WaveFormat sourceFormat)
    {
        // On overflow, incoming audio is discarded instead of an exception being thrown. Up to 5 s
        // of source audio is held.
        _buffered = new BufferedWaveProvider(sourceFormat)
        {
            DiscardOnBufferOverflow = true,
            BufferDuration = TimeSpan.FromSeconds(5),
            ReadFully = false
        };
        ISampleProvider pipeline = _buffered.ToSampleProvider();

        // Upmix mono to stereo, or downmix multi-channel to stereo.
        if (sourceFormat.Channels == 1)
        {
            pipeline = new MonoToStereoSampleProvider(pipeline);
        }
        else if (sourceFormat.Channels > 2)
        {
            pipeline = new MultiplexingSampleProvider(new[] { pipeline }, 2);
        }

        if (pipeline.WaveFormat.SampleRate != TargetSampleRate)
        {
            pipeline = new WdlResamplingSampleProvider(pipeline, TargetSampleRate);
        }

        _pipeline = pipeline;
    }

    private void OnData(object? sender, WaveInEventArgs e)
    {
        if (_stopped || e.BytesRecorded == 0) return;

        // Only the first buffer sets the value, via compare-exchange from 0.
        Interlocked.CompareExchange(ref _firstBufferTicks, Stopwatch.GetTimestamp(), 0);
        DataWatchdog.NoteData();
        // A live stream means any earlier rebuild took, so the restart budget refills.
        Interlocked.Exchange(ref _restartAttempts, 0);

        // The format comes from the capture that raised the event, which matters when a rebuild
        // has replaced _capture.
        var sourceFormat = ((WasapiLoopbackCapture)sender!).WaveFormat;
        var (rawLevel, _) = AudioLevels.Measure(e.Buffer, e.BytesRecorded, sourceFormat);
        RmsUpdated?.Invoke(rawLevel);
        LevelUpdated?.Invoke(AudioLevels.MeterLevel(rawLevel));

        _buffered!.AddSamples(e.Buffer, 0, e.BytesRecorded);

        int read;
        while ((read = _pipeline!.Read(_pullBuffer, 0, _pullBuffer.Length)) > 0)
        {
            // The file is created only when the first resampled samples arrive, and the same
            // writer stays open across rebuilds.
            _writer ??= new WaveFileWriter(_wavPath, TargetFormat);
            _writer.WriteSamples(_pullBuffer, 0, read);
            SamplesAvailable?.Invoke(_pullBuffer, read);

            // A partial read means the buffered input is used up until the next callback.
            if (read < _pullBuffer.Length) break; // Drained for now
        }
    }

    public void Stop()
    {
        // This is set before taking the lock, so OnData and any rebuild waiting on the lock see it
        // and return.
        _stopped = true;

        // The lock orders teardown against an in-flight device rebuild: without it the
        // worker can resurrect the capture after Stop has released everything.
        lock (_lifecycleLock)
        {
            if (_capture is not null)
            {
                _capture.DataAvailable -= OnData;
                _capture.RecordingStopped -= OnRecordingStopped;
                try { _capture.StopRecording(); } catch { /* may already be stopped */ }
                try { _capture.Dispose(); } catch { }
                _capture = null;
            }
            _keepAlive?.Dispose();
            _keepAlive = null;

            // Flush finalises the WAV header sizes before the file is closed.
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
