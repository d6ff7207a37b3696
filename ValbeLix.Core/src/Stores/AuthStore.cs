using System.Threading;
using ValbeLix.Core.Backend;
using ValbeLix.Core.Diagnostics;

namespace ValbeLix.Core.Stores;

/// <summary>Session state plus the Google sign-in orchestration. Provider tokens
/// (the Google access/refresh pair) are persisted into
/// <c>user_google_tokens</c> for the server-side sync jobs.</summary>
public sealed class AuthStore
{
    private readonly SupabaseClient _client;

    public AuthStore(SupabaseClient client)
    {
        _client = client;
        // Relays the client's event so views subscribe here rather than to the client.
        _client.AuthStateChanged += signedIn => AuthStateChanged?.Invoke(signedIn);
    }

    public event Action<bool>? AuthStateChanged;

    public bool IsAuthenticated => _client.IsSignedIn;
    public SupabaseSession? Session => _client.Session;
    public string? UserId => _client.Session?.UserId;
    public string? Email => _client.Session?.Email;
    /// <summary>The signed-in user's real name from the session, or null when
    /// there is none.</summary>
    public string? FullName => _client.Session?.FullName;
    /// <summary>The signed-in user's profile photo URL from the session, or
    /// null when there is none.</summary>
    public string? AvatarUrl => _client.Session?.AvatarUrl;

    public bool TryRestoreSession() => _client.TryRestoreSession();

    public string BeginSignIn() => _client.BuildAuthorizeUrl("google", null, null, null);

    public async Task CompleteSignInAsync(Uri callbackUri, CancellationToken ct = default)
    {
        var code = ParseQueryValue(callbackUri, "code")
            ?? throw new InvalidOperationException($"No code in auth callback: {callbackUri}");
        var session = await _client.ExchangeCodeAsync(code, ct).ConfigureAwait(false);
        // StoreProviderTokensAsync swallows its own errors, so a failed token save never fails the
        // sign-in itself.
        await StoreProviderTokensAsync(session, ct).ConfigureAwait(false);
    }

    public async Task StoreProviderTokensAsync(SupabaseSession session, CancellationToken ct = default)
    {
        // No provider token means nothing to store, so no row is written.
        if (string.IsNullOrEmpty(session.ProviderToken)) return;
        try
        {
            var body = new Dictionary<string, object?>
            {
                ["user_id"] = session.UserId,
                ["provider_access_token"] = session.ProviderToken,
            };
            // Left out of the body when absent rather than sent as null, so this upsert doesn't
            // write the column.
            if (!string.IsNullOrEmpty(session.ProviderRefreshToken))
                body["provider_refresh_token"] = session.ProviderRefreshToken;
            // Keyed on user_id, so each user keeps one row and later sign-ins update it.
            await _client.UpsertAsync("user_google_tokens", new[] { body }, "user_id", false, ct).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            ErrorReporter.Capture(ex, "AuthStore.StoreProviderTokensAsync");
        }
    }

    /// <summary>Clears the in-memory session and persisted tokens (same as
    /// SupabaseClient.SignOut).</summary>
    public void SignOut() => _client.SignOut();

    private static string? ParseQueryValue(Uri uri, string key)
    {
        var query = uri.Query.TrimStart('?');
        if (query.Length == 0 && !string.IsNullOrEmpty(uri.Fragment)) query = uri.Fragment.TrimStart('#');
        foreach (var pair in query.Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            var separator = pair.IndexOf('=');
            // separator > 0 skips pairs with no '=' or an empty key. The first match wins, and
            // both key and value are unescaped.
            if (separator > 0 && Uri.UnescapeDataString(pair[..separator]) == key)
                return Uri.UnescapeDataString(pair[(separator + 1)..]);
        }
        return null;
    }
}
