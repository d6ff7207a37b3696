/*
 * Turns a meeting transcript into a JSON coaching-insights result through two model calls and some
 * local analysis. GenerateAsync builds a timestamped transcript and asks the model to classify the
 * meeting type and the user's role. That pair picks the coaching block specs and decides whether
 * agenda and close sections are requested. A second call produces the analysis, and its loosely
 * formed JSON is extracted, repaired and normalized into fixed camelCase shapes. Filler-word
 * statistics are computed locally from the transcript text. Block descriptors are built last, so
 * their order matches the sections that survived normalization.
 */
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using ValbeLix.Core.Backend;
using ValbeLix.Core.Models;

namespace ValbeLix.Core.LocalAI;

internal static class LocalInsightsGenerator
{
    /// <summary>
    /// Passed as the token limit to both PrivateInference calls, for classification and for
    /// analysis.
    /// </summary>
    private const int ServerMaxTokens = 16000;

    /// <summary>
    /// ScanLine sets exactly one field per token: a word, a timestamp marker already converted to
    /// seconds, or a punctuation mark.
    /// </summary>
    private sealed record Token(string? Word = null, double? Timestamp = null, string? Punctuation = null);
    /// <summary>
    /// Phrases are multi-word fillers matched token by token, longest first. Words are single-token
    /// fillers matched without regard to case.
    /// </summary>
    private sealed record FillerConfig(string[] Phrases, string[] Words);

    /// <summary>
    /// The only meeting types DecodeClassification accepts. Any other model answer, including a
    /// different case or spelling, becomes "general".
    /// </summary>
    private static readonly string[] MeetingTypes =
    [
        "interview", "one_on_one", "standup", "weekly_team_meeting", "all_hands",
        "sales_call", "customer_meeting", "pipeline_review", "onboarding_call", "research", "brainstorm", "general"
    ];

    /// <summary>
    /// Valid user roles per type, with a key for every entry in MeetingTypes so the Roles[type]
    /// lookup cannot miss. "general" has no roles, so its role is always null.
    /// </summary>
    private static readonly Dictionary<string, string[]> Roles = new()
    {
        ["interview"] = ["interviewer", "interviewee"], ["one_on_one"] = ["manager", "report"],
        ["standup"] = ["facilitator", "participant"], ["weekly_team_meeting"] = ["facilitator", "participant"],
        ["all_hands"] = ["presenter", "attendee"], ["sales_call"] = ["seller", "prospect"],
        ["customer_meeting"] = ["account_owner", "customer"], ["pipeline_review"] = ["presenter", "reviewer"],
        ["onboarding_call"] = ["onboarder", "customer"], ["research"] = ["researcher", "participant"],
        ["brainstorm"] = ["facilitator", "participant"], ["general"] = []
    };
    /// <summary>
    /// Types for which the analysis prompt asks for agenda_setting and the result may carry
    /// agendaSetting.
    /// </summary>
    private static readonly HashSet<string> AgendaTypes = ["weekly_team_meeting", "sales_call", "customer_meeting", "pipeline_review", "onboarding_call"];
    /// <summary>
    /// Types for which the analysis prompt asks for meeting_close and the result may carry
    /// meetingClose.
    /// </summary>
    private static readonly HashSet<string> CloseTypes = ["one_on_one", "weekly_team_meeting", "all_hands", "sales_call", "customer_meeting", "pipeline_review", "onboarding_call"];
    private static DynamicBlockSpec S(string id, string label, string prompt) => new(id, label, prompt);
    /// <summary>
    /// Lookup order is "type:role", then "type:", then "general:". A null role concatenates to
    /// "type:", and only "general:" has a trailing-colon key. A pair without an entry, such as
    /// sales_call with prospect, falls back to the general blocks.
    /// </summary>
    private static DynamicBlockSpec[] Specs(string type, string? role) => Blocks.TryGetValue(type + ":" + role, out var exact) ? exact : Blocks.TryGetValue(type + ":", out var fallback) ? fallback : Blocks["general:"];
    /// <summary>
    /// Every entry holds three specs, so the dynamic block cap in GenerateAsync is three. Each Id
    /// becomes the requested block id in the prompt, the key used to match model blocks, and the
    /// descriptor id.
    /// </summary>
    private static readonly Dictionary<string, DynamicBlockSpec[]> Blocks = new()
    {
        ["interview:interviewee"] = [S("starAnswerQuality","STAR Answer Quality","Evaluate whether the user's answers clearly cover Situation, Task, Action, and Result, including stakes and quantified outcomes."),S("roleFitStorytelling","Role Fit Storytelling","Assess whether the user connects stories to the target role and demonstrates scope, ownership, collaboration, and impact."),S("candidateQuestionStrategy","Question Strategy","Analyze whether the user's candidate questions show curiosity, test mutual fit, and uncover useful role or company signal.")],
        ["interview:interviewer"] = [S("candidateSignalQuality","Candidate Signal Quality","Evaluate behavioral probes, follow-ups, calibration, and whether the user elicited evidence rather than accepting vague claims."),S("companyRoleSelling","Company & Role Selling","Assess how specifically the user presented the company, team, growth path, and candidate value proposition."),S("interviewProcessStewardship","Process Stewardship","Assess time management, candidate comfort, expectation setting, and next-step clarity.")],
        ["one_on_one:manager"] = [S("coachingDevelopment","Coaching & Development","Assess whether the user coached toward growth and ownership instead of only solving problems for the other person."),S("psychologicalSafety","Psychological Safety","Evaluate whether the user made it easy to raise concerns, uncertainty, disagreement, or feedback."),S("accountabilityFollowThrough","Accountability & Follow-through","Assess whether commitments, owners, and follow-up became clear without making the meeting transactional.")],
        ["one_on_one:report"] = [S("upwardVisibility","Upward Visibility","Assess whether the user gave clear signal about priorities, risks, wins, and where help is needed."),S("ownershipAsks","Ownership & Asks","Evaluate whether the user framed problems with ownership, options, and specific asks."),S("feedbackSeeking","Feedback Seeking","Assess whether the user invited useful feedback and clarified what success looks like.")],
        ["standup:facilitator"] = [S("standupFlowControl","Flow Control","Assess whether the user kept updates crisp and parked deeper discussion."),S("blockerSurfacing","Blocker Surfacing","Evaluate whether blockers surfaced early with a clear person to help unblock them."),S("standupFollowUp","Follow-up Discipline","Assess whether updates became owners, follow-ups, or async threads where needed.")],
        ["standup:participant"] = [S("updateClarity","Update Clarity","Assess whether the user's update clearly covered progress, blockers, and next steps."),S("blockerOwnership","Blocker Ownership","Evaluate whether blockers and asks were specific rather than ambiguous."),S("teamAwareness","Team Awareness","Assess whether the update connected to dependencies and impact on teammates.")],
        ["weekly_team_meeting:facilitator"] = [S("decisionFraming","Decision Framing","Assess whether the user framed decisions, tradeoffs, and desired outcomes clearly."),S("participationBalance","Participation Balance","Evaluate whether the user created room for the right voices and handled silence or over-talk."),S("actionAlignment","Action Alignment","Assess whether discussion turned into shared priorities, owners, and next steps.")],
        ["sales_call:seller"] = [S("discoveryDepth","Discovery Depth","Assess how well the user uncovered pain, impact, urgency, decision process, and success criteria."),S("valueAlignment","Value Alignment","Evaluate whether the user connected the offering to the prospect's stated needs instead of giving a generic pitch."),S("commercialNextStep","Commercial Momentum","Assess objection handling, mutual qualification, and whether the user advanced a concrete next step.")],
        ["customer_meeting:account_owner"] = [S("customerOutcomeFocus","Customer Outcome Focus","Assess whether the user centered the customer's desired outcomes, adoption, and measurable value."),S("riskOwnership","Risk Ownership","Evaluate whether concerns and risks were surfaced candidly with ownership and recovery steps."),S("relationshipStewardship","Relationship Stewardship","Assess trust, empathy, expectation setting, and strategic partnership behavior.")],
        ["research:researcher"] = [S("questionNeutrality","Question Neutrality","Assess whether questions avoided leading the participant and invited honest detail."),S("probingDepth","Probing Depth","Evaluate follow-ups for concrete examples, motivations, workarounds, and underlying needs."),S("listeningDiscipline","Listening Discipline","Assess whether the user left room, reflected accurately, and resisted explaining or selling.")],
        ["brainstorm:facilitator"] = [S("ideaSafety","Idea Safety","Assess whether the user encouraged unfinished ideas and prevented premature judgment."),S("divergenceConvergence","Divergence & Convergence","Evaluate how well the user moved from broad ideation toward useful themes or choices."),S("participationEnergy","Participation Energy","Assess prompts, pace, and inclusion of different voices.")],
        ["all_hands:presenter"] = [S("messageClarity","Message Clarity","Assess whether the user delivered a clear through-line, priorities, and memorable takeaways."),S("audienceEngagement","Audience Engagement","Evaluate examples, questions, pacing, and attention to audience needs."),S("leadershipPresence","Leadership Presence","Assess confidence, candor, and how well the user handled uncertainty or questions.")],
        ["pipeline_review:presenter"] = [S("forecastDefensibility","Forecast Defensibility","Assess whether claims were grounded in buyer evidence, dates, risks, and next actions."),S("dealStrategy","Deal Strategy","Evaluate stakeholder mapping, obstacles, leverage, and specific plans to advance deals."),S("coachingReceptivity","Coaching Receptivity","Assess whether the user engaged with challenge and converted feedback into action.")],
        ["onboarding_call:onboarder"] = [S("expectationSetting","Expectation Setting","Assess whether scope, responsibilities, milestones, and success criteria were clear."),S("learningEnablement","Learning Enablement","Evaluate whether explanations matched the customer's level and checked understanding."),S("implementationMomentum","Implementation Momentum","Assess whether blockers, owners, and the next meaningful milestone were explicit.")],
        ["general:"] = [S("communicationClarity","Communication Clarity","Assess whether the user's main points, requests, and reasoning were concise and easy to follow."),S("listeningAndQuestions","Listening & Questions","Evaluate how the user listened, asked useful questions, and responded to what others actually said."),S("confidenceAndImpact","Confidence & Impact","Assess confidence, specificity, and whether the user's contributions moved the conversation forward.")]
    };

    /// <summary>
    /// Keyed by the language part of the locale. AnalyzeFillerWords falls back to "en" for any
    /// language not listed here.
    /// </summary>
    private static readonly Dictionary<string, FillerConfig> FillerConfigs = new()
    {
        ["en"] = new(["you know","i mean","sort of","kind of"],["um","umm","uh","uhh","er","err","ah","hmm","mm","like","basically","actually","literally","right"]),
        ["es"] = new(["o sea","es que","por así decirlo"],["eh","em","este","pues","bueno","vale","entonces"]),
        ["fr"] = new(["tu vois","tu sais","en fait","genre de"],["euh","hein","bah","ben","quoi","voilà","genre"]),
        ["de"] = new(["und so","ich meine"],["äh","ähm","halt","also","quasi","irgendwie","sozusagen"])
    };

    /// <summary>
    /// When the word before "like" (ignoring case) is in this set, "like" is read as a verb or
    /// comparison and not counted. So "looks like" is skipped, while "was like" is counted.
    /// </summary>
    private static readonly HashSet<string> LikePredecessors = [
        "look","looks","looked","looking","feel","feels","felt","feeling","seem","seems","sound","sounds","i","you","we","they","he","she","it","not","really","to","would","will","might","may","can","could","should","something","anything","nothing","things","stuff","people"
    ];
    /// <summary>
    /// Has three alternatives: an [m:ss] marker, a word that starts with a letter and may contain
    /// letters, digits, underscores and apostrophes, or one punctuation mark. Other characters,
    /// such as hyphens, produce no token, so "well-known" becomes two words.
    /// </summary>
    private static readonly Regex TokenRegex = new(@"\[(?<m>\d+):(?<s>\d+)\]|(?<w>[\p{L}][\p{L}\p{N}_'’]*)|(?<p>[,.?!;:])", RegexOptions.Compiled);

    /// <summary>
    /// Throws LocalAIException when the meeting has no transcript, or when neither analysis attempt
    /// yields a parseable JSON object. The knownPeople and jobContext arguments are serialized into
    /// the prompt context.
    /// </summary>
    public static async Task<LocalInsightsResult> GenerateAsync(Meeting meeting, object? knownPeople, object? jobContext, string userContext, string locale, Action<string>? progress, CancellationToken ct)
    {
        var transcript = TimestampedTranscript(meeting);
        if (string.IsNullOrWhiteSpace(transcript)) throw new LocalAIException("This meeting has no transcript to analyze.");
        // The shortened text feeds both model calls and the filler scan, while the duration
        // estimate below uses the full transcript.
        var text = LocalMeetingAI.Truncate(transcript, 120_000, 80_000, 40_000);
        // TimestampedTranscript writes speaker "Me" literally, so a line that starts with "Me:"
        // marks a diarized transcript with the user's own speech identified.
        var diarized = Regex.IsMatch(text, @"(^|\n)Me:");
        // Duration is in seconds. It uses the meeting's own value when positive, otherwise a
        // word-count estimate.
        var duration = meeting.Duration is > 0 ? meeting.Duration.Value : EstimateDuration(transcript);
        // Floored at one minute, so a 30-second meeting is reported as 1.0 minutes in the prompts.
        var durationMinutes = Math.Max(1.0, duration / 60.0);
        var context = ContextBlock(meeting, knownPeople, jobContext);

        progress?.Invoke("Reading the meeting to classify it");
        // Classification runs at temperature 0.1 with the context block placed ahead of the
        // transcript. The classifier output is only used for the type and role.
        var classifierOutput = await PrivateInference.GenerateAsync(ClassificationPrompt(diarized, durationMinutes, meeting.Notes ?? ""), context + "Classify this meeting transcript:\n\n" + text, ServerMaxTokens, 0.1f, true, ct, "insights_classify").ConfigureAwait(false);
        // An unparseable or invalid classifier answer degrades to ("general", null) and never
        // throws.
        var classification = DecodeClassification(classifierOutput);
        var meetingType = classification.MeetingType;
        var meetingRole = classification.MeetingRole;
        var specs = Specs(meetingType, meetingRole);
        var dynamicBlockCap = specs.Length;
        var wantsAgenda = AgendaTypes.Contains(meetingType);
        var wantsClose = CloseTypes.Contains(meetingType);
        // The extra sentence is added only for diarized text. It restricts coaching evidence to
        // the user's own lines.
        var payload = diarized
            ? context + "Analyze this meeting for role-specific coaching insights:\n\n" + text + "\n\nLines beginning with 'Me:' are the user's sole coaching evidence. Other speakers provide context only."
            : context + "Analyze this meeting for role-specific coaching insights:\n\n" + text;
        var system = AnalysisPrompt(diarized, durationMinutes, meeting.Notes ?? "", userContext, meetingType, meetingRole, specs, wantsAgenda, wantsClose);

        JsonElement? analysis = null;
        // Makes at most two attempts. The retry raises the temperature from 0.3 to 0.5, and each
        // unparseable output is written to a debug file before the next try.
        for (var attempt = 1; attempt <= 2; attempt++)
        {
            progress?.Invoke(attempt == 1 ? "Thinking through your coaching points" : "Retrying the analysis");
            var output = await PrivateInference.GenerateAsync(system, payload, ServerMaxTokens, attempt == 1 ? 0.3f : 0.5f, true, ct, "insights_analyze").ConfigureAwait(false);
            analysis = ParseObject(output);
            if (analysis is not null) break;
            DumpDebug($"insights-{meeting.Id}-analysis-attempt{attempt}.txt", output);
        }
        if (analysis is null) throw new LocalAIException("The analysis could not be read. Try regenerating, or pick a different model in Settings.");

        progress?.Invoke("Finishing coaching insights…");
        // Each normalizer tolerates missing or malformed sections by returning an empty array or
        // null in place of throwing.
        var dynamic = NormalizeDynamic(analysis.Value, specs, dynamicBlockCap);
        var recommendations = NormalizeRecommendations(analysis.Value, 6);
        var filler = AnalyzeFillerWords(text, duration, locale);
        // A null from NormalizeAgenda or NormalizeClose also means the section is omitted and gets
        // no descriptor.
        var agenda = wantsAgenda ? NormalizeAgenda(analysis.Value) : null;
        var close = wantsClose ? NormalizeClose(analysis.Value) : null;
        var value = new JsonObject { ["meetingType"] = meetingType, ["meetingRole"] = meetingRole, ["dynamicBlocks"] = dynamic, ["recommendations"] = recommendations, ["fillerWords"] = filler };
        if (agenda is not null) value["agendaSetting"] = agenda;
        if (close is not null) value["meetingClose"] = close;
        // Built from the normalized dynamic blocks, so dropped or not_applicable blocks get no
        // descriptor.
        value["blocks"] = BuildDescriptors(dynamic, agenda is not null, close is not null);
        return new(JsonSerializer.SerializeToElement(value, SupabaseClient.JsonOptions), meetingType, meetingRole);
    }

    /// <summary>
    /// Accepts both snake_case and camelCase keys. For example
    /// {"meeting_type":"sales_call","meeting_role":"seller"} gives ("sales_call","seller"), while a
    /// role outside that type's pair becomes null.
    /// </summary>
    private static (string MeetingType, string? MeetingRole) DecodeClassification(string output)
    {
        var value = ParseObject(output);
        var type = value is null ? null : Str(value.Value, "meeting_type", "meetingType");
        type = type is not null && MeetingTypes.Contains(type) ? type : "general";
        var role = value is null ? null : Str(value.Value, "meeting_role", "meetingRole");
        // The empty string is never a listed role, so a missing role stays null.
        role = Roles[type].Contains(role ?? "") ? role : null;
        return (type, role);
    }

    /// <summary>
    /// The $$ raw string makes single braces literal JSON and {{...}} interpolation holes. The
    /// example object at the end shows the model the exact keys DecodeClassification reads.
    /// </summary>
    private static string ClassificationPrompt(bool diarized, double minutes, string notes) => $$"""
        You are classifying a meeting transcript before a coaching analysis. Timestamps look like [0:42].
        {{(diarized ? "Lines beginning with 'Me:' are the user's speech. Classify the user's role from those lines while using all speakers for context." : "")}}

        Choose exactly one meeting_type: interview, one_on_one, standup, weekly_team_meeting, all_hands, sales_call, customer_meeting, pipeline_review, onboarding_call, research, brainstorm, general.
        Choose the user's meeting_role from the valid pair: interview=interviewer/interviewee; one_on_one=manager/report; standup or weekly_team_meeting=facilitator/participant; all_hands=presenter/attendee; sales_call=seller/prospect; customer_meeting=account_owner/customer; pipeline_review=presenter/reviewer; onboarding_call=onboarder/customer; research=researcher/participant; brainstorm=facilitator/participant. Use null for general or when unclear.

        The meeting is approximately {{minutes:0.0}} minutes.
        {{(string.IsNullOrWhiteSpace(notes) ? "" : "User notes, for classification context only:\n" + notes)}}

        Return one JSON object and nothing else:
        {"meeting_type":"general","meeting_role":null,"confidence":0.0,"rationale":"brief reason"}
        """;

    /// <summary>
    /// Builds the analysis system prompt. The numbered list and the JSON shape both come from the
    /// chosen specs, so the ids the model is told to produce are exactly the ids NormalizeDynamic
    /// will accept.
    /// </summary>
    private static string AnalysisPrompt(bool diarized, double minutes, string notes, string userContext, string type, string? role, DynamicBlockSpec[] specs, bool agenda, bool close)
    {
        // For example, the general specs produce "1. communicationClarity (Communication Clarity):
        // Assess whether…".
        var requested = string.Join("\n", specs.Select((s, i) => $"{i + 1}. {s.Id} ({s.Label}): {s.Prompt}"));
        // Adds one template object per spec. Its pipe-separated assessment values are the same set
        // NormalizeDynamic validates.
        var blockShape = string.Join(',', specs.Select(s => $$"""{"id":"{{s.Id}}","title":"{{s.Label}}","assessment":"strong|solid|mixed|needs_work|not_applicable","score":1,"summary":"","evidence":[{"timestamp":0,"quote":"","takeaway":""}],"next_step":""}"""));
        // The agenda_setting and meeting_close templates are appended only when requested. Each
        // starts with a comma so it follows the recommendations array inside the one JSON object.
        var extraShape = (agenda ? ",\"agenda_setting\":{\"had_agenda\":false,\"timestamp\":0,\"agenda_text\":\"\",\"clarity\":\"clear|implicit|none\",\"assessment\":\"strong|present|weak|missing\",\"coaching_note\":\"\"}" : "")
            + (close ? ",\"meeting_close\":{\"had_summary\":false,\"had_action_items\":false,\"had_next_steps\":false,\"close_timestamp\":0,\"close_text\":\"\",\"action_items\":[{\"text\":\"\",\"timestamp\":0}],\"assessment\":\"strong|adequate|weak|abrupt\",\"coaching_note\":\"\"}" : "");
        // In the last line, the trailing brace after {{extraShape}} is the literal close of the
        // example object. The two recommendation lists of allowed values mirror
        // NormalizeRecommendations.
        return $$"""
        You are a professional communication coach. This meeting is already classified as meeting_type={{type}}, meeting_role={{role ?? "unclear"}}. Do not reclassify it.

        {{(diarized ? "Lines beginning with 'Me:' are the user's speech. Ground every coaching claim, quote, score, and recommendation only in those lines. Use other speakers for context only, and never coach the user about another person's behavior." : "")}}

        Generate one dynamic block for each requested id. Use not_applicable when evidence is insufficient. Address the user directly as "you" in summaries, takeaways, next steps, and recommendations. Use at most two short evidence items per block with accurate timestamps and quotes.

        Requested blocks:
        {{requested}}

        {{"Generate up to six specific, actionable recommendations grounded in what the user said, ordered by impact. Balance growth with affirmation. Do not recommend changes to filler words, agenda/opening, action items, next steps, or meeting wrap-up because those have separate blocks. Focus on clarity, confidence, questions, listening, rapport, requests, tone, and the user's stated goals."}}

        Every timestamp field must be a plain number of seconds (for example 84), never a clock string such as 1:24 and never quoted.

        {{(agenda ? "Also assess whether the user established a clear agenda: strong, present, weak, or missing." : "")}}
        {{(close ? "Also assess whether the user drove the meeting close with recap, action items, and next steps: strong, adequate, weak, or abrupt." : "")}}
        The meeting is approximately {{minutes:0.0}} minutes.
        {{(string.IsNullOrWhiteSpace(notes) ? "" : "User notes are interpretation context only, not evidence unless supported by the transcript:\n" + notes)}}
        {{(string.IsNullOrWhiteSpace(userContext) ? "" : "Personalize recommendations using this user context and goals:\n" + userContext)}}

        Return a single JSON object and nothing else, matching this shape. Replace the pipe-separated examples with one allowed value:
        {"dynamic_blocks":[{{blockShape}}],"recommendations":[{"type":"tip|pattern|progress|affirmation|goalCheck|insight","priority":1,"title":"3-8 words","body":"1-2 sentences","icon":"lightbulb","style":"positive|growth|neutral|warning","timestamp":0}]{{extraShape}}}
        """;
    }

    /// <summary>
    /// Keeps only blocks whose id was requested, and only the first block with each id. Unknown
    /// assessments become "mixed", not_applicable blocks are dropped, and output stops once cap
    /// blocks are kept.
    /// </summary>
    internal static JsonArray NormalizeDynamic(JsonElement analysis, DynamicBlockSpec[] specs, int cap)
    {
        var nodes = new JsonArray();
        var value = Prop(analysis, "dynamic_blocks", "dynamicBlocks");
        // A missing or non-array dynamic_blocks yields an empty array, leaving only the fixed
        // sections.
        if (value is not { ValueKind: JsonValueKind.Array }) return nodes;
        var lookup = specs.ToDictionary(s => s.Id);
        var seen = new HashSet<string>();
        foreach (var raw in value.Value.EnumerateArray())
        {
            var id = Str(raw, "id") ?? "";
            // seen.Add returns false for a repeated id, so a later duplicate of an already kept
            // block is skipped.
            if (!lookup.TryGetValue(id, out var spec) || !seen.Add(id)) continue;
            var assessment = Str(raw, "assessment") ?? "mixed";
            if (assessment is not ("strong" or "solid" or "mixed" or "needs_work" or "not_applicable")) assessment = "mixed";
            if (assessment == "not_applicable") continue;
            // The score is rounded and clamped to 1–5, so 7.4 becomes 5 and "3.6" becomes 4. A
            // missing or non-numeric score stays null.
            int? score = assessment == "not_applicable" ? null : Num(raw, "score") is { } d && double.IsFinite(d) ? (int)Math.Clamp(Math.Round(d), 1, 5) : null;
            var evidence = new JsonArray();
            // Reuses the variable to hold this block's evidence array.
            value = Prop(raw, "evidence");
            if (value is { ValueKind: JsonValueKind.Array })
                foreach (var item in value.Value.EnumerateArray().Take(2))
                {
                    var quote = Str(item, "quote") ?? ""; var takeaway = Str(item, "takeaway") ?? "";
                    if (quote.Length == 0 && takeaway.Length == 0) continue;
                    evidence.Add(new JsonObject { ["timestamp"] = Positive(Num(item, "timestamp")), ["quote"] = quote, ["takeaway"] = takeaway });
                }
            // The title falls back to the spec label when the model's title is missing or empty.
            // next_step is renamed to nextStep.
            nodes.Add(new JsonObject { ["id"] = id, ["title"] = Str(raw, "title") is { Length: > 0 } v ? v : spec.Label, ["assessment"] = assessment, ["score"] = score, ["summary"] = Str(raw, "summary") ?? "", ["evidence"] = evidence, ["nextStep"] = Str(raw, "next_step", "nextStep") ?? "" });
            if (nodes.Count == cap) break;
        }
        return nodes;
    }

    /// <summary>
    /// Sorts items by priority ascending, treating a missing priority as 0 and breaking ties by
    /// original position, then keeps the first cap. For example, priorities 2, none, 1 come out in
    /// the order none, 1, 2.
    /// </summary>
    internal static JsonArray NormalizeRecommendations(JsonElement analysis, int cap)
    {
        var output = new JsonArray();
        var value = Prop(analysis, "recommendations");
        if (value is not { ValueKind: JsonValueKind.Array }) return output;
        foreach (var item in value.Value.EnumerateArray().Select((value, index) => (value, index)).OrderBy(x => Num(x.value, "priority") ?? 0).ThenBy(x => x.index).Take(cap))
        {
            var element = item.value;
            // Unknown or missing types fall back to "tip". The style line below likewise falls
            // back to "neutral".
            var type = Str(element, "type") ?? "tip"; if (type is not ("tip" or "pattern" or "progress" or "affirmation" or "goalCheck" or "insight")) type = "tip";
            var style = Str(element, "style") ?? "neutral"; if (style is not ("positive" or "growth" or "neutral" or "warning")) style = "neutral";
            // Only a positive, finite timestamp is kept. With one, the entry gets a "Listen" label
            // and a "play" action, otherwise actionType is "none".
            var timestamp = PositiveNullable(Num(element, "timestamp"));
            // Each call assigns a fresh GUID, so recommendation ids differ on every regeneration.
            // The priority is rounded to an integer.
            output.Add(new JsonObject { ["id"] = Guid.NewGuid().ToString(), ["type"] = type, ["priority"] = (int)Math.Round(Num(element, "priority") ?? 0), ["title"] = Str(element, "title") ?? "", ["body"] = Str(element, "body") ?? "", ["icon"] = Str(element, "icon"), ["style"] = style, ["timestamp"] = timestamp, ["actionLabel"] = timestamp is null ? null : "Listen", ["actionType"] = timestamp is null ? "none" : "play" });
        }
        return output;
    }

    /// <summary>
    /// Returns null when agenda_setting is missing or not an object. had_agenda counts only as a
    /// JSON true, not the string "true".
    /// </summary>
    private static JsonObject? NormalizeAgenda(JsonElement analysis)
    {
        var value = Prop(analysis, "agenda_setting", "agendaSetting"); if (value is not { ValueKind: JsonValueKind.Object }) return null;
        var element = value.Value; var had = Bool(element, "had_agenda", "hadAgenda"); var assessment = Str(element, "assessment") ?? (had ? "present" : "missing");
        // An invalid assessment is derived from had_agenda: "present" when true, "missing" when
        // false.
        if (assessment is not ("strong" or "present" or "weak" or "missing")) assessment = had ? "present" : "missing";
        // agendaMoment exists only when an agenda was reported. Clarity other than "clear" or
        // "implicit" becomes "none".
        JsonObject? moment = had ? new JsonObject { ["timestamp"] = Positive(Num(element, "timestamp")), ["text"] = Str(element, "agenda_text", "agendaText") ?? "", ["clarity"] = Str(element, "clarity") is "clear" or "implicit" ? Str(element, "clarity") : "none" } : null;
        return new JsonObject { ["hadAgenda"] = had, ["agendaMoment"] = moment, ["assessment"] = assessment, ["suggestion"] = Str(element, "coaching_note", "coachingNote", "suggestion") ?? "" };
    }

    /// <summary>
    /// Returns null when meeting_close is missing or not an object. Each had_* flag is true only
    /// for a literal JSON true.
    /// </summary>
    private static JsonObject? NormalizeClose(JsonElement analysis)
    {
        var value = Prop(analysis, "meeting_close", "meetingClose"); if (value is not { ValueKind: JsonValueKind.Object }) return null;
        var element = value.Value; var hadSummary = Bool(element, "had_summary", "hadSummary"); var hadActions = Bool(element, "had_action_items", "hadActionItems"); var hadNext = Bool(element, "had_next_steps", "hadNextSteps");
        var timestamp = Positive(Num(element, "close_timestamp", "closeTimestamp")); var text = Str(element, "close_text", "closeText") ?? "";
        var actions = new JsonArray();
        value = Prop(element, "action_items", "actionItems");
        // Action items are not capped. Each gets a fresh GUID and a timestamp clamped to zero or
        // above.
        if (value is { ValueKind: JsonValueKind.Array }) foreach (var item in value.Value.EnumerateArray()) actions.Add(new JsonObject { ["id"] = Guid.NewGuid().ToString(), ["text"] = Str(item, "text") ?? "", ["timestamp"] = Positive(Num(item, "timestamp")) });
        // A missing assessment becomes "adequate" when any flag is set, otherwise "abrupt". A
        // present but invalid value becomes "weak" whatever the flags say.
        var assessment = Str(element, "assessment") ?? (hadSummary || hadActions || hadNext ? "adequate" : "abrupt"); if (assessment is not ("strong" or "adequate" or "weak" or "abrupt")) assessment = "weak";
        // closeMoment is null unless the model gave a positive timestamp or non-empty close text.
        return new JsonObject { ["hadSummary"] = hadSummary, ["hadActionItems"] = hadActions, ["hadNextSteps"] = hadNext, ["closeMoment"] = timestamp > 0 || text.Length > 0 ? new JsonObject { ["timestamp"] = timestamp, ["text"] = text } : null, ["actionItems"] = actions, ["assessment"] = assessment, ["suggestion"] = Str(element, "coaching_note", "coachingNote", "suggestion") ?? "" };
    }

    /// <summary>
    /// Orders the sections as recommendations, the dynamic blocks, filler words, then agenda and
    /// close. With three dynamic blocks and both extras, the orders run 0, 1–3, 4, 5, 6.
    /// </summary>
    private static JsonArray BuildDescriptors(JsonArray dynamic, bool agenda, bool close)
    {
        var result = new JsonArray { }; var order = 0;
        result.Add(Descriptor("recommendations", "recommendations", "Recommendations", order++));
        // Takes the id and title from each normalized node, with a GUID and "Coaching Focus" as
        // fallbacks when either is absent.
        foreach (var node in dynamic) result.Add(Descriptor(node?["id"]?.GetValue<string>() ?? Guid.NewGuid().ToString(), "dynamicAnalysis", node?["title"]?.GetValue<string>() ?? "Coaching Focus", order++));
        result.Add(Descriptor("fillerWords", "fillerWords", "Filler Words", order++));
        if (agenda) result.Add(Descriptor("agendaSetting", "agendaSetting", "Agenda Setting", order++));
        // Close is always last, so order is used without incrementing.
        if (close) result.Add(Descriptor("meetingClose", "meetingClose", "Meeting Close", order));
        return result;
    }

    private static JsonObject Descriptor(string id, string type, string label, int order) => new() { ["id"] = id, ["type"] = type, ["label"] = label, ["order"] = order };

    /// <summary>
    /// The locale "es_MX" maps to "es", while "pt-BR" maps to "pt", which is not configured, so
    /// English fillers are used.
    /// </summary>
    internal static JsonObject AnalyzeFillerWords(string transcript, double duration, string locale)
    {
        var language = locale.Replace('_', '-').Split('-')[0].ToLowerInvariant(); var config = FillerConfigs.GetValueOrDefault(language) ?? FillerConfigs["en"];
        // When any line starts with "Me:", only the user's lines are scanned, with the prefix
        // stripped. The [m:ss] marker that follows stays at the start of each line for ScanLine.
        var lines = transcript.Split('\n'); var lineSource = lines.Any(l => l.StartsWith("Me:")) ? lines.Where(l => l.StartsWith("Me:")).Select(l => l[3..].Trim()) : lines;
        var found = new List<(string Word, double Timestamp, string Context)>(); var counts = new Dictionary<string, int>(); var order = new List<string>();
        foreach (var line in lineSource) ScanLine(line, config, found, counts, order);
        // A non-positive duration is treated as 60 seconds, and minutes are floored at one. So 12
        // fillers over 300 seconds give 2.4 per minute.
        var minutes = Math.Max(1.0, (duration > 0 ? duration : 60) / 60.0);
        var rate = found.Count / minutes;
        // Thresholds in fillers per minute: under 2 is low, under 5 moderate, under 10 high, else
        // excessive. The 2.4 example is moderate.
        var assessment = rate < 2 ? "low" : rate < 5 ? "moderate" : rate < 10 ? "high" : "excessive";
        // OrderByDescending is stable, so words with equal counts keep the order they were first
        // seen in.
        var top = order.OrderByDescending(k => counts[k]).Take(3).Select(k => "\"" + k + "\"").ToList();
        var note = found.Count == 0 ? "No filler words detected — nice clean delivery." : $"{found.Count} filler words across the meeting (~{rate:0.0}/min)." + (top.Count > 0 ? " Most common: " + string.Join(", ", top) + "." : "") + (assessment is "high" or "excessive" ? " Try pausing silently where you’d normally reach for a filler." : assessment == "moderate" ? " Room to trim the most frequent ones." : "");
        var instances = new JsonArray();
        // The timestamp is the most recent marker seen earlier on the same line, or 0 when the
        // line had none.
        foreach (var item in found) instances.Add(new JsonObject { ["id"] = Guid.NewGuid().ToString(), ["word"] = item.Word, ["timestamp"] = item.Timestamp, ["surroundingText"] = item.Context });
        return new JsonObject { ["totalCount"] = found.Count, ["countPerMinute"] = rate, ["instances"] = instances, ["assessment"] = assessment, ["comparisonNote"] = note };
    }

    /// <summary>
    /// Tokenizes one line and appends each filler it finds, updating counts and first-seen order.
    /// The timestamp starts at 0 for every line and changes only at [m:ss] markers, so markers
    /// never carry over between lines.
    /// </summary>
    private static void ScanLine(string line, FillerConfig config, List<(string Word, double Timestamp, string Context)> found, Dictionary<string, int> counts, List<string> order)
    {
        // Converts a marker such as [2:05] into a timestamp token of 125 seconds.
        var tokens = TokenRegex.Matches(line).Select(match =>
            match.Groups["m"].Success ? new Token(Timestamp: double.Parse(match.Groups["m"].Value) * 60 + double.Parse(match.Groups["s"].Value)) :
            match.Groups["w"].Success ? new Token(Word: match.Groups["w"].Value) : new Token(Punctuation: match.Groups["p"].Value)).ToList();
        // Rebuilt for every line and sorted by word count, so a three-word phrase such as "por así
        // decirlo" is tried before two-word phrases.
        var phrases = config.Phrases.Select(p => (Phrase: p, Parts: p.Split(' '))).OrderByDescending(p => p.Parts.Length).ToList();
        var words = config.Words.ToHashSet(StringComparer.OrdinalIgnoreCase); var timestamp = 0.0;
        for (var i = 0; i < tokens.Count; i++)
        {
            if (tokens[i].Timestamp is { } marker) { timestamp = marker; continue; }
            if (tokens[i].Word is not { } tokenWord) continue;
            // When no phrase matches, FirstOrDefault returns the default tuple whose Parts is
            // null. That null is how the next two lines detect "no phrase".
            var phraseMatch = phrases.FirstOrDefault(p => PhraseAt(tokens, i, p.Parts));
            var filler = phraseMatch.Parts is null ? null : phraseMatch.Phrase;
            var consumed = phraseMatch.Parts?.Length ?? 1;
            if (filler is null && words.Contains(tokenWord))
            {
                // Lowercased so "Um" and "um" count as one filler. Phrase matches keep the
                // configured lowercase phrase text.
                filler = tokenWord.ToLowerInvariant();
                if (filler == "like")
                {
                    var previous = PreviousWord(tokens, i);
                    if (previous is not null && LikePredecessors.Contains(previous.ToLowerInvariant())) filler = null;
                }
                // "right" counts only when the next non-timestamp token is a comma or a sentence
                // mark, so "right?" counts but "right now" does not.
                if (filler == "right")
                {
                    var next = NextPunctuation(tokens, i); if (next is not ("," or "." or "?" or "!")) filler = null;
                }
            }
            if (filler is null) continue;
            found.Add((filler, timestamp, Context(tokens, i, consumed)));
            // order records each filler the first time it appears, for tie-breaking in the
            // top-three list.
            if (!counts.ContainsKey(filler)) order.Add(filler); counts[filler] = counts.GetValueOrDefault(filler) + 1;
            // Skips the remaining words of a matched phrase so they are not matched again as
            // single fillers.
            if (consumed > 1) i += consumed - 1;
        }
    }
    /// <summary>
    /// Requires consecutive word tokens. A punctuation or timestamp token has a null Word, so "you,
    /// know" does not match "you know".
    /// </summary>
    private static bool PhraseAt(List<Token> tokens, int start, string[] parts) { for (var i = 0; i < parts.Length; i++) if (start + i >= tokens.Count || !string.Equals(tokens[start + i].Word, parts[i], StringComparison.OrdinalIgnoreCase)) return false; return true; }
    /// <summary>
    /// Skips punctuation and timestamp tokens and returns the nearest earlier word on the line, or
    /// null at the start.
    /// </summary>
    private static string? PreviousWord(List<Token> tokens, int index) { for (var i = index - 1; i >= 0; i--) if (tokens[i].Word is { } word) return word; return null; }
    /// <summary>
    /// Skips only timestamp markers. It returns null when the next remaining token is a word or the
    /// line ends.
    /// </summary>
    private static string? NextPunctuation(List<Token> tokens, int index) { for (var i = index + 1; i < tokens.Count; i++) { if (tokens[i].Timestamp is not null) continue; return tokens[i].Punctuation; } return null; }
    /// <summary>
    /// Counts only words. A single-word filler at word position 7 yields words 2 through 12, which
    /// is five before, the filler, and five after, all limited to the current line.
    /// </summary>
    private static string Context(List<Token> tokens, int start, int consumed) { var words = tokens.Select((t, i) => (Word: t.Word, Index: i)).Where(x => x.Word is not null).ToList(); var position = words.FindIndex(x => x.Index == start); return position < 0 ? "" : string.Join(" ", words.Skip(Math.Max(0, position - 5)).Take(consumed + 10).Select(x => x.Word)); }

    /// <summary>
    /// Adds a header line only for fields that are present. A trailing blank line, added when
    /// anything was written, separates the context from the instruction text that follows it.
    /// </summary>
    private static string ContextBlock(Meeting meeting, object? people, object? job)
    {
        var builder = new StringBuilder();
        if (!string.IsNullOrWhiteSpace(meeting.Title)) builder.AppendLine($"Meeting title: {meeting.Title}");
        // Written only when the scheduled end is after the start, as whole minutes with the
        // fraction truncated.
        if (meeting.ScheduledStart is { } start && meeting.ScheduledEnd is { } end && end > start) builder.AppendLine($"Scheduled duration: {(int)(end - start).TotalMinutes} minutes");
        if (meeting.Attendees is { } attendees) builder.AppendLine("Attendees: " + attendees);
        if (people is not null) builder.AppendLine("Known people context:\n" + TruncatedJson(people, 12000));
        if (job is not null) builder.AppendLine("Job context:\n" + TruncatedJson(job, 10000));
        if (builder.Length > 0) builder.AppendLine();
        return builder.ToString();
    }
    /// <summary>
    /// Text past max characters is cut and marked with an ellipsis. Known people are capped at
    /// 12000 characters and job context at 10000.
    /// </summary>
    private static string TruncatedJson(object value, int max) { var text = JsonSerializer.Serialize(value, SupabaseClient.JsonOptions); return text.Length > max ? text[..max] + "…" : text; }
    /// <summary>
    /// Emits one "Speaker: [m:ss] text" line per segment, sorted by start time. For example, 125.7
    /// seconds becomes [2:05], and minutes do not wrap into hours, so 3725 seconds becomes [62:05].
    /// </summary>
    private static string TimestampedTranscript(Meeting meeting)
    {
        var segments = meeting.DecodeTimestampedTranscript();
        if (segments.Count > 0) return string.Join('\n', segments.OrderBy(segment => segment.StartTime).Select(segment => { var minute = (int)(segment.StartTime / 60); var second = (int)(segment.StartTime % 60); var speaker = segment.Speaker == "Me" ? "Me" : meeting.DisplayName(segment); return $"{speaker}: [{minute}:{second:00}] {segment.Text.Trim()}"; }));
        // An untimed transcript gets a single [0:00] marker, so filler instances in it are
        // timestamped 0.
        if (!string.IsNullOrWhiteSpace(meeting.Transcript)) return "[0:00] " + meeting.Transcript;
        return "";
    }
    /// <summary>
    /// Assumes 150 words per minute: 900 whitespace-separated tokens give 360 seconds. The result
    /// is floored at 60 seconds.
    /// </summary>
    private static double EstimateDuration(string text) => Math.Max(60, Regex.Matches(text, @"\S+").Count / 150.0 * 60);

    /// <summary>
    /// Parses the first balanced object after rewriting clock timestamps. It retries once with
    /// trailing commas before } or ] removed, and clones the root so it outlives the disposed
    /// document.
    /// </summary>
    internal static JsonElement? ParseObject(string output)
    {
        var text = ExtractJsonObject(output); if (text is null) return null; text = NormalizeClockTimestamps(text);
        foreach (var candidate in new[] { text, Regex.Replace(text, @",\s*([}\]])", "$1") })
            try { using var document = JsonDocument.Parse(candidate); if (document.RootElement.ValueKind == JsonValueKind.Object) return document.RootElement.Clone(); } catch (JsonException) { }
        return null;
    }
    /// <summary>
    /// Rewrites values of any key containing "timestamp", in any case, from m:ss or h:mm:ss to
    /// plain seconds, quoted or not. "1:24" becomes 84 and "1:02:03" becomes 3723.
    /// </summary>
    internal static string NormalizeClockTimestamps(string json) => Regex.Replace(json, @"(""[A-Za-z_]*timestamp[A-Za-z_]*""\s*:\s*)""?(\d{1,2}):(\d{2})(?::(\d{2}))?""?", match =>
    {
        var first = int.Parse(match.Groups[2].Value, CultureInfo.InvariantCulture); var second = int.Parse(match.Groups[3].Value, CultureInfo.InvariantCulture);
        var seconds = match.Groups[4].Success ? first * 3600 + second * 60 + int.Parse(match.Groups[4].Value, CultureInfo.InvariantCulture) : first * 60 + second;
        return match.Groups[1].Value + seconds.ToString(CultureInfo.InvariantCulture);
    }, RegexOptions.IgnoreCase);
    /// <summary>
    /// Scans from the first '{' and counts brace depth outside string literals, honoring backslash
    /// escapes. It returns the span up to the matching close brace, or null if the object never
    /// closes. Prose or code fences around the object are dropped.
    /// </summary>
    internal static string? ExtractJsonObject(string text)
    {
        var start = text.IndexOf('{'); if (start < 0) return null; var depth = 0; var inString = false; var escaped = false;
        for (var i = start; i < text.Length; i++) { var c = text[i]; if (inString) { if (escaped) escaped = false; else if (c == '\\') escaped = true; else if (c == '"') inString = false; continue; } if (c == '"') inString = true; else if (c == '{') depth++; else if (c == '}') { if (--depth == 0) return text[start..(i + 1)]; } }
        return null;
    }
    /// <summary>
    /// The first listed name present wins. Any non-object element yields null, which lets callers
    /// probe arrays or scalars without checks.
    /// </summary>
    private static JsonElement? Prop(JsonElement element, params string[] names) { foreach (var name in names) if (element.ValueKind == JsonValueKind.Object && element.TryGetProperty(name, out var value)) return value; return null; }
    /// <summary>
    /// Only JSON strings count: a numeric value gives null here.
    /// </summary>
    private static string? Str(JsonElement element, params string[] names) => Prop(element, names) is { ValueKind: JsonValueKind.String } v ? v.GetString() : null;
    /// <summary>
    /// Accepts JSON numbers and numeric strings parsed with the invariant culture, so "84" and 84
    /// both give 84.
    /// </summary>
    private static double? Num(JsonElement element, params string[] names) { var value = Prop(element, names); return value is { ValueKind: JsonValueKind.Number } && value.Value.TryGetDouble(out var d) ? d : value is { ValueKind: JsonValueKind.String } && double.TryParse(value.Value.GetString(), NumberStyles.Float, CultureInfo.InvariantCulture, out d) ? d : null; }
    private static bool Bool(JsonElement element, params string[] names) => Prop(element, names) is { ValueKind: JsonValueKind.True };
    /// <summary>
    /// Maps null, zero, negatives, NaN and infinity to 0. PositiveNullable below maps the same
    /// cases to null.
    /// </summary>
    private static double Positive(double? value) => value is > 0 && double.IsFinite(value.Value) ? value.Value : 0;
    private static double? PositiveNullable(double? value) => value is > 0 && double.IsFinite(value.Value) ? value : null;
    /// <summary>
    /// Writes under the user's application-data folder in ValbeLix/Logs, overwriting any earlier
    /// file with the same name. Every exception is swallowed, so a failed write never interrupts
    /// generation.
    /// </summary>
    private static void DumpDebug(string name, string text) { try { var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ValbeLix", "Logs"); Directory.CreateDirectory(folder); File.WriteAllText(Path.Combine(folder, name), text); } catch { } }
}
