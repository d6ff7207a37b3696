using System.Net;
using System.Text.Json;
using NAudio.Wave;
using ValbeLix.Audio;
using ValbeLix.Core.Backend;
using ValbeLix.Core.Models;
using Xunit;

namespace ValbeLix.Tests;

/// <summary>
/// The device-free part of ValbeLix.Audio, on audio the tests make. WASAPI capture, Media
/// Foundation (AudioFinalizer, the AAC clips of VoiceMomentsAudio) and WMI only run on Windows
/// and are not run here.
/// </summary>
public class AudioTests : IDisposable
{
    private readonly string _dir = Path.Combine(TestAppData.Root, "audio-" + Guid.NewGuid().ToString("N"));

    public AudioTests() => Directory.CreateDirectory(_dir);

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    /// <summary>Writes a float WAV, as the captures do, one second at a time.</summary>
    private string MakeWav(string name, int rate, int channels, double seconds, Func<double, float> signal)
    {
        var path = Path.Combine(_dir, name);
        using var writer = new WaveFileWriter(path, WaveFormat.CreateIeeeFloatWaveFormat(rate, channels));
        var frames = (long)(seconds * rate);
        var block = new float[rate * channels];
        for (long first = 0; first < frames; first += rate)
        {
            var count = (int)Math.Min(rate, frames - first);
            for (var i = 0; i < count; i++)
            {
                var value = signal((first + i) / (double)rate);
                for (var c = 0; c < channels; c++) block[i * channels + c] = value;
            }
            writer.WriteSamples(block, 0, count * channels);
        }
        return path;
    }

    private static float Tone(double t) => (float)(0.3 * Math.Sin(2 * Math.PI * 440 * t));

    /// <summary>
    /// Stands for transcription-realtime-file: "hears" each loud run of the 16 kHz piece it is
    /// sent as one word, named by the whole second it starts at on the recording's timeline.
    /// </summary>
    private static FakeHost Transcriber(Func<int, bool>? reject = null)
    {
        var calls = 0;
        return new FakeHost((request, body) =>
        {
            if (reject?.Invoke(Interlocked.Increment(ref calls)) == true)
                return FakeHost.Json("""{"error":"busy"}""", HttpStatusCode.ServiceUnavailable);
            using var json = JsonDocument.Parse(body);
            var offset = json.RootElement.GetProperty("offset_seconds").GetDouble();
            var samples = PieceSamples(body, out var rate);
            var frame = rate / 100;
            var words = new List<object>();
            int? start = null;
            for (var f = 0; f * frame <= samples.Length; f++)
            {
                var loud = false;
                for (var i = f * frame; i < (f + 1) * frame && i < samples.Length; i++) loud |= Math.Abs(samples[i]) > 0.05f;
                if (loud) start ??= f;
                else if (start is { } s)
                {
                    words.Add(new { text = $"w{Math.Round(offset + s * 0.01)}", start_time = s * 0.01, duration = (f - s) * 0.01 });
                    start = null;
                }
            }
            return FakeHost.Json(JsonSerializer.Serialize(new { segments = words }));
        });
    }

    private static float[] PieceSamples(string body, out int rate)
    {
        using var json = JsonDocument.Parse(body);
        var wav = Convert.FromBase64String(json.RootElement.GetProperty("audio_base64").GetString()!);
        using var reader = new WaveFileReader(new MemoryStream(wav));
        rate = reader.WaveFormat.SampleRate;
        var provider = reader.ToSampleProvider();
        var samples = new float[reader.SampleCount * reader.WaveFormat.Channels];
        var read = provider.Read(samples, 0, samples.Length);
        return samples[..read];
    }

    private static RemoteFileTranscriber Remote(FakeHost host) =>
        new(new HttpClient(host), _ => Task.FromResult("token"));

    [Fact]
    public async Task RemoteFileTranscriber_cuts_a_muted_recording_into_pieces_and_tiles_the_words_back()
    {
        // Five minutes of mic (48 kHz mono float): a 0.4 s word at k+0.2 s of every second k over a
        // low hum, and one silent second at 195 s where the cut near the 120 s cap must fall.
        var path = MakeWav("mic.wav", 48000, 1, 300, t =>
            t is >= 195 and < 196 ? 0f : t % 1 is >= 0.2 and < 0.6 ? Tone(t) : 0.002f);
        var host = Transcriber();

        // A short mute is zeroed inside the first piece; the long one splits the file.
        var segments = await Remote(host).TranscribeAsync(path, "Me", [new TimeRange(20, 22), new TimeRange(60, 80)]);

        var pieces = host.Requests.Select(r =>
        {
            using var json = JsonDocument.Parse(r.Body);
            var root = json.RootElement;
            Assert.EndsWith("/transcription-realtime-file", r.Request.RequestUri!.AbsolutePath);
            Assert.Equal("me", root.GetProperty("speaker").GetString());
            Assert.Equal(16000, root.GetProperty("sample_rate").GetInt32());
            return (Offset: root.GetProperty("offset_seconds").GetDouble(), Seconds: PieceSamples(r.Body, out var rate).Length / (double)rate);
        }).OrderBy(p => p.Offset).ToList();
        // Pieces: [0, 60), [80, 195.125) cut in the quiet second, and [194.125, 300) re-hearing 1 s.
        Assert.Equal(new[] { 0, 80, 194.125 }, pieces.Select(p => p.Offset));
        Assert.Equal(new[] { 60, 115.125, 105.875 }, pieces.Select(p => Math.Round(p.Seconds, 3)));

        // Each word once (w194 is heard by two pieces), none from the muted spans, split at pauses.
        string Words(int from, int to) => string.Join(" ", Enumerable.Range(from, to - from + 1).Select(k => $"w{k}"));
        Assert.Equal(new[] { Words(0, 19), Words(22, 59), Words(80, 194), Words(196, 299) }, segments.Select(s => s.Text));
        Assert.All(segments, s => Assert.Equal("Me", s.Speaker));
        Assert.Equal(new[] { 0.2, 22.2, 80.2, 196.2 }, segments.Select(s => Math.Round(s.StartTime, 1)));
        Assert.Equal(new[] { 19.6, 59.6, 194.6, 299.6 }, segments.Select(s => Math.Round(s.EndTime, 1)));
    }

    [Fact]
    public async Task RemoteFileTranscriber_sends_other_speakers_as_them_and_takes_no_muting_as_none()
    {
        var path = MakeWav("system.wav", 48000, 2, 3, t => t is >= 1 and < 1.5 ? Tone(t) : 0f);
        var host = Transcriber();

        var segments = await Remote(host).TranscribeAsync(path, "Them", muting: null);

        Assert.Equal("them", JsonDocument.Parse(host.Requests.Single().Body).RootElement.GetProperty("speaker").GetString());
        var segment = Assert.Single(segments);
        Assert.Equal(("Them", "w1"), (segment.Speaker, segment.Text));
        Assert.Empty(await Remote(host).TranscribeAsync(Path.Combine(_dir, "missing.wav"), "Me", []));
        Assert.Single(host.Requests);
    }

    [Fact]
    public async Task RemoteFileTranscriber_retries_a_rejected_piece_once_then_fails_with_the_host_error()
    {
        var path = MakeWav("short.wav", 48000, 1, 3, t => t is >= 1 and < 1.5 ? Tone(t) : 0f);

        var once = Transcriber(reject: call => call == 1);
        Assert.Equal("w1", Assert.Single(await Remote(once).TranscribeAsync(path, "Me", [])).Text);
        Assert.Equal(2, once.Requests.Count);

        var always = Transcriber(reject: _ => true);
        var error = await Assert.ThrowsAsync<SupabaseHttpException>(() => Remote(always).TranscribeAsync(path, "Me", []));
        Assert.Equal(HttpStatusCode.ServiceUnavailable, error.HttpStatusCode);
        Assert.Equal(2, always.Requests.Count);
    }

    [Fact]
    public void BuildTranscript_merges_mic_and_system_lanes_in_time_order()
    {
        TranscriptSegment Seg(string speaker, double start, string text, string? label = null) =>
            new() { Speaker = speaker, StartTime = start, EndTime = start + 1, Text = text, SpeakerLabel = label };
        var mic = new[] { Seg("Me", 0, "Hello there."), Seg("Me", 4, "Um."), Seg("Me", 6, "Sounds good to me.") };
        var system = new[] { Seg("Them", 2, "Hi, yeah yeah yeah, all set?", "Speaker 1"), Seg("Them", 5, "Then let's start.", "Speaker 1") };

        var (text, segments) = RecordingManager.BuildTranscript(mic, system);

        // The lone filler is dropped, the repeated one collapses, and one speaker's run is one block.
        Assert.Equal(new double[] { 0, 2, 5, 6 }, segments.Select(s => s.StartTime));
        Assert.Equal(
            "Me: Hello there.\n\nSpeaker 1: Hi, yeah all set? Then let's start.\n\nMe: Sounds good to me.", text);
    }

    [Fact]
    public void SystemAudioGate_finds_the_loud_spans_of_a_system_track()
    {
        // Stereo float at 48 kHz: sound from 2 s to 6 s with a 0.5 s pause the hold time bridges,
        // silence, then sound again from 9 s to the end of the file.
        var path = MakeWav("system.wav", 48000, 2, 10, t =>
            t is >= 2 and < 4 or >= 4.5 and < 6 or >= 9 ? 0.05f * Tone(t) : 0f);
        var window = 4096 / 48000.0;

        var ranges = SystemAudioGate.ActiveIntervals(path);

        Assert.Equal(2, ranges.Count);
        Assert.InRange(ranges[0].Start, 2 - window, 2);
        Assert.InRange(ranges[0].End, 6 + SystemAudioGate.HoldTime.TotalSeconds, 6 + window + SystemAudioGate.HoldTime.TotalSeconds);
        Assert.InRange(ranges[1].Start, 9 - window, 9);
        Assert.Equal(10, ranges[1].End, 6);
        // Onto the mic's timeline, for a system track that started 0.5 s later.
        Assert.Equal(ranges[1].Start + 0.5, SystemAudioGate.Shifted(ranges, 0.5)[1].Start, 9);
    }

    [Fact]
    public void SystemAudioGate_finds_nothing_in_an_unreadable_or_missing_file()
    {
        var broken = Path.Combine(_dir, "broken.wav");
        File.WriteAllText(broken, "not a wav");

        Assert.Empty(SystemAudioGate.ActiveIntervals(broken));
        Assert.Empty(SystemAudioGate.ActiveIntervals(Path.Combine(_dir, "missing.wav")));
    }

    [Fact]
    public void SystemAudioGate_live_state_turns_off_only_when_quiet_after_the_hold_time()
    {
        var gate = new SystemAudioGate();
        gate.Update(0.0008f);
        Assert.False(gate.IsActive);
        gate.Update(0.002f);
        gate.Update(0.0001f);
        Assert.True(gate.IsActive);

        Thread.Sleep(SystemAudioGate.HoldTime + TimeSpan.FromMilliseconds(100));
        gate.Update(0.0008f);
        Assert.True(gate.IsActive);
        gate.Update(0.0001f);
        Assert.False(gate.IsActive);
    }

    [Fact]
    public void WavChunkBuffer_drains_whole_chunks_that_keep_the_stream_clock()
    {
        var buffer = new WavChunkBuffer(48000, 2);
        // A reused buffer larger than the data: only the first count samples are taken.
        var samples = Enumerable.Repeat(0.5f, 96000).Append(1.5f).Concat(new float[10]).ToArray();
        buffer.Append(samples, 96001);
        buffer.AppendSilence(47999);

        var (wav, start) = buffer.Drain()!.Value;
        Assert.Null(buffer.Drain());
        buffer.AppendSilence(48000);
        var (_, next) = buffer.Drain()!.Value;

        using var reader = new WaveFileReader(new MemoryStream(wav));
        Assert.Equal((48000, 16, 2), (reader.WaveFormat.SampleRate, reader.WaveFormat.BitsPerSample, reader.WaveFormat.Channels));
        Assert.Equal(1.5, reader.TotalTime.TotalSeconds, 6);
        var pcm = new byte[reader.Length];
        reader.ReadExactly(pcm);
        int Sample(int index) => BitConverter.ToInt16(pcm, index * 2);
        // 0.5 scales to 16383, an out-of-range 1.5 clamps to full scale, the silence is zero.
        Assert.Equal((16383, 32767, 0), (Sample(0), Sample(96000), Sample(96001)));
        Assert.Equal((0.0, 1.5), (start, next));
    }
}
