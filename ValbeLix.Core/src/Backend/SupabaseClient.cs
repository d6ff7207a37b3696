using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using ValbeLix.Core.Config;

namespace ValbeLix.Core.Backend
{
    /// <summary>
    /// The backend the app talks to. Desktop sign-in + PostgREST + Edge Functions + Storage.
    ///
    /// Auth is Supabase's PKCE flow because a desktop app is a public client with no client
    /// secret. The callback is the `valbelix://` protocol.
    ///
    /// Stateless on purpose: no owner user id, no global defaults. The Edge Functions read
    /// `user_id` from the JWT; this client just has to send a live token.
    /// </summary>
    public sealed class SupabaseClient
    {
        // ---------- The store ----------

        // Secret store key for the session blob (JSON).
        private const string SessionStoreKey = "supabase.session";

        // Refresh a little before the access token actually expires.
        private const int RefreshSkewSeconds = 60;

        private readonly HttpClient _http;
        private readonly ISecretStore _secrets;
        private readonly string _url;
        private readonly string _anonKey;

        private SupabaseSession? _session;
        private string? _pendingCodeVerifier; // PKCE verifier held between BuildAuthorizeUrl and ExchangeCodeAsync
        private readonly object _lock = new();
        private readonly SemaphoreSlim _refreshGate = new(1, 1);

        /// <param name="http">Shared HttpClient.</param>
        /// <param name="secretStore">Session store; defaults to a file store.</param>
        /// <param name="url">Supabase project URL, no trailing slash. Default = ValbeLix's.</param>
        /// <param name="anonKey">Project anon (public) JWT. Default = ValbeLix's.</param>
        public SupabaseClient(
            HttpClient http,
            ISecretStore? secretStore = null,
            string? url = null,
            string? anonKey = null)
        {
            _http = http;
            _secrets = secretStore ?? new FileSecretStore(null);
            _url = (url ?? "https://backend.example").TrimEnd('/');
            _anonKey = anonKey ?? "<SUPABASE_ANON_KEY>";
        }

        /// <summary>Raised whenever the signed-in state flips (true = signed in).</summary>
        public event Action<bool>? AuthStateChanged;

        /// <summary>Current session, or null when signed out.</summary>
        public SupabaseSession? Session { get { lock (_lock) return _session; } }

        public bool IsSignedIn => Session != null;

        /// <summary>The account's JWT, if signed in. Null otherwise — the function will 401.</summary>
        public string? CurrentAccessToken => Session?.AccessToken;

        // ---------- Session restore + PKCE authorize/exchange ----------

        /// <summary>
        /// Restores a previously persisted session, if any. Synchronous and local-only
        /// (no refresh here — the access token may already be expired, which
        /// GetValidAccessTokenAsync detects and refreshes transparently on next use).
        /// Fires AuthStateChanged(true) when a session is found.
        /// </summary>
        public bool TryRestoreSession()
        {
            try
            {
                var json = _secrets.Get(SessionStoreKey);
                if (string.IsNullOrEmpty(json)) return false;
                var session = JsonSerializer.Deserialize<SupabaseSession>(json);
                if (session == null || string.IsNullOrEmpty(session.RefreshToken)) return false;
                lock (_lock) { _session = session; }
                AuthStateChanged?.Invoke(true);
                return true;
            }
            catch
            {
                // Corrupt/undecryptable stored session → proceed as signed-out.
                return false;
            }
        }

        /// <summary>
        /// Builds the URL to open in the user's browser to start the PKCE sign-in. Generates and
        /// stores the PKCE code_verifier until ExchangeCodeAsync consumes it.
        /// </summary>
        /// <param name="provider">Supabase auth provider id ("google", "github", …).</param>
        /// <param name="redirectTo">The registered `valbelix://auth/callback`. Supabase
        /// appends `?code=`.</param>
        /// <param name="scopes">OAuth scopes, space-separated.</param>
        /// <param name="queryParams">Extra provider query params. Defaults to access_type=offline,
        /// prompt=consent so the provider issues a refresh token.</param>
        public string BuildAuthorizeUrl(
            string provider = "google",
            string? redirectTo = null,
            string? scopes = null,
            IReadOnlyDictionary<string, string>? queryParams = null)
        {
            var verifier = GenerateCodeVerifier();
            lock (_lock) { _pendingCodeVerifier = verifier; }
            var challenge = ComputeS256Challenge(verifier);

            var sb = new StringBuilder($"{_url}/auth/v1/authorize");
            sb.Append($"?provider={Uri.EscapeDataString(provider)}");
            sb.Append($"&redirect_to={Uri.EscapeDataString(redirectTo ?? ValbeLixConfig.AuthCallbackUrl)}");
            sb.Append($"&scopes={Uri.EscapeDataString(scopes ?? ValbeLixConfig.GoogleCalendarScope)}");
            sb.Append($"&code_challenge={Uri.EscapeDataString(challenge)}");
            sb.Append("&code_challenge_method=s256");
            var extra = queryParams ?? new Dictionary<string, string>
            {
                ["access_type"] = "offline",
                ["prompt"] = "consent",
            };
            foreach (var (k, v) in extra)
                sb.Append($"&{Uri.EscapeDataString(k)}={Uri.EscapeDataString(v)}");
            return sb.ToString();
        }

        /// <summary>
        /// Completes the PKCE flow: trades the `code` from the deep-link callback (plus the verifier
        /// from BuildAuthorizeUrl) for a session at the project's token endpoint, persists it, and
        /// returns it. Throws when nothing's pending (a deep-link fired without BuildAuthorizeUrl).
        /// </summary>
        public async Task<SupabaseSession> ExchangeCodeAsync(string code, CancellationToken ct = default)
        {
            string verifier;
            lock (_lock)
            {
                verifier = _pendingCodeVerifier
                    ?? throw new InvalidOperationException("No pending PKCE verifier — call BuildAuthorizeUrl first.");
            }

            var session = await TokenRequestAsync(
                "pkce",
                new Dictionary<string, string>
                {
                    ["auth_code"] = code,
                    ["code_verifier"] = verifier,
                },
                ct).ConfigureAwait(false);

            lock (_lock) { _pendingCodeVerifier = null; }
            SetSession(session, notify: true);
            return session;
        }

        // ---------- Session ----------

        /// <summary>Exchanges the refresh_token grant for a fresh session and persists it.</summary>
        public async Task<SupabaseSession> RefreshAsync(CancellationToken ct = default)
        {
            var current = Session ?? throw new InvalidOperationException("Not signed in");
            var session = await TokenRequestAsync(
                "refresh_token", new Dictionary<string, string>
                {
                    ["refresh_token"] = current.RefreshToken,
                }, ct).ConfigureAwait(false);
            SetSession(session, notify: false);
            return session;
        }

        /// <summary>
        /// Best-effort access token. Returns null when signed out or when getting a valid token
        /// fails (network down, server error, revoked refresh token). Cancellation still
        /// propagates. Hard refresh failures (400/401/403) clear the session inside
        /// GetValidAccessTokenAsync.
        /// </summary>
        public async Task<string?> TryGetValidAccessTokenAsync(CancellationToken ct = default)
        {
            if (!IsSignedIn) return null;
            try
            {
                return await GetValidAccessTokenAsync(ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                // Caller cancelled — propagate, not a session-health signal.
                throw;
            }
            catch (Exception)
            {
                return null;
            }
        }

        // ---------- Token retrieval with auto-refresh ----------

        public async Task<string> GetValidAccessTokenAsync(CancellationToken ct = default)
        {
            var current = Session ?? throw new InvalidOperationException("Not signed in");
            // Refresh a little early so a request that starts now doesn't land after expiry.
            if (current.ExpiresAt - DateTimeOffset.UtcNow > TimeSpan.FromSeconds(RefreshSkewSeconds))
                return current.AccessToken;

            // Only one refresh may be in flight: concurrent `refresh_token` grants would present
            // the same single-use refresh token. Callers that waited re-check the session below.
            await _refreshGate.WaitAsync(ct).ConfigureAwait(false);
            try
            {
                current = Session ?? throw new InvalidOperationException("Not signed in");
                if (current.ExpiresAt - DateTimeOffset.UtcNow > TimeSpan.FromSeconds(RefreshSkewSeconds))
                    return current.AccessToken;

                try
                {
                    return (await RefreshAsync(ct).ConfigureAwait(false)).AccessToken;
                }
                catch (SupabaseHttpException httpEx)
                    when (httpEx.HttpStatusCode is HttpStatusCode.BadRequest
                                                or HttpStatusCode.Unauthorized
                                                or HttpStatusCode.Forbidden)
                {
                    // Refresh token revoked/expired or session deleted server-side.
                    // Clear the session so IsSignedIn flips and the UI can ask them to sign in again.
                    SignOut();
                    throw;
                }
            }
            finally
            {
                _refreshGate.Release();
            }
        }

        /// <summary>Forgets the session (memory + store).</summary>
        public void SignOut()
        {
            lock (_lock) { _session = null; }
            try { _secrets.Delete(SessionStoreKey); } catch { /* best effort */ }
            AuthStateChanged?.Invoke(false);
        }

        private void SetSession(SupabaseSession session, bool notify)
        {
            lock (_lock) { _session = session; }
            try
            {
                // Strip provider tokens before persisting.
                var safeStored = session with { ProviderToken = null, ProviderRefreshToken = null };
                _secrets.Set(SessionStoreKey, JsonSerializer.Serialize(safeStored));
            }
            catch { /* best effort */ }
            if (notify) AuthStateChanged?.Invoke(true);
        }

        /// <summary>POSTs a JSON body to the `token` endpoint and parses session JSON.</summary>
        private async Task<SupabaseSession> TokenRequestAsync(
            string grantType, Dictionary<string, string> body, CancellationToken ct)
        {
            using var req = new HttpRequestMessage(HttpMethod.Post, $"{_url}/auth/v1/token?grant_type={grantType}");
            req.Headers.TryAddWithoutValidation("apikey", _anonKey);
            req.Content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json");
            using var resp = await _http.SendAsync(req, ct).ConfigureAwait(false);
            var content = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            if (!resp.IsSuccessStatusCode)
                throw new SupabaseHttpException(resp.StatusCode, $"auth token ({grantType}) HTTP {(int)resp.StatusCode}: {Truncate(content)}");
            using var doc = JsonDocument.Parse(content);
            var json = doc.RootElement;
            long expiresAt = json.TryGetProperty("expires_at", out var ea) && ea.ValueKind == JsonValueKind.Number
                ? ea.GetInt64()
                : DateTimeOffset.UtcNow.ToUnixTimeSeconds() +
                    (json.TryGetProperty("expires_in", out var ei) && ei.ValueKind == JsonValueKind.Number ? ei.GetInt64() : 3600);
            var user = json.TryGetProperty("user", out var u) && u.ValueKind == JsonValueKind.Object ? u : default;
            return new SupabaseSession
            {
                AccessToken = Str(json, "access_token") ?? "",
                RefreshToken = Str(json, "refresh_token") ?? "",
                ExpiresAtUnixSeconds = expiresAt,
                UserId = Str(user, "id") ?? "",
                Email = Str(user, "email"),
                FullName = MetaStr(user, "full_name") ?? MetaStr(user, "name"),
                AvatarUrl = MetaStr(user, "avatar_url") ?? MetaStr(user, "picture"),
                ProviderToken = Str(json, "provider_token"),
                ProviderRefreshToken = Str(json, "provider_refresh_token"),
            };
        }

        // PKCE: a random verifier (base64url of 48 bytes = 64 chars) and its
        // S256 challenge (base64url of SHA-256(verifier)). Both unpadded, URL-safe.
        private static string GenerateCodeVerifier() => Base64Url(RandomNumberGenerator.GetBytes(48));
        private static string ComputeS256Challenge(string verifier) =>
            Base64Url(SHA256.HashData(Encoding.ASCII.GetBytes(verifier)));
        private static string Base64Url(byte[] bytes) =>
            Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');

        // ---------- Database (PostgREST) ----------

        /// <summary>
        /// SELECT from `table`. `query` is appended to the table path as is.
        /// </summary>
        public async Task<List<T>> SelectAsync<T>(string table, string query, CancellationToken ct = default)
        {
            using var resp = await SendRestAsync(HttpMethod.Get, table, query, body: null, prefer: null, ct).ConfigureAwait(false);
            return await ReadRowsAsync<T>(resp, ct).ConfigureAwait(false);
        }

        /// <summary>POST one (or an array of) rows; `Prefer: return=representation` returns the inserted rows.</summary>
        public async Task<List<T>> InsertAsync<T>(string table, object row, CancellationToken ct = default)
        {
            using var resp = await SendRestAsync(HttpMethod.Post, table, "", StripNulls(row), "return=representation", ct).ConfigureAwait(false);
            return await ReadRowsAsync<T>(resp, ct).ConfigureAwait(false);
        }

        /// <summary>Insert with no representation.</summary>
        public async Task InsertAsync(string table, object row, CancellationToken ct = default)
        {
            using var _ = await SendRestAsync(HttpMethod.Post, table, "", StripNulls(row), "return=minimal", ct).ConfigureAwait(false);
        }

        // Drops null-valued keys from dictionary rows (single or a list of them) so they are
        // omitted from the request body. Any other row object is passed through unchanged.
        private static object? StripNulls(object? row)
        {
            switch (row)
            {
                case IReadOnlyDictionary<string, object?> map:
                    return map.Where(kv => kv.Value != null).ToDictionary(kv => kv.Key, kv => kv.Value);
                case IEnumerable<IReadOnlyDictionary<string, object?>> maps:
                    return maps.Select(r => (object)r.Where(kv => kv.Value != null)
                                                     .ToDictionary(kv => kv.Key, kv => kv.Value)).ToList();
                default:
                    return row;
            }
        }

        /// <summary>
        /// PATCH rows matching the PostgREST filter in `filterQuery`.
        /// </summary>
        public async Task<List<T>> UpdateAsync<T>(string table, string filterQuery, object patch, CancellationToken ct = default)
        {
            using var resp = await SendRestAsync(HttpMethod.Patch, table, filterQuery, patch, "return=representation", ct).ConfigureAwait(false);
            return await ReadRowsAsync<T>(resp, ct).ConfigureAwait(false);
        }

        public async Task UpdateAsync(string table, string filterQuery, object patch, CancellationToken ct = default)
        {
            using var _ = await SendRestAsync(HttpMethod.Patch, table, filterQuery, patch, "return=minimal", ct).ConfigureAwait(false);
        }

        /// <summary>UPSERT rows. `onConflict` is the column set forming the uniqueness constraint.</summary>
        public async Task UpsertAsync(string table, object rows, string? onConflict = null, bool ignoreDuplicates = false, CancellationToken ct = default)
        {
            var query = onConflict == null ? "" : "?on_conflict=" + Uri.EscapeDataString(onConflict);
            var prefer = ignoreDuplicates ? "resolution=ignore-duplicates,return=minimal" : "resolution=merge-duplicates,return=minimal";
            using var _ = await SendRestAsync(HttpMethod.Post, table, query, StripNulls(rows), prefer, ct).ConfigureAwait(false);
        }

        public async Task DeleteAsync(string table, string filterQuery, CancellationToken ct = default)
        {
            using var _ = await SendRestAsync(HttpMethod.Delete, table, filterQuery, body: null, prefer: null, ct).ConfigureAwait(false);
        }

        private async Task<HttpResponseMessage> SendRestAsync(
            HttpMethod method, string table, string query, object? body, string? prefer, CancellationToken ct)
        {
            using var req = new HttpRequestMessage(method, $"{_url}/rest/v1/{table}{query}");
            await AddAuthHeadersAsync(req, ct).ConfigureAwait(false);
            if (prefer != null) req.Headers.TryAddWithoutValidation("Prefer", prefer);
            if (body != null)
                req.Content = new StringContent(JsonSerializer.Serialize(body, body.GetType(), JsonOptions), Encoding.UTF8, "application/json");
            var resp = await _http.SendAsync(req, ct).ConfigureAwait(false);
            if (!resp.IsSuccessStatusCode)
            {
                var err = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
                var status = resp.StatusCode;
                resp.Dispose();
                throw new SupabaseHttpException(status, $"{method} {table}{query} HTTP {(int)status}: {Truncate(err)}");
            }
            return resp;
        }

        private static async Task<List<T>> ReadRowsAsync<T>(HttpResponseMessage resp, CancellationToken ct)
        {
            var content = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            if (string.IsNullOrWhiteSpace(content)) return new List<T>();
            return JsonSerializer.Deserialize<List<T>>(content, JsonOptions) ?? new List<T>();
        }

        // ---------- Edge Functions ----------

        /// <summary>
        /// Invokes a Supabase Edge Function by name with user JWT auth.
        /// </summary>
        public async Task<TResp> InvokeAsync<TReq, TResp>(string name, TReq body, CancellationToken ct = default)
        {
            using var req = new HttpRequestMessage(HttpMethod.Post, $"{_url}/functions/v1/{name}");
            await AddAuthHeadersAsync(req, ct).ConfigureAwait(false);
            req.Content = new StringContent(JsonSerializer.Serialize(body, JsonOptions), Encoding.UTF8, "application/json");
            using var resp = await _http.SendAsync(req, ct).ConfigureAwait(false);
            var content = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            if (!resp.IsSuccessStatusCode)
                throw new SupabaseHttpException(resp.StatusCode, $"{name} HTTP {(int)resp.StatusCode}: {Truncate(content)}", content);
            if (typeof(TResp) == typeof(JsonElement))
            {
                using var doc = JsonDocument.Parse(string.IsNullOrWhiteSpace(content) ? "{}" : content);
                return (TResp)(object)doc.RootElement.Clone();
            }
            if (string.IsNullOrWhiteSpace(content)) return default!;
            return JsonSerializer.Deserialize<TResp>(content, JsonOptions)!;
        }

        /// <summary>Invokes a function whose response we don't need to parse.</summary>
        public Task InvokeAsync<TReq>(string name, TReq body, CancellationToken ct = default)
            => InvokeAsync<TReq, JsonElement>(name, body, ct);

        // Long-running calls use a client with no timeout of its own; the per-call timeout comes
        // from the linked CancellationTokenSource in InvokeLongAsync.
        private static readonly HttpClient LongUploadHttp = new() { Timeout = Timeout.InfiniteTimeSpan };

        /// <summary>
        /// InvokeLongAsync for fire-and-forget uploads: absorbs a success response whose body
        /// can't be parsed as JSON.
        /// </summary>
        public async Task InvokeLongUploadAsync<TReq>(string name, TReq body, TimeSpan timeout,
            CancellationToken ct = default)
        {
            try { _ = await InvokeLongAsync(name, body, timeout, ct).ConfigureAwait(false); }
            catch (JsonException) { /* fire-and-forget: ignore an unparseable success body */ }
        }

        /// <summary>
        /// Invokes an Edge Function with a caller-chosen timeout, returning the raw JSON body.
        /// </summary>
        public async Task<JsonElement> InvokeLongAsync<TReq>(string name, TReq body, TimeSpan timeout,
            CancellationToken ct = default)
        {
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            cts.CancelAfter(timeout);
            using var req = new HttpRequestMessage(HttpMethod.Post, $"{_url}/functions/v1/{name}");
            await AddAuthHeadersAsync(req, cts.Token).ConfigureAwait(false);
            req.Content = new StringContent(JsonSerializer.Serialize(body, JsonOptions), Encoding.UTF8, "application/json");
            using var resp = await LongUploadHttp.SendAsync(req, cts.Token).ConfigureAwait(false);
            var content = await resp.Content.ReadAsStringAsync(cts.Token).ConfigureAwait(false);
            if (!resp.IsSuccessStatusCode)
                throw new SupabaseHttpException(resp.StatusCode, $"{name} HTTP {(int)resp.StatusCode}: {Truncate(content)}", content);
            using var doc = JsonDocument.Parse(string.IsNullOrWhiteSpace(content) ? "{}" : content);
            return doc.RootElement.Clone();
        }

        // ---------- Storage ----------

        /// <summary>Uploads bytes to a Supabase Storage bucket at `path` (uses the user's JWT).</summary>
        public async Task UploadAsync(string bucket, string path, byte[] bytes, string contentType, CancellationToken ct = default)
        {
            using var req = new HttpRequestMessage(HttpMethod.Post, $"{_url}/storage/v1/object/{bucket}/{path.TrimStart('/')}");
            await AddAuthHeadersAsync(req, ct).ConfigureAwait(false);
            req.Content = new ByteArrayContent(bytes);
            req.Content.Headers.TryAddWithoutValidation("Content-Type", contentType);
            using var resp = await _http.SendAsync(req, ct).ConfigureAwait(false);
            if (!resp.IsSuccessStatusCode)
            {
                var err = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
                throw new SupabaseHttpException(resp.StatusCode, $"upload {bucket}/{path} HTTP {(int)resp.StatusCode}: {Truncate(err)}");
            }
        }

        // ---------- Internals ----------

        public static readonly JsonSerializerOptions JsonOptions = new()
        {
            DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        };

        /// <summary>
        /// Adds the apikey + Authorization headers. Signed in → the user's (auto-refreshed)
        /// access token. Signed out → the anon key.
        /// </summary>
        private async Task AddAuthHeadersAsync(HttpRequestMessage req, CancellationToken ct)
        {
            req.Headers.TryAddWithoutValidation("apikey", _anonKey);
            var token = IsSignedIn ? await GetValidAccessTokenAsync(ct).ConfigureAwait(false) : _anonKey;
            req.Headers.TryAddWithoutValidation("Authorization", $"Bearer {token}");
        }

        private static string? Str(JsonElement el, string name) =>
            el.ValueKind == JsonValueKind.Object &&
            el.TryGetProperty(name, out var v) &&
            v.ValueKind == JsonValueKind.String ? v.GetString() : null;

        /// <summary>Display names and avatars live under user_metadata.</summary>
        private static string? MetaStr(JsonElement user, string name)
        {
            if (user.ValueKind != JsonValueKind.Object) return null;
            if (!user.TryGetProperty("user_metadata", out var meta) || meta.ValueKind != JsonValueKind.Object) return null;
            return meta.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
        }

        private static string Truncate(string s) => s.Length > 2048 ? s.Substring(0, 2048) : s;
    }
}
