/*
 * Holds the fixed list of meeting types and the roles each type allows, and turns ids into display
 * labels. LiveBriefModel calls Roles to decide whether a role is needed before it locks or
 * settles; when a type has no roles, the type alone is enough.
 */
namespace ValbeLix.Core.Services;

/// <summary>
/// The hardcoded meeting types and company roles the brief is allowed to use. Only the
/// probabilities and the brief content come from the model; the taxonomy is fixed here.
/// </summary>
public static class LiveBriefTaxonomy
{
    public static readonly IReadOnlyList<(string Id, string Label)> Types =
    [
        ("interview", "Interview"),
        ("one_on_one", "One on one"),
        ("weekly_team_meeting", "Team meeting"),
        ("standup", "Standup"),
        ("all_hands", "All hands"),
        ("sales_call", "Sales call"),
        ("customer_meeting", "Customer meeting"),
        ("pipeline_review", "Pipeline review"),
        ("onboarding_call", "Onboarding call"),
        ("research", "Research"),
        ("brainstorm", "Brainstorm"),
        ("general", "General"),
    ];

    /// <summary>
    /// "general" has no entry, so it has no roles. Role ids repeat across types with different
    /// labels (for example "facilitator" and "participant"), so a role label is only meaningful
    /// together with its type.
    /// </summary>
    static readonly Dictionary<string, (string Id, string Label)[]> RolesByType = new()
    {
        ["interview"] = [("interviewer", "Interviewing"), ("interviewee", "Being interviewed")],
        ["one_on_one"] = [("manager", "Manager"), ("report", "Report")],
        ["weekly_team_meeting"] = [("facilitator", "Running it"), ("participant", "Taking part")],
        ["standup"] = [("facilitator", "Running it"), ("participant", "Giving an update")],
        ["all_hands"] = [("presenter", "Presenting"), ("attendee", "Attending")],
        ["sales_call"] = [("seller", "Selling"), ("prospect", "Buying")],
        ["customer_meeting"] = [("account_owner", "Account owner"), ("customer", "Customer")],
        ["pipeline_review"] = [("presenter", "Presenting deals"), ("reviewer", "Reviewing")],
        ["onboarding_call"] = [("onboarder", "Onboarding them"), ("customer", "Being onboarded")],
        ["research"] = [("researcher", "Researcher"), ("participant", "Participant")],
        ["brainstorm"] = [("facilitator", "Running it"), ("participant", "Contributing")],
    };

    /// <summary>
    /// Returns an empty list, not null, for a null or unknown type. For example,
    /// Roles("general").Count is 0.
    /// </summary>
    public static IReadOnlyList<(string Id, string Label)> Roles(string? type)
        => type is not null && RolesByType.TryGetValue(type, out var roles) ? roles : [];

    /// <summary>
    /// For an unknown id, FirstOrDefault returns a default tuple whose Label is null, so the switch
    /// falls back to the id with underscores as spaces. For example, "quarterly_review" becomes
    /// "quarterly review".
    /// </summary>
    public static string TypeLabel(string? id)
        => id is null ? "" : Types.FirstOrDefault(t => t.Id == id).Label switch
        {
            { } l => l,
            _ => id.Replace('_', ' '),
        };

    /// <summary>
    /// A role id is looked up only under the given type, so RoleLabel("seller", "interview") falls
    /// back to "seller".
    /// </summary>
    public static string RoleLabel(string? id, string? type)
        => id is null || type is null ? "" : Roles(type).FirstOrDefault(r => r.Id == id).Label switch
        {
            { } l => l,
            _ => id.Replace('_', ' '),
        };
}
