/*
 * Tests sign-in, session restore and refresh, the billing gate and checkout against a FakeHost.
 * Sign-in is checked as a PKCE exchange: the test recomputes the challenge from the verifier the
 * client sent and compares it with the one in the authorize URL from BeginSignIn. Each test keeps
 * sessions in a FileSecretStore on a fresh file, so a second store or client over the same file
 * sees what the first one saved. ProfileStore's CanUseApp is checked against billing rows for each
 * status, and BillingService against the answer of the checkout function.
 */
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using ValbeLix.Core.Backend;
using ValbeLix.Core.Services;
using ValbeLix.Core.Stores;
using Xunit;

namespace ValbeLix.Tests;

/// <summary>Signing in and out, and the billing gate in front of the app.</summary>
public class AccountTests
{
    /// <summary>
    /// Drops the leading "?", splits on '&amp;', takes the first pair that starts with "key=",
    /// slices off that prefix and unescapes the rest; for example "code_challenge=a%2Db" gives
    /// "a-b". A missing key throws from First.
    /// </summary>
    static string Query(string url, string key) =>
        Uri.UnescapeDataString(new Uri(url).Query.TrimStart('?').Split('&').First(p => p.StartsWith(key + "="))[(key.Length + 1)..]);

    [Fact]
    public async Task SignInTradesTheCodeWithTheVerifierOfTheChallengeAndKeepsTheSession()
    {
        var host = new FakeHost((req, body) => req.RequestUri!.AbsolutePath switch
        {
            "/auth/v1/token" => FakeHost.Json("""
                {"access_token":"at","refresh_token":"rt","expires_in":3600,"provider_token":"google-at",
                 "user":{"id":"u-1","email":"me@example.com","user_metadata":{"full_name":"Me Myself"}}}
                """),
            _ => FakeHost.Json("", HttpStatusCode.Created),
        });
        var secrets = new FileSecretStore(Path.Combine(TestAppData.Root, "auth-" + Guid.NewGuid() + ".json"));
        var auth = new AuthStore(new SupabaseClient(new HttpClient(host), secrets, TestBackend.Url, "anon"));

        // BeginSignIn must come first: the verifier that CompleteSignInAsync sends has to match
        // the challenge already put in this URL.
        var authorize = auth.BeginSignIn();
        await auth.CompleteSignInAsync(new Uri("valbelix://auth/callback?code=the-code"));

        var token = host.Requests.First(r => r.Request.RequestUri!.AbsolutePath == "/auth/v1/token");
        Assert.Equal("?grant_type=pkce", token.Request.RequestUri!.Query);
        using var sent = JsonDocument.Parse(token.Body);
        Assert.Equal("the-code", sent.RootElement.GetProperty("auth_code").GetString());
        var verifier = sent.RootElement.GetProperty("code_verifier").GetString()!;
        // S256 per PKCE: SHA-256 of the ASCII verifier, base64url-encoded without '=' padding.
        var challenge = Convert.ToBase64String(SHA256.HashData(Encoding.ASCII.GetBytes(verifier))).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        Assert.Equal(challenge, Query(authorize, "code_challenge"));
        // The Google token goes to the backend for the calendar sync.
        Assert.Contains(host.Requests, r => r.Request.RequestUri!.AbsolutePath == "/rest/v1/user_google_tokens" && r.Body.Contains("google-at"));

        // A new start restores the session from the secret store, without the provider token.
        var restarted = new AuthStore(new SupabaseClient(new HttpClient(host), secrets, TestBackend.Url, "anon"));
        Assert.True(restarted.TryRestoreSession());
        Assert.Equal("u-1", restarted.UserId);
        Assert.Equal("Me Myself", restarted.FullName);
        Assert.DoesNotContain("google-at", secrets.Get("supabase.session"));
    }

    [Fact]
    public async Task ARefusedRefreshSignsOut()
    {
        // Every request, refresh included, is refused with 401 invalid_grant.
        var host = new FakeHost((_, _) => FakeHost.Json("""{"error":"invalid_grant"}""", HttpStatusCode.Unauthorized));
        var secrets = new FileSecretStore(Path.Combine(TestAppData.Root, "auth-" + Guid.NewGuid() + ".json"));
        secrets.Set("supabase.session", JsonSerializer.Serialize(new SupabaseSession
        {
            AccessToken = "old", RefreshToken = "revoked", UserId = "u-1",
            ExpiresAtUnixSeconds = DateTimeOffset.UtcNow.AddMinutes(-5).ToUnixTimeSeconds(),
        }));
        var client = new SupabaseClient(new HttpClient(host), secrets, TestBackend.Url, "anon");
        var signedOut = false;
        // The |= keeps the flag set once any event reports signed-out, even if later events report
        // otherwise.
        client.AuthStateChanged += signedIn => signedOut |= !signedIn;
        Assert.True(client.TryRestoreSession());

        // A refused refresh gives null rather than throwing.
        Assert.Null(await client.TryGetValidAccessTokenAsync());

        Assert.Contains("grant_type=refresh_token", host.Requests.Single().Request.RequestUri!.Query);
        Assert.False(client.IsSignedIn);
        Assert.True(signedOut);
        // Signing out also deletes the saved session.
        Assert.Null(secrets.Get("supabase.session"));
    }

    /// <summary>
    /// Paid opens the gate; a trial opens it only with an end date still in the future; canceled
    /// stays closed; no billing row at all opens it.
    /// </summary>
    [Theory]
    [InlineData("""[{"status":"paid"}]""", true)]
    [InlineData("""[{"status":"trial","trial_ends_at":"2999-01-01T00:00:00Z"}]""", true)]
    [InlineData("""[{"status":"trial","trial_ends_at":"2020-01-01T00:00:00Z"}]""", false)]
    [InlineData("""[{"status":"trial"}]""", false)]
    [InlineData("""[{"status":"canceled"}]""", false)]
    [InlineData("""[]""", true)]
    public async Task TheBillingGateFollowsTheAccountsStatus(string billingRows, bool canUse)
    {
        var host = new FakeHost((req, _) => FakeHost.Json(req.RequestUri!.AbsolutePath.EndsWith("billing_status") ? billingRows : "[]"));
        var profile = new ProfileStore(TestBackend.SignedIn(host));
        // The gate is closed until the profile has been fetched.
        Assert.False(profile.CanUseApp);

        await profile.FetchProfileAsync();

        Assert.Equal(canUse, profile.CanUseApp);
        Assert.Contains(host.Requests, r => r.Request.RequestUri!.Query.Contains($"user_id=eq.{TestBackend.UserId}"));
    }

    [Fact]
    public async Task AFailedBillingFetchKeepsTheGateClosed()
    {
        // Only the billing path fails with 500; every other path answers an empty array.
        var host = new FakeHost((req, _) => req.RequestUri!.AbsolutePath.EndsWith("billing_status")
            ? FakeHost.Json("{}", HttpStatusCode.InternalServerError) : FakeHost.Json("[]"));
        var profile = new ProfileStore(TestBackend.SignedIn(host));

        await profile.FetchProfileAsync();

        Assert.True(profile.BillingFetchFailed);
        // Unlike the empty-row case above, a failed fetch keeps the gate closed.
        Assert.False(profile.CanUseApp);
    }

    [Fact]
    public async Task CheckoutReturnsTheFunctionsUrl()
    {
        var host = new FakeHost((req, _) => FakeHost.Json(req.RequestUri!.AbsolutePath == "/functions/v1/billing-checkout"
            ? """{"url":"https://checkout.example/session/1"}""" : "{}"));
        var billing = new BillingService(TestBackend.SignedIn(host));

        Assert.Equal("https://checkout.example/session/1", await billing.CreateCheckoutUrlAsync());
        // The call carries the signed-in client's token, and only the checkout function is called.
        Assert.Equal("Bearer access-1", host.Requests.Single().Request.Headers.Authorization!.ToString());

        var noUrl = new BillingService(TestBackend.SignedIn(new FakeHost((_, _) => FakeHost.Json("{}"))));
        // An answer without a url throws instead of returning null.
        await Assert.ThrowsAsync<InvalidOperationException>(() => noUrl.CreateCheckoutUrlAsync());
    }
}
