/*
 * Models a playbook read from snake_case JSON: its program of phases, its progress state keyed by
 * phase, deliverable and metric ids, and a display card snapshot. FromPlaybook treats missing
 * collections as empty, picks a primary phase, and derives timing, focus, phase statuses, metrics,
 * the milestone, commitments and the next phase. FromJson reads a stored snapshot back, giving
 * null for malformed input. Timing labels depend on a clock and time zone that default to the
 * machine's own.
 */
using System.Text.Json.Serialization;

namespace ValbeLix.Core.Models;

/// <summary>
/// Program and ProgramState start as empty objects, but explicit JSON nulls can still leave them
/// null, which FromPlaybook guards against.
/// </summary>
public sealed class Playbook
{
    [JsonPropertyName("id")]
    public Guid Id { get; set; }

    [JsonPropertyName("kind")]
    public string Kind { get; set; } = "";

    [JsonPropertyName("title")]
    public string Title { get; set; } = "";

    [JsonPropertyName("goal_id")]
    public Guid? GoalId { get; set; }

    [JsonPropertyName("status")]
    public string Status { get; set; } = "";

    [JsonPropertyName("anchor_type")]
    public string AnchorType { get; set; } = "";

    [JsonPropertyName("anchor_at")]
    public DateTimeOffset? AnchorAt { get; set; }

    [JsonPropertyName("activated_at")]
    public DateTimeOffset? ActivatedAt { get; set; }

    [JsonPropertyName("target_end_at")]
    public DateTimeOffset? TargetEndAt { get; set; }

    [JsonPropertyName("next_check_in_at")]
    public DateTimeOffset? NextCheckInAt { get; set; }

    [JsonPropertyName("canonical_conversation_id")]
    public Guid? CanonicalConversationId { get; set; }

    [JsonPropertyName("program_version")]
    public int ProgramVersion { get; set; }

    [JsonPropertyName("state_version")]
    public int StateVersion { get; set; }

    [JsonPropertyName("program")]
    public PlaybookProgram Program { get; set; } = new();

    [JsonPropertyName("program_state")]
    public PlaybookProgramState ProgramState { get; set; } = new();

    [JsonPropertyName("created_at")]
    public DateTimeOffset CreatedAt { get; set; }

    [JsonPropertyName("updated_at")]
    public DateTimeOffset UpdatedAt { get; set; }
}

public sealed class PlaybookProgram
{
    [JsonPropertyName("phases")]
    public List<PlaybookPhase> Phases { get; set; } = new();
}

/// <summary>
/// Each dictionary is keyed by the id of the phase, deliverable or metric it tracks, and
/// FromPlaybook joins them to the program by those ids.
/// </summary>
public sealed class PlaybookProgramState
{
    [JsonPropertyName("primary_phase_id")]
    public string? PrimaryPhaseId { get; set; }

    [JsonPropertyName("active_phase_ids")]
    public List<string> ActivePhaseIds { get; set; } = new();

    [JsonPropertyName("phase_states")]
    public Dictionary<string, PlaybookPhaseProgress> PhaseStates { get; set; } = new();

    [JsonPropertyName("deliverables")]
    public Dictionary<string, PlaybookDeliverableProgress> Deliverables { get; set; } = new();

    [JsonPropertyName("metrics")]
    public Dictionary<string, PlaybookMetricProgress> Metrics { get; set; } = new();

    [JsonPropertyName("next_milestone")]
    public PlaybookMilestone? NextMilestone { get; set; }

    [JsonPropertyName("current_commitments")]
    public List<string> CurrentCommitments { get; set; } = new();
}

/// <summary>
/// FromPlaybook and FromJson both leave lists non-null and PrimaryFocus defaulted to "Getting
/// started".
/// </summary>
public sealed class PlaybookCardSnapshot
{
    [JsonPropertyName("playbook_id")]
    public string PlaybookId { get; set; }

    [JsonPropertyName("title")]
    public string Title { get; set; } = "";

    [JsonPropertyName("kind")]
    public string Kind { get; set; }

    [JsonPropertyName("timing")]
    public string Timing { get; set; }

    [JsonPropertyName("primary_focus")]
    public string PrimaryFocus { get; set; } = "Getting started";

    [JsonPropertyName("parallel_focuses")]
    public List<string> ParallelFocuses { get; set; } = new();

    [JsonPropertyName("phases")]
    public List<PlaybookPhaseSnapshot> Phases { get; set; } = new();

    [JsonPropertyName("metrics")]
    public List<PlaybookMetricSnapshot> Metrics { get; set; } = new();

    [JsonPropertyName("next_milestone")]
    public string? NextMilestone { get; set; }

    [JsonPropertyName("up_next")]
    public string? UpNext { get; set; }

    [JsonPropertyName("commitments")]
    public List<string> Commitments { get; set; } = new();

    public static PlaybookCardSnapshot FromPlaybook(
        Playbook playbook,
        DateTimeOffset? now = null,
        TimeZoneInfo? timeZone = null)
    {
        // Nulls are swapped for empty objects here, so later steps never dereference a null
        // program, state, list or dictionary.
        var program = playbook.Program ?? new PlaybookProgram();
        var programState = playbook.ProgramState ?? new PlaybookProgramState();
        var phases = program.Phases ?? new List<PlaybookPhase>();
        var activeIds = programState.ActivePhaseIds ?? new List<string>();
        var phaseStates = programState.PhaseStates ?? new Dictionary<string, PlaybookPhaseProgress>();
        var deliverableStates = programState.Deliverables ?? new Dictionary<string, PlaybookDeliverableProgress>();

        // Precedence runs: stored PrimaryPhaseId, then the first active id, then the first phase
        // whose state is "active", then the first phase. With no stored id and active ids [b, c],
        // b is chosen. With no stored id, no active ids and no phases, the result is null.
        var primaryId = programState.PrimaryPhaseId
            ?? activeIds.FirstOrDefault()
            ?? phases.FirstOrDefault(p => phaseStates.GetValueOrDefault(p.Id)?.Status == "active")?.Id
            ?? phases.FirstOrDefault()?.Id;
        // This is null when primaryId matches no phase. Focus then falls back to the default, and
        // commitments are empty unless the state supplies some.
        var primaryPhase = phases.FirstOrDefault(p => p.Id == primaryId);

        // Parallel focuses are the titles of active ids other than the primary, dropping unknown
        // ids and blank titles. A phase's status comes from its state, or else is "active" for the
        // primary and "upcoming" for the rest. Metrics are sorted by key ordinally and capped at
        // four, and Humanize(key) labels them when their label is null.
        var snapshot = new PlaybookCardSnapshot
        {
            PlaybookId = playbook.Id.ToString(),
            Title = playbook.Title,
            Kind = playbook.Kind,
            Timing = TimingLabel(
                playbook,
                now ?? DateTimeOffset.Now,
                timeZone ?? TimeZoneInfo.Local),
            PrimaryFocus = string.IsNullOrWhiteSpace(primaryPhase?.Title) ? "Getting started" : primaryPhase.Title,
            ParallelFocuses = activeIds
                .Where(id => id != primaryId)
                .Select(id => phases.FirstOrDefault(p => p.Id == id)?.Title)
                .Where(title => !string.IsNullOrWhiteSpace(title))
                .Cast<string>()
                .ToList(),
            Phases = phases
                .Select(phase => new PlaybookPhaseSnapshot
                {
                    Id = phase.Id,
                    Label = string.IsNullOrWhiteSpace(phase.Title) ? phase.Id : phase.Title,
                    Summary = phase.Summary,
                    Status = phaseStates.GetValueOrDefault(phase.Id)?.Status
                        ?? (phase.Id == primaryId ? "active" : "upcoming"),
                    Mode = phase.Mode,
                })
                .ToList(),
            Metrics = (programState.Metrics ?? new Dictionary<string, PlaybookMetricProgress>())
                .OrderBy(pair => pair.Key, StringComparer.Ordinal)
                .Take(4)
                .Select(pair => new PlaybookMetricSnapshot
                {
                    Id = pair.Key,
                    Label = pair.Value.Label ?? Humanize(pair.Key),
                    Actual = pair.Value.Actual,
                    Target = pair.Value.Target,
                    Unit = pair.Value.Unit,
                })
                .ToList(),
        };

        // With no due text, the milestone is just its title. Otherwise the title and DueLabel's
        // text are joined by a middle dot.
        if (programState.NextMilestone is { } milestone)
        {
            var due = DueLabel(milestone.DueAt);
            snapshot.NextMilestone = string.IsNullOrWhiteSpace(due) ? milestone.Title : $"{milestone.Title} · {due}";
        }

        var commitments = programState.CurrentCommitments ?? new List<string>();
        // Stored commitments win, capped at four. Otherwise up to three of the primary phase's
        // deliverable titles are used, skipping any marked complete or skipped; a deliverable with
        // no state counts as open.
        snapshot.Commitments = commitments.Count > 0
            ? commitments.Take(4).ToList()
            : (primaryPhase?.Deliverables ?? new List<PlaybookDeliverable>())
                .Where(d => deliverableStates.GetValueOrDefault(d.Id)?.Status is not ("complete" or "skipped"))
                .Take(3)
                .Select(d => d.Title)
                .ToList();

        var primaryIndex = phases.FindIndex(p => p.Id == primaryId);
        if (primaryIndex >= 0)
        {
            // Only phases after the primary are scanned, and a phase with no state counts as
            // upcoming. For phases [a, b, c], with a primary and b active, this gives c's title.
            // If the primary isn't found, UpNext stays null.
            snapshot.UpNext = phases
                .Skip(primaryIndex + 1)
                .FirstOrDefault(phase => (phaseStates.GetValueOrDefault(phase.Id)?.Status ?? "upcoming")
                    is "upcoming" or "not_started")?.Title;
        }

        return snapshot;
    }

    /// <summary>
    /// Non-object elements and JsonException both return null rather than throwing.
    /// </summary>
    public static PlaybookCardSnapshot? FromJson(System.Text.Json.JsonElement element)
    {
        try
        {
            if (element.ValueKind != System.Text.Json.JsonValueKind.Object) return null;
            var snapshot = System.Text.Json.JsonSerializer.Deserialize<PlaybookCardSnapshot>(element.GetRawText(), ValbeLix.Core.Backend.SupabaseClient.JsonOptions);
            if (snapshot == null) return null;
            // Explicit JSON nulls overwrite the initializer defaults, so each list is restored to
            // empty here.
            snapshot.ParallelFocuses ??= new List<string>();
            snapshot.Phases ??= new List<PlaybookPhaseSnapshot>();
            snapshot.Metrics ??= new List<PlaybookMetricSnapshot>();
            snapshot.Commitments ??= new List<string>();
            if (string.IsNullOrWhiteSpace(snapshot.PrimaryFocus)) snapshot.PrimaryFocus = "Getting started";
            return snapshot;
        }
        catch (System.Text.Json.JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// All comparisons use calendar dates in timeZone. The cases are tried in order: deadline
    /// anchor, future start anchor, then days since activation. With none of these, the result is
    /// null.
    /// </summary>
    private static string? TimingLabel(Playbook playbook, DateTimeOffset now, TimeZoneInfo timeZone)
    {
        var today = TimeZoneInfo.ConvertTime(now, timeZone).Date;

        if (playbook.AnchorType == "deadline" && playbook.AnchorAt is { } deadline)
        {
            var deadlineDate = TimeZoneInfo.ConvertTime(deadline, timeZone).Date;
            // This is clamped at zero, so a passed deadline also reads "Due today". A deadline on
            // the 4th, seen on the 1st, gives "3 days to deadline".
            var daysRemaining = Math.Max(0, (deadlineDate - today).Days);
            return daysRemaining == 0 ? "Due today" : $"{daysRemaining} days to deadline";
        }

        // This applies only while the start instant is still ahead of now; afterwards timing falls
        // through to activation.
        if (playbook.AnchorType == "start_date" && playbook.AnchorAt is { } startsAt && startsAt > now)
        {
            var startsDate = TimeZoneInfo.ConvertTime(startsAt, timeZone).Date;
            // The count is at least 1, so a start later today counts as one day away.
            var daysUntilStart = Math.Max(1, (startsDate - today).Days);
            return $"Starts in {daysUntilStart} days";
        }

        if (playbook.ActivatedAt is not { } activatedAt) return null;
        var activatedDate = TimeZoneInfo.ConvertTime(activatedAt, timeZone).Date;
        // Activation day is day 1, so activation on the 1st seen on the 10th gives day 10. Dates
        // before activation clamp to 1.
        var dayNumber = Math.Max(1, (today - activatedDate).Days + 1);

        // Weeks are seven-day blocks from day 1, so day 7 is in week 1 and day 10 in week 2.
        var weekNumber = ((dayNumber - 1) / 7) + 1;
        // A target at or before activation yields no week total, so only the day number is shown.
        if (playbook.TargetEndAt is { } targetEnd && targetEnd <= activatedAt)
        {
            return $"Day {dayNumber}";
        }
        if (playbook.TargetEndAt is { } scheduledEnd)
        {
            var endDate = TimeZoneInfo.ConvertTime(scheduledEnd, timeZone).Date;
            // Inclusive span: activated on the 1st with target on the 14th gives 14 days, which
            // the next line turns into 2 total weeks; 15 days would give 3.
            var scheduledDays = Math.Max(1, (endDate - activatedDate).Days + 1);
            var totalWeeks = Math.Max(1, (int)Math.Ceiling(scheduledDays / 7.0));
            // Past the target date, the overdue count replaces the day number. A target on the
            // 14th, seen on the 16th, gives "2 days past target", and a single day uses the
            // singular.
            if (today > endDate)
            {
                var overdueDays = Math.Max(1, (today - endDate).Days);
                return $"Week {weekNumber} of {totalWeeks} · {overdueDays} {(overdueDays == 1 ? "day" : "days")} past target";
            }
            return $"Week {weekNumber} of {totalWeeks} · Day {dayNumber}";
        }
        return $"Day {dayNumber}";
    }

    /// <summary>
    /// Only the first ten characters are parsed, as yyyy-MM-dd, so a full timestamp works too.
    /// Blank input gives null, and an unparseable prefix returns the input unchanged. Month and day
    /// are formatted in the current culture.
    /// </summary>
    private static string? DueLabel(string? dueAt)
    {
        if (string.IsNullOrWhiteSpace(dueAt)) return null;
        var dateText = dueAt.Length > 10 ? dueAt[..10] : dueAt;
        if (!DateTime.TryParseExact(dateText, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.None, out var date))
        {
            return dueAt;
        }

        return $"due {date.ToString("MMM d", System.Globalization.CultureInfo.CurrentCulture)}";
    }

    /// <summary>
    /// Underscores become spaces and the text is lowercased first, because ToTitleCase leaves
    /// all-caps words alone. For example, "WEEKLY_CALLS" becomes "Weekly Calls".
    /// </summary>
    private static string Humanize(string value) =>
        System.Globalization.CultureInfo.CurrentCulture.TextInfo.ToTitleCase(value.Replace('_', ' ').ToLowerInvariant());
}
