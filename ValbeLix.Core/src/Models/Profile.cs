/*
 * Maps one user's profile from snake_case JSON. Every field except Id is nullable, so absent or
 * null values deserialize as null instead of failing.
 */
using System.Text.Json.Serialization;

namespace ValbeLix.Core.Models;

public sealed class Profile
{
    [JsonPropertyName("id")]
    public Guid Id { get; set; }

    [JsonPropertyName("full_name")]
    public string? FullName { get; set; }

    [JsonPropertyName("email")]
    public string? Email { get; set; }

    [JsonPropertyName("avatar_url")]
    public string? AvatarUrl { get; set; }

    /// <summary>
    /// Being nullable, Onboarded keeps "never set" distinct from false.
    /// </summary>
    [JsonPropertyName("onboarded")]
    public bool? Onboarded { get; set; }

    [JsonPropertyName("job_title")]
    public string? JobTitle { get; set; }

    [JsonPropertyName("company_name")]
    public string? CompanyName { get; set; }

    [JsonPropertyName("computed_user_system_prompt")]
    public string? ComputedUserSystemPrompt { get; set; }

    [JsonPropertyName("background_markdown")]
    public string? BackgroundMarkdown { get; set; }

    /// <summary>
    /// The answers are held as a raw string, and this type does not parse them.
    /// </summary>
    [JsonPropertyName("onboarding_answers")]
    public string? OnboardingAnswers { get; set; }

    [JsonPropertyName("coach_memory_updated_at")]
    public DateTimeOffset? CoachMemoryUpdatedAt { get; set; }

    [JsonPropertyName("linkedin_url")]
    public string? LinkedinUrl { get; set; }
}
