using NAudio.MediaFoundation;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;
using ValbeLix.Core.Diagnostics;

namespace ValbeLix.Audio;

/// <summary>
/// Post-recording pass: mix the per-track WAVs into a listenable m4a (system audio is delay-corrected
/// to line up with the mic timeline), plus a mic-only m4a for whisper diarization.
/// </summary>
public static class AudioFinalizer
{
    /// <summary>AAC bitrate for the stored m4a artifacts - near-transparent speech, modest files.</summary>
    public const int AacBitrate = 128_000;

    /// <summary>
    /// Media Foundation is started once, before the first encode in this class.
    /// </summary>
    static AudioFinalizer() => MediaFoundationApi.Startup();

    public sealed record Result(string? MixedM4aPath, string? MicOnlyM4aPath);

    /// <summary>
    /// Encode the final artifacts. <paramref name="systemStartOffsetSeconds"/> (can be negative) aligns
    /// the system track with the mic timeline per RecordingManager.SystemStartOffsetSeconds.
    /// </summary>
    /// <param name="deleteSourceWavs">Remove the per-track WAVs once the mixed m4a encode succeeds
    /// (the mic WAV only if the mic-only m4a also succeeded). Leave this false when a caller still
    /// needs the source WAVs.</param>
    public static Result Finalize(string micWavPath, string? systemWavPath,
                                  string mixedOutPath, string? micOnlyOutPath, double systemStartOffsetSeconds,
                                  bool deleteSourceWavs = true)
    {
        // A missing file is treated like an absent track rather than an error.
        bool haveMic = micWavPath is not null && File.Exists(micWavPath);
        bool haveSystem = systemWavPath is not null && File.Exists(systemWavPath);

        string? mixed = null;
        try
        {
            if (haveMic && haveSystem)
            {
                using var mic = new AudioFileReader(micWavPath!);
                using var system = new AudioFileReader(systemWavPath!);

                // Normalize to one float format before mixing: both to 48 kHz stereo.
                ISampleProvider micSp = mic.WaveFormat.Channels == 1
                    ? new MonoToStereoSampleProvider(mic) : mic;
                if (micSp.WaveFormat.SampleRate != 48_000) micSp = new WdlResamplingSampleProvider(micSp, 48_000);

                ISampleProvider sysSp = system.WaveFormat.Channels == 1
                    ? new MonoToStereoSampleProvider(system) : system;
                if (sysSp.WaveFormat.SampleRate != 48_000) sysSp = new WdlResamplingSampleProvider(sysSp, 48_000);

                // A positive offset inserts silence before the system track. For example, 0.25 s
                // adds 12,000 frames at 48 kHz. A negative offset drops that much of its start
                // instead. NaN matches neither branch and leaves the track unshifted.
                if (systemStartOffsetSeconds > 0)
                    sysSp = new OffsetSampleProvider(sysSp) { DelayBy = TimeSpan.FromSeconds(systemStartOffsetSeconds) };
                else if (systemStartOffsetSeconds < 0 && double.IsFinite(systemStartOffsetSeconds))
                    sysSp = new OffsetSampleProvider(sysSp) { SkipOver = TimeSpan.FromSeconds(-systemStartOffsetSeconds) };

                // The mix runs until the longer track ends, and the shorter one simply stops
                // contributing.
                var mixer = new MixingSampleProvider([ micSp, sysSp ]);
                MediaFoundationEncoder.EncodeToAac(mixer.ToWaveProvider(), mixedOutPath, AacBitrate);
                mixed = mixedOutPath;
            }
            else if (haveMic || haveSystem)
            {
                string solo = haveMic ? micWavPath! : systemWavPath!;
                using var reader = new AudioFileReader(solo);
                MediaFoundationEncoder.EncodeToAac(reader.ToWaveProvider(), mixedOutPath, AacBitrate);
                mixed = mixedOutPath;
            }
        }
        catch (Exception ex)
        {
            ErrorReporter.Capture(ex, "AudioFinalizer.Mix");
            mixed = null;
            // A partial or corrupt m4a must not masquerade as the mixed artifact.
            TryDelete(mixedOutPath);
        }

        string? micOnly = null;
        if (haveMic)
        {
            try
            {
                using var reader = new AudioFileReader(micWavPath!);
                // Speech-only content is encoded at 96 kbps, below the mixed file's AacBitrate.
                MediaFoundationEncoder.EncodeToAac(reader.ToWaveProvider(), micOnlyOutPath!, 96_000);
                micOnly = micOnlyOutPath;
            }
            catch { /* diarization falls back to the mixed file */ }
        }

        // Sources are removed only after the mixed encode succeeded. The mic WAV is also kept
        // whenever its mic-only encode failed.
        if (mixed is not null && deleteSourceWavs)
        {
            if (micOnly is not null || !haveMic) TryDelete(micWavPath);
            TryDelete(systemWavPath);
        }

        return new(mixed, micOnly);
    }

    /// <summary>
    /// Mono 16 kHz WAV bytes for a span of a recorded mic track - the clip endpoint. Capped at 30s
    /// (whisper.cpp's native window) from the start of the span.
    /// </summary>
    public static byte[] ClipToWav16k(string sourcePath, double startSeconds, double endSeconds)
    {
        using var reader = new AudioFileReader(sourcePath);
        double total = reader.TotalTime.TotalSeconds;
        startSeconds = Math.Max(0, startSeconds);
        // Example: start 10, end 50, file length 45 gives end 40, a 30 s clip. A start at or past
        // the file end leaves an empty range.
        endSeconds = Math.Min(Math.Min(endSeconds, startSeconds + 30), total);
        if (endSeconds <= startSeconds) throw new ArgumentException("empty clip range");

        // The seek happens before wrapping, so the converters begin reading at the span start.
        reader.CurrentTime = TimeSpan.FromSeconds(startSeconds);
        ISampleProvider sp = reader;
        if (sp.WaveFormat.Channels == 2) sp = new StereoToMonoSampleProvider(sp);
        if (sp.WaveFormat.SampleRate != 16_000) sp = new WdlResamplingSampleProvider(sp, 16_000);
        sp = new OffsetSampleProvider(sp) { Take = TimeSpan.FromSeconds(endSeconds - startSeconds) };

        using var ms = new MemoryStream();
        using (var writer = new WaveFileWriter(ms, new WaveFormat(16_000, 16, 1)))
        {
            // 16,000 samples is one second of mono 16 kHz output per read.
            var buffer = new float[16_000];
            int read;
            while ((read = sp.Read(buffer, 0, buffer.Length)) > 0)
            {
                var bytes = new byte[read * 2];
                for (int i = 0; i < read; i++)
                {
                    // The value is clamped because mixing or resampling can push floats past ±1.
                    // Bytes are written low first, as 16-bit WAV data is little-endian.
                    short s = (short)Math.Clamp(buffer[i] * 32767f, short.MinValue, short.MaxValue);
                    bytes[i * 2] = (byte)(s & 0xFF);
                    bytes[i * 2 + 1] = (byte)((s >> 8) & 0xFF);
                }
                writer.Write(bytes, 0, bytes.Length);
            }
        }
        // The writer is disposed first so the header sizes are final. ToArray still works after
        // the MemoryStream is closed.
        return ms.ToArray();
    }

    private static void TryDelete(string? path)
    {
        if (path is null) return;
        try { File.Delete(path); } catch { }
    }
}
