/*
 * Turns a meeting's recorded audio into a voice payload of measurements plus short encoded clips.
 * Measure decodes the mic track, and either a separate system track or the mixed recording, to 16
 * kHz mono floats, passes them with the analysis to VoiceFeatureExtractor, and encodes clip ranges
 * from the mic alone. Clips are AAC through Media Foundation, started once behind a shared Lazy
 * flag, with 16-bit WAV as the fallback.
 */
using System.IO;
using System.Text.RegularExpressions;
using NAudio.MediaFoundation;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;
using ValbeLix.Core.Diagnostics;
using ValbeLix.Core.Models;
using ValbeLix.Core.Stores;
using ValbeLix.Core.Voice;

namespace ValbeLix.Audio;

public static class VoiceMomentsAudio
{
    private const int ClipSampleRate = 44_100;
    /// <summary>
    /// At 96,000 bits per second this is also the 12,000 bytes per second that EncodeClips uses to
    /// estimate AAC clip sizes.
    /// </summary>
    private const int ClipBitRate = 96_000;

    /// <summary>
    /// Eight digits, a hyphen, six digits; SystemTrackPath takes the first such run in a mix file
    /// name to find its system WAV.
    /// </summary>
    private static readonly Regex Timestamp = new(@"\d{8}-\d{6}", RegexOptions.Compiled);

    /// <summary>
    /// Startup runs at most once, on the first read of Value; a failure is reported and cached as
    /// false, so later calls use WAV without retrying.
    /// </summary>
    private static readonly Lazy<bool> MediaFoundationReady = new(() =>
    {
        try
        {
            MediaFoundationApi.Startup();
            return true;
        }
        catch (Exception ex)
        {
            ErrorReporter.Capture(ex, "VoiceMomentsAudio.MediaFoundation");
            return false;
        }
    });

    public static VoicePayload? Measure(Meeting meeting, MeetingAnalysis analysis)
    {
        if (string.IsNullOrEmpty(meeting.MicAudioFileName))
        {
            return null;
        }

        var micPath = Path.Combine(
            RecordingPaths.RecordingsDir,
            meeting.MicAudioFileName);
        if (!File.Exists(micPath))
        {
            return null;
        }

        var mic = DecodeMono16k(micPath);

        float[]? system = null;
        var systemHasOwnTrack = false;
        // A separate system track is preferred and shifted by the stored offset, with null
        // counting as zero; otherwise the mix is used unshifted with systemHasOwnTrack false, and
        // with neither file system stays null.
        var systemPath = SystemTrackPath(meeting.AudioFileName);
        if (systemPath is not null)
        {
            var rawSystem = DecodeMono16k(systemPath);
            system = DelayBy(rawSystem, meeting.SourceAudioSystemOffsetSeconds ?? 0);
            systemHasOwnTrack = true;
        }
        else if (!string.IsNullOrEmpty(meeting.AudioFileName))
        {
            var mixPath = Path.Combine(RecordingPaths.RecordingsDir, meeting.AudioFileName);
            if (File.Exists(mixPath))
            {
                system = DecodeMono16k(mixPath);
            }
        }

        var measurements = VoiceFeatureExtractor.Extract(
            mic,
            system,
            systemHasOwnTrack,
            analysis.Turns,
            analysis.Duration);

        var ranges = VoiceFeatureExtractor.ClipRanges(analysis.Chapters, analysis.Turns, mic.Length);

        List<VoiceClip> clips;
        try
        {
            // Any exception except cancellation from the AAC path is reported and the whole clip
            // set is re-encoded as WAV.
            clips = MediaFoundationReady.Value
                ? EncodeClips(mic, ranges, wav: false)
                : EncodeClips(mic, ranges, wav: true);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            ErrorReporter.Capture(ex, "VoiceMomentsAudio.EncodeAac");
            clips = EncodeClips(mic, ranges, wav: true);
        }

        // The encoded clips are passed with the same base64 budget that EncodeClips only estimated
        // against.
        VoiceFeatureExtractor.DropToFit(clips, VoiceFeatureExtractor.MaxBase64Bytes);
        return new VoicePayload(measurements, clips);
    }

    /// Clips whose encoded size fits one upload.
    private static List<VoiceClip> EncodeClips(
        float[] mic,
        List<(int Chapter, double Start, double End)> allRanges,
        bool wav)
    {
        const long budget = VoiceFeatureExtractor.MaxBase64Bytes;
        // Raw rate (WAV 16,000 samples × 2 bytes = 32,000; AAC 12,000) times 4/3 for base64 growth
        // and 1.03 as margin; for WAV that is about 43,947 bytes per second, and the budget
        // divided by it is the seconds FitRanges gets.
        var bytesPerSecond = (wav ? 32_000d : 12_000d) * 4.0 / 3.0 * 1.03;
        var ranges = VoiceFeatureExtractor.FitRanges(allRanges, budget / bytesPerSecond);

        var clips = new List<VoiceClip>();
        foreach (var (chapter, start, end) in ranges)
        {
            // Seconds become 16 kHz sample indices, clamped to the mic array: 2.5–4.0 s covers
            // samples 40,000 to 64,000.
            var first = Math.Max(0, (int)(start * 16_000));
            var last = Math.Min(mic.Length, (int)(end * 16_000));
            var data = wav
                ? EncodeWav(mic, first, last - first)
                : EncodeAac(mic, first, last - first);
            clips.Add(new VoiceClip
            {
                Chapter = chapter,
                Start = start,
                End = end,
                MimeType = wav ? "audio/wav" : "audio/mp4",
                AudioBase64 = Convert.ToBase64String(data),
            });
        }
        return clips;
    }

    /// 16-bit PCM WAV. Used when Media Foundation is unavailable.
    public static byte[] EncodeWav(float[] samples, int offset, int count)
    {
        using var output = new MemoryStream();
        // The inner block closes the writer before ToArray so the WAV header's length fields are
        // written; ToArray still works on the closed MemoryStream.
        using (var writer = new WaveFileWriter(output, new WaveFormat(16_000, 16, 1)))
        {
            var pcm = new byte[count * 2];
            for (var i = 0; i < count; i++)
            {
                // Values past ±1 are clamped rather than wrapping, then each sample is stored low
                // byte first, as WAV PCM expects.
                var value = (short)Math.Clamp(samples[offset + i] * 32_767f, -32_768f, 32_767f);
                pcm[i * 2] = (byte)(value & 0xFF);
                pcm[i * 2 + 1] = (byte)(value >> 8 & 0xFF);
            }
            writer.Write(pcm, 0, pcm.Length);
        }
        return output.ToArray();
    }

    /// <summary>
    /// Prepends zeros to delay a signal: 0.25 s becomes 4,000 leading zeros. Zero or negative delay
    /// returns the same array.
    /// </summary>
    private static float[] DelayBy(float[] samples, double seconds)
    {
        var padding = (int)Math.Round(Math.Max(0, seconds) * 16_000);
        if (padding == 0)
        {
            return samples;
        }
        var shifted = new float[samples.Length + padding];
        Array.Copy(samples, 0, shifted, padding, samples.Length);
        return shifted;
    }

    /// System track for an encoded mix name, or null when there is none to align.
    public static string? SystemTrackPath(string? mixFileName)
    {
        if (string.IsNullOrEmpty(mixFileName))
        {
            return null;
        }
        // Returns null unless the derived system WAV exists, which sends Measure to the mixed
        // recording instead.
        var match = Timestamp.Match(mixFileName);
        if (!match.Success)
        {
            return null;
        }
        var path = RecordingPaths.SystemWavPath(match.Value);
        return File.Exists(path) ? path : null;
    }

    /// 16 kHz mono floats.
    public static float[] DecodeMono16k(string path)
    {
        using var reader = new AudioFileReader(path);
        ISampleProvider source = reader;
        if (source.WaveFormat.Channels > 1)
        {
            source = new DownmixSampleProvider(source);
        }
        if (source.WaveFormat.SampleRate != 16_000)
        {
            source = new WdlResamplingSampleProvider(source, 16_000);
        }

        // Sized from the reported duration plus 4,096 samples of slack, capped at int.MaxValue/2;
        // if that is short the loop grows the buffer by 60 seconds (960,000 samples) at a time.
        var buffer = new float[(int)Math.Min(
            int.MaxValue / 2,
            reader.TotalTime.TotalSeconds * 16_000 + 4096)];
        var produced = 0;
        while (true)
        {
            if (produced == buffer.Length)
            {
                Array.Resize(ref buffer, buffer.Length + 16_000 * 60);
            }
            // Reads up to one second per call until the source returns nothing; the buffer is then
            // cut to what was produced.
            var read = source.Read(buffer, produced, Math.Min(16_000, buffer.Length - produced));
            if (read <= 0)
            {
                break;
            }
            produced += read;
        }
        Array.Resize(ref buffer, produced);
        return buffer;
    }

    /// <summary>
    /// Folds interleaved frames to mono by summing and scaling by 1/sqrt(channels): for stereo the
    /// gain is about 0.707, so two 0.5 samples give about 0.707.
    /// </summary>
    private sealed class DownmixSampleProvider(ISampleProvider source) : ISampleProvider
    {
        private readonly int _channels = source.WaveFormat.Channels;
        private readonly float _gain = (float)(1 / Math.Sqrt(source.WaveFormat.Channels));
        private float[] _buffer = [];

        public WaveFormat WaveFormat { get; } =
            WaveFormat.CreateIeeeFloatWaveFormat(source.WaveFormat.SampleRate, 1);

        public int Read(float[] buffer, int offset, int count)
        {
            // count is in output frames, so the source is asked for count × channels samples into
            // a reused scratch buffer that only grows.
            var needed = count * _channels;
            if (_buffer.Length < needed)
            {
                _buffer = new float[needed];
            }
            var frames = source.Read(_buffer, 0, needed) / _channels;
            for (var frame = 0; frame < frames; frame++)
            {
                var sum = 0f;
                for (var channel = 0; channel < _channels; channel++)
                {
                    sum += _buffer[frame * _channels + channel];
                }
                buffer[offset + frame] = sum * _gain;
            }
            return frames;
        }
    }

    /// AAC for one chapter, resampled to the clip rate.
    public static byte[] EncodeAac(float[] samples, int offset, int count)
    {
        if (!MediaFoundationReady.Value)
        {
            throw new InvalidOperationException("Media Foundation is not available.");
        }

        // The encoder writes to a file, so each call uses a unique temp .m4a that the finally
        // block deletes, ignoring errors.
        var m4aPath = Path.Combine(Path.GetTempPath(), $"voice-chapter-{Guid.NewGuid():N}.m4a");
        try
        {
            MediaFoundationEncoder.EncodeToAac(
                new WdlResamplingSampleProvider(
                    new ArraySampleProvider(samples, offset, count, 16_000),
                    ClipSampleRate).ToWaveProvider16(),
                m4aPath,
                ClipBitRate);
            var data = File.ReadAllBytes(m4aPath);
            // An empty output file counts as a failure, not an empty clip.
            if (data.Length == 0)
            {
                throw new IOException("Could not write the audio clip.");
            }
            return data;
        }
        finally
        {
            try
            {
                File.Delete(m4aPath);
            }
            catch
            {
            }
        }
    }

    /// <summary>
    /// Serves count samples of an existing array starting at offset; Read returns 0 once they are
    /// used up, which ends the encode.
    /// </summary>
    private sealed class ArraySampleProvider : ISampleProvider
    {
        private readonly float[] _samples;
        private readonly int _end;
        private int _position;

        public ArraySampleProvider(float[] samples, int offset, int count, int sampleRate)
        {
            _samples = samples;
            _position = offset;
            _end = offset + count;
            WaveFormat = WaveFormat.CreateIeeeFloatWaveFormat(sampleRate, 1);
        }

        public WaveFormat WaveFormat { get; }

        public int Read(float[] buffer, int offset, int count)
        {
            var remaining = Math.Min(count, _end - _position);
            if (remaining <= 0)
            {
                return 0;
            }
            Array.Copy(_samples, _position, buffer, offset, remaining);
            _position += remaining;
            return remaining;
        }
    }
}
