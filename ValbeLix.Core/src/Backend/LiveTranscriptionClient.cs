/*
 * Posts audio chunks to a server transcription function and gathers the returned word timings into
 * a lock-guarded segment list. SendChunkAsync updates in-flight, sent and failed counters and then
 * calls SendChunkCoreAsync. SendChunkCoreAsync calls the static TranscribeChunkAsync, labels each
 * result by speaker, appends the results under the lock and raises SegmentsChanged. Callers can
 * read AllChunksFailed, copy Segments, or wait with WhenIdleAsync until the in-flight count
 * reaches zero. Every chunk from one instance carries the same session id, which is generated in
 * the constructor.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using ValbeLix.Core.Config;
using ValbeLix.Core.Models;

namespace ValbeLix.Core.Backend
{
    /// <summary>
    /// Client side of live transcription: posts finalized audio chunks
    /// to the transcription-realtime-file Edge Function and accumulates the
    /// returned segments under the meeting's session_id. Transcription
    /// runs server-side.
    /// </summary>
    public sealed class LiveTranscriptionClient
    {
        /// <summary>
        /// Send-cadence floor in seconds.
        /// </summary>
        public const double FlushIntervalSeconds = 5.0;

        private readonly HttpClient _http;
        private readonly Func<CancellationToken, Task<string?>> _accessTokenProvider;
        private readonly string _sessionId;
        /// <summary>
        /// Guarded by _lock, and callers only ever receive copies of it through Segments.
        /// </summary>
        private readonly List<TranscriptSegment> _segments;
        private readonly object _lock = new();
        /// <summary>
        /// Incremented before each send and decremented after it; WhenIdleAsync polls this value.
        /// </summary>
        private int _inFlight;
        // Counters behind AllChunksFailed.
        private int _sentChunks;
        private int _failedChunks;

        public LiveTranscriptionClient(HttpClient http, Func<CancellationToken, Task<string?>> accessTokenProvider)
        {
            _http = http;
            _accessTokenProvider = accessTokenProvider;
            _sessionId = Guid.NewGuid().ToString();
            _segments = new List<TranscriptSegment>();
        }

        /// <summary>True once at least one chunk was sent and every sent chunk failed so far.</summary>
        public bool AllChunksFailed =>
            Volatile.Read(ref _sentChunks) > 0
            && Volatile.Read(ref _failedChunks) == Volatile.Read(ref _sentChunks);

        public IReadOnlyList<TranscriptSegment> Segments
        {
            // Returns a copy taken under the lock, so callers can enumerate it while further sends
            // keep appending.
            get { lock (_lock) return _segments.ToList(); }
        }

        /// <summary>Raised on a background thread whenever new segments arrive.</summary>
        public event Action? SegmentsChanged;

        /// <summary>
        /// Sends one utterance chunk. Network and server errors are swallowed and
        /// counted as failed chunks; cancellation is counted and rethrown.
        /// </summary>
        public async Task SendChunkAsync(byte[] wavBytes, string speaker, string locale,
            double offsetSeconds, int sampleRate, int channels, CancellationToken ct = default)
        {
            // Both counters rise before the await, so a chunk still in flight counts as sent but
            // not failed. With 2 sent and 1 failed, AllChunksFailed stays false unless the second
            // also fails.
            Interlocked.Increment(ref _inFlight);
            Interlocked.Increment(ref _sentChunks);
            try
            {
                var ok = await SendChunkCoreAsync(wavBytes, speaker, locale, offsetSeconds, sampleRate, channels, ct)
                    .ConfigureAwait(false);
                // False means an error was swallowed; a successful response with no segments is
                // not a failure.
                if (!ok) Interlocked.Increment(ref _failedChunks);
            }
            catch (OperationCanceledException) { Interlocked.Increment(ref _failedChunks); throw; }
            finally { Interlocked.Decrement(ref _inFlight); }
        }

        /// <summary>
        /// Waits (up to <paramref name="timeout"/>) for every chunk sent so far to finish
        /// posting.
        /// </summary>
        public async Task WhenIdleAsync(TimeSpan timeout, CancellationToken ct = default)
        {
            var deadline = DateTimeOffset.UtcNow + timeout;
            // Polls every 100 ms and returns at the deadline even if sends are still running. A
            // zero or negative timeout returns at once, and cancelling ct throws from Task.Delay.
            while (Volatile.Read(ref _inFlight) > 0 && DateTimeOffset.UtcNow < deadline)
                await Task.Delay(100, ct).ConfigureAwait(false);
        }

        private async Task<bool> SendChunkCoreAsync(byte[] wavBytes, string speaker, string locale,
            double offsetSeconds, int sampleRate, int channels, CancellationToken ct)
        {
            try
            {
                var result = await TranscribeChunkAsync(_http, _accessTokenProvider, wavBytes, speaker,
                    _sessionId, locale, offsetSeconds, sampleRate, channels, ct).ConfigureAwait(false);
                // An empty result counts as success and does not raise SegmentsChanged.
                if (result.Count == 0) return true;
                lock (_lock)
                {
                    // Any speaker value other than exactly "me" is labelled "Them".
                    foreach (var w in result)
                        _segments.Add(new TranscriptSegment
                        {
                            Speaker = speaker == "me" ? "Me" : "Them",
                            Text = w.Text,
                            StartTime = w.StartTime,
                            EndTime = w.EndTime
                        });
                }
                // Raised outside the lock, on whichever thread resumed after the request
                // completed.
                SegmentsChanged?.Invoke();
                return true;
            }
            catch (OperationCanceledException) { throw; }
            catch { return false; /* best-effort: a network error shouldn't stop the meeting */ }
        }

        /// <summary>
        /// Transcribes one chunk and returns its word segments, with start times
        /// shifted by <paramref name="offsetSeconds"/>.
        /// </summary>
        public static async Task<List<WordSegment>> TranscribeChunkAsync(
            HttpClient http,
            Func<CancellationToken, Task<string?>> accessTokenProvider,
            byte[] wavBytes,
            string speaker,
            string sessionId,
            string locale,
            double offsetSeconds,
            int sampleRate,
            int channels,
            CancellationToken ct = default)
        {
            // A null token throws before any request is sent; through SendChunkCoreAsync, that
            // counts as a failed chunk.
            var token = await accessTokenProvider(ct).ConfigureAwait(false)
                        ?? throw new InvalidOperationException("Sign in to transcribe in the cloud.");
            using var req = new HttpRequestMessage(HttpMethod.Post,
                ValbeLixConfig.FunctionsBaseUrl + "/transcription-realtime-file");
            // Every request carries both the user's bearer token and the project's anon key.
            req.Headers.TryAddWithoutValidation("Authorization", "Bearer " + token);
            req.Headers.TryAddWithoutValidation("apikey", ValbeLixConfig.SupabaseAnonKey);
            req.Content = JsonContent.Create(new ChunkRequest(
                AudioBase64: Convert.ToBase64String(wavBytes),
                Speaker: speaker,
                SessionId: sessionId,
                Locale: locale,
                OffsetSeconds: offsetSeconds,
                SampleRate: sampleRate,
                Channels: channels));
            using var resp = await http.SendAsync(req, ct).ConfigureAwait(false);
            // A non-success status throws, with at most the first 300 characters of the body in
            // the message and the full body kept on the exception.
            if (!resp.IsSuccessStatusCode)
            {
                var body = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
                throw new SupabaseHttpException(resp.StatusCode,
                    $"transcription-realtime-file HTTP {(int)resp.StatusCode}: {(body.Length > 300 ? body[..300] : body)}",
                    body);
            }
            var parsed = await resp.Content.ReadFromJsonAsync<ChunkResponse>(ct).ConfigureAwait(false);
            // Start times are shifted by the offset: a segment at 1.2 s in a chunk sent with
            // offset 30 becomes 31.2 s. Duration is passed through unchanged, and a missing
            // segments list gives an empty result.
            return (parsed?.Segments ?? new List<ChunkSegment>())
                .Select(s => new WordSegment(s.Text, s.StartTime + offsetSeconds, s.Duration))
                .ToList();
        }

        /// <summary>
        /// Serialized using the snake_case names given in the attributes.
        /// </summary>
        private sealed record ChunkRequest(
            [property: JsonPropertyName("audio_base64")] string AudioBase64,
            [property: JsonPropertyName("speaker")] string Speaker,
            [property: JsonPropertyName("session_id")] string SessionId,
            [property: JsonPropertyName("locale")] string Locale,
            [property: JsonPropertyName("offset_seconds")] double OffsetSeconds,
            [property: JsonPropertyName("sample_rate")] int SampleRate,
            [property: JsonPropertyName("channels")] int Channels);

        private sealed record ChunkResponse(
            [property: JsonPropertyName("segments")] List<ChunkSegment>? Segments);

        /// <summary>
        /// Text may be null and is passed through unchanged to WordSegment and then to
        /// TranscriptSegment.
        /// </summary>
        private sealed record ChunkSegment(
            [property: JsonPropertyName("text")] string? Text,
            [property: JsonPropertyName("start_time")] double StartTime,
            [property: JsonPropertyName("duration")] double Duration);
    }
}
