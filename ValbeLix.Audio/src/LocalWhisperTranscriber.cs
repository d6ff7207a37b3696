/*
 * Re-encodes audio into an in-memory 16 kHz mono 16-bit WAV, zeroing samples inside muted time
 * ranges, then streams that WAV through a whisper.net processor built for each call. The
 * WhisperFactory holding the model is created on the first transcription and kept until Unload. A
 * semaphore lets only one transcription or unload use it at a time.
 */
using NAudio.Wave;
using NAudio.Wave.SampleProviders;
using Whisper.net;
using ValbeLix.Core.LocalAI;
using ValbeLix.Core.Models;
using ValbeLix.Core.Transcription;

namespace ValbeLix.Audio;

/// <summary>
/// Fully-local transcription through whisper.net. The factory is loaded on the first
/// recording and reused - each call gets its own processor, but the model is shared.
/// A missing model is reported as a <see cref="LocalAIException"/> so the caller can
/// surface a clean error rather than a native crash.
/// </summary>
public sealed class LocalWhisperTranscriber : IDisposable
{
    private const int TargetSampleRate = 16000;

    private readonly SemaphoreSlim _gate = new(1, 1);
    private WhisperFactory? _factory;

    public Task<IReadOnlyList<TranscriptSegment>> TranscribeAsync(
        string audioPath, string speaker, CancellationToken ct = default) =>
        TranscribeAsync(audioPath, speaker, Array.Empty<TimeRange>(), ct);

    public async Task<IReadOnlyList<TranscriptSegment>> TranscribeAsync(
        string audioPath, string speaker, IReadOnlyList<TimeRange> muting,
        CancellationToken ct = default)
    {
        // A missing model throws the user-facing error, while a missing audio file just yields no
        // segments.
        if (!File.Exists(LocalModelCatalog.WhisperModelPath))
            throw new LocalAIException("The Whisper transcription model is not downloaded. Download it in Settings under Transcription.");
        if (!File.Exists(audioPath)) return Array.Empty<TranscriptSegment>();

        // Muting happens in the audio itself, so Whisper hears silence there rather than having
        // words removed afterwards.
        using var pcm = ToWhisperWav(audioPath, muting);
        return await TranscribePcmAsync(pcm, speaker, 0, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Transcribes a WAV held in memory (one uploaded chunk) and shifts the
    /// result by <paramref name="offsetSeconds"/>.
    /// </summary>
    public Task<IReadOnlyList<TranscriptSegment>> TranscribeWavAsync(
        byte[] wavBytes, string speaker, double offsetSeconds, CancellationToken ct = default)
    {
        // Not async, so input and reader are disposed on return. By then ToWhisperWav has copied
        // all the audio into its own stream, which TranscribePcmAsync owns and disposes.
        using var input = new MemoryStream(wavBytes, writable: false);
        using var reader = new WaveFileReader(input);
        var pcm = ToWhisperWav(reader.ToSampleProvider(), muting: null);
        return TranscribePcmAsync(pcm, speaker, offsetSeconds, ct);
    }

    private async Task<IReadOnlyList<TranscriptSegment>> TranscribePcmAsync(
        MemoryStream pcm, string speaker, double offsetSeconds, CancellationToken ct)
    {
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // Created lazily under the gate, so concurrent first calls load the model once; later
            // calls reuse it until Unload.
            _factory ??= WhisperFactory.FromPath(LocalModelCatalog.WhisperModelPath);
            // Each call builds its own processor with automatic language detection and disposes it
            // on exit, while the factory stays loaded.
            using var processor = _factory.CreateBuilder()
                .WithLanguage("auto")
                .Build();
            var segments = new List<TranscriptSegment>();
            try
            {
                // Whisper times are relative to the WAV start, and offsetSeconds moves them onto
                // the full recording; 2.4 s into a chunk at offset 30 becomes 32.4.
                await foreach (var segment in processor.ProcessAsync(pcm, ct).WithCancellation(ct).ConfigureAwait(false))
                {
                    var text = segment.Text?.Trim();
                    if (string.IsNullOrWhiteSpace(text)) continue;
                    segments.Add(new TranscriptSegment
                    {
                        Speaker = speaker,
                        Text = text,
                        StartTime = segment.Start.TotalSeconds + offsetSeconds,
                        EndTime = segment.End.TotalSeconds + offsetSeconds,
                    });
                }
                return segments;
            }
            finally
            {
                // The PCM stream is disposed even when processing throws or is cancelled.
                if (pcm != null) await pcm.DisposeAsync().ConfigureAwait(false);
            }
        }
        finally { _gate.Release(); }
    }

    /// <summary>Releases the loaded model. The next transcription reloads it.</summary>
    public void Unload() => Unload(Timeout.InfiniteTimeSpan);

    public bool Unload(TimeSpan wait)
    {
        // Returns false without unloading if a transcription holds the gate beyond wait.
        if (!_gate.Wait(wait)) return false;
        try
        {
            _factory?.Dispose();
            _factory = null;
        }
        finally { _gate.Release(); }
        return true;
    }

    /// <summary>
    /// Decodes and resamples an audio file in memory to a 16 kHz mono, 16-bit PCM WAV.
    /// </summary>
    private static MemoryStream ToWhisperWav(string sourcePath, IReadOnlyList<TimeRange>? muting)
    {
        using var source = new AudioFileReader(sourcePath);
        return ToWhisperWav(source, muting);
    }

    internal static MemoryStream ToWhisperWav(
        ISampleProvider source, IReadOnlyList<TimeRange>? muting = null)
    {
        // Ranges are converted at 16 kHz because the frame positions below are counted after
        // resampling, in mono 16 kHz frames.
        var mutedFrames = AudioMuting.MutedFrames(
            muting ?? Array.Empty<TimeRange>(), TargetSampleRate, long.MaxValue);
        long frame = 0;
        ISampleProvider reader = source;
        if (reader.WaveFormat.Channels == 2)
            reader = new StereoToMonoSampleProvider(reader);
        else if (reader.WaveFormat.Channels > 2)
            reader = new MultiplexingSampleProvider(new[] { reader }, 1);
        if (reader.WaveFormat.SampleRate != TargetSampleRate)
            reader = new WdlResamplingSampleProvider(reader, TargetSampleRate);

        var output = new MemoryStream();
        // IgnoreDisposeStream lets disposing the writer finish the WAV header without closing
        // output.
        using (var writer = new WaveFileWriter(new NAudio.Utils.IgnoreDisposeStream(output),
                   new WaveFormat(TargetSampleRate, 16, 1)))
        {
            var buffer = new float[64_000];
            int read;
            while ((read = reader.Read(buffer, 0, buffer.Length)) > 0)
            {
                // The reader is mono by this point, so samples equal frames and frame advances by
                // read; muted frames in this block are zeroed before conversion.
                AudioMuting.ZeroMuted(buffer.AsSpan(0, read), 1, frame, mutedFrames);
                frame += read;
                var bytes = new byte[read * 2];
                for (int i = 0; i < read; i++)
                {
                    // Scales floats to signed 16-bit and clamps overshoot. For example, 0.5
                    // becomes 16383, which is written little-endian as 0xFF and then 0x3F.
                    var sample = (short)Math.Clamp(buffer[i] * 32767f, -32768, 32767);
                    bytes[i * 2] = (byte)(sample & 0xFF);
                    bytes[i * 2 + 1] = (byte)((sample >> 8) & 0xFF);
                }
                writer.Write(bytes, 0, bytes.Length);
            }
        }
        // Rewound so the reader starts at the RIFF header.
        output.Position = 0;
        return output;
    }

    public void Dispose()
    {
        // Waits at most two seconds for a running transcription; if the gate stays busy, the
        // method returns and leaves the semaphore undisposed.
        if (!Unload(TimeSpan.FromSeconds(2))) return;
        _gate.Dispose();
    }
}
