using ValbeLix.Core.Backend;
using ValbeLix.Core.Diagnostics;
using ValbeLix.Core.Models;

namespace ValbeLix.Core.Stores;

public sealed class ProfileStore
{
    private readonly SupabaseClient _client;

    public ProfileStore(SupabaseClient client)
    {
        _client = client;
    }

    public Profile? Profile { get; private set; }
    public BillingStatus? Billing { get; private set; }
    /// <summary>True once billing has been fetched successfully at least once.</summary>
    public bool HasFetchedBilling { get; private set; }
    public bool IsLoading { get; private set; }
    /// <summary>True when a billing fetch failed before any had succeeded, so access decisions are unreliable.</summary>
    public bool BillingFetchFailed { get; private set; }

    /// <summary>
    /// Completed coaching onboarding, decided by the presence of <c>onboarding_answers</c> — never by
    /// <c>computed_user_system_prompt</c>, which is empty not only for new users but whenever the
    /// background prompt build fails. Keyed on that column alone, a failed build would send an
    /// onboarded user back through onboarding (and overwrite their answers). <c>{}</c> is written on
    /// completion, so a user whose build failed has it in the database from their phone.
    /// </summary>
    public bool HasCompletedCoachingOnboarding =>
        !string.IsNullOrWhiteSpace(Profile?.OnboardingAnswers);

    public event Action? Changed;

    /// <summary>True only once billing has loaded and grants access.</summary>
    public bool CanUseApp
    {
        get
        {
            // A cached billing row (or default) must never grant access before this session's first
            // successful fetch — otherwise an expired/cancelled account briefly sees the shell before
            // the gate arrives. The access gate fails closed until the RPC has answered once.
            if (!HasFetchedBilling) return false;

            var status = Billing?.Status;
            // A missing billing row or a null status grants access. Any status other than paid,
            // trial or null denies it.
            if (Billing == null || status == null || status == "paid")
                return true;

            // A trial grants access only while its end time is in the future. A trial with no end
            // time denies access.
            if (status == "trial")
                return Billing.TrialEndsAt is { } endsAt && endsAt > DateTimeOffset.UtcNow;

            return false;
        }
    }

    // The profiles row is only created when a paid checkout completes, so trial and invited
    // accounts may have none and later updates would fail for them. Ensure the row client-side
    // so SaveProfileAsync always has a target and existing accounts self-heal on next launch.
    public async Task EnsureProfileExistsAsync(CancellationToken ct = default)
    {
        var session = _client.Session;
        if (session == null) return;
        try
        {
            var row = new Dictionary<string, object?>
            {
                ["id"] = session.UserId,
                ["email"] = session.Email,
                ["full_name"] = session.FullName,
                ["avatar_url"] = session.AvatarUrl,
            };
            // Upsert on id, so the call works whether or not the row exists. A failure is
            // reported, not thrown.
            await _client.UpsertAsync("profiles", new[] { row }, "id", ct: ct).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            ErrorReporter.Capture(ex, "ProfileStore.EnsureProfileExistsAsync");
        }
    }

    public async Task FetchProfileAsync(CancellationToken ct = default)
    {
        var session = _client.Session;
        // Signed out: nothing is fetched and IsLoading is left untouched.
        if (session == null) return;

        IsLoading = true;
        Changed?.Invoke();
        try
        {
            // Profile and billing are fetched independently. A failed profile fetch still lets
            // billing be fetched.
            try
            {
                var rows = await _client.SelectAsync<Profile>(
                    "profiles",
                    $"?select=*&id=eq.{session.UserId}&limit=1",
                    ct).ConfigureAwait(false);

                // A missing row keeps the previously loaded profile instead of clearing it.
                Profile = rows.FirstOrDefault() ?? Profile;
            }
            catch (Exception ex)
            {
                ErrorReporter.Capture(ex, "ProfileStore.FetchProfileAsync(profile)");
            }

            try
            {
                var rows = await _client.SelectAsync<BillingStatus>(
                    "billing_status",
                    $"?select=*&user_id=eq.{session.UserId}&limit=1",
                    ct).ConfigureAwait(false);

                // No billing row sets Billing to null, which CanUseApp treats as granting access.
                Billing = rows.FirstOrDefault();
                HasFetchedBilling = true;
                BillingFetchFailed = false;
            }
            catch (Exception ex)
            {
                ErrorReporter.Capture(ex, "ProfileStore.FetchProfileAsync(billing)");
                // Keep any previously loaded billing (e.g. a cached status from DiskCache) rather than
                // discarding it. HasFetchedBilling stays false until a fetch succeeds, so CanUseApp
                // stays false: a cached status never grants access.
                if (!HasFetchedBilling)
                    BillingFetchFailed = true;
            }
        }
        finally
        {
            IsLoading = false;
            Changed?.Invoke();
        }
    }

    public async Task FetchBillingStatusAsync(CancellationToken ct = default)
    {
        var session = _client.Session;
        if (session == null) return;

        try
        {
            var rows = await _client.SelectAsync<BillingStatus>(
                "billing_status",
                $"?select=*&user_id=eq.{session.UserId}&limit=1",
                ct).ConfigureAwait(false);

            // Unlike FetchProfileAsync, this neither sets IsLoading nor raises Changed on failure.
            Billing = rows.FirstOrDefault();
            HasFetchedBilling = true;
            BillingFetchFailed = false;
            Changed?.Invoke();
        }
        catch (Exception ex)
        {
            ErrorReporter.Capture(ex, "ProfileStore.FetchBillingStatusAsync");
            // Keep any previously loaded billing rather than discarding it on a transient fetch failure;
            // HasFetchedBilling is left as-is so CanUseApp cannot flip to true from a stale cached row.
        }
    }

    public async Task SaveProfileAsync(Profile profile, bool userEditedSystemPrompt, CancellationToken ct = default)
    {
        var session = _client.Session ?? throw new InvalidOperationException("Not signed in");

        var values = new Dictionary<string, object?>
        {
            ["full_name"] = profile.FullName,
            ["job_title"] = profile.JobTitle,
            ["company_name"] = profile.CompanyName,
            ["background_markdown"] = profile.BackgroundMarkdown,
            ["linkedin_url"] = profile.LinkedinUrl,
        };

        // Only send the user's edited system prompt when they actually edited the field —
        // leave any server-generated computed_user_system_prompt untouched otherwise.
        if (userEditedSystemPrompt)
            values["computed_user_system_prompt"] = profile.ComputedUserSystemPrompt;

        // If the update throws, the local Profile is left unchanged.
        await _client.UpdateAsync("profiles", $"?id=eq.{session.UserId}", values, ct).ConfigureAwait(false);

        // The passed object is stored whole. Fields that were not sent, such as an unedited system
        // prompt, still show locally with the caller's values.
        Profile = profile;
        Changed?.Invoke();
    }

    /// <summary>
    /// Stamps a just-finished coaching onboarding on the local profile and, when the profile has no
    /// system prompt yet, fills it from <paramref name="profileMarkdown"/>.
    /// </summary>
    public void ApplyCompletedCoachingOnboarding(string profileMarkdown)
    {
        // Does nothing until a profile has been loaded.
        if (Profile == null) return;
        // Local only; nothing is written to the backend here. A non-blank value is what
        // HasCompletedCoachingOnboarding checks.
        Profile.OnboardingAnswers = "{}";
        // An existing prompt is never overwritten. Blank markdown leaves the prompt empty.
        if (string.IsNullOrWhiteSpace(Profile.ComputedUserSystemPrompt) && !string.IsNullOrWhiteSpace(profileMarkdown))
            Profile.ComputedUserSystemPrompt = profileMarkdown.Trim();
        Changed?.Invoke();
    }

    public void Clear()
    {
        Profile = null;
        Billing = null;
        // After Clear, CanUseApp stays false until the next successful billing fetch.
        HasFetchedBilling = false;
        BillingFetchFailed = false;
        Changed?.Invoke();
    }
}
