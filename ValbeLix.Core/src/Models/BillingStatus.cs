/*
 * Maps one user's billing record from snake_case JSON. Every field except UserId is nullable, so a
 * record without trial, payment or subscription data still deserializes, with those fields left
 * null.
 */
using System.Text.Json.Serialization;

namespace ValbeLix.Core.Models;

/// <summary>
/// Per-user subscription state.
/// </summary>
public sealed class BillingStatus
{
    [JsonPropertyName("user_id")]
    public Guid UserId { get; set; }

    /// <summary>
    /// Status is a free string, and this type enforces no set of values.
    /// </summary>
    [JsonPropertyName("status")]
    public string? Status { get; set; }

    [JsonPropertyName("trial_ends_at")]
    public DateTimeOffset? TrialEndsAt { get; set; }

    [JsonPropertyName("paid_at")]
    public DateTimeOffset? PaidAt { get; set; }

    [JsonPropertyName("stripe_customer_id")]
    public string? StripeCustomerId { get; set; }

    [JsonPropertyName("stripe_subscription_id")]
    public string? StripeSubscriptionId { get; set; }

    [JsonPropertyName("subscription_current_period_end")]
    public DateTimeOffset? SubscriptionCurrentPeriodEnd { get; set; }
}
