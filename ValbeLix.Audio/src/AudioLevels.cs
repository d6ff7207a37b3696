using NAudio.Wave;

namespace ValbeLix.Audio;

/// <summary>
/// RMS + peak measurement of a captured audio buffer, shared by both recorders so they use one
/// convention. Always reads the raw byte buffer with the accurate valid-byte count,
/// never the padded <c>Buffer.Length</c>.
/// </summary>
public static class AudioLevels
{
    /// <returns>Root-mean-square and peak over the valid bytes at <paramref name="format"/>.</returns>
    public static (float rms, float peak) Measure(byte[] buffer, int bytes, WaveFormat format)
    {
        double sumSquares = 0;
        float peak = 0;
        int sampleCount = 0;

        // Formats other than 32-bit float and 16-bit PCM (e.g. 24-bit) yield (0, 0).
        if (format.Encoding == WaveFormatEncoding.IeeeFloat && format.BitsPerSample == 32)
        {
            // WaveBuffer views the same bytes as floats without copying; bytes / 4 ignores a
            // trailing partial sample.
            var wb = new WaveBuffer(buffer);
            int n = bytes / 4;
            for (int i = 0; i < n; i++)
            {
                float s = wb.FloatBuffer[i];
                sumSquares += s * s;
                float a = Math.Abs(s);
                if (a > peak) peak = a;
            }
            sampleCount = n;
        }
        else if (format.Encoding == WaveFormatEncoding.Pcm && format.BitsPerSample == 16)
        {
            var wb = new WaveBuffer(buffer);
            int n = bytes / 2;
            for (int i = 0; i < n; i++)
            {
                // Dividing by 32768 maps -32768 to exactly -1.0.
                float s = wb.ShortBuffer[i] / 32768f;
                sumSquares += s * s;
                float a = Math.Abs(s);
                if (a > peak) peak = a;
            }
            sampleCount = n;
        }

        // An empty buffer gives zero rather than dividing by zero.
        float rms = sampleCount > 0 ? (float)Math.Sqrt(sumSquares / sampleCount) : 0f;
        return (rms, peak);
    }

    /// <summary>
    /// RMS → a 0..1 bar height for level meters. Boost so normal speech fills
    /// visible bars; clamp at 1 for headroom.
    /// </summary>
    public static float MeterLevel(float rms) => Math.Clamp(rms * 6f, 0f, 1f);
}
