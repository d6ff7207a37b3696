/*
 * Manages local speech-model files: it downloads them over HTTP into ".partial" files, resumes
 * those files with Range requests, checks length and SHA-256, and moves finished files into place.
 * Each model id has a LocalModelState in _states, and each running download has a cancellation
 * source in _downloads; both maps are read and written only under _gate. The public download
 * methods claim the id under the lock, run the transfer through DownloadResumableAsync and
 * CopyResponseAsync, and always release the id in a finally block. Changed is raised outside the
 * lock after each state change so that handlers never run while _gate is held.
 */
using System.IO.Compression;
using System.Net.Http.Headers;
using ValbeLix.Core.Diagnostics;
using ValbeLix.Core.Services;

namespace ValbeLix.Core.LocalAI;

/// <summary>
/// Downloads, verifies, resumes and removes local model files (Whisper, Parakeet v3 + its runtime).
/// One instance per app; UI observes <see cref="Changed"/> and the state getters.
/// </summary>
public sealed class LocalModelManager
{
    public const string WhisperModelId = "whisper-small";
    public const string ParakeetModelId = "parakeet-v3";

    /// <summary>
    /// Shared client; each request reads headers first so large bodies are streamed in chunks
    /// rather than buffered.
    /// </summary>
    private readonly HttpClient _http;
    /// <summary>
    /// Guards both dictionaries below, because progress updates come from download continuations on
    /// other threads.
    /// </summary>
    private readonly object _gate = new();
    /// <summary>
    /// Latest state per model id; an id with no entry reads as NotDownloaded through State.
    /// </summary>
    private readonly Dictionary<string, LocalModelState> _states = new();
    /// <summary>
    /// An entry means a download for that id is running; its presence stops a second concurrent
    /// download of the same model.
    /// </summary>
    private readonly Dictionary<string, CancellationTokenSource> _downloads = new();

    public LocalModelManager(HttpClient http)
    {
        _http = http;
        // Seeds both states from disk so the getters are correct before any download is started.
        RefreshFromDisk();
    }

    public event Action? Changed;

    public LocalModelState WhisperState => State(WhisperModelId);
    public LocalModelState ParakeetState => State(ParakeetModelId);

    private LocalModelState State(string id)
    {
        // Returns a fresh NotDownloaded state for ids never recorded, so callers never get null.
        lock (_gate) return _states.TryGetValue(id, out var s) ? s : new(LocalModelStateKind.NotDownloaded, 0, null);
    }

    /// <summary>Call on startup: a model counts as downloaded iff its file exists and is not a leftover partial.</summary>
    public void RefreshFromDisk()
    {
        lock (_gate)
        {
            // A model that is downloading keeps its state, so a refresh during a transfer does not
            // wipe its progress.
            if (_states.GetValueOrDefault(WhisperModelId)?.Kind != LocalModelStateKind.Downloading)
                _states[WhisperModelId] = new(File.Exists(LocalModelCatalog.WhisperModelPath) ? LocalModelStateKind.Downloaded : LocalModelStateKind.NotDownloaded, 0, null);
            if (_states.GetValueOrDefault(ParakeetModelId)?.Kind != LocalModelStateKind.Downloading)
                _states[ParakeetModelId] = new(LocalModelCatalog.ParakeetFilesExist ? LocalModelStateKind.Downloaded : LocalModelStateKind.NotDownloaded, 0, null);
        }
        // Raised outside the lock so UI handlers can call back into the getters without
        // contention.
        Changed?.Invoke();
    }

    /// <summary>
    /// Whisper passes no hash, so only the 95% length check in DownloadCoreAsync applies;
    /// 488,000,000 bytes is also used for the disk-space check and the progress fallback.
    /// </summary>
    public Task DownloadWhisperAsync() => DownloadCoreAsync(WhisperModelId, LocalModelCatalog.WhisperDownloadUri, LocalModelCatalog.WhisperModelPath, 488_000_000L);

    // Background Parakeet setup for supported PCs. Never displaces a manual transcription-model selection.
    public async Task AutoSetupParakeetIfNeededAsync()
    {
        // Does nothing if the user has already chosen a transcription model, or if this PC cannot
        // run Parakeet or local AI.
        if (LocalAISettings.HasTranscriptionPreference || !LocalModelCatalog.SupportsParakeet || !LocalModelCatalog.SystemSupportsLocalAI) return;
        // Files that are already present are selected right away with no download.
        if (LocalModelCatalog.ParakeetFilesExist)
        {
            LocalAISettings.TranscriptionModel = LocalTranscriptionModel.ParakeetV3;
            RefreshFromDisk();
            return;
        }
        // Needs more than 10,000,000,000 free bytes, a much higher bar than the manual download's
        // check.
        if (LocalModelCatalog.FreeDiskBytes <= 10_000_000_000L) return;

        Analytics.Capture("parakeet_auto_setup_started");
        await DownloadParakeetAsync().ConfigureAwait(false);
        // Checks the files again instead of relying on the download, because DownloadParakeetAsync
        // reports failure only through state and does not throw.
        if (LocalModelCatalog.ParakeetFilesExist)
        {
            LocalAISettings.TranscriptionModel = LocalTranscriptionModel.ParakeetV3;
            Analytics.Capture("local_model_selected", new Dictionary<string, object?> { ["model"] = ParakeetModelId, ["source"] = "auto_setup" });
        }
    }

    public async Task DownloadParakeetAsync()
    {
        // Stays null when no download should start; the null check after Changed depends on this.
        CancellationTokenSource? cts = null;
        lock (_gate)
        {
            // Returns without raising Changed when a Parakeet download is already running.
            if (_downloads.ContainsKey(ParakeetModelId)) return;
            // Each branch sets a state that the single Changed call below publishes.
            if (LocalModelCatalog.ParakeetFilesExist) { _states[ParakeetModelId] = new(LocalModelStateKind.Downloaded, 1, null); }
            else if (!LocalModelCatalog.SupportsParakeet) _states[ParakeetModelId] = new(LocalModelStateKind.Failed, 0, "Parakeet currently requires a Windows x64 PC. Use Whisper on Windows ARM64.");
            else if (LocalModelCatalog.FreeDiskBytes <= 718_705_877L + 250_000_000L) _states[ParakeetModelId] = new(LocalModelStateKind.Failed, 0, "Not enough free disk space for Parakeet and its local runtime.");
            else
            {
                // The source is registered while the lock is held, so a Cancel call that follows
                // finds it.
                cts = new CancellationTokenSource();
                _downloads[ParakeetModelId] = cts;
                _states[ParakeetModelId] = new(LocalModelStateKind.Downloading, 0, null);
            }
        }
        Changed?.Invoke();
        if (cts is null) return;

        // The runtime archive (4,730,421 bytes) and the model (713,975,456 bytes) together make
        // the 718,705,877-byte overall total, so one progress bar covers both steps.
        Analytics.Capture("local_model_download_started", new Dictionary<string, object?> { ["model"] = ParakeetModelId });
        try
        {
            var completed = 0L;
            // The runtime step is skipped when the extracted library already exists, so a retry
            // after a model failure does not fetch the runtime again.
            if (!File.Exists(LocalModelCatalog.ParakeetRuntimeLibraryPath))
            {
                // An archive left over from an interrupted run is hash-checked instead of
                // downloaded; a mismatch deletes it and throws.
                if (!File.Exists(LocalModelCatalog.ParakeetRuntimeArchivePath))
                    await DownloadAssetAsync(ParakeetModelId, LocalModelCatalog.ParakeetRuntimeDownloadUri, LocalModelCatalog.ParakeetRuntimeArchivePath, 4_730_421L,
                        completed, 718_705_877L, cts.Token,
                        expectedSha256: "5e4ea81046012edcd77fd8848de8eefb5a4ba38cc26f52eb544ab184695a75d6").ConfigureAwait(false);
                else await VerifyHashAsync(LocalModelCatalog.ParakeetRuntimeArchivePath, "5e4ea81046012edcd77fd8848de8eefb5a4ba38cc26f52eb544ab184695a75d6", cts.Token).ConfigureAwait(false);

                await ExtractParakeetRuntimeAsync(cts.Token).ConfigureAwait(false);
                // The archive is removed only after a successful extraction; if extraction fails
                // it stays for the next attempt.
                DeleteFile(LocalModelCatalog.ParakeetRuntimeArchivePath);
            }
            // Added even when the runtime step was skipped, so model progress starts at the
            // runtime's share, for example 4,730,421 of 718,705,877, which is about 0.7%.
            completed += 4_730_421L;
            if (!File.Exists(LocalModelCatalog.ParakeetModelPath))
                await DownloadAssetAsync(ParakeetModelId, LocalModelCatalog.ParakeetModelDownloadUri, LocalModelCatalog.ParakeetModelPath, 713_975_456L,
                    completed, 718_705_877L, cts.Token, expectedSha256: "e3880d0aaaaf2c308ea2c35016b2b895c423eb3fda924c1b463d1c19b7f4d32e").ConfigureAwait(false);
            else await VerifyHashAsync(LocalModelCatalog.ParakeetModelPath, "e3880d0aaaaf2c308ea2c35016b2b895c423eb3fda924c1b463d1c19b7f4d32e", cts.Token).ConfigureAwait(false);
            // The final value of 1 is set only here, because CopyResponseAsync caps its integer
            // percent at 99.
            lock (_gate) _states[ParakeetModelId] = new(LocalModelStateKind.Downloaded, 1, null);
            Analytics.Capture("local_model_download_completed", new Dictionary<string, object?> { ["model"] = ParakeetModelId });
        }
        catch (OperationCanceledException)
        {
            // Cancellation leaves any .partial files on disk, so the next attempt resumes them.
            lock (_gate) _states[ParakeetModelId] = new(LocalModelStateKind.NotDownloaded, 0, null);
        }
        catch (Exception ex)
        {
            ErrorReporter.Capture(ex, "LocalModelManager.DownloadParakeet");
            lock (_gate) _states[ParakeetModelId] = new(LocalModelStateKind.Failed, 0, ex.Message);
            Analytics.Capture("local_model_download_failed", new Dictionary<string, object?> { ["model"] = ParakeetModelId, ["error"] = ex.Message });
        }
        finally
        {
            lock (_gate)
            {
                // Remove with out disposes only the source this id registered, and it frees the id
                // for a later download.
                if (_downloads.Remove(ParakeetModelId, out var source)) source.Dispose();
            }
            Changed?.Invoke();
        }
    }

    /// <summary>
    /// Only signals the token; the running download's catch and finally blocks update the state and
    /// remove the entry.
    /// </summary>
    public void Cancel(string id)
    {
        lock (_gate)
        {
            if (_downloads.TryGetValue(id, out var source)) source.Cancel();
        }
    }

    public void DeleteWhisper()
    {
        // The files are deleted right after cancellation is signalled, without waiting for the
        // download task to finish.
        Cancel(WhisperModelId);
        DeleteFile(LocalModelCatalog.WhisperModelPath);
        DeleteFile(LocalModelCatalog.WhisperModelPath + ".partial");
        RefreshFromDisk();
    }

    public void DeleteParakeet()
    {
        Cancel(ParakeetModelId);
        DeleteFile(LocalModelCatalog.ParakeetModelPath);
        DeleteFile(LocalModelCatalog.ParakeetModelPath + ".partial");
        DeleteFile(LocalModelCatalog.ParakeetRuntimeArchivePath);
        DeleteFile(LocalModelCatalog.ParakeetRuntimeArchivePath + ".partial");
        // Both the extracted runtime and any half-extracted .partial directory are removed, so the
        // next download starts cleanly.
        DeleteDirectory(LocalModelCatalog.ParakeetRuntimeDirectory);
        DeleteDirectory(LocalModelCatalog.ParakeetRuntimeDirectory + ".partial");
        RefreshFromDisk();
    }

    private async Task DownloadCoreAsync(string id, Uri uri, string destination, long expectedBytes, string? expectedSha256 = null)
    {
        CancellationTokenSource? cts = null;
        LocalModelState? already = null;
        lock (_gate)
        {
            // A duplicate call returns without raising Changed or touching state.
            if (_downloads.ContainsKey(id)) return;                                     // already downloading
            if (File.Exists(destination))
            {
                already = new(LocalModelStateKind.Downloaded, 1, null);
                _states[id] = already;
            }
            else
            {
                // A further 1,000,000,000 bytes are required on top of the file size; for Whisper,
                // 488,000,000 + 1,000,000,000 = 1,488,000,000, which FormatBytes shows as "1.5
                // GB".
                const long reserveBytes = 1_000_000_000; // keep the enhanced model and its decode overhead from filling the user's disk
                var needed = expectedBytes + reserveBytes;
                var free = LocalModelCatalog.FreeDiskBytes;
                if (free <= needed)
                {
                    already = new(LocalModelStateKind.Failed, 0, $"Not enough free disk space. The model needs {FormatBytes(needed)} but only {FormatBytes(free)} is available.");
                    _states[id] = already;
                }
                else
                {
                    cts = new CancellationTokenSource();
                    _downloads[id] = cts;
                    _states[id] = new(LocalModelStateKind.Downloading, 0, null);
                }
            }
        }
        Changed?.Invoke();
        // Non-null here means the file was already present or space was short; the state was
        // already published above.
        if (already is not null) return;

        Analytics.Capture("local_model_download_started", new Dictionary<string, object?> { ["model"] = id });
        try
        {
            // The null-forgiving operator assumes destination always has a parent directory.
            Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
            await DownloadResumableAsync(id, uri, destination, expectedBytes, cts!.Token).ConfigureAwait(false);
            var partial = destination + ".partial";
            var finalLength = new FileInfo(partial).Length;
            // Up to 5% short is accepted because expectedBytes is approximate; for 488,000,000
            // expected, anything under 463,600,000 bytes throws, and the partial stays for
            // resuming.
            if (finalLength < expectedBytes * 0.95) throw new IOException($"The download ended early ({FormatBytes(finalLength)} of about {FormatBytes(expectedBytes)}). Try again to resume it.");
            if (expectedSha256 is not null) await VerifyHashAsync(partial, expectedSha256, cts.Token).ConfigureAwait(false);
            // The file appears under its final name only after the length (and hash, if given)
            // checks pass, so an existing destination always means a finished file to later
            // checks.
            File.Move(partial, destination, overwrite: true);
            lock (_gate) _states[id] = new(LocalModelStateKind.Downloaded, 1, null);
            Analytics.Capture("local_model_download_completed", new Dictionary<string, object?> { ["model"] = id });
        }
        catch (OperationCanceledException)
        {
            lock (_gate) _states[id] = new(LocalModelStateKind.NotDownloaded, 0, null); // partial is kept for a later resume
        }
        catch (Exception ex)
        {
            ErrorReporter.Capture(ex, "LocalModelManager.Download");
            // The exception message is stored as the state's error text, which the UI can show.
            lock (_gate) _states[id] = new(LocalModelStateKind.Failed, 0, ex.Message);
            Analytics.Capture("local_model_download_failed", new Dictionary<string, object?> { ["model"] = id, ["error"] = ex.Message });
        }
        finally
        {
            lock (_gate)
            {
                if (_downloads.Remove(id, out var source)) source.Dispose();
            }
            Changed?.Invoke();
        }
    }

    private async Task DownloadResumableAsync(string id, Uri uri, string destination, long expectedBytes, CancellationToken ct,
        long overallCompleted = 0, long? overallExpected = default)
    {
        var partial = destination + ".partial";
        // The size of an existing partial is the resume offset; no partial means a full download
        // from byte 0.
        var existing = File.Exists(partial) ? new FileInfo(partial).Length : 0L;
        using var request = new HttpRequestMessage(HttpMethod.Get, uri);
        if (existing > 0) request.Headers.Range = new RangeHeaderValue(existing, null); // resume from the partial
        using var response = await _http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
        // A reply other than 206 to a Range request means the server sent the whole file, so the
        // offset cannot be trusted.
        if (existing > 0 && response.StatusCode != System.Net.HttpStatusCode.PartialContent)
        {
            // Setting existing to 0 makes CopyResponseAsync open the partial with FileMode.Create,
            // which truncates the old bytes instead of appending the full body after them.
            existing = 0;                                                                                   // server ignored Range: start over
            using var full = await _http.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
            full.EnsureSuccessStatusCode();
            await CopyResponseAsync(id, full, partial, existing, expectedBytes, ct, overallCompleted, overallExpected).ConfigureAwait(false);
            return;
        }
        response.EnsureSuccessStatusCode();
        await CopyResponseAsync(id, response, partial, existing, expectedBytes, ct, overallCompleted, overallExpected).ConfigureAwait(false);
    }

    /// <summary>
    /// Downloads one Parakeet part with the same resume and check rules as DownloadCoreAsync, but
    /// leaves state and cleanup to the caller, which passes overall offsets so progress covers both
    /// parts.
    /// </summary>
    private async Task DownloadAssetAsync(string id, Uri uri, string destination, long expectedBytes, long overallCompleted, long overallExpected, CancellationToken ct, string? expectedSha256 = null)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
        await DownloadResumableAsync(id, uri, destination, expectedBytes, ct, overallCompleted, overallExpected).ConfigureAwait(false);
        var partial = destination + ".partial";
        if (new FileInfo(partial).Length < expectedBytes * 0.95) throw new IOException("The model download ended early. Try again to resume it.");
        if (expectedSha256 is not null) await VerifyHashAsync(partial, expectedSha256, ct).ConfigureAwait(false);
        File.Move(partial, destination, overwrite: true);
    }

    private static async Task VerifyHashAsync(string path, string expectedSha256, CancellationToken ct)
    {
        string hash;
        // A 1 MiB buffer with async I/O keeps hashing multi-hundred-megabyte files from blocking a
        // thread.
        await using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 20, useAsync: true))
        {
            // ToHexString returns upper-case hex, which is why the comparison ignores case.
            hash = Convert.ToHexString(await System.Security.Cryptography.SHA256.HashDataAsync(stream, ct).ConfigureAwait(false));
        }
        if (!hash.Equals(expectedSha256, StringComparison.OrdinalIgnoreCase))
        {
            // Deleting on mismatch makes the next attempt download fresh instead of resuming or
            // re-verifying bad bytes.
            DeleteFile(path);
            throw new IOException("The model download failed its integrity check. Try again.");
        }
    }

    private static async Task ExtractParakeetRuntimeAsync(CancellationToken ct)
    {
        var destination = LocalModelCatalog.ParakeetRuntimeDirectory;
        var temporary = destination + ".partial";
        // Clears any leftover from an interrupted extraction so stale files cannot mix with the
        // new ones.
        DeleteDirectory(temporary);
        Directory.CreateDirectory(temporary);
        // The trailing separator stops a sibling directory whose name merely starts with the same
        // text from passing the prefix check.
        var root = Path.GetFullPath(temporary) + Path.DirectorySeparatorChar;
        using var archive = ZipFile.OpenRead(LocalModelCatalog.ParakeetRuntimeArchivePath);
        foreach (var entry in archive.Entries)
        {
            ct.ThrowIfCancellationRequested();
            var name = entry.FullName.Replace('\\', '/');
            // Only files under bin/ are extracted; directory entries end with '/' and are skipped
            // because parent folders are created per file.
            if (!name.StartsWith("bin/", StringComparison.OrdinalIgnoreCase) || name.EndsWith('/')) continue;
            var relative = name.Replace('/', Path.DirectorySeparatorChar);
            var target = Path.GetFullPath(Path.Combine(temporary, relative));
            // Rejects any entry whose resolved path, for example after "..", lands outside the
            // temporary directory.
            if (!target.StartsWith(root, StringComparison.OrdinalIgnoreCase)) throw new IOException("The Parakeet runtime archive contains an invalid path.");
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            await using var input = entry.Open();
            await using var output = new FileStream(target, FileMode.Create, FileAccess.Write, FileShare.None, 1 << 20, useAsync: true);
            await input.CopyToAsync(output, ct).ConfigureAwait(false);
        }
        // Extraction must yield this library under bin before the old runtime is replaced;
        // otherwise the existing install is left as it is.
        if (!File.Exists(Path.Combine(temporary, "bin", "nemo_speech_asr_c.dll"))) throw new IOException("The Parakeet runtime archive did not contain the ASR library.");
        DeleteDirectory(destination);
        await MoveDirectoryAsync(temporary, destination, ct).ConfigureAwait(false);
    }

    private static async Task MoveDirectoryAsync(string source, string destination, CancellationToken ct)
    {
        // Six attempts wait 250, 500, 1000, 2000, 4000 and 8000 ms after each failure, about 15.75
        // seconds in all, before falling back to copying.
        for (var attempt = 0; attempt < 6; attempt++)
        {
            try { Directory.Move(source, destination); return; }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                await Task.Delay(TimeSpan.FromMilliseconds(250 << attempt), ct).ConfigureAwait(false);
            }
        }
        // A scanner can keep a freshly verified native DLL locked for a few minutes. Copy the verified temporary tree to its
        // final name instead, with the runtime library last, rather than forcing the user to re-download.
        var library = Path.GetFileName(LocalModelCatalog.ParakeetRuntimeLibraryPath);
        // OrderBy sorts false before true and is stable, so every other file is copied first and
        // the runtime library, whose presence marks the runtime installed, comes last; ToList
        // fixes the list before any copying.
        foreach (var file in Directory.EnumerateFiles(source, "*", SearchOption.AllDirectories).OrderBy(f => Path.GetFileName(f).Equals(library, StringComparison.OrdinalIgnoreCase)).ToList())
        {
            ct.ThrowIfCancellationRequested();
            var target = Path.Combine(destination, Path.GetRelativePath(source, file));
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            File.Copy(file, target, overwrite: true);
        }
        // Deletion errors are reported but not thrown, so a still-locked temporary tree does not
        // fail an install whose copy succeeded.
        DeleteDirectory(source);
    }

    private async Task CopyResponseAsync(string id, HttpResponseMessage response, string partial, long existing, long expectedBytes, CancellationToken ct,
        long overallCompleted = 0, long? overallExpected = default)
    {
        // A 206 reply's Content-Length counts only the remaining bytes, so the offset is added:
        // 200,000,000 on disk plus 288,000,000 remaining gives 488,000,000; without a length,
        // expectedBytes is used.
        var total = response.Content.Headers.ContentLength is > 0 ? existing + response.Content.Headers.ContentLength.Value : expectedBytes;
        await using var stream = await response.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
        // Appends when resuming; FileShare.Read lets other readers open the partial while it is
        // being written.
        await using var output = new FileStream(partial, existing > 0 ? FileMode.Append : FileMode.Create, FileAccess.Write, FileShare.Read, 1 << 20, useAsync: true);
        var buffer = new byte[1 << 20];
        var completed = existing;
        var lastPercent = -1;
        int read;
        while ((read = await stream.ReadAsync(buffer, ct).ConfigureAwait(false)) > 0)
        {
            await output.WriteAsync(buffer.AsMemory(0, read), ct).ConfigureAwait(false);
            completed += read;
            // Parakeet passes its two-part total here; single downloads fall back to this
            // response's total.
            var overallTotal = overallExpected ?? total;
            var overallDone = overallCompleted + completed;
            // Integer percent, capped at 99; for example, 104,730,421 of 718,705,877 gives
            // 10,473,042,100 / 718,705,877 = 14.
            var percent = overallTotal > 0 ? (int)Math.Clamp(overallDone * 100 / overallTotal, 0, 99) : 0;
            // State is published only when the whole percent changes, which limits Changed to
            // about a hundred calls per download instead of one per 1 MiB chunk.
            if (percent != lastPercent)
            {
                lastPercent = percent;
                lock (_gate) _states[id] = new(LocalModelStateKind.Downloading, overallTotal > 0 ? (double)overallDone / overallTotal : 0, null);
                Changed?.Invoke();
            }
        }
        await output.FlushAsync(ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Decimal gigabytes with one decimal place, so 968,705,877 bytes shows as "1.0 GB".
    /// </summary>
    private static string FormatBytes(long bytes) => $"{bytes / 1_000_000_000.0:0.0} GB";

    private static void DeleteFile(string path)
    {
        // Errors are reported and swallowed so one locked file does not stop the remaining delete
        // steps.
        try { if (File.Exists(path)) File.Delete(path); } catch (Exception ex) { ErrorReporter.Capture(ex, "LocalModelManager.Delete"); }
    }

    private static void DeleteDirectory(string path)
    {
        // Deletes recursively and, like DeleteFile, reports errors instead of throwing.
        try { if (Directory.Exists(path)) Directory.Delete(path, true); } catch (Exception ex) { ErrorReporter.Capture(ex, "LocalModelManager.Delete"); }
    }
}
