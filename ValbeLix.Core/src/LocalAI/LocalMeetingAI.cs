/*
 * Turns a meeting transcript into a title, markdown notes or insights by prompting the configured
 * inference provider. It reports stage messages through Progress, and every public call sends an
 * empty message when it ends, even on failure. Summarizing first bounds the transcript to a head
 * and a tail. When Sections splits that text into more than one piece, each piece is mapped to a
 * narrative and the narratives are reduced to one source; otherwise the transcript goes straight
 * into the final prompt. For diarized text, a separate call names the speakers, and each name is
 * checked against the transcript before it reaches a prompt. The final notes get two attempts and
 * must pass a shape check.
 */
using System.Text.Json;
using System.Text.RegularExpressions;
using ValbeLix.Core.Diagnostics;
using ValbeLix.Core.Models;

namespace ValbeLix.Core.LocalAI;

/// <summary>Public-safe transcript analysis through an explicitly configured inference provider.</summary>
public sealed class LocalMeetingAI(LocalUserContextProvider userContext)
{
    /// <summary>
    /// System prompt for the reduce step; participantPrompt is appended to it, so the names
    /// resolved once also govern the merged narrative.
    /// </summary>
    private const string ReduceInstructions = "Merge the consecutive meeting-section narratives into one coherent, complete narrative. Keep every decision, action item, owner, timing, key point, rationale, risk, concern, open question, name, number, date, and example. Merge repetition without losing unique detail. Use short prose paragraphs only; do not speculate.";
    /// <summary>
    /// Base system prompt for the final notes; SummarizeAsync appends user notes, profile context
    /// and speaker guidance to it. Its '## ' headings and '- ' bullets are the markers
    /// LooksLikeSummary checks for, so a format change here must be matched there.
    /// </summary>
    private const string SummaryInstructions = """
    Transform the meeting record into terse, factual notes that can be skimmed in under a minute.

    Choose at most four sections from what actually happened, such as Action Items, Decisions, Key Takeaways, Discussion Highlights, Open Questions, Feedback, Updates, Proposals, Risks / Concerns, or Next Steps. Omit empty sections. Only include Open Questions or Risks / Concerns when they were explicitly raised; do not infer them.

    Every heading must be markdown level 2 on its own line, such as "## Action Items". Use at most five bullets per section. Bullets begin at column 0 with "- "; never nest them or use bold as a heading. Each bullet must contain one idea in 12 words or fewer. Prefer fragments. Split or cut comma-joined ideas. Attribute proposals, commitments, or dissent when it matters. Preserve disagreements and ambiguity. Never fabricate information or add analysis.

    Attribution and truth are strict. Before attributing a proposal, commitment, or opinion, check the label on the transcript line where it was said. A decision requires explicit agreement; a proposal or tabled debate is not a decision. An action item requires an explicit commitment, and its owner is the person whose line contains that commitment; write "Owner unclear" instead of guessing. Never introduce a name absent from the transcript, attendee list, or user context. Copy numbers, dates, and amounts exactly; omission is better than a guess.

    Do not include an overall title, H1, timestamps, greetings, logistical chatter, generic filler, a restated agenda, recommendations, code fences, or horizontal rules. Leave one blank line between sections.
    """;

    /// <summary>
    /// Receives stage messages; an empty string marks the end of a public operation and is raised
    /// from finally blocks, so it also arrives after errors.
    /// </summary>
    public event Action<string>? Progress;

    public async Task<string> GenerateTitleAsync(string transcript, CancellationToken ct = default)
    {
        Report("Generating title…");
        try
        {
            // Only 12,000 characters are sent, split 8,000 head and 4,000 tail by Truncate's
            // two-thirds default. Whitespace, then straight and curly quotes and dots are stripped
            // from both ends, so a reply of "Budget Review." becomes Budget Review.
            var text = (await PrivateInference.GenerateAsync(
                "Give this meeting a short, specific label (2-5 words) that captures the core topic. Do not use generic prefixes such as 'Meeting About' or 'Discussion On'. Return only the label, with no quotes, punctuation, or commentary.",
                Truncate(transcript, 12_000),
                maxOutputTokens: 64,
                temperature: 0.3f,
                usesWebSearch: false,
                ct,
                operation: "title").ConfigureAwait(false)).Trim().Trim('"', '\'', '.', '“', '”');
            // A reply made only of whitespace or those stripped characters ends up empty and
            // becomes an error naming the provider, not a blank title.
            if (string.IsNullOrWhiteSpace(text))
                throw new LocalAIException(BYOKSettings.DisplayName(BYOKSettings.Provider) + " returned an empty title.", null);
            return text;
        }
        finally { Report(""); }
    }

    public async Task<string?> SummarizeAsync(
        string transcript,
        string notes = "",
        string? meetingTitle = null,
        IReadOnlyList<string>? attendees = null,
        int? scheduledDurationMinutes = null,
        CancellationToken ct = default,
        Action<string>? onPartial = null)
    {
        // Transcripts over 120,000 characters keep their first 80,000 and last 40,000 characters
        // around a truncation marker, so the bounded text stays near 120,000 characters.
        var bounded = Truncate(transcript, 120_000, 80_000, 40_000);
        // Sections returns the whole text as a single piece up to 200,000 characters; only more
        // than one piece selects the map-reduce branch below.
        var sections = Sections(bounded);
        try
        {
            var profile = userContext.ProfileContext();
            // Diarized capture is detected by the literal "Me:" anywhere in the text. That flag
            // decides whether names are resolved, whether lines are relabelled and whether speaker
            // guidance is added to the prompts.
            var diarized = bounded.Contains("Me:");
            // Resolving speakers costs one extra provider call; non-diarized text gets an empty
            // Participants, so participantPrompt adds nothing.
            var participants = diarized
                ? await ResolveParticipantsAsync(bounded, attendees, profile, ct).ConfigureAwait(false)
                : new Participants(null, null, "");
            var participantPrompt = participants.Prompt;
            string source;
            if (sections.Count > 1)
            {
                // Map step: sections are summarized one call at a time, in order, with at most 900
                // output tokens each, and the narratives keep section order for the reduce call.
                var narratives = new List<string>();
                for (var index = 0; index < sections.Count; index++)
                {
                    Report($"Summarizing section {index + 1} of {sections.Count}");
                    narratives.Add(await PrivateInference.GenerateAsync(
                        MapInstructions(profile, diarized, participantPrompt),
                        sections[index],
                        maxOutputTokens: 900,
                        temperature: 0.2f,
                        usesWebSearch: false,
                        ct,
                        "summary").ConfigureAwait(false));
                }
                Report($"Combining {sections.Count} sections");
                // Reduce step: narratives are labelled Section 1, Section 2 and so on (p is
                // zero-based, hence p + 1) and merged into one source of up to 3,000 tokens.
                source = await PrivateInference.GenerateAsync(
                    ReduceInstructions + participantPrompt,
                    string.Join("\n\n", narratives.Select((n, p) => $"Section {p + 1}:\n{n}")),
                    maxOutputTokens: 3_000, temperature: 0.2f, usesWebSearch: false, ct, "summary")
                    .ConfigureAwait(false);
                Report("Writing meeting notes");
            }
            else
            {
                Report("Generating summary…");
                // With a single section the bounded transcript itself is the source; for diarized
                // text, lines starting with Me: or Them: carry the resolved names instead.
                source = diarized ? RelabelSpeakers(bounded, participants) : bounded;
            }
            var instructions = SummaryInstructions;
            // Optional additions follow in a fixed order: the user's notes, the profile context,
            // then speaker guidance with the participant names.
            if (!string.IsNullOrWhiteSpace(notes)) instructions += "\n\nThe user took these notes during the meeting. Treat them as a signal of importance and integrate them where relevant:\n" + notes;
            if (profile.Length > 0) instructions += "\n\nUser context:\n" + profile;
            if (diarized) instructions += "\n\nSpeaker labels: 'Me' is the user described in the user context. Never use raw labels such as Me, Them, or Speaker 1 as names." + participantPrompt;

            // Metadata lines appear only for a non-blank title, a non-empty attendee list and a
            // positive duration; with none of them the prompt is just the intro and the source.
            var metadata = new List<string>();
            if (!string.IsNullOrWhiteSpace(meetingTitle)) metadata.Add("Title: " + meetingTitle);
            if (attendees is { Count: > 0 }) metadata.Add("Attendees: " + string.Join(", ", attendees));
            if (scheduledDurationMinutes is > 0) metadata.Add($"Scheduled duration: {scheduledDurationMinutes} minutes");
            var intro = sections.Count > 1
                ? "Transcript (distilled into a faithful narrative; treat it as the complete meeting record):"
                : "Transcript:";
            var prompt = metadata.Count == 0
                ? intro + "\n" + source
                : $"Meeting metadata:\n{string.Join("\n", metadata)}\n\n{intro}\n{source}";
            // Two attempts, at temperature 0.3 and then 0.5. An exception, cancellation included,
            // or an output rejected by LooksLikeSummary is recorded and the next temperature is
            // tried; after both, the last recorded error is thrown.
            Exception? lastError = null;
            foreach (var temperature in new[] { 0.3f, 0.5f })
            {
                try
                {
                    string output;
                    if (onPartial is null)
                    {
                        output = await PrivateInference.GenerateAsync(
                            instructions, prompt,
                            maxOutputTokens: 2_048,
                            temperature: temperature,
                            usesWebSearch: false,
                            ct, "summary").ConfigureAwait(false);
                    }
                    else
                    {
                        // Relay the summary as it is written, so the caller can
                        // render it progressively instead of waiting for the
                        // whole generation to finish.
                        var collected = new System.Text.StringBuilder();
                        // An empty partial is sent before each attempt, so text streamed during a
                        // rejected first attempt is replaced when the retry starts.
                        onPartial("");
                        output = await PrivateInference.GenerateStreamingAsync(
                            instructions, prompt,
                            onPiece: piece =>
                            {
                                // Each callback receives the whole text so far, minus leading
                                // whitespace, not just the new piece; the returned output, not
                                // this buffer, is what gets validated.
                                collected.Append(piece);
                                onPartial(collected.ToString().TrimStart());
                            },
                            maxOutputTokens: 2_048,
                            temperature: temperature,
                            ct, "summary").ConfigureAwait(false);
                    }
                    if (LooksLikeSummary(output)) return output;
                    lastError = new LocalAIException(ProviderName + " returned an invalid summary.", null);
                }
                catch (Exception error)
                {
                    lastError = error;
                }
            }
            throw lastError ?? new LocalAIException(ProviderName + " returned an empty summary.", null);
        }
        finally { Report(""); }
    }

    public async Task<LocalInsightsResult> GenerateInsightsAsync(Meeting meeting, object? knownPeople, object? jobContext, string locale, CancellationToken ct = default)
    {
        try
        {
            Report("Classifying meeting…");
            var full = await userContext.FullContextAsync(ct).ConfigureAwait(false);
            // Classification is delegated along with the full user context, and that generator's
            // stage messages are forwarded through Progress before the finally block clears the
            // status.
            return await LocalInsightsGenerator.GenerateAsync(meeting, knownPeople, jobContext, full, locale, message => Report(message), ct).ConfigureAwait(false);
        }
        finally { Report(""); }
    }

    private static string ProviderName => BYOKSettings.DisplayName(BYOKSettings.Provider);

    /// <summary>
    /// Accepts trimmed text of at least 40 characters that does not start with "thinking" and does
    /// not contain either reasoning phrase. It must also have structure: a '## ' heading or a '- '
    /// bullet at the start or after a newline, or TL;DR in any case. Plain prose of any length
    /// fails.
    /// </summary>
    public static bool LooksLikeSummary(string text)
    {
        var normalized = text.Trim();
        if (normalized.Length < 40) return false;
        var lowered = normalized.ToLowerInvariant();
        if (lowered.StartsWith("thinking") || lowered.Contains("thinking process") || lowered.Contains("wait, one more check")) return false;
        return normalized.StartsWith("## ") || normalized.Contains("\n## ") || normalized.StartsWith("- ") || normalized.Contains("\n- ") || normalized.Contains("TL;DR", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Up to 200,000 characters the transcript is one section. Longer text drops empty lines and is
    /// packed line by line; a section closes before a line that would take it past about 6,000
    /// characters. Only a single very long line can make a section exceed 12,000 characters, and
    /// such a section is re-split at sentence ends.
    /// </summary>
    public static IReadOnlyList<string> Sections(string transcript)
    {
        if (transcript.Length <= 200_000) return [transcript];
        var sections = new List<string>();
        var current = "";
        foreach (var line in transcript.Split('\n', StringSplitOptions.RemoveEmptyEntries))
        {
            if (current.Length > 0 && current.Length + line.Length > 6_000) { sections.Add(current); current = ""; }
            current += (current.Length == 0 ? "" : "\n") + line;
        }
        if (current.Length > 0) sections.Add(current);
        return sections.SelectMany(section => section.Length > 12_000 ? SplitSentences(section, 6_000) : new[] { section }).ToList();
    }

    /// <summary>
    /// Defaults give two thirds to the head and the rest to the tail: a maximum of 9,000 keeps the
    /// first 6,000 and last 3,000 characters. The marker makes the result slightly longer than
    /// maximum. Explicit head and tail values must sum to at most maximum, or the slices could
    /// overlap or run past the text.
    /// </summary>
    public static string Truncate(string text, int maximum, int? head = null, int? tail = null)
    {
        if (text.Length <= maximum) return text;
        var headSize = head ?? (maximum * 2 / 3);
        var tailSize = tail ?? (maximum - headSize);
        return text[..headSize] + "\n\n[...transcript truncated...]\n\n" + text[^tailSize..];
    }

    /// <summary>
    /// Splits after '.', '!' or '?' followed by whitespace, discarding that whitespace, then
    /// greedily joins sentences with single spaces into chunks of about target characters. A
    /// sentence longer than target becomes its own oversized chunk.
    /// </summary>
    private static IEnumerable<string> SplitSentences(string text, int target)
    {
        var sentences = Regex.Split(text, @"(?<=[.!?])\s+");
        var current = "";
        foreach (var sentence in sentences)
        {
            if (current.Length > 0 && current.Length + sentence.Length > target)
            {
                yield return current;
                current = "";
            }
            current += (current.Length == 0 ? "" : " ") + sentence;
        }
        if (current.Length > 0) yield return current;
    }

    /// <summary>Who is speaking. The microphone is the user by definition; everyone else is decided by name.</summary>
    private sealed record Participants(string? Me = null, IReadOnlyList<string>? Them = null, string Prompt = "");

    private static async Task<Participants> ResolveParticipantsAsync(
        string transcript, IReadOnlyList<string>? attendees, string context, CancellationToken ct)
    {
        // Cancellation propagates, but any other failure, whether in the provider call or in JSON
        // handling, yields an empty Participants, so summarizing continues without names.
        try
        {
            var known = attendees is { Count: > 0 } ? "Known attendees: " + string.Join(", ", attendees) : "Known attendees: none";
            var instructions = "Identify the people who are actually speaking in this meeting transcript. " +
                "'Me' is the user; 'Them' is everyone else who speaks. " +
                "A name belongs to a speaker only if that speaker introduces themselves with it ('I'm Sam') or another speaker addresses them by it ('Thanks, Sam'). " +
                "A person merely mentioned is not a participant. Never guess. " +
                "Return exactly one JSON object: {\"me\":\"first name or null\",\"me_evidence\":\"exact transcript line or null\",\"them\":[\"first name\"],\"them_evidence\":[\"exact transcript line\"]}.";
            // The provider sees at most 9,000 characters (6,000 head, 3,000 tail) plus a user
            // context cut to 1,500. The same excerpt, lowercased, is the text that quoted evidence
            // must appear in.
            var excerpt = Truncate(transcript, 9_000);
            var prompt = $"{known}\nUser context: {Truncate(context, 1_500)}\n\nTranscript excerpt:\n{excerpt}";
            // Runs at temperature 0.1 with 256 tokens; a reply that ParseObject does not return as
            // a JsonElement yields an empty Participants.
            var json = LocalInsightsGenerator.ParseObject(
                await PrivateInference.GenerateAsync(instructions, prompt, 256, 0.1f, false, ct, "summary").ConfigureAwait(false));
            if (json is not JsonElement element) return new Participants();

            var haystack = excerpt.ToLowerInvariant();
            // A name is kept only if it is non-blank and not the word null, and has evidence of at
            // least 4 characters that contains the name case-insensitively. That evidence, or at
            // least its first 24 characters, must also occur in the lowercased excerpt.
            string? Verified(string? name, string? evidence)
            {
                name = name?.Trim();
                evidence = evidence?.Trim();
                if (string.IsNullOrWhiteSpace(name) || name.Equals("null", StringComparison.OrdinalIgnoreCase)) return null;
                if (string.IsNullOrWhiteSpace(evidence) || evidence.Length < 4) return null;
                // The name must occur on the quoted line, and the line must be real.
                if (!evidence.Contains(name, StringComparison.OrdinalIgnoreCase)) return null;
                var quoted = evidence.ToLowerInvariant();
                var fragment = quoted[..Math.Min(24, quoted.Length)];
                if (!haystack.Contains(quoted) && !haystack.Contains(fragment)) return null;
                return name;
            }
            var me = Verified(Text(element, "me"), Text(element, "me_evidence"));
            var them = new List<string>();
            if (element.TryGetProperty("them", out var others) && others.ValueKind == JsonValueKind.Array)
            {
                var names = others.EnumerateArray()
                    .Where(value => value.ValueKind == JsonValueKind.String)
                    .Select(value => value.GetString()?.Trim())
                    .Where(value => !string.IsNullOrWhiteSpace(value)).ToList();
                // Evidence pairs with names by index in the filtered name list; a name with no
                // string quote at its index fails verification.
                var evidence = element.TryGetProperty("them_evidence", out var quotes) && quotes.ValueKind == JsonValueKind.Array
                    ? quotes.EnumerateArray().Select(value => value.ValueKind == JsonValueKind.String ? value.GetString() : null).ToList()
                    : new List<string?>();
                for (var index = 0; index < names.Count; index++)
                {
                    var verified = Verified(names[index], index < evidence.Count ? evidence[index] : null);
                    if (verified is not null) them.Add(verified);
                }
            }

            // With no verified other speaker, the prompt tells the provider to refer to them by
            // role, so it does not borrow the name of someone merely mentioned.
            var clauses = new List<string>();
            if (me is not null) clauses.Add($"\"Me\" is {me}.");
            if (them.Count > 0) clauses.Add($"\"Them\" is {string.Join(" and ", them)}.");
            else clauses.Add("The other participant's name is not stated. Refer to them as 'the other participant' or by role; never assign a mentioned third party's name.");
            return new Participants(me, them, "\n\nParticipants: " + string.Join(' ', clauses) +
                " Always use these names. Never substitute 'the prospect', 'the speaker', 'the interviewer', or 'the user'.");
        }
        catch (OperationCanceledException) { throw; }
        catch { return new Participants(); }
    }

    /// <summary>Rewrite raw capture labels (Me:/Them:) into readable speaker names.</summary>
    private static string RelabelSpeakers(string transcript, Participants participants)
    {
        // Me keeps its raw label when unresolved. Them becomes the single verified name, the
        // generic Them for several, or Other participant for none. Only lines starting exactly
        // with Me: or Them: are rewritten, so "Them: Sounds good" becomes "Sam: Sounds good" when
        // Sam is the one name.
        var me = participants.Me is { Length: > 0 } name ? name : "Me";
        var them = participants.Them?.Count == 1 ? participants.Them[0]
            : participants.Them is { Count: > 1 } ? "Them" : "Other participant";
        return string.Join('\n', transcript.Split('\n').Select(line =>
            line.StartsWith("Me:") ? me + ":" + line[3..]
            : line.StartsWith("Them:") ? them + ":" + line[5..]
            : line));
    }

    /// <summary>
    /// Map-step system prompt; speaker guidance and participant names are added only for diarized
    /// text, and the profile only when it is non-empty.
    /// </summary>
    private static string MapInstructions(string context, bool diarized, string participants) =>
        "You are distilling one section of a meeting transcript into a dense, factual narrative. " +
        "Capture every fact, topic, decision, rationale, risk, concern, open question, and action item, including owners and timing. " +
        "Keep names, numbers, dates, prices, product names, and quoted phrases exact. Drop only filler, false starts, and exact repetition. " +
        "Use continuous prose only: no headings, bullets, labels, or invented information." +
        (diarized ? " 'Me' is the user. Never treat raw speaker labels as names." + participants : "") +
        (context.Length > 0 ? "\n\nUser context:\n" + context : "");

    /// <summary>
    /// Does nothing when no handler is subscribed.
    /// </summary>
    private void Report(string message) => Progress?.Invoke(message);

    /// <summary>The string value of a JSON property, or null when it is absent or not text.</summary>
    internal static string? Text(JsonElement element, string property) =>
        element.TryGetProperty(property, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;
}
