using System;
using System.Net;
using System.Net.Http;
using System.Text.Json;

namespace ValbeLix.Core.Backend;

/// <summary>
/// Thrown by the SupabaseClient when a REST / Functions / Auth call
/// returns a non-success HTTP status. Carries the response body so callers
/// can decide which failures are recoverable.
/// </summary>
public sealed class SupabaseHttpException : HttpRequestException
{
    public SupabaseHttpException(HttpStatusCode statusCode, string message, string? responseBody = null)
        : base(message)
    {
        HttpStatusCode = statusCode;
        ResponseBody = responseBody;
    }

    public HttpStatusCode HttpStatusCode { get; }
    public string? ResponseBody { get; }

    /// <summary>
    /// Parsed `{ "error": "..." }` from the response body, if present.
    /// Returns null when the body isn't JSON or has no `error` key.
    /// </summary>
    public string? ErrorCode
    {
        get
        {
            // Empty or whitespace bodies skip parsing, which would otherwise throw.
            if (string.IsNullOrWhiteSpace(ResponseBody)) return null;
            try
            {
                // Parsed anew on each read.
                using var doc = JsonDocument.Parse(ResponseBody);
                // Only a top-level object whose error value is a string counts; any other shape
                // yields null.
                if (doc.RootElement.ValueKind == JsonValueKind.Object &&
                    doc.RootElement.TryGetProperty("error", out var e) &&
                    e.ValueKind == JsonValueKind.String)
                {
                    return e.GetString();
                }
                return null;
            }
            catch (JsonException)
            {
                // Malformed JSON means no code, so reading this property does not throw.
                return null;
            }
        }
    }
}
