using System.Text.Json;
using System.Text.Json.Serialization;
using ValbeLix.Core.Diagnostics;

namespace ValbeLix.Core.Transcription;

/// <summary>
/// Recovery of recordings ValbeLix was torn apart from before it could save them.
/// Every recording writes an in-progress marker naming its two raw wav files, and
/// deletes it once the meeting is saved, so a marker outliving its process means the
/// recording was cut off rather than finished.
///
/// On startup the recorder finds every marker still pointing at real audio.
///
/// The source files stay where they are; only their headers may be repaired.
///
/// Older builds never wrote markers. So ValbeLix can also sweep the recordings folder
/// for mic-/system- wavs that no marker, transcript or saved recording accounts for,
/// provided they run past the legacy floor.
/// </summary>
public static class InterruptedRecordings
{
    public const string CloudMode = "cloud";
    public const string PrivateMode = "private_offline";

    public const string ProcessingNote = "ValbeLix closed before this recording was processed. It was recovered from the audio saved on this PC.";

    public const double LegacyMinimumDuration = 30.0;

    private static readonly JsonSerializerOptions Options = new()
    {
        WriteIndented = true
    };

    private const string TimestampFormat = "yyyyMMdd-HHmmss";

    public static string LegacySweptFlagPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "ValbeLix",
        "interrupted-recordings-legacy-swept");

    /// The orphan sweep runs exactly once per machine: it is needed until the flag
    /// file has been written.
    public static bool NeedsLegacySweep =>
        !File.Exists(LegacySweptFlagPath);

    public static void MarkLegacySweepDone()
    {
        try
        {
            // Creates the ValbeLix folder under ApplicationData, which may not exist on a first
            // run.
            Directory.CreateDirectory(Path.GetDirectoryName(LegacySweptFlagPath)!);
            File.WriteAllText(LegacySweptFlagPath, DateTimeOffset.UtcNow.ToString("o"));
        }
        catch (Exception ex)
        {
            // When the flag cannot be written, the sweep simply runs again on the next start; the
            // failure is only reported.
            ErrorReporter.Capture(ex, "InterruptedRecordings.MarkLegacySweepDone");
        }
    }

    /// A cloud marker stamped with the user who made the recording is recovered only
    /// for that same user.
    public static bool ShouldRecoverFor(Marker marker, string? currentUserId) =>
        // Only a cloud marker with a stamped owner is fenced. An unstamped one is a
        // legacy-build marker, and a private marker names no account to protect.
        marker.ProcessingMode != CloudMode ||
        marker.UserId is null ||
        string.Equals(marker.UserId, currentUserId, StringComparison.OrdinalIgnoreCase);

    /// Writes the marker to `{directory}/in-progress-{timestamp}.json` and returns its
    /// path, or null when it could not be written.
    public static string? Write(string directory, Marker marker)
    {
        try
        {
            Directory.CreateDirectory(directory);
            // The marker is named after the mic file's timestamp, so a second Write for the same
            // recording replaces the first marker rather than adding another.
            var stamp = Path.GetFileNameWithoutExtension(marker.MicFileName).Replace("mic-", "");
            var path = Path.Combine(directory, $"in-progress-{stamp}.json");
            // Write-then-rename: a half-written marker would be deleted as corrupt by
            // FindAll, so the committed marker is always complete.
            var tmp = path + ".tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(marker, Options));
            // overwrite: true lets a rewritten marker replace the one already committed for the
            // same stamp.
            File.Move(tmp, path, overwrite: true);
            return path;
        }
        catch (Exception ex)
        {
            ErrorReporter.Capture(ex, "InterruptedRecordings.Write");
            return null;
        }
    }

    public static void End(string? path)
    {
        if (path is null)
        {
            return;
        }

        try
        {
            if (File.Exists(path))
            {
                // Only the marker goes; the wav files it names are never deleted here.
                File.Delete(path);
            }
        }
        catch (Exception ex)
        {
            ErrorReporter.Capture(ex, "InterruptedRecordings.End");
        }
    }

    public static List<Found> FindAll(
        string directory,
        bool includeLegacy,
        IReadOnlyDictionary<string, double> savedAudio,
        IReadOnlySet<string> referencedWavNames,
        string legacyProcessingMode = CloudMode)
    {
        if (!Directory.Exists(directory))
        {
            return [];
        }

        string[] all;
        try
        {
            // Listed once and reused by the legacy sweep, so a file created during the scan is
            // seen by neither pass or by both.
            all = Directory.GetFiles(directory);
        }
        catch (Exception ex)
        {
            ErrorReporter.Capture(ex, "InterruptedRecordings.FindAll");
            return [];
        }

        var markerFound = new List<Found>();
        var markedNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var file in all)
        {
            var name = Path.GetFileName(file);
            // The prefix is matched case-sensitively and the extension is not, mirroring the name
            // Write produces.
            if (!name.StartsWith("in-progress-", StringComparison.Ordinal) ||
                !name.EndsWith(".json", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            Marker? marker;
            try
            {
                // Any parse failure, truncated or foreign JSON included, is treated as a corrupt
                // marker and deleted below.
                marker = JsonSerializer.Deserialize<Marker>(File.ReadAllText(file), Options);
            }
            catch
            {
                marker = null;
            }

            // An empty mic name cannot locate audio, so the marker is discarded as unusable.
            if (marker is null || marker.MicFileName.Length == 0)
            {
                End(file);
                continue;
            }

            // Recorded before the recoverability check, so even an unrecoverable marker's wavs are
            // kept out of the legacy sweep.
            markedNames.Add(marker.MicFileName);
            markedNames.Add(marker.SystemFileName);

            // A marked recording of any positive length is kept; only legacy orphans must reach
            // LegacyMinimumDuration.
            var found = Recoverable(marker, file, directory, minimumDuration: 0);
            if (found is not null)
            {
                markerFound.Add(found);
            }
            else
            {
                // No audio left, or zero length, so there is nothing to recover and the marker
                // would otherwise linger forever.
                End(file);
            }
        }

        if (includeLegacy)
        {
            markerFound.AddRange(
                LegacyLeftovers(directory, all, markedNames, savedAudio, referencedWavNames, legacyProcessingMode));
        }

        // Oldest first by start time, mixing marker and legacy results.
        return markerFound.OrderBy(item => item.Marker.StartedAt).ToList();
    }

    private static Found? Recoverable(Marker marker, string? markerPath, string directory, double minimumDuration)
    {
        var micPath = Path.Combine(directory, marker.MicFileName);
        var systemPath = Path.Combine(directory, marker.SystemFileName);
        var sources = new[] { micPath, systemPath }.Where(File.Exists).ToList();
        if (sources.Count == 0)
        {
            return null;
        }

        // Read before the header repair, although the repair also restores the write time.
        var newest = sources.Max(File.GetLastWriteTimeUtc);

        // A header that misstates its data size is repaired before the files are
        // measured, so the duration reflects the audio actually on disk.
        foreach (var path in sources)
        {
            RepairWavHeaderIfNeeded(path);
        }

        var micDuration = sources.Contains(micPath) ? WavDurationSeconds(micPath) : 0;
        var systemDuration = sources.Contains(systemPath)
            ? WavDurationSeconds(systemPath) + marker.SystemOffsetSeconds
            : 0;
        var duration = Math.Max(micDuration, systemDuration);
        // The duration <= 0 test rejects unreadable files even when minimumDuration is 0.
        if (duration <= 0 || duration < minimumDuration)
        {
            return null;
        }

        // The newest source write time stands in for when the recording ended.
        return new Found(marker, markerPath, sources, duration, new DateTimeOffset(DateTime.SpecifyKind(newest, DateTimeKind.Utc)));
    }

    /// Leftover mic/system recordings that no marker, no transcript and no saved
    /// recording of the same timestamp account for.
    private static List<Found> LegacyLeftovers(
        string directory,
        string[] files,
        HashSet<string> marked,
        IReadOnlyDictionary<string, double> savedAudio,
        IReadOnlySet<string> referenced,
        string processingMode)
    {
        var saved = new List<(DateTimeOffset Started, double Duration)>();
        var coveredStamps = new HashSet<string>(StringComparer.Ordinal);

        // Saved recordings are named recording- or mic-only- plus the same timestamp as the raw
        // wavs. Any such name covers that stamp, even when the timestamp cannot be parsed.
        foreach (var (path, duration) in savedAudio)
        {
            var stem = Path.GetFileNameWithoutExtension(path);
            foreach (var prefix in new[] { "recording-", "mic-only-" })
            {
                if (!stem.StartsWith(prefix, StringComparison.Ordinal))
                {
                    continue;
                }

                var stamp = stem[prefix.Length..];
                coveredStamps.Add(stamp);
                if (ParseTimestamp(stamp) is { } started)
                {
                    saved.Add((started, duration));
                }
                break;
            }
        }

        // One stamp yields one candidate whether the mic file, the system file or both are
        // present.
        var candidateStamps = new HashSet<string>();
        foreach (var file in files)
        {
            if (!file.EndsWith(".wav", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            var stem = Path.GetFileNameWithoutExtension(file);
            foreach (var prefix in new[] { "mic-", "system-" })
            {
                if (stem.StartsWith(prefix, StringComparison.Ordinal))
                {
                    candidateStamps.Add(stem[prefix.Length..]);
                    break;
                }
            }
        }

        var found = new List<Found>();
        foreach (var stamp in candidateStamps)
        {
            if (ParseTimestamp(stamp) is not { } started)
            {
                continue;
            }

            var mic = $"mic-{stamp}.wav";
            var system = $"system-{stamp}.wav";
            // Any one of these links means the stamp is accounted for and is not an orphan.
            if (marked.Contains(mic) || marked.Contains(system) ||
                referenced.Contains(mic) || referenced.Contains(system) ||
                coveredStamps.Contains(stamp))
            {
                continue;
            }

            // Orphans have no recorded offset or settings, so the Marker defaults are assumed,
            // with the caller's processing mode.
            var leftover = new Marker
            {
                MicFileName = mic,
                SystemFileName = system,
                StartedAt = started,
                SystemOffsetSeconds = 0,
                MicBleedGated = true,
                ProcessingMode = processingMode
            };

            if (Recoverable(leftover, null, directory, LegacyMinimumDuration) is { } item &&
                !WasSaved(item, saved))
            {
                found.Add(item);
            }
        }

        return found;
    }

    /// A recording counts as already saved when a saved recording began between ten
    /// seconds before and a minute after it ended and lasts about as long.
    internal static bool WasSaved(Found item, IReadOnlyList<(DateTimeOffset Started, double Duration)> saved)
    {
        // At least 10 s, or 5% for long recordings. A 3600 s recording allows 180 s of difference.
        var tolerance = Math.Max(10, item.Duration * 0.05);
        return saved.Any(entry =>
            entry.Started >= item.EndedAt.AddSeconds(-10) &&
            entry.Started <= item.EndedAt.AddSeconds(60) &&
            Math.Abs(entry.Duration - item.Duration) <= tolerance);
    }

    /// The timestamp the timestamped filenames write: local time, to the second.
    private static DateTimeOffset? ParseTimestamp(string timestamp)
    {
        if (!DateTime.TryParseExact(
                timestamp,
                TimestampFormat,
                System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.AssumeLocal,
                out var local))
        {
            return null;
        }

        // Uses this machine's current offset rules, so files written in another time zone are read
        // as local.
        return new DateTimeOffset(local);
    }

    /// The duration of a WAV file from its byte rate and its data chunk, clamped to
    /// the bytes actually on disk; 0 when the file cannot be read as a WAV.
    public static double WavDurationSeconds(string path)
    {
        try
        {
            // The share flags let this read a file a still-running recorder holds open for writing
            // or deleting.
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            using var reader = new BinaryReader(stream);
            if (stream.Length < 12 || System.Text.Encoding.ASCII.GetString(reader.ReadBytes(4)) != "RIFF")
            {
                return 0;
            }

            reader.ReadUInt32();
            if (System.Text.Encoding.ASCII.GetString(reader.ReadBytes(4)) != "WAVE")
            {
                return 0;
            }

            long byteRate = 0;
            // The loop walks chunks in order. A data chunk before any fmt chunk leaves byteRate at
            // 0 and yields 0.
            while (stream.Position + 8 <= stream.Length)
            {
                var id = System.Text.Encoding.ASCII.GetString(reader.ReadBytes(4));
                var size = (long)reader.ReadUInt32();
                var next = stream.Position;
                if (id == "fmt " && size >= 12)
                {
                    reader.ReadUInt16();
                    reader.ReadUInt16();
                    reader.ReadUInt32();
                    byteRate = reader.ReadUInt32();
                }
                else if (id == "data")
                {
                    // Clamped so a header claiming more than the file holds cannot inflate the
                    // duration.
                    var dataSize = Math.Min(size, stream.Length - next);
                    return byteRate > 0 ? (double)dataSize / byteRate : 0;
                }
                // Skips the chunk plus one pad byte when its size is odd.
                stream.Position = next + size + (size & 1);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return 0;
        }

        return 0;
    }

    public static bool RepairWavHeaderIfNeeded(string path)
    {
        // The repair touches only header fields, so the file's timestamp is put back
        // afterwards.
        DateTime modified;
        try
        {
            modified = File.GetLastWriteTimeUtc(path);
        }
        catch
        {
            return false;
        }

        var repaired = false;
        try
        {
            // FileShare.Read blocks other writers while the header is rewritten.
            using (var stream = new FileStream(path, FileMode.Open, FileAccess.ReadWrite, FileShare.Read))
            {
                repaired = RepairWavHeader(
                    stream,
                    out var recordedDataSize,
                    out var actualDataSize);
                if (repaired)
                {
                    ValbeLix.Core.Diagnostics.ErrorReporter.Capture(
                        new System.IO.InvalidDataException(
                            $"Repaired WAV header of an interrupted recording ({Path.GetFileName(path)}: " +
                            $"recorded data size {recordedDataSize}, actual {actualDataSize})"),
                        "InterruptedRecordings.RepairWavHeader");
                }
            }

            if (repaired)
            {
                // Restored because Recoverable reads the write time before repairing and treats it
                // as when the recording ended.
                File.SetLastWriteTimeUtc(path, modified);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            ValbeLix.Core.Diagnostics.ErrorReporter.Capture(ex, "InterruptedRecordings.RepairWavHeader");
        }

        return repaired;
    }

    /// Rewrites data.size and the RIFF total from the file's actual length when the
    /// data chunk's declared size disagrees with it, leaving every sample untouched.
    /// A smaller declared size that is followed by what reads as another chunk id is
    /// taken as genuine and left alone.
    internal static bool RepairWavHeader(
        Stream stream,
        out long recordedDataSize,
        out long actualDataSize)
    {
        recordedDataSize = 0;
        actualDataSize = 0;

        var length = stream.Length;
        // 44 bytes is the smallest canonical header, so there is no data to recount. Above
        // uint.MaxValue the sizes cannot fit the 32-bit fields.
        if (length <= 44 || length > uint.MaxValue)
        {
            return false;
        }

        var riff = new byte[12];
        stream.Position = 0;
        if (stream.Read(riff, 0, riff.Length) != riff.Length ||
            System.Text.Encoding.ASCII.GetString(riff, 0, 4) != "RIFF" ||
            System.Text.Encoding.ASCII.GetString(riff, 8, 4) != "WAVE")
        {
            return false;
        }

        var chunkOffset = 12L;
        var blockAlign = 1;
        var chunkHeader = new byte[8];
        while (chunkOffset + 8 <= length)
        {
            stream.Position = chunkOffset;
            if (stream.Read(chunkHeader, 0, chunkHeader.Length) != chunkHeader.Length)
            {
                return false;
            }

            var id = System.Text.Encoding.ASCII.GetString(chunkHeader, 0, 4);
            long declaredSize = BitConverter.ToUInt32(chunkHeader, 4);
            var bodyOffset = chunkOffset + 8;
            // The block alignment, floored at 1 so a zero field cannot divide by zero.
            if (id == "fmt ")
            {
                var fmt = new byte[14];
                if (stream.Read(fmt, 0, fmt.Length) != fmt.Length)
                {
                    return false;
                }
                // Bytes 12 and 13 of the fmt body hold the little-endian block alignment.
                blockAlign = Math.Max(fmt[12] | (fmt[13] << 8), 1);
            }
            else if (id == "data")
            {
                // Rounded down to whole blocks. For example, 1003 trailing bytes with a 4-byte
                // alignment give 1000.
                var expected = (length - bodyOffset) / blockAlign * blockAlign;
                if (declaredSize == expected)
                {
                    return false;
                }

                // A declared size of 0 is what an unfinished header holds, so it is always
                // rewritten.
                if (declaredSize > 0 && declaredSize < expected)
                {
                    var next = bodyOffset + declaredSize + (declaredSize & 1);
                    if (next + 8 <= length)
                    {
                        stream.Position = next;
                        var nextId = new byte[4];
                        if (stream.Read(nextId, 0, nextId.Length) == nextId.Length &&
                            nextId.All(b => b >= 0x20 && b <= 0x7e))
                        {
                            return false;
                        }
                    }
                }

                recordedDataSize = declaredSize;
                actualDataSize = expected;
                // The first write sets the data size. The second sets the RIFF size, which counts
                // everything after its own 8 bytes.
                WriteUInt32(stream, chunkOffset + 4, unchecked((uint)expected));
                WriteUInt32(stream, 4, unchecked((uint)(bodyOffset + expected - 8)));
                stream.Flush();
                return true;
            }

            // Chunks are padded to a 2-byte boundary.
            chunkOffset = bodyOffset + declaredSize + (declaredSize & 1);
        }
        return false;
    }

    private static void WriteUInt32(Stream stream, long offset, uint value)
    {
        stream.Position = offset;
        var bytes = BitConverter.GetBytes(value);
        stream.Write(bytes, 0, bytes.Length);
    }

    /// A recording that ValbeLix was torn apart from: each source already on disk, and
    /// how long the meeting ran.
    public sealed record Found(Marker Marker, string? MarkerPath, IReadOnlyList<string> SourcePaths, double Duration, DateTimeOffset EndedAt);

    public sealed record Marker
    {
        [JsonPropertyName("mic_file_name")]
        public string MicFileName { get; init; } = "";

        [JsonPropertyName("system_file_name")]
        public string SystemFileName { get; init; } = "";

        [JsonPropertyName("started_at")]
        public DateTimeOffset StartedAt { get; init; }

        [JsonPropertyName("system_offset_seconds")]
        public double SystemOffsetSeconds { get; init; }

        [JsonPropertyName("mic_bleed_gated")]
        public bool MicBleedGated { get; init; } = true;

        [JsonPropertyName("processing_mode")]
        public string ProcessingMode { get; init; } = CloudMode;

        [JsonPropertyName("user_id")]
        public string? UserId { get; init; }

        [JsonPropertyName("calendar_event_id")]
        public string? CalendarEventId { get; init; }

        [JsonPropertyName("calendar_title")]
        public string? CalendarTitle { get; init; }

        [JsonPropertyName("calendar_attendees")]
        public List<string>? CalendarAttendees { get; init; }

        [JsonPropertyName("scheduled_start")]
        public DateTimeOffset? ScheduledStart { get; init; }

        [JsonPropertyName("scheduled_end")]
        public DateTimeOffset? ScheduledEnd { get; init; }

        [JsonIgnore]
        public bool IsPrivate => ProcessingMode == PrivateMode;
    }
}
