// Billing bridge: asks the backend for a checkout URL.
using System;
using System.Threading;
using ValbeLix.Core.Backend;

namespace ValbeLix.Core.Services;

/// <summary>
/// Asks the backend's "billing-checkout" function for a checkout URL through the injected
/// SupabaseClient, sending an empty JSON object, and returns the response's "url" string.
/// </summary>
public sealed class BillingService
{
    private readonly SupabaseClient _client;

    public BillingService(SupabaseClient client) => _client = client;

    public async System.Threading.Tasks.Task<string> CreateCheckoutUrlAsync(CancellationToken ct = default)
    {
        var body = new { };
        var response = await _client.InvokeAsync<object, System.Text.Json.JsonElement>("billing-checkout", body, ct).ConfigureAwait(false);
        // A non-object response, a missing or non-string "url", or an empty url all fall through
        // to the InvalidOperationException below.
        if (response.ValueKind == System.Text.Json.JsonValueKind.Object &&
            response.TryGetProperty("url", out var urlEl) &&
            urlEl.ValueKind == System.Text.Json.JsonValueKind.String)
        {
            var s = urlEl.GetString();
            if (!string.IsNullOrEmpty(s)) return s!;
        }
        throw new InvalidOperationException("billing-checkout returned no url");
    }
}
