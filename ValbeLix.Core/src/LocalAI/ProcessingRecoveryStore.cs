using System.Text.Json;
using ValbeLix.Core.Diagnostics;
using ValbeLix.Core.Models;

namespace ValbeLix.Core.LocalAI;

/// <summary>
/// Locally persisted review results and finished-but-unsaved recordings.
///
/// An entry holds a processing note, the source-audio filenames and the
/// audio alignment details for one meeting. It is keyed either by the id of
/// a meeting already saved or by the id of a recording still being uploaded,
/// so the next launch can show the review again and offer retries.
/// </summary>
public static class ProcessingRecoveryStore
{
    /// <summary>
    /// Serializes every load-modify-save cycle in this process; without it two writers could each
    /// load the file and the later save would drop the other's change.
    /// </summary>
    private static readonly object Gate = new();

    public static string FilePath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ValbeLix", "processing-recovery.json");

    public static Entry? Get(Guid id)
    {
        lock (Gate) return Load().GetValueOrDefault(id.ToString());
    }

    public static void Set(Guid id, Entry entry)
    {
        lock (Gate)
        {
            var entries = Load();
            var key = id.ToString();
            entries.TryGetValue(key, out var previous);
            // PendingSummary has its own lifecycle (set on the review screen,
            // cleared on save); never let a review write clobber it.
            entry = entry with { PendingSummary = previous?.PendingSummary };
            // An empty entry removes the key; if there was nothing to remove, the file is left
            // untouched.
            if (entry.IsEmpty) { if (!entries.Remove(key)) return; }
            else
            {
                // The first write time is kept across updates, so Prune measures age from when the
                // entry first appeared.
                entry = entry with { WrittenAt = entry.WrittenAt ?? previous?.WrittenAt ?? DateTimeOffset.UtcNow };
                // Skips the disk write when nothing changed; WrittenAt was already carried over,
                // so an identical entry compares equal.
                if (previous != null && previous.SameAs(entry)) return;
                entries[key] = entry;
            }
            Save(entries);
        }
    }

    /// <summary>The summary the user is currently reading/editing, kept
    /// locally until the meeting has been saved.</summary>
    public static void SetPendingSummary(Guid id, string? summary)
    {
        lock (Gate)
        {
            var entries = Load();
            var key = id.ToString();
            var entry = entries.GetValueOrDefault(key) ?? new Entry();
            // Same summary (including null to null) means no write.
            if (entry.PendingSummary == summary) return;
            entry = entry with { PendingSummary = summary };
            // Clearing the last field drops the whole entry rather than storing an empty one.
            if (entry.IsEmpty) entries.Remove(key);
            else
            {
                entry = entry with { WrittenAt = entry.WrittenAt ?? DateTimeOffset.UtcNow };
                entries[key] = entry;
            }
            Save(entries);
        }
    }

    public static void Remove(Guid id)
    {
        lock (Gate)
        {
            var entries = Load();
            if (entries.Remove(id.ToString())) Save(entries);
        }
    }

    /// Filenames still named by some entry.
    public static List<string> AllSourceAudioFileNames()
    {
        // Entries with no filenames contribute nothing; duplicates across entries are kept.
        lock (Gate) return Load().Values.SelectMany(entry => entry.SourceAudioFileNames ?? []).ToList();
    }

    /// <summary>Drop entries for this user that nothing is keeping anymore.
    /// Entries written at or after <paramref name="writtenBefore"/> are spared.</summary>
    public static void Prune(IEnumerable<Guid> keeping, Guid forUser, DateTimeOffset writtenBefore)
    {
        var keep = keeping.Select(id => id.ToString()).ToHashSet();
        var owner = forUser.ToString();
        lock (Gate)
        {
            var entries = Load();
            // Kept if owned by another user (or by none), listed in keeping, or written at or
            // after the cutoff; an entry with no WrittenAt counts as infinitely old.
            var kept = entries.Where(pair => pair.Value.UserId != owner || keep.Contains(pair.Key)
                || (pair.Value.WrittenAt ?? DateTimeOffset.MinValue) >= writtenBefore)
                .ToDictionary(p => p.Key, p => p.Value);
            // Writes only when something was actually dropped.
            if (kept.Count != entries.Count) Save(kept);
        }
    }

    /// <summary>Overlay recovered processing fields onto a freshly fetched meeting.</summary>
    public static Meeting WithRecoveryFields(Meeting fetched)
    {
        // Takes the lock through Get; the meeting is mutated and returned as the same instance.
        var entry = Get(fetched.Id);
        if (entry is null) return fetched;
        fetched.ProcessingNote = entry.Note;
        // Overwrites even with null, so recovered fields replace whatever the fetch returned.
        fetched.SourceAudioFileNames = entry.SourceAudioFileNames;
        fetched.SourceAudioSystemOffsetSeconds = entry.SystemOffsetSeconds;
        fetched.SourceAudioMicBleedGated = entry.MicBleedGated;
        // A pending summary replaces the fetched one until the user saves.
        if (entry.PendingSummary is { } pending) fetched.Summary = pending;
        return fetched;
    }

    public sealed record Entry
    {
        public string? UserId { get; init; }
        public string? Note { get; init; }
        public List<string>? SourceAudioFileNames { get; init; }
        public double? SystemOffsetSeconds { get; init; }
        public bool? MicBleedGated { get; init; }
        public string? PendingSummary { get; init; }
        public DateTimeOffset? WrittenAt { get; init; }

        /// <summary>
        /// UserId, offset and gating alone do not keep an entry alive.
        /// </summary>
        public bool IsEmpty => Note is null && (SourceAudioFileNames?.Count ?? 0) == 0 && PendingSummary is null;

        public static Entry From(Meeting meeting) => new()
        {
            UserId = meeting.UserId.ToString(),
            Note = meeting.ProcessingNote,
            SourceAudioFileNames = meeting.SourceAudioFileNames,
            SystemOffsetSeconds = meeting.SourceAudioSystemOffsetSeconds,
            MicBleedGated = meeting.SourceAudioMicBleedGated,
        };

        /// <summary>
        /// Filenames compare by order as well as content, so a reordered list counts as a change.
        /// </summary>
        public bool SameAs(Entry other) => UserId == other.UserId && Note == other.Note
            && (SourceAudioFileNames ?? []).SequenceEqual(other.SourceAudioFileNames ?? [])
            && SystemOffsetSeconds == other.SystemOffsetSeconds && MicBleedGated == other.MicBleedGated
            && PendingSummary == other.PendingSummary && WrittenAt == other.WrittenAt;
    }

    /// <summary>
    /// A missing, unreadable or corrupt file yields an empty store, so the next Save replaces a
    /// corrupt file.
    /// </summary>
    private static Dictionary<string, Entry> Load()
    {
        try
        {
            if (File.Exists(FilePath))
                return JsonSerializer.Deserialize<Dictionary<string, Entry>>(File.ReadAllText(FilePath)) ?? new();
        }
        catch (Exception ex) { ErrorReporter.Capture(ex, "ProcessingRecoveryStore.Load"); }
        return new();
    }

    private static void Save(Dictionary<string, Entry> entries)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            // An empty store deletes the file instead of writing an empty object.
            if (entries.Count == 0) { if (File.Exists(FilePath)) File.Delete(FilePath); return; }
            // Writing to a side file and moving it over means a crash mid-write leaves the
            // previous file intact.
            var path = FilePath + ".tmp";
            File.WriteAllText(path, JsonSerializer.Serialize(entries, new JsonSerializerOptions { WriteIndented = true }));
            File.Move(path, FilePath, overwrite: true);
        }
        catch (Exception ex) { ErrorReporter.Capture(ex, "ProcessingRecoveryStore.Save"); }
    }
}
