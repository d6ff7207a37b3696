using System.Net.Http.Json;
using System.Text.Json;
using ValbeLix.Core.Config;

namespace ValbeLix.Core.Backend;

/// <summary>
/// Reads the <c>chat-message</c> edge function's SSE stream as an
/// <see cref="IAsyncEnumerable{T}"/> of <see cref="ChatStreamEvent"/>.
///
/// Wire format:
/// <code>
/// event: message
/// data: {...}
///
/// </code>
/// An empty line ends an event. A new <c>event:</c> line also flushes a
/// pending event that already has data. An event without an <c>event:</c>
/// line is named <c>message</c>. Multiple <c>data:</c> lines are
/// concatenated with <c>\n</c> before parsing.
/// </summary>
public sealed class SseChatClient
{
    private readonly HttpClient http;
    private readonly Func<CancellationToken, Task<string?>> accessTokenProvider;

    public SseChatClient(HttpClient http, Func<CancellationToken, Task<string?>> accessTokenProvider)
    {
        this.http = http;
        this.accessTokenProvider = accessTokenProvider;
    }

    /// <summary>
    /// Stream a chat exchange and yield events as they arrive.
    /// </summary>
    public async IAsyncEnumerable<ChatStreamEvent> StreamMessageAsync(
        string message,
        string timezone,
        Guid? conversationId,
        Guid? playbookId,
        [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken ct = default)
    {
        // A null token throws here, before any request is built, so nothing is sent without a
        // bearer token.
        var token = await accessTokenProvider(ct).ConfigureAwait(false)
            ?? throw new InvalidOperationException("Not authenticated");

        var url = $"{ValbeLixConfig.FunctionsBaseUrl}/chat-message";
        using var req = new HttpRequestMessage(HttpMethod.Post, url);
        req.Headers.TryAddWithoutValidation("Authorization", $"Bearer {token}");
        req.Headers.TryAddWithoutValidation("apikey", ValbeLixConfig.SupabaseAnonKey);
        req.Headers.Accept.Add(new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("text/event-stream"));
        // Ask for an unencoded response so the line reader sees plain SSE text.
        req.Headers.AcceptEncoding.Clear();
        req.Headers.AcceptEncoding.Add(
            new System.Net.Http.Headers.StringWithQualityHeaderValue("identity"));

        var body = new Dictionary<string, object?>
        {
            ["message"] = message,
            ["timezone"] = timezone
        };
        // Absent ids are left out of the body rather than sent as null; present ids go as Guid
        // strings.
        if (conversationId is { } cid) body["conversation_id"] = cid.ToString();
        if (playbookId is { } pid) body["playbook_id"] = pid.ToString();
        req.Content = JsonContent.Create(body);

        using var streamCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // 5-minute overall read budget per request.
        streamCts.CancelAfter(TimeSpan.FromSeconds(300));

        // ResponseHeadersRead returns once headers arrive, so events can be yielded while the body
        // is still streaming instead of after it completes.
        using var resp = await http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, streamCts.Token)
                                    .ConfigureAwait(false);
        if (!resp.IsSuccessStatusCode)
        {
            var errBody = await resp.Content.ReadAsStringAsync(streamCts.Token).ConfigureAwait(false);
            // The error text keeps at most 4096 characters; a 10000-character body is cut to its
            // first 4096.
            throw new HttpRequestException($"chat-message HTTP {(int)resp.StatusCode}: {errBody[..Math.Min(errBody.Length, 4096)]}");
        }

        await using var stream = await resp.Content.ReadAsStreamAsync(streamCts.Token).ConfigureAwait(false);
        using var reader = new StreamReader(stream);
        // This single scratch value serves the whole stream; TryParse takes it by ref so its reset
        // sticks to this local copy of the struct.
        var current = new EventScratch { eventName = null, dataLines = new List<string>() };

        while (true)
        {
            string? line = await reader.ReadLineAsync(streamCts.Token).ConfigureAwait(false);
            if (line is null) break;
            if (line.Length == 0)
            {
                // Empty line: dispatch whatever we've accumulated.
                var ev = TryParse(ref current);
                if (ev is not null)
                {
                    yield return ev;
                }
                continue;
            }
            if (line.StartsWith("event:", StringComparison.Ordinal))
            {
                // Flush any previously-parsed event before starting a new one.
                if (current.dataLines.Count > 0)
                {
                    var prev = TryParse(ref current);
                    if (prev is not null)
                    {
                        yield return prev;
                    }
                }
                // "event:" is 6 characters, so "event: done" gives "done".
                current.eventName = line[6..].Trim();
            }
            else if (line.StartsWith("data:", StringComparison.Ordinal))
            {
                // "data:" is 5 characters and all leading whitespace is dropped, so "data:   {}"
                // gives "{}".
                current.dataLines.Add(line[5..].TrimStart());
            }
            // Other lines (`id:`, `retry:`, comments) are ignored.
        }
        // Final flush if the server closed without a trailing empty line.
        var last = TryParse(ref current);
        if (last is not null)
        {
            yield return last;
        }
    }

    private static ChatStreamEvent? TryParse(ref EventScratch scratch)
    {
        // A blank line with nothing pending yields no event.
        if (scratch.eventName is null && scratch.dataLines.Count == 0) return null;
        var name = scratch.eventName ?? "message";
        var data = string.Join("\n", scratch.dataLines);
        // Reset happens before parsing so a failed payload is still discarded and never leaks into
        // the next event.
        scratch.eventName = null;
        scratch.dataLines.Clear();
        // An event line with no data produces nothing.
        if (data.Length == 0) return null;
        try
        {
            using var doc = JsonDocument.Parse(data);
            // Clone detaches the root from the document, which is disposed when this block exits.
            return new ChatStreamEvent(name, doc.RootElement.Clone());
        }
        catch (JsonException)
        {
            // Malformed JSON drops only this event; reading continues with the next line.
            return null;
        }
    }

    [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Auto)]
    private struct EventScratch
    {
        public string? eventName;
        public List<string> dataLines;
    }
}
