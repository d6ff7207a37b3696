/*
 * Transcribes an audio file through the backend. TranscribeAsync opens the file, gives the whole
 * job a time limit that grows with the audio's length, and turns that limit's cancellation into a
 * TimeoutException. TranscribeCoreAsync asks RemoteFilePiecePlanner for pieces, passing
 * QuietestFrame as the callback that picks cut points. It then reads each piece on the calling
 * thread, silences muted ranges, encodes the piece as WAV and starts an upload, with at most
 * MaxConcurrentPieces uploads running at once. The first failure cancels the other uploads and is
 * rethrown. Otherwise the words each piece owns are merged in start-time order and grouped into
 * segments.
 */
using System.Globalization;
using System.Net.Http;
using System.Runtime.ExceptionServices;
using NAudio.Wave;
using ValbeLix.Core.Backend;
using ValbeLix.Core.Models;
using ValbeLix.Core.Transcription;

namespace ValbeLix.Audio;

/// <summary>
/// File transcription through the backend: the file is cut into bounded pieces, each
/// piece uploaded as WAV with its start offset, and the word timings the backend
/// returns are tiled back together.
/// </summary>
public sealed class RemoteFileTranscriber
{
    private readonly HttpClient _http;
    private readonly Func<CancellationToken, Task<string>> _accessTokenProvider;
    private const int MaxConcurrentPieces = 4;
    private const int UploadSampleRate = 16000;

    public RemoteFileTranscriber(HttpClient http, Func<CancellationToken, Task<string>> accessTokenProvider)
    {
        _http = http;
        _accessTokenProvider = accessTokenProvider;
    }

    public async Task<IReadOnlyList<TranscriptSegment>> TranscribeAsync(
        string audioPath, string speaker, IReadOnlyList<TimeRange>? muting, CancellationToken ct = default)
    {
        if (!File.Exists(audioPath)) return Array.Empty<TranscriptSegment>();
        using var reader = new AudioFileReader(audioPath);
        var sampleRate = reader.WaveFormat.SampleRate;
        // Length is in frames: reader.Length is in bytes, and BlockAlign is the bytes per frame
        // across all channels.
        var length = reader.Length / reader.WaveFormat.BlockAlign;
        if (sampleRate <= 0 || length <= 0) return Array.Empty<TranscriptSegment>();

        // The time limit is derived from the duration in seconds (frames divided by sample rate).
        var budget = RemoteFilePiecePlanner.Timeout(length / (double)sampleRate);
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
        timeout.CancelAfter(budget);
        try
        {
            return await TranscribeCoreAsync(reader, length, speaker, muting, timeout.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException exception) when (!ct.IsCancellationRequested)
        {
            // The filter means a cancellation here came from the time limit. If the caller
            // cancelled, the OperationCanceledException passes through unchanged.
            throw new TimeoutException($"File transcription timed out after {(int)budget.TotalSeconds} seconds.", exception);
        }
    }

    private async Task<IReadOnlyList<TranscriptSegment>> TranscribeCoreAsync(
        AudioFileReader reader, long length, string speaker, IReadOnlyList<TimeRange>? muting, CancellationToken ct)
    {
        var sampleRate = reader.WaveFormat.SampleRate;
        var channels = reader.WaveFormat.Channels;
        // A null muting list is treated as empty, so no frames are silenced.
        var muted = AudioMuting.MutedFrames(muting ?? Array.Empty<TimeRange>(), sampleRate, length);
        var pieces = RemoteFilePiecePlanner.Plan(
            length, sampleRate, muted, (start, end) => QuietestFrame(reader, start, end));
        if (pieces.Count == 0) return Array.Empty<TranscriptSegment>();

        var serverSpeaker = speaker == "Me" ? "me" : "them";
        var sessionId = Guid.NewGuid().ToString();
        var locale = CultureInfo.CurrentCulture.Name;
        // The invariant culture has an empty name, so it falls back to en-US.
        if (string.IsNullOrEmpty(locale)) locale = "en-US";

        // Pieces transcribe concurrently (bounded), then tile back in time order.
        var tasks = new List<Task<List<WordSegment>>>();
        Exception? failure = null;
        using var stop = CancellationTokenSource.CreateLinkedTokenSource(ct);
        using var gate = new SemaphoreSlim(MaxConcurrentPieces);
        try
        {
            foreach (var piece in pieces)
            {
                // A slot is taken before the piece is read. This keeps at most four encoded pieces
                // in memory. TranscribePieceAsync releases the slot when its upload ends; if
                // PieceWav throws, the slot is released here instead.
                await gate.WaitAsync(stop.Token).ConfigureAwait(false);
                byte[] wav;
                try { wav = PieceWav(reader, piece, channels, muted); }
                catch { gate.Release(); throw; }
                // The piece's start offset lets the backend place its word times on the file
                // timeline. OwnedFrom marks where this piece's own words begin, so words in a
                // region that neighbouring pieces overlap are kept only once.
                tasks.Add(TranscribePieceAsync(wav, piece.Start / (double)sampleRate, piece.OwnedFrom / (double)sampleRate));
            }
        }
        catch (Exception exception) when (exception is not OperationCanceledException || Volatile.Read(ref failure) is null)
        {
            // A rejected piece must not keep the rest transcribing and queued.
            Interlocked.CompareExchange(ref failure, exception, null);
            // Cancelling stop aborts uploads still in flight. Their slots are freed, and the loop
            // stops waiting for new ones.
            stop.Cancel();
        }
        catch (OperationCanceledException) { }

        // Each failure is recorded through Fail before it is rethrown. The finally block releases
        // the slot even when the upload fails or is cancelled.
        async Task<List<WordSegment>> TranscribePieceAsync(byte[] wav, double offsetSeconds, double ownedFromSeconds)
        {
            try
            {
                var words = await SendPieceAsync(wav, serverSpeaker, sessionId, locale, offsetSeconds, stop.Token).ConfigureAwait(false);
                return words.Where(word => RemoteFilePiecePlanner.OwnsWord(word, ownedFromSeconds)).ToList();
            }
            catch (Exception exception)
            {
                Fail(exception);
                throw;
            }
            finally { gate.Release(); }
        }

        // Only the first exception is kept. Later ones are usually cancellations caused by
        // stop.Cancel.
        void Fail(Exception exception)
        {
            Interlocked.CompareExchange(ref failure, exception, null);
            stop.Cancel();
        }

        // Waiting on every task before rethrowing means no upload is still running or holding a
        // slot after this method exits.
        try { await Task.WhenAll(tasks).ConfigureAwait(false); }
        catch
        {
            // Failures are captured via Fail and rethrown below.
        }
        // Capture(...).Throw() rethrows the first recorded failure with its original stack trace,
        // instead of an aggregate exception.
        if (Volatile.Read(ref failure) is { } error)
            ExceptionDispatchInfo.Capture(error).Throw();

        // Task.Result cannot block here, because every task has finished and none failed.
        return TranscriptAssembler.GroupWords(
            tasks.SelectMany(task => task.Result).OrderBy(word => word.StartTime).ToList(), speaker);
    }

    private async Task<List<WordSegment>> SendPieceAsync(
        byte[] wav, string speaker, string sessionId, string locale, double offsetSeconds, CancellationToken ct)
    {
        // One retry after a second on any failure that is not a cancellation.
        try { return await LiveTranscriptionClient.TranscribeChunkAsync(_http, _accessTokenProvider, wav, speaker, sessionId, locale, offsetSeconds, UploadSampleRate, 1, ct).ConfigureAwait(false); }
        catch (Exception) when (!ct.IsCancellationRequested)
        {
            // The delay observes the token, so a cancellation during the pause skips the retry.
            await Task.Delay(TimeSpan.FromSeconds(1), ct).ConfigureAwait(false);
            return await LiveTranscriptionClient.TranscribeChunkAsync(_http, _accessTokenProvider, wav, speaker, sessionId, locale, offsetSeconds, UploadSampleRate, 1, ct).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Reads the candidate range and splits it into 0.25-second windows. It sums the squared
    /// samples of each window and returns the frame at the middle of the quietest one. For example,
    /// at 16000 Hz a window is 4000 frames, and the window at offset 8000 yields start + 10000. If
    /// ties occur, the earlier window wins.
    /// </summary>
    private static long QuietestFrame(AudioFileReader reader, long start, long end)
    {
        var channels = reader.WaveFormat.Channels;
        var samples = ReadFrames(reader, start, end);
        var window = Math.Max((int)(reader.WaveFormat.SampleRate * 0.25), 1);
        var frames = samples.Length / channels;
        // If the range is shorter than one window, the loop does not run and the cut falls at end.
        var best = (energy: double.PositiveInfinity, frame: end);
        for (var offset = 0; offset + window <= frames; offset += window)
        {
            double energy = 0;
            for (var index = offset * channels; index < (offset + window) * channels; index++)
                energy += samples[index] * samples[index];
            if (energy < best.energy) best = (energy, start + offset + window / 2);
        }
        return best.frame;
    }

    private static byte[] PieceWav(AudioFileReader reader, RemoteFilePiecePlanner.Piece piece, int channels, IReadOnlyList<FrameRange>? muted)
    {
        var samples = ReadFrames(reader, piece.Start, piece.End);
        AudioMuting.ZeroMuted(samples, channels, piece.Start, muted);
        using var wav = LocalWhisperTranscriber.ToWhisperWav(new FloatArraySampleProvider(samples, WaveFormat.CreateIeeeFloatWaveFormat(reader.WaveFormat.SampleRate, channels)));
        return wav.ToArray();
    }

    /// <summary>
    /// Seeks to the start frame and reads repeatedly, because a single Read may return fewer
    /// samples than asked. If the file ends early, the result is trimmed to whole frames. With
    /// stereo and 7 samples read, 6 are returned.
    /// </summary>
    private static float[] ReadFrames(AudioFileReader reader, long start, long end)
    {
        var channels = reader.WaveFormat.Channels;
        reader.Position = start * reader.WaveFormat.BlockAlign;
        var samples = new float[(end - start) * channels];
        var filled = 0;
        while (filled < samples.Length)
        {
            var read = reader.Read(samples, filled, samples.Length - filled);
            if (read <= 0) break;
            filled += read;
        }
        return filled == samples.Length ? samples : samples[..(filled - filled % channels)];
    }

    /// <summary>
    /// Serves the array once, in order. After that, Read returns 0, which ends the WAV encoding.
    /// </summary>
    private sealed class FloatArraySampleProvider : ISampleProvider
    {
        private readonly float[] _samples;
        private int _position;

        public FloatArraySampleProvider(float[] samples, WaveFormat format)
        {
            _samples = samples;
            WaveFormat = format;
        }

        public WaveFormat WaveFormat { get; }

        public int Read(float[] buffer, int offset, int count)
        {
            var available = Math.Min(count, _samples.Length - _position);
            Array.Copy(_samples, _position, buffer, offset, available);
            _position += available;
            return available;
        }
    }
}
