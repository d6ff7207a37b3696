using System.Diagnostics.CodeAnalysis;
using System.Text.Json;
using ValbeLix.Core.Backend;
using ValbeLix.Core.Diagnostics;
using ValbeLix.Core.Models;

namespace ValbeLix.Core.Stores;

/// <summary>
/// Retries meeting saves whose write confirmation was lost.
/// Each queued meeting is saved as <c>{Id}.json</c> under a shared app-data folder, so the capture
/// app (which does not sign in) can hand a queued save to the main app. Loading and
/// removal are best-effort by the same rule as <see cref="DiskCache"/>: a failed read or delete
/// is reported and never breaks loading.
/// </summary>
public static class PendingMeetingUploads
{
    /// <summary>
    /// Copies the backend client's JSON options, so queued files use the same field names and
    /// converters as backend rows.
    /// </summary>
    static readonly JsonSerializerOptions Options = new(SupabaseClient.JsonOptions) { WriteIndented = true };

    public static string DirectoryPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ValbeLix", "PendingMeetingUploads");

    /// <summary>
    /// The file name is the meeting id. Saving the same meeting again replaces its queued entry
    /// instead of adding a second one, and Contains and Remove find it by the same name.
    /// </summary>
    static string FilePath(string directory, Guid id) => Path.Combine(directory, $"{id}.json");

    public static void Save(Meeting meeting) => Save(meeting, DirectoryPath);

    /// <summary>Directory-injectable overload for tests; production callers use the queue directory.</summary>
    public static void Save(Meeting meeting, string directory)
    {
        Directory.CreateDirectory(directory);
        var path = FilePath(directory, meeting.Id);
        // Writing to a temp file and then moving it over the target means a reader never sees a
        // half-written file. LoadAll only lists *.json, so a leftover .tmp file is never loaded.
        var tmp = path + ".tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(meeting, Options));
        File.Move(tmp, path, overwrite: true);
    }

    public static IReadOnlyList<Meeting> LoadAll() => LoadAll(DirectoryPath);

    /// <summary>
    /// Corrupt files are skipped and deliberately left in place for inspection:
    /// silently dropping a queued save is the exact data loss this queue exists to prevent.
    /// </summary>
    public static IReadOnlyList<Meeting> LoadAll(string directory)
    {
        // A missing folder means nothing is queued. Reading never creates it.
        if (!Directory.Exists(directory)) return [];
        var meetings = new List<Meeting>();
        foreach (var path in Directory.EnumerateFiles(directory, "*.json"))
        {
            try
            {
                var meeting = JsonSerializer.Deserialize<Meeting>(File.ReadAllText(path), Options);
                // A file holding a JSON null is skipped without a report.
                if (meeting != null) meetings.Add(meeting);
            }
            catch (Exception ex)
            {
                ErrorReporter.Capture(ex, "PendingMeetingUploads.Load");
            }
        }
        return meetings;
    }

    public static bool Contains(Guid id) => Contains(id, DirectoryPath);

    public static bool Contains(Guid id, string directory) => File.Exists(FilePath(directory, id));

    public static void Remove(Guid id) => Remove(id, DirectoryPath);

    public static void Remove(Guid id, string directory)
    {
        try
        {
            var path = FilePath(directory, id);
            // Removing an id that is not queued does nothing. A failed delete is reported, not
            // thrown, and leaves the file to be loaded again.
            if (File.Exists(path)) File.Delete(path);
        }
        catch (Exception ex)
        {
            ErrorReporter.Capture(ex, "PendingMeetingUploads.Remove");
        }
    }
}
