/*
 * Keeps each meeting as an indented JSON file named by its id under the user's application-data
 * folder. The serializer options are copied from the shared backend options with indentation on.
 * Load, LoadAll and Delete report per-file errors and return null, skip the file or do nothing,
 * while Save lets write failures reach the caller. LoadAll also normalizes sources and settles
 * interrupted insight work.
 */
using System.IO;
using System.Text.Json;
using ValbeLix.Core.Diagnostics;
using ValbeLix.Core.Models;

namespace ValbeLix.Core.LocalAI;

/// <summary>Local persistence for meetings stored on this device.</summary>
public static class LocalMeetingRepository
{
    private static readonly JsonSerializerOptions Options = new(ValbeLix.Core.Backend.SupabaseClient.JsonOptions) { WriteIndented = true };
    public static readonly Guid LocalUserId = Guid.Empty;
    public const string LocalSource = "windows-local";
    public const string GranolaSource = "granola";
    public static string DirectoryPath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ValbeLix", "Meetings");
    /// <summary>
    /// A meeting counts as local only with the local user id and one of the two source tags.
    /// </summary>
    public static bool IsLocal(Meeting meeting) => meeting.UserId == LocalUserId && (meeting.Source == LocalSource || meeting.Source == GranolaSource);

    /// <summary>Settle insight work interrupted by app termination.</summary>
    public static Meeting SettleInterruptedWork(Meeting meeting)
    {
        // A meeting still marked analyzing at load becomes ready when an insights object or array
        // was saved, otherwise failed, so it never stays in progress.
        if (meeting.InsightsStatus == "analyzing")
        {
            meeting.InsightsStatus = meeting.Insights is { ValueKind: JsonValueKind.Object or JsonValueKind.Array }
                ? "ready" : "failed";
        }
        return meeting;
    }

    public static Meeting? Load(Guid id)
    {
        try
        {
            var path = FilePath(id);
            // Unlike LoadAll, this returns the stored record without changing its source or
            // settling interrupted insights.
            return File.Exists(path) ? JsonSerializer.Deserialize<Meeting>(File.ReadAllText(path), Options) : null;
        }
        catch (Exception exception) { ErrorReporter.Capture(exception, "LocalMeetingRepository.Load"); return null; }
    }

    public static IReadOnlyList<Meeting> LoadAll()
    {
        if (!Directory.Exists(DirectoryPath)) return [];
        var meetings = new List<Meeting>();
        foreach (var path in Directory.EnumerateFiles(DirectoryPath, "*.json"))
        {
            try
            {
                var meeting = JsonSerializer.Deserialize<Meeting>(File.ReadAllText(path), Options);
                if (meeting is not null)
                {
                    // Any source other than the second tag is rewritten to the local tag, so every
                    // loaded meeting passes the IsLocal source check.
                    if (meeting.Source != GranolaSource) meeting.Source = LocalSource;
                    meetings.Add(SettleInterruptedWork(meeting));
                }
            }
            catch (Exception exception) { ErrorReporter.Capture(exception, "LocalMeetingRepository.Load"); }
        }
        return meetings;
    }

    public static void Save(Meeting meeting)
    {
        Directory.CreateDirectory(DirectoryPath);
        var path = FilePath(meeting.Id);
        // Writes to a .tmp sibling and then moves it over the target, so the JSON file is replaced
        // only by a fully written one.
        var temporaryPath = path + ".tmp";
        File.WriteAllText(temporaryPath, JsonSerializer.Serialize(meeting, Options));
        File.Move(temporaryPath, path, overwrite: true);
    }

    public static void Delete(Guid id)
    {
        try
        {
            var path = FilePath(id);
            if (File.Exists(path)) File.Delete(path);
        }
        catch (Exception exception) { ErrorReporter.Capture(exception, "LocalMeetingRepository.Delete"); }
    }

    private static string FilePath(Guid id) => Path.Combine(DirectoryPath, $"{id}.json");
}
