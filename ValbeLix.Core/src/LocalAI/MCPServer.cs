/*
 * Runs a line-delimited JSON-RPC 2.0 loop over standard input and output that answers MCP
 * initialize, ping, tools/list and tools/call requests from the local meeting archive. RunAsync
 * reads each non-blank line and passes it to Handle, then writes back any reply. Handle parses the
 * message, drops notifications, and sends tool calls through CallTool to one of nine tool methods.
 * Each tool call reloads the archive through Meetings() and rebuilds the people list through
 * People(), so nothing but constants is kept between calls. List-style tools page with an
 * "offset:N" cursor that AddCursor writes and Offset reads back.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;

namespace ValbeLix.Core.LocalAI
{
    /// <summary>
    /// Read-only Model Context Protocol (JSON-RPC 2.0 over stdio) server.
    /// Exposes the local meeting archive as tools so any MCP-aware assistant
    /// reads it with bounded queries.
    /// </summary>
    public static class MCPServer
    {
        public const string ServerName = "valbelix";
        public const string ServerVersion = "1.0.0";
        /// <summary>
        /// Sent back in the initialize result as is, without comparing it with the version the
        /// client asks for.
        /// </summary>
        public const string ProtocolVersion = "2025-06-18";

        /// <summary>
        /// Returned once in the initialize result as guidance for the client on which tools to call
        /// first.
        /// </summary>
        private const string Instructions =
            "Read-only access to the local ValbeLix meeting archive, including "
            + "notes, summaries, coaching insights, speaker-attributed transcripts, "
            + "and people. Start with list_meetings, search, list_people, or "
            + "archive_stats, then fetch bounded detail. Follow next_cursor for more.";

        /// <summary>
        /// Output must stay unindented because every response is written as one line and the client
        /// splits messages on newlines; indented JSON would break that framing.
        /// </summary>
        private static readonly JsonSerializerOptions JsonOptions = new()
        {
            WriteIndented = false,
        };

        /// <summary>
        /// Returns 0 only when ReadLineAsync yields null at end of input. Cancelling ct surfaces as
        /// an exception from the awaited reads and writes, not as a return value.
        /// </summary>
        public static async Task<int> RunAsync(CancellationToken ct = default)
        {
            string? line;
            while ((line = await Console.In.ReadLineAsync(ct).ConfigureAwait(false)) != null)
            {
                // Blank lines are skipped and get no reply.
                if (string.IsNullOrWhiteSpace(line))
                    continue;
                // Handle returns null for notifications, so nothing is written for them.
                var response = Handle(line);
                if (response == null)
                    continue; // notification
                await Console.Out.WriteLineAsync(response.AsMemory(), ct).ConfigureAwait(false);
                // Flushing after every reply lets the client see each response at once, not only
                // when the output buffer fills.
                await Console.Out.FlushAsync(ct).ConfigureAwait(false);
            }
            return 0;
        }

        // MARK: - Dispatch

        internal static string? Handle(string line)
        {
            // Any failure is caught here, including invalid JSON, a literal null and a top-level
            // array or scalar (AsObject throws for those). Each one becomes a -32700 error with a
            // null id.
            JsonObject message;
            try
            {
                message = JsonNode.Parse(line)?.AsObject()
                    ?? throw new JsonException("not an object");
            }
            catch
            {
                return RpcError(null, -32700, "parse error");
            }

            // Presence of the key decides this, so a message with "id": null is still treated as a
            // request and answered.
            if (!message.ContainsKey("id"))
                return null; // notification
            // A JsonNode can have only one parent, and the id is about to be attached to the
            // response object while message still owns it. The clone avoids the exception that
            // attaching it directly would raise.
            var id = message["id"]?.DeepClone();
            // A missing or non-string method becomes "", which reaches the default branch and
            // yields -32601 "unknown method " with nothing after it.
            var method = message["method"] is JsonValue methodValue
                && methodValue.TryGetValue<string>(out var methodName) ? methodName : "";

            try
            {
                switch (method)
                {
                    case "initialize":
                        return RpcResult(id, new JsonObject
                        {
                            ["protocolVersion"] = ProtocolVersion,
                            ["capabilities"] = new JsonObject { ["tools"] = new JsonObject() },
                            ["serverInfo"] = new JsonObject
                            {
                                ["name"] = ServerName,
                                ["version"] = ServerVersion,
                            },
                            ["instructions"] = Instructions,
                        });
                    case "ping":
                        return RpcResult(id, new JsonObject());
                    case "tools/list":
                        return RpcResult(id, new JsonObject { ["tools"] = ToolDefinitions() });
                    case "tools/call":
                        return CallTool(id, message["params"] as JsonObject);
                    default:
                        return RpcError(id, -32601, "unknown method " + method);
                }
            }
            catch (ToolException ex)
            {
                // Expected tool failures such as a bad id are reported as a normal JSON-RPC result
                // with isError true. The message therefore reaches the model as tool content and
                // not as a protocol error.
                return ToolResult(id, new JsonObject { ["error"] = ex.Message }, error: true);
            }
            catch (Exception ex)
            {
                // Unexpected exceptions are treated the same way, for example GetValue on a value
                // of the wrong JSON type. The raw exception message becomes the error text.
                return ToolResult(id, new JsonObject { ["error"] = ex.Message }, error: true);
            }
        }

        private static string CallTool(JsonNode? id, JsonObject? parameters)
        {
            // A missing name becomes "" and ends in "unknown tool". A non-string name makes
            // GetValue throw, which Handle reports as a tool error.
            var name = parameters?["name"]?.GetValue<string>() ?? "";
            // Missing or non-object arguments become an empty object, so each tool sees absent
            // keys as null and applies its defaults.
            var args = parameters?["arguments"] as JsonObject ?? new JsonObject();
            JsonObject result = name switch
            {
                "list_meetings" => ListMeetings(args),
                "search" => Search(args),
                "get_meeting" => GetMeeting(args),
                "get_transcript_segment" => TranscriptPage(args),
                "list_people" => ListPeople(args),
                "get_person" => GetPerson(args),
                "get_meeting_insights" => MeetingInsights(args),
                "archive_stats" => ArchiveStats(),
                "get_trends" => Trends(args),
                _ => throw new ToolException("unknown tool " + name),
            };
            // Only reached when the tool returned normally; exceptions skip this and are wrapped
            // by Handle instead.
            return ToolResult(id, result, error: false);
        }

        /// <summary>
        /// The tool's object is serialized to a string inside a single text content item. Clients
        /// therefore receive the tool payload as JSON encoded within JSON.
        /// </summary>
        private static string ToolResult(JsonNode? id, JsonObject result, bool error)
            => RpcResult(id, new JsonObject
            {
                ["content"] = new JsonArray(new JsonObject
                {
                    ["type"] = "text",
                    ["text"] = result.ToJsonString(JsonOptions),
                }),
                ["isError"] = error,
            });

        /// <summary>
        /// The id is echoed as given and may be null, which serializes as "id": null.
        /// </summary>
        private static string RpcResult(JsonNode? id, JsonObject result)
            => new JsonObject { ["jsonrpc"] = "2.0", ["id"] = id, ["result"] = result }
                .ToJsonString(JsonOptions);

        private static string RpcError(JsonNode? id, int code, string message)
            => new JsonObject
            {
                ["jsonrpc"] = "2.0",
                ["id"] = id,
                ["error"] = new JsonObject { ["code"] = code, ["message"] = message },
            }.ToJsonString(JsonOptions);

        // MARK: - Tool definitions

        private static JsonArray ToolDefinitions() => new()
        {
            Tool(
                "list_meetings",
                "List meetings newest-first, optionally filtered by date or participant.",
                new JsonObject
                {
                    ["from"] = StringProperty("ISO date"),
                    ["to"] = StringProperty("ISO date"),
                    ["participant"] = StringProperty(),
                    ["limit"] = NumberProperty(),
                    ["cursor"] = StringProperty(),
                }),
            Tool(
                "search",
                "Search titles, summaries, notes, and timestamped transcripts with provenance.",
                new JsonObject
                {
                    ["query"] = StringProperty(),
                    ["scope"] = StringProperty("all, notes, or transcripts"),
                    ["limit"] = NumberProperty(),
                    ["cursor"] = StringProperty(),
                },
                required: "query"),
            Tool(
                "get_meeting",
                "Get one meeting's metadata, participants, summary, notes, and recommendations.",
                new JsonObject { ["id"] = StringProperty() },
                required: "id"),
            Tool(
                "get_transcript_segment",
                "Get one bounded page of a meeting transcript.",
                new JsonObject
                {
                    ["meeting_id"] = StringProperty(),
                    ["around_ts"] = NumberProperty(),
                    ["limit"] = NumberProperty(),
                    ["cursor"] = StringProperty(),
                },
                required: "meeting_id"),
            Tool(
                "list_people",
                "List people aggregated from attendees and named speakers.",
                new JsonObject
                {
                    ["query"] = StringProperty(),
                    ["limit"] = NumberProperty(),
                }),
            Tool(
                "get_person",
                "Get a person's identity and meeting history.",
                new JsonObject { ["id"] = StringProperty() },
                required: "id"),
            Tool(
                "get_meeting_insights",
                "Get the complete coaching analysis for one meeting.",
                new JsonObject { ["id"] = StringProperty() },
                required: "id"),
            Tool(
                "archive_stats",
                "Get archive counts, date range, recorded hours, and frequent participants.",
                new JsonObject()),
            Tool(
                "get_trends",
                "Aggregate talk share, filler rate, meeting types, and participants over a date range.",
                new JsonObject
                {
                    ["from"] = StringProperty(),
                    ["to"] = StringProperty(),
                }),
        };

        // MARK: - Tools

        private static List<Models.Meeting> Meetings()
            => LocalMeetingRepository.LoadAll()
                .OrderByDescending(meeting => meeting.CreatedAt ?? DateTimeOffset.MinValue)
                .ToList();

        private static JsonObject ListMeetings(JsonObject args)
        {
            var meetings = DateFiltered(Meetings(), args);
            var participant = StringArg(args, "participant")?.ToLowerInvariant();
            if (!string.IsNullOrEmpty(participant))
                meetings = meetings
                    .Where(m => Participants(m).Any(p =>
                        p.Contains(participant, StringComparison.OrdinalIgnoreCase)))
                    .ToList();
            // Defaults to 20 and is clamped to 1–100, so a requested 500 returns 100 and 0 returns
            // 1.
            var limit = IntArg(args, "limit", 20, 100);
            var offset = Offset(args);
            // Paging runs over the filtered list, which is already newest-first from Meetings().
            var page = meetings.Skip(offset).Take(limit);
            var result = new JsonObject
            {
                ["meetings"] = new JsonArray(page.Select(m => (JsonNode?)new JsonObject
                {
                    // Duration is treated as seconds and truncated, so 119 seconds reports 1
                    // minute and a missing duration reports 0.
                    ["id"] = m.Id.ToString(),
                    ["title"] = m.Title,
                    ["date"] = Iso(m.CreatedAt),
                    ["duration_minutes"] = (int)((m.Duration ?? 0) / 60),
                    ["participants"] = Strings(Participants(m)),
                    ["has_transcript"] = !string.IsNullOrWhiteSpace(m.Transcript),
                    ["has_summary"] = !string.IsNullOrWhiteSpace(m.Summary),
                }).ToArray()),
                ["total"] = meetings.Count,
            };
            // total is the size of the whole filtered list, not of the page. next_cursor appears
            // only while items remain.
            AddCursor(result, offset, limit, meetings.Count);
            return result;
        }

        private static JsonObject Search(JsonObject args)
        {
            // The query is trimmed before matching, and a blank or missing query is rejected with
            // a ToolException.
            var query = StringArg(args, "query")?.Trim();
            if (string.IsNullOrEmpty(query))
                throw new ToolException("query is required");
            // Only "transcripts" and "notes" narrow the search. Any other value, including a
            // misspelling, searches both parts like "all".
            var scope = StringArg(args, "scope") ?? "all";
            var hits = new List<JsonNode?>();
            // Hits come out grouped by meeting, newest first. Within one meeting, title, summary
            // and notes hits come before transcript hits.
            foreach (var meeting in Meetings())
            {
                // Each hit needs a fresh object because every hit is changed and added to the
                // array as its own node.
                JsonObject Base() => new()
                {
                    ["meeting_id"] = meeting.Id.ToString(),
                    ["title"] = meeting.Title,
                    ["date"] = Iso(meeting.CreatedAt),
                };
                if (scope != "transcripts")
                {
                    foreach (var (kind, text) in new[]
                    {
                        ("title", meeting.Title),
                        ("summary", meeting.Summary),
                        ("notes", meeting.Notes),
                    })
                    {
                        // Each text field yields at most one hit, excerpted around the first
                        // occurrence of the query only.
                        var excerpt = Excerpt(text, query);
                        if (excerpt == null) continue;
                        var hit = Base();
                        hit["kind"] = kind;
                        hit["excerpt"] = excerpt;
                        hits.Add(hit);
                    }
                }
                if (scope != "notes")
                {
                    // Every transcript segment that contains the query becomes its own hit. The
                    // whole archive is scanned before paging, so a smaller limit does not reduce
                    // the work.
                    foreach (var segment in meeting.DecodeTimestampedTranscript()
                                 .Where(s => s.Text.Contains(query, StringComparison.OrdinalIgnoreCase)))
                    {
                        var hit = Base();
                        hit["kind"] = "transcript";
                        hit["speaker"] = meeting.DisplayName(segment);
                        hit["ts_sec"] = (int)segment.StartTime;
                        // The excerpt is the first 300 characters of the segment, not a window
                        // centred on the match.
                        hit["excerpt"] = segment.Text.Substring(0, Math.Min(300, segment.Text.Length));
                        hits.Add(hit);
                    }
                }
            }
            // Defaults to 10 and is clamped to 1–50.
            var limit = IntArg(args, "limit", 10, 50);
            var offset = Offset(args);
            var result = new JsonObject
            {
                ["hits"] = new JsonArray(hits.Skip(offset).Take(limit).ToArray()),
                ["total"] = hits.Count,
            };
            AddCursor(result, offset, limit, hits.Count);
            return result;
        }

        private static JsonObject GetMeeting(JsonObject args)
        {
            // Meeting throws a ToolException for a non-uuid id or for an id missing from the
            // archive.
            var meeting = Meeting(args["id"]);
            // Summary and notes are each cut to their first 50,000 characters; a null field
            // becomes an empty string.
            JsonObject result = new()
            {
                ["id"] = meeting.Id.ToString(),
                ["title"] = meeting.Title,
                ["date"] = Iso(meeting.CreatedAt),
                ["duration_minutes"] = (int)((meeting.Duration ?? 0) / 60),
                ["participants"] = Strings(Participants(meeting)),
                ["summary"] = Prefix(meeting.Summary, 50_000),
                ["notes"] = Prefix(meeting.Notes, 50_000),
                ["transcript_lines"] = meeting.DecodeTimestampedTranscript().Count,
            };
            // Recommendations are added only when the insights value is a JSON object that has
            // that property. The element is re-parsed from its raw text into a JsonNode tree so it
            // can be inserted into the result.
            if (meeting.Insights is { ValueKind: JsonValueKind.Object } insights
                && insights.TryGetProperty("recommendations", out var recs))
                result["recommendations"] = JsonNode.Parse(recs.GetRawText());
            return result;
        }

        private static JsonObject TranscriptPage(JsonObject args)
        {
            var meeting = Meeting(args["meeting_id"]);
            var segments = meeting.DecodeTimestampedTranscript();
            // Defaults to 40 lines and is clamped to 1–200.
            var limit = IntArg(args, "limit", 40, 200);
            var offset = Offset(args);
            // Without timestamped segments, the plain transcript is split on newlines with empty
            // lines dropped. In this branch around_ts is ignored and only the cursor offset
            // applies.
            if (segments.Count == 0)
            {
                var lines = (meeting.Transcript ?? "").Split('\n', StringSplitOptions.RemoveEmptyEntries);
                JsonObject paged = new()
                {
                    ["meeting_id"] = meeting.Id.ToString(),
                    ["title"] = meeting.Title,
                    ["total_lines"] = lines.Length,
                    ["note"] = "This transcript has no timestamps or speaker attribution.",
                    ["lines"] = new JsonArray(lines.Skip(offset).Take(limit)
                        .Select((string line) => (JsonNode?)new JsonObject { ["text"] = line }).ToArray()),
                };
                AddCursor(paged, offset, limit, lines.Length);
                return paged;
            }
            // around_ts is used only when no cursor is given, so once paging has started the
            // cursor decides the position. A non-numeric around_ts makes GetValue throw, which is
            // reported as a tool error.
            if (args["around_ts"]?.GetValue<double>() is double around && args["cursor"] == null)
            {
                // Picks the first segment that starts at or after the requested time. If none
                // does, it picks the last segment.
                var first = segments.FindIndex(s => s.StartTime >= around);
                if (first < 0) first = segments.Count - 1;
                offset = Math.Max(0, first - limit / 2);
            }
            JsonObject result = new()
            {
                ["meeting_id"] = meeting.Id.ToString(),
                ["title"] = meeting.Title,
                ["total_lines"] = segments.Count,
                ["lines"] = new JsonArray(segments.Skip(offset).Take(limit).Select(s => (JsonNode?)new JsonObject
                {
                    ["ts_sec"] = (int)s.StartTime,
                    ["speaker"] = meeting.DisplayName(s),
                    ["text"] = s.Text,
                }).ToArray()),
            };
            // The cursor continues from the centred offset, so the following pages move forward
            // from the window around around_ts.
            AddCursor(result, offset, limit, segments.Count);
            return result;
        }

        // A distinct participant: the same person is often recorded under several
        // aliases.
        private sealed class ArchivePerson
        {
            /// <summary>
            /// Either a lowercased email address or "name:" plus the lowercased name, as set in
            /// People.
            /// </summary>
            public string Id = "";
            public string Name = "";
            public string? Email;
            /// <summary>
            /// A set, so a person who appears several times in one meeting counts that meeting
            /// once.
            /// </summary>
            public HashSet<Guid> MeetingIds = new();
        }

        private static List<ArchivePerson> People(List<Models.Meeting> meetings)
        {
            // Keys compare case-insensitively, so "Ann Lee" and "ann lee" collapse into one entry.
            var people = new Dictionary<string, ArchivePerson>(StringComparer.OrdinalIgnoreCase);

            // The first occurrence of a key fixes the entry's id, name and email. Later aliases
            // with the same key only add meeting ids.
            ArchivePerson Get(string key, string id, string name, string? email = null)
            {
                if (!people.TryGetValue(key, out var person))
                    people[key] = person = new ArchivePerson { Id = id, Name = name, Email = email };
                return person;
            }

            foreach (var meeting in meetings)
            {
                // Attendee strings and manually added emails are both parsed for an address.
                foreach (var attendee in Attendees(meeting)
                             .Concat(meeting.ManualPersonEmails ?? new()))
                {
                    var email = Email(attendee);
                    var name = email != null
                        ? System.Text.RegularExpressions.Regex
                            .Replace(attendee, @"\s*<" + System.Text.RegularExpressions.Regex.Escape(email) + @">\s*", "")
                            .Trim()
                        : attendee.Trim();
                    if (name.Length == 0 && email != null)
                        name = email.Split('@')[0];
                    // Keyed by email when there is one, so the same person recorded
                    // under two source aliases collapses into one entry.
                    var person = Get(
                        email ?? name,
                        email ?? "name:" + name.ToLowerInvariant(),
                        name,
                        email);
                    person.MeetingIds.Add(meeting.Id);
                }
                foreach (var speakerName in meeting.SpeakerNames?.Values ?? Enumerable.Empty<string>())
                {
                    // Blank speaker labels are skipped so they do not form an unnamed person.
                    if (string.IsNullOrWhiteSpace(speakerName)) continue;
                    var person = Get(speakerName,
                        "name:" + speakerName.ToLowerInvariant(), speakerName);
                    person.MeetingIds.Add(meeting.Id);
                }
            }
            // The order is whatever the dictionary enumerates; callers sort or match on it
            // themselves.
            return people.Values.ToList();
        }

        private static JsonObject ListPeople(JsonObject args)
        {
            var meetings = Meetings();
            var people = People(meetings);
            var query = StringArg(args, "query");
            // The query is a case-insensitive substring match on the name or the email.
            if (!string.IsNullOrEmpty(query))
                people = people.Where(p => p.Name.Contains(query, StringComparison.OrdinalIgnoreCase)
                    || (p.Email?.Contains(query, StringComparison.OrdinalIgnoreCase) ?? false))
                    .ToList();
            // Because meetings are newest-first, the first meeting a person attended is their most
            // recent one. People whose meetings all lack CreatedAt get null, which sorts last in
            // descending order.
            people = people.OrderByDescending(p =>
                meetings.FirstOrDefault(m => p.MeetingIds.Contains(m.Id))?.CreatedAt).ToList();
            // Defaults to 50 and is clamped to 1–200. This tool has no cursor, so people beyond
            // the limit cannot be paged to.
            var limit = IntArg(args, "limit", 50, 200);
            return new JsonObject
            {
                ["people"] = new JsonArray(people.Take(limit).Select(p => (JsonNode?)new JsonObject
                {
                    ["id"] = p.Id,
                    ["name"] = p.Name,
                    ["email"] = p.Email,
                    ["meeting_count"] = p.MeetingIds.Count,
                    ["last_met"] = Iso(meetings.FirstOrDefault(m => p.MeetingIds.Contains(m.Id))?.CreatedAt),
                }).ToArray()),
                ["total"] = people.Count,
            };
        }

        private static JsonObject GetPerson(JsonObject args)
        {
            var raw = StringArg(args, "id")?.Trim();
            if (string.IsNullOrEmpty(raw))
                throw new ToolException("a person id or name is required");
            var meetings = Meetings();
            // The three tests are applied to each person in People order, and the first person
            // passing any of them is returned. An email lookup works through Id, because emailed
            // people use the address as their id.
            var person = People(meetings).FirstOrDefault(p =>
                   p.Id.Equals(raw, StringComparison.OrdinalIgnoreCase)
                || p.Name.Equals(raw, StringComparison.OrdinalIgnoreCase)
                || p.Name.Contains(raw, StringComparison.OrdinalIgnoreCase))
                ?? throw new ToolException("no person matching '" + raw + "' in the archive; try list_people");
            // The person's meetings are listed newest-first, following the order from Meetings().
            return new JsonObject
            {
                ["id"] = person.Id,
                ["name"] = person.Name,
                ["email"] = person.Email,
                ["meetings"] = new JsonArray(meetings.Where(m => person.MeetingIds.Contains(m.Id))
                    .Select(m => (JsonNode?)new JsonObject
                    {
                        ["id"] = m.Id.ToString(),
                        ["title"] = m.Title,
                        ["date"] = Iso(m.CreatedAt),
                    }).ToArray()),
            };
        }

        /// <summary>
        /// Returns the stored insights whole, whatever their JSON kind. The note is set only when
        /// Insights is null; otherwise it serializes as null.
        /// </summary>
        private static JsonObject MeetingInsights(JsonObject args)
        {
            var meeting = Meeting(args["id"]);
            return new JsonObject
            {
                ["meeting_id"] = meeting.Id.ToString(),
                ["title"] = meeting.Title,
                ["date"] = Iso(meeting.CreatedAt),
                ["insights"] = meeting.Insights is { } insights
                    ? JsonNode.Parse(insights.GetRawText())
                    : null,
                ["note"] = meeting.Insights == null ? "This meeting has not been analyzed." : null,
            };
        }

        /// <summary>
        /// Counts cover the whole archive without any date filter.
        /// </summary>
        private static JsonObject ArchiveStats()
        {
            var meetings = Meetings();
            var people = People(meetings);
            return new JsonObject
            {
                ["meeting_count"] = meetings.Count,
                ["recorded_hours"] = Math.Round(meetings.Sum(m => m.Duration ?? 0) / 3600.0, 1),
                ["with_transcript"] = meetings.Count(m => !string.IsNullOrWhiteSpace(m.Transcript)),
                ["with_summary"] = meetings.Count(m => !string.IsNullOrWhiteSpace(m.Summary)),
                ["with_insights"] = meetings.Count(m => m.Insights != null),
                ["people_count"] = people.Count,
                ["first_meeting"] = Iso(meetings.LastOrDefault()?.CreatedAt),
                ["last_meeting"] = Iso(meetings.FirstOrDefault()?.CreatedAt),
                ["top_participants"] = new JsonArray(people
                    .OrderByDescending(p => p.MeetingIds.Count).Take(5)
                    .Select(p => (JsonNode?)new JsonObject
                    {
                        ["name"] = p.Name,
                        ["meeting_count"] = p.MeetingIds.Count,
                    }).ToArray()),
            };
        }

        /// <summary>
        /// Aggregates only the meetings inside the optional from/to range, using the same date
        /// handling as list_meetings.
        /// </summary>
        private static JsonObject Trends(JsonObject args)
        {
            var meetings = DateFiltered(Meetings(), args);
            var result = new JsonObject
            {
                ["meeting_count"] = meetings.Count,
                ["recorded_hours"] = Math.Round(meetings.Sum(m => m.Duration ?? 0) / 3600.0, 1),
            };
            var segments = meetings.SelectMany(m => m.DecodeTimestampedTranscript()).ToList();
            // Only segments labelled "Me" count as the user's speech. Negative segment lengths
            // count as zero.
            var userSpeech = segments.Where(s => s.Speaker == "Me")
                .Sum(s => Math.Max(0, s.EndTime - s.StartTime));
            var otherSpeech = segments.Where(s => s.Speaker != "Me")
                .Sum(s => Math.Max(0, s.EndTime - s.StartTime));
            if (userSpeech + otherSpeech > 0)
            {
                // For example, 300 seconds of user speech and 900 seconds of other speech give 300
                // / 1200 × 100 = 25 percent.
                result["user_talk_share_percent"] = (int)Math.Round(userSpeech / (userSpeech + otherSpeech) * 100);
                // Counts the meetings that contributed at least one timestamped segment to the
                // share.
                result["talk_share_meetings"] = meetings.Count(
                    m => m.DecodeTimestampedTranscript().Count > 0);
            }
            // Takes the unweighted mean of per-meeting rates, so rates of 2.0 and 4.0 average to
            // 3.0 whatever the meeting lengths. Meetings without a readable rate are left out.
            var fillerRates = meetings.Select(FillerRate).Where(rate => rate != null).Cast<double>().ToList();
            if (fillerRates.Count > 0)
            {
                result["filler_words_per_minute"] = Math.Round(fillerRates.Average(), 1);
                result["filler_meetings"] = fillerRates.Count;
            }
            // Meetings with a blank type are excluded before grouping into a type-to-count map.
            result["meeting_types"] = JsonSerializer.SerializeToNode(
                meetings.Where(m => !string.IsNullOrWhiteSpace(m.MeetingType))
                    .GroupBy(m => m.MeetingType).ToDictionary(g => g.Key, g => g.Count()));
            // Meeting counts per person are limited to meetings in the date range, and people left
            // with zero are dropped.
            var ids = meetings.Select(m => m.Id).ToHashSet();
            result["top_participants"] = new JsonArray(People(meetings)
                .Select(p => (Name: p.Name, Count: p.MeetingIds.Count(ids.Contains)))
                .Where(p => p.Count > 0).OrderByDescending(p => p.Count).Take(5)
                .Select(p => (JsonNode?)new JsonObject
                {
                    ["name"] = p.Name,
                    ["meeting_count"] = p.Count,
                }).ToArray());
            return result;
        }

        /// <summary>
        /// Speech-analysis insights store filler words as "fillerWords": {
        /// "words": [...], "countPerMinute": N }. Read that path.
        /// </summary>
        private static double? FillerRate(Models.Meeting meeting)
        {
            // The try matters: if "fillerWords" is present but not an object, TryGetProperty on it
            // throws, and the catch turns that into null.
            try
            {
                // Insights that are missing or are not a JSON object yield null, which Trends
                // filters out.
                if (meeting.Insights is not { ValueKind: JsonValueKind.Object } insights)
                    return null;
                if (insights.TryGetProperty("fillerWords", out var analysis)
                    && analysis.TryGetProperty("countPerMinute", out var countPerMinute)
                    && countPerMinute.TryGetDouble(out var rate))
                    return rate;
                return null;
            }
            catch { return null; }
        }

        // MARK: - Helpers

        private static Models.Meeting Meeting(JsonNode? node)
        {
            // A non-string id makes GetValue throw, which Handle reports as a tool error. A
            // missing id becomes null, fails TryParse, and gives the uuid message.
            var raw = node?.GetValue<string>();
            if (!Guid.TryParse(raw, out var id))
                throw new ToolException("a meeting id (uuid) is required");
            // Loads the full archive to find one meeting by id.
            return Meetings().FirstOrDefault(meeting => meeting.Id == id)
                ?? throw new ToolException($"no meeting with id {raw} in the local archive");
        }

        private static List<Models.Meeting> DateFiltered(List<Models.Meeting> meetings, JsonObject args)
        {
            // An unparseable "from" value is ignored without error. Once a bound applies, meetings
            // with no CreatedAt are excluded, because a comparison with null is false.
            if (ParseDate(StringArg(args, "from")) is { } from)
                meetings = meetings.Where(m => m.CreatedAt >= from).ToList();
            if (ParseDate(StringArg(args, "to")) is { } to)
            {
                // A ten-character value such as a plain year-month-day date moves one day forward.
                // Meetings anywhere on that day are then included, up to and including midnight of
                // the next day.
                if (StringArg(args, "to")?.Length == 10) // date-only is inclusive
                    to = to.AddDays(1);
                meetings = meetings.Where(m => m.CreatedAt <= to).ToList();
            }
            return meetings;
        }

        /// <summary>
        /// AssumeUniversal reads strings without an offset as UTC. Null or unparseable input gives
        /// null.
        /// </summary>
        private static DateTimeOffset? ParseDate(string? raw)
            => DateTimeOffset.TryParse(raw, CultureInfo.InvariantCulture,
                   DateTimeStyles.AssumeUniversal, out var date) ? date : null;

        /// <summary>
        /// Returns null for a missing key. A present non-string value, such as a number, throws and
        /// is reported by Handle.
        /// </summary>
        private static string? StringArg(JsonObject args, string key)
            => args[key]?.GetValue<string>();

        private static int IntArg(JsonObject args, string key, int fallback, int max)
        {
            // The result is clamped to 1..max, so 0 or -5 become 1. A value that cannot be read as
            // an int, such as 2.5 or the string "10", throws and the fallback is used.
            try { return Math.Clamp(args[key]?.GetValue<int>() ?? fallback, 1, max); }
            catch { return fallback; }
        }

        /// <summary>
        /// "offset:25" gives 25, a negative number gives 0, and any other cursor text silently
        /// restarts at the first page.
        /// </summary>
        private static int Offset(JsonObject args)
        {
            var raw = StringArg(args, "cursor");
            return raw != null && raw.StartsWith("offset:") && int.TryParse(raw[7..], out var offset)
                ? Math.Max(0, offset) : 0;
        }

        /// <summary>
        /// With offset 20, limit 20 and total 45, next_cursor is "offset:40". At offset 40 the sum
        /// 60 is not below 45, so no cursor is added.
        /// </summary>
        private static void AddCursor(JsonObject result, int offset, int limit, int total)
        {
            if (offset + limit < total)
                result["next_cursor"] = $"offset:{offset + limit}";
        }

        /// <summary>
        /// Converts to UTC in round-trip "O" format so all dates share one zone; a null input gives
        /// null.
        /// </summary>
        private static string? Iso(DateTimeOffset? value)
            => value?.ToUniversalTime().ToString("O");

        /// <summary>
        /// Null becomes an empty string. Values are cut by UTF-16 code units, not by characters or
        /// words.
        /// </summary>
        private static string Prefix(string? value, int max)
            => value == null ? "" : value[..Math.Min(max, value.Length)];

        /// <summary>
        /// Duplicates are removed case-insensitively, keeping the first spelling seen.
        /// </summary>
        private static JsonArray Strings(IEnumerable<string> values)
            => new(values.Distinct(StringComparer.OrdinalIgnoreCase)
                .Select(value => (JsonNode?)JsonValue.Create(value))
                .ToArray());

        private static List<string> Participants(Models.Meeting meeting)
            => Attendees(meeting)
                .Concat(meeting.ManualPersonEmails ?? new())
                .Concat(meeting.SpeakerNames?.Values ?? Enumerable.Empty<string>())
                .Distinct(StringComparer.OrdinalIgnoreCase).ToList();

        /// <summary>
        /// A missing or non-array attendees value gives an empty list, and non-string elements are
        /// skipped.
        /// </summary>
        private static List<string> Attendees(Models.Meeting meeting)
        {
            if (meeting.Attendees is not { ValueKind: JsonValueKind.Array } array)
                return new();
            return array.EnumerateArray()
                .Where(x => x.ValueKind == JsonValueKind.String)
                .Select(x => x.GetString()!)
                .ToList();
        }

        /// <summary>
        /// Matches the first address-like substring anywhere in the text; the part after the last
        /// dot must have at least two letters.
        /// </summary>
        private static readonly System.Text.RegularExpressions.Regex EmailPattern =
            new(@"[\w.!#$%&'*+/=?^`{|}~-]+@[\w.-]+\.[A-Za-z]{2,}",
                System.Text.RegularExpressions.RegexOptions.Compiled);

        private static string? Email(string text)
        {
            var match = EmailPattern.Match(text);
            // The address is lowercased so it can serve as a stable key and id in People.
            return match.Success ? match.Value.ToLowerInvariant() : null;
        }

        /// <summary>
        /// Returns up to 120 characters before the first case-insensitive match and needle.Length +
        /// 300 characters from there. A five-character match at index 500 gives characters 380–684,
        /// trimmed. The result is null when the text is empty or has no match.
        /// </summary>
        private static string? Excerpt(string? text, string needle)
        {
            if (string.IsNullOrEmpty(text)) return null;
            var index = text.IndexOf(needle, StringComparison.OrdinalIgnoreCase);
            if (index < 0) return null;
            var start = Math.Max(0, index - 120);
            return text.Substring(start, Math.Min(text.Length - start, needle.Length + 300)).Trim();
        }

        /// <summary>
        /// Builds one tools/list entry. "required" is written only when at least one name is
        /// passed, the title replaces underscores with spaces, and every tool is marked read-only.
        /// </summary>
        internal static JsonObject Tool(string name, string description, JsonObject properties, params string[] required)
        {
            JsonObject schema = new()
            {
                ["type"] = "object",
                ["properties"] = properties,
            };
            if (required.Length > 0)
                schema["required"] = new JsonArray(required.Select(value => (JsonNode?)JsonValue.Create(value)).ToArray());
            return new()
            {
                ["name"] = name,
                ["description"] = description,
                ["annotations"] = new JsonObject
                {
                    ["title"] = name.Replace('_', ' '),
                    ["readOnlyHint"] = true,
                },
                ["inputSchema"] = schema,
            };
        }

        /// <summary>
        /// A null description is still written, as "description": null, not left out.
        /// </summary>
        internal static JsonObject StringProperty(string? description = null)
            => new() { ["type"] = "string", ["description"] = description };

        internal static JsonObject NumberProperty(string? description = null)
            => new() { ["type"] = "number", ["description"] = description };

        /// <summary>
        /// Marks expected, user-facing failures. Handle currently formats these the same way as any
        /// other exception.
        /// </summary>
        private sealed class ToolException : Exception
        {
            public ToolException(string message) : base(message) { }
        }
    }
}
