// Roleplay call bridge: asks the LiveKit token endpoint for a room's server URL and token.
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using ValbeLix.Core.Backend;
using ValbeLix.Core.Config;

namespace ValbeLix.Core.Services;

public sealed class RoleplayService
{
    private readonly HttpClient _http;
    private readonly SupabaseClient _client;
    private readonly string _baseUrl;

    public RoleplayService(HttpClient http, SupabaseClient client, string? baseUrl = null)
    {
        _http = http;
        _client = client;
        _baseUrl = baseUrl ?? ValbeLixConfig.LiveKitTokenEndpoint;
    }

    /// <summary>
    /// POSTs the room name, the user's identity and the roleplay prompt (as the agent's metadata)
    /// in the LiveKit token-endpoint form, with the user's access token. Throws when signed out,
    /// on a refused request, or when the reply lacks either value.
    /// </summary>
    public async Task<(string ServerUrl, string Token)> GetTokenAsync(string roomName, string prompt, CancellationToken ct = default)
    {
        var accessToken = await _client.GetValidAccessTokenAsync(ct).ConfigureAwait(false);
        var body = new Dictionary<string, object?>
        {
            ["room_name"] = roomName,
            ["participant_identity"] = _client.Session?.UserId,
            ["participant_name"] = _client.Session?.FullName,
            ["room_config"] = new { agents = new[] { new { metadata = prompt } } },
        };
        using var req = new HttpRequestMessage(HttpMethod.Post, _baseUrl);
        req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
        req.Content = new StringContent(JsonSerializer.Serialize(body, SupabaseClient.JsonOptions), Encoding.UTF8, "application/json");
        using var resp = await _http.SendAsync(req, ct).ConfigureAwait(false);
        var content = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
        if (!resp.IsSuccessStatusCode)
            throw new SupabaseHttpException(resp.StatusCode, $"roleplay token HTTP {(int)resp.StatusCode}", content);
        using var doc = JsonDocument.Parse(string.IsNullOrWhiteSpace(content) ? "{}" : content);
        var url = Str(doc.RootElement, "server_url");
        var token = Str(doc.RootElement, "participant_token");
        if (string.IsNullOrEmpty(url) || string.IsNullOrEmpty(token))
            throw new InvalidOperationException("The roleplay token endpoint returned no server URL or token.");
        return (url, token);
    }

    private static string? Str(JsonElement el, string name) =>
        el.ValueKind == JsonValueKind.Object &&
        el.TryGetProperty(name, out var v) &&
        v.ValueKind == JsonValueKind.String ? v.GetString() : null;
}
