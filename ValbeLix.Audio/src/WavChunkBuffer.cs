/*
 * Collects interleaved float samples and hands them out as standalone 16-bit WAV chunks. Append
 * and AppendSilence add under the lock; Drain takes everything added so far, so each chunk holds
 * exactly the samples since the previous drain, and tags it with its start time in the whole
 * stream.
 */
using System.IO;
using NAudio.Wave;

namespace ValbeLix.Audio;

/// Samples are appended and drained under a lock. Each drain reports the
/// stream position it starts at; that position keeps counting across drains.
public sealed class WavChunkBuffer(int sampleRate, int channels)
{
    public int SampleRate => sampleRate;

    public int Channels => channels;

    private readonly List<float> _samples = [];
    private readonly object _lock = new();
    private double _drainedSeconds;

    public void Append(float[] samples, int count)
    {
        lock (_lock)
        {
            for (var i = 0; i < count; i++)
            {
                _samples.Add(samples[i]);
            }
        }
    }

    /// <summary>
    /// sampleCount is in floats, so for interleaved audio it must already include the channel
    /// count.
    /// </summary>
    public void AppendSilence(int sampleCount)
    {
        lock (_lock)
        {
            for (var i = 0; i < sampleCount; i++)
            {
                _samples.Add(0f);
            }
        }
    }

    public (byte[] Bytes, double StartSeconds)? Drain()
    {
        float[] taken;
        double startSeconds;
        lock (_lock)
        {
            if (_samples.Count == 0)
            {
                return null;
            }
            taken = _samples.ToArray();
            _samples.Clear();
            startSeconds = _drainedSeconds;
            // Seconds advance by floats divided by rate × channels: 96,000 floats at 48,000 Hz
            // stereo is 1.0 s, so the next chunk starts at 1.0.
            _drainedSeconds += (double)taken.Length / (sampleRate * channels);
        }
        // Encoding runs outside the lock so appends are not held up meanwhile.
        return (Encode(taken, sampleRate, channels), startSeconds);
    }

    public static byte[] Encode(float[] chunk, int sampleRate, int channels)
    {
        using var mem = new MemoryStream();
        var format = new WaveFormat(sampleRate, 16, channels);
        using (var writer = new WaveFileWriter(mem, format))
        {
            var pcm = new byte[chunk.Length * 2];
            for (var i = 0; i < chunk.Length; i++)
            {
                var s = (short)Math.Clamp(chunk[i] * 32767f, short.MinValue, short.MaxValue);
                pcm[i * 2] = (byte)(s & 0xFF);
                pcm[i * 2 + 1] = (byte)((s >> 8) & 0xFF);
            }
            writer.Write(pcm, 0, pcm.Length);
        }
        return mem.ToArray();
    }
}
