/*
 * Imports meeting notes from the Granola public API as local Meeting records. ImportNewAsync pages
 * through the notes list and gives each note a stable meeting id through MeetingId. A note already
 * present is either skipped or has its creation date repaired; a new note is fetched in full
 * through ImportNoteAsync. Every request goes through GetAsync, which adds the bearer key from the
 * secret store and turns non-success responses into GranolaHttpException. BuildMeeting and its
 * helpers map loosely shaped JSON into a Meeting with segments, attendees, duration and date,
 * trying several alternative property names along the way.
 */
using System.Globalization;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using ValbeLix.Core.Backend;
using ValbeLix.Core.Models;

namespace ValbeLix.Core.LocalAI;

public sealed class GranolaImporter
{
    /// <summary>
    /// Secret-store entry for the API key, read or written by HasKey, SetApiKey, DeleteApiKey and
    /// ImportNewAsync.
    /// </summary>
    private const string KeyName = "granola-api-key";
    private const string BaseUrl = "https://public-api.granola.ai/v1/";
    /// <summary>
    /// Supplied by the caller and not disposed here; every request is sent through it in GetAsync.
    /// </summary>
    private readonly HttpClient http;
    private readonly ISecretStore secrets;

    public GranolaImporter(HttpClient http, ISecretStore secrets)
    {
        this.http = http; this.secrets = secrets;
    }

    /// <summary>
    /// A whitespace-only stored value counts as no key, matching the check in ImportNewAsync.
    /// </summary>
    public bool HasKey => !string.IsNullOrWhiteSpace(secrets.Get(KeyName));
    /// <summary>
    /// Trims the key first, and deletes the entry instead of saving it when nothing is left, so
    /// HasKey then reports false.
    /// </summary>
    public void SetApiKey(string key)
    {
        key = key.Trim();
        if (key.Length == 0) { secrets.Delete(KeyName); return; }
        secrets.Set(KeyName, key);
    }
    public void DeleteApiKey() => secrets.Delete(KeyName);

    /// <summary>
    /// Hashes the UTF-8 bytes of the prefixed note id with SHA-256 and parses the first 16 bytes,
    /// written as 32 hex digits in the "N" format, as a Guid. The same note id gives the same
    /// meeting id on every run, which is how ImportNewAsync recognises notes it stored before.
    /// </summary>
    public static Guid MeetingId(string noteId)
    {
        var digest = SHA256.HashData(Encoding.UTF8.GetBytes("granola:" + noteId));
        return Guid.ParseExact(Convert.ToHexString(digest.AsSpan(0, 16)), "N");
    }

    /// <summary>
    /// Returns what was imported, repaired, skipped or failed without saving anything, so the
    /// caller must persist the meetings. A missing key throws before any request is made, and
    /// errors on a list page propagate, while an error on a single note only counts as failed.
    /// </summary>
    public async Task<ImportResult> ImportNewAsync(
        IReadOnlyList<Meeting> existing, Action<string> status, CancellationToken ct = default)
    {
        var key = secrets.Get(KeyName);
        if (string.IsNullOrWhiteSpace(key))
        {
            throw new LocalAIException(
                "No Granola API key is saved. Generate one in Granola under Settings → API keys.");
        }

        status("Fetching notes from Granola…");
        var byId = new Dictionary<Guid, Meeting>();
        // Only meetings whose Source marks them as imported from here are indexed, and TryAdd
        // keeps the first meeting when ids repeat instead of throwing.
        foreach (var meeting in existing.Where(m => m.Source == LocalMeetingRepository.GranolaSource)) byId.TryAdd(meeting.Id, meeting);
        var result = new ImportResult();

        string? cursor = null;
        do
        {
            // The first request carries no cursor; each later page passes the escaped cursor from
            // the previous response.
            var url = BaseUrl + "notes" + (cursor is null ? "" : "?cursor=" + Uri.EscapeDataString(cursor));
            using var page = await GetAsync(url, key, ct).ConfigureAwait(false);
            // A page without a notes array aborts the whole import, and the partial result is not
            // returned.
            if (!page.RootElement.TryGetProperty("notes", out var rows) || rows.ValueKind != JsonValueKind.Array)
            {
                throw new LocalAIException("Unexpected response from Granola: no notes array.");
            }

            foreach (var row in rows.EnumerateArray())
            {
                var noteId = Text(row, "id");
                // Rows without a usable id are skipped and counted nowhere.
                if (string.IsNullOrWhiteSpace(noteId)) continue;
                var meetingId = MeetingId(noteId);
                if (byId.TryGetValue(meetingId, out var previous))
                {
                    // Repairs a stored local meeting whose list-row date is more than 60 seconds
                    // from its CreatedAt: stored 10:00:00 against a row at 10:05:00 is 300 s, so
                    // both timestamps become the row date. A null CreatedAt falls back to the row
                    // date, which makes the difference zero, so no repair happens.
                    if (LocalMeetingRepository.IsLocal(previous) && NoteDate(row) is { } dated
                        && Math.Abs(((previous.CreatedAt ?? dated) - dated).TotalSeconds) > 60)
                    {
                        previous.CreatedAt = dated;
                        previous.UpdatedAt = dated;
                        result.Repaired.Add(previous);
                        continue;
                    }
                    result.SkippedExisting++;
                    continue;
                }

                status("Importing " + (Text(row, "title") ?? noteId) + "…");
                // Cancellation is rethrown and stops the import; any other exception from one note
                // only increments Failed, so the remaining notes continue.
                try { result.Imported.Add(await ImportNoteAsync(noteId, meetingId, row, key, ct).ConfigureAwait(false)); }
                catch (OperationCanceledException) { throw; }
                catch { result.Failed++; }
            }

            // Paging continues only while hasMore is literally true and the page has a non-blank
            // cursor; otherwise cursor becomes null and the loop ends.
            cursor = page.RootElement.TryGetProperty("hasMore", out var hasMore)
                     && hasMore.ValueKind == JsonValueKind.True
                     ? Text(page.RootElement, "cursor") : null;
        }
        while (!string.IsNullOrWhiteSpace(cursor));
        return result;
    }

    /// <summary>
    /// Asks for the note with the transcript inline, and retries without the include parameter on a
    /// 413. If the note still has no transcript property, it tries the separate transcript endpoint
    /// and accepts either a transcript or a segments property. A 404 there leaves the meeting
    /// without a transcript, while other errors reach the caller.
    /// </summary>
    private async Task<Meeting> ImportNoteAsync(
        string noteId, Guid meetingId, JsonElement summary, string key, CancellationToken ct)
    {
        var noteUrl = BaseUrl + "notes/" + Uri.EscapeDataString(noteId);
        JsonDocument detail;
        try
        {
            detail = await GetAsync(noteUrl + "?include=transcript", key, ct).ConfigureAwait(false);
        }
        catch (GranolaHttpException ex) when (ex.Status == 413)
        {
            detail = await GetAsync(noteUrl, key, ct).ConfigureAwait(false);
        }
        using (detail)
        {
            var root = detail.RootElement;
            // Cloned so the element stays valid independently of detail, which is disposed when
            // this block ends.
            var note = root.Clone();
            JsonElement? transcriptFallback = null;
            if (!note.TryGetProperty("transcript", out _))
            {
                try
                {
                    using var transcriptDoc = await GetAsync(noteUrl + "/transcript", key, ct).ConfigureAwait(false);
                    var transcriptRoot = transcriptDoc.RootElement;
                    if (transcriptRoot.TryGetProperty("transcript", out var data) ||
                        transcriptRoot.TryGetProperty("segments", out data))
                    {
                        transcriptFallback = data.Clone();
                    }
                }
                catch (GranolaHttpException ex) when (ex.Status == 404) { }
            }

            return BuildMeeting(meetingId, note, summary, transcriptFallback);
        }
    }

    /// <summary>
    /// Sends a GET that asks for JSON and parses the whole body. A 401 or 403 gets a fixed
    /// explanatory message, and any other failure gets the status code plus at most the first 200
    /// characters of the body. The numeric status rides on the exception so callers can filter on
    /// 413 or 404.
    /// </summary>
    private async Task<JsonDocument> GetAsync(string url, string key, CancellationToken ct)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, url);
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", key);
        request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
        using var response = await http.SendAsync(request, ct).ConfigureAwait(false);
        var body = await response.Content.ReadAsByteArrayAsync(ct).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
        {
            var text = Encoding.UTF8.GetString(body);
            var message = response.StatusCode switch
            {
                System.Net.HttpStatusCode.Unauthorized => "Granola rejected the API key. Generate a new key in Granola.",
                System.Net.HttpStatusCode.Forbidden =>
                    "This Granola key is missing notes access, or the plan does not include API access.",
                _ => $"Granola returned {(int)response.StatusCode}: {text[..Math.Min(200, text.Length)]}"
            };
            throw new GranolaHttpException((int)response.StatusCode, message);
        }
        // A successful body that is not valid JSON makes Parse throw JsonException.
        return JsonDocument.Parse(body);
    }

    /// <summary>
    /// Prefers the detail note, falling back to the list row for title, date and attendees and to
    /// the separately fetched transcript when the note has none.
    /// </summary>
    internal static Meeting BuildMeeting(
        Guid id, JsonElement note, JsonElement listRow, JsonElement? fallback = null)
    {
        var title = Text(note, "title") ?? Text(listRow, "title") ?? "Granola meeting";
        var summary = Text(note, "summary", "summary_markdown", "notes_markdown") ?? "";
        // When neither element has a recognised date, the import time is used.
        var createdAt = NoteDate(note) ?? NoteDate(listRow) ?? DateTimeOffset.UtcNow;
        var attendees = ReadAttendees(note);
        if (attendees.Count == 0) attendees = ReadAttendees(listRow);

        // An array becomes segments, a plain string is used directly as the transcript text, and
        // anything else leaves the transcript empty.
        var transcriptValue = note.TryGetProperty("transcript", out var local) ? local : fallback;
        var segments = transcriptValue is { ValueKind: JsonValueKind.Array } array
            ? ReadSegments(array)
            : new List<TranscriptSegment>();
        var transcript = segments.Count > 0
            ? SpeakerLabeling.Format(segments)
            : transcriptValue is { ValueKind: JsonValueKind.String } text
                ? text.GetString() ?? "" : "";

        // The largest segment end time, or 0 when there are no segments.
        var labeledDuration = segments.Select(segment => segment.EndTime).DefaultIfEmpty().Max();
        var wordCount = transcript.Split(default(char[]), StringSplitOptions.RemoveEmptyEntries).Length;
        // Uses the segment end time when it exceeds 60 seconds, and otherwise estimates at 150
        // words per minute with a 60 second floor: 300 words give 120 s, and 90 words give 36 s,
        // raised to 60.
        var duration = labeledDuration > 60 ? labeledDuration : Math.Max(60, wordCount / 150.0 * 60);

        return new Meeting
        {
            Id = id,
            UserId = LocalMeetingRepository.LocalUserId,
            Title = title,
            Transcript = transcript,
            Summary = summary,
            TimestampedTranscript = segments.Count > 0
                ? JsonSerializer.SerializeToElement(segments, SupabaseClient.JsonOptions) : null,
            Duration = duration,
            Notes = "",
            Source = LocalMeetingRepository.GranolaSource,
            Attendees = attendees.Count > 0
                ? JsonSerializer.SerializeToElement(attendees, SupabaseClient.JsonOptions) : null,
            InsightsStatus = "none",
            CreatedAt = createdAt,
            UpdatedAt = createdAt,
        };
    }

    /// <summary>
    /// Drops items with blank text. An item counts as the local speaker ("Me") when its source is
    /// microphone, read from a speaker object if one exists and otherwise from the item itself.
    /// Other items become "Them" and keep their diarization label. A missing start becomes 0 and a
    /// missing end becomes the start.
    /// </summary>
    private static List<TranscriptSegment> ReadSegments(JsonElement array)
    {
        var result = new List<TranscriptSegment>();
        foreach (var item in array.EnumerateArray())
        {
            var text = Text(item, "text");
            if (string.IsNullOrWhiteSpace(text)) continue;
            var microphone = (item.TryGetProperty("speaker", out var speaker) &&
                              speaker.ValueKind == JsonValueKind.Object
                ? Text(speaker, "source") : Text(item, "source")) == "microphone";
            var start = Number(item, "start_time", "start") ?? 0;
            result.Add(new TranscriptSegment
            {
                Id = Guid.NewGuid(),
                Speaker = microphone ? "Me" : "Them",
                Text = text,
                StartTime = start,
                EndTime = Number(item, "end_time", "end") ?? start,
                SpeakerLabel = microphone ? null : Text(item, "diarization_label"),
            });
        }
        return result;
    }

    /// <summary>
    /// Accepts objects, taking name before email, or bare strings. Blank and other entries are
    /// dropped, and a missing or non-array property yields an empty list.
    /// </summary>
    private static List<string> ReadAttendees(JsonElement source)
    {
        if (!source.TryGetProperty("attendees", out var value) || value.ValueKind != JsonValueKind.Array)
        {
            return new List<string>();
        }
        return value.EnumerateArray()
            .Select(item => item.ValueKind switch
            {
                JsonValueKind.Object => Text(item, "name", "email"),
                JsonValueKind.String => item.GetString(),
                _ => null
            })
            .Where(value => !string.IsNullOrWhiteSpace(value))
            .Cast<string>().ToList();
    }

    /// <summary>
    /// Returns the first listed key that holds a usable number or string, skipping keys with
    /// unusable values. Numbers above 1e12 are read as Unix milliseconds and smaller ones as
    /// seconds, so 1700000000 becomes 1700000000000 ms. Strings are parsed with the invariant
    /// culture and read as UTC when they carry no offset.
    /// </summary>
    internal static DateTimeOffset? NoteDate(JsonElement source)
    {
        foreach (var key in new[]
        {
            "created_at", "createdAt", "date", "started_at", "start_time", "startTime", "meeting_date",
        })
        {
            if (!source.TryGetProperty(key, out var value)) continue;
            if (value.ValueKind == JsonValueKind.Number && value.TryGetDouble(out var number))
            {
                return DateTimeOffset.FromUnixTimeMilliseconds(
                    (long)(number > 1_000_000_000_000 ? number : number * 1000));
            }
            if (value.ValueKind == JsonValueKind.String &&
                DateTimeOffset.TryParse(
                    value.GetString(), CultureInfo.InvariantCulture,
                    DateTimeStyles.AssumeUniversal, out var parsed))
            {
                return parsed;
            }
        }
        return null;
    }

    /// <summary>
    /// Returns the first key whose value is a non-blank string; input that is not an object yields
    /// null instead of throwing.
    /// </summary>
    private static string? Text(JsonElement value, params string[] keys)
    {
        foreach (var key in keys)
        {
            if (value.ValueKind == JsonValueKind.Object && value.TryGetProperty(key, out var property) &&
                property.ValueKind == JsonValueKind.String &&
                !string.IsNullOrWhiteSpace(property.GetString()))
            {
                return property.GetString();
            }
        }
        return null;
    }

    /// <summary>
    /// Returns the first key holding a number readable as a double, or null when none does.
    /// </summary>
    private static double? Number(JsonElement value, params string[] keys)
    {
        foreach (var key in keys)
        {
            if (value.TryGetProperty(key, out var property) && property.ValueKind == JsonValueKind.Number &&
                property.TryGetDouble(out var number))
            {
                return number;
            }
        }
        return null;
    }

    /// <summary>
    /// Imported holds new meetings, and Repaired holds existing meetings whose dates were reset in
    /// place; the two counts cover notes that were skipped or failed.
    /// </summary>
    public sealed class ImportResult
    {
        public List<Meeting> Imported { get; set; } = new();
        public List<Meeting> Repaired { get; } = new();
        public int SkippedExisting { get; set; }
        public int Failed { get; set; }
    }

    /// <summary>
    /// Carries the HTTP status so ImportNoteAsync can filter on 413 and 404 in its exception
    /// filters.
    /// </summary>
    public sealed class GranolaHttpException : LocalAIException
    {
        public GranolaHttpException(int status, string message) : base(message)
        {
            Status = status;
        }

        public int Status { get; }
    }
}
