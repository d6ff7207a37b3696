// Coaching onboarding: the questions the coach asks a new account, and saving the answers to the
// user's profile row (profiles.onboarding_answers).
using System.Text;
using System.Text.Json;
using ValbeLix.Core.Backend;

namespace ValbeLix.Core.Services;

/// <summary>One coaching question; <see cref="Key"/> names the answer in onboarding_answers and
/// <see cref="Heading"/> titles it in the profile markdown.</summary>
public sealed record OnboardingQuestion(string Key, string Question, string Heading);

public sealed class OnboardingService
{
    public static readonly IReadOnlyList<OnboardingQuestion> Questions =
    [
        new("role", "What is your role, and what does your work involve?", "Role"),
        new("meetings", "Which meetings matter most to you right now?", "Key meetings"),
        new("goals", "What would you most like to get better at?", "Goals"),
        new("challenges", "What tends to get in your way in conversations?", "Challenges"),
        new("coaching_style", "How would you like your coach to give you feedback?", "Coaching style"),
    ];

    private readonly SupabaseClient _client;

    public OnboardingService(SupabaseClient client) => _client = client;

    /// <summary>
    /// Saves the answers to the signed-in user's profile and returns the profile markdown made from
    /// them. Blank answers are left out; all blank still writes <c>{}</c>, which marks onboarding
    /// as done.
    /// </summary>
    public async Task<string> CompleteAsync(IReadOnlyDictionary<string, string> answers, CancellationToken ct = default)
    {
        var session = _client.Session ?? throw new InvalidOperationException("Not signed in");
        var given = new Dictionary<string, string>();
        foreach (var q in Questions)
        {
            if (answers.TryGetValue(q.Key, out var answer) && !string.IsNullOrWhiteSpace(answer))
                given[q.Key] = answer.Trim();
        }

        var values = new Dictionary<string, object?> { ["onboarding_answers"] = JsonSerializer.Serialize(given) };
        await _client.UpdateAsync("profiles", $"?id=eq.{session.UserId}", values, ct).ConfigureAwait(false);
        return BuildProfileMarkdown(given);
    }

    /// <summary>One section per answered question, in the order the questions are asked.</summary>
    private static string BuildProfileMarkdown(IReadOnlyDictionary<string, string> answers)
    {
        var sb = new StringBuilder();
        foreach (var q in Questions)
        {
            if (answers.TryGetValue(q.Key, out var answer) && !string.IsNullOrWhiteSpace(answer))
                sb.Append("## ").Append(q.Heading).Append("\n\n").Append(answer.Trim()).Append("\n\n");
        }
        return sb.ToString().TrimEnd();
    }
}
