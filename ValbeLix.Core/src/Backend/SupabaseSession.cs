/*
 * Holds an auth session's tokens, expiry and user profile fields, mapped from snake_case JSON
 * names via attributes. ExpiresAt turns the stored Unix-seconds expiry into a UTC DateTimeOffset.
 */
using System.Net.Http.Json;
using ValbeLix.Core.Config;
using ValbeLix.Core.Models;

namespace ValbeLix.Core.Backend;

/// <summary>
/// Auth session granted by the Supabase 'auth' service.
/// </summary>
public sealed record SupabaseSession
{
    /// <summary>
    /// The four required members must be set in initializers, and System.Text.Json deserialization
    /// fails when any is absent.
    /// </summary>
    [System.Text.Json.Serialization.JsonPropertyName("access_token")]
    public required string AccessToken { get; init; }

    [System.Text.Json.Serialization.JsonPropertyName("refresh_token")]
    public required string RefreshToken { get; init; }

    /// <summary>
    /// An absolute time in seconds since the Unix epoch, not a lifetime.
    /// </summary>
    [System.Text.Json.Serialization.JsonPropertyName("expires_at")]
    public required long ExpiresAtUnixSeconds { get; init; }

    [System.Text.Json.Serialization.JsonPropertyName("user_id")]
    public required string UserId { get; init; }

    [System.Text.Json.Serialization.JsonPropertyName("email")]
    public string? Email { get; init; }

    [System.Text.Json.Serialization.JsonPropertyName("full_name")]
    public string? FullName { get; init; }

    [System.Text.Json.Serialization.JsonPropertyName("avatar_url")]
    public string? AvatarUrl { get; init; }

    [System.Text.Json.Serialization.JsonPropertyName("provider_token")]
    public string? ProviderToken { get; init; }

    [System.Text.Json.Serialization.JsonPropertyName("provider_refresh_token")]
    public string? ProviderRefreshToken { get; init; }

    /// <summary>
    /// Kept out of JSON so only expires_at is serialized; the computed value always has a zero
    /// offset.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public DateTimeOffset ExpiresAt =>
        DateTimeOffset.FromUnixTimeSeconds(ExpiresAtUnixSeconds);
}
