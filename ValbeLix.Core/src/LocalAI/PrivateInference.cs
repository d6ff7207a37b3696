/*
 * Sends a prompt to the provider that BYOKSettings currently selects and returns the reply text,
 * either all at once or piece by piece. GenerateAsync and GenerateStreamingAsync both lead into
 * RunAsync, which checks setup and sends the ChatGPT plan to ChatGPTPlanEngine. For every other
 * provider, BuildRequest shapes a provider-specific POST, which goes out through the shared _http
 * client. Text knows where each of the three API families puts its answer, both in a whole JSON
 * reply and in one server-sent event. Failures other than caller cancellation are passed to
 * ErrorReporter under the operation name as LocalAIException and then rethrown.
 */
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using ValbeLix.Core.Diagnostics;

namespace ValbeLix.Core.LocalAI;

/// <summary>
/// Every private-mode prompt goes through here to the provider chosen in BYOKSettings, over that
/// provider's own HTTP API with the user's key: chat completions for OpenAI, Grok, OpenRouter and
/// a custom OpenAI-compatible server (such as llama-server), the messages API for Anthropic and
/// generateContent for Gemini. The ChatGPT plan runs through the Codex CLI instead.
/// </summary>
public static class PrivateInference
{
    /// <summary>
    /// Every call shares this client; Configure replaces it, and all later requests then use the
    /// replacement.
    /// </summary>
    private static HttpClient _http = new();

    public static void Configure(HttpClient http) => _http = http;

    /// <summary>
    /// Reads the provider at the moment of the call; RunAsync reads it again when a request
    /// actually starts.
    /// </summary>
    public static bool IsReady => BYOKSettings.IsConfigured(BYOKSettings.Provider);

    /// <summary>
    /// Passes a null onPiece, so RunAsync buffers the whole body and parses it once; only this
    /// overload can turn on web search, since the streaming one always passes false.
    /// </summary>
    public static Task<string> GenerateAsync(string instructions, string input, int maxOutputTokens, float temperature,
        bool usesWebSearch, CancellationToken ct, string operation) =>
        RunAsync(instructions, input, null, maxOutputTokens, temperature, usesWebSearch, ct, operation);

    /// <summary>Hands each piece of text to onPiece as it arrives and returns the whole text.</summary>
    public static Task<string> GenerateStreamingAsync(string instructions, string input, Action<string> onPiece,
        int maxOutputTokens, float temperature, CancellationToken ct, string operation) =>
        RunAsync(instructions, input, onPiece, maxOutputTokens, temperature, false, ct, operation);

    /// <summary>
    /// Three request and response shapes; OpenAI, Grok, OpenRouter and the custom server all share
    /// ChatCompletions.
    /// </summary>
    private enum Family { ChatCompletions, Anthropic, Gemini }

    /// <summary>
    /// onPiece picks the mode: null means one buffered JSON reply, and non-null means a streamed
    /// request whose pieces go to the callback and are also joined into the return value.
    /// </summary>
    private static async Task<string> RunAsync(string instructions, string input, Action<string>? onPiece,
        int maxOutputTokens, float temperature, bool usesWebSearch, CancellationToken ct, string operation)
    {
        // The provider is read once, so the setup check, display name, family and request all
        // agree even if the setting changes during the call.
        var provider = BYOKSettings.Provider;
        var name = BYOKSettings.DisplayName(provider);
        try
        {
            // Thrown inside the try so that it is reported the same way as any other
            // LocalAIException.
            if (!BYOKSettings.IsConfigured(provider))
                throw new LocalAIException(name + " is not set up. Finish its setup in Settings under Models & AI.");
            if (provider == BYOKProvider.ChatGPTPlan)
            {
                // The CLI yields only a final message, so a streaming caller gets it as a single
                // piece.
                var answer = await ChatGPTPlanEngine.GenerateAsync(instructions, input, ct).ConfigureAwait(false);
                onPiece?.Invoke(answer);
                return answer;
            }

            var family = provider switch
            {
                BYOKProvider.Anthropic => Family.Anthropic,
                BYOKProvider.Gemini => Family.Gemini,
                _ => Family.ChatCompletions,
            };
            // stream mirrors whether a callback exists, so the server is asked for events only
            // when the code below reads them line by line.
            using var request = BuildRequest(provider, family, instructions, input, maxOutputTokens, temperature,
                usesWebSearch, stream: onPiece is not null);
            // ResponseHeadersRead returns once the headers arrive, so streamed chunks can be read
            // as they come; without a callback the whole body is buffered first.
            using var response = await _http.SendAsync(request,
                onPiece is null ? HttpCompletionOption.ResponseContentRead : HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
            {
                // An error reply is read whole even in streaming mode, because it is one JSON
                // document and not a stream of events.
                var body = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
                // Example: a 401 with {"error":{"message":"Invalid key"}} becomes "<name> returned
                // 401: Invalid key".
                throw new LocalAIException($"{name} returned {(int)response.StatusCode}: {ErrorMessage(body)}");
            }
            if (onPiece is null)
            {
                // A body that is not valid JSON throws JsonException here, and the general catch
                // below wraps it.
                using var document = JsonDocument.Parse(await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false));
                return Text(family, document.RootElement, stream: false);
            }

            // Server-sent events: each "data:" line holds one JSON chunk; other lines are framing.
            var whole = new StringBuilder();
            using var reader = new StreamReader(await response.Content.ReadAsStreamAsync(ct).ConfigureAwait(false));
            // ReadLineAsync returns null when the server closes the stream, which ends the loop
            // for streams that send no end marker.
            while (await reader.ReadLineAsync(ct).ConfigureAwait(false) is { } line)
            {
                // Blank separators and event: or id: lines carry no text, so they are skipped.
                if (!line.StartsWith("data:", StringComparison.Ordinal)) continue;
                // Example: "data: {…}" keeps the JSON after the five-character prefix, with
                // surrounding spaces removed.
                var data = line[5..].Trim();
                // Chat-completions streams end with this sentinel, which stops reading before the
                // connection closes.
                if (data == "[DONE]") break;
                if (data.Length == 0) continue;
                using var chunk = JsonDocument.Parse(data);
                // A mid-stream failure arrives as a chunk with an error property, even though the
                // HTTP status was already a success.
                if (chunk.RootElement.TryGetProperty("error", out _))
                    throw new LocalAIException($"{name} stopped with an error: {ErrorMessage(data)}");
                var piece = Text(family, chunk.RootElement, stream: true);
                // Chunks that carry no text, such as role headers or start and stop events, give
                // an empty piece and are not passed on.
                if (piece.Length == 0) continue;
                whole.Append(piece);
                onPiece(piece);
            }
            return whole.ToString();
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch (LocalAIException ex)
        {
            // Setup, status and mid-stream errors land here and are rethrown unchanged after
            // reporting.
            ErrorReporter.Capture(ex, "PrivateInference." + operation);
            throw;
        }
        catch (Exception ex)
        {
            // Network, parse and other failures are wrapped, with the original kept as
            // InnerException, so everything but caller cancellation leaves as LocalAIException.
            var wrapped = new LocalAIException($"{name} could not complete the request: {ex.Message}", ex);
            ErrorReporter.Capture(wrapped, "PrivateInference." + operation);
            throw wrapped;
        }
    }

    private static HttpRequestMessage BuildRequest(BYOKProvider provider, Family family, string instructions, string input,
        int maxOutputTokens, float temperature, bool usesWebSearch, bool stream)
    {
        // Model and key are read from BYOKSettings each time a request is built, so a settings
        // change takes effect on the next call.
        var model = BYOKSettings.EffectiveModel(provider);
        var key = BYOKSettings.ApiKey(provider);
        HttpRequestMessage request;
        JsonObject body;
        switch (family)
        {
            // The key and the API version go in headers, and the instructions go in the top-level
            // system field instead of a message.
            case Family.Anthropic:
                request = new HttpRequestMessage(HttpMethod.Post, "https://api.anthropic.com/v1/messages");
                request.Headers.Add("x-api-key", key);
                request.Headers.Add("anthropic-version", "2023-06-01");
                body = new JsonObject
                {
                    ["model"] = model, ["max_tokens"] = maxOutputTokens, ["temperature"] = temperature,
                    ["system"] = instructions,
                    ["messages"] = new JsonArray(new JsonObject { ["role"] = "user", ["content"] = input }),
                };
                // Adds web search as a server tool, limited to five uses per request.
                if (usesWebSearch)
                    body["tools"] = new JsonArray(new JsonObject { ["type"] = "web_search_20250305", ["name"] = "web_search", ["max_uses"] = 5 });
                if (stream) body["stream"] = true;
                break;
            // The model is escaped into the URL path; streaming switches to the SSE method, so the
            // same data: line loop in RunAsync can read Gemini chunks.
            case Family.Gemini:
                request = new HttpRequestMessage(HttpMethod.Post,
                    $"https://generativelanguage.googleapis.com/v1beta/models/{Uri.EscapeDataString(model)}:" +
                    (stream ? "streamGenerateContent?alt=sse" : "generateContent"));
                request.Headers.Add("x-goog-api-key", key);
                body = new JsonObject
                {
                    ["systemInstruction"] = new JsonObject { ["parts"] = new JsonArray(new JsonObject { ["text"] = instructions }) },
                    ["contents"] = new JsonArray(new JsonObject
                    {
                        ["role"] = "user", ["parts"] = new JsonArray(new JsonObject { ["text"] = input }),
                    }),
                    ["generationConfig"] = new JsonObject { ["maxOutputTokens"] = maxOutputTokens, ["temperature"] = temperature },
                };
                // No stream flag is set for Gemini, because the URL already chooses streaming.
                if (usesWebSearch) body["tools"] = new JsonArray(new JsonObject { ["google_search"] = new JsonObject() });
                break;
            default:
                // Any provider not listed here posts to the custom endpoint from settings.
                var endpoint = provider switch
                {
                    BYOKProvider.OpenAI => new Uri("https://api.openai.com/v1/chat/completions"),
                    BYOKProvider.Grok => new Uri("https://api.x.ai/v1/chat/completions"),
                    BYOKProvider.OpenRouter => new Uri("https://openrouter.ai/api/v1/chat/completions"),
                    _ => BYOKSettings.CustomEndpoint!,
                };
                request = new HttpRequestMessage(HttpMethod.Post, endpoint);
                // A custom server's key is optional.
                if (key is not null) request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", key);
                body = new JsonObject
                {
                    ["model"] = model,
                    ["messages"] = new JsonArray(
                        new JsonObject { ["role"] = "system", ["content"] = instructions },
                        new JsonObject { ["role"] = "user", ["content"] = input }),
                    ["temperature"] = temperature,
                    // OpenAI and xAI take max_completion_tokens; OpenRouter and llama-server read max_tokens.
                    [provider is BYOKProvider.OpenAI or BYOKProvider.Grok ? "max_completion_tokens" : "max_tokens"] = maxOutputTokens,
                };
                // Of these, only OpenRouter offers web search on chat completions (its web plugin).
                if (usesWebSearch && provider == BYOKProvider.OpenRouter)
                    body["plugins"] = new JsonArray(new JsonObject { ["id"] = "web" });
                if (stream) body["stream"] = true;
                break;
        }
        // The body is serialized only here, after every branch has finished adding optional
        // fields.
        request.Content = new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json");
        return request;
    }

    /// <summary>The text of a whole reply, or of one streamed chunk.</summary>
    private static string Text(Family family, JsonElement root, bool stream)
    {
        var text = new StringBuilder();
        switch (family)
        {
            // Streamed Anthropic text comes only from content_block_delta events whose delta is a
            // text_delta; all other events give an empty string.
            case Family.Anthropic when stream:
                if (Str(root, "type") == "content_block_delta" && root.TryGetProperty("delta", out var delta) && Str(delta, "type") == "text_delta")
                    text.Append(Str(delta, "text"));
                break;
            case Family.Anthropic:
                // With web search the content also holds tool-use and search-result blocks.
                if (root.TryGetProperty("content", out var blocks) && blocks.ValueKind == JsonValueKind.Array)
                    foreach (var block in blocks.EnumerateArray())
                        if (Str(block, "type") == "text") text.Append(Str(block, "text"));
                break;
            case Family.Gemini:
                // Only the first candidate is read, and its non-thought parts are joined in order.
                if (root.TryGetProperty("candidates", out var candidates) && candidates.ValueKind == JsonValueKind.Array &&
                    candidates.GetArrayLength() > 0 && candidates[0].TryGetProperty("content", out var content) &&
                    content.TryGetProperty("parts", out var parts) && parts.ValueKind == JsonValueKind.Array)
                    foreach (var part in parts.EnumerateArray())
                        // Thought summaries are not part of the answer.
                        if (!(part.TryGetProperty("thought", out var thought) && thought.ValueKind == JsonValueKind.True))
                            text.Append(Str(part, "text"));
                break;
            default:
                // Stream chunks hold text under delta and whole replies under message; only the
                // first choice is read, and a null or missing content appends nothing.
                if (root.TryGetProperty("choices", out var choices) && choices.ValueKind == JsonValueKind.Array &&
                    choices.GetArrayLength() > 0 && choices[0].TryGetProperty(stream ? "delta" : "message", out var message))
                    text.Append(Str(message, "content"));
                break;
        }
        return text.ToString();
    }

    /// <summary>The provider's own error message ({"error":{"message":…}} in all three APIs), else the raw body.</summary>
    private static string ErrorMessage(string body)
    {
        try
        {
            using var document = JsonDocument.Parse(body);
            // Handles both {"error":"text"} and {"error":{"message":"text"}}; an error object with
            // an empty or missing message falls through to the raw body.
            if (document.RootElement.ValueKind == JsonValueKind.Object && document.RootElement.TryGetProperty("error", out var error))
            {
                if (error.ValueKind == JsonValueKind.String) return error.GetString()!;
                if (Str(error, "message") is { Length: > 0 } message) return message;
            }
        }
        catch (JsonException) { }
        // Non-JSON bodies also reach this point. Example: a 1,000-character HTML page is cut to
        // its first 300 characters, and an empty body becomes "no details".
        body = body.Trim();
        return body.Length == 0 ? "no details" : body[..Math.Min(300, body.Length)];
    }

    /// <summary>
    /// Returns null instead of throwing when the element is not an object, or the property is
    /// missing or not a string, so callers can probe any shape.
    /// </summary>
    private static string? Str(JsonElement element, string property) =>
        element.ValueKind == JsonValueKind.Object && element.TryGetProperty(property, out var value) && value.ValueKind == JsonValueKind.String
            ? value.GetString() : null;
}
